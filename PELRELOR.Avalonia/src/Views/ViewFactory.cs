using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The small controls the code-built views share, each bound to a property or command of the
/// data context by name.
/// </summary>
public static class ViewFactory
{
    /// <summary>One entry of a choice list: the value selected and the label shown for it.</summary>
    public sealed record Choice<T>(T Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// An icon button for toolbars. The caption is the content, drawn as the icon by the content
    /// template, and is also the tool tip and the accessible name.
    /// </summary>
    public static Button ToolbarButton(string caption, string icon, string? command = null)
    {
        var button = new Button
        {
            Content = caption,
            ContentTemplate = new FuncDataTemplate<object>((_, _) => WorkspaceDesign.Icon(icon)),
            Padding = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "toolbar" }
        };
        if (command is not null) button.Bind(global::Avalonia.Controls.Button.CommandProperty, new Binding(command));
        ToolTip.SetTip(button, caption);
        AutomationProperties.SetName(button, caption);
        return button;
    }

    /// <summary>A text button running the named command, with the given style class.</summary>
    public static Button Button(string text, string command, string styleClass) => new()
    {
        Content = text,
        Classes = { styleClass },
        [!global::Avalonia.Controls.Button.CommandProperty] = new Binding(command)
    };

    /// <summary>A text box editing the named property both ways.</summary>
    public static TextBox Input(string path, string? placeholder = null) => new()
    {
        PlaceholderText = placeholder,
        [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay }
    };

    /// <summary>A selectable, read-only multi-line view of the named property, with the "readout" style.</summary>
    public static TextBox ReadOnlyText(string path) => new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = global::Avalonia.Media.TextWrapping.NoWrap,
        Classes = { "readout" },
        [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.OneWay }
    };

    /// <summary>A label beside its editor.</summary>
    public static Control PropertyRow(string label, Control editor)
    {
        var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("110,*"), ColumnSpacing = 6 };
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);
        return row;
    }

    /// <summary>
    /// The serial settings editor: one row per property of the edited copy that carries a
    /// [Display] name, in its order, then OK and Cancel. Enums get a list of their values,
    /// numbers a number box, and read-only properties plain text.
    /// </summary>
    public static Control CreatePortConfiguration(ConfigureComportVM configuration)
    {
        var rows = new StackPanel { Margin = new Thickness(16), Spacing = 8, DataContext = configuration };
        var properties = configuration.ComportProperty.GetType().GetProperties()
            .Select(property => (Property: property, Display: property.GetCustomAttribute<DisplayAttribute>()))
            .Where(entry => entry.Display is not null)
            .OrderBy(entry => entry.Display!.GetOrder() ?? int.MaxValue);
        foreach (var (property, display) in properties)
        {
            var path = $"{nameof(ConfigureComportVM.ComportProperty)}.{property.Name}";
            Control editor;
            if (property.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly == true || !property.CanWrite)
                editor = new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(path) };
            else if (property.PropertyType.IsEnum)
                editor = new ComboBox
                {
                    ItemsSource = Enum.GetValues(property.PropertyType),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    [!ComboBox.SelectedItemProperty] = new Binding(path) { Mode = BindingMode.TwoWay }
                };
            else
            {
                var range = property.GetCustomAttribute<RangeAttribute>();
                editor = new NumericUpDown
                {
                    Minimum = range is null ? 0 : Convert.ToDecimal(range.Minimum),
                    Maximum = range is null ? int.MaxValue : Convert.ToDecimal(range.Maximum),
                    Increment = 1,
                    FormatString = "0",
                    [!NumericUpDown.ValueProperty] = new Binding(path) { Mode = BindingMode.TwoWay, Converter = NumberInputConverter.Instance }
                };
            }
            rows.Children.Add(PropertyRow(display!.GetName() ?? property.Name, editor));
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Button(Resource.OK, nameof(ConfigureComportVM.OkCommand), "secondary"));
        buttons.Children.Add(Button(Resource.Cancel, nameof(ConfigureComportVM.CancelCommand), "secondary"));
        rows.Children.Add(buttons);
        return rows;
    }
}
