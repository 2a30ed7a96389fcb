namespace PELRELOR.ViewModel.Security;

/// <summary>
/// Texts shown when a saved SSH password cannot be read or stored; they never carry the
/// cryptography error itself.
/// </summary>
public static class SavedSshPasswordMessages
{
    public const string Unreadable =
        "The saved SSH password cannot be opened with this operating-system account. The saved data was preserved.";

    public const string ProtectionFailed =
        "The SSH password could not be protected for this operating-system account, so it was not saved.";

    public const string Missing = "The saved connection no longer exists, so it was not updated.";
}
