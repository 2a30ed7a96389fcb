using System.Runtime.Versioning;
using System.Security.Cryptography;
using PELRELOR.Contracts;
using PELRELOR.Model.Entities;

namespace PELRELOR.ViewModel.Security;

/// <summary>
/// Moves saved SSH passwords off the legacy fixed-key scheme onto a protector bound to the
/// operating-system account.
/// </summary>
public static class SavedSshPasswordMigration
{
    /// <summary>
    /// The Windows account's data protection (DPAPI); null where the system offers none, so new
    /// passwords are not saved there and legacy ones stay as they are.
    /// </summary>
    public static ISavedSecretProtector? ResolveProtector()
        => OperatingSystem.IsWindows() ? new CurrentUserProtector() : null;

    /// <summary>
    /// Re-protects a legacy password with <paramref name="protector"/>. Only then is
    /// <paramref name="update"/> called with the re-protected copy, which also comes back in
    /// <paramref name="upgraded"/>; otherwise <paramref name="upgraded"/> is the saved entry itself.
    /// </summary>
    public static bool TryUpgrade(SSHConnectionData saved, ISavedSecretProtector? protector,
        Action<SSHConnectionData> update, out SSHConnectionData upgraded)
    {
        upgraded = saved;
        if (protector is null || !saved.RequiresPasswordProtectionUpgrade ||
            saved.PasswordEncrypted is not { Length: > 0 } ||
            !saved.TryGetPasswordDecrypted(protector, out var password))
        {
            return false;
        }

        var draft = (SSHConnectionData)saved.Clone();
        if (!draft.SetPasswordEncrypted(password, protector))
        {
            return false;
        }

        upgraded = draft;
        update(draft);
        return true;
    }

    [SupportedOSPlatform("windows")]
    private sealed class CurrentUserProtector : ISavedSecretProtector
    {
        public string Scheme => "dpapi-current-user";

        public byte[] Protect(byte[] plaintext)
            => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

        public byte[] Unprotect(byte[] protectedData)
            => ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
    }
}
