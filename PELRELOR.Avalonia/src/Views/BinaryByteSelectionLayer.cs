using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PELRELOR.Avalonia.Views;

namespace PELRELOR.Avalonia.Infrastructure;

/// <summary>
/// Paints the selected range and the cursor of one hex editor row behind its text, placed with
/// the rectangles of the row's real hex and ASCII cells. It asks for no size of its own, so it
/// never changes the row's layout.
/// </summary>
internal sealed class BinaryByteSelectionLayer : Control
{
    public static readonly StyledProperty<long?> SelectedByteOffsetProperty =
        AvaloniaProperty.Register<BinaryByteSelectionLayer, long?>(nameof(SelectedByteOffset));

    /// <summary>False for a bare cursor, which gets an outline but no fill.</summary>
    public static readonly StyledProperty<bool> HasSelectionProperty =
        AvaloniaProperty.Register<BinaryByteSelectionLayer, bool>(nameof(HasSelection));

    public static readonly StyledProperty<IBrush?> SelectionBrushProperty =
        AvaloniaProperty.Register<BinaryByteSelectionLayer, IBrush?>(nameof(SelectionBrush));

    public static readonly StyledProperty<long?> RangeStartProperty =
        AvaloniaProperty.Register<BinaryByteSelectionLayer, long?>(nameof(RangeStart));

    /// <summary>Inclusive end of the selected range.</summary>
    public static readonly StyledProperty<long?> RangeEndProperty =
        AvaloniaProperty.Register<BinaryByteSelectionLayer, long?>(nameof(RangeEnd));

    private readonly long _offset;
    private readonly TextBlock[] _hex;
    private readonly TextBlock[] _ascii;

    static BinaryByteSelectionLayer()
    {
        AffectsRender<BinaryByteSelectionLayer>(SelectedByteOffsetProperty, HasSelectionProperty,
            SelectionBrushProperty, RangeStartProperty, RangeEndProperty, BoundsProperty);
    }

    /// <param name="offset">File offset of the row's first byte; cell i holds byte offset + i.</param>
    public BinaryByteSelectionLayer(long offset, TextBlock[] hex, TextBlock[] ascii)
    {
        _offset = offset;
        _hex = hex;
        _ascii = ascii;
    }

    public long? SelectedByteOffset { get => GetValue(SelectedByteOffsetProperty); set => SetValue(SelectedByteOffsetProperty, value); }
    public bool HasSelection { get => GetValue(HasSelectionProperty); set => SetValue(HasSelectionProperty, value); }
    public IBrush? SelectionBrush { get => GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
    public long? RangeStart { get => GetValue(RangeStartProperty); set => SetValue(RangeStartProperty, value); }
    public long? RangeEnd { get => GetValue(RangeEndProperty); set => SetValue(RangeEndProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => default;

    public override void Render(DrawingContext context)
    {
        // The range is clipped to this row, e.g. 0x0C-0x23 on the row at 0x10 fills cells 0 to 15.
        if (RangeStart is { } start && RangeEnd is { } end && end >= _offset && start < _offset + _hex.Length)
        {
            var first = (int)(Math.Max(start, _offset) - _offset);
            var last = (int)(Math.Min(end, _offset + _hex.Length - 1) - _offset);
            FillSpan(context, this, _hex, first, last, SelectionBrush);
            FillSpan(context, this, _ascii, first, last, SelectionBrush);
        }
        if (SelectedByteOffset is not { } cursor || cursor < _offset || cursor - _offset >= _hex.Length) return;
        var index = (int)(cursor - _offset);
        var inRange = RangeStart <= cursor && cursor <= RangeEnd;
        foreach (var cells in new[] { _hex, _ascii })
        {
            if (CellRectangle(this, cells, index) is not { } cell) continue;
            if (HasSelection && !inRange && SelectionBrush is not null) context.DrawRectangle(SelectionBrush, null, cell);
            context.DrawRectangle(null, BinaryDiffView.ComparisonByteLayer.CursorPen, cell, 2, 2);
        }
    }

    /// <summary>
    /// The rectangle of cell <paramref name="index"/> in the layer's coordinates, full layer
    /// height; null when the cell is missing or not in the layer's visual tree.
    /// </summary>
    internal static Rect? CellRectangle(Visual layer, TextBlock[] cells, int index)
    {
        if ((uint)index >= (uint)cells.Length) return null;
        return cells[index].TranslatePoint(default, layer) is { } point
            ? new Rect(point.X, 0, cells[index].Bounds.Width, layer.Bounds.Height)
            : null;
    }

    /// <summary>Fills cells first..last as one band, so the gaps between byte groups are covered too.</summary>
    internal static void FillSpan(DrawingContext context, Visual layer, TextBlock[] cells, int first, int last, IBrush? brush)
    {
        if (brush is null || CellRectangle(layer, cells, first) is not { } from || CellRectangle(layer, cells, last) is not { } to) return;
        context.DrawRectangle(brush, null, from.Union(to));
    }
}
