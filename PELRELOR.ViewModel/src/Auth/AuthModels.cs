/*
 * Result codes for preparing and running an interactive sign-in, and for signing in automatically
 * from a saved login.
 */
namespace PELRELOR.ViewModel.Auth;

public enum InteractiveLoginPreparation
{
    Ready,
    SignedInByAutoLogin,
    SignedInByEarlierLogin,
    Superseded,
    RetryRequired
}

public enum InteractiveLoginOutcome
{
    SignedIn,
    AlreadySignedIn,
    Superseded,
    Cancelled,
    Failed,
    RetryRequired
}

public enum AutoLoginOutcome
{
    NoSavedLogin,
    SignedIn,
    RefreshFailed,
    SavedLoginRejected,
    SavedLoginUnusable,
    ServerSignInFailed,
    Superseded,
    Unavailable
}
