/*
 * Gives an Avalonia ScrollBar a custom look: a three-row grid with a fixed-height arrow button at
 * each end and a Track in the middle whose thumb and invisible page buttons fill the space
 * between. Apply stores a Dark and a Light brush palette in the bar's own theme dictionaries and
 * then assigns the shared ControlTheme. The track, arrow and thumb colours in the templates are
 * dynamic resource lookups on those palette keys, so they follow the active theme variant. The
 * template function runs once per bar and registers the PART_ names in the template's name scope
 * so the ScrollBar can find and wire its buttons and track.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PELRELOR.Avalonia.Properties;
using Path = Avalonia.Controls.Shapes.Path;

namespace PELRELOR.Avalonia.Views;

internal static class WpfFontFamilyScrollBarTheme
{
    /// <summary>
    /// Built once by the static initializer and shared by all bars; each bar still gets its own
    /// child controls because the template function runs per templated instance.
    /// </summary>
    internal static ControlTheme Theme { get; } = Create();

    /// <summary>
    /// Can be called more than once on the same bar: the palettes are installed only on the first
    /// call, while the theme is reassigned every time.
    /// </summary>
    internal static void Apply(ScrollBar bar)
    {
        // The class doubles as a marker that this bar already holds the palettes, so a repeat call
        // does not replace its dictionaries.
        if (!bar.Classes.Contains("wpf-font-family-scrollbar"))
        {
            // The dictionaries sit on the bar itself, so dynamic lookups from inside its template
            // resolve here before reaching application resources.
            bar.Resources.ThemeDictionaries[ThemeVariant.Dark] =
                Palette("#1D1F22", "#959697", "#58BEF1", "#A5DEFD", "#838485", "#43474D", "#50535B", "#5D6067");
            bar.Resources.ThemeDictionaries[ThemeVariant.Light] =
                Palette("#F9F9FA", "#757576", "#005AA0", "#00325E", "#89898A", "#D4D5D8", "#C2C4C7", "#AEB0B5");
            bar.Classes.Add("wpf-font-family-scrollbar");
        }

        bar.Theme = Theme;
    }

    private static ControlTheme Create()
    {
        // Auto-hide is turned off so the bar keeps its full width instead of collapsing. Layout
        // rounding is off here and on every child so fractional sizes such as 16.8 are not snapped
        // to whole pixels.
        ControlTheme theme = new(typeof(ScrollBar))
        {
            Setters =
            {
                new Setter(ScrollBar.AllowAutoHideProperty, false),
                new Setter(Layoutable.UseLayoutRoundingProperty, false),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ScrollBar>((owner, scope) =>
                {
                    // The false and true flags pick the upward and downward chevron, and the
                    // Strings values become the accessible names.
                    RepeatButton up = Arrow("PART_LineUpButton", Strings.Work_ScrollUp, false, scope);
                    RepeatButton down = Arrow("PART_LineDownButton", Strings.Work_ScrollDown, true, scope);
                    RepeatButton pageUp = PageButton("PART_PageUpButton", Strings.Work_PreviousPage, scope);
                    RepeatButton pageDown = PageButton("PART_PageDownButton", Strings.Work_NextPage, scope);
                    // Zero minimum sizes let the Track shrink the thumb freely as the
                    // viewport-to-range ratio changes; not focusable, so dragging it does not take
                    // keyboard focus.
                    Thumb thumb = new()
                    {
                        Name = "BinaryFontFamilyScrollThumb",
                        MinHeight = 0,
                        MinWidth = 0,
                        Padding = new Thickness(6),
                        BorderThickness = default,
                        Focusable = false,
                        UseLayoutRounding = false,
                        Theme = ThumbTheme()
                    };
                    AutomationProperties.SetName(thumb, Strings.Work_ScrollPosition);

                    // The page buttons fill the track on either side of the thumb, and a press
                    // there pages the value down or up. Reversing the direction changes which end
                    // of the track the Minimum maps to.
                    Track track = new()
                    {
                        Name = "PART_Track",
                        Thumb = thumb,
                        DecreaseButton = pageUp,
                        IncreaseButton = pageDown,
                        IsDirectionReversed = true,
                        UseLayoutRounding = false
                    };
                    // The ScrollBar looks up PART_Track by name when its template is applied, so
                    // the registration is what connects it to this track.
                    scope.Register(track.Name, track);
                    track.Bind(Track.OrientationProperty, new TemplateBinding(ScrollBar.OrientationProperty));
                    track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
                    track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
                    track.Bind(Track.ViewportSizeProperty, new TemplateBinding(ScrollBar.ViewportSizeProperty));
                    // Two-way, so dragging the thumb writes the new position back to the
                    // ScrollBar's Value rather than only reading it.
                    track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });
                    // Reads the attached ScrollViewer flag from the bar, so a host viewer that
                    // defers scrolling also defers thumb-drag updates.
                    track.Bind(Track.DeferThumbDragProperty, new TemplateBinding(ScrollViewer.IsDeferredScrollingEnabledProperty));

                    // The 16.8 rows match the arrow buttons' fixed Height and MinHeight, leaving
                    // the star row for the track.
                    Grid root = new()
                    {
                        Name = "BinaryFontFamilyScrollTrack",
                        RowDefinitions = RowDefinitions.Parse("16.8,*,16.8"),
                        UseLayoutRounding = false
                    };
                    WorkspaceDesign.UseResource(root, Panel.BackgroundProperty, "BinaryFontScrollTrackBrush");
                    // Added without a row setting, so it takes row 0, the top.
                    root.Children.Add(up);
                    Grid.SetRow(track, 1);
                    root.Children.Add(track);
                    Grid.SetRow(down, 2);
                    root.Children.Add(down);
                    return root;
                }))
            }
        };

        return theme;
    }

    private static ResourceDictionary Palette(
        string track,
        string arrow,
        string arrowHover,
        string arrowPressed,
        string arrowDisabled,
        string thumb,
        string thumbHover,
        string thumbPressed)
    {
        // Each argument becomes one brush under a fixed key that the templates look up.
        // Color.Parse throws on a string it cannot read, so a bad value fails Apply.
        return new ResourceDictionary
        {
            ["BinaryFontScrollTrackBrush"] = new SolidColorBrush(Color.Parse(track)),
            ["BinaryFontScrollArrowBrush"] = new SolidColorBrush(Color.Parse(arrow)),
            ["BinaryFontScrollArrowHoverBrush"] = new SolidColorBrush(Color.Parse(arrowHover)),
            ["BinaryFontScrollArrowPressedBrush"] = new SolidColorBrush(Color.Parse(arrowPressed)),
            ["BinaryFontScrollArrowDisabledBrush"] = new SolidColorBrush(Color.Parse(arrowDisabled)),
            ["BinaryFontScrollThumbBrush"] = new SolidColorBrush(Color.Parse(thumb)),
            ["BinaryFontScrollThumbHoverBrush"] = new SolidColorBrush(Color.Parse(thumbHover)),
            ["BinaryFontScrollThumbPressedBrush"] = new SolidColorBrush(Color.Parse(thumbPressed))
        };
    }

    /// <summary>
    /// Builds a fresh theme per thumb: the face follows the thumb's Background, and nested state
    /// styles swap that Background for hover and pressed.
    /// </summary>
    private static ControlTheme ThumbTheme()
    {
        ControlTheme theme = new(typeof(Thumb))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty,
                    new DynamicResourceExtension("BinaryFontScrollThumbBrush")),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Thumb>((_, _) =>
                {
                    // The 6-unit side margins draw the visible bar narrower than the thumb.
                    Border face = new()
                    {
                        Name = "BinaryFontFamilyScrollThumbFace",
                        Margin = new Thickness(6, 0),
                        CornerRadius = default,
                        UseLayoutRounding = false
                    };
                    face.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                    // The transparent outer border keeps the full thumb width hit-testable,
                    // including the inset margins, where a null background would not be.
                    return new Border
                    {
                        Background = Brushes.Transparent,
                        Child = face,
                        UseLayoutRounding = false
                    };
                }))
            }
        };
        // Pressed is added after hover, so when both pseudo-classes are active the later style
        // wins and the pressed brush shows.
        State(theme, ":pointerover", TemplatedControl.BackgroundProperty, "BinaryFontScrollThumbHoverBrush");
        State(theme, ":pressed", TemplatedControl.BackgroundProperty, "BinaryFontScrollThumbPressedBrush");
        return theme;
    }

    /// <summary>
    /// Builds a line button that fires as soon as it is pressed and repeats while held, and draws a
    /// stroked chevron in the theme's arrow colour.
    /// </summary>
    private static RepeatButton Arrow(string name, string description, bool pointsDown, INameScope scope)
    {
        // The fixed 16.8 height matches the grid's end rows. Repeat starts after 500 ms and then
        // fires every 33 ms.
        RepeatButton button = new()
        {
            Name = name,
            Height = 16.8,
            MinHeight = 16.8,
            MinWidth = 0,
            Padding = default,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Focusable = false,
            UseLayoutRounding = false,
            Delay = 500,
            Interval = 33,
            ClickMode = ClickMode.Press
        };

        // A new theme per call, because the template closure captures pointsDown to choose the
        // chevron.
        ControlTheme arrowTheme = new(typeof(RepeatButton))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("BinaryFontScrollArrowBrush")),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RepeatButton>((_, _) =>
                {
                    // Both chevrons fit a 9 by 5 box. For example, the downward one runs from
                    // (0,0) to the tip at (4.5,4.5) and back up to (9,0); it is stroked only, with
                    // no fill.
                    Path path = new()
                    {
                        Name = "BinaryFontFamilyScrollArrow",
                        Data = Geometry.Parse(pointsDown ? "M0,0 L4.5,4.5 L9,0" : "M0,5 L4.5,0.5 L9,5"),
                        Fill = null,
                        StrokeThickness = 1.25,
                        StrokeLineCap = PenLineCap.Flat,
                        StrokeJoin = PenLineJoin.Miter,
                        Stretch = Stretch.None,
                        UseLayoutRounding = false,
                        IsHitTestVisible = false
                    };
                    path.Bind(Shape.StrokeProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                    // The fixed 9 by 5 canvas gives the unstretched path a known size to centre,
                    // and it passes clicks through to the button.
                    Canvas glyph = new()
                    {
                        Name = "BinaryFontFamilyScrollArrowCanvas",
                        Width = 9,
                        Height = 5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        UseLayoutRounding = false,
                        IsHitTestVisible = false
                    };
                    glyph.Children.Add(path);
                    return new Border
                    {
                        Background = Brushes.Transparent,
                        Child = glyph,
                        UseLayoutRounding = false
                    };
                }))
            }
        };
        State(arrowTheme, ":pointerover", TemplatedControl.ForegroundProperty, "BinaryFontScrollArrowHoverBrush");
        State(arrowTheme, ":pressed", TemplatedControl.ForegroundProperty, "BinaryFontScrollArrowPressedBrush");
        // Disabled is added last so it overrides hover and pressed if those pseudo-classes linger.
        State(arrowTheme, ":disabled", TemplatedControl.ForegroundProperty, "BinaryFontScrollArrowDisabledBrush");
        button.Theme = arrowTheme;
        // Registration under the PART_ name is how the ScrollBar finds and hooks up its line
        // buttons.
        scope.Register(name, button);
        AutomationProperties.SetName(button, description);
        return button;
    }

    /// <summary>
    /// The page buttons draw only a transparent border, so the area stays clickable without hiding
    /// the track background. Their repeat timing matches the arrows.
    /// </summary>
    private static RepeatButton PageButton(string name, string description, INameScope scope)
    {
        RepeatButton button = new()
        {
            Name = name,
            Padding = default,
            BorderThickness = default,
            MinHeight = 0,
            MinWidth = 0,
            Focusable = false,
            UseLayoutRounding = false,
            Delay = 500,
            Interval = 33,
            ClickMode = ClickMode.Press,
            Template = new FuncControlTemplate<RepeatButton>((_, _) => new Border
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
    /// Appends a nested style to the theme that matches its own control when the given state is
    /// present and points the property at a dynamic brush. A state string with a leading colon
    /// selects a pseudo-class.
    /// </summary>
    private static void State(ControlTheme theme, string state, AvaloniaProperty property, string key)
    {
        IList<IStyle> siblings = theme.Children;
        Style style = new(selector => selector.Nesting().Class(state));
        style.Setters.Add(new Setter(property, new DynamicResourceExtension(key)));
        siblings.Add(style);
    }
}
