namespace PELRELOR.Contracts.Errors;

/// <summary>
/// Keychain status codes (OSStatus) that callers outside the keychain code compare against.
/// </summary>
public static class KeychainStatus
{
    /// <summary>The call succeeded.</summary>
    public const int Success = 0;
}
