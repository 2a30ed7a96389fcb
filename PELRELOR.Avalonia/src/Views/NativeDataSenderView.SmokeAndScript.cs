/*
 * Adds caret smoke puffs while typing and two script actions to the sender view. QueueTypingSmoke
 * folds repeated calls into one dispatcher callback at Input priority. An epoch lets that callback
 * be dropped, and a revision check skips the puff if the editor changed after the last call. The
 * script editor button hides the options flyout and raises ScriptEditorRequested with the current
 * sender. The file button runs a picker, loads the chosen .cs file through the sender and shows
 * any failure below the button.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Avalonia.Properties;
using SenderVM = PELRELOR.ViewModel.ToolWindowViewModel.LocalDataSenderVM;
using PELRELOR.Avalonia.Services;

namespace PELRELOR.Avalonia.Views;

public sealed partial class NativeDataSenderView
{
    private void QueueTypingSmoke(SenderVM owner)
    {
        if (_suppressTypingSmoke || _detached || !owner.Common.SmokeEffect ||
            !_editor.TextArea.IsFocused || owner != _sender || !this.IsAttachedToVisualTree())
        {
            return;
        }
        // The revision is refreshed on every call, even while a callback is already queued, so the
        // callback compares against the latest edit.
        _smokeRevision = _editorRevision;
        if (_smokeQueued) return;
        _smokeQueued = true;
        // A callback whose captured epoch no longer matches _smokeEpoch returns without clearing
        // _smokeQueued.
        var epoch = _smokeEpoch;
        Dispatcher.UIThread.Post(() =>
        {
            if (epoch != _smokeEpoch)
                return;
            _smokeQueued = false;
            // Focus, sender and attachment are checked again because they can change before the
            // callback runs.
            if (_detached || !_typingSmoke.EffectEnabled || !_editor.TextArea.IsFocused ||
                owner != _sender || _smokeRevision != _editorRevision ||
                !this.IsAttachedToVisualTree()) return;
            try
            {
                var view = _editor.TextArea.TextView;
                view.EnsureVisualLines();
                // The caret line top minus the scroll offset gives a point in the visible view;
                // half the default line height moves it to mid-line, e.g. top 40, scroll 20,
                // height 16 gives y 28.
                var pointInView = view.GetVisualPosition(_editor.TextArea.Caret.Position,
                    VisualYPosition.LineTop) - view.ScrollOffset +
                    new global::Avalonia.Vector(0, view.DefaultLineHeight / 2);
                if (view.TranslatePoint(pointInView, _typingSmoke) is { } editorPoint)
                    _typingSmoke.Puff(editorPoint);
            }
            catch (System.InvalidOperationException) { }
            catch (System.ArgumentException) { }
        }, DispatcherPriority.Input);
    }
    public event System.EventHandler<SenderVM>? ScriptEditorRequested;

    private void OpenSenderScriptEditorClick(object? sender, RoutedEventArgs args)
    {
        if (_sender is not { } owner) return;
        var options = this.FindControl<Button>("SenderScriptOptions");
        options?.Flyout?.Hide();
        ScriptEditorRequested?.Invoke(this, owner);
    }

    // A late picker result is applied only while this view still shows the same owner.
    private async void OpenSenderScriptFileClick(object? sender, RoutedEventArgs args)
    {
        // The flag stops a second picker from opening while one is pending, and finally clears it.
        if (_selectingScriptFile || _sender is not { } owner ||
            TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        _selectingScriptFile = true;
        var error = this.FindControl<TextBlock>("SenderScriptPickerError")!;
        error.Text = string.Empty;
        try
        {
            var results = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = Strings.Sender_ScriptFilePickerTitle,
                    AllowMultiple = false,
                    FileTypeFilter = DesktopPlatform.IsMacOS ? null :
                    [
                        new FilePickerFileType(Strings.Sender_CSharpScriptFileType)
                        {
                            Patterns = ["*.cs"],
                        }
                    ]
                });
            // An empty result is a cancel, and the result is dropped if the view now shows another
            // owner or is detached.
            if (results.Count == 0 || !ReferenceEquals(DataContext, owner) ||
                TopLevel.GetTopLevel(this) is null)
            {
                return;
            }
            if (results[0].TryGetLocalPath() is not { } path ||
                !string.Equals(Path.GetExtension(path), ".cs", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException(Strings.Sender_ScriptMustBeLocalFile);
            }
            await owner.LoadScriptAsync(path);
        }
        catch (Exception ex)
        {
            // Picker, path and load errors are shown only while the same owner is displayed.
            if (ReferenceEquals(DataContext, owner) && TopLevel.GetTopLevel(this) is not null)
                error.Text = ex.Message;
        }
        finally
        {
            _selectingScriptFile = false;
        }
    }
}
