/*
 * Shows a workspace control as a modal dialog through AvaloniaDialogService and always disposes
 * the control afterwards, whether the dialog closed normally or threw. Errors from showing and
 * from disposing are merged so the caller sees a single exception.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using System.Runtime.ExceptionServices;

namespace PELRELOR.Avalonia.Services;

// 네이티브 작업 화면을 호스트할 때 표시·정리 실패를 하나의 호출 경계에서 합친다.
public static class NativeWorkspaceDialog
{
    public static async Task ShowAsync(
        AvaloniaDialogService dialogs,
        Control content,
        string title,
        int width = 760,
        int height = 580)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(content);
        // The argument checks run on the calling thread, before any marshalling.
        if (content is not IWorkspaceDialog owned)
        {
            throw new ArgumentException(
                "A fresh dialog must own its asynchronous work.",
                nameof(content));
        }
        // Re-enters itself on the UI thread and awaits the result, so errors reach the original
        // caller.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(dialogs, content, title, width, height));
            return;
        }
        Exception? displayError = null;
        try
        {
            await dialogs.ShowWorkspaceDialogAsync(content, title, width, height, true, SizeToContent.Manual);
        }
        catch (Exception error)
        {
            displayError = error;
        }
        try
        {
            await owned.DisposeAsync();
        }
        catch (Exception cleanupError)
        {
            // With no display error, the cleanup error is rethrown unchanged.
            if (displayError is null)
            {
                throw;
            }
            // Example: display throws X and disposal throws Y, giving AggregateException(X, Y). If
            // Y is X itself or is nested anywhere in X's AggregateException tree, it is not added
            // again and X is rethrown below.
            if (!Contains(displayError, cleanupError))
            {
                throw new AggregateException(
                    Strings.Desk_DialogRunAndCleanupFailed,
                    displayError,
                    cleanupError);
            }
        }
        if (displayError != null)
        {
            // ExceptionDispatchInfo rethrows the display error with its original stack trace.
            ExceptionDispatchInfo.Capture(displayError).Throw();
        }
    }

    private static bool Contains(Exception outer, Exception actual)
    {
        return ReferenceEquals(outer, actual) ||
               (outer is AggregateException aggregate &&
                aggregate.InnerExceptions.Any(error => Contains(error, actual)));
    }
}
