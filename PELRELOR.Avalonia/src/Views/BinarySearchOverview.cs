using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using PELRELOR.Common.IO;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// A narrow strip beside the hex rows that stands for the whole file, top to bottom: a mark for
/// every bucket holding search matches and a line at the cursor. Clicking asks for the file
/// position under the pointer.
/// </summary>
internal sealed class BinarySearchOverview : Control
{
    public static readonly StyledProperty<IBrush?> TrackBrushProperty =
        AvaloniaProperty.Register<BinarySearchOverview, IBrush?>(nameof(TrackBrush));

    public static readonly StyledProperty<long?> ActiveOffsetProperty =
        AvaloniaProperty.Register<BinarySearchOverview, long?>(nameof(ActiveOffset));

    /// <summary>The scanner divides the file into this many equal buckets.</summary>
    private const int BucketCount = 512;

    private static readonly IBrush MarkBrush = new SolidColorBrush(Color.Parse("#D89A00"));

    private IReadOnlyList<BinarySearchMarkerBucket> _buckets = [];
    private long _sourceLength;

    static BinarySearchOverview()
    {
        AffectsRender<BinarySearchOverview>(TrackBrushProperty, ActiveOffsetProperty, BoundsProperty);
    }

    /// <summary>Raised with the file offset under a click.</summary>
    public event Action<long>? OffsetRequested;

    public IBrush? TrackBrush { get => GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public long? ActiveOffset { get => GetValue(ActiveOffsetProperty); set => SetValue(ActiveOffsetProperty, value); }

    public IReadOnlyList<BinarySearchMarkerBucket> Buckets
    {
        get => _buckets;
        set { _buckets = value; InvalidateVisual(); }
    }

    public long SourceLength
    {
        get => _sourceLength;
        set { _sourceLength = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (TrackBrush is not null) context.DrawRectangle(TrackBrush, null, bounds);
        // Each bucket gets at least a 2-pixel mark, so a single match in a large file stays visible.
        var bucketHeight = Math.Max(2, bounds.Height / BucketCount);
        foreach (var bucket in _buckets)
            context.DrawRectangle(MarkBrush, null, new Rect(2, bounds.Height * bucket.Index / BucketCount, Math.Max(0, bounds.Width - 4), bucketHeight));
        if (ActiveOffset is { } offset && _sourceLength > 0)
        {
            var y = bounds.Height * offset / _sourceLength;
            context.DrawLine(BinaryDiffView.ComparisonByteLayer.CursorPen, new Point(0, y), new Point(bounds.Width, y));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsEnabled || _sourceLength <= 0 || Bounds.Height <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // A click at 25% of the height asks for the byte a quarter into the file.
        var ratio = Math.Clamp(e.GetPosition(this).Y / Bounds.Height, 0, 1);
        OffsetRequested?.Invoke(Math.Min(_sourceLength - 1, (long)(ratio * _sourceLength)));
        e.Handled = true;
    }
}
