using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ShadowChrome = ActiproSoftware.UI.Avalonia.Controls.Primitives.ShadowChrome;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Draws a WPF-style popup drop shadow behind its child; its padding leaves the room the shadow
/// spreads into. When it wraps a popup whose <see cref="ShadowChrome"/> is inset by a margin, the
/// shadow follows the chrome's box rather than the whole child.
/// </summary>
internal sealed class WpfPopupShadowChrome : Decorator
{
    private readonly BoxShadows _shadow;
    private readonly ShadowChrome? _chrome;

    internal WpfPopupShadowChrome(WpfPopupShadowFrame frame, ShadowChrome? chrome)
    {
        _chrome = chrome;
        // The help popup floats higher than the font list, which hangs close under its combo box.
        _shadow = new BoxShadows(frame switch
        {
            WpfPopupShadowFrame.Help => BoxShadow.Parse("0 4 12 0 #40000000"),
            _ => BoxShadow.Parse("0 2 8 0 #40000000")
        });
        ClipToBounds = false;
    }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        if (Child is not { } child) return;
        var box = child.Bounds.Deflate(_chrome?.Margin ?? default);
        if (box.Width > 0 && box.Height > 0)
            context.DrawRectangle(Brushes.Transparent, null, new RoundedRect(box), _shadow);
    }
}
