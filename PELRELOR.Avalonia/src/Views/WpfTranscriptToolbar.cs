using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Properties;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The toolbar over a document's transcript, in the WPF layout: grip, a row of actions, and a
/// button at the end that opens the further actions as a list.
/// </summary>
internal static class WpfTranscriptToolbar
{
    /// <summary>
    /// Builds the bar around the given panels; the PowerShell row is 28 high, the others 30, and
    /// the grip is sized to fit.
    /// </summary>
    internal static Control Create(StackPanel actions, StackPanel additionalActions, bool powerShell)
    {
        var content = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("13,*,Auto"), UseLayoutRounding = false };
        content.Children.Add(new WpfToolbarGrip(powerShell ? 24 : 26) { Name = "TranscriptToolbarGrip", Margin = new Thickness(2, 0, 0, 0) });
        Grid.SetColumn(actions, 1);
        content.Children.Add(actions);

        var more = ViewFactory.ToolbarButton(Strings.Work_MoreActions, "ChevronDown");
        more.Name = "TranscriptMoreActions";
        IconButton(more);
        var flyout = new Flyout { Content = additionalActions };
        more.Flyout = flyout;
        // A rebuilt pane drops this bar, so its list must not stay open over the new one.
        more.DetachedFromVisualTree += (_, _) => flyout.Hide();
        Grid.SetColumn(more, 2);
        content.Children.Add(more);

        var toolbar = new Border { Name = "TranscriptToolbar", Child = content, UseLayoutRounding = false };
        toolbar.UseResource(Border.BackgroundProperty, "PelrelorToolbarBrush");
        return toolbar;
    }

    /// <summary>A flat, square icon button for the bar.</summary>
    internal static void IconButton(Button button)
    {
        button.Width = button.Height = button.MinHeight = 24;
        button.Padding = new Thickness(4);
        button.Margin = new Thickness(1, 0);
        button.Background = Brushes.Transparent;
        button.BorderThickness = default;
        button.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>An entry of the further-actions list: the icon followed by the caption, full width.</summary>
    internal static void OverflowAction(Button button, string icon)
    {
        button.Width = button.Height = double.NaN;
        button.Padding = new Thickness(4, 3);
        button.Margin = default;
        button.Background = Brushes.Transparent;
        button.BorderThickness = default;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.ContentTemplate = new FuncDataTemplate<object>((caption, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { WorkspaceDesign.Icon(icon), new TextBlock { Text = caption?.ToString(), VerticalAlignment = VerticalAlignment.Center } }
        });
    }

    /// <summary>An empty slot of the given width that keeps later items in place.</summary>
    internal static Control Reserve(string name, double width) => new Border
    {
        Name = name, Width = width, IsHitTestVisible = false, Focusable = false, UseLayoutRounding = false
    };

    /// <summary>A thin vertical rule followed by <paramref name="space"/> of room.</summary>
    internal static Control Separator(string name, double space)
    {
        var rule = new Border { Name = name, Width = 1, Margin = new Thickness(0, 5, space, 5), UseLayoutRounding = false };
        rule.UseResource(Border.BackgroundProperty, "PelrelorBorderBrush");
        return rule;
    }

    /// <summary>Bar text followed by <paramref name="space"/> of room.</summary>
    internal static TextBlock Label(string name, string text, double space) => new()
    {
        Name = name, Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, space, 0), UseLayoutRounding = false
    };

    /// <summary>The check box that turns scrolling to new data on and off for the document.</summary>
    internal static Control Follow(string name) => new CheckBox
    {
        Name = name,
        Content = Strings.Work_FollowOutput,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0),
        [!ToggleButton.IsCheckedProperty] = new Binding("FollowOutput") { Mode = BindingMode.TwoWay }
    };
}
