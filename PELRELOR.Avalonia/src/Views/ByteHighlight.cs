using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// One highlighted range inside the inspector document, given as a document
/// offset and a length.
/// </summary>
internal readonly record struct InspectorHighlightSpan(int Offset, int Length, InspectorHighlightKind Kind) : ISegment
{
    /// <summary>
    /// Required by ISegment; GetRectsForSegment in Draw uses Offset and EndOffset to size the
    /// rectangles.
    /// </summary>
    public int EndOffset => Offset + Length;
}

/// <summary>
/// Highlights the bytes under the caret or selection in both the hex and the
/// ASCII column. When a single byte is selected, every other byte with the same
/// value gets a match marker as well.
/// </summary>
internal sealed class InspectorByteHighlights : IBackgroundRenderer, IDisposable
{
    /// <summary>
    /// Draw picks the Selected pair for SelectedHex/SelectedAscii spans and the Match pair for the
    /// rest.
    /// </summary>
    static readonly IBrush SelectedFill = new ImmutableSolidColorBrush(Color.Parse("#605A8FC4"));
    static readonly IPen SelectedBorder = new ImmutablePen(0xFF8DB8E3, 1);
    static readonly IBrush MatchFill = new ImmutableSolidColorBrush(Color.Parse("#40C0C0C0"));
    static readonly IPen MatchBorder = new ImmutablePen(0xFFC0C0C0, 1);

    readonly TextEditor _editor;
    /// <summary>
    /// True between BeginUpdate and EndUpdate, so Refresh and GetSpans do nothing while the
    /// document and _bytes may disagree.
    /// </summary>
    bool _updating;
    bool _disposed;
    byte[] _bytes = Array.Empty<byte>();

    public KnownLayer Layer => KnownLayer.Background;
    /// <summary>
    /// Default has ByteCount 0, which Draw and GetSpans treat as nothing to highlight.
    /// </summary>
    public InspectorHighlightSelection Selection { get; private set; }

    public InspectorByteHighlights(TextEditor editor)
    {
        _editor = editor;
        editor.TextArea.TextView.BackgroundRenderers.Add(this);
        editor.TextArea.SelectionChanged += OnSelectionChanged;
        editor.TextArea.Caret.PositionChanged += OnSelectionChanged;
    }

    public void BeginUpdate() => _updating = true;

    /// <summary>
    /// Forced so a selection at the same byte indices still redraws against the new byte values.
    /// </summary>
    public void EndUpdate(byte[] bytes)
    {
        if (_disposed)
            return;

        _bytes = bytes;
        _updating = false;
        Refresh(force: true);
    }

    void OnSelectionChanged(object? sender, EventArgs e) => Refresh(force: false);

    void Refresh(bool force)
    {
        if (_updating || _disposed)
            return;

        var selection = MapSelection();
        // Record equality skips the redraw when the caret moves within the same cell.
        if (!force && selection == Selection)
            return;

        Selection = selection;
        _editor.TextArea.TextView.InvalidateVisual();
    }

    InspectorHighlightSelection MapSelection()
    {
        if (_bytes.Length == 0)
            return default;
        var document = _editor.Document;
        var length = _editor.SelectionLength;
        // The column side (hex or ASCII) is decided by the selection start alone.
        var offset = length == 0 ? _editor.CaretOffset : _editor.SelectionStart;
        var edited = document.GetLineByOffset(offset);
        if (!TryRow(edited.LineNumber, out var row))
            return default;

        var column = offset - edited.Offset;
        InspectorByteColumn source;
        // Starts in the address area, or after the ASCII characters, give no highlight; HexEnd
        // stops at the last byte's second digit.
        if (column >= row.HexStart && column < row.HexEnd)
            source = InspectorByteColumn.Hex;
        else if (column >= row.AsciiStart && column < row.AsciiStart + row.Count)
            source = InspectorByteColumn.Ascii;
        else
            return default;

        if (length == 0)
        {
            // A caret on a space between hex pairs matches no cell. With HexStart 6, byte 9
            // occupies columns 34–35 (6 + 27 + 1).
            for (var i = 0; i < row.Count; i++)
            {
                var columnStart = CellColumn(row, i, source);
                if (column >= columnStart && column < columnStart + CellLength(source))
                    return new InspectorHighlightSelection(source, row.ByteOffset + i, 1);
            }
            return default;
        }

        var end = offset + length;
        var firstLine = edited.LineNumber;
        var lastLine = Math.Min(document.GetLineByOffset(end - 1).LineNumber, 5 + (_bytes.Length - 1) / 16);
        var first = FindIntersecting(firstLine, source, offset, end, reverse: false);
        // A start past the row's last cell begins at the next row's first byte, (firstLine − 4) ×
        // 16.
        if (first < 0 && lastLine > edited.LineNumber)
            first = (firstLine - 4) * 16;
        var last = FindIntersecting(lastLine, source, offset, end, reverse: true);
        if (last < 0 && lastLine > edited.LineNumber)
            last = (lastLine - 5) * 16 - 1;

        // A selection touching no cell, such as one lying within a single row's spacing,
        // highlights nothing.
        if (first < 0 || last < first)
            return default;
        return new InspectorHighlightSelection(source, first, last - first + 1);
    }

    /// <summary>
    /// Returns the first byte, or with reverse the last byte, of the row whose cell overlaps the
    /// half-open range [start, end) of document offsets; −1 if none.
    /// </summary>
    int FindIntersecting(int lineNumber, InspectorByteColumn source, int start, int end, bool reverse)
    {
        if (!TryRow(lineNumber, out var row))
            return -1;
        var lineOffset = _editor.Document.GetLineByNumber(lineNumber).Offset;
        for (var order = 0; order < row.Count; order++)
        {
            var i = reverse ? row.Count - 1 - order : order;
            var cellStart = lineOffset + CellColumn(row, i, source);
            if (start < cellStart + CellLength(source) && end > cellStart)
                return row.ByteOffset + i;
        }
        return -1;
    }

    internal IReadOnlyList<InspectorHighlightSpan> GetSpans(int lineNumber)
    {
        if (_disposed || _updating || Selection.ByteCount == 0 || !TryRow(lineNumber, out var row))
            return Array.Empty<InspectorHighlightSpan>();

        var lineOffset = _editor.Document.GetLineByNumber(lineNumber).Offset;
        var markers = new List<InspectorHighlightSpan>();
        var selected = _bytes[Selection.ByteStart];
        for (var i = 0; i < row.Count; i++)
        {
            var byteOffset = row.ByteOffset + i;
            var inSelection = byteOffset >= Selection.ByteStart && byteOffset - Selection.ByteStart < Selection.ByteCount;
            // Same-value markers appear only for a single selected byte, across every row that is
            // drawn.
            var sameValue = !inSelection && Selection.ByteCount == 1 && _bytes[byteOffset] == selected;
            if (!inSelection && !sameValue)
                continue;

            // Both columns are marked whichever column the selection came from.
            markers.Add(new InspectorHighlightSpan(lineOffset + CellColumn(row, i, InspectorByteColumn.Hex), 2,
                inSelection ? InspectorHighlightKind.SelectedHex : InspectorHighlightKind.MatchingHex));
            markers.Add(new InspectorHighlightSpan(lineOffset + row.AsciiStart + i, 1,
                inSelection ? InspectorHighlightKind.SelectedAscii : InspectorHighlightKind.MatchingAscii));
        }
        return markers;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (!textView.VisualLinesValid || Selection.ByteCount == 0)
            return;

        foreach (var line in textView.VisualLines)
        {
            var lineNumber = line.FirstDocumentLine.LineNumber;
            foreach (var span in GetSpans(lineNumber))
            {
                var selected = span.Kind is InspectorHighlightKind.SelectedHex or InspectorHighlightKind.SelectedAscii;
                foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, span))
                    drawingContext.DrawRectangle(selected ? SelectedFill : MatchFill,
                        selected ? SelectedBorder : MatchBorder, rect, 2, 2);
            }
        }
    }

    bool TryRow(int lineNumber, out Row row)
    {
        var byteOffset = (lineNumber - 5L) * 16L;
        if (byteOffset < 0 || byteOffset >= _bytes.Length || lineNumber > _editor.Document.LineCount)
        {
            row = default;
            return false;
        }

        // The address takes 4 hex digits up to 0xFFFF, plus one per further nibble: offset 0x12345
        // leaves rest 1, giving 5 digits.
        var digits = 4;
        for (var rest = byteOffset >> 16; rest > 0; rest >>= 4)
            digits++;
        var bytesInRow = Math.Min(16, _bytes.Length - (int)byteOffset);
        row = new Row((int)byteOffset, bytesInRow, digits + 2);
        return true;
    }

    /// <summary>
    /// Hex cells are 3 columns apart, with one extra column before bytes 8–15: byte 8 starts at
    /// HexStart + 25.
    /// </summary>
    static int CellColumn(Row row, int i, InspectorByteColumn source)
        => source == InspectorByteColumn.Hex
            ? row.HexStart + i * 3 + (i >= 8 ? 1 : 0)
            : row.AsciiStart + i;

    static int CellLength(InspectorByteColumn source) => source == InspectorByteColumn.Hex ? 2 : 1;

    /// <summary>
    /// Idempotent; it unhooks both events and the renderer, then invalidates so existing highlights
    /// disappear.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _editor.TextArea.SelectionChanged -= OnSelectionChanged;
        _editor.TextArea.Caret.PositionChanged -= OnSelectionChanged;
        _editor.TextArea.TextView.BackgroundRenderers.Remove(this);
        _bytes = Array.Empty<byte>();
        Selection = default;
        _editor.TextArea.TextView.InvalidateVisual();
    }

    readonly record struct Row(int ByteOffset, int Count, int HexStart)
    {
        /// <summary>
        /// A fixed offset from HexStart, so a short final row keeps its ASCII column aligned.
        /// </summary>
        public int AsciiStart => HexStart + 52;
        /// <summary>
        /// One past the last hex digit: a full row ends at HexStart + 45 + 1 + 2 = HexStart + 48.
        /// </summary>
        public int HexEnd => HexStart + (Count - 1) * 3 + (Count > 8 ? 1 : 0) + 2;
    }
}
