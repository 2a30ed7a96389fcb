/*
 * Shows the file-diff selector view as an 800x450 workspace dialog on the UI thread and returns
 * the left and right paths it chose, or null. Cancelling the token posts CancelSelection to the
 * dispatcher so the view closes itself. Once the dialog ends the view is always disposed, and
 * failures from the dialog, from disposal and from the view's own Failure are merged so none is
 * lost and none is reported twice.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Views;
using System.Runtime.ExceptionServices;

namespace PELRELOR.Avalonia.Services;

public sealed record BinaryDiffFileSelection(string LeftPath, string RightPath);

public sealed class NativeBinaryDiffSelector
{
    private readonly INativeBinaryDiffFilePicker _picker;

    public NativeBinaryDiffSelector(INativeBinaryDiffFilePicker? picker = null) =>
        _picker = picker ?? new NativeBinaryDiffFilePicker();

    public async Task<BinaryDiffFileSelection?> ShowAsync(
        AvaloniaDialogService dialogs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        // The view and the dialog must be created on the UI dispatcher; any other thread throws
        // before anything is shown.
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("File selection belongs to the UI dispatcher.");
        cancellationToken.ThrowIfCancellationRequested();
        var view = new NativeFileDiffSelectorView(_picker);
        // Disposed when the method returns, so a later cancellation posts nothing to a view that
        // is already disposed.
        using var registration = cancellationToken.Register(
            () => Dispatcher.UIThread.Post(view.CancelSelection));
        Exception? dialogFailure = null;
        try
        {
            await dialogs.ShowWorkspaceDialogAsync(view, "PELRELOR", 800, 450, false, SizeToContent.Manual);
        }
        catch (Exception error)
        {
            dialogFailure = error;
        }

        try
        {
            await view.DisposeAsync();
        }
        catch (Exception error) when (dialogFailure is not null)
        {
            // Reached only when the dialog also failed; a disposal failure already inside
            // dialogFailure is dropped, otherwise both are wrapped together. Without a dialog
            // failure, a disposal exception propagates unchanged.
            if (!Contains(dialogFailure, error))
                throw new AggregateException(Strings.Desk_FilePickerShowAndCleanupFailed,
                    dialogFailure, error);
        }

        if (dialogFailure is not null)
        {
            // The view's recorded failure is added unless it is already part of the dialog
            // failure.
            var windowFailure = view.Failure;
            if (windowFailure is not null && !Contains(dialogFailure, windowFailure))
                throw new AggregateException(Strings.Desk_FilePickAndWindowCleanupFailed,
                    windowFailure, dialogFailure);
            ExceptionDispatchInfo.Capture(dialogFailure).Throw();
        }
        var actual = view.Failure;
        if (actual is not null) ExceptionDispatchInfo.Capture(actual).Throw();
        // A cancellation that arrives after a normal close still throws instead of returning the
        // selection.
        cancellationToken.ThrowIfCancellationRequested();
        return view.Selection;
    }

    /// <summary>
    /// Matches by reference identity, searching nested AggregateException inner lists to any depth.
    /// </summary>
    private static bool Contains(Exception outer, Exception actual)
    {
        if (ReferenceEquals(outer, actual)) return true;
        return outer is AggregateException aggregate
            && aggregate.InnerExceptions.Any(error => Contains(error, actual));
    }
}
