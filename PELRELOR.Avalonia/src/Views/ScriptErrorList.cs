using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Script;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The error list under a script editor: the diagnostics its controller last published, with line,
/// column and message. Choosing a row selects the range in the editor.
/// </summary>
internal sealed class ScriptErrorList : UserControl, IDisposable
{
    private readonly CSharpScriptEditor _editor;
    private readonly TextBlock _title;
    private readonly ListBox _items;
    private readonly TextBlock _status;

    /// <summary>
    /// Subscribes only when the editor has a diagnostics controller at construction time. Dispose
    /// removes the same handler. Without a controller the list stays empty and the status line
    /// stays hidden.
    /// </summary>
    internal ScriptErrorList(CSharpScriptEditor editor)
    {
        _editor = editor;
        _title = new TextBlock { Name = "ScriptErrorListTitle", FontWeight = FontWeight.SemiBold, Margin = new Thickness(4, 2) };
        var header = Row(ScriptErrorListText.LineHeader, ScriptErrorListText.CharacterHeader, ScriptErrorListText.DescriptionHeader);
        header.Margin = new Thickness(4, 0);
        _items = new ListBox
        {
            Name = "ScriptErrorListItems",
            ItemTemplate = new FuncDataTemplate<ScriptDiagnostic>((item, _) => item is null ? null : Row(
                item.Line.ToString(CultureInfo.CurrentCulture),
                item.Column.ToString(CultureInfo.CurrentCulture),
                $"{ScriptErrorListText.Severity(item.Severity)} {item.Code}: {item.Message}"))
        };
        _items.SelectionChanged += (_, _) =>
        {
            // Refresh replaces ItemsSource, which can leave SelectedItem null. The type test then
            // skips navigation.
            if (_items.SelectedItem is ScriptDiagnostic item)
                _editor.Diagnostics?.NavigateTo(item);
        };
        _status = new TextBlock { Name = "ScriptErrorListStatus", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0) };
        var root = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_title);
        root.Children.Add(header);
        root.Children.Add(_status);
        // The list is added last so DockPanel's last-child fill gives it the space left after the
        // title, header and status.
        root.Children.Add(_items);
        Content = root;
        if (_editor.Diagnostics is { } diagnostics)
            diagnostics.DiagnosticsChanged += Refresh;
        // The first call shows diagnostics published before this handler existed.
        Refresh(null, EventArgs.Empty);
    }

    private void Refresh(object? sender, EventArgs args)
    {
        var items = _editor.Diagnostics?.Items ?? [];
        _title.Text = ScriptErrorListText.Title(items.Count);
        // A new array on every refresh makes the ListBox rebuild its rows. It never holds the
        // controller's collection directly.
        _items.ItemsSource = items.ToArray();
        _status.Text = _editor.Diagnostics?.Status ?? string.Empty;
        _status.IsVisible = _status.Text.Length > 0;
    }

    private static Grid Row(string line, string column, string description)
    {
        // Each row is its own Grid, so only the fixed 56 and 48 pixel widths keep item columns
        // aligned with the header.
        var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("56,48,*") };
        row.Children.Add(new TextBlock { Text = line, FontSize = 12 });
        var columnText = new TextBlock { Text = column, FontSize = 12 };
        Grid.SetColumn(columnText, 1);
        row.Children.Add(columnText);
        var text = new TextBlock { Text = description, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        // The description is trimmed to fit, so the tooltip carries the full text.
        ToolTip.SetTip(text, description);
        Grid.SetColumn(text, 2);
        row.Children.Add(text);
        return row;
    }

    public void Dispose()
    {
        if (_editor.Diagnostics is { } diagnostics)
            diagnostics.DiagnosticsChanged -= Refresh;
    }
}
