/*
 * Shows a byte array as a read-only hex dump inside a closable document tab: a title with the byte
 * count, a blank line, a column header, a separator, then one row per sixteen bytes. SetData
 * formats the text and keeps the selection, caret and scroll position, all inside a highlight
 * update. When new bytes were only appended to the old ones, it rewrites just the tail. A line
 * transformer colors each region by reading back the fixed row layout that AppendRow writes, so
 * the formatter and the colorizer must change together. Closing the tab, or pressing Control+R or
 * Meta+R, raises CloseRequested instead of closing directly. Scroll restores get one retry after
 * layout and are cancelled by any pointer press, wheel, key or user scroll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using PELRELOR.Avalonia.Properties;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Avalonia.Views;

public sealed partial class LineHexInspectorView : UserControl, IDisposable
{
    /// <summary>
    /// Row width. The header, AppendRow, the colorizer's cell walk and the append path in SetData
    /// all assume sixteen cells with an extra gap after the eighth.
    /// </summary>
    private const int BytesPerRow = 16;
    /// <summary>
    /// Read on every use, so the title text and the colorizer's title split always use the same
    /// current localized string.
    /// </summary>
    private static string TitlePrefix => Strings.View_LineHexInspectorTitle;

    /// <summary>
    /// Keeps Background tied to the hex background resource; Dispose releases it.
    /// </summary>
    private readonly IDisposable _backgroundBinding;
    private readonly InspectorByteHighlights _highlights;
    private readonly InspectorColorizer _colorizer = new();
    /// <summary>
    /// Array last shown. SetData compares it to the new one first by reference, then by content.
    /// </summary>
    private byte[]? _bytes;
    private bool _disposed;
    /// <summary>
    /// True only while ApplyScroll writes the offset, so OnNativeScrollChanged does not treat that
    /// change as a user scroll.
    /// </summary>
    private bool _applyingScroll;
    /// <summary>
    /// Offset a restore is still trying to reach. CaptureScroll prefers it, so a second SetData
    /// before layout keeps the target rather than an interim offset.
    /// </summary>
    private Vector? _pendingScroll;
    /// <summary>
    /// Token for scroll restores. Every restore or cancel increments it, and a queued retry runs
    /// only if the value it took is still current.
    /// </summary>
    private long _scrollRestoreEpoch;

    public LineHexInspectorView()
    {
        Name = "LineHexInspector";
        ClipToBounds = true;
        Editor = new TextEditor
        {
            Name = "LineHexInspectorEditor",
            IsReadOnly = true,
            ShowLineNumbers = false,
            WordWrap = false,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = InspectorColorizer.Ascii,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Editor.Options.AllowScrollBelowDocument = false;
        Editor.Options.EnableTextDragDrop = false;
        Editor.Options.EnableHyperlinks = false;
        Editor.Options.EnableEmailHyperlinks = false;
        // Removes the editor's search panel each time its template is applied.
        Editor.TemplateApplied += (_, _) => Editor.SearchPanel?.Uninstall();
        // An undo limit of zero keeps the repeated whole-text replacements from building undo
        // history.
        Editor.Document.UndoStack.SizeLimit = 0;
        _highlights = new InspectorByteHighlights(Editor);
        Editor.TextArea.TextView.LineTransformers.Add(_colorizer);
        Editor.TextArea.TextView.ScrollOffsetChanged += OnNativeScrollChanged;
        // Tunnel routing lets the view see Control+R before the editor itself handles the key.
        Editor.TextArea.AddHandler(InputElement.KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        // Tunnel routing runs the cancel before the inner scroll viewer can handle the wheel.
        AddHandler(InputElement.PointerWheelChangedEvent, OnInspectorPointerWheel,
            RoutingStrategies.Tunnel);
        var copy = new MenuItem { Header = Resource.Copy };
        copy.Click += (_, _) => Editor.Copy();
        var selectAll = new MenuItem { Header = Strings.Script_SelectAll };
        selectAll.Click += (_, _) =>
        {
            Editor.TextArea.Focus();
            Editor.SelectAll();
        };
        Editor.ContextMenu = new ContextMenu { ItemsSource = new Control[] { copy, selectAll } };
        Tab = new AdvancedTabItem
        {
            Name = "LineHexInspectorTab",
            Header = Strings.Work_LineHexTab,
            LayoutKind = TabLayoutKind.Document,
            CanClose = true,
            CanPin = false,
            CanPromote = false,
            IsReadOnly = true,
            Content = new Border { Padding = new Thickness(6, 6, 0, 6), Child = Editor }
        };
        Tabs = new AdvancedTabControl
        {
            Name = "LineHexInspectorTabs",
            CanTabsDrag = false,
            CanTabsPin = false,
            CanTabsPromote = false,
            CanTabsHighlightOnPointerOverWhenInactive = false,
            HasNewTabButton = false,
            HasTabCloseButtons = true,
            HasTabIcons = false,
            AreTabEmbeddedButtonsAlwaysVisible = true,
            BorderThickness = new Thickness(0),
            SelectedIndex = 0
        };
        Tabs.Items.Add(Tab);
        // Routes the tab's close button through OnTabClosing, which turns it into a CloseRequested
        // event.
        Tabs.TabClosing += OnTabClosing;
        _backgroundBinding = Bind(
            TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension("PelrelorHexBackgroundBrush"));
        Content = Tabs;
        // As a bubble handler it runs after the inner controls have seen the press.
        AddHandler(InputElement.PointerPressedEvent, OnInspectorPointerPressed,
            RoutingStrategies.Bubble);
    }

    public TextEditor Editor { get; }
    public AdvancedTabControl Tabs { get; }
    public AdvancedTabItem Tab { get; }
    public event EventHandler? CloseRequested;
    internal int FormatCount { get; private set; }
    internal InspectorHighlightSelection HighlightState => _highlights.Selection;

    internal IReadOnlyList<InspectorHighlightSpan> GetHighlightSpans(int documentLineNumber) =>
        _highlights.GetSpans(documentLineNumber);

    /// <summary>
    /// True when the source is a LineHexInspectorView or lies inside one in the visual tree. It
    /// matches any instance, not only this one.
    /// </summary>
    internal static bool OwnsInput(object? source) =>
        source is Visual visual &&
        (visual is LineHexInspectorView || visual.GetVisualAncestors().Any(parent => parent is LineHexInspectorView));

    private void OnInspectorPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        CancelScrollRestore();

        // Marking the press handled stops it from bubbling on to the view's ancestors.
        e.Handled = true;
    }

    private void OnInspectorPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        CancelScrollRestore();
    }

    private void OnNativeScrollChanged(object? sender, EventArgs e)
    {
        if (!_applyingScroll)
        {
            CancelScrollRestore();
        }
    }

    private void CancelScrollRestore()
    {
        // Bumping the epoch makes any retry queued by RestoreScroll see a stale value and do
        // nothing.
        _scrollRestoreEpoch++;
        _pendingScroll = null;
    }

    internal Vector CaptureScroll() => _pendingScroll ?? Editor.TextArea.TextView.ScrollOffset;

    internal void RestoreScroll(Vector offset)
    {
        if (_disposed)
        {
            return;
        }

        var epoch = ++_scrollRestoreEpoch;
        _pendingScroll = offset;
        // Applied at once. If the viewport has no size yet, ApplyScroll does nothing and the
        // queued retry covers it.
        ApplyScroll(offset);

        // Retry once after the first layout pass, unless another restore or user scroll came first.
        var weak = new WeakReference<LineHexInspectorView>(this);
        Dispatcher.UIThread.Post(() =>
        {
            if (!weak.TryGetTarget(out var view) || view._disposed || view._scrollRestoreEpoch != epoch)
            {
                return;
            }

            view.ApplyScroll(offset);
            // Cleared after the retry so later captures read the live offset again.
            view._pendingScroll = null;
        }, DispatcherPriority.Loaded);
    }

    private void ApplyScroll(Vector offset)
    {
        // Finds the editor's template scroll viewer by part name. Before the template is applied
        // there is none, so nothing is set.
        var scrollViewer = Editor.GetVisualDescendants().OfType<ScrollViewer>()
            .FirstOrDefault(control => control.Name == "PART_ScrollViewer");
        // A zero-size viewport would clamp the offset, so the write is left to the retry after
        // layout.
        if (scrollViewer is null || scrollViewer.Viewport.Width <= 0 || scrollViewer.Viewport.Height <= 0)
        {
            return;
        }

        _applyingScroll = true;
        try
        {
            scrollViewer.Offset = offset;
        }
        finally
        {
            _applyingScroll = false;
        }
    }

    private void OnTabClosing(object? sender, AdvancedTabItemEventArgs e)
    {
        // The tab never closes itself. The owner handles CloseRequested and decides.
        e.Cancel = true;
        if (!_disposed)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        CancelScrollRestore();

        // The pattern compares exact modifier values, so Control+Shift+R does not count, and keys
        // already handled are ignored.
        var closeRequested = !e.Handled && e.Key == Key.R &&
            e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta;
        if (!closeRequested)
        {
            return;
        }
        e.Handled = true;

        if (!_disposed)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetEditorFont(FontFamily family, double size)
    {
        if (_disposed)
        {
            return;
        }
        Editor.FontFamily = family;
        Editor.FontSize = size;
    }

    public void SetData(MonitorRawLine data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (_disposed)
        {
            return;
        }
        // The tooltip is refreshed even when the bytes are unchanged, so a new label or partial
        // state shows without reformatting.
        ToolTip.SetTip(this, data.IsPartial
            ? string.Format(CultureInfo.CurrentCulture, Strings.Script_PartialBytesTip, data.Label)
            : data.Label);
        if (_bytes == data.Bytes)
        {
            return;
        }
        var previous = _bytes;
        // Equal content in a new array: the view adopts the reference so the next call hits the
        // identity check, and leaves text, selection and highlights alone.
        if (previous is not null && previous.AsSpan().SequenceEqual(data.Bytes))
        {
            _bytes = data.Bytes;
            return;
        }

        // Selection and caret are saved as line and column, not offsets, because the text before
        // them can change length (the title count, the last partial row).
        var selectionStart = Editor.Document.GetLocation(Editor.SelectionStart);
        var selectionEnd = Editor.Document.GetLocation(Editor.SelectionStart + Editor.SelectionLength);
        var caret = Editor.Document.GetLocation(Editor.CaretOffset);
        var entireSelection = Editor.Document.TextLength > 0 && Editor.SelectionStart == 0 &&
                              Editor.SelectionLength == Editor.Document.TextLength;
        // Clamps the line to 1..LineCount and the column to the line's length. For example, column
        // 60 on a row now 40 characters long lands at that row's end.
        int RestoreLocation(TextLocation location)
        {
            var line = Editor.Document.GetLineByNumber(Math.Clamp(location.Line, 1, Editor.Document.LineCount));
            return line.Offset + Math.Clamp(location.Column - 1, 0, line.Length);
        }
        var scroll = CaptureScroll();
        // Append-only means the new array is strictly longer and starts with every old byte.
        var appendOnly = previous is not null && data.Bytes.Length > previous.Length &&
            data.Bytes.AsSpan(0, previous.Length).SequenceEqual(previous);
        _highlights.BeginUpdate();
        try
        {
            // Counts real reformats only; both early returns above skip it.
            ++FormatCount;
            if (appendOnly)
            {
                // Example: previous 20 bytes gives fullRows 1 and firstRowOffset 16. Rebuilding
                // starts at the partial row for offset 0x10, and the full row for bytes 0..15
                // stays.
                var fullRows = previous!.Length / BytesPerRow;
                var firstRowOffset = fullRows * BytesPerRow;
                // Reserves 80 characters for each row to be written plus one spare row.
                var rows = new StringBuilder(80 + ((data.Bytes.Length - firstRowOffset + 15) / 16) * 80);
                for (var offset = firstRowOffset; offset < data.Bytes.Length;
                    offset += Math.Min(BytesPerRow, data.Bytes.Length - offset))
                {
                    AppendRow(rows, data.Bytes.AsSpan(offset, Math.Min(16, data.Bytes.Length - offset)), offset);
                    rows.Append('\n');
                }
                var replaceOffset = Editor.Document.GetLineByNumber(fullRows + 5).Offset;
                Editor.Document.BeginUpdate();
                try
                {
                    Editor.Document.Replace(replaceOffset, Editor.Document.TextLength - replaceOffset, rows.ToString());
                    var count = Editor.Document.GetLineByNumber(1);
                    // The title is rewritten after the rows so the count shows the new length.
                    // Both replacements sit in one document update.
                    Editor.Document.Replace(count.Offset, count.Length, FormatTitle(data.Bytes.Length));
                }
                finally
                {
                    Editor.Document.EndUpdate();
                }
            }
            else
            {
                // Any other change rebuilds the whole text.
                Editor.Document.Text = FormatDump(data);
            }
            _bytes = data.Bytes;
            // A full selection is reapplied as SelectAll so it also covers the added text.
            if (entireSelection)
            {
                Editor.SelectAll();
            }
            else
            {
                // The length is clamped at zero in case clamping moved the end before the start.
                Editor.Select(RestoreLocation(selectionStart), Math.Max(0, RestoreLocation(selectionEnd) - RestoreLocation(selectionStart)));
                Editor.CaretOffset = RestoreLocation(caret);
            }
            // Restores the offset captured before the edit.
            RestoreScroll(scroll);
        }
        finally
        {
            // In a finally block, so the highlight update closes even if formatting throws; it
            // gets the new bytes.
            _highlights.EndUpdate(data.Bytes);
        }
    }

    public static double GetPreferredHeight(int byteCount, double lineHeight)
    {
        // Example: 40 bytes with line height 16 gives 3 rows, (40 + 5 * 16) * 1.4 = 168, plus 32 =
        // 200. Zero or negative counts still give one row.
        var rows = Math.Max(1L, (Math.Max(0, byteCount) + BytesPerRow - 1L) / BytesPerRow);
        var contentHeight = (40.0 + (rows + 2L) * Math.Max(1.0, lineHeight)) * 1.4;
        return Math.Clamp(contentHeight + 32.0, 60.0, 1200.0);
    }

    public static string FormatDump(MonitorRawLine data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var bytes = data.Bytes;
        var rows = (bytes.Length + BytesPerRow - 1L) / BytesPerRow;
        // 160 characters cover title, header and separator; 80 per row. The result is capped to
        // the int range.
        var capacity = (int)Math.Min(int.MaxValue, 160L + rows * 80L);
        var text = new StringBuilder(capacity);
        text.Append(FormatTitle(bytes.Length)).Append("\n\n");
        text.Append(Strings.View_LineHexOffset).Append("  ");
        // Column labels are decimal 00..15 and use the same gap after the eighth, so they sit over
        // the hex cells.
        for (var column = 0; column < BytesPerRow; column++)
        {
            if (column == 8)
            {
                text.Append(' ');
            }
            text.Append(column.ToString("00", CultureInfo.InvariantCulture)).Append(' ');
        }
        text.Append(" ASCII\n").Append('─', 38).Append('\n');
        // Stepping by the remaining count ends the loop exactly at the length after a short last
        // row.
        for (var offset = 0; offset < bytes.Length; offset += Math.Min(BytesPerRow, bytes.Length - offset))
        {
            AppendRow(text, bytes.AsSpan(offset, Math.Min(BytesPerRow, bytes.Length - offset)), offset);
            text.Append('\n');
        }
        return text.ToString();
    }

    private static string FormatTitle(int byteCount) =>
        TitlePrefix + " " + string.Format(CultureInfo.CurrentCulture, Strings.Ui_FileSizeBytes, byteCount);

    public static string FormatRow(ReadOnlySpan<byte> bytes, int offset)
    {
        // Public entry checks its input here; AppendRow itself checks neither length nor offset.
        if (bytes.Length > BytesPerRow)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes));
        }
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        var line = new StringBuilder(80);
        AppendRow(line, bytes, offset);
        return line.ToString();
    }

    /// <summary>
    /// One row: the offset in at least four hex digits, two spaces, sixteen three-character hex
    /// cells with one extra space after the eighth (missing bytes left blank), then " │ " and the
    /// bytes as visible characters. These are the columns the colorizer and the byte highlights
    /// read back.
    /// </summary>
    private static void AppendRow(StringBuilder text, ReadOnlySpan<byte> bytes, int offset)
    {
        // Offsets above 0xFFFF print more digits and widen the row. The colorizer therefore looks
        // for the two-space gap instead of assuming four characters.
        text.Append(offset.ToString("X4", CultureInfo.InvariantCulture)).Append("  ");
        for (var column = 0; column < BytesPerRow; column++)
        {
            if (column == 8)
            {
                text.Append(' ');
            }
            if (column < bytes.Length)
            {
                text.Append(bytes[column].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
            }
            else
            {
                // Three spaces per missing byte keep the divider of a short last row in the same
                // column.
                text.Append("   ");
            }
        }
        text.Append(" │ ");
        // The text part has one character per actual byte, so short rows end earlier.
        foreach (var value in bytes)
        {
            text.Append(MapToVisibleChar(value));
        }
    }

    /// <summary>
    /// Picks colors by document line number (1 title, 3 header, 4 separator) and, on other lines,
    /// by the row layout AppendRow writes.
    /// </summary>
    private sealed class InspectorColorizer : DocumentColorizingTransformer
    {
        private static readonly IBrush Title = Brush("#9CDCFE");
        private static readonly IBrush Count = Brush("#CE9178");
        private static readonly IBrush Header = Brush("#606060");
        private static readonly IBrush Separator = Brush("#404040");
        private static readonly IBrush Offset = Brush("#858585");
        private static readonly IBrush Hex = Brush("#DCDCAA");
        public static readonly IBrush Ascii = Brush("#D4D4D4");
        private static IBrush Brush(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

        protected override void ColorizeLine(DocumentLine line)
        {
            // Ignores empty or out-of-range parts and clips the end to the line, so a short or odd
            // line never colors past its text.
            void ColorPart(int start, int end, IBrush brush)
            {
                if (start < 0 || start >= end || start >= line.Length)
                {
                    return;
                }
                ChangeLinePart(line.Offset + start, line.Offset + Math.Min(end, line.Length),
                    element => element.TextRunProperties.SetForegroundBrush(brush));
            }

            if (line.Length == 0)
            {
                return;
            }
            var text = CurrentContext.Document.GetText(line.Offset, line.Length);
            if (line.LineNumber == 1)
            {
                var prefix = TitlePrefix;
                // The title splits at the prefix length: the prefix in one color, the byte count
                // after it in another.
                ColorPart(0, Math.Min(prefix.Length, line.Length), Title);
                ColorPart(prefix.Length, line.Length, Count);
                return;
            }
            if (line.LineNumber == 3)
            {
                ColorPart(0, line.Length, Header);
                return;
            }
            if (line.LineNumber == 4)
            {
                ColorPart(0, line.Length, Separator);
                return;
            }
            var separator = text.IndexOf("  ", StringComparison.Ordinal);
            if (separator < 4)
            {
                return;
            }
            ColorPart(0, separator, Offset);
            var start = separator + 2;
            // Mirrors AppendRow: three characters per cell and one extra before cell 8. Example:
            // with offset "0010" the gap is at 4, cell 0 starts at 6, and cell 8 starts at 6 + 8 *
            // 3 + 1 = 31.
            for (var column = 0; column < BytesPerRow; column++)
            {
                if (column == 8)
                {
                    start++;
                }
                // Blank cells in a short last row start with a space and are skipped.
                if (start + 2 <= line.Length && text[start] != ' ')
                {
                    ColorPart(start, start + 2, Hex);
                }
                start += 3;
            }
            // The search starts after the offset gap. The text part is colored from two past the
            // divider, which skips the space.
            var divider = text.IndexOf('│', separator);
            if (divider >= 0)
            {
                ColorPart(divider, divider + 1, Header);
                ColorPart(divider + 2, line.Length, Ascii);
            }
        }
    }

    private static char MapToVisibleChar(byte value)
    {
        return value switch
        {
            < 32 => (char)(0x2400 + value), // control pictures block
            <= 126 => (char)value,
            0x7F => '\u2421', // ␡ (SYMBOL FOR DELETE)
            _ => '\u00B7'   // · (MIDDLE DOT)
        };
    }

    public void Dispose()
    {
        // Safe to call twice; later calls return here.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Invalidates any queued scroll retry before the handlers are detached.
        CancelScrollRestore();
        Tabs.TabClosing -= OnTabClosing;
        RemoveHandler(InputElement.PointerPressedEvent, OnInspectorPointerPressed);
        RemoveHandler(InputElement.PointerWheelChangedEvent, OnInspectorPointerWheel);
        Editor.TextArea.RemoveHandler(InputElement.KeyDownEvent, OnEditorKeyDown);
        Editor.TextArea.TextView.ScrollOffsetChanged -= OnNativeScrollChanged;
        Editor.TextArea.TextView.LineTransformers.Remove(_colorizer);
        _highlights.Dispose();
        Editor.ContextMenu = null;
        // Clearing the text drops the dump before the editor is detached from the view.
        Editor.Document.Text = string.Empty;
        _backgroundBinding.Dispose();
        _bytes = null;
        // Drops all subscribers so none are called or kept alive after disposal.
        CloseRequested = null;
        Content = null;
        Tab.Content = null;
        // Empties the tab control so the disposed tab is no longer shown.
        Tabs.Items.Clear();
    }
}
