/*
 * Restyles Avalonia ScrollBars entirely in code as a flat, three-cell strip: an arrow button, a
 * Track holding two invisible page buttons and a thumb, and a second arrow button. Apply first
 * installs a light and dark colour palette into the bar's own resources, then assigns the shared
 * vertical or horizontal theme according to the bar's orientation. The two themes are built once,
 * but their template delegates create fresh controls for every bar. All brushes are looked up by
 * key at run time, so colours follow the bar's palette and the active theme variant. Hover,
 * pressed and disabled colours come from ThemeResourceKind keys through nested pseudo-class styles
 * added by State.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using ActiproSoftware.UI.Avalonia.Themes;
using PELRELOR.Avalonia.Properties;
using Avalonia.Data;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Keeps no per-bar fields; the only static state is the two themes, which every styled bar shares.
/// </summary>
internal static class WpfTranscriptScrollBarTheme
{
    /// <summary>
    /// The "wpf-transcript-scrollbar" class works as a marker, so the palette dictionaries are
    /// written at most once per bar. Both Apply and the template builder call this method.
    /// </summary>
    private static void InstallPalette(ScrollBar bar)
    {
        if (bar.Classes.Contains("wpf-transcript-scrollbar"))
            return;
        // Placing the palettes under ThemeVariant keys lets the DynamicResource lookups switch
        // colours when the variant changes, without rebuilding the template.
        bar.Resources.ThemeDictionaries[ThemeVariant.Dark] = Palette("#1D1F22", "#959697", "#43474D");
        bar.Resources.ThemeDictionaries[ThemeVariant.Light] = Palette("#F9F9FA", "#757576", "#D4D5D8");
        // The marker is added only after both dictionaries are in place.
        bar.Classes.Add("wpf-transcript-scrollbar");
    }

    /// <summary>
    /// Builds the three keys that the templates look up. Color.Parse throws on a malformed colour
    /// string.
    /// </summary>
    private static ResourceDictionary Palette(string track, string arrow, string thumb) =>
        new()
        {
            ["TranscriptScrollTrackBrush"] = new SolidColorBrush(Color.Parse(track)),
            ["TranscriptScrollArrowBrush"] = new SolidColorBrush(Color.Parse(arrow)),
            ["TranscriptScrollThumbBrush"] = new SolidColorBrush(Color.Parse(thumb))
        };

    internal static void Apply(ScrollBar bar)
    {
        InstallPalette(bar);
        // The theme is chosen from the orientation at the moment of this call.
        bar.Theme = bar.Orientation == Orientation.Vertical
            ? VerticalTheme
            : HorizontalTheme;
    }

    /// <summary>
    /// Static initialisers build each theme once. The same ControlTheme instance is shared across
    /// bars.
    /// </summary>
    internal static ControlTheme HorizontalTheme { get; } = Create(vertical: false);
    internal static ControlTheme VerticalTheme { get; } = Create(vertical: true);

    private static ControlTheme Create(bool vertical)
    {
        var theme = new ControlTheme(typeof(ScrollBar));
        // Keeps the bar from auto-hiding, so it stays at its full drawn size.
        theme.Setters.Add(new Setter(ScrollBar.AllowAutoHideProperty, false));
        theme.Setters.Add(new Setter(Layoutable.UseLayoutRoundingProperty, false));
        // Thickness(1, 0) means 1 on the left and right, so the border runs along the long sides
        // of a vertical bar. Thickness(0, 1) does the same for a horizontal bar.
        theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty,
            vertical ? new Thickness(1, 0) : new Thickness(0, 1)));
        // Resolved by key when the setter is applied, so each bar picks up the track colour from
        // its own palette.
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                "TranscriptScrollTrackBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<ScrollBar>((owner, scope) =>
            {
                // Covers bars that receive this theme through a style rather than through Apply.
                // On a bar that already has the marker class, the call returns at once.
                InstallPalette(owner);
                // The PART_ names are the part names ScrollBar looks up in its template to wire
                // line scrolling. The last flag picks which way the chevron points.
                var up = Arrow("PART_LineUpButton", vertical ? Strings.Work_ScrollUp : Strings.Work_ScrollLeft, vertical, false, scope);
                var down = Arrow("PART_LineDownButton", vertical ? Strings.Work_ScrollDown : Strings.Work_ScrollRight, vertical, true, scope);
                // These become the Track's decrease and increase regions on either side of the
                // thumb.
                var previous = PageButton("PART_PageUpButton", Strings.Work_PreviousPage, scope);
                var next = PageButton("PART_PageDownButton", Strings.Work_NextPage, scope);
                // Zero minimums let the thumb shrink to whatever length the Track computes from
                // ViewportSize. Focusable false keeps keyboard focus on the scrolled content.
                var thumb = new Thumb
                {
                    Name = "TranscriptScrollThumb",
                    MinHeight = 0,
                    MinWidth = 0,
                    Padding = new Thickness(6),
                    BorderThickness = default,
                    Focusable = false,
                    UseLayoutRounding = false,
                    Theme = ThumbTheme(vertical)
                };
                AutomationProperties.SetName(thumb, Strings.Work_ScrollPosition);
                // For a vertical bar, reversing the direction puts Minimum at the top, next to the
                // up arrow in row 0.
                var track = new Track
                {
                    Name = "PART_Track",
                    Thumb = thumb,
                    DecreaseButton = previous,
                    IncreaseButton = next,
                    IsDirectionReversed = vertical,
                    UseLayoutRounding = false
                };
                // Registering PART_Track lets the ScrollBar find the track after the template is
                // applied.
                scope.Register(track.Name, track);
                track.Bind(Track.OrientationProperty, new TemplateBinding(ScrollBar.OrientationProperty));
                track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
                track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
                track.Bind(Track.ViewportSizeProperty, new TemplateBinding(ScrollBar.ViewportSizeProperty));
                // TwoWay, so that dragging the thumb writes Value back to the ScrollBar. The other
                // template bindings only carry values from the owner to the track.
                track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty)
                {
                    Mode = global::Avalonia.Data.BindingMode.TwoWay
                });
                // Reads the deferred-scrolling setting through the bar. When it is on, the Track
                // can hold back Value updates until the thumb drag ends.
                track.Bind(Track.DeferThumbDragProperty,
                    new TemplateBinding(ScrollViewer.IsDeferredScrollingEnabledProperty));
                var grid = new Grid
                {
                    Name = "TranscriptScrollTrack",
                    UseLayoutRounding = false
                };
                // Example: a vertical bar 200 tall gets rows of 16.8, 166.4 and 16.8. A horizontal
                // bar uses the same sizes as columns.
                if (vertical)
                    grid.RowDefinitions = RowDefinitions.Parse("16.8,*,16.8");
                else
                    grid.ColumnDefinitions = ColumnDefinitions.Parse("16.8,*,16.8");
                // The grid paints the track colour through the owner's Background, which the
                // setter above resolves.
                grid.Bind(Panel.BackgroundProperty,
                    new TemplateBinding(TemplatedControl.BackgroundProperty));
                // The up arrow stays in the default row or column 0, so only the track and the
                // down arrow need explicit positions.
                grid.Children.Add(up);
                if (vertical)
                {
                    Grid.SetRow(track, 1);
                    Grid.SetRow(down, 2);
                }
                else
                {
                    Grid.SetColumn(track, 1);
                    Grid.SetColumn(down, 2);
                }
                grid.Children.Add(track);
                grid.Children.Add(down);
                return grid;
            })));
        return theme;
    }

    /// <summary>
    /// Called inside the ScrollBar template, so a new thumb theme is built for each bar instance.
    /// </summary>
    private static ControlTheme ThumbTheme(bool vertical)
    {
        var theme = new ControlTheme(typeof(Thumb));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                "TranscriptScrollThumbBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Thumb>((_, _) =>
            {
                // The face is inset by 6 on each side across the bar. For a thumb 17 wide, the
                // visible face is 5 wide, while the outer transparent Border keeps the full width
                // hit-testable.
                var face = new Border
                {
                    Name = "TranscriptScrollThumbFace",
                    Margin = vertical ? new Thickness(6, 0) : new Thickness(0, 6),
                    CornerRadius = default,
                    UseLayoutRounding = false
                };
                // The face takes the thumb's Background, so the state styles below only need to
                // change that one property.
                face.Bind(Border.BackgroundProperty,
                    new TemplateBinding(TemplatedControl.BackgroundProperty));
                return new Border
                {
                    Background = Brushes.Transparent,
                    Child = face,
                    UseLayoutRounding = false
                };
            })));
        // Both state styles set the same property. Pressed is added later, so it takes precedence
        // while both pseudo-classes match.
        State(theme, ":pointerover", TemplatedControl.BackgroundProperty,
            vertical
                ? ThemeResourceKind.ScrollBarThumbBackgroundPointerOverVertical
                : ThemeResourceKind.ScrollBarThumbBackgroundPointerOverHorizontal);
        State(theme, ":pressed", TemplatedControl.BackgroundProperty,
            vertical
                ? ThemeResourceKind.ScrollBarThumbBackgroundPressedVertical
                : ThemeResourceKind.ScrollBarThumbBackgroundPressedHorizontal);
        return theme;
    }

    /// <summary>
    /// Builds one line-scroll button with its own theme. The after flag selects the down or right
    /// chevron instead of the up or left one.
    /// </summary>
    private static RepeatButton Arrow(string name, string description, bool vertical, bool after, INameScope scope)
    {
        var button = new RepeatButton
        {
            Name = name,
            MinHeight = 0,
            MinWidth = 0,
            Padding = default,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Focusable = false,
            UseLayoutRounding = false,
            ClickMode = ClickMode.Press
        };
        // Fixed at 16.8 along the long axis to match the grid's end cells.
        if (vertical)
        {
            button.Height = 16.8;
            button.MinHeight = 16.8;
        }
        else
        {
            button.Width = 16.8;
            button.MinWidth = 16.8;
        }
        var theme = new ControlTheme(typeof(RepeatButton));
        // The chevron's stroke binds to Foreground, so these setters and the state styles recolour
        // it.
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                "TranscriptScrollArrowBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<RepeatButton>((_, _) =>
            {
                // The vertical chevrons fit a 9 by 5 box and the horizontal ones a 5 by 9 box. For
                // example, "M0,0 L4.5,4.5 L9,0" is a V that points down. Stretch.None keeps these
                // coordinates unscaled.
                var arrow = new global::Avalonia.Controls.Shapes.Path
                {
                    Name = "TranscriptScrollArrow",
                    Data = Geometry.Parse(vertical
                        ? after ? "M0,0 L4.5,4.5 L9,0" : "M0,5 L4.5,0.5 L9,5"
                        : after ? "M0,0 L4.5,4.5 L0,9" : "M5,0 L0.5,4.5 L5,9"),
                    Fill = null,
                    StrokeThickness = 1.25,
                    StrokeLineCap = PenLineCap.Flat,
                    StrokeJoin = PenLineJoin.Miter,
                    Stretch = Stretch.None,
                    UseLayoutRounding = false,
                    IsHitTestVisible = false
                };
                arrow.Bind(global::Avalonia.Controls.Shapes.Shape.StrokeProperty,
                    new TemplateBinding(TemplatedControl.ForegroundProperty));
                // The canvas matches the chevron's box and is centred in the button.
                var canvas = new Canvas
                {
                    Name = "TranscriptScrollArrowCanvas",
                    Width = vertical ? 9 : 5,
                    Height = vertical ? 5 : 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    UseLayoutRounding = false,
                    IsHitTestVisible = false
                };
                canvas.Children.Add(arrow);
                // The transparent background makes the whole button area hit-testable, even though
                // the path and canvas ignore hits.
                return new Border
                {
                    Background = Brushes.Transparent,
                    Child = canvas,
                    UseLayoutRounding = false
                };
            })));
        State(theme, ":pointerover", TemplatedControl.ForegroundProperty,
            ThemeResourceKind.ScrollBarLineArrowBackgroundPointerOver);
        State(theme, ":pressed", TemplatedControl.ForegroundProperty,
            ThemeResourceKind.ScrollBarLineArrowBackgroundPressed);
        // Disabled is added last, so it wins over hover and pressed.
        State(theme, ":disabled", TemplatedControl.ForegroundProperty,
            ThemeResourceKind.ScrollBarLineArrowBackgroundDisabled);
        button.Theme = theme;
        // Registered in the owner template's name scope, where the ScrollBar resolves its PART_
        // buttons.
        scope.Register(name, button);
        AutomationProperties.SetName(button, description);
        return button;
    }

    /// <summary>
    /// The page buttons draw only a transparent Border, so the grid's track colour shows through.
    /// They still receive clicks, which the Track uses for paging.
    /// </summary>
    private static RepeatButton PageButton(string name, string description, INameScope scope)
    {
        var button = new RepeatButton
        {
            Name = name,
            Padding = default,
            BorderThickness = default,
            MinHeight = 0,
            MinWidth = 0,
            Focusable = false,
            UseLayoutRounding = false,
            ClickMode = ClickMode.Press,
            Template = new FuncControlTemplate<RepeatButton>((_, _) =>
                new Border
                {
                    Background = Brushes.Transparent,
                    UseLayoutRounding = false
                })
        };
        scope.Register(name, button);
        AutomationProperties.SetName(button, description);
        return button;
    }

    /// <summary>
    /// Adds a nested style that matches the themed control when it has the given pseudo-class, such
    /// as ":pressed". The style points the property at the resource key produced by ToResourceKey.
    /// </summary>
    private static void State(
        ControlTheme theme,
        string state,
        AvaloniaProperty property,
        ThemeResourceKind resource)
    {
        var style = new Style(selector =>
            global::Avalonia.Styling.Selectors.Class(
                global::Avalonia.Styling.Selectors.Nesting(selector), state));
        style.Setters.Add(new Setter(property,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                resource.ToResourceKey())));
        theme.Children.Add(style);
    }
}
