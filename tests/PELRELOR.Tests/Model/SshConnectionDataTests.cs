/*
 * Checks that passwords saved under the older fixed-key AES-CBC scheme still open, and that a
 * damaged one is refused without losing the stored bytes. EncryptLegacy is internal static so
 * other tests can build legacy-protected connection data.
 */
using System.Security.Cryptography;
using System.Text;
using PELRELOR.Model.Entities;

namespace PELRELOR.Tests.Model;

/// <summary>
/// A saved SSH password from before protection schemes: opened by SSHConnectionData under the
/// legacy fixed key (AES-CBC, PKCS7).
/// </summary>
public sealed class SshConnectionDataTests
{
    internal static byte[] EncryptLegacy(string password)
    {
        // Writes the ciphertext the way the legacy scheme does, with key and IV each padded to 16
        // characters with '#', so decryption is tested against bytes the model did not produce.
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER".PadRight(16, '#'));
        return aes.EncryptCbc(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes("PELRELOR".PadRight(16, '#')));
    }

    [Fact]
    public void LegacyPasswordOpens()
    {
        // The non-ASCII part checks that UTF-8 survives the round trip.
        var data = new SSHConnectionData { PasswordEncrypted = EncryptLegacy("s3cret-패스워드") };

        Assert.True(data.RequiresPasswordProtectionUpgrade);
        Assert.Equal("s3cret-패스워드", data.GetPasswordDecrypted());
    }

    [Fact]
    public void DamagedLegacyPasswordIsRefusedAndKept()
    {
        byte[] damaged = EncryptLegacy("s3cret");
        // Changing the last ciphertext byte garbles the final decrypted block, so its PKCS7
        // padding fails to check out.
        damaged[^1] ^= 0x55;
        var data = new SSHConnectionData { PasswordEncrypted = damaged };

        // A failed open reports false with an empty password, the throwing variant raises
        // InvalidOperationException, and the stored ciphertext is left unchanged.
        Assert.False(data.TryGetPasswordDecrypted(null, out string password));
        Assert.Equal(string.Empty, password);
        Assert.Throws<InvalidOperationException>(() => data.GetPasswordDecrypted());
        Assert.Equal(damaged, data.PasswordEncrypted);
    }
}
