/*
 * Builds each hex-editor row: one text cell per byte in the hex and ASCII columns, each tagged
 * with its file offset, coloured by offset parity and edit state, and wired to pointer handlers
 * that drive selection. Selection lives in SelectionStart, SelectionEnd and the anchor field.
 * SelectEditorByte and SetRange write them and refresh the status bar, and rows show them through
 * bindings to the ancestor view. RebuildForLineSize saves editing and search state around Rebuild
 * and restores it. ResetEditingState clears that state and bumps a generation counter, which
 * MoveToAsync checks after its page read.
 */
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Infrastructure;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl {
    private Control BuildRow(BinaryPageRow row) {
        // A null row still yields a control, an empty TextBlock, so the caller always has
        // something to place.
        if (row is null) return new TextBlock();
        // Assumes the row metrics were created before any row is built.
        BinaryRowMetrics c = _rowMetrics!;
        // The cell count comes from the space-separated hex tokens, so a short final row gets
        // fewer cells; empty entries are dropped so repeated spaces add no blank cells.
        string[] bytes = row.Hex.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        StackPanel hexPanel = new() { Name = "BinaryByteCells", Orientation = Orientation.Horizontal, Width = c.HexWidthFor(bytes.Length) };
        for (int byteIndex = 0; byteIndex < bytes.Length; byteIndex++) {
            BinaryRowMetrics.AddGroupSpacer(hexPanel, byteIndex, true);
            TextBlock byteText = new() { Name = "BinaryByteText", Text = bytes[byteIndex], Width = c.CellWidth, TextAlignment = TextAlignment.Center, FontFamily = EditorFontFamily, FontSize = EditorFontSize, FontWeight = FontWeight.Medium, ClipToBounds = false };
            // Parity uses the absolute offset, not the index in the row: in a row starting at
            // offset 17, byte index 0 is odd and gets the alternate brush.
            WorkspaceDesign.UseResource(byteText, TextBlock.ForegroundProperty, (row.Offset + byteIndex) % 2 == 0 ? "PelrelorHexByteBrush" : "PelrelorHexAlternateByteBrush");
            hexPanel.Children.Add(byteText);
        }
        // The code below relies on this grid layout: child 0 is the offset TextBlock and child 2
        // is the ASCII StackPanel.
        Grid rowPanel = c.Row(row.Offset, hexPanel, row.Ascii, EditorFontFamily, null, bytes.Length);
        // ASCII cells are indexed in parallel with the hex cells, so the ASCII panel must hold at
        // least one TextBlock per byte for asciiCells[byteIndex] to exist.
        TextBlock[] asciiCells = [.. ((StackPanel)rowPanel.Children[2]).Children.OfType<TextBlock>()];
        TextBlock[] cells = [.. hexPanel.Children.OfType<TextBlock>()];
        for (int byteIndex = 0; byteIndex < bytes.Length; byteIndex++) {
            long offset = row.Offset + byteIndex;
            // Converts the file offset to an index into the loaded page: with PageOffset 4096,
            // offset 4100 maps to flag 4.
            long pageIndex = offset - (_document?.PageOffset ?? 0);
            PagedBinaryFileVM? document = _document;
            // Bounds-checks the index against the flag list before the int cast, so bytes outside
            // the loaded page are never marked as edited.
            if (document is not null && pageIndex is >= 0 and < int.MaxValue && pageIndex < document.PageEditedFlags.Count && document.PageEditedFlags[(int)pageIndex]) {
                foreach (TextBlock modifiedCell in new[] { cells[byteIndex], asciiCells[byteIndex] }) {
                    WorkspaceDesign.UseResource(modifiedCell, TextBlock.ForegroundProperty, "PelrelorHexEditedByteBrush");
                    ToolTip.SetTip(modifiedCell, Strings.Shell_BinaryEditedByteTip);
                }
            }
            foreach (TextBlock cell in new[] { cells[byteIndex], asciiCells[byteIndex] }) {
                // Identified by reference so the shared handler code knows which column was
                // clicked.
                bool asciiCell = ReferenceEquals(cell, asciiCells[byteIndex]);
                // The tag lets HandleSelectionDrag map a hit-tested TextBlock back to its offset
                // and column.
                cell.Tag = new BinaryCellAddress(offset, asciiCell);
                // A non-null background makes the whole cell area hit-testable rather than only
                // its glyphs.
                cell.Background = Brushes.Transparent;
                cell.AddHandler(InputElement.PointerPressedEvent, (_, args) => {
                    PagedBinaryFileVM? document = _document;
                    if (document is null || document.IsBusy) return;
                    // A right click inside the current range keeps that range, so a context action
                    // can apply to it; a click outside selects just this byte. The event is left
                    // unhandled.
                    if (args.GetCurrentPoint(cell).Properties.IsRightButtonPressed) {
                        if (SelectionStart is not { } contextStart || SelectionEnd is not { } contextEnd || offset < contextStart || offset > contextEnd) {
                            SelectEditorByte(offset, asciiCell, false);
                        }
                        return;
                    }
                    // _document is read again, and the left-button check follows, before the press
                    // starts a selection.
                    document = _document;
                    if (document is null || document.IsBusy || !args.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
                    SelectEditorByte(offset, asciiCell, args.KeyModifiers.HasFlag(KeyModifiers.Shift));
                    // Focuses the row list for keyboard input, then marks a drag and captures the
                    // pointer there, so moves outside this cell still reach HandleSelectionDrag.
                    _rows?.Focus();
                    _dragSelecting = true;
                    args.Pointer.Capture(_rows);
                    args.Handled = true;
                }, RoutingStrategies.Bubble);
                cell.AddHandler(InputElement.PointerMovedEvent, (_, args) => {
                    // Extends from the existing anchor only while the left button is held; with no
                    // anchor there is nothing to extend.
                    if (!args.GetCurrentPoint(cell).Properties.IsLeftButtonPressed || _selectionAnchor is null) return;
                    SelectEditorByte(offset, asciiCell, true);
                }, RoutingStrategies.Bubble);
            }
        }
        TextBlock offsetText = (TextBlock)rowPanel.Children[0];
        // The offset label turns bold when the caret is in this row: for a row at 32 with 16
        // bytes, caret 40 gives 8 < 16 (bold), while caret 48 gives 16 (medium).
        offsetText.Bind(TextBlock.FontWeightProperty, new Binding(nameof(ByteSelectionOffset)) {
            RelativeSource = SelectionSource(),
            Converter = new FuncValueConverter<long?, FontWeight>(position => position is { } value && value >= row.Offset && value - row.Offset < bytes.Length ? FontWeight.Bold : FontWeight.Medium)
        });
        // The layer draws behind the cells (ZIndex -1) and is not hit-testable, so clicks pass
        // through to the cells; the negative margin extends it 2 px above and below.
        BinaryByteSelectionLayer selection = new(row.Offset, cells, asciiCells) { Name = "BinaryByteSelectionLayer", ZIndex = -1, IsHitTestVisible = false, UseLayoutRounding = false, Margin = new Thickness(0, -2, 0, -2) };
        selection.Bind(BinaryByteSelectionLayer.SelectedByteOffsetProperty, new Binding(nameof(SelectedByteOffset)) {
            RelativeSource = SelectionSource()
        });
        selection.Bind(BinaryByteSelectionLayer.HasSelectionProperty, new Binding(nameof(ByteSelectionOffset)) {
            RelativeSource = SelectionSource(),
            Converter = new FuncValueConverter<long?, bool>(offset => offset is not null)
        });
        WorkspaceDesign.UseResource(selection, BinaryByteSelectionLayer.SelectionBrushProperty, "PelrelorHexSelectionBrush");
        // Spans every column so one layer can paint under both the hex and the ASCII cells.
        Grid.SetColumnSpan(selection, rowPanel.ColumnDefinitions.Count);
        rowPanel.Children.Add(selection);
        // AddRangeLayer looks up this layer with Single, so it must run after the layer is added
        // and only once per row.
        AddRangeLayer(rowPanel, row.Offset, cells, asciiCells);
        UpdateRowFont(rowPanel);
        return rowPanel;
    }

    /// <summary>
    /// Bindings resolve against the nearest BinaryFileView ancestor, so they take effect once the
    /// row is attached inside the view.
    /// </summary>
    private static RelativeSource SelectionSource() => new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(BinaryFileView) };
    /// <summary>
    /// The tooltip mirrors the text, but the two path properties show it without the format string.
    /// </summary>
    private static TextBlock BoundText(string path, double size, string? format = null) => new() { [!ToolTip.TipProperty] = new Binding(path) { StringFormat = path is "SourcePath" or "LastSavedPath" ? null : format }, [!TextBlock.TextProperty] = new Binding(path) { StringFormat = format }, FontSize = size, VerticalAlignment = VerticalAlignment.Center, LineHeight = 16, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { size <= 11 ? "muted" : "body" } };
    private static TextBox BoundInput(string path, string placeholder) => new() { PlaceholderText = placeholder, Height = 26, MinHeight = 26, Padding = new Thickness(5, 2), FontSize = 12, Classes = { "code-editor" }, [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay } };
    private static Button CommandButton(string title, string path) => new() { Content = title, MinHeight = 26, Padding = new Thickness(7, 2), FontSize = 12, Classes = { "secondary", "compact" }, [!Button.CommandProperty] = new Binding(path) };
    private static Border Toolbar(Control content) { Border border = new() { Child = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }, Padding = new Thickness(3, 1), BorderThickness = new Thickness(0, 0, 0, 1) }; WorkspaceDesign.UseResource(border, Border.BorderBrushProperty, "PelrelorBorderBrush"); return border; }
    /// <summary>
    /// Set only inside the view, through SelectEditorByte, SetRange and the reset or rebuild paths;
    /// rows bind to it.
    /// </summary>
    public long? SelectionStart { get => GetValue(SelectionStartProperty); private set => SetValue(SelectionStartProperty, value); }
    public long? SelectionEnd { get => GetValue(SelectionEndProperty); private set => SetValue(SelectionEndProperty, value); }

    private void ResetEditingState() {
        ResetBulkSearchPresentation();
        // Incrementing the generation makes any pending MoveToAsync continuation return without
        // selecting or focusing.
        _editingGeneration++;
        _searchFlyout?.Hide();
        _dragSelecting = false;
        _searchCancellation?.Cancel();
        SelectionEnd = SelectionStart = _selectionAnchor = null;
        _highNibble = null;
        _nibbleOffset = null;
        _insertionOffset = null;
        _asciiEditing = _insertMode = false;
        _bookmarks.Clear();
    }

    /// <summary>
    /// Captures selection, bookmarks, edit modes and search inputs before Rebuild, then writes them
    /// back once the new controls exist.
    /// </summary>
    private void RebuildForLineSize() {
        long? selectedOffset = SelectedByteOffset;
        long? selectionAnchor = _selectionAnchor, selectionStart = SelectionStart, selectionEnd = SelectionEnd;
        long[] bookmarks = [.. _bookmarks];
        bool asciiEditing = _asciiEditing, insertMode = _insertMode;
        long? insertionOffset = _insertionOffset;
        string? searchText = _searchText?.Text, replaceText = _replaceText?.Text;
        bool? searchAscii = _searchAscii?.IsChecked;
        bool? bulkSelectionOnly = _bulkSelectionOnly?.IsChecked;
        bool suppressSearchResults = _suppressSearchResults;
        Rebuild();
        foreach (long bookmark in bookmarks) _bookmarks.Add(bookmark);
        _asciiEditing = asciiEditing;
        _insertMode = insertMode;
        _insertionOffset = insertionOffset;
        if (_searchText is not null) _searchText.Text = searchText;
        if (_replaceText is not null) _replaceText.Text = replaceText;
        if (_searchAscii is not null) _searchAscii.IsChecked = searchAscii;
        if (_bulkSelectionOnly is not null) _bulkSelectionOnly.IsChecked = bulkSelectionOnly;
        _suppressSearchResults = suppressSearchResults;
        RefreshBulkSearchPresentation();
        if (_insertModeToggle is not null) _insertModeToggle.IsChecked = insertMode;
        // The caret is positioned first; the saved anchor and range are restored afterwards, so
        // they override whatever positioning leaves behind.
        if (selectedOffset is { } position) PositionByte(position, hexNibble: true);
        _selectionAnchor = selectionAnchor;
        SelectionStart = selectionStart;
        SelectionEnd = selectionEnd;
        if (_statusBar is not null && _document is not null) _statusBar.BytesPerLineText.Text = string.Format(CultureInfo.CurrentCulture, Strings.Hex_StatusBytesPerLine, _document.BytesPerLine);
        RefreshBookmarks();
        RefreshEditingStatus();
    }

    /// <summary>
    /// Clears the insertion point and any half-typed nibble. The anchor moves to the byte unless
    /// extending with an existing anchor: anchor 10, then a shift-click on 4, gives range 4..10.
    /// </summary>
    private void SelectEditorByte(long offset, bool ascii, bool extend) {
        _insertionOffset = null;
        _highNibble = null;
        _nibbleOffset = null;
        _asciiEditing = ascii;
        if (!extend || _selectionAnchor is null) _selectionAnchor = offset;
        PositionByte(offset, hexNibble: true);
        SetRange(_selectionAnchor.Value, offset);
    }

    private void HandleSelectionDrag(object? sender, PointerEventArgs args) {
        // `IsBusy != false` also stops the handler when no document is open.
        if (!_dragSelecting || _rows is null || _document?.IsBusy != false || !args.GetCurrentPoint(_rows).Properties.IsLeftButtonPressed) return;
        // Walks up from the hit-tested visual so a hit on a child visual of a cell still finds the
        // tagged TextBlock.
        for (Visual? source = _rows.InputHitTest(args.GetPosition(_rows)) as Visual; source is not null; source = source.GetVisualParent()) {
            if (source is not TextBlock text || text.Tag is not BinaryCellAddress address) continue;
            SelectEditorByte(address.Offset, address.Ascii, true);
            args.Handled = true;
            break;
        }
    }

    private void SetRange(long anchor, long active) {
        _insertionOffset = null;
        // Normalises direction: anchor 20 with active byte 12 stores start 12 and end 20.
        SelectionStart = Math.Min(anchor, active);
        SelectionEnd = Math.Max(anchor, active);
        RefreshEditingStatus();
    }

    private void RefreshEditingStatus() {
        if (_document is not { } document || _statusBar is not { } statusBar) return;
        // With no range, both ends fall back to the caret offset.
        statusBar.UpdateEditor(document.Length, document.IsReadOnly, _insertMode, SelectionStart ?? ByteSelectionOffset, SelectionEnd ?? ByteSelectionOffset);
    }

    private void AddRangeLayer(Grid row, long offset, TextBlock[] hex, TextBlock[] ascii) {
        BinaryByteSelectionLayer range = row.Children.OfType<BinaryByteSelectionLayer>().Single();
        range.Bind(BinaryByteSelectionLayer.RangeStartProperty, new Binding(nameof(SelectionStart)) { RelativeSource = SelectionSource() });
        range.Bind(BinaryByteSelectionLayer.RangeEndProperty, new Binding(nameof(SelectionEnd)) { RelativeSource = SelectionSource() });
        // Marks the row if any bookmark lies in [offset, offset + byte count).
        if (_bookmarks.Any(bookmark => bookmark >= offset && bookmark - offset < hex.Length)) {
            TextBlock offsetText = (TextBlock)row.Children[0];
            offsetText.Text = "◆ " + offsetText.Text;
            ToolTip.SetTip(offsetText, BookmarkTip);
        }
        AddSearchHighlightLayer(row, offset, hex, ascii);
    }

    private (long Start, int Length) GetRange() {
        if (_document is not { } document) throw new InvalidOperationException(Strings.Hex_OpenFileFirst);
        // Falls back to the caret, then to the page start; a missing end means a one-byte range.
        long start = SelectionStart ?? SelectedByteOffset ?? document.PageOffset, end = SelectionEnd ?? start;
        if (start < 0 || start >= document.Length || end < start || end >= document.Length) throw new InvalidOperationException(Strings.Hex_SelectByteRange);
        long count = unchecked(end - start + 1);
        // Caps range edits at 16,777,216 bytes (16 MiB), so the checked cast to int below cannot
        // overflow.
        if (count > 16_777_216) throw new InvalidOperationException(Strings.Hex_RangeEditLimit);
        return (start, checked((int)count));
    }

    /// <summary>Maps Cmd+arrow on macOS to the matching Home/End navigation stroke.</summary>
    internal static (Key Key, KeyModifiers Modifiers)? MacNavigationKey(KeyEventArgs args) {
        if (!DesktopPlatform.IsMacOS) return null;
        KeyModifiers command = CommandKeys.Command, supported = args.KeyModifiers & KeyModifiers.Shift;
        // Needs exact equality: Command alone or Command+Shift; any other modifier leaves the key
        // unmapped. For example, Cmd+Shift+Up becomes Ctrl+Shift+Home.
        if (args.KeyModifiers != (command | supported)) return null;
        return args.Key switch {
            Key.Left => (Key.Home, supported),
            Key.Right => (Key.End, supported),
            Key.Up => (Key.Home, KeyModifiers.Control | supported),
            Key.Down => (Key.End, KeyModifiers.Control | supported),
            _ => null
        };
    }

    private async Task MoveToAsync(long offset, bool extend) {
        if (_document is not { } document || document.Length == 0) return;
        // Clamps into the file, so out-of-range targets land on the first or last byte.
        offset = Math.Clamp(offset, 0, document.Length - 1);
        long generation = _editingGeneration;
        // When extending, the anchor falls back from the stored anchor to the caret, then to the
        // target itself.
        long anchor = extend ? _selectionAnchor ?? SelectedByteOffset ?? offset : offset;
        if (offset < document.PageOffset || offset - document.PageOffset >= document.PageBytes.Length) {
            // Loads the page-aligned block containing the target: with PageSize 4096, offset 10000
            // reads from 8192.
            await document.ReadPageAsync(offset / document.PageSize * document.PageSize);
        }
        // Navigation can outlive its page transition; never focus or select a stale tab.
        if (!ReferenceEquals(_document, document) || generation != _editingGeneration || !this.IsAttachedToVisualTree()) return;
        // SelectEditorByte resets the anchor to the target, so the saved anchor is reapplied and
        // the range is set again.
        SelectEditorByte(offset, _asciiEditing, false);
        _selectionAnchor = anchor;
        SetRange(anchor, offset);
        if (document.SelectedRow is { } row) _rows?.ScrollIntoView(row);
        _rows?.Focus();
    }
}
