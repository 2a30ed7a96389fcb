using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.ViewModel.Messages;

namespace PELRELOR.ViewModel.Auth;

/// <summary>
/// Applies the authentication coordinator's deliberately small outcome set to
/// the existing login messages. In particular, a cancelled or failed OAuth
/// attempt may repair a stale Unauthenticated shell without claiming success.
/// </summary>
public static class InteractiveLoginNotices
{
    /// <summary>
    /// Superseded and unknown outcomes send nothing, so a newer attempt owns the screen state.
    /// </summary>
    public static void Publish(IMessenger messenger, InteractiveLoginOutcome outcome,
        UserDto? currentUser)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        switch (outcome)
        {
            // Resends the current user so screens resync; a null user reads as signed out.
            case InteractiveLoginOutcome.AlreadySignedIn:
                messenger.Send(new LoginStatusChangedMessage(currentUser));
                break;
            // Both paths report signed out, repairing a stale shell without reporting success.
            case InteractiveLoginOutcome.Cancelled:
            case InteractiveLoginOutcome.Failed:
                messenger.Send(new LoginStatusChangedMessage(null));
                break;
            case InteractiveLoginOutcome.RetryRequired:
                messenger.Send(new LoginRetryRequiredMessage());
                break;
            case InteractiveLoginOutcome.Superseded:
            default:
                break;
        }
    }
}
