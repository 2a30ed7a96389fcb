/*
 * Shows a non-focusable parameter-info popup under the caret of a C# script editor, filled from an
 * asynchronous signature-help service. Editor events such as typing '(', ',' or ')', caret moves
 * and Ctrl+Shift+Space call RequestAsync. RequestAsync cancels the previous request, waits
 * briefly, queries the service, validates the result and re-checks editor state before each step
 * that shows the popup. A shared epoch counter, bumped by CancelAndHide, makes stale requests drop
 * their results. The armed flag keeps help following the caret once triggered. Disposal
 * unsubscribes every handler and then waits for the requests still running.
 */
namespace PELRELOR.Avalonia.Views;

using Avalonia = global::Avalonia;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.VisualTree;
using AvaloniaEdit.Document;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Script;

internal sealed class ScriptSignatureHelpController : IAsyncDisposable
{
    /// <summary>
    /// Completion tasks of requests still running; DisposeAsync waits on a copy of this set.
    /// </summary>
    private readonly HashSet<Task> _operations = [];
    private readonly CSharpScriptEditor _editor;
    private readonly IScriptSignatureHelpService _service;
    /// <summary>
    /// Cancellation source of the newest request; it is cleared when cancelled or when that same
    /// request finishes.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Window whose Deactivated event is subscribed, so switching windows hides the popup.
    /// </summary>
    private Avalonia.Controls.Window? _owner;
    /// <summary>
    /// Incremented by every CancelAndHide; a request captures the value and abandons its work once
    /// the counter has moved on.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Set when a request starts, so that caret moves and any typed text keep re-requesting;
    /// cleared on disarm or when the service finds no call.
    /// </summary>
    private bool _armed;
    private bool _disposed;
    private Task? _disposeTask;
    /// <summary>
    /// Overload picked with Up/Down and the call start it belongs to; -1 means no choice is
    /// remembered.
    /// </summary>
    private string? _chosenSignature;
    private int _chosenCallOffset = -1;

    internal Popup Popup { get; }
    internal ScriptSignatureHelpResult? CurrentInfo { get; private set; }
    internal int SelectedOverload { get; private set; }
    internal bool IsOpen => !_disposed && Popup.IsOpen && CurrentInfo != null;
    /// <summary>
    /// Completes when the latest request finishes, whatever its outcome; it never faults, because
    /// RunAsync catches every exception.
    /// </summary>
    internal Task PendingRequest { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Message from the last failed request, cleared after a popup is shown successfully.
    /// </summary>
    internal string Status { get; private set; } = string.Empty;

    internal ScriptSignatureHelpController(CSharpScriptEditor editor, IScriptSignatureHelpService service)
    {
        _editor = editor;
        _service = service ?? throw new ArgumentNullException(nameof(service));
        // The popup hangs below a 1x1 rect set by TryPosition and grows down-right; it neither
        // takes focus nor hit-tests, so keystrokes stay in the editor.
        Popup = new Popup { Name = "ScriptSignatureHelpPopup", PlacementTarget = editor.TextArea.TextView, Placement = Avalonia.Controls.PlacementMode.AnchorAndGravity, PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.BottomLeft, PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight, IsLightDismissEnabled = false, Focusable = false, IsHitTestVisible = false, TakesFocusFromNativeControl = false, MaxWidth = 680 };
        // Tunnel routing sees keys before the text area handles them; already-handled events are
        // ignored.
        editor.TextArea.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, KeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        editor.TextArea.TextEntered += TextEntered;
        editor.TextArea.Caret.PositionChanged += CaretChanged;
        editor.TextArea.SelectionChanged += SelectionChanged;
        editor.TextArea.LostFocus += LostFocus;
        editor.TextChanged += SourceChanged;
        editor.PropertyChanged += EditorChanged;
        editor.ActualThemeVariantChanged += ThemeChanged;
        editor.TextArea.TextView.ScrollOffsetChanged += ScrollChanged;
        editor.AttachedToVisualTree += Attached;
        editor.DetachedFromVisualTree += Detached;
        // Subscribes to the window immediately in case the editor is already attached.
        ConnectWindow();
    }

    /// <summary>
    /// Help is offered only for a focused, visible, editable editor with no selection and with
    /// neither completion nor search open.
    /// </summary>
    private bool CanOffer() => !_disposed && !_editor.IsReadOnly && _editor.IsAttachedToVisualTree() && _editor.IsEffectivelyVisible && _editor.TextArea.IsKeyboardFocusWithin && _editor.SelectionLength == 0 && !_editor.IsCompletionOpen && !_editor.ScriptSearch.IsOpened;

    /// <summary>
    /// An immediate request waits 1 ms, otherwise 100 ms, so bursts of typing or caret moves
    /// collapse into one service call.
    /// </summary>
    internal Task RequestAsync(bool immediate = true)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        // If cancelling or hiding re-entered this controller and bumped the epoch again, the newer
        // request's task is returned instead.
        var epoch = CancelAndHide(false);
        if (epoch != _epoch)
            return PendingRequest;
        if (!CanOffer())
            return Task.CompletedTask;
        _armed = true;
        var cancellation = new CancellationTokenSource();
        _request = cancellation;
        var document = _editor.Document;
        // Captured so that a result is dropped if the editor moves to another top level.
        var owner = Avalonia.Controls.TopLevel.GetTopLevel(_editor);
        // Asynchronous continuations keep awaiters from running inline inside the finally block
        // below.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PendingRequest = completion.Task;
        _operations.Add(completion.Task);
        _ = RunAsync();
        return completion.Task;

        async Task RunAsync()
        {
            ITextSourceVersion? version = null;
            var caret = -1;
            try
            {
                await Task.Delay(immediate ? 1 : 100, cancellation.Token);
                // Cancellation during the delay throws, but state changes that don't cancel are
                // caught by this check.
                if (!CanOffer() || cancellation.IsCancellationRequested || epoch != _epoch || !ReferenceEquals(_editor.Document, document) || !ReferenceEquals(Avalonia.Controls.TopLevel.GetTopLevel(_editor), owner))
                    return;
                // Snapshot of text version and caret; a result computed for older text or another
                // caret offset is discarded below.
                version = document.Version;
                caret = _editor.CaretOffset;
                var result = await _service.GetSignatureHelpAsync(document.Text, caret, cancellation.Token);
                if (!CanOffer() || cancellation.IsCancellationRequested || epoch != _epoch || !ReferenceEquals(_editor.Document, document) || document.Version != version || _editor.CaretOffset != caret || !ReferenceEquals(Avalonia.Controls.TopLevel.GetTopLevel(_editor), owner))
                    return;
                if (result == null)
                {
                    // No call at the caret, so disarm; later caret moves stop querying until a
                    // trigger character or shortcut.
                    _armed = false;
                    return;
                }
                // A result that fails validation throws and is reported through Status by the
                // general catch.
                Validate(result, document, caret);
                var selected = result.SelectedOverload;
                // Keeps the user's overload when the new result covers the same call, matching by
                // signature text rather than index.
                if (_chosenCallOffset == result.StartOffset && _chosenSignature != null)
                {
                    var preserved = result.Overloads.Select((item, index) => (item, index)).FirstOrDefault(pair => pair.item.Signature == _chosenSignature);
                    if (preserved.item != null)
                        selected = preserved.index;
                }
                // Caret outside the view: nothing is shown, and the controller stays armed.
                if (!TryPosition()) return;
                // Other editor tooltips are closed first; since those calls can change editor
                // state, the full check runs again afterwards.
                _editor.QuickInfo.Invalidate("signature help shown");
                _editor.Diagnostics?.HideTooltip("signature help shown");
                if (!(CanOffer() && !cancellation.IsCancellationRequested && epoch == _epoch && ReferenceEquals(_editor.Document, document) && document.Version == version && _editor.CaretOffset == caret && ReferenceEquals(Avalonia.Controls.TopLevel.GetTopLevel(_editor), owner)))
                    return;
                // State is stored before the popup opens; if a check then fails, HideIfCurrent
                // clears it only if it is still this request's result.
                CurrentInfo = result;
                SelectedOverload = selected;
                Popup.Child = CreateContent(result, selected);
                if (!(CanOffer() && !cancellation.IsCancellationRequested && epoch == _epoch && ReferenceEquals(_editor.Document, document) && document.Version == version && _editor.CaretOffset == caret && ReferenceEquals(Avalonia.Controls.TopLevel.GetTopLevel(_editor), owner)))
                {
                    HideIfCurrent(result, epoch);
                    return;
                }
                Popup.IsOpen = true;
                if (!(CanOffer() && !cancellation.IsCancellationRequested && epoch == _epoch && ReferenceEquals(_editor.Document, document) && document.Version == version && _editor.CaretOffset == caret && ReferenceEquals(Avalonia.Controls.TopLevel.GetTopLevel(_editor), owner)))
                {
                    HideIfCurrent(result, epoch);
                    return;
                }
                // Reached only after the popup is open and every check still holds.
                Status = string.Empty;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception e)
            {
                // Failures are reported only for a request that is still current; a null version
                // means it failed before the snapshot, so text and caret are not compared.
                if (CanOffer() && !cancellation.IsCancellationRequested && epoch == _epoch && ReferenceEquals(_editor.Document, document) && ReferenceEquals(Avalonia.Controls.TopLevel.GetTopLevel(_editor), owner) && (version == null || document.Version == version && _editor.CaretOffset == caret))
                {
                    Status = "매개변수 분석 실패: " + e.Message;
                    Hide();
                }
            }
            finally
            {
                // A newer request may already own _request, so only this request's own source is
                // cleared.
                if (ReferenceEquals(_request, cancellation))
                    _request = null;
                cancellation.Dispose();
                _operations.Remove(completion.Task);
                completion.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Checks the span, overload count and selected index, then each overload and each parameter
    /// span. With start 10 and length 5, caret 15 passes (10 &lt; 15 and 15 ≤ 15), but caret 10
    /// fails because the span must begin before the caret. Long casts keep the sums from
    /// overflowing int.
    /// </summary>
    private static void Validate(ScriptSignatureHelpResult result, AvaloniaEdit.Document.TextDocument document, int caret)
    {
        if (result.StartOffset < 0 || result.Length <= 0 || result.StartOffset >= caret || (long)result.StartOffset + result.Length < caret || (long)result.StartOffset + result.Length > document.TextLength || !CSharpScriptEditor.IsBoundary(document, result.StartOffset) || !CSharpScriptEditor.IsBoundary(document, result.EndOffset) || result.ArgumentIndex < 0 || result.Overloads.Count == 0 || result.Overloads.Count > 64 || result.SelectedOverload < 0 || result.SelectedOverload >= result.Overloads.Count)
            throw new InvalidOperationException("매개변수 범위가 현재 소스와 일치하지 않습니다.");
        // Bounds the signature to 8192 chars and documentation to 2048, allows an active index of
        // -1 meaning none, and requires each parameter span to lie inside the signature.
        foreach (var item in result.Overloads)
            if (string.IsNullOrWhiteSpace(item.Signature) || item.Signature.Length > 8192 || item.Documentation?.Length > 2048 || item.ActiveParameterIndex < -1 || item.ActiveParameterIndex >= item.Parameters.Count)
                throw new InvalidOperationException("매개변수 설명이 현재 소스와 일치하지 않습니다.");
            else
                foreach (var parameter in item.Parameters)
                    if (parameter.SignatureOffset < 0 || parameter.SignatureLength < 0 || (long)parameter.SignatureOffset + parameter.SignatureLength > item.Signature.Length || parameter.Documentation?.Length > 2048)
                        throw new InvalidOperationException("매개변수 강조 범위가 올바르지 않습니다.");
    }

    /// <summary>
    /// Caret line bottom minus scroll offset gives view coordinates; a point past the view's width,
    /// or more than one line below its height, is rejected.
    /// </summary>
    private bool TryPosition()
    {
        var view = _editor.TextArea.TextView;
        view.EnsureVisualLines();
        var point = view.GetVisualPosition(_editor.TextArea.Caret.Position, AvaloniaEdit.Rendering.VisualYPosition.LineBottom) - view.ScrollOffset;
        if (point.X < 0 || point.X > view.Bounds.Width || point.Y < 0 || point.Y > view.Bounds.Height + view.DefaultLineHeight)
            return false;
        // The anchor sits 2 px below the caret line.
        Popup.PlacementRect = new Avalonia.Rect(point.X, point.Y + 2, 1, 1);
        return true;
    }

    /// <summary>
    /// The header shows "n of m" only when there are several overloads. For "void M(int a, string
    /// b)" with an active span of offset 14 and length 8, the runs are "void M(int a, ", bold
    /// "string b" and ")".
    /// </summary>
    private Avalonia.Controls.Control CreateContent(ScriptSignatureHelpResult result, int selected)
    {
        Avalonia.Controls.TextBlock Description(string name, string text) => new() { Name = name, Text = text, FontSize = 12, Foreground = _editor.Foreground, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 650, IsHitTestVisible = false };
        var item = result.Overloads[selected];
        var panel = new Avalonia.Controls.StackPanel { Name = "ScriptSignatureHelpContent", Spacing = 5, MaxWidth = 650, IsHitTestVisible = false };
        panel.Children.Add(new Avalonia.Controls.TextBlock
        {
            Name = "ScriptSignatureHelpOverload",
            Text = result.Overloads.Count > 1
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Tcp_SignatureOverloadPosition, selected + 1, result.Overloads.Count)
                : Strings.Tcp_SignatureParameterInfo,
            FontSize = 11,
            Foreground = _editor.LineNumbersForeground,
            IsHitTestVisible = false
        });
        var signature = new Avalonia.Controls.TextBlock { Name = "ScriptSignatureHelpSignature", FontFamily = _editor.FontFamily, FontSize = 12, Foreground = _editor.Foreground, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 650, IsHitTestVisible = false };
        // An ActiveParameterIndex of -1 means no parameter is highlighted.
        var active = item.ActiveParameterIndex >= 0 ? item.Parameters[item.ActiveParameterIndex] : null;
        // A zero-length span falls back to plain text, because an empty bold run would add
        // nothing.
        if (active != null && active.SignatureLength > 0)
        {
            signature.Inlines!.Add(new Avalonia.Controls.Documents.Run(item.Signature[..active.SignatureOffset]));
            signature.Inlines.Add(new Avalonia.Controls.Documents.Run(item.Signature.Substring(active.SignatureOffset, active.SignatureLength)) { FontWeight = Avalonia.Media.FontWeight.Bold });
            signature.Inlines.Add(new Avalonia.Controls.Documents.Run(item.Signature[(active.SignatureOffset + active.SignatureLength)..]));
        }
        else
        {
            signature.Text = item.Signature;
        }
        panel.Children.Add(signature);
        if (!string.IsNullOrWhiteSpace(item.Documentation))
            panel.Children.Add(Description("ScriptSignatureHelpDocumentation", item.Documentation!));
        if (active != null)
            panel.Children.Add(Description("ScriptSignatureHelpParameter", active.Signature + (string.IsNullOrWhiteSpace(active.Documentation) ? string.Empty : Environment.NewLine + active.Documentation)));
        return new Avalonia.Controls.Border { Name = "ScriptSignatureHelpFrame", Padding = new Avalonia.Thickness(8, 6), BorderThickness = new Avalonia.Thickness(1), BorderBrush = _editor.LineNumbersForeground, Background = _editor.Background, Child = panel, CornerRadius = new Avalonia.CornerRadius(2), Focusable = false, IsHitTestVisible = false };
    }

    /// <summary>
    /// Handled keys are ignored. Escape is consumed only when there is a popup, request or armed
    /// state to clear. Up/Down cycle overloads only when the popup is open and holds more than one.
    /// </summary>
    private void KeyDown(object? sender, Avalonia.Input.KeyEventArgs args)
    {
        if (_disposed || args.Handled)
            return;
        if (args.Key == Avalonia.Input.Key.Space && args.KeyModifiers is (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift) or (Avalonia.Input.KeyModifiers.Shift | Avalonia.Input.KeyModifiers.Meta))
        {
            args.Handled = true;
            _ = RequestAsync();
        }
        else if (args.Key == Avalonia.Input.Key.Escape && !ScriptCompletionController.IsRequestKey(args) && (_armed || IsOpen || _request != null))
        {
            args.Handled = true; Invalidate();
        }
        else if (IsOpen && args.KeyModifiers == Avalonia.Input.KeyModifiers.None && args.Key is Avalonia.Input.Key.Up or Avalonia.Input.Key.Down && CurrentInfo is { Overloads.Count: > 1 })
        {
            args.Handled = true;
            // Wraps around: with 3 overloads, Up from 0 gives (0 - 1 + 3) % 3 = 2.
            var next = (SelectedOverload + (args.Key == Avalonia.Input.Key.Up ? -1 : 1) + CurrentInfo.Overloads.Count) % CurrentInfo.Overloads.Count;
            SelectedOverload = next;
            // Recorded so that the next result for the same call start keeps this overload.
            _chosenSignature = CurrentInfo.Overloads[next].Signature;
            _chosenCallOffset = CurrentInfo.StartOffset;
            Popup.Child = CreateContent(CurrentInfo, next);
        }
    }

    private void TextEntered(object? sender, Avalonia.Input.TextInputEventArgs args)
    {
        if (_disposed || string.IsNullOrEmpty(args.Text))
            return;
        // Only the last character of the input is checked for '(', ',' or ')', and the request is
        // debounced.
        if (_armed || args.Text![^1] is '(' or ',' or ')')
            _ = RequestAsync(false);
    }
        /// <summary>
        /// Caret moves re-request only while help is armed or showing.
        /// </summary>
        private void CaretChanged(object? sender, EventArgs args) { if (_armed || IsOpen) _ = RequestAsync(false); }
    private void SelectionChanged(object? sender, EventArgs args) { if (_editor.SelectionLength != 0) Invalidate(); }
    /// <summary>
    /// Cancels without disarming, then re-requests if help was active, unless the cancel re-entered
    /// and bumped the epoch.
    /// </summary>
    private void SourceChanged(object? sender, EventArgs args) { var wasOpen = _armed || IsOpen; var epoch = CancelAndHide(false); if (wasOpen && epoch == _epoch) _ = RequestAsync(false); }
    private void LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs args) => Invalidate();
    private void ScrollChanged(object? sender, EventArgs args) => Invalidate();
    private void ThemeChanged(object? sender, EventArgs args) => Invalidate();
    /// <summary>
    /// Document, read-only, font, bounds or visibility changes can invalidate the shown position
    /// and content, so help is disarmed.
    /// </summary>
    private void EditorChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs args) { if (args.Property == CSharpScriptEditor.DocumentProperty || args.Property == CSharpScriptEditor.IsReadOnlyProperty || args.Property == Avalonia.Controls.TextBlock.FontSizeProperty || args.Property == Avalonia.Controls.TextBlock.FontFamilyProperty || args.Property == Avalonia.Visual.BoundsProperty || args.Property == Avalonia.Visual.IsVisibleProperty) Invalidate(); }
    private void Attached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args) => ConnectWindow();
    private void Detached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args) { Invalidate(); DisconnectWindow(); }
    private void WindowDeactivated(object? sender, EventArgs args) => Invalidate();
    /// <summary>
    /// Only a Window raises Deactivated; other top levels leave _owner null.
    /// </summary>
    private void ConnectWindow() { DisconnectWindow(); _owner = Avalonia.Controls.TopLevel.GetTopLevel(_editor) as Avalonia.Controls.Window; if (_owner != null) _owner.Deactivated += WindowDeactivated; }
    private void DisconnectWindow() { if (_owner != null) _owner.Deactivated -= WindowDeactivated; _owner = null; }
    /// <summary>
    /// Disarms and also forgets the chosen overload.
    /// </summary>
    internal void Invalidate() => CancelAndHide(true);

    /// <summary>
    /// Returns the new epoch. Hide runs only if nothing re-entered during Cancel, whose registered
    /// callbacks run synchronously.
    /// </summary>
    private long CancelAndHide(bool disarm)
    {
        var epoch = ++_epoch;
        if (disarm) { _armed = false; _chosenCallOffset = -1; _chosenSignature = null; }
        var request = _request;
        _request = null;
        request?.Cancel();
        if (epoch == _epoch) Hide();
        return epoch;
    }

    private void Hide()
    {
        CurrentInfo = null;
        Popup.IsOpen = false;
        Popup.Child = null;
    }

    /// <summary>
    /// Avoids closing a popup that a newer request has already filled.
    /// </summary>
    private void HideIfCurrent(ScriptSignatureHelpResult result, long epoch) { if (_epoch == epoch && ReferenceEquals(CurrentInfo, result)) Hide(); }

    /// <summary>
    /// Repeated calls return the same task. Handlers are removed first so no new requests start,
    /// Invalidate cancels the running ones, and a cleanup error is raised only after every request
    /// has finished.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (_disposeTask != null)
            return new ValueTask(_disposeTask);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _disposed = true;
        _editor.TextArea.RemoveHandler(Avalonia.Input.InputElement.KeyDownEvent, KeyDown);
        _editor.TextArea.TextEntered -= TextEntered;
        _editor.TextArea.Caret.PositionChanged -= CaretChanged;
        _editor.TextArea.SelectionChanged -= SelectionChanged;
        _editor.TextArea.LostFocus -= LostFocus;
        _editor.TextChanged -= SourceChanged;
        _editor.PropertyChanged -= EditorChanged;
        _editor.ActualThemeVariantChanged -= ThemeChanged;
        _editor.TextArea.TextView.ScrollOffsetChanged -= ScrollChanged;
        _editor.AttachedToVisualTree -= Attached;
        _editor.DetachedFromVisualTree -= Detached;
        DisconnectWindow();
        Exception? cleanupError = null;
        try
        {
            Invalidate();
            Popup.PlacementTarget = null;
        }
        catch (Exception e) { cleanupError = e; }
        _ = Complete();
        return new ValueTask(_disposeTask);

        async Task Complete()
        {
            try
            {
                // Copied, because finishing requests remove themselves from the set while this
                // waits.
                await Task.WhenAll([.. _operations]);
                if (cleanupError != null) completion.TrySetException(cleanupError);
                else completion.TrySetResult();
            }
            catch (Exception e) { completion.TrySetException(e); }
        }
    }
}
