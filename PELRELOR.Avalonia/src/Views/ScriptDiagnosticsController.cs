/*
 * Runs background diagnostics on the script editor's text, checks the returned list against that
 * text, publishes it as Items, draws wavy underlines for it and shows a hover tooltip for the
 * diagnostics under the pointer. Each edit, document swap, detach or dispose goes through
 * Invalidate, which bumps an epoch, cancels the running request and clears the published items. A
 * request publishes only if, after each await, the epoch, document, version and top level still
 * match the ones it started with. Published items are tied to one document reference and version,
 * and CurrentResult gates drawing, navigation and tooltips on that pair.
 */
using System.Globalization;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Script;

namespace PELRELOR.Avalonia.Views;

internal sealed class ScriptDiagnosticsController : IBackgroundRenderer, IAsyncDisposable
{
    /// <summary>
    /// The three pen colours match the tooltip header colours used in ShowTooltipAtPoint, so a
    /// squiggle and its tooltip header agree.
    /// </summary>
    private static readonly global::Avalonia.Media.IPen ErrorPen =
        new global::Avalonia.Media.Immutable.ImmutablePen(0xFFF14C4Cu, 1.2, null, global::Avalonia.Media.PenLineCap.Flat, global::Avalonia.Media.PenLineJoin.Round, 10);

    private static readonly global::Avalonia.Media.IPen WarningPen =
        new global::Avalonia.Media.Immutable.ImmutablePen(0xFFCCA700u, 1.2, null, global::Avalonia.Media.PenLineCap.Flat, global::Avalonia.Media.PenLineJoin.Round, 10);

    private static readonly global::Avalonia.Media.IPen InfoPen =
        new global::Avalonia.Media.Immutable.ImmutablePen(0xFF4FC1FFu, 1.2, null, global::Avalonia.Media.PenLineCap.Flat, global::Avalonia.Media.PenLineJoin.Round, 10);

    private readonly CSharpScriptEditor _editor;
    private readonly TextView _textView;
    private readonly IScriptDiagnosticsService _service;
    /// <summary>
    /// Completion tasks of requests still running; each run removes its own task in its finally
    /// block, and DisposeAsync waits on a snapshot of this set.
    /// </summary>
    private readonly HashSet<Task> _operations = [];

    /// <summary>
    /// Token source of the newest request; Invalidate takes it and cancels it, and a finishing run
    /// clears it only if it is still its own.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Together with _publishedVersion, names the exact text Items were computed from; both are
    /// null whenever Items is empty after ClearItems.
    /// </summary>
    private TextDocument? _publishedDocument;
    private ITextSourceVersion? _publishedVersion;
    private global::Avalonia.Controls.Window? _window;
    /// <summary>
    /// Incremented by every Invalidate; a request remembers the value it expects and becomes stale
    /// as soon as the counter moves past it.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Epoch of the request that last published, reset to 0 by ClearItems; lets a run tell whether
    /// the items it published are still the ones in place.
    /// </summary>
    private long _publishedEpoch;
    private bool _disposed;
    private Task? _disposeTask;

    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>
    /// Takes the hooks DisposeAsync removes; the first analysis starts once the editor is attached.
    /// </summary>
    internal ScriptDiagnosticsController(CSharpScriptEditor editor, IScriptDiagnosticsService service)
    {
        _editor = editor;
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _textView = editor.TextArea.TextView;
        // One tooltip instance is reused; ShowTooltipAtPoint replaces its content on each show and
        // HideTooltip sets it back to null.
        Tooltip = new global::Avalonia.Controls.ToolTip { Name = "ScriptDiagnosticsTooltip" };
        _textView.BackgroundRenderers.Add(this);
        editor.TextChanged += SourceChanged;
        editor.AttachedToVisualTree += Attached;
        editor.DetachedFromVisualTree += Detached;
        editor.PropertyChanged += EditorChanged;
        editor.ActualThemeVariantChanged += PresentationChanged;
        // Tunnel, so the tooltip closes before the text area handles the key or the press.
        editor.AddHandler(global::Avalonia.Input.InputElement.KeyDownEvent, KeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        editor.AddHandler(global::Avalonia.Input.InputElement.PointerPressedEvent, PointerPressed, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _textView.PointerHover += Hover;
        _textView.AddHandler(TextView.PointerHoverStoppedEvent, HoverStopped);
        _textView.PointerExited += PointerLeft;
        _textView.ScrollOffsetChanged += PresentationChanged;
    }

    internal IReadOnlyList<ScriptDiagnostic> Items { get; private set; } = [];

    internal event EventHandler? DiagnosticsChanged;

    internal Task? PendingRequest { get; private set; }

    internal string Status { get; private set; } = string.Empty;

    internal global::Avalonia.Controls.ToolTip Tooltip { get; }

    /// <summary>
    /// Counts only this controller's tooltip: another tip set on the text view does not make this
    /// true.
    /// </summary>
    internal bool IsTooltipOpen =>
        !_disposed && global::Avalonia.Controls.ToolTip.GetTip(_textView) == Tooltip &&
        global::Avalonia.Controls.ToolTip.GetIsOpen(_textView);

    /// <summary>
    /// Documents longer than 200000 characters are never analysed, so they show no squiggles,
    /// because Invalidate has already cleared the old items.
    /// </summary>
    private bool CanAnalyze() =>
        !_disposed && global::Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(_editor) &&
        _editor.IsEffectivelyVisible && _editor.Document.TextLength <= 200000;

    /// <summary>
    /// True only while Items belongs to the editor's current document object at its current
    /// version; any edit or document swap makes it false.
    /// </summary>
    private bool CurrentResult() =>
        !_disposed && ReferenceEquals(_publishedDocument, _editor.Document) && _publishedVersion == _editor.Document.Version;

    /// <summary>
    /// The returned task always completes without an exception: when the result is published,
    /// cancelled, found stale or failed. immediate picks a 1 ms delay instead of the 220 ms typing
    /// delay.
    /// </summary>
    internal Task RequestUpdateAsync(bool immediate = true)
    {
        global::Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        // Invalidate raises _epoch by one, so normally epoch equals _epoch afterwards. If a
        // handler run by Invalidate started another request, _epoch moved further (for example 4
        // to 6 instead of 5) and this call gives up in favour of the newer one.
        long epoch = _epoch + 1;
        Invalidate();
        if (!CanAnalyze() || epoch != _epoch)
            return Task.CompletedTask;

        var document = _editor.Document;
        var version = document.Version;
        // The top level is captured so that moving the editor into another window makes the result
        // stale.
        var owner = global::Avalonia.Controls.TopLevel.GetTopLevel(_editor);
        var cancellation = new CancellationTokenSource();
        _request = cancellation;
        // Continuations run asynchronously so that callers awaiting the task do not run inline
        // inside RunAsync's finally block.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PendingRequest = completion.Task;
        _operations.Add(completion.Task);
        // Not awaited: RunAsync catches its own exceptions and reports the end through completion.
        _ = RunAsync();
        return completion.Task;

        // Rechecked after each await; any edit, document swap, new request, hide or window change
        // since the start makes the run drop its result.
        bool Current() => CanAnalyze() && !cancellation.IsCancellationRequested &&
            epoch == _epoch && ReferenceEquals(document, _editor.Document) &&
            version == document.Version &&
            ReferenceEquals(owner, global::Avalonia.Controls.TopLevel.GetTopLevel(_editor));

        async Task RunAsync()
        {
            try
            {
                // Each keystroke cancels the previous request through Invalidate, so during fast
                // typing only the last edit in a 220 ms pause reaches the service.
                await Task.Delay(immediate ? 1 : 220, cancellation.Token).ConfigureAwait(true);
                if (!Current())
                    return;

                // The text is read only after the delay and a passing Current check, so it matches
                // the captured version.
                string source = document.Text;
                // ConfigureAwait(true) resumes on the captured context, so the fields below are
                // written from where RequestUpdateAsync was called.
                var result = await _service.GetDiagnosticsAsync(source, cancellation.Token).ConfigureAwait(true);
                if (!Current())
                    return;
                // Validate throws on any bad item; the general catch below turns that into Status
                // and nothing is published.
                var diagnostics = Validate(result, source);
                _publishedDocument = document;
                _publishedVersion = version;
                _publishedEpoch = epoch;
                Items = diagnostics;
                Status = string.Empty;
                _textView.InvalidateVisual();
                DiagnosticsChanged?.Invoke(this, EventArgs.Empty);
                // A DiagnosticsChanged handler may have made the result stale without calling
                // Invalidate, for example by hiding the editor. Invalidate would already have
                // reset _publishedEpoch, so this withdraws only items this run itself published.
                if (!Current() && _publishedEpoch == epoch)
                    ClearItems();
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Failures of stale requests are dropped so that an old error does not overwrite
                // the state of newer text. The message is cut to 4096 characters.
                if (Current())
                {
                    string message = ex.Message;
                    if (message.Length > 4096)
                        message = message[..4096];
                    Status = string.Format(CultureInfo.CurrentCulture, Strings.Tcp_DiagnosticsFailed, message);
                    DiagnosticsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            finally
            {
                // A newer request may already have replaced _request, so it is cleared only if it
                // still holds this run's source.
                if (ReferenceEquals(_request, cancellation))
                    _request = null;
                cancellation.Dispose();
                _operations.Remove(completion.Task);
                completion.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Accepts the service's result only as a whole: a null result, more than 512 items or any
    /// single bad item throws, and nothing is published.
    /// </summary>
    private static IReadOnlyList<ScriptDiagnostic> Validate(ScriptDiagnosticsResult? result, string source)
    {
        if (result is null || result.Diagnostics.Count > 512)
            throw new InvalidOperationException(Strings.Tcp_DiagnosticCountInvalid);
        var lines = Microsoft.CodeAnalysis.Text.SourceText.From(source).Lines;

        List<ScriptDiagnostic> valid = new(result.Diagnostics.Count);
        foreach (ScriptDiagnostic diagnostic in result.Diagnostics)
        {
            // Checking Offset > source.Length - Length avoids overflow in Offset + Length. For
            // example, with length 10, offset 8 and length 3, 8 > 7, so the item is rejected.
            if (diagnostic is null || diagnostic.Offset < 0 || diagnostic.Length < 0 ||
                diagnostic.Offset > source.Length - diagnostic.Length ||
                (diagnostic.Severity != ScriptDiagnosticSeverity.Info &&
                 diagnostic.Severity != ScriptDiagnosticSeverity.Warning &&
                 diagnostic.Severity != ScriptDiagnosticSeverity.Error) ||
                string.IsNullOrWhiteSpace(diagnostic.Code) || diagnostic.Code.Length > 128 ||
                string.IsNullOrWhiteSpace(diagnostic.Message) || diagnostic.Message.Length > 4096)
                throw new InvalidOperationException(Strings.Tcp_DiagnosticRangeMismatch);
            var position = lines.GetLinePosition(diagnostic.Offset);
            if (diagnostic.Line != position.Line + 1 || diagnostic.Column != position.Character + 1)
                throw new InvalidOperationException(Strings.Tcp_DiagnosticPositionMismatch);
            valid.Add(diagnostic);
        }
        return valid.AsReadOnly();
    }

    /// <summary>
    /// Returns false if the result is stale or the diagnostic is not in Items. It returns true only
    /// if the selection was made, the result is still current and focus succeeded.
    /// </summary>
    internal bool NavigateTo(ScriptDiagnostic diagnostic)
    {
        if (!CurrentResult() || !Items.Contains(diagnostic)) return false;
        var document = _editor.Document;
        var version = document.Version;
        int start = diagnostic.Offset;
        int end = diagnostic.Offset + diagnostic.Length;
        // Each end is moved one character outward when CSharpScriptEditor.IsBoundary rejects it,
        // the same widening DisplayRange uses for drawing.
        if (!CSharpScriptEditor.IsBoundary(document, start)) start--;
        if (!CSharpScriptEditor.IsBoundary(document, end)) end++;
        // TrySelectRange gets a check so that it can refuse if the document changed or the result
        // went stale in the meantime.
        if (!_editor.TrySelectRange(start, end - start, () => CurrentResult() && document.Version == version)) return false;
        _editor.RevealSelection();
        return CurrentResult() && document.Version == version && _editor.Focus();
    }

    /// <summary>
    /// Offset may equal TextLength, which is the position after the last character. A zero-length
    /// item matches at its own offset or, unless it sits at a line end, anywhere in its
    /// one-character display range. For example, an item at 3 with length 4 matches offsets 3 to 6.
    /// </summary>
    internal IReadOnlyList<ScriptDiagnostic> GetDiagnosticsAtOffset(int offset)
    {
        if (!CurrentResult() || offset < 0 || offset > _editor.Document.TextLength)
            return [];
        // The result is sorted by descending Severity value, then with shorter ranges first, so
        // the tightest and most severe entry comes first.
        return Items.Where(item => item.Length == 0
                ? item.Offset == offset || (!IsAtLineEnd(item) && DisplayRange(item).Contains(offset))
                : offset >= item.Offset && offset < item.Offset + item.Length)
            .OrderByDescending(item => item.Severity).ThenBy(item => item.Length)
            .ToArray();
    }

    /// <summary>
    /// Gives the one-wide-space box just after the line's text for a zero-length diagnostic at a
    /// line end, in text-view coordinates with the scroll offset removed. It returns null when the
    /// line is not laid out or not visible.
    /// </summary>
    internal global::Avalonia.Rect? LineEndCell(ScriptDiagnostic item)
    {
        if (!IsAtLineEnd(item) || !_textView.VisualLinesValid)
            return null;

        var line = _editor.Document.GetLineByOffset(item.Offset).LineNumber;
        var visualLine = _textView.GetVisualLine(line);
        if (visualLine is null || visualLine.IsDisposed)
            return null;

        // A visual line can span several document lines, so the offset is measured from its first
        // document line.
        int documentLineOffset = item.Offset - visualLine.FirstDocumentLine.Offset;
        if (documentLineOffset < 0) return null;
        int column = visualLine.GetVisualColumn(documentLineOffset);
        var textLine = visualLine.GetTextLine(column, true);
        var scroll = _textView.ScrollOffset;
        double x = visualLine.GetTextLineVisualXPosition(textLine, column) - scroll.X;
        double y = visualLine.GetTextLineVisualYPosition(textLine, AvaloniaEdit.Rendering.VisualYPosition.LineTop) - scroll.Y;
        return new global::Avalonia.Rect(x, y, _textView.WideSpaceWidth, Math.Max(textLine.Height, _textView.DefaultLineHeight));
    }

    /// <summary>
    /// Zero-length and exactly at the line's EndOffset, which is before the line delimiter. The
    /// range check keeps GetLineByOffset within the document.
    /// </summary>
    private bool IsAtLineEnd(ScriptDiagnostic item) =>
        item.Length == 0 && item.Offset >= 0 && item.Offset <= _editor.Document.TextLength &&
        _editor.Document.GetLineByOffset(item.Offset).EndOffset == item.Offset;

    /// <summary>
    /// The point is in text-view coordinates. Any open diagnostic tooltip is closed first, so a
    /// failed check leaves nothing stale on screen.
    /// </summary>
    internal void ShowTooltipAtPoint(global::Avalonia.Point point)
    {
        HideTooltip("hover moved on");
        if (!CanAnalyze() || !CurrentResult() || _editor.IsCompletionOpen ||
            _editor.ScriptSearch.IsOpened || (_editor.SignatureHelp?.IsOpen ?? false) ||
            !_textView.VisualLinesValid || new global::Avalonia.Rect(_textView.Bounds.Size).Contains(point) is false)
        {
            TraceNotOffered(point);
            return;
        }

        // Adding the scroll offset turns the view point into the document's visual coordinates,
        // which the position lookups expect.
        var documentPoint = point + _textView.ScrollOffset;
        var position = _textView.GetPositionFloor(documentPoint);
        var visualLine = _textView.GetVisualLineFromVisualTop(documentPoint.Y);
        if (position is null || visualLine is null)
        {
            Trace(point, "no text row there");
            return;
        }

        int offset = _editor.Document.GetOffset(position.Value.Location);
        int column = visualLine.GetVisualColumnFloor(documentPoint, allowVirtualSpace: false);
        // True only when the pointer column falls inside a text element, not in the empty space
        // past the end of the line.
        bool insideText = visualLine.Elements.Any(element =>
            element is AvaloniaEdit.Rendering.VisualLineText &&
            column >= element.VisualColumn && column < element.VisualColumn + element.VisualLength);
        var diagnostics = GetDiagnosticsAtOffset(offset);
        if (diagnostics.Count == 0)
        {
            Trace(point, "no diagnostic there");
            return;
        }

        // Past the end of the text, only line-end diagnostics whose cell is under the pointer
        // stay, with 2 pixels of slack on the left.
        if (!insideText)
        {
            diagnostics = diagnostics.Where(item =>
            {
                if (LineEndCell(item) is { } cell && point.X >= cell.Left - 2 && point.X <= cell.Right)
                    return true;
                return false;
            }).ToArray();
            if (diagnostics.Count == 0)
            {
                Trace(point, "beside the line-end cell");
                return;
            }
        }

        // Quick info is told to close so that the two popups do not show at the same time.
        _editor.QuickInfo?.Invalidate("diagnostic shown");
        long epoch = _epoch;
        var panel = new global::Avalonia.Controls.StackPanel { Spacing = 6, MaxWidth = 590, IsHitTestVisible = false };
        // At most 8 diagnostics are shown, each as a coloured code and severity header followed by
        // the wrapped message.
        foreach (var item in diagnostics.Take(8))
        {
            panel.Children.Add(new global::Avalonia.Controls.TextBlock
            {
                Text = $"{item.Code} · {ScriptErrorListText.Severity(item.Severity)}",
                FontSize = 11,
                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                Foreground = new global::Avalonia.Media.SolidColorBrush(
                    item.Severity == ScriptDiagnosticSeverity.Error ? global::Avalonia.Media.Color.Parse("#F14C4C") :
                    item.Severity == ScriptDiagnosticSeverity.Warning ? global::Avalonia.Media.Color.Parse("#CCA700") :
                    global::Avalonia.Media.Color.Parse("#4FC1FF"))
            });
            panel.Children.Add(new global::Avalonia.Controls.TextBlock
            {
                Text = item.Message,
                FontSize = 12,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 590
            });
        }
        Tooltip.Content = panel;
        global::Avalonia.Controls.ToolTip.SetTip(_textView, Tooltip);
        global::Avalonia.Controls.ToolTip.SetPlacement(_textView, global::Avalonia.Controls.PlacementMode.Pointer);
        global::Avalonia.Controls.ToolTip.SetVerticalOffset(_textView, 20);
        // The result or epoch can change while the content is being built; a stale tooltip is
        // dropped instead of being opened.
        if (!CurrentResult() || epoch != _epoch)
        {
            HideTooltip("result changed");
            return;
        }
        global::Avalonia.Controls.ToolTip.SetIsOpen(_textView, true);
        // Checked again after opening, because the state may have changed while the tooltip
        // opened; a stale tooltip is closed at once.
        if (!CurrentResult() || epoch != _epoch || !CanAnalyze())
        {
            HideTooltip("result changed");
            return;
        }
        if (ScriptTooltipTrace.IsEnabled)
            Trace(point, "open " + string.Join(",", diagnostics.Take(8).Select(item => item.Code)));
    }

    internal void HideTooltip(string reason = "closed by the editor")
    {
        // Read before closing, since IsTooltipOpen is false afterwards and the trace would then
        // miss the close.
        bool visible = ScriptTooltipTrace.IsEnabled && IsTooltipOpen;
        void Close()
        {
            global::Avalonia.Controls.ToolTip.SetIsOpen(_textView, false);
            global::Avalonia.Controls.ToolTip.SetTip(_textView, null);
        }

        // Only this controller's tip is cleared, so a tip set on the text view by other code is
        // left alone.
        if (global::Avalonia.Controls.ToolTip.GetTip(_textView) == Tooltip)
        {
            if (visible) ScriptTooltipTrace.ClosingByPelrelor(Close);
            else Close();
        }
        Tooltip.Content = null;
        if (visible) ScriptTooltipTrace.Write("diag hide: " + reason);
    }

    private void Trace(global::Avalonia.Point point, string what)
    {
        if (ScriptTooltipTrace.IsEnabled)
            ScriptTooltipTrace.Write("diag " + what + " at " + ScriptTooltipTrace.Point(point));
    }

    /// <summary>
    /// Tests the conditions in the same order as ShowTooltipAtPoint, so the first one that failed
    /// is the one reported.
    /// </summary>
    private void TraceNotOffered(global::Avalonia.Point point)
    {
        if (!ScriptTooltipTrace.IsEnabled) return;
        Trace(point, "not offered: " + (!CanAnalyze() ? "editor hidden or too long" :
            !CurrentResult() ? "analysis not current" :
            _editor.IsCompletionOpen ? "completion open" :
            _editor.ScriptSearch.IsOpened ? "search open" :
            (_editor.SignatureHelp?.IsOpen ?? false) ? "signature help open" :
            !_textView.VisualLinesValid ? "rows not laid out" : "outside the text view"));
    }

    /// <summary>
    /// Gives the character range to underline. A zero-length item covers one character at its
    /// offset, clamped to the last character; for example, in a 10-character document an item at 10
    /// becomes 9 to 10. Both ends are then widened like in NavigateTo. An empty document gives an
    /// empty range, which Draw skips.
    /// </summary>
    private Segment DisplayRange(ScriptDiagnostic item)
    {
        var documentLength = _editor.Document.TextLength;
        if (documentLength == 0)
            return new Segment(0, 0);
        int dataOffset = item.Length == 0 ? Math.Min(item.Offset, documentLength - 1) : item.Offset;
        int dataEnd = item.Length == 0 ? dataOffset + 1 : item.Offset + item.Length;
        if (!CSharpScriptEditor.IsBoundary(_editor.Document, dataOffset)) dataOffset--;
        if (!CSharpScriptEditor.IsBoundary(_editor.Document, dataEnd)) dataEnd++;
        return new Segment(dataOffset, dataEnd - dataOffset);
    }

    public void Draw(TextView textView, global::Avalonia.Media.DrawingContext drawingContext)
    {
        // Nothing is drawn for a stale result, so squiggles never sit on text they were not
        // computed for.
        if (!CurrentResult() || !textView.VisualLinesValid || Items.Count == 0)
            return;

        var viewport = new global::Avalonia.Rect(textView.Bounds.Size);
        foreach (var item in Items)
        {
            var pen = item.Severity == ScriptDiagnosticSeverity.Error ? ErrorPen :
                item.Severity == ScriptDiagnosticSeverity.Warning ? WarningPen : InfoPen;
            // Line-end items have no characters to underline, so their wave goes under the cell
            // after the line's text.
            if (IsAtLineEnd(item))
            {
                if (LineEndCell(item) is { } lineEnd)
                    DrawWave(drawingContext, pen, lineEnd, viewport);
                continue;
            }

            var range = DisplayRange(item);
            if (range.Length == 0)
                continue;
            foreach (var visualLine in textView.VisualLines)
            {
                var elements = visualLine.Elements;
                int lineOffset = visualLine.FirstDocumentLine.Offset;
                int first = 0;
                int count = elements.Count;
                // Binary search for the first element that ends after range.Offset; elements are
                // ordered by text offset. For example, with the range starting at 12 and elements
                // ending at 5, 10 and 15, first becomes index 2.
                while (first < count)
                {
                    int middle = first + (count - first) / 2;
                    var element = elements[middle];
                    if (lineOffset + element.RelativeTextOffset + element.DocumentLength <= range.Offset)
                        first = middle + 1;
                    else
                        count = middle;
                }
                for (int index = first; index < elements.Count; index++)
                {
                    var element = elements[index];
                    // Elements are in order, so the first one starting at or after the range end
                    // ends the scan for this line.
                    if (lineOffset + element.RelativeTextOffset >= range.EndOffset)
                        break;
                    if (element is not VisualLineText)
                        continue;
                    // The range is clipped to this element, so a range spread over several
                    // elements gets one piece of wave per element.
                    int start = Math.Max(range.Offset, lineOffset + element.RelativeTextOffset);
                    int end = Math.Min(range.EndOffset, lineOffset + element.RelativeTextOffset + element.DocumentLength);
                    if (end <= start)
                        continue;
                    foreach (var rectangle in BackgroundGeometryBuilder.GetRectsForSegment(
                        textView, new Segment(start, end - start), extendToFullWidthAtLineEnd: false))
                        DrawWave(drawingContext, pen, rectangle, viewport);
                }
            }
        }
    }

    /// <summary>
    /// Draws a zigzag 2 pixels high along the bottom of the rectangle, clipped to the viewport. The
    /// baseline sits one pixel above the rectangle's bottom, but never below the viewport's bottom.
    /// </summary>
    private static void DrawWave(global::Avalonia.Media.DrawingContext drawingContext,
        global::Avalonia.Media.IPen pen, global::Avalonia.Rect rectangle, global::Avalonia.Rect viewport)
    {
        var clipped = rectangle.Intersect(viewport);
        if (clipped.Width <= 0 || clipped.Height <= 0)
            return;
        double baseline = Math.Min(rectangle.Bottom - 1, viewport.Bottom - 1);
        if (baseline < viewport.Top)
            return;
        var geometry = new global::Avalonia.Media.StreamGeometry();
        using (var context = geometry.Open())
        {
            double x = clipped.Left;
            context.BeginFigure(new global::Avalonia.Point(x, baseline), false);
            bool up = true;
            // Steps of 2 pixels alternate between the baseline and 2 pixels above it, and the last
            // step is cut at the right edge. From x 0 to 5 this gives points at 2 (up), 4 (down)
            // and 5 (up).
            while (x < clipped.Right)
            {
                x = Math.Min(clipped.Right, x + 2);
                context.LineTo(new global::Avalonia.Point(x, baseline - (up ? 2 : 0)));
                up = !up;
            }
            context.EndFigure(false);
        }
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Half-open range: Contains accepts Offset and excludes EndOffset.
    /// </summary>
    private sealed record Segment(int Offset, int Length) : ISegment
    {
        public int EndOffset => Offset + Length;
        public bool Contains(int offset) => offset >= Offset && offset < EndOffset;
    }

    /// <summary>
    /// Edits use the 220 ms delay; the request's own Invalidate has already cleared the old
    /// squiggles.
    /// </summary>
    private void SourceChanged(object? sender, EventArgs args) => RequestUpdateAsync(false);
    /// <summary>
    /// The window is connected before the request so that its deactivation can close the tooltip.
    /// </summary>
    private void Attached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs args) { ConnectWindow(); RequestUpdateAsync(false); }
    /// <summary>
    /// Detaching invalidates, which cancels the request, clears Items and makes CurrentResult false
    /// until the editor is attached again.
    /// </summary>
    private void Detached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs args) { Invalidate(); DisconnectWindow(); }
    private void EditorChanged(object? sender, global::Avalonia.AvaloniaPropertyChangedEventArgs args)
    {
        // A swapped document starts a new request; Invalidate inside it drops the items of the old
        // document.
        if (args.Property == AvaloniaEdit.TextEditor.DocumentProperty)
            RequestUpdateAsync(false);
        if (args.Property == global::Avalonia.Controls.TextBlock.FontFamilyProperty ||
            args.Property == global::Avalonia.Controls.TextBlock.FontSizeProperty ||
            args.Property == global::Avalonia.Visual.BoundsProperty ||
            args.Property == global::Avalonia.Visual.IsVisibleProperty)
            HideTooltip("editor size, font or visibility");
    }
    private void PresentationChanged(object? sender, EventArgs args) => HideTooltip("scrolled or theme changed");
    /// <summary>
    /// Events already handled elsewhere are ignored. Hover with any mouse button down shows
    /// nothing, and the event is marked handled only when a tooltip actually opened.
    /// </summary>
    private void Hover(object? sender, global::Avalonia.Input.PointerEventArgs args)
    {
        if (args.Handled)
            return;
        var point = args.GetCurrentPoint(_textView);
        if (point.Properties.IsLeftButtonPressed || point.Properties.IsRightButtonPressed || point.Properties.IsMiddleButtonPressed)
        {
            HideTooltip("mouse button down");
            Trace(point.Position, "not offered: mouse button down");
            return;
        }
        ShowTooltipAtPoint(point.Position);
        if (IsTooltipOpen)
            args.Handled = true;
    }
    private void HoverStopped(object? sender, global::Avalonia.Input.PointerEventArgs args) => HideTooltip("hover stopped");
    private void PointerLeft(object? sender, global::Avalonia.Input.PointerEventArgs args) => HideTooltip("pointer left the text");
    private void KeyDown(object? sender, global::Avalonia.Input.KeyEventArgs args) => HideTooltip("key pressed");
    private void PointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs args) => HideTooltip("mouse button pressed");
    private void WindowDeactivated(object? sender, EventArgs args) => HideTooltip("window deactivated");

    /// <summary>
    /// Unsubscribing first stops a repeated attach from subscribing twice. Only a Window top level
    /// is subscribed.
    /// </summary>
    private void ConnectWindow()
    {
        DisconnectWindow();
        _window = global::Avalonia.Controls.TopLevel.GetTopLevel(_editor) as global::Avalonia.Controls.Window;
        if (_window is not null)
            _window.Deactivated += WindowDeactivated;
    }

    private void DisconnectWindow()
    {
        if (_window is not null)
            _window.Deactivated -= WindowDeactivated;
        _window = null;
    }

    /// <summary>
    /// The epoch moves before the cancel, so anything that runs during Cancel already sees the old
    /// request as stale. _request is cleared first, so that request's finally block leaves a newer
    /// _request alone.
    /// </summary>
    private void Invalidate()
    {
        _epoch++;
        var request = _request;
        _request = null;
        request?.Cancel();
        HideTooltip("source or document changed");
        Status = string.Empty;
        ClearItems();
    }

    /// <summary>
    /// The event is raised only if items were actually removed. Resetting the published document
    /// and version makes CurrentResult false, so drawing, tooltips and navigation do nothing until
    /// the next publish.
    /// </summary>
    private void ClearItems()
    {
        bool changed = Items.Count != 0;
        Items = [];
        _publishedDocument = null;
        _publishedVersion = null;
        _publishedEpoch = 0;
        _textView.InvalidateVisual();
        if (changed)
            DiagnosticsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Repeated calls return the same task. The returned task completes once the requests running
    /// at the time of the call have finished.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        global::Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (_disposeTask is not null)
            return new ValueTask(_disposeTask);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        // Set before teardown so that CanAnalyze, CurrentResult and IsTooltipOpen already report
        // false while the handlers are removed.
        _disposed = true;
        _editor.TextChanged -= SourceChanged;
        _editor.AttachedToVisualTree -= Attached;
        _editor.DetachedFromVisualTree -= Detached;
        _editor.PropertyChanged -= EditorChanged;
        _editor.ActualThemeVariantChanged -= PresentationChanged;
        _editor.RemoveHandler(global::Avalonia.Input.InputElement.KeyDownEvent, KeyDown);
        _editor.RemoveHandler(global::Avalonia.Input.InputElement.PointerPressedEvent, PointerPressed);
        _textView.PointerHover -= Hover;
        _textView.RemoveHandler(TextView.PointerHoverStoppedEvent, HoverStopped);
        _textView.PointerExited -= PointerLeft;
        _textView.ScrollOffsetChanged -= PresentationChanged;
        _textView.BackgroundRenderers.Remove(this);
        DisconnectWindow();
        // Invalidate runs before DiagnosticsChanged is cleared, so subscribers still get the event
        // for the final clear if items were shown.
        Invalidate();
        DiagnosticsChanged = null;
        // A snapshot is taken because each finishing run removes its own task from _operations.
        _ = WaitAsync(_operations.ToArray());
        return new ValueTask(_disposeTask);

        async Task WaitAsync(Task[] operations)
        {
            try
            {
                await Task.WhenAll(operations);
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }
    }
}
