using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace PELRELOR.Avalonia.Views;

internal sealed partial class TitleBarSlot
{
    /// <summary>
    /// Marks each menu item that does not end within the arranged width as cut off, and clips the
    /// slot at the end of the last whole item so a partly fitting item does not show a stump.
    /// </summary>
    private void ShowWholeItems(Size arranged)
    {
        var wholeRight = arranged.Width;
        if (this.GetVisualDescendants().OfType<TitleBarMenuPanel>().FirstOrDefault() is { } panel)
        {
            wholeRight = 0;
            foreach (var item in panel.Children)
            {
                var right = (item.TranslatePoint(default, this)?.X ?? 0) + item.Bounds.Width;
                var cutOff = item.IsVisible && right > arranged.Width + Tolerance;
                item.SetValue(IsCutOffProperty, cutOff);
                if (item.IsVisible && !cutOff) wholeRight = Math.Max(wholeRight, right);
            }
        }

        var clip = new Rect(0, 0, Math.Min(wholeRight, arranged.Width), arranged.Height);
        if (_clip == clip) return;
        _clip = clip;
        Clip = new RectangleGeometry(clip);
    }
}
