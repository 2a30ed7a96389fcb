/*
 * Restyles a TreeView's items so that selected rows dim when the tree loses keyboard focus and
 * disabled rows use their own colors. Apply installs a dark and a light brush dictionary built by
 * Palette, then adds styles. The first style gives every item the template built by Build and sets
 * IsInactiveTreeProperty from the tree's focus state. The later styles select on that flag and on
 * :selected, :disabled and :pointerover, and they reach into the template's Border named "border".
 * Brushes are looked up through DynamicResource, so they follow the active theme variant.
 */
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace PELRELOR.Avalonia.Views;

internal static class WpfBinaryDifferenceTreeTheme
{
    /// <summary>
    /// Registered with TreeView as owner and TreeViewItem as host; true means the tree does not
    /// hold keyboard focus, and it is written only by the binding in the first style of Apply.
    /// </summary>
    internal static readonly AttachedProperty<bool> IsInactiveTreeProperty =
        AvaloniaProperty.RegisterAttached<TreeView, TreeViewItem, bool>(
            "WpfBinaryDiffInactiveTree");

    internal static void Apply(TreeView tree)
    {
        // Arguments follow Palette's parameter order: normal, inactive, inactive background,
        // disabled, disabled background; keying by ThemeVariant lets the dynamic lookups switch
        // palettes with the theme.
        tree.Resources.ThemeDictionaries[ThemeVariant.Dark] = Palette(
            "#E8E8E8", "#E9E9EA", "#373A3F", "#989A9D", "#2A2C31");
        tree.Resources.ThemeDictionaries[ThemeVariant.Light] = Palette(
            "#1A1A1B", "#191919", "#E3E4E6", "#757577", "#F0F0F1");

        // The flag is the negation of the tree's IsKeyboardFocusWithin, so moving focus out of the
        // tree flips it to true on every item at once.
        tree.Styles.Add(new Style(selector => selector.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<TreeViewItem>(Build)),
                new Setter(IsInactiveTreeProperty,
                    new Binding(nameof(TreeView.IsKeyboardFocusWithin))
                    {
                        Source = tree,
                        Converter = new FuncValueConverter<bool, bool>(focused => !focused)
                    })
            }
        });

        // Hovered and disabled rows are excluded, so this style does not override the disabled
        // colors set below or the pointer-over look.
        tree.Styles.Add(new Style(selector => selector.OfType<TreeViewItem>()
                .PropertyEquals(IsInactiveTreeProperty, true)
                .Class(":selected")
                .Not(condition => condition.Class(":disabled"))
                .Not(condition => condition.Class(":pointerover")))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("DiffTreeInactiveForeground"))
            }
        });

        // Targets the Border that Build registers as "border"; if that name changes, the inactive
        // background silently stops applying.
        tree.Styles.Add(new Style(selector => selector.OfType<TreeViewItem>()
                .PropertyEquals(IsInactiveTreeProperty, true)
                .Class(":selected")
                .Not(condition => condition.Class(":disabled"))
                .Not(condition => condition.Class(":pointerover"))
                .Template()
                .OfType<Border>()
                .Name("border"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension("DiffTreeInactiveBackground"))
            }
        });

        // Opacity is pinned to 1.0 so the disabled brushes alone mark the state instead of being
        // faded further.
        tree.Styles.Add(new Style(selector => selector.OfType<TreeViewItem>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("DiffTreeDisabledForeground")),
                new Setter(Visual.OpacityProperty, 1.0)
            }
        });
        tree.Styles.Add(new Style(selector => selector.OfType<TreeViewItem>()
                .Class(":disabled")
                .Template()
                .OfType<Border>()
                .Name("border"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty,
                    new DynamicResourceExtension("DiffTreeDisabledBackground")),
                new Setter(Visual.OpacityProperty, 1.0)
            }
        });
    }

    /// <summary>
    /// The two Actipro DataGrid disabled keys share the disabled color with
    /// DiffTreeDisabledForeground, and each key gets its own brush instance.
    /// </summary>
    private static ResourceDictionary Palette(
        string normal,
        string inactive,
        string inactiveBackground,
        string disabled,
        string disabledBackground)
        => new()
        {
            [ThemeResourceKind.DataGridForegroundNormal.ToResourceKey()] =
                new SolidColorBrush(Color.Parse(normal)),
            [ThemeResourceKind.DataGridForegroundDisabled.ToResourceKey()] =
                new SolidColorBrush(Color.Parse(disabled)),
            [ThemeResourceKind.DataGridForegroundSelectedDisabled.ToResourceKey()] =
                new SolidColorBrush(Color.Parse(disabled)),
            ["DiffTreeInactiveForeground"] = new SolidColorBrush(Color.Parse(inactive)),
            ["DiffTreeInactiveBackground"] = new SolidColorBrush(Color.Parse(inactiveBackground)),
            ["DiffTreeDisabledForeground"] = new SolidColorBrush(Color.Parse(disabled)),
            ["DiffTreeDisabledBackground"] = new SolidColorBrush(Color.Parse(disabledBackground))
        };

    /// <summary>
    /// Called once per item to build its visuals: a StackPanel holding the header Border above the
    /// child ItemsPresenter. Each named part is registered in the scope so the item and the
    /// selectors in Apply can find it.
    /// </summary>
    private static Control Build(TreeViewItem owner, INameScope scope)
    {
        var header = new ContentPresenter
        {
            Name = "PART_HeaderPresenter",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
            UseLayoutRounding = false
        };
        header.Bind(ContentPresenter.ContentProperty,
            new TemplateBinding(HeaderedItemsControl.HeaderProperty));
        header.Bind(ContentPresenter.ContentTemplateProperty,
            new TemplateBinding(HeaderedItemsControl.HeaderTemplateProperty));
        // Binds to the owner's Foreground, so colors that the inactive and disabled styles set on
        // the item reach the header content.
        header.Bind(ContentPresenter.ForegroundProperty,
            new Binding(nameof(TemplatedControl.Foreground)) { Source = owner });
        scope.Register(header.Name, header);

        var headerHost = new Grid
        {
            Name = "PART_Header",
            ClipToBounds = false,
            UseLayoutRounding = false
        };
        // Indentation is 2 at level 0 and 20 per level otherwise, for example level 3 gives a left
        // margin of 60; level 1 therefore jumps from 2 to 20.
        headerHost.Bind(Layoutable.MarginProperty,
            new Binding(nameof(TreeViewItem.Level))
            {
                Source = owner,
                Converter = new FuncValueConverter<int, Thickness>(level =>
                    new Thickness(level == 0 ? 2 : level * 20, 0, 0, 0))
            });
        headerHost.Children.Add(header);
        scope.Register(headerHost.Name, headerHost);

        var border = new Border
        {
            Name = "border",
            Child = headerHost,
            Focusable = true,
            Padding = new Thickness(0, 2),
            UseLayoutRounding = false,
            ClipToBounds = false
        };
        // Background comes from the templated item, but the styles in Apply that target "border"
        // set it directly for inactive-selected and disabled rows.
        border.Bind(Border.BackgroundProperty,
            new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty,
            new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty,
            new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty,
            new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        border.Bind(Layoutable.MinHeightProperty,
            new TemplateBinding(Layoutable.MinHeightProperty));
        // Makes this Border the element that shows the item's focus visuals.
        TemplatedControl.SetIsTemplateFocusTarget(border, true);
        scope.Register(border.Name, border);

        var itemsPresenter = new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            UseLayoutRounding = false
        };
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty,
            new TemplateBinding(ItemsControl.ItemsPanelProperty));
        // Children are hidden while the item is collapsed; this template has no toggle of its own,
        // so expansion changes only through IsExpanded.
        itemsPresenter.Bind(Visual.IsVisibleProperty,
            new TemplateBinding(TreeViewItem.IsExpandedProperty));
        scope.Register(itemsPresenter.Name, itemsPresenter);

        var itemHost = new StackPanel { UseLayoutRounding = false };
        itemHost.Children.Add(border);
        itemHost.Children.Add(itemsPresenter);
        return itemHost;
    }
}
