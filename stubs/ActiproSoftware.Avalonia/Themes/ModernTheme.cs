// Stand-in for ActiproSoftware's Avalonia controls: the application theme, written from
// PELRELOR's calls (App.axaml, Views/WorkspacePageTheme and the theme resources the views read),
// not the vendor's code.
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace ActiproSoftware.UI.Avalonia.Themes;

/// <summary>
/// Avalonia's Fluent theme plus the themes of this library's controls, the theme resources named
/// by <see cref="ThemeResourceKind"/>, the <see cref="ControlThemeKind"/> button themes, the
/// <see cref="GlyphTemplateKind"/> glyphs and the standard status images of prompts.
/// </summary>
public class ModernTheme : Styles
{
    internal const string SettingsCardBackgroundKey = "ModernSettingsCardBackground";
    internal const string SettingsCardBorderKey = "ModernSettingsCardBorder";
    internal const string DockingHeaderKey = "ModernDockingHeader";
    internal const string DockingBorderKey = "ModernDockingBorder";
    private const string DockingTabSelectedKey = "ModernDockingTabSelected";
    private const string DockingAccentKey = "ModernDockingAccent";

    public ModernTheme()
    {
        var fluent = new FluentTheme();
        Add(fluent);
        fluent.TryGetResource(typeof(Button), null, out var buttonTheme);
        Resources = new ResourceDictionary
        {
            ThemeDictionaries =
            {
                [ThemeVariant.Light] = Palette(light: true),
                [ThemeVariant.Dark] = Palette(light: false),
            },
            [ThemeResourceKind.BorderThickness.ToResourceKey()] = new Thickness(1),
            [ThemeResourceKind.ThinBorderThickness.ToResourceKey()] = new Thickness(1),
            [ThemeResourceKind.DefaultCornerRadius.ToResourceKey()] = new CornerRadius(4),
            [ThemeResourceKind.ThinCornerRadius.ToResourceKey()] = new CornerRadius(2),
            [ThemeResourceKind.GlobalPadding.ToResourceKey()] = new Thickness(8),
            [ThemeResourceKind.ContentControlPadding.ToResourceKey()] = new Thickness(8, 4),
            [ThemeResourceKind.MediumLeftMarginThickness.ToResourceKey()] = new Thickness(12, 0, 0, 0),
            [ThemeResourceKind.GridSplitterPreviewOpacity.ToResourceKey()] = 0.5,
            [ThemeResourceKind.SettingsCardHeaderIconSize.ToResourceKey()] = 20.0,
            [ThemeResourceKind.SettingsCardPadding.ToResourceKey()] = new Thickness(16, 12),
            [ThemeResourceKind.SettingsCardBorderThickness.ToResourceKey()] = new Thickness(1),
            [ThemeResourceKind.SettingsCardCornerRadius.ToResourceKey()] = new CornerRadius(4),
            [typeof(DocumentWindow)] = DockingWindow.CreateTheme<DocumentWindow>(),
            [typeof(ToolWindow)] = DockingWindow.CreateTheme<ToolWindow>(),
            [typeof(StandardSwitcher)] = StandardSwitcher.CreateTheme(),
            [typeof(SettingsCard)] = SettingsCard.CreateTheme(),
            [typeof(SettingsExpander)] = SettingsExpander.CreateTheme(),
            [typeof(SettingsGroup)] = SettingsGroup.CreateTheme(),
            [typeof(UserPromptControl)] = UserPromptControl.CreateTheme(),
            [typeof(WindowTitleBar)] = WindowTitleBar.CreateTheme(),
            [typeof(RibbonFooterControl)] = RibbonFooterControl.CreateTheme(),
            [ControlThemeKind.IconButtonSmallCompact.ToResourceKey()] = FlatButton(buttonTheme, new Thickness(2)),
            [ControlThemeKind.ButtonText.ToResourceKey()] = FlatButton(buttonTheme, new Thickness(0)),
            ["ActiproSharedImageSourceError"] = StatusImage("#E81123", "M11,11 L21,21 M21,11 L11,21", filled: false),
            ["ActiproSharedImageSourceInformation"] = StatusImage("#0078D4", "M14.5,13 H17.5 V24 H14.5 Z M14.5,7 H17.5 V10 H14.5 Z", filled: true),
            ["ActiproSharedImageSourceQuestion"] = StatusImage("#0078D4", "M12,12 C12,6 20,6 20,12 C20,15 16,15 16,19 M16,22 V24", filled: false),
            ["ActiproSharedImageSourceWarning"] = StatusImage("#FFB900", "M14.5,10 H17.5 V20 H14.5 Z M14.5,23 H17.5 V26 H14.5 Z", filled: true, triangle: true),
        };
        foreach (GlyphTemplateKind kind in Enum.GetValues<GlyphTemplateKind>())
            Resources[kind.ToResourceKey()] = Glyph(kind);
        DockingStyles();
    }

    /// <summary>The close glyph (two crossing strokes).</summary>
    internal static Geometry CloseGeometry => Geometry.Parse("M0,0 L10,10 M10,0 L0,10");

    /// <summary>The filled shape of a glyph.</summary>
    internal static Geometry GlyphGeometry(GlyphTemplateKind kind) => Geometry.Parse(kind switch
    {
        GlyphTemplateKind.LockClosed => "F0 M2,7 H14 V16 H2 Z M4,7 V5 A4,4 0 0 1 12,5 V7 H10 V5 A2,2 0 0 0 6,5 V7 Z",
        GlyphTemplateKind.LockOpen => "F0 M2,7 H14 V16 H2 Z M4,7 V3 A4,4 0 0 1 12,3 H10 A2,2 0 0 0 6,3 V7 Z",
        GlyphTemplateKind.PinItem => "M5,0 H11 V1 H10 V7 L12,9 V10 H8.5 V16 H7.5 V10 H4 V9 L6,7 V1 H5 Z",
        _ => "M0,5 V11 H1 V10 H7 L9,12 H10 V8.5 H16 V7.5 H10 V4 H9 L7,6 H1 V5 Z",
    });

    private static ResourceDictionary Palette(bool light)
    {
        SolidColorBrush Brush(string lightColor, string darkColor) => new(Color.Parse(light ? lightColor : darkColor));
        return new ResourceDictionary
        {
            [ThemeResourceKind.DefaultForegroundBrush.ToResourceKey()] = Brush("#1B1B1B", "#E4E4E4"),
            [ThemeResourceKind.DataGridForegroundNormal.ToResourceKey()] = Brush("#1B1B1B", "#E4E4E4"),
            [ThemeResourceKind.DataGridForegroundDisabled.ToResourceKey()] = Brush("#A0A0A0", "#6E6E6E"),
            [ThemeResourceKind.DataGridForegroundSelectedDisabled.ToResourceKey()] = Brush("#A0A0A0", "#6E6E6E"),
            [ThemeResourceKind.ScrollBarThumbBackgroundPointerOverVertical.ToResourceKey()] = Brush("#8A8A8A", "#9E9E9E"),
            [ThemeResourceKind.ScrollBarThumbBackgroundPointerOverHorizontal.ToResourceKey()] = Brush("#8A8A8A", "#9E9E9E"),
            [ThemeResourceKind.ScrollBarThumbBackgroundPressedVertical.ToResourceKey()] = Brush("#606060", "#C8C8C8"),
            [ThemeResourceKind.ScrollBarThumbBackgroundPressedHorizontal.ToResourceKey()] = Brush("#606060", "#C8C8C8"),
            [ThemeResourceKind.ScrollBarLineArrowBackgroundPointerOver.ToResourceKey()] = Brush("#606060", "#C8C8C8"),
            [ThemeResourceKind.ScrollBarLineArrowBackgroundPressed.ToResourceKey()] = Brush("#1B1B1B", "#FFFFFF"),
            [ThemeResourceKind.ScrollBarLineArrowBackgroundDisabled.ToResourceKey()] = Brush("#C0C0C0", "#505050"),
            [SettingsCardBackgroundKey] = Brush("#FBFBFB", "#2B2B2B"),
            [SettingsCardBorderKey] = Brush("#E5E5E5", "#1F1F1F"),
            [DockingHeaderKey] = Brush("#EEEEF2", "#2D2D30"),
            [DockingBorderKey] = Brush("#CCCEDB", "#3F3F46"),
            [DockingTabSelectedKey] = Brush("#FFFFFF", "#3E3E42"),
            [DockingAccentKey] = Brush("#007ACC", "#007ACC"),
        };
    }

    private static ControlTheme FlatButton(object? basedOn, Thickness padding) => new(typeof(Button))
    {
        BasedOn = basedOn as ControlTheme,
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, padding),
            new Setter(Layoutable.MinWidthProperty, 0.0),
            new Setter(Layoutable.MinHeightProperty, 0.0),
        },
    };

    private static IDataTemplate Glyph(GlyphTemplateKind kind) => new FuncDataTemplate<object?>((_, _) =>
        new Path { Data = GlyphGeometry(kind), Width = 12, Height = 12, Stretch = Stretch.Uniform }
            .UseResource(Shape.FillProperty, ThemeResourceKind.DefaultForegroundBrush.ToResourceKey()));

    /// <summary>A 32×32 status image: a coloured circle (or triangle) with a white (or black) mark.</summary>
    private static DrawingImage StatusImage(string color, string mark, bool filled, bool triangle = false)
    {
        var markBrush = triangle ? Brushes.Black : Brushes.White;
        return new DrawingImage
        {
            Drawing = new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing
                    {
                        Brush = new SolidColorBrush(Color.Parse(color)),
                        Geometry = triangle ? Geometry.Parse("M16,1 L31,30 H1 Z") : new EllipseGeometry(new Rect(0, 0, 32, 32)),
                    },
                    new GeometryDrawing
                    {
                        Brush = filled ? markBrush : null,
                        Pen = filled ? null : new Pen(markBrush, 3, lineCap: PenLineCap.Round),
                        Geometry = Geometry.Parse(mark),
                    },
                },
            },
        };
    }

    /// <summary>The look of the dock site's tabs, headers, auto-hide tabs and slide-in frames.</summary>
    private void DockingStyles()
    {
        Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters)
                style.Setters.Add(new Setter(property, value));
            Add(style);
            return style;
        }
        DynamicResourceExtension Resource(string key) => new(key);

        Rule(s => s.OfType<Border>().Class("docking-tab"),
            (Decorator.PaddingProperty, new Thickness(8, 3)), (Border.BackgroundProperty, Brushes.Transparent),
            (Border.BorderThicknessProperty, new Thickness(0, 0, 0, 2)), (Border.BorderBrushProperty, Brushes.Transparent),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        Rule(s => s.OfType<Border>().Class("docking-tab").Class("selected"), (Border.BackgroundProperty, Resource(DockingTabSelectedKey)));
        Rule(s => s.OfType<Border>().Class("docking-tab").Class("active"), (Border.BorderBrushProperty, Resource(DockingAccentKey)));
        Rule(s => s.OfType<WrapPanel>().Class("docking-tabs"), (Panel.BackgroundProperty, Resource(DockingHeaderKey)));
        Rule(s => s.OfType<Border>().Class("docking-header"),
            (Decorator.PaddingProperty, new Thickness(2)), (Border.BackgroundProperty, Resource(DockingHeaderKey)),
            (Border.BorderThicknessProperty, new Thickness(0, 0, 0, 2)), (Border.BorderBrushProperty, Resource(DockingBorderKey)));
        Rule(s => s.OfType<Border>().Class("docking-header").Class("active"), (Border.BorderBrushProperty, Resource(DockingAccentKey)));
        Rule(s => s.OfType<Button>().Class("docking-button"),
            (TemplatedControl.PaddingProperty, new Thickness(3)), (TemplatedControl.BackgroundProperty, Brushes.Transparent),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)), (Layoutable.MinWidthProperty, 0.0), (Layoutable.MinHeightProperty, 0.0));
        Rule(s => s.OfType<StackPanel>().Class("docking-autohide"), (Panel.BackgroundProperty, Resource(DockingHeaderKey)));
        Rule(s => s.OfType<Button>().Class("docking-autohide-tab"),
            (TemplatedControl.PaddingProperty, new Thickness(6)), (Layoutable.MarginProperty, new Thickness(1)),
            (TemplatedControl.BackgroundProperty, Resource(DockingTabSelectedKey)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)), (Layoutable.MinWidthProperty, 0.0), (Layoutable.MinHeightProperty, 0.0),
            (TemplatedControl.FontSizeProperty, 12.0));
        Rule(s => s.OfType<Border>().Class("docking-flyout"),
            (Border.BackgroundProperty, Resource(DockingHeaderKey)), (Border.BorderBrushProperty, Resource(DockingAccentKey)),
            (Border.BorderThicknessProperty, new Thickness(1)));
    }
}
