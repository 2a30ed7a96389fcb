/*
 * Pins hex inspector controls under chosen physical lines of an AvaloniaEdit text view. As a line
 * transformer it appends a zero-width, tall element to the end of each pinned line so the text
 * view reserves vertical space. An overlay layer then places a LineHexInspectorView into that gap
 * during its arrange pass, for pinned lines that are currently in view. Pins are text anchors at
 * line starts, and each line's data comes from the supplied callback, cached by document line and
 * length. Views are created lazily and released when scrolled off, hidden or detached, keeping
 * selection, caret and scroll for the next view; resets and front-of-buffer removals drop pins.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Independently expandable hex views laid out beneath monitored lines of
/// the raw source.
/// </summary>
public sealed class MonitorRawDetails : IVisualLineTransformer, IDisposable
{
    /// <summary>
    /// One pin: an anchor at the line start, the DocumentLine captured when pinned, the live view
    /// if any, and the rectangle computed for it in the latest visibility pass.
    /// </summary>
    private sealed class Expansion
    {
        public Expansion(TextAnchor anchor, DocumentLine line)
        {
            Anchor = anchor;
            Line = line;
        }
        public TextAnchor Anchor { get; }
        public DocumentLine Line { get; }
        public LineHexInspectorView? View { get; set; }
        public Rect Bounds { get; set; }
        /// <summary>
        /// Editor state copied out by Save when a view is released and written back by Restore into
        /// the next view created for this pin.
        /// </summary>
        private int _selectionStart, _selectionLength, _caret;
        private Vector _scroll;
        /// <summary>Remember the live inspector's editor position before its realization cycle ends.</summary>
        public void Save()
        {
            var view = View;
            if (view is null) return;
            _selectionStart = view.Editor.SelectionStart;
            _selectionLength = view.Editor.SelectionLength;
            _caret = view.Editor.CaretOffset;
            _scroll = view.CaptureScroll();
        }
        /// <summary>Apply the remembered editor position after a new or recreated inspector exists.</summary>
        public void Restore()
        {
            var view = View;
            if (view is null) return;
            var length = view.Editor.Document.TextLength;
            // Clamped against the new text length: with a saved start of 10, a length of 5 and a
            // text length of 12 this selects (10, 2); with a text length of 8 it selects (8, 0).
            view.Editor.Select(Math.Min(_selectionStart, length), Math.Min(_selectionLength, Math.Max(0, length - _selectionStart)));
            view.Editor.CaretOffset = Math.Min(_caret, length);
            view.RestoreScroll(_scroll);
        }
    }
    /// <summary>
    /// Overlay panel inserted into the text view; its arrange pass drives view creation and
    /// placement through the owner.
    /// </summary>
    private sealed class InspectorLayer : Panel
    {
        private readonly MonitorRawDetails _owner;
        public InspectorLayer(MonitorRawDetails owner) => _owner = owner;
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var item in _owner._expanded) item.View?.Measure(item.Bounds.Size);
            // Returns a zero size, so the layer requests no space of its own.
            return default;
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Runs first so views are created or released and Bounds are recomputed before the
            // loop arranges them.
            _owner.UpdateVisible();
            foreach (var item in _owner._expanded)
            {
                var view = item.View;
                if (view is null) continue;
                view.Measure(item.Bounds.Size);
                view.Arrange(item.Bounds);
            }
            return finalSize;
        }
    }
    /// <summary>
    /// Visual length 1 and document length 0: it takes one visual column but consumes no document
    /// text, and its run makes the line taller.
    /// </summary>
    private sealed class DescentElement : VisualLineElement
    {
        private readonly TextRunProperties _properties;
        private readonly double _baseline, _height;
        public DescentElement(TextRunProperties properties, double baseline, double height)
            : base(1, 0)
        {
            _properties = properties;
            _baseline = baseline;
            _height = height;
        }
        public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
            => new DescentRun(_properties, _baseline, _height);
    }
    /// <summary>
    /// Draws nothing; its only effect is the height it reports to line layout.
    /// </summary>
    private sealed class DescentRun : DrawableTextRun
    {
        private readonly TextRunProperties _properties;
        private readonly double _baseline, _height;
        public DescentRun(TextRunProperties properties, double baseline, double height)
        {
            _properties = properties;
            _baseline = baseline;
            _height = height;
        }
        public override TextRunProperties Properties => _properties;
        public override int Length => 1;
        /// <summary>
        /// Zero width, so it adds no horizontal extent, only height.
        /// </summary>
        public override global::Avalonia.Size Size => new(0, _height);
        public override double Baseline => _baseline;
        public override void Draw(DrawingContext drawingContext, Point origin) { }
    }
    private readonly PelrelorTextEditor _editor;
    /// <summary>
    /// Called with a line's start offset and total length, delimiter included; a null result marks
    /// the line as not monitored.
    /// </summary>
    private readonly Func<int, int, MonitorRawLine> _getLine;
    private readonly List<Expansion> _expanded = new();
    /// <summary>
    /// Stores the line length at load time so GetLine can tell when to reload.
    /// </summary>
    private readonly Dictionary<DocumentLine, (int Length, MonitorRawLine? Line)> _lineCache = new();
    private readonly InspectorLayer _layer;
    private readonly List<Visual> _visibilityAncestors = new();
    /// <summary>
    /// Built lazily by IsExpanded from anchor offsets and set to null whenever pins or anchors may
    /// have changed.
    /// </summary>
    private Dictionary<int, Expansion>? _expandedOffsets;
    private bool _disposed;
    /// <summary>
    /// The expansion generation grows on every add or remove, letting UpdateVisible detect pin
    /// changes made by callbacks during its loop. The destructive value is the editor counter last
    /// seen, so InvalidateData can notice changes that skipped BeforeChange.
    /// </summary>
    private long _expansionGeneration, _seenDestructiveGeneration;

    public MonitorRawDetails(PelrelorTextEditor editor, Func<int, int, MonitorRawLine> getLine)
    {
        _editor = editor;
        _getLine = getLine;
        _seenDestructiveGeneration = editor.DestructiveChangeGeneration;
        // Clipping keeps an inspector that is partly scrolled out from drawing outside the text
        // view.
        _layer = new InspectorLayer(this) { ClipToBounds = true };
        ((ISetLogicalParent)_layer).SetParent(editor.TextArea.TextView);
        // Placed above the caret layer so inspectors draw over the text and caret beneath them.
        editor.TextArea.TextView.InsertLayer(_layer, KnownLayer.Caret, LayerInsertionPosition.Above);
        editor.TextArea.TextView.LineTransformers.Add(this);
        editor.TextArea.TextView.VisualLinesChanged += LinesChanged;
        editor.TextArea.TextView.ScrollOffsetChanged += LinesChanged;
        editor.TextArea.TextView.SizeChanged += ViewportSizeChanged;
        editor.PreparingBufferChange += BeforeChange;
        editor.AttachedToVisualTree += Attached;
        editor.DetachedFromVisualTree += Detached;
        editor.PropertyChanged += EditorPropertyChanged;
        // Tunnel routing sees the key before TextArea's own bubbling handlers.
        editor.TextArea.AddHandler(InputElement.KeyDownEvent, KeyDown, RoutingStrategies.Tunnel);
    }
    /// <summary>Number of currently pinned independent inspectors.</summary>
    public int ExpandedCount { get { Prune(); return _expanded.Count; } }
    /// <summary>Return only spawned hex rows, without TextView's internal visual children.</summary>
    internal IReadOnlyList<LineHexInspectorView> InspectorViews => _layer.Children.OfType<LineHexInspectorView>().ToArray();

    /// <summary>Toggle the line currently containing the caret.</summary>
    public bool ToggleAtCaret()
    {
        if (_disposed) return false;
        Prune();
        var line = _editor.Document.GetLineByOffset(_editor.CaretOffset);
        // A range test also finds a pin whose anchor has drifted away from the line start, so the
        // toggle removes it instead of adding a second one.
        var index = _expanded.FindIndex(a => a.Anchor.Offset >= line.Offset && a.Anchor.Offset <= line.EndOffset);
        if (index >= 0)
        {
            Remove(_expanded[index]);
            // Dropping the cache entry makes the next toggle call the data callback again.
            _lineCache.Remove(line);
        }
        else
        {
            // Lines without monitored data cannot be pinned, and the method reports false.
            if (GetLine(line) is null) return false;
            var anchor = _editor.Document.CreateAnchor(line.Offset);
            // BeforeInsertion keeps the anchor before any text inserted exactly at its offset, so
            // it stays at the line start.
            anchor.MovementType = AnchorMovementType.BeforeInsertion;
            _expanded.Add(new Expansion(anchor, line));
            _expansionGeneration++;
        }
        // The Refresh redraw reruns Transform, which adds or drops the descent for this line.
        _expandedOffsets = null;
        Refresh();
        return true;
    }
    /// <summary>Ctrl/Cmd+R keyboard command while the editor owns focus.</summary>
    private void KeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers must match exactly, so Ctrl+Shift+R does not toggle; keys whose source is an
        // inspector's own input are left alone.
        if (!LineHexInspectorView.OwnsInput(e.Source) && !e.Handled && e.Key == Key.R && e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta)
        {
            ToggleAtCaret();
            e.Handled = true;
        }
    }
    /// <summary>Relocate anchors to the final post-change document state.</summary>
    private void BeforeChange(bool reset, int removed)
    {
        // Recording the generation here stops the next InvalidateData from treating this change as
        // an unseen destructive one.
        _seenDestructiveGeneration = _editor.DestructiveChangeGeneration;
        _expandedOffsets = null;
        // Cached lines and lengths may not match after a reset or a removal, so the whole cache is
        // discarded.
        if (reset || removed != 0) _lineCache.Clear();
        foreach (var item in _expanded.ToArray())
        {
            // Drops pins anchored inside the first removed characters: with removed = 100, a pin
            // at offset 40 goes and one at 120 stays.
            if (reset || item.Anchor.IsDeleted || item.Anchor.Offset < removed) Remove(item);
        }
    }
    /// <summary>Discard expansions whose line vanished by paths that did not use the editor hook.</summary>
    private void Prune()
    {
        // Iterates a copy because Remove mutates the list.
        foreach (var item in _expanded.ToArray()) if (item.Anchor.IsDeleted) Remove(item);
    }
    /// <summary>Return whether a document line has an inspector.</summary>
    private bool IsExpanded(DocumentLine line)
    {
        // Keys are anchor offsets, so a line counts as expanded only when its pin's anchor sits
        // exactly at its start offset.
        _expandedOffsets ??= _expanded.Where(a => !a.Anchor.IsDeleted).ToDictionary(a => a.Anchor.Offset);
        return _expandedOffsets.ContainsKey(line.Offset);
    }
    /// <summary>Return whether a raw physical-line offset has an inspector.</summary>
    internal bool IsExpandedAtOffset(int offset) => !_disposed && IsExpanded(_editor.Document.GetLineByOffset(Math.Clamp(offset, 0, _editor.Document.TextLength)));
    /// <summary>Descend only at the end of an expanded physical line.</summary>
    public void Transform(ITextRunConstructionContext context, System.Collections.Generic.IList<VisualLineElement> elements)
    {
        // Only the first document line of a visual line is checked, so a folded span is judged by
        // its first line.
        if (_disposed || !IsExpanded(context.VisualLine.FirstDocumentLine)) return;
        var line = context.VisualLine.FirstDocumentLine;
        var item = GetLine(line);
        if (item is null) return;
        // The transform is recalculated whenever lines change, so descents follow resize/scroll.
        double height = context.TextView.DefaultLineHeight + LineHexInspectorView.GetPreferredHeight(item.Bytes.Length, context.TextView.DefaultLineHeight) + 8;
        // Inserted at elements.Count, replacing nothing, so it follows every existing element.
        context.VisualLine.ReplaceElement(elements.Count, 0, new DescentElement(context.GlobalTextRunProperties, context.TextView.DefaultBaseline, height));
    }
    /// <summary>Redraw text geometry and reposition overlays.</summary>
    public void Refresh()
    {
        if (_disposed) return;
        _editor.TextArea.TextView.Redraw();
        // Arrange is invalidated separately because a redraw alone need not rerun the layer's
        // arrange pass.
        _layer.InvalidateArrange();
    }
    /// <summary>Rebuild every view after output/theme changes.</summary>
    public void InvalidateData(bool reset = false)
    {
        // Captured before any removal so a reset that empties the list still triggers a redraw.
        var removedByFullReset = _expanded.Count > 0;
        if (_seenDestructiveGeneration != _editor.DestructiveChangeGeneration) reset = true;
        _seenDestructiveGeneration = _editor.DestructiveChangeGeneration;
        _expandedOffsets = null;
        if (reset) foreach (var item in _expanded.ToArray()) Remove(item);
        Prune();
        if (reset) _lineCache.Clear();
        else foreach (var key in _lineCache.Where(pair => pair.Key.IsDeleted || pair.Value.Line is null).Select(pair => pair.Key).ToArray()) _lineCache.Remove(key);
        if (removedByFullReset || _expanded.Count > 0) Refresh();
    }

    private void Attached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Clearing earlier subscriptions first keeps a reattach from hooking the same ancestors
        // twice.
        UnsubscribeVisibility();
        foreach (var ancestor in _editor.GetVisualAncestors())
        {
            _visibilityAncestors.Add(ancestor);
            ancestor.PropertyChanged += AncestorVisibilityChanged;
        }
        // Catches destructive changes made while detached and redraws if pins remain.
        InvalidateData();
    }
    /// <summary>
    /// Detaching releases every view; pins stay and views are recreated on the next arrange.
    /// </summary>
    private void Detached(object? sender, VisualTreeAttachmentEventArgs e) { UnsubscribeVisibility(); ClearVisible(); }
    /// <summary>
    /// With no pins there is nothing to place, so arrange is skipped.
    /// </summary>
    private void LinesChanged(object? sender, EventArgs e) { if (_expanded.Count > 0) _layer.InvalidateArrange(); }
    private void ViewportSizeChanged(object? sender, SizeChangedEventArgs e) => LinesChanged(sender, e);
    private void AncestorVisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Visual.IsVisibleProperty) return;
        // A hidden ancestor releases views; becoming visible again redraws, and the arrange pass
        // recreates them.
        if (sender is Visual ancestor && !ancestor.IsVisible) ClearVisible();
        else Refresh();
    }
    private void UnsubscribeVisibility()
    {
        foreach (var ancestor in _visibilityAncestors) ancestor.PropertyChanged -= AncestorVisibilityChanged;
        _visibilityAncestors.Clear();
    }
    private void EditorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Anchors belong to the old document, so a new document resets every pin.
        if (e.Property == TextEditor.DocumentProperty) InvalidateData(reset: true);
        if (e.Property == TemplatedControl.FontFamilyProperty || e.Property == TemplatedControl.FontSizeProperty) Refresh();
        // IsEffectivelyVisible also covers ancestors, so the editor may stay visible itself and
        // still release views here.
        if (e.Property == Visual.IsVisibleProperty && !_editor.IsEffectivelyVisible) ClearVisible();
    }
    /// <summary>Return the cached monitored data of a physical line, reloading it when the line length changes.</summary>
    private MonitorRawLine? GetLine(DocumentLine line)
    {
        // Reloads when the line is absent or its total length differs; an edit that keeps the
        // length returns the cached data until the entry is removed.
        if (!_lineCache.TryGetValue(line, out var cached) || cached.Length != line.TotalLength)
            _lineCache[line] = cached = (line.TotalLength, _getLine(line.Offset, line.TotalLength));
        return cached.Line;
    }
    /// <summary>Arrange views only for visible expanded lines.</summary>
    private void UpdateVisible()
    {
        var view = _editor.TextArea.TextView;
        // Skips the pass while hidden or while visual lines are being rebuilt, leaving existing
        // bounds untouched.
        if (_disposed || !_editor.IsEffectivelyVisible || !view.VisualLinesValid) return;
        Prune();
        // SetData, Restore or callbacks may add or remove pins; a changed generation abandons the
        // pass before stale state is used.
        long startGeneration = _expansionGeneration;
        var visible = new HashSet<Expansion>();
        foreach (var visualLine in view.VisualLines)
        {
            var line = visualLine.FirstDocumentLine;
            if (!IsExpanded(line)) continue;
            var item = GetLine(line);
            if (item is null) continue;
            // Height is a function of the byte count. Do not wait
            // for a later descent measurement to feed back into layout.
            double height = LineHexInspectorView.GetPreferredHeight(item.Bytes.Length, view.DefaultLineHeight);
            // Bottom-aligned in the tall visual line, 4 above its bottom edge, in viewport
            // coordinates: VisualTop 200, Height 104, inspector 80, scroll 150 gives 200 + 104 -
            // 80 - 4 - 150 = 70, just under the text row at 50 to 66.
            double top = visualLine.VisualTop + visualLine.Height - height - 4 - view.ScrollOffset.Y;
            // Lines fully outside the viewport get no view and are released by the loop at the
            // end.
            if (top >= view.Bounds.Height || top + height <= 0) continue;
            // IsExpanded above built the map and found this offset.
            var expansion = _expandedOffsets![line.Offset];
            visible.Add(expansion);
            if (expansion.View is null)
            {
                var inspector = new LineHexInspectorView();
                expansion.View = inspector;
                // Closing unpins the line, redraws to drop its descent, and returns focus to the
                // main editor.
                inspector.CloseRequested += (_, _) => { Remove(expansion); Refresh(); _editor.Focus(); };
                _layer.Children.Add(inspector);
                inspector.SetData(item);
                // Returns early, so the release loop below does not run on a pass whose pin list
                // changed.
                if (_disposed || startGeneration != _expansionGeneration) return;
                expansion.Restore();
            }
            // Font and data are pushed each pass so existing views follow editor font and data
            // changes.
            expansion.View.SetEditorFont(_editor.FontFamily, _editor.FontSize);
            if (_disposed || startGeneration != _expansionGeneration) return;
            expansion.View.SetData(item);
            if (_disposed || startGeneration != _expansionGeneration) return;
            // Spans the full viewport width; the InspectorLayer arrange loop then uses these
            // bounds.
            expansion.Bounds = new Rect(0, top, Math.Max(0, view.Bounds.Width), height);
        }
        // Any pin not placed this pass loses its view but keeps its saved editor state.
        foreach (var expansion in _expanded.ToArray()) if (!visible.Contains(expansion)) ReleaseView(expansion);
    }
    /// <summary>Remove one pin and, critically, its live UI control.</summary>
    private void Remove(Expansion item)
    {
        // Releasing first takes the control out of the layer and saves its state before the pin is
        // forgotten.
        ReleaseView(item);
        _expanded.Remove(item);
        _lineCache.Remove(item.Line);
        // Bumping the generation lets an UpdateVisible pass in progress notice the removal.
        _expansionGeneration++;
        _expandedOffsets = null;
    }
    /// <summary>Release editors when scrolled, detached, hidden, or disposed.</summary>
    private void ClearVisible()
    {
        foreach (var item in _expanded.ToArray()) ReleaseView(item);
    }
    private void ReleaseView(Expansion item)
    {
        var view = item.View;
        if (view is null) return;
        // Saved while the view is still attached, so Restore can reapply it to the next view.
        item.Save();
        item.View = null;
        _layer.Children.Remove(view);
        // The view is disposed here, after leaving the layer.
        view.Dispose();
    }
    /// <summary>Format one row of bytes at the given offset.</summary>
    public static string FormatRow(ReadOnlySpan<byte> bytes, int offset) => LineHexInspectorView.FormatRow(bytes, offset);
    /// <summary>Remove views and detach every hook before the owning editor disposes.</summary>
    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        _editor.PreparingBufferChange -= BeforeChange;
        _editor.AttachedToVisualTree -= Attached;
        _editor.DetachedFromVisualTree -= Detached;
        UnsubscribeVisibility();
        _editor.PropertyChanged -= EditorPropertyChanged;
        _editor.TextArea.RemoveHandler(InputElement.KeyDownEvent, KeyDown);
        _editor.TextArea.TextView.VisualLinesChanged -= LinesChanged;
        _editor.TextArea.TextView.ScrollOffsetChanged -= LinesChanged;
        _editor.TextArea.TextView.SizeChanged -= ViewportSizeChanged;
        _editor.TextArea.TextView.LineTransformers.Remove(this);
        // Views are released before the layer leaves the text view.
        ClearVisible();
        _editor.TextArea.TextView.Layers.Remove(_layer);
        ((ISetLogicalParent)_layer).SetParent(null);
        _expanded.Clear();
        _lineCache.Clear();
        // The transformer is gone, so this redraw lays out lines without their descents.
        _editor.TextArea.TextView.Redraw();
    }
}
