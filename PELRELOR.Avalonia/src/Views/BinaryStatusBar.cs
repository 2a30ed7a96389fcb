using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Properties;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Footer of a binary pane: the file path, then its length, the cursor position, the selected
/// range, the line length and the insert mode. The hex editor writes the position and line-length
/// texts itself; the diff panes only show the path, length and cursor.
/// </summary>
internal sealed class BinaryStatusBar : Border
{
    private readonly TextBlock _length;
    private readonly TextBlock _selection;
    private readonly TextBlock _mode;

    public TextBlock PositionText { get; }
    public TextBlock BytesPerLineText { get; }

    /// <param name="name">Prefix of the control names, e.g. "LeftBinary" gives "LeftBinaryStatusBar".</param>
    public BinaryStatusBar(string name, FontFamily font, double height, string path, long length, bool isReadOnly = false)
    {
        Name = name + "StatusBar";
        Height = height;
        Padding = new Thickness(6, 0);
        BorderThickness = new Thickness(0, 1, 0, 0);
        UseLayoutRounding = false;
        SetValue(TextElement.FontFamilyProperty, font);
        WorkspaceDesign.UseResource(this, BackgroundProperty, "PelrelorToolbarBrush");
        WorkspaceDesign.UseResource(this, BorderBrushProperty, "PelrelorBorderBrush");
        var pathText = Text(name + "StatusPath");
        pathText.Text = path;
        pathText.TextTrimming = TextTrimming.PathSegmentEllipsis;
        ToolTip.SetTip(pathText, path);
        _length = Text(name + "StatusLength");
        PositionText = Text(name + "StatusPosition");
        _selection = Text(name + "StatusSelection");
        BytesPerLineText = Text(name + "StatusBytesPerLine");
        _mode = Text(name + "StatusMode");
        // The path takes the room that is left and is trimmed first.
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto,Auto,Auto,Auto"), ColumnSpacing = 14 };
        Control[] columns = [pathText, _length, PositionText, _selection, BytesPerLineText, _mode];
        for (var column = 0; column < columns.Length; column++)
        {
            Grid.SetColumn(columns[column], column);
            grid.Children.Add(columns[column]);
        }
        Child = grid;
        UpdateEditor(length, isReadOnly, false, null, null);
    }

    /// <summary>Shows the cursor offset; null clears it.</summary>
    public void SetSelection(long? offset) => PositionText.Text = offset is { } position
        ? string.Format(CultureInfo.CurrentCulture, Strings.Hex_StatusPosition, position)
        : string.Empty;

    /// <summary>
    /// Shows the length, the inclusive selected range when it spans more than one byte, and the
    /// insert mode. A read-only document (decoded Intel HEX) says so in the bar's tooltip.
    /// </summary>
    public void UpdateEditor(long length, bool isReadOnly, bool insertMode, long? start, long? end)
    {
        _length.Text = string.Format(CultureInfo.CurrentCulture, Strings.Ui_FileSizeBytes, length);
        _selection.Text = start is { } first && end is { } last && last > first
            ? $"0x{first:X}-0x{last:X} ({string.Format(CultureInfo.CurrentCulture, Strings.Ui_FileSizeBytes, last - first + 1)})"
            : string.Empty;
        _mode.Text = insertMode && !isReadOnly ? Strings.Hex_InsertMode : string.Empty;
        ToolTip.SetTip(this, isReadOnly ? Strings.Hex_IntelHexReadOnly : null);
    }

    private static TextBlock Text(string name)
    {
        var text = new TextBlock
        {
            Name = name,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        WorkspaceDesign.UseResource(text, TextBlock.ForegroundProperty, "PelrelorSecondaryTextBrush");
        return text;
    }
}
