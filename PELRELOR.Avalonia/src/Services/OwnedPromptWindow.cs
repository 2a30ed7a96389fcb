/*
 * A window that runs optional hooks around its closing: ClosingStarted before the base OnClosing,
 * ClosingFailure with any exception the base throws before it is rethrown, and ClosingFinished
 * afterwards in every case.
 */
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

internal sealed class OwnedPromptWindow : Window
{
    internal Action<Exception>? ClosingFailure { get; set; }
    internal Action? ClosingStarted { get; set; }
    internal Action? ClosingFinished { get; set; }
    protected override void OnClosing(WindowClosingEventArgs args)
    {
        // The callbacks are read once up front, so a hook replaced during closing does not change
        // which hooks run for this close.
        Action? started = ClosingStarted;
        Action? finished = ClosingFinished;
        Action<Exception>? failure = ClosingFailure;
        started?.Invoke();
        try
        {
            base.OnClosing(args);
        }
        catch (Exception error)
        {
            failure?.Invoke(error);
            throw;
        }
        finally
        {
            finished?.Invoke();
        }
    }
}
