/*
 * Builds the options area of the binary view and wires each control to the PagedBinaryFileVM
 * document: a find/replace flyout with bulk-search controls, insert mode, undo/redo, bytes per
 * line, byte fill, and toggles for columns, header and status bar. The column toggles share the
 * _showOffsets, _showHex and _showAscii fields, which are pushed to the pane and reapplied to
 * every realized page row. Bookmarks are a set of byte offsets, and toggling them redraws the
 * offset markers on visible rows. Document property changes drive RefreshBulkSearchPresentation,
 * which updates whichever bulk-search controls currently exist.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Services;
using PELRELOR.Common.IO;
using PELRELOR.ViewModel.DocumentViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using PELRELOR.Avalonia.Properties;
using System.Globalization;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl
{
    private void AddEditingOptions(StackPanel options, PagedBinaryFileVM document, BinaryDataPane pane)
    {
        var search = new StackPanel { Spacing = 6, MaxWidth = 420 };
        _searchText = new TextBox { Name = "BinarySearchText", PlaceholderText = Strings.Hex_SearchHexPlaceholder };
        _replaceText = new TextBox { Name = "BinaryReplaceText", PlaceholderText = Strings.Hex_ReplaceHexPlaceholder };
        _searchAscii = new CheckBox { Name = "BinarySearchAscii", Content = Strings.Hex_SearchAsAscii };
        search.Children.Add(_searchText);
        search.Children.Add(_replaceText);
        search.Children.Add(_searchAscii);

        var actions = new WrapPanel();

        // Each button awaits its action from an async click handler, so a search runs without
        // blocking the UI thread.
        void AddAction(string name, string text, Func<Task> action)
        {
            var button = new Button { Name = name, Content = text };
            button.Click += async (_, _) => await action();
            actions.Children.Add(button);
        }

        AddAction("BinaryFindNext", Strings.Hex_FindNext, () => FindAsync(false));
        AddAction("BinaryReplaceNext", Strings.Hex_ReplaceAndFindNext, () => FindAsync(true));
        // Stopping only signals the current cancellation source, if there is one, and returns a
        // completed task so it fits the Func<Task> that AddAction expects.
        AddAction("BinaryCancelSearch", Strings.Hex_StopSearch, () =>
        {
            _searchCancellation?.Cancel();
            return Task.CompletedTask;
        });
        search.Children.Add(actions);
        AddBulkSearchControls(search, actions, document);

        var viewport = new ScrollViewer
        {
            Content = search,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // The flyout width follows the view's width minus 40, clamped to 0–430: a 300-wide view
        // gives 260, a 600-wide view gives 430, and a 30-wide view gives 0.
        viewport.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width")
        {
            Source = this,
            Converter = new FuncValueConverter<double, double>(width => Math.Clamp(width - 40, 0, 430))
        });
        // The maximum height is the view height minus 40, never below 0, so a tall search panel
        // scrolls vertically instead of running past the view.
        viewport.Bind(Layoutable.MaxHeightProperty, new Binding("Bounds.Height")
        {
            Source = this,
            Converter = new FuncValueConverter<double, double>(height => Math.Max(0, height - 40))
        });

        _searchFlyout = new Flyout { Content = viewport };
        ConfigureSearchFlyout(_searchFlyout, viewport, _searchText, document);
        _searchButton = new Button
        {
            Name = "BinarySearchOptions",
            Content = Strings.Hex_FindReplaceButton,
            Flyout = _searchFlyout
        };
        options.Children.Add(_searchButton);

        var insert = new CheckBox { Name = "BinaryInsertMode", Content = Strings.Hex_InsertMode };
        _insertModeToggle = insert;
        // An unchecked or indeterminate box turns insert mode off, because only true counts as
        // checked.
        insert.IsCheckedChanged += (_, _) => document.InsertMode = insert.IsChecked == true;
        insert.IsEnabled = !document.IsReadOnly;
        options.Children.Add(insert);

        var undo = new Button
        {
            Name = "BinaryUndo",
            Content = string.Format(CultureInfo.CurrentCulture, Strings.Hex_MenuUndo, CommandKeys.Text(Key.Z, KeyModifiers.None))
        };
        undo.Click += (_, _) => document.Undo();
        // With no Source set, CanUndo is resolved against the button's inherited DataContext.
        undo.Bind(InputElement.IsEnabledProperty, new Binding("CanUndo"));

        var redo = new Button
        {
            Name = "BinaryRedo",
            Content = string.Format(CultureInfo.CurrentCulture, Strings.Hex_MenuRedo, CommandKeys.Text(CommandKeys.RedoGesture))
        };
        redo.Click += (_, _) => document.Redo();
        redo.Bind(InputElement.IsEnabledProperty, new Binding("CanRedo"));
        options.Children.Add(undo);
        options.Children.Add(redo);

        var lineSize = new ComboBox
        {
            Name = "BinaryBytesPerLine",
            ItemsSource = new[] { 8, 16, 32 },
            SelectedItem = document.BytesPerLine
        };
        // Only an int selection is applied, so a cleared selection leaves BytesPerLine unchanged.
        lineSize.SelectionChanged += (_, _) =>
        {
            if (lineSize.SelectedItem is int bytes)
                document.BytesPerLine = bytes;
        };
        options.Children.Add(new TextBlock { Text = Strings.Hex_BytesPerLine });
        options.Children.Add(lineSize);

        var fill = new TextBox
        {
            Name = "BinaryFillByte",
            Text = "00",
            MaxLength = 2,
            Width = 70,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var fillButton = new Button { Name = "BinaryFillRange", Content = Strings.Hex_FillSelection };
        fillButton.IsEnabled = !document.IsReadOnly;
        fillButton.Click += (_, _) =>
        {
            // The text is read as one hex byte: "FF" fills with 255, while empty or non-hex text
            // such as "G1" fails to parse and nothing is filled.
            if (byte.TryParse(fill.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                document.FillSelection(value);
        };
        var fillRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        fillRow.Children.Add(fill);
        fillRow.Children.Add(fillButton);
        options.Children.Add(fillRow);

        // The Column value chooses which flag a toggle drives: 0 is offsets, 1 is hex, and any
        // other value is ASCII.
        var columns = new (string Name, string Text, int Column)[]
        {
            ("BinaryShowHex", Strings.Hex_ShowHexColumn, 1),
            ("BinaryShowAscii", Strings.Hex_ShowAsciiColumn, 3),
            ("BinaryShowOffsets", Strings.Hex_ShowOffsets, 0)
        };
        foreach (var (name, text, column) in columns)
        {
            var toggle = new CheckBox
            {
                Name = name,
                Content = text,
                IsChecked = column == 0 ? _showOffsets : column == 1 ? _showHex : _showAscii
            };
            toggle.IsCheckedChanged += (_, _) =>
            {
                var visible = toggle.IsChecked == true;
                if (column == 0)
                    _showOffsets = visible;
                else if (column == 1)
                    _showHex = visible;
                else
                    _showAscii = visible;
                // The pane is always updated; realized rows are reworked only when the rows
                // control exists.
                pane.UpdateVisibility(_showOffsets, _showHex, _showAscii, _rowMetrics);
                if (_rows == null)
                    return;
                foreach (var row in _rows.GetVisualDescendants().OfType<Grid>().Where(grid => grid.Name == "BinaryPageRow"))
                    ApplyColumnVisibility(row);
            };
            options.Children.Add(toggle);
        }
        // Brings the pane in line with the current flags before any toggle is clicked.
        pane.UpdateVisibility(_showOffsets, _showHex, _showAscii, _rowMetrics);

        var sections = new (string Name, string Text, Control Target)[]
        {
            ("BinaryShowHeader", Strings.Hex_ShowColumnHeader, pane.Children[0]),
            ("BinaryShowFooter", Strings.Hex_ShowStatusBar, this)
        };
        foreach (var (name, text, target) in sections)
        {
            // Both sections start checked, so the code assumes the header and status bar are
            // visible at first.
            var toggle = new CheckBox { Name = name, Content = text, IsChecked = true };
            // The footer entry's target is this view and stands for the status bar, so only the
            // bar is hidden, never the view itself.
            toggle.IsCheckedChanged += (_, _) => (target == this ? _statusBar : target)?.IsVisible = toggle.IsChecked == true;
            options.Children.Add(toggle);
        }
    }

    /// <summary>
    /// Sets each child's visibility and each grid column's width from the three flags, and the
    /// 24-wide gap column appears only when hex and ASCII are both shown.
    /// </summary>
    private void ApplyColumnVisibility(Grid row)
    {
        // The hex width comes from the number of byte TextBlocks in this row, so a short final row
        // gets a narrower hex column. The optional fifth column pads it back to the full HexWidth.
        var hexWidth = _rowMetrics.HexWidthFor(((StackPanel)row.Children[1]).Children.OfType<TextBlock>().Count());
        row.Children[0].IsVisible = _showOffsets;
        row.Children[1].IsVisible = _showHex;
        row.Children[2].IsVisible = _showAscii;
        row.Children[3].IsVisible = _showHex && _showAscii;
        row.ColumnDefinitions[0].Width = new GridLength(_showOffsets ? _rowMetrics.OffsetWidth : 0);
        row.ColumnDefinitions[1].Width = new GridLength(_showHex ? hexWidth : 0);
        row.ColumnDefinitions[2].Width = new GridLength(_showHex && _showAscii ? 24 : 0);
        row.ColumnDefinitions[3].Width = new GridLength(_showAscii ? _rowMetrics.BytesPerLine * 10 : 0);
        if (row.ColumnDefinitions.Count > 4)
            row.ColumnDefinitions[4].Width = new GridLength(_showHex ? _rowMetrics.HexWidth - hexWidth : 0);
        // With all three columns shown, the row takes the full scroll extent width. Otherwise it
        // sums the visible parts: ASCII alone at 16 bytes per line gives 16 × 10 = 160.
        row.Width = _showOffsets && _showHex && _showAscii
            ? _rowMetrics.ScrollExtentWidth
            : (_showOffsets ? _rowMetrics.OffsetWidth : 0)
              + (_showHex ? _rowMetrics.HexWidth : 0)
              + (_showAscii ? _rowMetrics.BytesPerLine * 10 : 0)
              + (_showHex && _showAscii ? 24 : 0);
    }

    /// <summary>
    /// The tip is formatted again on each read, so it uses the current culture and key texts.
    /// </summary>
    private static string BookmarkTip => string.Format(
        CultureInfo.CurrentCulture,
        Strings.Hex_BookmarkTip,
        CommandKeys.KeyText(Key.F2, KeyModifiers.None),
        CommandKeys.KeyText(Key.F2, KeyModifiers.Shift),
        CommandKeys.Text(Key.B, KeyModifiers.None));

    /// <summary>
    /// Does nothing without a selected byte. If the offset is already in the set, Add fails and the
    /// offset is removed, so each call flips the bookmark.
    /// </summary>
    private void ToggleBookmark()
    {
        if (SelectedByteOffset is not long offset)
            return;
        if (!_bookmarks.Add(offset))
            _bookmarks.Remove(offset);
        RefreshBookmarks();
    }

    private void RefreshBookmarks()
    {
        if (_rows == null)
            return;
        foreach (var row in _rows.GetVisualDescendants().OfType<Grid>().Where(grid => grid.Name == "BinaryPageRow"))
        {
            if (row.DataContext is not BinaryPageRow source)
                continue;
            if (row.Children[0] is not TextBlock offsetText)
                continue;
            // A row is marked when a bookmark lies in its range from Offset up to Offset +
            // Ascii.Length. A row at 0x20 with 16 ASCII characters covers 0x20 to 0x2F.
            var marked = _bookmarks.Any(mark => mark >= source.Offset && mark - source.Offset < source.Ascii.Length);
            // The offset is printed with eight hex digits, such as 0x00000020, and a marked row
            // gets a diamond in front.
            offsetText.Text = (marked ? "◆ " : "") + $"0x{source.Offset:X8}";
            ToolTip.SetTip(offsetText, marked ? BookmarkTip : null);
        }
        _rows.InvalidateVisual();
    }

    private async Task MoveBookmarkAsync(bool previous)
    {
        var document = _document;
        if (document == null)
            return;
        // Bookmarks at or past the current length are dropped first, so navigation never targets
        // bytes that no longer exist.
        _bookmarks.RemoveWhere(offset => offset >= document.Length);
        if (_bookmarks.Count == 0)
            return;
        // With no selection the position is -1. Next then goes to the smallest bookmark, and
        // previous finds nothing below -1 and falls back to the largest.
        var current = SelectedByteOffset.GetValueOrDefault(-1L);
        // The search relies on the set enumerating in ascending order. When no bookmark lies
        // beyond the current one, next wraps to Min and previous wraps to Max.
        var target = previous
            ? _bookmarks.Reverse().FirstOrDefault(offset => offset < current, _bookmarks.Max)
            : _bookmarks.FirstOrDefault(offset => offset > current, _bookmarks.Min);
        await MoveToAsync(target, false);
    }

    /// <summary>
    /// These styled properties are public for binding, and only this view sets them.
    /// </summary>
    public IReadOnlyList<BinarySearchMatch> SearchHighlightMatches
    {
        get => GetValue(SearchHighlightMatchesProperty);
        private set => SetValue(SearchHighlightMatchesProperty, value);
    }

    public bool BulkSearchBusy
    {
        get => GetValue(BulkSearchBusyProperty);
        private set => SetValue(BulkSearchBusyProperty, value);
    }

    public long BulkSearchScopeLength
    {
        get => GetValue(BulkSearchScopeLengthProperty);
        private set => SetValue(BulkSearchScopeLengthProperty, value);
    }

    private void ConfigureSearchFlyout(Flyout flyout, Control viewport, TextBox input, PagedBinaryFileVM document)
    {
        // The closures share this flag, and it is set only on Escape, so closing the flyout any
        // other way does not move focus.
        var returnFocusOnClose = false;

        // Focusing is posted to the dispatcher so it runs after the flyout's content is shown,
        // then selects the old query for overtyping.
        flyout.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            input.Focus();
            input.SelectAll();
        });

        // Tunnel routing lets this handler see Escape and Enter before the text box handles them.
        viewport.AddHandler(InputElement.KeyDownEvent, (object? _, KeyEventArgs e) =>
        {
            if (e.Key == Key.Escape)
            {
                returnFocusOnClose = true;
                flyout.Hide();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && ReferenceEquals(e.Source, input))
            {
                e.Handled = true;
                // The search is started without awaiting, so the key handler returns at once.
                _ = FindAsync(false);
            }
        }, RoutingStrategies.Tunnel);

        flyout.Closed += (_, _) =>
        {
            if (!returnFocusOnClose)
                return;
            returnFocusOnClose = false;
            // Returns focus to the rows after an Escape close, and the flag is cleared first so a
            // later close does not repeat it.
            _rows?.Focus();
        };
    }

    /// <summary>
    /// Besides stopping highlights, this drops references to every bulk-search control and clears
    /// the selection-only and suppression state.
    /// </summary>
    private void ResetBulkSearchPresentation()
    {
        _bulkSearchGeneration++;
        _suppressSearchResults = false;
        _bulkApplyingReplacement = false;
        BulkSearchBusy = false;
        SearchHighlightMatches = Array.Empty<BinarySearchMatch>();
        _bulkSelectionOnly = null;
        _bulkStatus = _bulkPageSummary = null;
        _bulkResultPanel = null;
        _bulkPreviousPage = _bulkNextPage = null;
        _bulkOverview = null;
    }

    /// <summary>
    /// Unlike a reset, this cancels any running search but keeps the control references, the
    /// suppression flag and the selection-only state.
    /// </summary>
    private void SuspendBulkSearchPresentation()
    {
        _bulkSearchGeneration++;
        _searchCancellation?.Cancel();
        BulkSearchBusy = false;
        _bulkApplyingReplacement = false;
        SearchHighlightMatches = Array.Empty<BinarySearchMatch>();
    }

    private void HandleBulkSearchDocumentChanged(PropertyChangedEventArgs args)
    {
        // While a bulk replacement is being applied, each ReplacedMatchCount change updates the
        // status text with the running count.
        if (args.PropertyName == "ReplacedMatchCount" && BulkSearchBusy && _bulkApplyingReplacement)
        {
            var document = _document;
            if (document != null && _bulkStatus != null)
                _bulkStatus.Text = string.Format(CultureInfo.CurrentCulture, Strings.Hex_BulkReplacing, document.ReplacedMatchCount);
        }

        // Only these property names trigger a full refresh; any other change is ignored here.
        switch (args.PropertyName)
        {
            case "PageSearchMatches":
            case "SearchMatches":
            case "HasSearchResults":
            case "SearchMatchCount":
            case "SearchResultPageOffset":
            case "CanNavigate":
            case "SearchMarkerBuckets":
            case "IsBusy":
            case "Rows":
                RefreshBulkSearchPresentation();
                break;
        }
    }

    private void RefreshBulkSearchPresentation()
    {
        var document = _document;
        // Nothing is updated while the document is missing or the view is detached from the visual
        // tree.
        if (document == null || !this.IsAttachedToVisualTree())
            return;

        // Suppression hides highlights and panels while the document still holds its results.
        SearchHighlightMatches = _suppressSearchResults
            ? Array.Empty<BinarySearchMatch>()
            : document.PageSearchMatches;
        var hasResults = document.HasSearchResults && !_suppressSearchResults;

        if (_bulkOverview != null)
        {
            _bulkOverview.Buckets = document.SearchMarkerBuckets;
            _bulkOverview.SourceLength = document.Length;
            _bulkOverview.IsVisible = hasResults && document.SearchMatchCount > 0;
            _bulkOverview.IsEnabled = document.CanNavigate;
        }
        if (_bulkResultPanel != null)
            _bulkResultPanel.IsVisible = hasResults;
        if (_bulkPageSummary != null)
        {
            // The summary shows a one-based range: a page offset of 100 with 50 matches on the
            // page and 230 in total reads 101, 150 and 230.
            _bulkPageSummary.Text = document.SearchMatchCount == 0
                ? Strings.Hex_NoMatchLocations
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Hex_ResultPageSummary,
                    document.SearchResultPageOffset + 1,
                    document.SearchResultPageOffset + document.SearchMatches.Count,
                    document.SearchMatchCount);
        }
        // Previous is enabled only when the page offset is past the first result page.
        if (_bulkPreviousPage != null)
            _bulkPreviousPage.IsEnabled = hasResults && document.CanNavigate && document.SearchResultPageOffset > 0;
        // Next is enabled while matches remain beyond this page. At offset 100 with 50 shown and
        // 230 in total, 50 < 130 is true; at offset 200 with 30 shown, 30 < 30 is false.
        if (_bulkNextPage != null)
            _bulkNextPage.IsEnabled = hasResults && document.CanNavigate
                && document.SearchMatches.Count < document.SearchMatchCount - document.SearchResultPageOffset;
    }
}
