/*
 * Status codes compared with keychain results; MacSecurityKeychain also returns Allocate and
 * Decode directly for its own local failures.
 */
namespace PELRELOR.Platform.Desktop.Keychain;

internal static class KeychainStatus
{
    public const int Success = 0;
    public const int Allocate = -108;
    public const int InvalidOwnerEdit = -25244;
    public const int DuplicateItem = -25299;
    public const int ItemNotFound = -25300;
    public const int InteractionNotAllowed = -25308;
    public const int Decode = -26275;
}
