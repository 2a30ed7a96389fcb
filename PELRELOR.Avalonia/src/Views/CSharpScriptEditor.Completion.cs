/*
 * Provides code completion for the script editor. Ctrl or Cmd+Space, and typing a letter, digit,
 * '.' or '_', start an asynchronous query to the completion service, and the results appear in a
 * popup. Each request records the document, its version, the text, the caret and an epoch counter,
 * and checks them again after every await and when an item is committed. Edits, caret or selection
 * moves during a request, detaching, switching to read-only and Escape all call Invalidate.
 * Invalidate bumps the epoch, cancels the running request and closes the popup, so stale results
 * are dropped. Disposal unhooks every handler and then waits for the requests still running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Script;

namespace PELRELOR.Avalonia.Views;

internal sealed class ScriptCompletionController : IAsyncDisposable
{
    private readonly CSharpScriptEditor _editor;
    private readonly IScriptCompletionService _service;
    /// <summary>
    /// Holds the tasks of requests still running so DisposeAsync can wait for them; each request
    /// removes its own task in its finally block.
    /// </summary>
    private readonly HashSet<Task> _operations = [];
    private CancellationTokenSource? _request;
    private CompletionWindow? _window;
    /// <summary>
    /// Incremented by every Invalidate; a request compares it with the value it captured to learn
    /// whether anything invalidated it since.
    /// </summary>
    private long _epoch;
    private bool _disposed;
    private Task? _disposeTask;
    internal CompletionWindow? Window => _window;
    internal Task PendingRequest { get; private set; } = Task.CompletedTask;
    internal string Status { get; private set; } = string.Empty;

    internal ScriptCompletionController(CSharpScriptEditor editor, IScriptCompletionService service)
    {
        _editor = editor;
        _service = service;
        editor.TextArea.AddHandler(InputElement.KeyDownEvent, KeyDown, RoutingStrategies.Tunnel);
        editor.TextArea.TextEntered += TextEntered;
        editor.TextChanged += TextChanged;
        editor.TextArea.Caret.PositionChanged += CaretChanged;
        editor.TextArea.SelectionChanged += CaretChanged;
        editor.DetachedFromVisualTree += Detached;
        editor.PropertyChanged += EditorPropertyChanged;
    }

    /// <summary>
    /// The returned task is completed in the finally block, so it ends successfully even when the
    /// lookup is cancelled, empty or fails. With immediate false it waits 180 ms first, which lets
    /// further typing cancel the request before the service is called.
    /// </summary>
    internal Task RequestAsync(bool immediate = true)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Invalidating first cancels any earlier request and closes its popup before this
        // request's snapshot is taken.
        Invalidate();
        if (!CanOffer()) return Task.CompletedTask;
        var cancellation = new CancellationTokenSource();
        _request = cancellation;
        var document = _editor.Document;
        var version = document.Version;
        var source = document.Text;
        var caret = _editor.CaretOffset;
        var epoch = _epoch;
        // Running continuations asynchronously keeps awaiters of the returned task from running
        // inline inside the finally block.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PendingRequest = completion.Task;
        _operations.Add(completion.Task);
        _ = Run();
        return completion.Task;

        async Task Run()
        {
            try
            {
                await Task.Delay(immediate ? 1 : 180, cancellation.Token).ConfigureAwait(true);
                var result = await _service.GetCompletionsAsync(source, caret, cancellation.Token).ConfigureAwait(true);
                // Any change since the snapshot ends the request silently, without touching Status
                // or the popup.
                if (!Current() || cancellation.IsCancellationRequested || _epoch != epoch || !CanOffer()
                    || !ReferenceEquals(_editor.Document, document) || !ReferenceEquals(document.Version, version)
                    || _editor.CaretOffset != caret) return;
                // The replacement must lie within the captured text and contain the caret. With 10
                // characters and the caret at 7, offset 5 and length 2 passes, while offset 8
                // fails because it starts after the caret. The long cast stops offset plus length
                // from overflowing int.
                if (result.ReplacementOffset < 0 || result.ReplacementLength < 0 || result.ReplacementOffset > caret
                    || result.ReplacementOffset + (long)result.ReplacementLength > source.Length
                    || result.ReplacementOffset + (long)result.ReplacementLength < caret)
                    throw new InvalidOperationException(Strings.Tcp_CompletionRangeMismatch);
                if (result.Items.Count == 0) { Status = Strings.Tcp_NoCompletions; return; }
                var popup = new CompletionWindow(_editor.TextArea) { StartOffset = result.ReplacementOffset, EndOffset = result.ReplacementOffset + result.ReplacementLength, CloseWhenCaretAtBeginning = false, MaxHeight = 260, MaxWidth = 540, MinWidth = 250 };
                _window = popup;
                _editor.IsCompletionOpen = true;
                // Clears state only while this popup is still the current window, so a late close
                // of a replaced popup cannot reset a newer one.
                popup.Closed += (_, _) => { if (ReferenceEquals(_window, popup)) { _window = null; _editor.IsCompletionOpen = false; } };
                foreach (var item in result.Items)
                    popup.CompletionList.CompletionData.Add(new CompletionItem(_editor, item, result.ReplacementOffset, result.ReplacementLength, CanComplete));
                // Checked again after the list is filled, before the popup is shown.
                if (!Current()) { popup.Hide(); return; }
                popup.Show();
                // Preselects the entry matching what is already typed between the replacement
                // start and the caret, with any leading '@' removed.
                popup.CompletionList.SelectItem(source[result.ReplacementOffset..caret].TrimStart('@'));
                Status = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Tcp_CompletionStatus, result.Items.Count, CommandKeys.KeyText(Key.Enter, KeyModifiers.None));
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Only a request that is still current reports a failure; otherwise it would
                // overwrite the status of a newer state.
                if (Current())
                {
                    Status = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Tcp_CompletionFailed, ex.Message);
                    ClosePopup();
                }
            }
            finally
            {
                // A newer request may already have replaced _request, so the field is cleared only
                // if it still holds this one.
                if (ReferenceEquals(_request, cancellation)) _request = null;
                cancellation.Dispose();
                _operations.Remove(completion.Task);
                completion.TrySetResult();
            }
        }

        // Checked when an item is committed. Unlike Current, it does not test cancellation or
        // keyboard focus.
        bool CanComplete() => !_disposed && _epoch == epoch && ReferenceEquals(_editor.Document, document)
            && ReferenceEquals(document.Version, version) && CanCommit() && _editor.CaretOffset == caret;

        bool Current() => !_disposed && !cancellation.IsCancellationRequested && _epoch == epoch && CanOffer()
            && ReferenceEquals(_editor.Document, document) && ReferenceEquals(document.Version, version) && _editor.CaretOffset == caret;
    }

    private bool CanOffer() => CanCommit() && _editor.TextArea.IsKeyboardFocusWithin;
    /// <summary>
    /// Documents longer than 200,000 characters never get completion.
    /// </summary>
    private bool CanCommit() => !_disposed && !_editor.IsReadOnly && _editor.SelectionLength == 0
        && _editor.IsAttachedToVisualTree() && _editor.Document.TextLength <= 200_000;

    private void KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || _disposed) return;
        // Registered with the tunnel strategy, so this sees the key before the text area does.
        if (IsRequestKey(e))
        {
            e.Handled = true;
            RequestAsync();
        }
        else if (e.Key == Key.Escape) Invalidate();
    }

    /// <summary>
    /// Ctrl+Space or Meta+Space request completion anywhere; on macOS, Alt+Escape does as well.
    /// </summary>
    internal static bool IsRequestKey(KeyEventArgs e) => e.Key == Key.Space && e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta
        || DesktopPlatform.IsMacOS && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.Alt;

    private void TextEntered(object? sender, TextInputEventArgs e)
    {
        if (_disposed || string.IsNullOrEmpty(e.Text)) return;
        // Only the last entered character matters; '.' and '_' fall through to the same delayed
        // request as letters and digits.
        switch (e.Text[^1])
        {
            case '.' or '_':
            case var character when char.IsLetterOrDigit(character): RequestAsync(false); break;
        }
    }
    private void TextChanged(object? sender, EventArgs e) => Invalidate();
    /// <summary>
    /// Caret moves invalidate only while a request or popup is active, so ordinary navigation
    /// leaves the epoch alone.
    /// </summary>
    private void CaretChanged(object? sender, EventArgs e) { if (_request is not null || _window is not null) Invalidate(); }
    private void Detached(object? sender, VisualTreeAttachmentEventArgs e) => Invalidate();
    private void EditorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    { if (e.Property == TextEditor.IsReadOnlyProperty && _editor.IsReadOnly) Invalidate(); }

    private void Invalidate()
    {
        _epoch++;
        var request = _request;
        _request = null;
        request?.Cancel();
        ClosePopup();
    }

    /// <summary>
    /// _window is cleared before Hide, so the popup's Closed handler sees another reference and
    /// does nothing.
    /// </summary>
    private void ClosePopup()
    {
        var popup = _window;
        _window = null;
        _editor.IsCompletionOpen = false;
        popup?.Hide();
    }

    /// <summary>
    /// Repeat calls return the first disposal task. Setting _disposed before Invalidate makes every
    /// running request's checks fail.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposeTask is not null) return new ValueTask(_disposeTask);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _disposed = true;
        _editor.TextArea.RemoveHandler(InputElement.KeyDownEvent, KeyDown);
        _editor.TextArea.TextEntered -= TextEntered;
        _editor.TextChanged -= TextChanged;
        _editor.TextArea.Caret.PositionChanged -= CaretChanged;
        _editor.TextArea.SelectionChanged -= CaretChanged;
        _editor.DetachedFromVisualTree -= Detached;
        _editor.PropertyChanged -= EditorPropertyChanged;
        Invalidate();
        // The set is copied because each request's finally block removes its task from it while
        // the wait is pending.
        _ = WaitAsync(_operations.ToArray());
        return new ValueTask(_disposeTask);

        async Task WaitAsync(Task[] operations)
        {
            try { await Task.WhenAll(operations); completion.TrySetResult(); }
            catch (Exception ex) { completion.TrySetException(ex); }
        }
    }

    /// <summary>
    /// Offset and length are fixed when the request runs. Complete inserts through the editor's
    /// TryReplaceSourceRange rather than the supplied segment, and does nothing unless isCurrent
    /// confirms the editor is unchanged.
    /// </summary>
    private sealed class CompletionItem(
        CSharpScriptEditor editor,
        ScriptCompletionItem item,
        int offset,
        int length,
        Func<bool> isCurrent)
        : ICompletionData
    {
        public IImage? Image => null;
        public string Text => item.DisplayText;
        public object Content => item.DisplayText;
        public object Description => new TextBlock { Text = item.Description, TextWrapping = TextWrapping.Wrap, MaxWidth = 440, FontSize = 12 };
        public double Priority => 0;
        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            if (!isCurrent()) return;
            editor.TryReplaceSourceRange(offset, length, item.InsertionText);
        }
    }
}
