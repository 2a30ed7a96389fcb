/*
 * Builds the rows of a hex dump view: an offset label, a caller-supplied control holding the byte
 * cells, a thin separator and one character per byte, laid out as fixed-pixel grid columns. Create
 * measures the font once to fix the offset and cell widths, and every width property is derived
 * from those two numbers plus BytesPerLine. Callers fill the byte panel themselves, using
 * AddGroupSpacer so the gaps match the 6 px per group of four that HexWidth assumes, then pass it
 * to Row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.ViewModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PELRELOR.Avalonia.Views;

internal readonly record struct BinaryRowMetrics(
    double OffsetWidth,
    double CellWidth,
    int BytesPerLine = 16)
{
    public const double SeparatorWidth = 24;
    /// <summary>
    /// Adds 6 px for each full group of four after the first; with 16 bytes that is 15 / 4 = 3
    /// gaps, or 18 px.
    /// </summary>
    public double HexWidth => BytesPerLine * CellWidth + (BytesPerLine - 1) / 4 * 6;
    public double RowWidth => OffsetWidth + HexWidth + SeparatorWidth + BytesPerLine * 10;
    /// <summary>
    /// Puts a floor under the row width that assumes 24 px cells with 20 px of padding on each
    /// side, so narrow fonts do not shrink the scroll extent below that.
    /// </summary>
    public double ScrollExtentWidth => Math.Max(
        RowWidth,
        OffsetWidth + BytesPerLine * 24 + 20 + BytesPerLine * 10 + 20);
    /// <summary>
    /// Used for a short last row; 5 bytes give 5 cells plus one 6 px gap. Zero bytes give (-1) / 4
    /// = 0 in C#, so there is no gap.
    /// </summary>
    public double HexWidthFor(int byteCount) => byteCount * CellWidth + Math.Max(0, (byteCount - 1) / 4) * 6;

    public static BinaryRowMetrics Create(
        FontFamily font,
        long length,
        double fontSize = 14,
        int bytesPerLine = 16)
    {
        // Uses at least 8 hex digits, matching the X8 offset format, and more for large inputs; a
        // length of 0x100000001 has a last offset of 100000000, which needs 9 digits.
        var offsetDigits = Math.Max(8, Math.Max(0, length - 1).ToString("X").Length);
        // The offset is measured at 13 pt like the offset label, plus 20 px of room; a cell is one
        // "FF" pair plus 4 px.
        return new BinaryRowMetrics(
            Measure("0x" + new string('F', offsetDigits), 13, font) + 20,
            Measure("FF", fontSize, font) + 4,
            bytesPerLine);
    }

    public Grid Row(
        long offset,
        Control values,
        string asciiText,
        FontFamily font,
        IReadOnlyList<ViewModel.DocumentViewModel.DifferenceByteCell>? differences = null,
        int? byteCount = null)
    {
        var hexWidth = byteCount.HasValue ? HexWidthFor(byteCount.Value) : HexWidth;
        var rowGrid = new Grid
        {
            Name = "BinaryPageRow", Width = ScrollExtentWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            UseLayoutRounding = false,
            ColumnDefinitions = new ColumnDefinitions
            {
                new(OffsetWidth, GridUnitType.Pixel),
                new(hexWidth, GridUnitType.Pixel),
                new(SeparatorWidth, GridUnitType.Pixel),
                new(BytesPerLine * 10, GridUnitType.Pixel)
            }
        };
        // For a short row, this pads the leftover hex width with an extra column after the ASCII
        // column, so the columns add up to the same total as a full row.
        if (hexWidth < HexWidth)
            rowGrid.ColumnDefinitions.Add(new(HexWidth - hexWidth, GridUnitType.Pixel));
        var offsetText = new TextBlock
        {
            Name = "BinaryOffsetText",
            Text = $"0x{offset:X8}",
            FontSize = 13,
            FontFamily = font,
            FontWeight = FontWeight.Medium,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = false
        };
        WorkspaceDesign.UseResource(offsetText, TextBlock.ForegroundProperty, "PelrelorHexOffsetBrush");
        rowGrid.Children.Add(offsetText);
        Grid.SetColumn(values, 1);
        rowGrid.Children.Add(values);
        var ascii = new StackPanel
        {
            Name = "BinaryAsciiCells",
            Orientation = Orientation.Horizontal,
            Width = BytesPerLine * 10
        };
        for (var i = 0; i < asciiText.Length; ++i)
        {
            var letter = new TextBlock
            {
                Name = "BinaryAsciiText",
                Text = asciiText[i].ToString(),
                FontFamily = font,
                Width = 10,
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                ClipToBounds = false,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            WorkspaceDesign.UseResource(letter, TextBlock.ForegroundProperty, "PelrelorHexAsciiBrush");
            // The differences list is indexed by character position, and entries past its end are
            // simply left unmarked.
            if (differences is not null &&
                i < differences.Count &&
                differences[i].IsDifferent)
            {
                WorkspaceDesign.UseResource(letter, TextBlock.BackgroundProperty, "PelrelorHexDiffHighlightBrush");
            }
            ascii.Children.Add(letter);
        }
        Grid.SetColumn(ascii, 3);
        rowGrid.Children.Add(ascii);
        var separator = new Border
        {
            Name = "BinaryHexAsciiSeparator", Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4, 0, 0, 0)
        };
        WorkspaceDesign.UseResource(separator, Border.BackgroundProperty, "PelrelorHexColumnSeparatorBrush");
        Grid.SetColumn(separator, 2);
        rowGrid.Children.Add(separator);
        return rowGrid;
    }

    public static void AddGroupSpacer(StackPanel values, int index, bool drawLine = true)
    {
        // Called with the index of the byte about to be added, so a gap goes before bytes 4, 8, 12
        // and so on, never before the first.
        if (index == 0 || index % 4 != 0) return;
        var spacer = new Border { Name = "BinaryByteGroupSpacer", Width = 6 };
        // Without the line the gap stays blank, but it is still 6 px wide so the widths remain
        // correct.
        if (drawLine)
        {
            var line = new Border
            {
                Name = "BinaryByteGroupSeparator",
                Width = 1
            };
            WorkspaceDesign.UseResource(line, Border.BackgroundProperty, "PelrelorHexColumnSeparatorBrush");
            spacer.Child = line;
        }
        values.Children.Add(spacer);
    }

    /// <summary>
    /// Measures with Medium weight because the labels are drawn that way; the brush has no effect
    /// on the width.
    /// </summary>
    private static double Measure(string text, double size, FontFamily font) => new FormattedText(
        text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(font, FontStyle.Normal, FontWeight.Medium), size, Brushes.Black).Width;
}
