using System.Security.Cryptography;

namespace Lantevel.Security.Cryptography;

/// <summary>
/// AES helpers over byte arrays.
/// </summary>
public static class AesExtensions
{
    /// <summary>
    /// Decrypts <paramref name="data"/> with AES under the given key, IV, mode and padding.
    /// A wrong key or damaged data throws <see cref="CryptographicException"/>.
    /// </summary>
    public static byte[] DecryptAES(this byte[] data, byte[] key, byte[] iv, CipherMode mode, PaddingMode padding)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return mode switch
        {
            CipherMode.CBC => aes.DecryptCbc(data, iv, padding),
            CipherMode.ECB => aes.DecryptEcb(data, padding),
            CipherMode.CFB => aes.DecryptCfb(data, iv, padding),
            _ => throw new NotSupportedException($"AES cipher mode {mode} is not supported."),
        };
    }
}
