/*
 * Draws an 11-wide toolbar grip as a staggered pattern of 1x1 dots, filled from a brush resource
 * defined separately for the dark and light themes; the grip takes no hit testing or focus.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;

namespace PELRELOR.Avalonia.Views;

internal sealed class WpfToolbarGrip : Border
{
    public WpfToolbarGrip() : this(26) { }

    public WpfToolbarGrip(double height)
    {
        // A padding of 3 on each side needs a height of at least 6; at exactly 6 the pattern has
        // no rows.
        if (!double.IsFinite(height) || height < 6) throw new ArgumentOutOfRangeException(nameof(height));
        Width = 11;
        Height = height;
        Padding = new(3);
        UseLayoutRounding = false;
        IsHitTestVisible = false;
        Focusable = false;
        Resources.ThemeDictionaries[ThemeVariant.Dark] = Palette("#8A8B8E");
        Resources.ThemeDictionaries[ThemeVariant.Light] = Palette("#848485");

        var rows = height - 6;
        var pattern = new Canvas
        {
            Name = "WpfToolbarGripPattern",
            Width = 5,
            Height = rows,
            UseLayoutRounding = false,
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        // Each 4-pixel band adds dots at x 0 and x 4, plus one at x 2 two rows lower. The default
        // height 26 gives 20 rows and five bands, and the canvas clips any dot past the last row.
        for (var y = 0; y < rows; y += 4)
        {
            Mark(0, y); Mark(4, y); Mark(2, y + 2);
        }
        Child = pattern;
        void Mark(double x, double y)
        {
            var point = new Rectangle { Width = 1, Height = 1, UseLayoutRounding = false, IsHitTestVisible = false };
            WorkspaceDesign.UseResource(point, Shape.FillProperty, "WpfToolbarGripBrush");
            Canvas.SetLeft(point, x);
            Canvas.SetTop(point, y);
            pattern.Children.Add(point);
        }
    }

    private static ResourceDictionary Palette(string color) => new()
    {
        ["WpfToolbarGripBrush"] = new SolidColorBrush(Color.Parse(color))
    };
}
