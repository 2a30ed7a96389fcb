/*
 * Builds a text-encoding panel from scratch each time the data context changes, drawing from the
 * shell's Encoder view model. A pair of radio buttons drives the view model's IsStringMode flag,
 * and that flag shows exactly one of the two input editors. Four read-only boxes follow, each
 * bound to a differently named output property of the same view model. The whole grid sits in a
 * vertically scrolling viewer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Properties;

namespace PELRELOR.Avalonia.Views;

public sealed class EncoderView : UserControl
{
    /// <summary>
    /// The control holds no layout until a data context arrives, and every later change rebuilds
    /// the whole tree.
    /// </summary>
    public EncoderView() => DataContextChanged += (_, _) => Build();

    private void Build()
    {
        if (DataContext is not ViewModels.AvaloniaShellVM shell) return;
        // Rows 0 and 1 hold the mode switch and the editors. The four star rows take the four
        // output groups added by the loop below.
        var layout = new Grid
        {
            Margin = new Thickness(5),
            RowDefinitions = RowDefinitions.Parse("Auto,Auto,*,*,*,*"),
            DataContext = shell.Encoder,
        };
        // The grid's minimum height tracks this control's own height minus the 5-pixel margin on
        // each side. A 400-pixel control gives 390, and a 6-pixel control is clamped to 0 rather
        // than going negative.
        layout.Bind(Layoutable.MinHeightProperty,
            new Binding("Bounds.Height") { Source = this, Converter = new FuncValueConverter<double, double>(height => Math.Max(0, height - 10)) });

        var input = new StackPanel { Orientation = Orientation.Horizontal };
        input.Children.Add(new TextBlock { Text = Strings.Work_EncoderInputMode, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        var stringMode = new RadioButton { Name = "StringInputMode", Content = Strings.Work_EncoderString, GroupName = "InputMode", Margin = new Thickness(0, 0, 10, 0) };
        // Two-way, so checking String writes true back to IsStringMode.
        stringMode.Bind(ToggleButton.IsCheckedProperty, new Binding("IsStringMode") { Mode = BindingMode.TwoWay });
        var hexMode = new RadioButton { Name = "HexInputMode", Content = "Hex", GroupName = "InputMode" };
        // This binding is one-way through Not, so the handler below is what writes false back to
        // the view model when Hex is chosen.
        hexMode.Bind(ToggleButton.IsCheckedProperty, new Binding("IsStringMode") { Converter = BoolConverters.Not });
        hexMode.IsCheckedChanged += (_, _) => { if (hexMode.IsChecked == true) shell.Encoder.IsStringMode = false; };
        input.Children.Add(stringMode); input.Children.Add(hexMode);
        layout.Children.Add(input);

        var inputs = new StackPanel { Margin = new Thickness(0, 5, 0, 5) };
        inputs.Children.Add(new TextBlock { Text = Strings.Work_EncoderInput, Margin = new Thickness(0, 0, 0, 3) });
        var stringInput = ViewFactory.Input("StringInput");
        stringInput.Name = "StringEditor"; stringInput.AcceptsReturn = true; stringInput.Height = 60; stringInput.FontSize = 12; stringInput.TextWrapping = TextWrapping.NoWrap;
        stringInput.Classes.Add("code-editor");
        ScrollViewer.SetHorizontalScrollBarVisibility(stringInput, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Visible);
        ScrollViewer.SetVerticalScrollBarVisibility(stringInput, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // Only one editor is visible at a time: this one when IsStringMode is true, the hex editor
        // when it is false.
        stringInput.Bind(IsVisibleProperty, new Binding("IsStringMode"));
        inputs.Children.Add(stringInput);

        var hexInput = ViewFactory.Input("HexInput");
        hexInput.Name = "HexEditor"; hexInput.Height = 60; hexInput.AcceptsReturn = true; hexInput.FontSize = 12; hexInput.TextWrapping = TextWrapping.NoWrap;
        hexInput.Classes.Add("code-editor");
        ScrollViewer.SetHorizontalScrollBarVisibility(hexInput, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Visible);
        ScrollViewer.SetVerticalScrollBarVisibility(hexInput, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        hexInput.Bind(IsVisibleProperty, new Binding("IsStringMode") { Converter = BoolConverters.Not });
        inputs.Children.Add(hexInput);
        Grid.SetRow(inputs, 1);
        layout.Children.Add(inputs);

        // Output groups start below the input rows. The four entries fill rows 2 to 5 in order.
        int row = 2;
        foreach (var (header, path) in new[] { ("UTF-7", "Utf7Output"), ("UTF-8", "Utf8Output"), ("UTF-32", "Utf32Output"), ("Base64", "Base64Output") })
        {
            var output = ViewFactory.ReadOnlyText(path);
            // Dropping the readout class and setting the font from a resource gives these boxes
            // their own look instead of the shared readout style.
            output.Classes.Remove("readout");
            output.MinHeight = 32; output.FontSize = 12;
            WorkspaceDesign.UseResource(output, TemplatedControl.FontFamilyProperty, "PelrelorUiFont");
            ScrollViewer.SetVerticalScrollBarVisibility(output, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
            var group = new GroupBox { Header = header, Content = output, Margin = new Thickness(0, 5, 0, 5) };
            group.Classes.Add("group-box");
            Grid.SetRow(group, row++);
            layout.Children.Add(group);
        }

        // Horizontal scrolling is disabled, so content is sized to the available width and only
        // scrolls vertically.
        Content = new ScrollViewer { Content = layout, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }
}
