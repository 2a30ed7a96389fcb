/*
 * Shows a quick-info card for the identifier under a hovering pointer in the script editor's text
 * view, using one Avalonia ToolTip that only this controller opens and closes. Hover calls
 * RequestAtPointAsync, which hit-tests the point and records the target offset, document version
 * and epoch. It then runs an async chain: a yield, the service call, a range check, building the
 * content and opening the card, re-checking RequestIsCurrent between steps. Input, scroll, layout,
 * theme, source and window events call Invalidate, which bumps the epoch and cancels the request
 * so late results are dropped. All state is touched on the UI thread, and DisposeAsync completes
 * only after running requests finish.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Document;
using System.Diagnostics;
using System.Globalization;
using PELRELOR.Script;

namespace PELRELOR.Avalonia.Views;

/// <summary>Owns the editor's transparent tooltip contract.</summary>
internal sealed class ScriptQuickInfoController : IAsyncDisposable
{
    private readonly CSharpScriptEditor _editor;
    private readonly TextView _textView;
    private readonly IScriptQuickInfoService _service;
    /// <summary>
    /// Completion tasks of requests still running; each request removes its own task in its finally
    /// block, and DisposeAsync waits on a snapshot of the set.
    /// </summary>
    private readonly HashSet<Task> _operations = [];
    /// <summary>
    /// The text view's tooltip-service flag before construction, put back by DisposeAsync.
    /// </summary>
    private readonly bool _previousToolTipService;
    /// <summary>
    /// The text view's tip before construction; Hide puts it back whenever it removes this
    /// controller's card.
    /// </summary>
    private readonly object? _previousTip;
    /// <summary>
    /// Cancellation source of the request in flight. Invalidate clears it, and a request's finally
    /// block clears it only if it still owns it.
    /// </summary>
    private CancellationTokenSource? _request;
    private Window? _ownerWindow;
    /// <summary>
    /// Last hover point in text-view coordinates. RequestIsCurrent hit-tests it again, so text
    /// moving under a still pointer drops the request.
    /// </summary>
    private Point _point;
    /// <summary>
    /// Document offset of the hovered character, or -1 while no request is active.
    /// </summary>
    private int _targetOffset = -1;
    /// <summary>
    /// Incremented by every Invalidate. A request captures the value at start and is stale once the
    /// two differ.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Epoch of the request whose result is in CurrentInfo, or 0 after Hide, so HidePublished
    /// closes only that request's own card.
    /// </summary>
    private long _publishedEpoch;
    private object? _activeVersion;
    /// <summary>
    /// True from the start of a request until the next Invalidate, including while its card is
    /// open.
    /// </summary>
    private bool _active;
    private bool _disposed;
    /// <summary>
    /// Kept so that repeated DisposeAsync calls all return the same task.
    /// </summary>
    private Task? _disposeTask;

    /// <summary>
    /// Takes the hooks DisposeAsync removes. The card is opened and closed only by this
    /// controller, so the text view's own tooltip service stays off until disposal restores it.
    /// </summary>
    internal ScriptQuickInfoController(CSharpScriptEditor editor, IScriptQuickInfoService service)
    {
        _editor = editor;
        // Only the service is checked here; a null editor fails on the next line with a
        // NullReferenceException.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _textView = editor.TextArea.TextView;
        Tooltip = new ToolTip { Name = "ScriptQuickInfoTooltip" };
        _previousToolTipService = ToolTip.GetServiceEnabled(_textView);
        _previousTip = ToolTip.GetTip(_textView);
        // With the service off, the text view's own hover tooltip cannot open or close this card
        // behind the controller's back.
        ToolTip.SetServiceEnabled(_textView, false);
        _textView.PointerHover += Hover;
        _textView.AddHandler(TextView.PointerHoverStoppedEvent, HoverStopped);
        _textView.PointerExited += PointerExited;
        _textView.ScrollOffsetChanged += ScrollChanged;
        _textView.VisualLinesChanged += LayoutChanged;
        editor.TextChanged += SourceChanged;
        editor.PropertyChanged += EditorChanged;
        editor.ActualThemeVariantChanged += ThemeChanged;
        editor.AttachedToVisualTree += Attached;
        editor.DetachedFromVisualTree += Detached;
        // Tunnel, so the card closes before the text area handles the press or the key.
        editor.AddHandler(InputElement.PointerPressedEvent, PointerPressed, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        editor.AddHandler(InputElement.KeyDownEvent, KeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    internal ToolTip Tooltip { get; }
    internal Task? PendingRequest { get; private set; }
    internal ScriptQuickInfoResult? CurrentInfo { get; private set; }
    /// <summary>
    /// Counts as open only when this controller's card is the current tip; another tip being open
    /// does not count.
    /// </summary>
    internal bool IsOpen => !_disposed
        && ToolTip.GetTip(_textView) == Tooltip
        && ToolTip.GetIsOpen(_textView);
    internal string? Status { get; private set; }
    /// <summary>
    /// Quick info yields to every other editor popup. While any of them is open, no new request
    /// starts and a running one fails RequestIsCurrent.
    /// </summary>
    private bool CanOffer() => !_disposed
        && _editor.IsAttachedToVisualTree()
        && _editor.IsEffectivelyVisible
        && !_editor.IsCompletionOpen
        && !_editor.ScriptSearch.IsOpened
        && _editor.Diagnostics?.IsTooltipOpen != true
        && _editor.SignatureHelp?.IsOpen != true;

    /// <summary>Reads the complete semantic symbol after its visualized line stops moving.</summary>
    internal Task RequestAtPointAsync(Point textViewPoint)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Fast path: if the point still hits the same character offset in the same document
        // version while a request runs or its card is open, only _point moves. For example, a
        // pointer moving within one character cell keeps offset 120 and does not restart; moving
        // to the next letter gives 121 and does.
        if (_active && CanOffer() && (_request is not null || IsOpen)
            && _activeVersion == _editor.Document.Version && TryHit(textViewPoint, out int hitOffset) && hitOffset == _targetOffset)
        {
            _point = textViewPoint;
            // PendingRequest was set by the request that made _active true.
            return PendingRequest!;
        }
        // Any other hover closes the old card and bumps the epoch before the new hit test, so an
        // older request cannot publish.
        Invalidate("hover moved on");
        if (!CanOffer())
        {
            TraceNotOffered(textViewPoint);
            return Task.CompletedTask;
        }
        var document = _editor.Document;
        if (!TryHit(textViewPoint, out int offset))
        {
            TraceAt("not a symbol", textViewPoint);
            return Task.CompletedTask;
        }
        TraceAt("request", textViewPoint);
        _point = textViewPoint;
        _targetOffset = offset;
        _active = true;
        // The version, top level and epoch captured here are the snapshot that RequestIsCurrent
        // compares against after each await.
        var version = document.Version;
        _activeVersion = version;
        var owner = TopLevel.GetTopLevel(_editor);
        long epoch = _epoch;
        var cancellation = new CancellationTokenSource();
        _request = cancellation;
        // Continuations run asynchronously, so callers awaiting this task do not run inline inside
        // the finally block below.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PendingRequest = completion.Task;
        _operations.Add(completion.Task);
        // Errors are handled inside RunAsync, and the completion source only gets TrySetResult, so
        // the returned task never faults or cancels.
        _ = RunAsync();
        return completion.Task;

        async Task RunAsync()
        {
            try
            {
                // Yields once so queued dispatcher work, such as a layout pass that moves lines,
                // runs before the first check. If it is cancelled, the delay throws into the
                // filtered catch below.
                await Task.Delay(1, cancellation.Token).ConfigureAwait(true);
                if (!RequestIsCurrent(document, offset, version, owner, cancellation, epoch)) return;
                // The service gets the whole text of this version, and offset refers to that text.
                var result = await _service.GetQuickInfoAsync(document.Text, offset, cancellation.Token).ConfigureAwait(true);
                // A null result means there is nothing to show; no card opens and Status is
                // unchanged.
                if (!RequestIsCurrent(document, offset, version, owner, cancellation, epoch) || result is null)
                {
                    return;
                }
                // Validate before opening; no card opens on a range that does not match the source.
                if (result.StartOffset < 0 || result.Length <= 0 || result.StartOffset > offset
                    || result.StartOffset + (long)result.Length <= offset
                    || result.StartOffset + (long)result.Length > document.TextLength
                    || !CSharpScriptEditor.IsBoundary(document, result.StartOffset)
                    || !CSharpScriptEditor.IsBoundary(document, result.StartOffset + result.Length)
                    || string.IsNullOrWhiteSpace(result.Signature)
                    || result.Signature.Length > 4096
                    || result.Documentation?.Length > 2048)
                {
                    throw new InvalidOperationException("퀵 인포 범위가 현재 소스와 일치하지 않습니다.");
                }
                // The content is set before the tip is attached, so the card never appears showing
                // an older result.
                Tooltip.Content = CreateContent(result);
                if (!RequestIsCurrent(document, offset, version, owner, cancellation, epoch)) return;
                // CurrentInfo and _publishedEpoch are set before SetTip, so HidePublished can
                // recognise this card if a later check fails.
                CurrentInfo = result;
                _publishedEpoch = epoch;
                ToolTip.SetTip(_textView, Tooltip);
                // Setting the tip can synchronously run handlers that invalidate or replace the
                // tip, so the request is checked again after each property change.
                if (!RequestIsCurrent(document, offset, version, owner, cancellation, epoch)
                    || !ReferenceEquals(ToolTip.GetTip(_textView), Tooltip))
                {
                    // Closes only when this result is still the published one, so a card published
                    // by a newer request survives.
                    HidePublished(result, epoch);
                    return;
                }
                // Places the card at the pointer, 20 units lower.
                ToolTip.SetPlacement(_textView, PlacementMode.Pointer);
                ToolTip.SetVerticalOffset(_textView, 20);
                if (!RequestIsCurrent(document, offset, version, owner, cancellation, epoch)
                    || !ReferenceEquals(ToolTip.GetTip(_textView), Tooltip))
                {
                    HidePublished(result, epoch);
                    return;
                }
                ToolTip.SetIsOpen(_textView, true);
                if (!RequestIsCurrent(document, offset, version, owner, cancellation, epoch))
                {
                    HidePublished(result, epoch);
                    return;
                }
                // An empty string marks the last request as succeeded, unlike null before any
                // request and the failure text below.
                Status = string.Empty;
                if (ScriptTooltipTrace.IsEnabled) TraceAt($"open {result.Kind}", _point);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A failure from a stale request is dropped silently so it cannot close a newer
                // card.
                if (RequestIsCurrent(document, offset, version, owner, cancellation, epoch))
                {
                    Status = $"퀵 인포 분석 실패: {ex.Message}";
                    Hide("analysis failed");
                }
            }
            finally
            {
                // A newer request may already own _request; only the owning request clears the
                // field.
                if (ReferenceEquals(_request, cancellation)) _request = null;
                cancellation.Dispose();
                _operations.Remove(completion.Task);
                // The task is removed from _operations before it completes, so DisposeAsync's
                // snapshot never waits on a finished request twice.
                completion.TrySetResult();
            }
        }
    }

    /// <summary>Identical text/source version/position/top-level/epoch only.</summary>
    private bool RequestIsCurrent(TextDocument document, int offset, ITextSourceVersion version,
        TopLevel? owner, CancellationTokenSource cancellation, long epoch) =>
        CanOffer()
        && _active
        && !cancellation.IsCancellationRequested
        && epoch == _epoch
        && ReferenceEquals(_editor.Document, document)
        && document.Version == version
        && ReferenceEquals(TopLevel.GetTopLevel(_editor), owner)
        && TryHit(_point, out int currentOffset)
        && currentOffset == offset;

    /// <summary>
    /// Maps a text-view point to a document offset and returns true only when the character there
    /// can belong to an identifier. For example, point (10, 5) with scroll offset (0, 200) is
    /// looked up as text point (10, 205).
    /// </summary>
    private bool TryHit(Point point, out int offset)
    {
        offset = -1;
        // Fails outside the view's bounds or while the visual lines are invalid, for example
        // between an edit and the next layout.
        if (!_textView.VisualLinesValid || !new Rect(_textView.Bounds.Size).Contains(point)) return false;
        var textPoint = point + _textView.ScrollOffset;
        var location = _textView.GetPositionFloor(textPoint);
        // An end-of-line position means the pointer is past the last character of the line.
        if (!location.HasValue || location.Value.IsAtEndOfLine) return false;
        var visualLine = _textView.GetVisualLineFromVisualTop(textPoint.Y);
        if (visualLine is null) return false;
        int column = visualLine.GetVisualColumnFloor(textPoint, false);
        // The line's top/bottom padding is not text; AvaloniaEdit's floor helpers return
        // the nearest hit in that void.
        if (visualLine.Elements.FirstOrDefault(item => column >= item.VisualColumn
            && column < item.VisualColumn + item.VisualLength) is not VisualLineText) return false;
        var document = _editor.Document;
        offset = document.GetOffset(location.Value.Location);
        // Guards GetCharAt against an offset at or beyond the end of the document.
        if (offset < 0 || offset >= document.TextLength) return false;
        char character = document.GetCharAt(offset);
        var category = char.GetUnicodeCategory(character);
        // Accepts letters, digits, '@' for verbatim identifiers, '\' for Unicode escapes, '_', and
        // the combining, format and connector categories that C# identifiers allow.
        return char.IsLetterOrDigit(character) || character is '@' or '\\' or '_' ||
            category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.Format or UnicodeCategory.ConnectorPunctuation;
    }

    private Control CreateContent(ScriptQuickInfoResult result)
    {
        // Every part is hit-test invisible, so pointer input passes through the card.
        var content = new StackPanel
        {
            Name = "ScriptQuickInfoContent",
            Spacing = 5,
            MaxWidth = 610,
            IsHitTestVisible = false,
        };
        var kind = new TextBlock
        {
            Name = "ScriptQuickInfoKind",
            Text = result.Kind,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            IsHitTestVisible = false,
        };
        // The kind colour comes from a resource; a theme change closes the card anyway.
        WorkspaceDesign.UseResource(kind, TextBlock.ForegroundProperty, "PelrelorLinkBrush");
        // The signature uses the editor's font and wraps at the same 610 width as the panel.
        var signature = new TextBlock
        {
            Name = "ScriptQuickInfoSignature",
            Text = result.Signature,
            FontFamily = _editor.FontFamily,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 610,
            IsHitTestVisible = false,
        };
        content.Children.Add(kind);
        content.Children.Add(signature);
        // Documentation is optional and gets its own block only when it has visible text.
        if (!string.IsNullOrWhiteSpace(result.Documentation))
        {
            content.Children.Add(new TextBlock
            {
                Name = "ScriptQuickInfoDocumentation",
                Text = result.Documentation,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 610,
                IsHitTestVisible = false,
            });
        }
        return content;
    }

    private void Hover(object? sender, PointerEventArgs args)
    {
        // Hover already handled by another handler is ignored.
        if (args.Handled) return;
        var point = args.GetCurrentPoint(_textView);
        // A pressed button means a selection or drag is in progress, so no request starts and the
        // current card closes.
        if (point.Properties.IsLeftButtonPressed || point.Properties.IsRightButtonPressed || point.Properties.IsMiddleButtonPressed)
        {
            // Selection/drag has its own mouse sequence; the old completed hover must die.
            Invalidate("mouse button down");
            return;
        }
        // Closes the diagnostics tooltip first; otherwise CanOffer would refuse while it is open.
        _editor.Diagnostics?.HideTooltip("hover moved on");
        _ = RequestAtPointAsync(point.Position);
    }
    private void HoverStopped(object? sender, PointerEventArgs args) => Invalidate("hover stopped");
    private void PointerExited(object? sender, PointerEventArgs args) => Invalidate("pointer left the text");
    private void PointerPressed(object? sender, PointerPressedEventArgs args) => Invalidate("mouse button pressed");
    private void KeyDown(object? sender, KeyEventArgs args) => Invalidate("key pressed");
    private void SourceChanged(object? sender, EventArgs args) => Invalidate("source changed");
    private void ScrollChanged(object? sender, EventArgs args) => Invalidate("scrolled");
    private void ThemeChanged(object? sender, EventArgs args) => Invalidate("theme changed");
    private void LayoutChanged(object? sender, EventArgs args)
    {
        // Closes only when the character under the still pointer has changed. For example, if text
        // now at the hovered point is offset 140 instead of 120, or nothing hits, the card closes;
        // a redraw that still hits 120 keeps it.
        if (_active && (!TryHit(_point, out int offset) || offset != _targetOffset)) Invalidate("text moved");
    }
    // Only the four audited properties of a visible editor; this closes geometry.
    private void EditorChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Changes to size, font or visibility move text under the pointer, so the card closes.
        if (args.Property == TextBlock.FontSizeProperty || args.Property == TextBlock.FontFamilyProperty
            || args.Property == Visual.BoundsProperty || args.Property == Visual.IsVisibleProperty)
        {
            Invalidate("editor size, font or visibility");
        }
    }
    /// <summary>
    /// Reattaching can mean a new window, so the Deactivated hook is rebuilt.
    /// </summary>
    private void Attached(object? sender, VisualTreeAttachmentEventArgs args) => ConnectWindow();
    private void Detached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        Invalidate("editor detached");
        DisconnectWindow();
    }
    private void WindowDeactivated(object? sender, EventArgs args) => Invalidate("window deactivated");

    private void ConnectWindow()
    {
        // Unhooks first, so at most one Deactivated handler is attached. A top level that is not a
        // Window gets no hook.
        DisconnectWindow();
        _ownerWindow = TopLevel.GetTopLevel(_editor) as Window;
        if (_ownerWindow != null) _ownerWindow.Deactivated += WindowDeactivated;
    }

    private void DisconnectWindow()
    {
        if (_ownerWindow != null) _ownerWindow.Deactivated -= WindowDeactivated;
        _ownerWindow = null;
    }

    /// <summary>The one popup closer.</summary>
    internal void Invalidate(string reason = "closed by the editor")
    {
        // A closed popup must also reject its already running service.
        _epoch++;
        // Clearing the target state makes the fast path in RequestAtPointAsync fail until a new
        // request starts.
        _active = false;
        _targetOffset = -1;
        _activeVersion = null;
        // The field is cleared before Cancel, so the cancelled request's finally block sees that
        // it no longer owns _request.
        var cancellation = _request; _request = null; cancellation?.Cancel();
        Hide(reason);
    }

    private void Hide(string reason)
    {
        // Checked before closing, because IsOpen turns false once the card is closed.
        bool traceClose = ScriptTooltipTrace.IsEnabled && IsOpen;
        CurrentInfo = null;
        _publishedEpoch = 0;
        // The text view's tip is changed only when it is this card; a tip set elsewhere is left
        // alone.
        if (ReferenceEquals(ToolTip.GetTip(_textView), Tooltip))
        {
            void Close()
            {
                ToolTip.SetIsOpen(_textView, false);
                ToolTip.SetTip(_textView, _previousTip);
            }
            if (traceClose) ScriptTooltipTrace.ClosingByPelrelor(Close);
            else Close();
        }
        // The content is cleared even when the card was not the current tip, so an unpublished
        // result is not kept.
        Tooltip.Content = null;
        if (traceClose) Trace($"hide: {reason}");
    }

    private void HidePublished(ScriptQuickInfoResult info, long epoch)
    {
        // Both the epoch and the result reference must match; a stale request cannot close a card
        // published by a newer one.
        if (_publishedEpoch == epoch && ReferenceEquals(CurrentInfo, info)) Hide("result no longer current");
    }

    private static void Trace(string what)
    {
        if (ScriptTooltipTrace.IsEnabled) ScriptTooltipTrace.Write($"quick info {what}");
    }

    private static void TraceAt(string what, Point point)
    {
        if (ScriptTooltipTrace.IsEnabled) ScriptTooltipTrace.Write($"quick info {what} at {ScriptTooltipTrace.Point(point)}");
    }

    private void TraceNotOffered(Point point)
    {
        if (!ScriptTooltipTrace.IsEnabled) return;
        // Checks the reasons in the same order as CanOffer and reports the first that applies.
        TraceAt("not offered: " + (_disposed ? "closed"
            : !_editor.IsAttachedToVisualTree() || !_editor.IsEffectivelyVisible ? "editor hidden"
            : _editor.IsCompletionOpen ? "completion open"
            : _editor.ScriptSearch.IsOpened ? "search open"
            : _editor.Diagnostics?.IsTooltipOpen == true ? "diagnostic tooltip open"
            : "signature help open"), point);
    }

    public ValueTask DisposeAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // The awaitable covers an in-flight analyzer call so editor teardown actually waits.
        if (_disposeTask != null) return new ValueTask(_disposeTask);
        var disposeCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = disposeCompletion.Task;
        // Set before anything else, so any request that resumes later fails CanOffer and stops
        // without publishing.
        _disposed = true;
        _textView.PointerHover -= Hover;
        _textView.RemoveHandler(TextView.PointerHoverStoppedEvent, HoverStopped);
        _textView.PointerExited -= PointerExited;
        _textView.ScrollOffsetChanged -= ScrollChanged;
        _textView.VisualLinesChanged -= LayoutChanged;
        _editor.TextChanged -= SourceChanged;
        _editor.PropertyChanged -= EditorChanged;
        _editor.ActualThemeVariantChanged -= ThemeChanged;
        _editor.AttachedToVisualTree -= Attached;
        _editor.DetachedFromVisualTree -= Detached;
        _editor.RemoveHandler(InputElement.PointerPressedEvent, PointerPressed);
        _editor.RemoveHandler(InputElement.KeyDownEvent, KeyDown);
        DisconnectWindow();
        // A failure in Invalidate is held so that the service restore and the wait still run; it
        // is reported through the returned task.
        Exception? cleanupError = null;
        try
        {
            Invalidate("editor closed");
        }
        catch (Exception ex)
        {
            cleanupError = ex;
        }
        // The tooltip service is restored without waiting for running requests; they can no longer
        // publish.
        ToolTip.SetServiceEnabled(_textView, _previousToolTipService);
        _ = WaitForOperationsAsync();
        return new ValueTask(_disposeTask);

        async Task WaitForOperationsAsync()
        {
            try
            {
                // Waits on a copy of the set, because each request removes its task while this
                // await is pending. Request tasks never fault, so any failure here comes from
                // cleanup.
                await Task.WhenAll([.. _operations]).ConfigureAwait(true);
                if (cleanupError != null) disposeCompletion.TrySetException(cleanupError);
                else disposeCompletion.TrySetResult();
            }
            catch (Exception ex)
            {
                disposeCompletion.TrySetException(ex);
            }
        }
    }
}
