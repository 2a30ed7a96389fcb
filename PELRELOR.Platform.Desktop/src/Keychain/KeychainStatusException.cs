namespace PELRELOR.Platform.Desktop.Keychain;

/// <summary>A keychain call that returned a failing OSStatus.</summary>
internal sealed partial class KeychainStatusException : Exception
{
    /// <summary>The OSStatus the call returned.</summary>
    public int Status { get; }
}
