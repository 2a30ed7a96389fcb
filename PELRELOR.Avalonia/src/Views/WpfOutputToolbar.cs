/*
 * Builds the output pane's toolbar as a control tree in code: a grip in a fixed 13-pixel column,
 * then a horizontal row holding a blank 60-pixel slot, a Clear button and a Word wrap check box.
 * Both buttons share one ControlTheme whose template is a named border around a content presenter,
 * and the theme's nested styles recolor that border on hover, keyboard focus and, for the check
 * box, the checked state. The Clear command and the wrap state come from bindings on the inherited
 * data context, and the brush keys used by the buttons resolve from theme dictionaries on the
 * outer border.
 */
#nullable enable

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using PELRELOR.Avalonia.Properties;
using OperatingSystem = System.OperatingSystem;

namespace PELRELOR.Avalonia.Views;

internal static class WpfOutputToolbar
{
    internal static Control Create()
    {
        var actions = new StackPanel
        {
            Name = "OutputToolbarActions",
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2, 1, 2, 1),
            UseLayoutRounding = false
        };
        // Fixed 60 by 32 block that takes up room at the start of the row but ignores pointer
        // input and focus.
        actions.Children.Add(new Border
        {
            Name = "OutputUnimplementedSaveSlot",
            Width = 60,
            Height = 32,
            IsHitTestVisible = false,
            Focusable = false,
            UseLayoutRounding = false
        });

        var clear = new Button
        {
            Name = "OutputClear",
            Content = Strings.Work_OutputClear,
            MinWidth = 50,
            Height = 22,
            MinHeight = 22,
            Padding = new Thickness(2),
            Margin = new Thickness(5),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            UseLayoutRounding = false,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Only on Windows, the "-kern" feature turns off kerning for the button's text.
        if (OperatingSystem.IsWindows())
            clear.FontFeatures = FontFeatureCollection.Parse("-kern");
        // The path is resolved against the inherited DataContext at runtime, so a context without
        // ClearOutputCommand leaves the button with no command.
        clear.Bind(Button.CommandProperty, new global::Avalonia.Data.Binding("ClearOutputCommand"));
        // Foreground comes from the key OutputToolbarTextBrush, which the outer border's theme
        // dictionaries define for the dark and light variants.
        WorkspaceDesign.UseResource(clear,
            TemplatedControl.ForegroundProperty,
            "OutputToolbarTextBrush");
        // The theme is typed to Button so the check box below, which derives from Button through
        // ToggleButton, can reuse the same instance; later additions to it apply to both controls.
        clear.Theme = new ControlTheme(typeof(Button))
        {
            Setters =
            {
                new Setter
                {
                    Property = ContentControl.TemplateProperty,
                    Value = new global::Avalonia.Controls.Templates.FuncControlTemplate<Button>((_, scope) =>
                    {
                        var presenter = new ContentPresenter
                        {
                            Name = "PART_ContentPresenter",
                            Background = Brushes.Transparent,
                            Opacity = 1,
                            RecognizesAccessKey = true,
                            Margin = default,
                            UseLayoutRounding = false
                        };
                        // Template bindings pass the button's content, padding, foreground and
                        // alignment through to the presenter, so the values set on each button
                        // take effect.
                        presenter.Bind(ContentPresenter.ContentProperty,
                            new global::Avalonia.Data.TemplateBinding(ContentControl.ContentProperty));
                        presenter.Bind(ContentPresenter.ContentTemplateProperty,
                            new global::Avalonia.Data.TemplateBinding(ContentControl.ContentTemplateProperty));
                        presenter.Bind(ContentPresenter.PaddingProperty,
                            new global::Avalonia.Data.TemplateBinding(TemplatedControl.PaddingProperty));
                        presenter.Bind(ContentPresenter.ForegroundProperty,
                            new global::Avalonia.Data.TemplateBinding(TemplatedControl.ForegroundProperty));
                        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty,
                            new global::Avalonia.Data.TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty,
                            new global::Avalonia.Data.TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                        // Registering both parts in the name scope lets the PART_ContentPresenter
                        // and ActionBorder names be looked up in the applied template; the nested
                        // styles below select the border by its name.
                        scope.Register(presenter.Name, presenter);
                        var actionBorder = new Border
                        {
                            Name = "ActionBorder",
                            Child = presenter
                        };
                        // The border takes its background, brush and thickness from the templated
                        // control, which is why each button sets a transparent background and a
                        // 1-pixel transparent border.
                        actionBorder.Bind(Border.BackgroundProperty,
                            new global::Avalonia.Data.TemplateBinding(TemplatedControl.BackgroundProperty));
                        actionBorder.Bind(Border.BorderBrushProperty,
                            new global::Avalonia.Data.TemplateBinding(TemplatedControl.BorderBrushProperty));
                        actionBorder.Bind(Border.BorderThicknessProperty,
                            new global::Avalonia.Data.TemplateBinding(TemplatedControl.BorderThicknessProperty));
                        scope.Register(actionBorder.Name, actionBorder);
                        return actionBorder;
                    })
                }
            },
            Children =
            {
                new Style(selector => selector.Nesting()
                    .Class(":pointerover")
                    .Template()
                    .OfType<Border>()
                    .Name("ActionBorder"))
                {
                    // On hover the template border's background switches to the
                    // PelrelorRaisedHoverBrush resource; the focus-visible style likewise changes
                    // only its border brush.
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty,
                            new DynamicResourceExtension("PelrelorRaisedHoverBrush"))
                    }
                },
                new Style(selector => selector.Nesting()
                    .Class(":focus-visible")
                    .Template()
                    .OfType<Border>()
                    .Name("ActionBorder"))
                {
                    Setters =
                    {
                        new Setter(Border.BorderBrushProperty,
                            new DynamicResourceExtension("PelrelorTextBrush"))
                    }
                }
            }
        };
        global::Avalonia.Controls.ToolTip.SetTip(clear, Strings.Work_OutputClearTip);
        actions.Children.Add(clear);

        var wordWrap = new CheckBox
        {
            Name = "OutputWordWrap",
            Content = Strings.Work_OutputWordWrap,
            Margin = new Thickness(5, 0),
            MinWidth = 70,
            Height = 22,
            MinHeight = 22,
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            UseLayoutRounding = false,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Theme = clear.Theme
        };
        if (OperatingSystem.IsWindows())
            wordWrap.FontFeatures = FontFeatureCollection.Parse("-kern");
        // Two-way, so toggling the box writes IsWordWrapEnabled back to the data context and
        // changes to that property update the box.
        wordWrap.Bind(ToggleButton.IsCheckedProperty,
            new global::Avalonia.Data.Binding("IsWordWrapEnabled") { Mode = global::Avalonia.Data.BindingMode.TwoWay });
        // Adds a :checked style to the shared theme; only toggle buttons get that pseudo-class, so
        // in this toolbar it affects the check box alone. It is appended after the hover and focus
        // styles in the children list.
        clear.Theme!.Children.Add(new Style(selector => selector.Nesting()
            .Class(":checked")
            .Template()
            .OfType<Border>()
            .Name("ActionBorder"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension("OutputToolbarCheckedBrush")),
                new Setter(Border.BorderBrushProperty,
                    new DynamicResourceExtension("OutputToolbarCheckedBorderBrush"))
            }
        });
        // Foreground is computed from the box's own IsChecked and ActualThemeVariant instead of a
        // resource, so it updates when either changes.
        wordWrap.Bind(TemplatedControl.ForegroundProperty,
            new global::Avalonia.Data.MultiBinding
            {
                Bindings =
                {
                    new global::Avalonia.Data.Binding(nameof(CheckBox.IsChecked)) { Source = wordWrap },
                    new global::Avalonia.Data.Binding(nameof(StyledElement.ActualThemeVariant)) { Source = wordWrap }
                },
                Converter = new global::Avalonia.Data.Converters.FuncMultiValueConverter<object, IBrush>(values =>
                {
                    // The value sequence is copied into an array so its length and items can be
                    // checked by index.
                    var array = System.Linq.Enumerable.ToArray(values);
                    // Any variant other than Dark, including Default or a custom variant, gets the
                    // light colors; if the two values are not both present, dark and checked are
                    // both false.
                    var dark = array.Length == 2 && Equals(array[1], ThemeVariant.Dark);
                    var isChecked = array.Length == 2 && array[0] is true;
                    // Picks one of four colors; for example, a checked box under the dark variant
                    // gets the first string, and an unchecked box under the light variant gets the
                    // last.
                    return new SolidColorBrush(Color.Parse(dark
                        ? isChecked ? "#E9E9EA" : "#E8E8E8"
                        : isChecked ? "#1B1B1C" : "#1A1A1B"));
                })
            });
        global::Avalonia.Controls.ToolTip.SetTip(wordWrap, Strings.Work_OutputWordWrapTip);
        actions.Children.Add(wordWrap);

        // The first column is 13 pixels wide for the grip; the star column gives the button row
        // the rest of the width.
        var content = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("13,*"),
            UseLayoutRounding = false
        };
        // The grip lands in column 0 because no column is set on it.
        content.Children.Add(new WpfToolbarGrip(34)
        {
            Name = "OutputToolbarGrip",
            Margin = new Thickness(2, 0, 0, 0)
        });
        Grid.SetColumn(actions, 1);
        content.Children.Add(actions);

        // Outer border with a fixed height of 36, pinned to the top. Its theme dictionaries hold
        // the three OutputToolbar brush keys used inside it, with separate values for the dark and
        // light variants.
        var output = new Border
        {
            Name = "OutputToolbar",
            Child = content,
            Margin = new Thickness(1, 1, 0, 1),
            Height = 36,
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1),
            UseLayoutRounding = false,
            Resources =
            {
                ThemeDictionaries =
                {
                    [ThemeVariant.Dark] = new ResourceDictionary
                    {
                        ["OutputToolbarTextBrush"] = new SolidColorBrush(Color.Parse("#E8E8E8")),
                        ["OutputToolbarCheckedBrush"] = new SolidColorBrush(Color.Parse("#43474D")),
                        ["OutputToolbarCheckedBorderBrush"] = new SolidColorBrush(Color.Parse("#696D74"))
                    },
                    [ThemeVariant.Light] = new ResourceDictionary
                    {
                        ["OutputToolbarTextBrush"] = new SolidColorBrush(Color.Parse("#1A1A1B")),
                        ["OutputToolbarCheckedBrush"] = new SolidColorBrush(Color.Parse("#F0F0F1")),
                        ["OutputToolbarCheckedBorderBrush"] = new SolidColorBrush(Color.Parse("#AEB0B5"))
                    }
                }
            }
        };
        // Background and border brush use the same key, so the 1-pixel edge matches the fill.
        WorkspaceDesign.UseResource(output, Border.BackgroundProperty, "PelrelorToolbarBrush");
        WorkspaceDesign.UseResource(output, Border.BorderBrushProperty, "PelrelorToolbarBrush");
        return output;
    }
}
