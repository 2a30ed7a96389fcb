using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PELRELOR.Avalonia.Infrastructure;
using PELRELOR.Common.IO;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Paints the search matches that fall on one hex editor row behind its hex and ASCII cells.
/// </summary>
internal sealed class BinarySearchHighlightLayer : Control
{
    public static readonly StyledProperty<IBrush?> HighlightBrushProperty =
        AvaloniaProperty.Register<BinarySearchHighlightLayer, IBrush?>(nameof(HighlightBrush));

    /// <summary>The matches of the current page; those outside this row are skipped.</summary>
    public static readonly StyledProperty<IReadOnlyList<BinarySearchMatch>?> MatchesProperty =
        AvaloniaProperty.Register<BinarySearchHighlightLayer, IReadOnlyList<BinarySearchMatch>?>(nameof(Matches));

    private readonly long _offset;
    private readonly TextBlock[] _hex;
    private readonly TextBlock[] _ascii;

    static BinarySearchHighlightLayer()
    {
        AffectsRender<BinarySearchHighlightLayer>(HighlightBrushProperty, MatchesProperty, BoundsProperty);
    }

    /// <param name="offset">File offset of the row's first byte; cell i holds byte offset + i.</param>
    public BinarySearchHighlightLayer(long offset, TextBlock[] hex, TextBlock[] ascii)
    {
        _offset = offset;
        _hex = hex;
        _ascii = ascii;
    }

    public IBrush? HighlightBrush { get => GetValue(HighlightBrushProperty); set => SetValue(HighlightBrushProperty, value); }
    public IReadOnlyList<BinarySearchMatch>? Matches { get => GetValue(MatchesProperty); set => SetValue(MatchesProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => default;

    public override void Render(DrawingContext context)
    {
        if (Matches is not { } matches) return;
        var rowEnd = _offset + _hex.Length;
        foreach (var match in matches)
        {
            // A match is clipped to the row, so one spanning two rows is painted on both.
            var matchEnd = match.Offset + match.Length;
            if (matchEnd <= _offset || match.Offset >= rowEnd) continue;
            var first = (int)(Math.Max(match.Offset, _offset) - _offset);
            var last = (int)(Math.Min(matchEnd, rowEnd) - 1 - _offset);
            BinaryByteSelectionLayer.FillSpan(context, this, _hex, first, last, HighlightBrush);
            BinaryByteSelectionLayer.FillSpan(context, this, _ascii, first, last, HighlightBrush);
        }
    }
}
