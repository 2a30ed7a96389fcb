/*
 * Rebuilds a console-style output pane whenever the data context changes: a toolbar over a black,
 * monospaced, read-only text box bound to the shell's Output view model. A readout helper is
 * attached to that text box and kept in a field, so the next rebuild can dispose it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PELRELOR.Avalonia.Views;

public sealed class OutputView : UserControl
{
    private WpfOutputReadout? _readout;

    public OutputView() => DataContextChanged += (_, _) => Rebuild();

    private void Rebuild()
    {
        // The old readout is disposed and cleared first, so it is not left attached to a text box
        // that is about to be discarded, even when the new context is not a shell.
        _readout?.Dispose();
        _readout = null;
        Content = null;
        if (DataContext is not ViewModels.AvaloniaShellVM shell) return;

        // Fixed 35-pixel toolbar row on top, and the output fills the rest.
        var layout = new Grid { RowDefinitions = RowDefinitions.Parse("35,*"), DataContext = shell.Output };
        layout.UseLayoutRounding = false;
        layout.Children.Add(WpfOutputToolbar.Create());

        var output = ViewFactory.ReadOnlyText("OutputText");
        output.Name = "OutputReadout";
        output.Classes.Add("output-readout");
        output.FontFamily = new global::Avalonia.Media.FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, monospace");
        output.FontSize = 14; output.Padding = new Thickness(10); output.Background = Brushes.Black; output.Foreground = Brushes.White;
        // The IsWordWrapEnabled flag maps directly to wrapping: true gives Wrap, false gives
        // NoWrap.
        output.Bind(TextBox.TextWrappingProperty, new Binding("IsWordWrapEnabled") { Converter = new FuncValueConverter<bool, TextWrapping>(wrap => wrap ? TextWrapping.Wrap : TextWrapping.NoWrap) });
        ScrollViewer.SetVerticalScrollBarVisibility(output, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        _readout = new WpfOutputReadout(output);
        Grid.SetRow(output, 1);
        layout.Children.Add(output);

        Content = layout;
    }
}
