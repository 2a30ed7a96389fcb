/*
 * Carries one read-only flag, given once when the message is built.
 */
namespace PELRELOR.ViewModel.Message;

public sealed class FocusActivationConfigChangedMessage(bool isEnabled)
{
    public bool IsEnabled { get; } = isEnabled;
}
