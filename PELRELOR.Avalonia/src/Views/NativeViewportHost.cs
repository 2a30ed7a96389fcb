/*
 * Keeps a native view inside a hidden panel that is shown, and arranged, only over the part of
 * this host that lies within its effective viewport, so the native view is cut down to what
 * scrolling leaves visible. Changes to the viewport and to the host's size both recompute
 * visibility and request a new arrange.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace PELRELOR.Avalonia.Views;

internal sealed class NativeViewportHost : Decorator
{
    private readonly Panel _visiblePart;
    private Rect? _viewport;

    internal NativeViewportHost(Control nativeView)
    {
        _visiblePart = new Panel
        {
            Name = "NativeViewportVisiblePart",
            IsVisible = false,
        };
        ArgumentNullException.ThrowIfNull(nativeView);
        _visiblePart.Children.Add(nativeView);
        Child = _visiblePart;
        // The effective viewport is in this control's own coordinates, which is why VisiblePart
        // intersects it with a rect at the origin.
        EffectiveViewportChanged += (_, args) =>
        {
            _viewport = args.EffectiveViewport;
            UpdateVisiblePart();
        };
        SizeChanged += (_, _) => UpdateVisiblePart();
    }

    /// <summary>
    /// Example: size 100x100 and viewport (50,-20,200,60) give (50,0,50,40). No viewport yet means
    /// the whole bounds. An overlap with zero width or height gives default, which hides the panel.
    /// </summary>
    internal static Rect VisiblePart(Size size, Rect? viewport)
    {
        var bounds = new Rect(size);
        Rect visiblePart;
        if (viewport is { } requested)
        {
            visiblePart = bounds.Intersect(requested);
        }
        else
        {
            visiblePart = bounds;
        }

        return visiblePart is { Width: > 0, Height: > 0 } ? visiblePart : default;
    }

    private void UpdateVisiblePart()
    {
        _visiblePart.IsVisible = VisiblePart(Bounds.Size, _viewport) != default;
        InvalidateArrange();
    }

    /// <summary>
    /// Fills any finite available size and uses the child's desired size only on an unbounded axis.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _visiblePart.Measure(availableSize);
        return new Size(
            double.IsInfinity(availableSize.Width) ? _visiblePart.DesiredSize.Width : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? _visiblePart.DesiredSize.Height : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _visiblePart.Arrange(VisiblePart(finalSize, _viewport));
        return finalSize;
    }
}
