/*
 * Builds the bulk find and replace part of a hex editor's search panel in code, and runs find-all
 * and replace-all against a paged document view model. AddBulkSearchControls creates the buttons,
 * status text, progress bar, paged result list and an optional overview strip beside the data
 * pane, and binds most of them to the document's search properties. Bulk actions launched from the
 * editor go through RunBulkSearchActionAsync, which cancels the previous run and checks a
 * generation counter so a stale run cannot touch the status. The shared _suppressSearchResults
 * flag lets code swallow the next result-list selection change instead of jumping to a match.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Common.IO;
using PELRELOR.ViewModel.DocumentViewModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UI = PELRELOR.Avalonia.Properties.Strings;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView
{
    /// <summary>
    /// Adds controls in a fixed order to the search panel and the action bar, and keeps several in
    /// fields so later refreshes and clears can reach them. It ends with
    /// RefreshBulkSearchPresentation so the first display matches the current search state.
    /// </summary>
    private void AddBulkSearchControls(
        StackPanel search,
        WrapPanel actions,
        PagedBinaryFileVM document)
    {
        // Each button gets a delegate that takes the run's cancellation token. The lambda captures
        // this document, so a later document switch is caught by the reference checks in
        // RunBulkSearchActionAsync.
        CreateBulkButton(actions, "BinaryFindAll", UI.Hex_FindAll,
            token => FindAllFromEditorAsync(document, token),
            false);
        CreateBulkButton(actions, "BinaryReplaceAll", UI.Hex_ReplaceAll,
            token => ReplaceAllAsync(document, token),
            true);
        _bulkSelectionOnly = new CheckBox
        {
            Name = "BinarySearchSelectionOnly",
            Content = UI.Hex_SelectionOnly
        };
        search.Children.Add(_bulkSelectionOnly);
        _bulkStatus = new TextBlock
        {
            Name = "BinaryBulkSearchStatus",
            FontSize = 12,
            Text = UI.Hex_BulkSearchIntro,
            TextWrapping = TextWrapping.Wrap
        };
        search.Children.Add(_bulkStatus);
        var progress = new ProgressBar
        {
            Name = "BinaryBulkSearchProgress",
            Minimum = 0,
            Maximum = 100,
            Height = 4,
            MinHeight = 4
        };
        // The bar shows only while the view reports a bulk run in progress.
        progress.Bind(
            Visual.IsVisibleProperty,
            new Binding(
                nameof(BinaryFileView.BulkSearchBusy))
            { Source = this });
        // Percent scanned is SearchScannedBytes over the view's scope length. For example, 512 of
        // 2048 bytes gives 25.
        progress.Bind(
            RangeBase.ValueProperty,
            new MultiBinding
            {
                Bindings =
                {
                    new Binding(
                        nameof(PagedBinaryFileVM.
                            SearchScannedBytes)),
                    new Binding(nameof(
                        BinaryFileView.
                            BulkSearchScopeLength))
                    { Source = this }
                },
                Converter = new FuncMultiValueConverter<object, double>(
                    values =>
                    {
                        var items = values.ToArray();
                        // The pattern needs exactly two boxed longs. A missing or differently
                        // typed value yields 0. A zero scope reads as 100, which also avoids
                        // dividing by zero.
                        return items is
                            [
                                long scanned,
                                long scope
                            ]
                            ? scope == 0
                                ? 100d
                                : Math.Clamp(
                                    scanned / (double)scope * 100,
                                    0, 100)
                            : 0d;
                    })
            });
        search.Children.Add(progress);
        var scanned = new TextBlock
        {
            Name = "BinaryBulkScannedBytes",
            FontSize = 11
        };
        scanned.Bind(
            TextBlock.TextProperty,
            new Binding(
                nameof(PagedBinaryFileVM.SearchScannedBytes))
            {
                StringFormat = UI.Hex_ScannedBytes
            });
        search.Children.Add(scanned);
        var error = new TextBlock
        {
            Name = "BinaryBulkSearchError",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        error.Classes.Add("error");
        error.Bind(TextBlock.TextProperty, new Binding(
            nameof(PagedBinaryFileVM.ErrorText)));
        // The error line is hidden whenever ErrorText is null or empty.
        error.Bind(
            Visual.IsVisibleProperty,
            new Binding(nameof(PagedBinaryFileVM.ErrorText))
            {
                Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty
            });
        search.Children.Add(error);

        // Starts hidden. ClearBulkSearchHighlights hides it again.
        var resultPanel = new StackPanel
        {
            Name = "BinarySearchResultsPanel",
            Spacing = 4,
            IsVisible = false
        };
        _bulkResultPanel = resultPanel;
        var matchCount = new TextBlock
        {
            Name = "BinarySearchMatchCount",
            FontSize = 12
        };
        matchCount.Bind(
            TextBlock.TextProperty,
            new Binding(
                nameof(PagedBinaryFileVM.SearchMatchCount))
            {
                StringFormat = UI.Hex_MatchesFound
            });
        resultPanel.Children.Add(matchCount);
        // Each match shows its offset and length through a localized format in the current
        // culture. A null item renders as empty text.
        var results = new ListBox
        {
            Name = "BinarySearchResults",
            Height = 140,
            MinHeight = 60,
            ItemTemplate = new FuncDataTemplate<BinarySearchMatch>(
                (match, _) => new TextBlock
            {
                Text = match is null
                    ? string.Empty
                    : string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        UI.Hex_MatchListItem,
                        match.Offset,
                        match.Length),
                FontSize = 12
            })
        };
        results.Bind(ItemsControl.ItemsSourceProperty,
            new Binding(nameof(PagedBinaryFileVM.SearchMatches)));
        results.Bind(InputElement.IsEnabledProperty,
            new Binding(nameof(PagedBinaryFileVM.CanNavigate)));
        results.SelectionChanged += (_, _) =>
        {
            // A set flag consumes exactly one selection change and resets itself, so a
            // programmatic change does not navigate to a match.
            if (_suppressSearchResults)
            {
                _suppressSearchResults = false;
                return;
            }
            OpenSelectedSearchMatch();
        };
        resultPanel.Children.Add(results);
        _bulkPageSummary = new TextBlock
        {
            Name = "BinarySearchResultPageSummary",
            FontSize = 11
        };
        resultPanel.Children.Add(_bulkPageSummary);
        var resultNavigation = new WrapPanel();
        var previousPage = new Button
        {
            Name = "BinaryPreviousSearchResults",
            Content = UI.Hex_PreviousResults,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // Result pages move by one step back or forward.
        previousPage.Click += (_, _) => NavigateSearchPage(-1);
        var nextPage = new Button
        {
            Name = "BinaryNextSearchResults",
            Content = UI.Hex_NextResults,
            Margin = new Thickness(0, 0, 6, 0)
        };
        nextPage.Click += (_, _) => NavigateSearchPage(1);
        var clearHighlights = new Button
        {
            Name = "BinaryClearSearchHighlights",
            Content = UI.Hex_ClearHighlights,
        };
        clearHighlights.Bind(InputElement.IsEnabledProperty,
            new Binding(nameof(PagedBinaryFileVM.CanNavigate)));
        clearHighlights.Click += (_, _) =>
            ClearBulkSearchHighlights();
        // Kept in fields so the presentation refresh can reach the paging buttons.
        _bulkPreviousPage = previousPage;
        _bulkNextPage = nextPage;
        resultNavigation.Children.Add(previousPage);
        resultNavigation.Children.Add(nextPage);
        resultNavigation.Children.Add(clearHighlights);
        resultPanel.Children.Add(resultNavigation);
        search.Children.Add(resultPanel);

        // The overview strip is added only if the data pane grid already exists, so it depends on
        // that grid being built first.
        if (_dataPane is not null)
        {
            _bulkOverview = new BinarySearchOverview
            {
                Name = "BinarySearchOverview",
                Width = 14,
                MinWidth = 14,
                Margin = new Thickness(2, 0),
                IsVisible = false,
                Focusable = true
            };
            // The track colour comes from per-theme dictionaries. UseResource then resolves it by
            // key, so it follows theme switches.
            _bulkOverview.Resources
                .ThemeDictionaries[global::Avalonia.Styling.ThemeVariant.Dark] =
                new ResourceDictionary
                {
                    ["BinarySearchOverviewTrack"] =
                        new SolidColorBrush(
                            global::Avalonia.Media.Color.Parse("#303038"))
                };
            _bulkOverview.Resources
                .ThemeDictionaries[global::Avalonia.Styling.ThemeVariant.Light] =
                new ResourceDictionary
                {
                    ["BinarySearchOverviewTrack"] =
                        new SolidColorBrush(
                            global::Avalonia.Media.Color.Parse("#F0F0F0"))
                };
            _bulkOverview.UseResource(
                BinarySearchOverview.TrackBrushProperty,
                "BinarySearchOverviewTrack");
            // The strip marks the view's currently selected byte offset.
            _bulkOverview.Bind(
                BinarySearchOverview.ActiveOffsetProperty,
                new Binding(nameof(SelectedByteOffset))
                { Source = this });
            // A click on the strip asks the view to navigate to the matching offset.
            _bulkOverview.OffsetRequested += NavigateTo;
            // This replaces the pane's column layout so the strip sits in an auto-sized second
            // column, row 1, beside the data.
            _dataPane.ColumnDefinitions =
                ColumnDefinitions.Parse("*,Auto");
            Grid.SetColumn(_bulkOverview, 1);
            Grid.SetRow(_bulkOverview, 1);
            _dataPane.Children.Add(_bulkOverview);
        }

        RefreshBulkSearchPresentation();
    }

    /// <summary>
    /// Wraps a bulk action with guards, cancellation, busy state and status text. It returns at
    /// once if the document is no longer the view's current one, the view is detached, or the
    /// document cannot navigate.
    /// </summary>
    private async Task RunBulkSearchActionAsync(
        PagedBinaryFileVM document,
        Func<CancellationToken, Task> action)
    {
        if (!ReferenceEquals(_document, document)
            || !this.IsAttachedToVisualTree()
            || !document.CanNavigate)
        {
            return;
        }
        // Captured so that, after awaits, the code can tell whether the generation field has moved
        // on and skip updating the UI.
        var generation = _bulkSearchGeneration;
        // Any earlier run is cancelled first. The new source belongs to this call and is disposed
        // when it ends.
        _searchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        try
        {
            BulkSearchBusy = true;
            _bulkApplyingReplacement = false;
            // The whole document is the default scope. FindAllFromEditorAsync narrows it for
            // selection-only searches.
            BulkSearchScopeLength = document.Length;
            document.ErrorText = string.Empty;
            // Remembered so the generic result text is written only if the action did not set its
            // own status.
            var runningStatus = UI.Hex_BulkRunning;
            if (_bulkStatus is not null)
            {
                _bulkStatus.Text = runningStatus;
            }
            await action(cancellation.Token);
            // FindAllFromEditorAsync writes a completion message, so after a find this condition
            // fails and that message stays.
            if (ReferenceEquals(_document, document)
                && generation == _bulkSearchGeneration
                && _bulkStatus?.Text == runningStatus)
            {
                _bulkStatus.Text = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    UI.Hex_BulkSearchResult,
                    document.SearchMatchCount);
            }
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_document, document)
                && generation == _bulkSearchGeneration
                && _bulkStatus is not null)
            {
                _bulkStatus.Text = UI.Hex_BulkCanceled;
            }
        }
        catch (Exception error)
        {
            if (ReferenceEquals(_document, document)
                && generation == _bulkSearchGeneration)
            {
                // Errors, including the invalid-selection exception from BulkSearchScope, are
                // shown through the document's ErrorText.
                document.ErrorText = error.Message;
                if (_bulkStatus is not null)
                {
                    _bulkStatus.Text = UI.Hex_BulkFailed;
                }
            }
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, because a newer run
            // may already have replaced it.
            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
            }
            // A stale run leaves busy state and presentation alone.
            if (ReferenceEquals(_document, document)
                && generation == _bulkSearchGeneration)
            {
                BulkSearchBusy = false;
                RefreshBulkSearchPresentation();
            }
        }
    }

    /// <summary>
    /// The ASCII checkbox picks ASCII parsing, otherwise hex. A missing text box counts as an empty
    /// string.
    /// </summary>
    private byte[] ReadBulkSearchPattern() =>
        _searchAscii?.IsChecked == true
            ? BinaryClipboard.ParseAscii(
                _searchText?.Text ?? string.Empty)
            : BinaryClipboard.ParseHex(
                _searchText?.Text ?? string.Empty);

    /// <summary>
    /// Returns the whole document unless selection-only is checked. Then it uses the inclusive
    /// selection: start 16 and end 31 give (16, 16). It throws if there is no selection, if the
    /// start is negative, if the end is before the start, or if the end is at or past the document
    /// length.
    /// </summary>
    private (long Offset, long Length) BulkSearchScope(
        PagedBinaryFileVM document)
    {
        if (_bulkSelectionOnly?.IsChecked != true)
        {
            return (0, document.Length);
        }
        if (!SelectionStart.HasValue
            || !SelectionEnd.HasValue
            || SelectionStart.Value is < 0
            || SelectionEnd.Value < SelectionStart.Value
            || SelectionEnd.Value >= document.Length)
        {
            throw new InvalidOperationException(
                UI.Hex_SelectSearchRangeFirst);
        }
        var start = SelectionStart.Value;
        return (start, SelectionEnd.Value - start + 1);
    }

    private async Task FindAllFromEditorAsync(
        PagedBinaryFileVM document,
        CancellationToken token)
    {
        // Pattern and scope are read before the await, so edits made during the scan do not affect
        // this run. The scope length drives the progress bar.
        var pattern = ReadBulkSearchPattern();
        var scope = BulkSearchScope(document);
        BulkSearchScopeLength = scope.Length;
        await document.FindAllAsync(
            pattern, scope.Offset, scope.Length, token);
        // After the scan it does nothing more if the document changed or the run was cancelled.
        // Cancellation status is left to the wrapper.
        if (!ReferenceEquals(_document, document) || token.IsCancellationRequested)
        {
            return;
        }
        // Re-arms the result list so the user's next selection opens a match.
        _suppressSearchResults = false;
        RefreshBulkSearchPresentation();
        if (_bulkStatus is not null)
        {
            _bulkStatus.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                UI.Hex_FindAllCompleted,
                document.SearchMatchCount);
        }
    }

    /// <summary>
    /// Searches for every occurrence of the currently selected bytes. The editor is switched to hex
    /// mode and filled with those bytes as hex text, and selection-only is turned off so the scan
    /// covers the whole document. The flyout opens before the run so progress is visible, and the
    /// wrapper applies the same guards and cancellation as the buttons.
    /// </summary>
    private async Task FindSelectionAllAsync()
    {
        if (_document is not { } document)
        {
            return;
        }
        var (offset, length) = GetRange();
        var pattern = document.ReadRange(offset, length);
        if (_searchAscii is not null)
        {
            _searchAscii.IsChecked = false;
        }
        if (_searchText is not null)
        {
            _searchText.Text = BinaryClipboard.Format(
                pattern, "HEX", 0);
        }
        if (_bulkSelectionOnly is not null)
        {
            _bulkSelectionOnly.IsChecked = false;
        }
        _searchFlyout?.ShowAt(this);
        await RunBulkSearchActionAsync(
            document, token => FindAllFromEditorAsync(document, token));
    }

    /// <summary>
    /// Clears only the view's highlight list and hides the strip and result panel. The document's
    /// match list is not touched. The suppress flag swallows the next result-list selection change.
    /// </summary>
    private void ClearBulkSearchHighlights()
    {
        _suppressSearchResults = true;
        SearchHighlightMatches = Array.Empty<BinarySearchMatch>();
        if (_bulkOverview is not null)
        {
            _bulkOverview.IsVisible = false;
        }
        if (_bulkResultPanel is not null)
        {
            _bulkResultPanel.IsVisible = false;
        }
        if (_bulkStatus is not null)
        {
            _bulkStatus.Text = UI.Hex_HighlightsCleared;
        }
    }

    /// <summary>
    /// Adds one highlight layer per hex row, drawn behind the text (ZIndex -2). It is not
    /// hit-testable, so clicks reach the cells. It spans all columns and extends 2 pixels above and
    /// below the row.
    /// </summary>
    private void AddSearchHighlightLayer(Grid row, long offset,
        TextBlock[] hex, TextBlock[] ascii)
    {
        var highlight = new BinarySearchHighlightLayer(offset, hex, ascii)
        {
            Name = "BinarySearchHighlightLayer",
            ZIndex = -2,
            IsHitTestVisible = false,
            UseLayoutRounding = false,
            Margin = new Thickness(0, -2, 0, -2)
        };
        // The match brush is defined per theme and bound by key, like the overview track brush.
        highlight.Resources.ThemeDictionaries[global::Avalonia.Styling.ThemeVariant.Dark] =
            new ResourceDictionary
            {
                ["BinarySearchMatchBrush"] = new SolidColorBrush(
                    global::Avalonia.Media.Color.Parse("#70BA55D3"))
            };
        highlight.Resources.ThemeDictionaries[global::Avalonia.Styling.ThemeVariant.Light] =
            new ResourceDictionary
            {
                ["BinarySearchMatchBrush"] = new SolidColorBrush(
                    global::Avalonia.Media.Color.Parse("#70FFD700"))
            };
        highlight.UseResource(
            BinarySearchHighlightLayer.HighlightBrushProperty,
            "BinarySearchMatchBrush");
        // Every row binds to the same view property, so replacing or clearing
        // SearchHighlightMatches updates all rows at once.
        highlight.Bind(BinarySearchHighlightLayer.MatchesProperty,
            new Binding(nameof(SearchHighlightMatches)) { Source = this });
        Grid.SetColumnSpan(highlight, row.ColumnDefinitions.Count);
        row.Children.Add(highlight);
    }
}
