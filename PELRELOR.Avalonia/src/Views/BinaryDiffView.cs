/*
 * Builds a side-by-side hex comparison for a PagedBinaryDiffVM data context: a toolbar whose
 * less-used controls sit in a flyout, two row lists bound to the same Rows and SelectedRow, a tree
 * of difference blocks, and an error line. The cursor and the selection are two dependency
 * properties that row overlays and header cells read through FindAncestor bindings. Selection
 * changes raise an epoch counter. Deferred dispatcher callbacks check that counter before putting
 * back horizontal scroll after ScrollIntoView. The document's PropertyChanged is handled only
 * while the view is attached, and selection is snapshotted on detach and restored on reattach when
 * the document is unchanged.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Common.IO;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed class BinaryDiffView : UserControl
{
    /// <summary>
    /// Mono is used for the pane headers and status bars, and ByteFont for hex cells and row
    /// metrics. Each is a fallback list, so the first installed monospace face is used.
    /// </summary>
    static readonly FontFamily Mono = new("Consolas,Menlo,DejaVu Sans Mono,monospace");
    static readonly FontFamily ByteFont = new("Courier New,Liberation Mono,Courier,monospace");

    /// <summary>
    /// Cursor position as an absolute file offset. Only this class sets it. Row overlays read it
    /// through FindAncestor bindings to draw the cursor outline.
    /// </summary>
    public static readonly StyledProperty<long?> SelectedByteOffsetProperty = AvaloniaProperty.Register<BinaryDiffView, long?>(nameof(SelectedByteOffset), defaultBindingMode: BindingMode.OneWay);
    /// <summary>
    /// Equal to SelectedByteOffset when a byte is truly selected, and null in the cursor-only state
    /// that SetCursorOnly produces. The bold header column, the bold offset cell and the overlay's
    /// selection fill all depend on it being non-null.
    /// </summary>
    public static readonly StyledProperty<long?> ByteSelectionOffsetProperty = AvaloniaProperty.Register<BinaryDiffView, long?>(nameof(ByteSelectionOffset), defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Both lists bind the same Rows and SelectedRow, so the two panes always show the same page
    /// and the same selected row.
    /// </summary>
    ListBox _leftRows, _rightRows;
    /// <summary>
    /// Inner ScrollViewers of the two lists; they exist only after each ListBox template is applied
    /// and are found by ConnectScrollViewers.
    /// </summary>
    ScrollViewer _leftScroll, _rightScroll;
    /// <summary>
    /// Set while one pane's vertical offset is copied to the other, so the ScrollChanged that the
    /// copy raises does not copy back.
    /// </summary>
    bool _synchronizingScroll;
    PagedBinaryDiffVM _document;
    TreeView _differenceTree;
    BinaryStatusBar _leftStatusBar, _rightStatusBar;
    /// <summary>
    /// _subscribed makes subscribe and unsubscribe pair up even when both attach and Rebuild call
    /// them; _updatingDifferenceTree makes the tree's SelectionChanged ignore the selection clear
    /// done while its ItemsSource is replaced.
    /// </summary>
    bool _subscribed, _updatingDifferenceTree;
    /// <summary>
    /// Raised by every selection change; deferred scroll-restoring callbacks capture it and do
    /// nothing once it has moved on.
    /// </summary>
    long _presentationEpoch;
    /// <summary>
    /// True when the current selection came from FoundDifferenceOffset, so clearing the found
    /// offset, or a SelectedRow change that leaves no row, removes the selection only when it was
    /// owned by search.
    /// </summary>
    bool _selectedFromSearch;
    /// <summary>
    /// Raised by Rebuild, by each complete-block navigation and by each complete tree rebuild, so
    /// results of an earlier NavigateDifferenceBlockAsync that finish late are discarded.
    /// </summary>
    long _differenceNavigationEpoch;
    /// <summary>
    /// The DifferenceBlocks list last put in the tree in complete mode, compared by reference to
    /// skip rebuilding for the same list.
    /// </summary>
    IReadOnlyList<BinaryDifferenceBlock> _displayedDifferenceBlocks;
    /// <summary>
    /// Selection captured when the view leaves the visual tree; consumed on the next
    /// SubscribeDocument.
    /// </summary>
    DetachedByteSelection _detachedSelection;
    /// <summary>
    /// The Rows list for which a cursor-only state may still be placed at offset 0 on subscribe;
    /// SelectByte and ResetByteSelection clear it, SetCursorOnly sets it to the current Rows.
    /// </summary>
    IReadOnlyList<DifferencePageRow> _initialCursorRows;

    public long? SelectedByteOffset
    {
        get => GetValue(SelectedByteOffsetProperty);
        private set => SetValue(SelectedByteOffsetProperty, value);
    }

    public long? ByteSelectionOffset
    {
        get => GetValue(ByteSelectionOffsetProperty);
        private set => SetValue(ByteSelectionOffsetProperty, value);
    }

    /// <summary>
    /// Shown when the tree and totals describe only the loaded page rather than a full comparison.
    /// </summary>
    static string ComparisonScopeNotice => Strings.Shell_DiffPageScopeNotice;
    static string CompleteComparisonNotice => Strings.Shell_DiffCompleteScopeNotice;

    public BinaryDiffView()
    {
        // Each theme variant gets its own brushes for the path text, enabled and disabled search
        // buttons and the overflow marker; the resource keys match UseResource and
        // DynamicResourceExtension lookups below.
        Resources.ThemeDictionaries[ThemeVariant.Dark] = DiffPalette("#E8E8E8", "#E9E9EA", "#989A9D", "#BFC0C1");
        Resources.ThemeDictionaries[ThemeVariant.Light] = DiffPalette("#1A1A1B", "#191919", "#757577", "#484848");
        // Any change of DataContext discards and rebuilds the whole content, including the
        // difference tree and selection.
        DataContextChanged += (_, _) => Rebuild();
        // The snapshot needs both a document and a cursor. ResetByteSelection clears
        // _initialCursorRows, so that field is saved before the reset and put back after it. That
        // keeps the offset-0 cursor fallback available when the view is attached again.
        DetachedFromVisualTree += (_, _) =>
        {
            var initialRows = _initialCursorRows;
            _detachedSelection = _document is not null && SelectedByteOffset is { } offset
                ? new DetachedByteSelection(_document, _document.Rows, _document.SelectedRow, _document.FoundDifferenceOffset, offset, _selectedFromSearch, ByteSelectionOffset is not null)
                : null;
            ResetByteSelection();
            _initialCursorRows = initialRows;
            UnsubscribeDocument();
            DisconnectScrollViewers();
        };
        // Reconnecting here matters when the list templates were applied while detached, because
        // ConnectScrollViewers returns early when not attached.
        AttachedToVisualTree += (_, _) => { ConnectScrollViewers(); SubscribeDocument(); };
    }

    void Rebuild()
    {
        // Raising the navigation epoch first makes any in-flight complete-block navigation for the
        // old document drop its result.
        _differenceNavigationEpoch++;
        _displayedDifferenceBlocks = null;
        DisconnectScrollViewers();
        // Must run before _document is cleared, because UnsubscribeDocument removes the handler
        // from _document.
        UnsubscribeDocument();
        _detachedSelection = null;
        ResetByteSelection();
        // The old lists are dropped, so their TemplateApplied handlers are removed to stop them
        // reconnecting scroll viewers into this view.
        if (_leftRows is not null) _leftRows.TemplateApplied -= LeftTemplateApplied;
        if (_rightRows is not null) _rightRows.TemplateApplied -= RightTemplateApplied;
        _leftRows = _rightRows = null;
        _leftStatusBar = _rightStatusBar = null;
        _document = null;
        _differenceTree = null;

        // A null or foreign DataContext leaves the control empty with every reference cleared.
        if (DataContext is not PagedBinaryDiffVM document)
        {
            Content = null;

            return;
        }

        _document = document;
        // Remembered so SubscribeDocument places the initial cursor at 0 only while the document
        // still shows the Rows list it started with.
        _initialCursorRows = document.Rows;
        // Row 0 holds the 40-pixel toolbar, row 1 the panes and row 2 the error line.
        var root = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("40,*,Auto"),
            UseLayoutRounding = false
        };
        // This paging and jump panel is not in the visible band; it goes into toolbarContent,
        // which becomes the flyout of the navigation options button.
        var navigation = new StackPanel { Orientation = Orientation.Horizontal };
        navigation.Children.Add(CommandButton(Strings.Shell_BinaryPreviousPage, nameof(PagedBinaryDiffVM.PreviousPageCommand)));
        navigation.Children.Add(CommandButton(Strings.Shell_BinaryNextPage, nameof(PagedBinaryDiffVM.NextPageCommand)));
        navigation.Children.Add(Input(nameof(PagedBinaryDiffVM.JumpOffset), Strings.Shell_DiffPageOffsetPlaceholder));
        navigation.Children.Add(CommandButton(Strings.Shell_BinaryGo, nameof(PagedBinaryDiffVM.JumpCommand)));
        navigation.Children.Add(new TextBlock { Text = Strings.Shell_BinaryPageSize, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) });
        // The combo offers a fixed set of page sizes; its selection follows PageSize through a
        // one-way binding and user changes go through ChangePageSizeAsync.
        var pageSize = new ComboBox
        {
            ItemsSource = new[] { 256, 512, 1_024, 2_048, 4_096 },
            Width = 86,
            SelectedItem = document.PageSize,
            Height = 26,
            MinHeight = 26,
            Padding = new Thickness(4, 2),
            FontSize = 12
        };
        pageSize.Bind(IsEnabledProperty, new Binding(nameof(PagedBinaryDiffVM.CanOperate)));
        pageSize.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(PagedBinaryDiffVM.PageSize)) { Mode = BindingMode.OneWay });
        // Guards the handler against its own SetCurrentValue in the finally block and against
        // further selections while a resize is awaited.
        var resizing = false;
        pageSize.SelectionChanged += async (_, _) =>
        {
            // Ignores non-int selections and reselection of the current size, so the reset in
            // finally does not start another resize.
            if (resizing || pageSize.SelectedItem is not int selected || selected == document.PageSize) return;

            resizing = true;

            // Cancellation is silent; any other failure is shown through ErrorText in the error
            // line.
            try { await document.ChangePageSizeAsync(selected); }
            catch (OperationCanceledException) { }
            catch (Exception exception) { document.ErrorText = exception.Message; }
            finally
            {
                // Snaps the combo back to the size the document actually ended with, so a failed
                // or cancelled change does not leave a wrong value displayed.
                pageSize.SetCurrentValue(SelectingItemsControl.SelectedItemProperty, document.PageSize);
                resizing = false;
            }
        };
        navigation.Children.Add(pageSize);

        // Becomes the flyout content of moreOptions and holds the paging controls, search start,
        // status texts and overflow search buttons.
        var toolbarContent = new StackPanel { Spacing = 8 };
        toolbarContent.Children.Add(Toolbar(navigation));
        toolbarContent.Children.Add(new TextBlock { Text = Strings.Shell_DiffSearchStart, FontSize = 12 });
        toolbarContent.Children.Add(Input(nameof(PagedBinaryDiffVM.SearchOffset), Strings.Shell_DiffNextSearchStartOffset));
        var findNextDifference = CommandButton(Strings.Shell_DiffFindNextDifference, nameof(PagedBinaryDiffVM.FindNextDifferenceCommand));
        findNextDifference.Name = "BinaryDiffNextDifference";
        ToolTip.SetTip(findNextDifference, Strings.Shell_DiffFindNextDifferenceTip);
        toolbarContent.Children.Add(findNextDifference);
        toolbarContent.Children.Add(new Separator());
        var searchStatus = BoundText(nameof(PagedBinaryDiffVM.StatusText), 12);
        searchStatus.Name = "BinaryDiffSearchStatus";
        toolbarContent.Children.Add(searchStatus);
        var scannedText = BoundText(nameof(PagedBinaryDiffVM.ScannedBytes), 11, Strings.Shell_DiffRecentSearchScanned);
        scannedText.Name = "BinaryDiffScannedBytes";
        toolbarContent.Children.Add(scannedText);
        var pageCountText = BoundText(nameof(PagedBinaryDiffVM.PageDifferenceCount), 11, Strings.Shell_DiffPageDifferenceBytes);
        pageCountText.Name = "BinaryDiffPageDifferenceCount";
        toolbarContent.Children.Add(pageCountText);
        var comparedText = BoundText(nameof(PagedBinaryDiffVM.ComparedBytes), 11, Strings.Shell_DiffComparedBytes);
        comparedText.Name = "BinaryDiffComparedBytes";
        toolbarContent.Children.Add(comparedText);
        var progressText = BoundText(nameof(PagedBinaryDiffVM.ComparisonProgress), 11, Strings.Shell_DiffComparisonProgress);
        progressText.Name = "BinaryDiffComparisonProgress";
        toolbarContent.Children.Add(progressText);
        var completeCountText = new TextBlock
        {
            Name = "BinaryDiffCompleteDifferenceCount",
            FontSize = 11
        };
        // The converter needs both values as long in this order. Until both bindings resolve, the
        // text is empty.
        completeCountText.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Bindings =
            {
                new Binding(nameof(PagedBinaryDiffVM.DifferenceBlockCount)),
                new Binding(nameof(PagedBinaryDiffVM.DifferenceByteCount))
            },
            Converter = new FuncMultiValueConverter<object, string>(
                static values => values.ToArray() is [long blocks, long bytes]
                    ? string.Format(CultureInfo.CurrentCulture, Strings.Shell_DiffTotalDifferences, blocks, bytes)
                    : string.Empty)
        });
        // Totals exist only after a complete comparison, so the text is hidden otherwise.
        completeCountText.Bind(Visual.IsVisibleProperty, new Binding(nameof(PagedBinaryDiffVM.HasCompleteComparison)));
        toolbarContent.Children.Add(completeCountText);
        var comparisonScopeText = new TextBlock
        {
            Name = "BinaryDiffScopeNotice",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 600
        };
        comparisonScopeText.Bind(TextBlock.TextProperty, ComparisonScopeBinding());
        toolbarContent.Children.Add(comparisonScopeText);

        // In-band Compare all and Stop buttons; DiffToolbarPanel hides them when the band is too
        // narrow.
        var searchButtons = new StackPanel
        {
            Name = "BinaryDiffSearchButtons",
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            UseLayoutRounding = false
        };
        var findNextSearch = CommandButton(Strings.Shell_DiffCompareAll, nameof(PagedBinaryDiffVM.CompareAllCommand));
        findNextSearch.Name = "BinaryDiffFindNext";
        findNextSearch.MinWidth = 68.22;
        ToolTip.SetTip(findNextSearch, Strings.Shell_DiffCompareAllTip);
        findNextSearch.Classes.Add("diff-search-action");
        var cancelSearch = CommandButton(Strings.Shell_DiffStop, nameof(PagedBinaryDiffVM.CancelSearchCommand));
        cancelSearch.Name = "BinaryDiffCancelSearch";
        cancelSearch.MinWidth = 40;
        ToolTip.SetTip(cancelSearch, Strings.Shell_DiffStopTip);
        cancelSearch.Classes.Add("diff-search-action");
        searchButtons.Children.Add(findNextSearch);
        searchButtons.Children.Add(cancelSearch);
        // Flyout copies of Compare all and Stop bound to the same commands; hidden at start and
        // made visible by DiffToolbarPanel exactly when the in-band pair is hidden.
        var overflowSearchButtons = new StackPanel
        {
            Name = "BinaryDiffOverflowSearchButtons",
            Orientation = Orientation.Horizontal,
            IsVisible = false
        };
        var overflowFindNext = CommandButton(Strings.Shell_DiffCompareAll, nameof(PagedBinaryDiffVM.CompareAllCommand));
        overflowFindNext.Name = "BinaryDiffOverflowFindNext";
        overflowFindNext.MinWidth = 68.22;
        overflowFindNext.Classes.Add("diff-search-action");
        ToolTip.SetTip(overflowFindNext, ToolTip.GetTip(findNextSearch));
        var overflowCancelSearch = CommandButton(Strings.Shell_DiffStop, nameof(PagedBinaryDiffVM.CancelSearchCommand));
        overflowCancelSearch.Name = "BinaryDiffOverflowCancelSearch";
        overflowCancelSearch.MinWidth = 40;
        overflowCancelSearch.Classes.Add("diff-search-action");
        ToolTip.SetTip(overflowCancelSearch, ToolTip.GetTip(cancelSearch));
        overflowSearchButtons.Children.Add(overflowFindNext);
        overflowSearchButtons.Children.Add(overflowCancelSearch);
        // Inserted at the top of the flyout so the overflow buttons appear first when the band has
        // hidden them.
        toolbarContent.Children.Insert(0, overflowSearchButtons);
        // Must run after the buttons are in the tree, because ApplySearchActionStyles finds them
        // among the owner's logical descendants.
        ApplySearchActionStyles(overflowSearchButtons);
        // Small glyph drawn as a line above a chevron; it takes its stroke from the theme-specific
        // overflow brush.
        var overflowIndicator = new Canvas
        {
            Name = "BinaryDiffOverflowMarker",
            Width = 5,
            Height = 7,
            UseLayoutRounding = false,
            IsHitTestVisible = false
        };
        var overflowTop = new Line { StartPoint = new(0, 1.5), EndPoint = new(5, 1.5), StrokeThickness = 1 };
        var overflowArrow = new Polyline
        {
            Points = [new Point(0, 4), new Point(2.5, 6.5), new Point(5, 4)],
            StrokeThickness = 0.625
        };
        overflowTop.UseResource(Shape.StrokeProperty, "BinaryDiffOverflowForeground");
        overflowArrow.UseResource(Shape.StrokeProperty, "BinaryDiffOverflowForeground");
        overflowIndicator.Children.Add(overflowTop);
        overflowIndicator.Children.Add(overflowArrow);
        // Opens the flyout; its 14-pixel width matches navigationWidth in DiffToolbarPanel, which
        // pins it to the band's right edge.
        var moreOptions = new Button
        {
            Name = "BinaryDiffNavigationOptions",
            Content = overflowIndicator,
            Width = 14,
            MinWidth = 14,
            Height = 38,
            MinHeight = 38,
            Padding = new Thickness(6, 1, 3, 5),
            BorderThickness = default,
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            UseLayoutRounding = false,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Bottom,
            Flyout = new Flyout { Content = toolbarContent }
        };
        AutomationProperties.SetName(moreOptions, Strings.Shell_DiffNavigationOptionsName);
        ToolTip.SetTip(moreOptions, Strings.Shell_DiffNavigationOptionsTip);
        moreOptions.UseResource(TemplatedControl.FontFamilyProperty, "PelrelorUiFont");
        moreOptions.Classes.Add("ghost");

        // The label is a single line trimmed with an ellipsis. The link's tooltip repeats the full
        // text so a trimmed label can still be read.
        var acknowledgement = new WpfTextBlock
        {
            Name = "BinaryDiffAcknowledgementText",
            Text = Strings.Shell_BinaryAcknowledgement,
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextDecorations = TextDecorations.Underline,
            MatchWpfLineMetrics = true,
            UseLayoutRounding = false,
            ClipToBounds = false
        };
        acknowledgement.UseResource(TextBlock.FontFamilyProperty, "PelrelorUiFont");
        var acknowledgementLink = new HyperlinkButton
        {
            Name = "BinaryDiffAcknowledgementLink",
            Content = acknowledgement,
            NavigateUri = new("https://acknowledgement.example/"),
            Padding = default,
            BorderThickness = default,
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            UseLayoutRounding = false,
            ClipToBounds = true
        };
        acknowledgementLink.Classes.Add("start-link");
        ToolTip.SetTip(acknowledgementLink, acknowledgement.Text);

        // Decorative grip; DiffToolbarPanel measures and arranges it in the first 15 pixels.
        var controlBarGrip = new WpfToolbarGrip(36)
        {
            Name = "BinaryDiffToolbarGrip",
            Margin = new Thickness(2, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var firstSeparator = DiffToolbarSeparator("BinaryDiffFirstSeparator", 34, new(0, 0, 10, 0));
        var lastSeparator = DiffToolbarSeparator("BinaryDiffLastSeparator", 29, new(5, 0, 10, 5));
        // The overflow panel is passed in only so the panel can toggle its visibility; the
        // constructor does not add it as a child because it lives in the flyout.
        var integratedToolbarPanel = new DiffToolbarPanel(controlBarGrip, searchButtons, firstSeparator, acknowledgementLink, lastSeparator, moreOptions, overflowSearchButtons)
        {
            Name = "BinaryDiffToolbarBand",
            UseLayoutRounding = false,
            ClipToBounds = false
        };
        // Themes and styles the in-band search buttons; the flyout copies were styled separately
        // above.
        ApplySearchActionStyles(integratedToolbarPanel);
        var integratedToolbarChrome = new Border
        {
            Name = "BinaryDiffToolbarChrome",
            Child = integratedToolbarPanel,
            Margin = new Thickness(1, 1, 0, 1),
            BorderThickness = new Thickness(1),
            UseLayoutRounding = false
        };
        integratedToolbarChrome.UseResource(Border.BackgroundProperty, "PelrelorToolbarBrush");
        integratedToolbarChrome.UseResource(Border.BorderBrushProperty, "PelrelorToolbarBrush");
        // A 2-pixel line along the bottom of the toolbar, shown while IsBusy. It shows
        // ComparisonProgress as a value only during IsComparing and is indeterminate otherwise.
        var progress = new ProgressBar
        {
            Name = "BinaryDiffProgress",
            IsIndeterminate = true,
            Height = 2,
            MinHeight = 2,
            MaxHeight = 2,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false
        };
        progress.Bind(Visual.IsVisibleProperty, new Binding(nameof(PagedBinaryDiffVM.IsBusy)));
        progress.Bind(RangeBase.ValueProperty, new Binding(nameof(PagedBinaryDiffVM.ComparisonProgress)));
        progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding(nameof(PagedBinaryDiffVM.IsComparing)) { Converter = BoolConverters.Not });
        // Chrome and progress share one grid cell, so the progress line overlays the bottom of the
        // band.
        var toolbarHost = new Grid { UseLayoutRounding = false };
        toolbarHost.Children.Add(integratedToolbarChrome);
        toolbarHost.Children.Add(progress);
        var toolbar = new Border
        {
            Name = "BinaryDiffToolbar",
            Child = toolbarHost,
            UseLayoutRounding = false
        };
        toolbar.UseResource(Border.BackgroundProperty, "PelrelorToolbarBrush");
        // The tooltip summarises all status values. The converter needs exactly string, long, int,
        // bool, long, long, long, double in this order, and any mismatch, such as a null
        // StatusText, falls back to the scope notice alone. A complete comparison adds its totals
        // and the complete notice; otherwise the page scope notice is added.
        toolbar.Bind(ToolTip.TipProperty, new MultiBinding
        {
            Bindings =
            {
                new Binding(nameof(PagedBinaryDiffVM.StatusText)),
                new Binding(nameof(PagedBinaryDiffVM.ScannedBytes)),
                new Binding(nameof(PagedBinaryDiffVM.PageDifferenceCount)),
                new Binding(nameof(PagedBinaryDiffVM.HasCompleteComparison)),
                new Binding(nameof(PagedBinaryDiffVM.DifferenceBlockCount)),
                new Binding(nameof(PagedBinaryDiffVM.DifferenceByteCount)),
                new Binding(nameof(PagedBinaryDiffVM.ComparedBytes)),
                new Binding(nameof(PagedBinaryDiffVM.ComparisonProgress))
            },
            Converter = new FuncMultiValueConverter<object, string>(static values => values.ToArray() is [string status, long scanned, int pageDifferenceCount, bool complete, long differenceBlocks, long differenceBytes, long comparedBytes, double comparisonProgress]
                ? $"{status}\n{string.Format(CultureInfo.CurrentCulture, Strings.Shell_DiffRecentSearchScanned, scanned)}\n{string.Format(CultureInfo.CurrentCulture, Strings.Shell_DiffPageDifferenceBytes, pageDifferenceCount)}\n{string.Format(CultureInfo.CurrentCulture, Strings.Shell_DiffComparedBytesWithProgress, comparedBytes, comparisonProgress)}{(complete ? "\n" + string.Format(CultureInfo.CurrentCulture, Strings.Shell_DiffTotalDifferences, differenceBlocks, differenceBytes) + "\n" + CompleteComparisonNotice : "\n" + ComparisonScopeNotice)}"
                : ComparisonScopeNotice)
        });
        root.Children.Add(toolbar);

        // The two files get two fifths of the width each and the difference tree one fifth.
        var panes = new Grid
        {
            Name = "BinaryDiffPanes",
            ColumnDefinitions = ColumnDefinitions.Parse("2*,2*,*")
        };
        // One metrics object from the longer file's length is shared by both panes, so offset and
        // byte columns line up even when the files differ in length.
        var metrics = BinaryRowMetrics.Create(ByteFont, Math.Max(document.LeftLength, document.RightLength), 14, 16);
        panes.Children.Add(FilePane(true, metrics));
        var right = FilePane(false, metrics);
        Grid.SetColumn(right, 1);
        panes.Children.Add(right);
        var difference = DifferencePane();
        Grid.SetColumn(difference, 2);
        panes.Children.Add(difference);
        Grid.SetRow(panes, 1);
        root.Children.Add(panes);

        ToolTip.SetTip(panes, Strings.Shell_DiffColoredBytesTip);
        var error = BoundText(nameof(PagedBinaryDiffVM.ErrorText), 12);
        error.Name = "BinaryDiffError";
        error.Classes.Add("error");
        error.TextWrapping = TextWrapping.Wrap;
        error.MaxLines = 2;
        // The error line is visible only for non-empty text and shows at most two wrapped lines.
        error.Bind(Visual.IsVisibleProperty, new Binding(nameof(PagedBinaryDiffVM.ErrorText)) { Converter = StringConverters.IsNotNullOrEmpty });
        Grid.SetRow(error, 2);
        root.Children.Add(error);

        Content = root;
        // The tree is filled only after DifferencePane has assigned _differenceTree.
        // SubscribeDocument does nothing here when the control is not yet attached; attaching
        // later subscribes.
        RebuildDifferenceTree();
        SubscribeDocument();
    }

    /// <summary>
    /// Builds one file's column: path header, hex rows with a column header, and a status bar. The
    /// left flag selects which side of each cell and which path and length are shown.
    /// </summary>
    Control FilePane(bool left, BinaryRowMetrics metrics)
    {
        var root = new Grid
        {
            Name = left ? "LeftBinaryPane" : "RightBinaryPane",
            RowDefinitions = RowDefinitions.Parse("26,*,24"),
            Margin = new Thickness(5, 0),
            UseLayoutRounding = false
        };
        var pathHeader = new Grid
        {
            Name = left ? "LeftBinaryPathHeader" : "RightBinaryPathHeader",
            Height = 26,
            UseLayoutRounding = false,
            ClipToBounds = true
        };
        var pathProperty = left ? nameof(PagedBinaryDiffVM.LeftPath) : nameof(PagedBinaryDiffVM.RightPath);
        var pathText = new WpfTextBlock
        {
            Name = left ? "LeftBinaryPathText" : "RightBinaryPathText",
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            MatchWpfLineMetrics = true,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            UseLayoutRounding = false,
            ClipToBounds = false
        };
        pathText.Bind(TextBlock.TextProperty, new Binding(pathProperty));
        pathText.Bind(ToolTip.TipProperty, new Binding(pathProperty));
        pathText.UseResource(TextBlock.FontFamilyProperty, "PelrelorUiFont");
        pathText.UseResource(TextBlock.ForegroundProperty, "BinaryDiffPathForeground");
        pathHeader.Children.Add(new Border
        {
            Name = left ? "LeftBinaryPathPadding" : "RightBinaryPathPadding",
            Padding = new Thickness(5),
            Child = pathText,
            UseLayoutRounding = false,
            ClipToBounds = true
        });
        root.Children.Add(pathHeader);

        // Each row is rendered by BuildRow with the shared metrics, so both panes produce
        // identical layouts for the same row.
        var rows = new ListBox
        {
            Name = left ? "LeftBinaryRows" : "RightBinaryRows",
            FontFamily = ByteFont,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            MinHeight = 32,
            Padding = new Thickness(0, 2, 0, 0),
            BorderThickness = default,
            ItemTemplate = new FuncDataTemplate<DifferencePageRow>((row, _) => BuildRow(row, left, metrics))
        };
        rows.Classes.Add("hex-rows");
        rows.Classes.Add("hex-byte-selection");
        rows.UseResource(TemplatedControl.BackgroundProperty, "PelrelorHexBackgroundBrush");
        rows.UseResource(TemplatedControl.ForegroundProperty, "PelrelorHexByteBrush");
        rows.Styles.Add(new Style(static selector => selector.OfType<ListBoxItem>())
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2)) }
        });
        // Both panes bind the same Rows and two-way SelectedRow, so choosing a row in one pane
        // moves the other.
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(PagedBinaryDiffVM.Rows)));
        _ = rows.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(PagedBinaryDiffVM.SelectedRow)) { Mode = BindingMode.TwoWay });
        // handledEventsToo is true so clicks reach SelectInputRow even after the ListBoxItem has
        // handled the press itself.
        rows.AddHandler(InputElement.PointerPressedEvent, (_, args) => SelectInputRow(rows, args.Source), RoutingStrategies.Bubble, true);
        // Enter or Space on a row selects its first byte, like a click.
        rows.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key is Key.Enter or Key.Space) SelectInputRow(rows, args.Source);
        }, RoutingStrategies.Bubble, true);
        // Tunnelling runs before the ListBox's own key handling, so arrow, Home and End keys move
        // the byte cursor. MoveByteCursor sets Handled when it moves, which stops row navigation.
        rows.AddHandler(InputElement.KeyDownEvent, (_, args) => MoveByteCursor(args), RoutingStrategies.Tunnel);
        ScrollViewer.SetHorizontalScrollBarVisibility(rows, ScrollBarVisibility.Auto);
        // The inner ScrollViewer exists only once the template is applied, so each template
        // application reconnects scroll synchronisation.
        if (left)
        {
            _leftRows = rows;
            rows.TemplateApplied += LeftTemplateApplied;
        }
        else
        {
            _rightRows = rows;
            rows.TemplateApplied += RightTemplateApplied;
        }

        var pane = new BinaryDataPane(rows, metrics, Mono);
        // Single requires the pane to contain exactly one panel named BinaryHeaderCells; each of
        // its TextBlocks is a column header.
        var headerCells = pane.GetLogicalDescendants().OfType<StackPanel>().Single(panel => panel.Name == "BinaryHeaderCells").Children.OfType<TextBlock>().ToArray();
        var fileLength = left ? _document.LeftLength : _document.RightLength;

        // A header cell is bold when the selected offset lies inside this file and its remainder
        // by 16 equals the cell's index. For offset 26, 26 % 16 = 10 marks column 10 in both
        // panes; if the right file is 20 bytes long, the right header stays normal.
        for (var column = 0; column < headerCells.Length; column++)
        {
            // A per-iteration copy, so each converter compares against its own column index.
            var currentColumn = column;
            headerCells[column].Bind(TextBlock.FontWeightProperty, new Binding(nameof(ByteSelectionOffset))
            {
                RelativeSource = SelectionSource(),
                Converter = new FuncValueConverter<long?, FontWeight>(offset =>
                    offset is { } position && position < fileLength && position % 16 == currentColumn
                        ? FontWeight.Bold
                        : FontWeight.Normal)
            });
        }

        Grid.SetRow(pane, 1);
        root.Children.Add(pane);

        var status = FileStatusBar(left);
        Grid.SetRow(status, 2);
        root.Children.Add(status);
        return root;
    }

    /// <summary>
    /// Keeps the bar in a field so selection changes can push the selected offset to it through
    /// SetSelection.
    /// </summary>
    BinaryStatusBar FileStatusBar(bool left)
    {
        var document = _document;
        var statusBar = new BinaryStatusBar(left ? "LeftBinary" : "RightBinary", Mono, 24, left ? document.LeftPath : document.RightPath, left ? document.LeftLength : document.RightLength);
        if (left) _leftStatusBar = statusBar;
        else _rightStatusBar = statusBar;

        return statusBar;
    }

    Control DifferencePane()
    {
        var root = new Grid
        {
            Name = "BinaryDifferencePane",
            Margin = new Thickness(10, 5),
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto")
        };
        var heading = new TextBlock
        {
            Name = "BinaryDifferenceHeading",
            Text = Strings.Shell_DiffBlockListHeading,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(5),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        heading.UseResource(TextBlock.ForegroundProperty, "PelrelorTextBrush");
        root.Children.Add(heading);

        // Roots expose their Children as tree children; blocks and anything else are leaves.
        var tree = new TreeView
        {
            Name = "BinaryDifferenceBlocks",
            Margin = new Thickness(5),
            Padding = default,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            ItemTemplate = new FuncTreeDataTemplate<object>(
                static (node, _) => DifferenceNode(node),
                static node => node switch
                {
                    PageDifferenceRoot root => root.Children,
                    CompleteDifferenceRoot complete => complete.Children,
                    _ => Array.Empty<object>()
                })
        };
        _differenceTree = tree;
        WpfBinaryDifferenceTreeTheme.Apply(tree);
        tree.UseResource(TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
        tree.UseResource(TemplatedControl.BorderBrushProperty, "PelrelorBorderBrush");
        tree.UseResource(TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        tree.Bind(InputElement.IsEnabledProperty, new Binding(nameof(PagedBinaryDiffVM.CanOperate)));
        ScrollViewer.SetHorizontalScrollBarVisibility(tree, ScrollBarVisibility.Auto);
        tree.Bind(ToolTip.TipProperty, ComparisonScopeBinding());
        // Expands only the item at index 0, which is the single root, so its blocks are visible
        // without a click.
        tree.ContainerPrepared += static (_, args) =>
        {
            if (args.Container is TreeViewItem item && args.Index == 0) item.IsExpanded = true;
        };
        // Ignores selection changes made while the tree is refilled, while detached, when the
        // document cannot operate, or when the selection is cleared.
        tree.SelectionChanged += async (_, _) =>
        {
            if (_updatingDifferenceTree || !this.IsAttachedToVisualTree() || _document is not { CanOperate: true } document || tree.SelectedItem is null)
            {
                return;
            }

            // A complete-comparison block may lie outside the loaded page, so it goes through the
            // document's async navigation.
            if (tree.SelectedItem is BinaryDifferenceBlock completeBlock)
            {
                await NavigateCompleteDifferenceAsync(document, tree, completeBlock);

                return;
            }

            if (tree.SelectedItem is not PageDifferenceBlock block) return;
            // Finds the loaded row containing the block start. With 16-cell rows at 0x00 and 0x10,
            // start 0x13 gives 0x13 - 0x10 = 3 < 16, so the second row. A block on no loaded row
            // does nothing.
            var row = document.Rows.FirstOrDefault(row => block.Start >= row.Offset && block.Start - row.Offset < row.Cells.Count);
            if (row is null) return;
            // Horizontal offsets are captured before ScrollIntoView, which may also scroll
            // sideways, so they can be put back after layout.
            var leftScroll = _leftScroll;
            var rightScroll = _rightScroll;
            var leftX = leftScroll?.Offset.X;
            var rightX = rightScroll?.Offset.X;
            // Setting SelectedRow raises DocumentChanged, which selects the row's first byte, so
            // SelectByte must come after it to land on the block start. SearchOffset makes the
            // next search start here.
            document.SelectedRow = row;
            document.SearchOffset = $"0x{block.Start:X}";
            SelectByte(block.Start);
            // Captured after SelectByte, so the callback is skipped if any later selection change
            // happens before it runs.
            var selectionEpoch = _presentationEpoch;
            _leftRows?.ScrollIntoView(row);
            _rightRows?.ScrollIntoView(row);
            Dispatcher.UIThread.Post(() =>
            {
                // The callback runs at Background priority, after layout has settled. It restores
                // only when nothing relevant has changed, and only on the scroll viewers that were
                // captured.
                if (!this.IsAttachedToVisualTree() || selectionEpoch != _presentationEpoch || _document != document || document.SelectedRow != row || _differenceTree != tree) return;
                if (leftX is { } x && _leftScroll == leftScroll) leftScroll.SetCurrentValue(ScrollViewer.OffsetProperty, new Vector(x, leftScroll.Offset.Y));
                if (rightX is { } y && _rightScroll == rightScroll) rightScroll.SetCurrentValue(ScrollViewer.OffsetProperty, new Vector(y, rightScroll.Offset.Y));
            }, DispatcherPriority.Background);
        };
        Grid.SetRow(tree, 1);
        root.Children.Add(tree);

        // Paging through complete-comparison blocks is shown only after a complete comparison.
        var blockPageControls = new StackPanel
        {
            Name = "BinaryDiffBlockPageControls",
            Spacing = 4,
            Margin = new Thickness(5, 0, 5, 5)
        };
        blockPageControls.Bind(Visual.IsVisibleProperty, new Binding(nameof(PagedBinaryDiffVM.HasCompleteComparison)));
        var blockPageSummary = new TextBlock
        {
            Name = "BinaryDiffBlockPageSummary",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        // The summary shows the shown range as one-based positions. With DifferenceBlockPageOffset
        // 100 and 50 visible blocks it shows 101 to 150 of the total. Zero total blocks shows the
        // no-differences message, and mismatched value types show an empty string.
        blockPageSummary.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Bindings =
            {
                new Binding(nameof(PagedBinaryDiffVM.DifferenceBlockPageOffset)),
                new Binding(nameof(PagedBinaryDiffVM.DifferenceBlocks)),
                new Binding(nameof(PagedBinaryDiffVM.DifferenceBlockCount)),
                new Binding(nameof(PagedBinaryDiffVM.DifferenceByteCount))
            },
            Converter = new FuncMultiValueConverter<object, string>(static values =>
                values.ToArray() is [long blockPageOffset, IReadOnlyList<BinaryDifferenceBlock> visibleBlocks, long totalBlocks, long totalBytes]
                    ? totalBlocks != 0
                        ? string.Format(CultureInfo.CurrentCulture, Strings.Shell_DiffBlockPageSummary, blockPageOffset + 1, blockPageOffset + visibleBlocks.Count, totalBlocks, totalBytes)
                        : Strings.Shell_DiffNoDifferencesComplete
                    : string.Empty)
        });
        blockPageControls.Children.Add(blockPageSummary);
        var blockNavigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var previousBlockPage = CommandButton(Strings.Shell_DiffPreviousBlockPage, nameof(PagedBinaryDiffVM.PreviousDifferenceBlockPageCommand));
        previousBlockPage.Name = "BinaryDiffPreviousBlockPage";
        var nextBlockPage = CommandButton(Strings.Shell_DiffNextBlockPage, nameof(PagedBinaryDiffVM.NextDifferenceBlockPageCommand));
        nextBlockPage.Name = "BinaryDiffNextBlockPage";
        blockNavigation.Children.Add(previousBlockPage);
        blockNavigation.Children.Add(nextBlockPage);
        blockPageControls.Children.Add(blockNavigation);
        Grid.SetRow(blockPageControls, 2);
        root.Children.Add(blockPageControls);

        return root;
    }

    /// <summary>
    /// Asks the document to load the region of a complete-comparison block, then selects and
    /// reveals the block's offset. It acts only if neither this view, the document, the tree nor
    /// the block's selection changed while awaiting.
    /// </summary>
    async Task NavigateCompleteDifferenceAsync(PagedBinaryDiffVM document, TreeView tree, BinaryDifferenceBlock block)
    {
        // The incremented epoch identifies this navigation; a later navigation, a tree rebuild or
        // Rebuild makes the checks below fail.
        var navigationEpoch = ++_differenceNavigationEpoch;
        var leftScroll = _leftScroll;
        var rightScroll = _rightScroll;
        var leftX = leftScroll?.Offset.X;
        var rightX = rightScroll?.Offset.X;

        try { await document.NavigateDifferenceBlockAsync(block.Offset); }
        catch (OperationCanceledException) { return; }
        catch (Exception exception)
        {
            // A failure is reported only for the current navigation on the current, still-attached
            // document, so a stale error does not overwrite newer state.
            if (navigationEpoch == _differenceNavigationEpoch && _document == document && this.IsAttachedToVisualTree())
            {
                document.ErrorText = exception.Message;
            }

            return;
        }

        // Besides the epoch, the tree must still have this block selected and the document's found
        // offset must equal the block's offset, showing navigation reached it.
        if (!this.IsAttachedToVisualTree() || navigationEpoch != _differenceNavigationEpoch
            || _document != document || _differenceTree != tree
            || tree.SelectedItem != block || document.FoundDifferenceOffset != block.Offset)
        {
            return;
        }

        // reveal scrolls the row into view without marking the selection as search-owned.
        SelectByte(block.Offset, reveal: true);
        var presentationEpoch = _presentationEpoch;
        Dispatcher.UIThread.Post(() =>
        {
            // Re-checked because the posted callback runs after layout, when the cursor may
            // already have moved elsewhere.
            if (!this.IsAttachedToVisualTree() || navigationEpoch != _differenceNavigationEpoch || presentationEpoch != _presentationEpoch
                || _document != document || _differenceTree != tree || SelectedByteOffset != block.Offset)
            {
                return;
            }

            if (leftX is { } left && _leftScroll == leftScroll)
            {
                leftScroll.SetCurrentValue(ScrollViewer.OffsetProperty, new Vector(left, leftScroll.Offset.Y));
            }

            if (rightX is { } right && _rightScroll == rightScroll)
            {
                rightScroll.SetCurrentValue(ScrollViewer.OffsetProperty, new Vector(right, rightScroll.Offset.Y));
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Maps HasCompleteComparison to the matching scope notice; used for the toolbar flyout text
    /// and the tree tooltip.
    /// </summary>
    static Binding ComparisonScopeBinding()
    {
        var binding = new Binding(nameof(PagedBinaryDiffVM.HasCompleteComparison));
        binding.Converter = new FuncValueConverter<bool, string>(complete =>
            complete ? CompleteComparisonNotice : ComparisonScopeNotice);

        return binding;
    }

    /// <summary>
    /// Builds the icon and label for any tree node. Both block kinds share one label format, page
    /// blocks using Start and complete blocks Offset. Only root tooltips carry the scope notice.
    /// </summary>
    static Control DifferenceNode(object node)
    {
        var label = node switch
        {
            PageDifferenceRoot or CompleteDifferenceRoot => Strings.Hex_DiffTreeRoot,
            PageDifferenceBlock block => string.Format(CultureInfo.CurrentCulture, Strings.Hex_DiffBlockLabel, block.Start, block.Length),
            BinaryDifferenceBlock block => string.Format(CultureInfo.CurrentCulture, Strings.Hex_DiffBlockLabel, block.Offset, block.Length),
            _ => string.Empty
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(WorkspaceDesign.Icon("report", 16));
        panel.Children.Add(new TextBlock { Text = label, Margin = new(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, FontSize = 12 });
        ToolTip.SetTip(panel, node switch
        {
            PageDifferenceRoot => label + "\n" + ComparisonScopeNotice,
            CompleteDifferenceRoot => label + "\n" + CompleteComparisonNotice,
            _ => label
        });

        return panel;
    }

    /// <summary>
    /// Subscribes once per attachment, then refills the tree and restores a cursor. It takes the
    /// first option that applies: the detach snapshot if document, Rows, SelectedRow and found
    /// offset are all unchanged; the selected row's first byte; the found offset as a search
    /// result; and offset 0 as a bare cursor while the initial Rows are still shown.
    /// </summary>
    void SubscribeDocument()
    {
        if (_subscribed || !this.IsAttachedToVisualTree() || _document is null) return;
        _document.PropertyChanged += DocumentChanged;
        _subscribed = true;
        RebuildDifferenceTree();
        var detachedSelection = _detachedSelection;

        // The snapshot is consumed whether or not it matches, so an old snapshot never applies to
        // a later attachment.
        _detachedSelection = null;

        if (detachedSelection is { } previous
            && ReferenceEquals(previous.Document, _document)
            && ReferenceEquals(previous.Rows, _document.Rows)
            && ReferenceEquals(previous.SelectedRow, _document.SelectedRow)
            && previous.FoundOffset == _document.FoundDifferenceOffset)
        {
            if (previous.HasSelection)
                SelectByte(previous.Offset, previous.FromSearch);
            else
                SetCursorOnly(previous.Offset);
        }
        else if (_document.SelectedRow is { } selected
                 && _document.Rows.Any(row => ReferenceEquals(row, selected)))
        {
            SelectByte(selected.Offset);
        }
        else if (_document.FoundDifferenceOffset is { } foundOffset)
        {
            SelectByte(foundOffset, true);
        }
        else if (ReferenceEquals(_initialCursorRows, _document.Rows))
        {
            SetCursorOnly(0);
        }
    }

    /// <summary>
    /// Safe to call repeatedly; the flag keeps the handler from being removed twice or from a
    /// different document.
    /// </summary>
    void UnsubscribeDocument()
    {
        if (_subscribed && _document is not null) _document.PropertyChanged -= DocumentChanged;
        _subscribed = false;
    }

    void DocumentChanged(object sender, PropertyChangedEventArgs args)
    {
        // Ignores events from any object other than the current document, such as a replaced one.
        if (!ReferenceEquals(sender, _document)) return;

        // A new Rows list drops any selection. A cursor-only position survives if the new rows
        // still contain it. With cursor-only at 0x20 and the page moving from 0x00–0xFF to
        // 0x10–0x10F, the cursor stays at 0x20. A selected byte at 0x20 is cleared instead.
        if (args.PropertyName == nameof(PagedBinaryDiffVM.Rows))
        {
            var cursor = ByteSelectionOffset is null ? SelectedByteOffset : null;
            ResetByteSelection();
            RebuildDifferenceTree();

            if (cursor is { } preserved && _document.Rows.Any(row =>
                    row.Cells.Any(cell => cell.Offset == preserved)))
            {
                SetCursorOnly(preserved);
            }
        }
        else if (args.PropertyName is nameof(PagedBinaryDiffVM.DifferenceBlocks)
            or nameof(PagedBinaryDiffVM.HasCompleteComparison))
        {
            RebuildDifferenceTree();
        }
        else if (args.PropertyName == nameof(PagedBinaryDiffVM.FoundDifferenceOffset))
        {
            // A new found offset selects and scrolls to that byte as a search result. A cleared
            // one removes the selection only if search had made it.
            if (_document.FoundDifferenceOffset is { } offset) SelectByte(offset, true);
            else if (_selectedFromSearch) ResetByteSelection();
        }
        else if (args.PropertyName == nameof(PagedBinaryDiffVM.SelectedRow))
        {
            // A row that is in Rows selects its first byte. A cleared or foreign row resets the
            // selection unless search owns it.
            if (_document.SelectedRow is { } selectedRow
                && _document.Rows.Any(row => ReferenceEquals(row, selectedRow)))
            {
                SelectByte(selectedRow.Offset);
            }
            else if (!_selectedFromSearch)
                ResetByteSelection();
        }
    }

    /// <summary>
    /// Raising the epoch cancels pending scroll-restoring callbacks; both status bars are cleared
    /// too.
    /// </summary>
    void ResetByteSelection()
    {
        _presentationEpoch++;
        _selectedFromSearch = false;
        _initialCursorRows = null;
        SelectedByteOffset = ByteSelectionOffset = null;
        _leftStatusBar?.SetSelection(null);
        _rightStatusBar?.SetSelection(null);
    }

    /// <summary>
    /// Shows the cursor without a selection. An offset outside the loaded rows resets everything
    /// instead. The current Rows list is recorded as the one this cursor-only state belongs to.
    /// </summary>
    void SetCursorOnly(long offset)
    {
        if (_document is null || !_document.Rows.Any(row => row.Cells.Any(cell => cell.Offset == offset)))
        {
            ResetByteSelection();

            return;
        }

        _presentationEpoch++;
        _selectedFromSearch = false;
        _initialCursorRows = _document.Rows;
        SelectedByteOffset = offset;
        ByteSelectionOffset = null;
        _leftStatusBar?.SetSelection(null);
        _rightStatusBar?.SetSelection(null);
    }

    /// <summary>
    /// Selects a byte present in the loaded rows and updates both status bars; an absent offset
    /// resets everything. For search results or reveal, both panes scroll the containing row into
    /// view, and horizontal offsets are restored afterwards at Background priority.
    /// </summary>
    void SelectByte(long offset, bool fromSearch = false, bool reveal = false)
    {
        if (_document is null || !_document.Rows.Any(row => row.Cells.Any(cell => cell.Offset == offset)))
        {
            ResetByteSelection();

            return;
        }

        _presentationEpoch++;
        _selectedFromSearch = fromSearch;
        _initialCursorRows = null;
        SelectedByteOffset = offset;
        ByteSelectionOffset = offset;
        _leftStatusBar?.SetSelection(offset);
        _rightStatusBar?.SetSelection(offset);

        if (fromSearch || reveal)
        {
            var document = _document;
            // First always finds a row here, because the check at the top confirmed some cell has
            // this offset.
            var row = document.Rows.First(row => row.Cells.Any(cell => cell.Offset == offset));
            var leftScroll = _leftScroll;
            var rightScroll = _rightScroll;
            var leftX = leftScroll?.Offset.X;
            var rightX = rightScroll?.Offset.X;
            var epoch = _presentationEpoch;
            _leftRows?.ScrollIntoView(row);
            _rightRows?.ScrollIntoView(row);
            Dispatcher.UIThread.Post(() =>
            {
                if (!this.IsAttachedToVisualTree() || epoch != _presentationEpoch
                    || _document != document || SelectedByteOffset != offset)
                {
                    return;
                }

                if (leftX is { } x && _leftScroll == leftScroll)
                    leftScroll.SetCurrentValue(ScrollViewer.OffsetProperty, new Vector(x, leftScroll.Offset.Y));
                if (rightX is { } y && _rightScroll == rightScroll)
                    rightScroll.SetCurrentValue(ScrollViewer.OffsetProperty, new Vector(y, rightScroll.Offset.Y));
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Handles clicks and Enter or Space on a row outside its byte cells by selecting the row's
    /// first byte. Clicks on byte or ASCII text are left to the per-cell handlers that BuildRow
    /// attaches.
    /// </summary>
    void SelectInputRow(ListBox rows, object source)
    {
        if (!this.IsAttachedToVisualTree() || _document is not { CanOperate: true } ||
            source is not Visual visual)
            return;

        if (visual is TextBlock { Name: "BinaryByteText" or "BinaryAsciiText" })
            return;

        // The event source may be the item itself or any visual inside it, so the nearest
        // ListBoxItem is looked up.
        var item = visual as ListBoxItem ?? visual.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();

        // The row must belong to the current Rows and the item must belong to this pane's own
        // list, so events from a stale or nested list are ignored.
        if (item?.Content is not DifferencePageRow row ||
            !_document.Rows.Any(current => ReferenceEquals(current, row)) ||
            item.GetVisualAncestors().OfType<ListBox>().FirstOrDefault() != rows)
            return;

        SelectByte(row.Offset);
    }

    /// <summary>
    /// Moves the document and the view to one byte. SelectedRow is set first, which selects the row
    /// start through DocumentChanged; the final SelectByte then narrows to the exact byte. An
    /// offset of 0x2F puts "0x2F" in SearchOffset.
    /// </summary>
    void PositionInputByte(DifferencePageRow row, long offset, bool reveal = false)
    {
        if (_document is not { CanOperate: true } document ||
            !document.Rows.Any(current => ReferenceEquals(current, row)))
            return;

        document.SelectedRow = row;
        document.SearchOffset = $"0x{offset:X}";
        SelectByte(offset, reveal: reveal);
    }

    /// <summary>
    /// Moves the cursor over all loaded cells as one sequence, indexed as offset minus the first
    /// row's offset, with 16 cells to a line. With the first row at 0x100 and the cursor at 0x123
    /// the index is 35. Home gives 32 (0x120), End gives 47 (0x12F) and Down gives 51 (0x133). With
    /// only 40 cells loaded, Down clamps to 39 (0x127).
    /// </summary>
    void MoveByteCursor(KeyEventArgs args)
    {
        // Keys with modifiers, documents that cannot operate, no cursor or an empty page are left
        // to default handling.
        if (args.KeyModifiers != KeyModifiers.None || _document is not { CanOperate: true } document ||
            SelectedByteOffset is not { } current || document.Rows.Count == 0)
            return;

        var firstOffset = document.Rows[0].Offset;
        var totalCount = document.Rows.Sum(row => row.Cells.Count);
        var absoluteIndex = (int)(current - firstOffset);

        // The unsigned comparison also rejects negative indices, so a cursor before the page start
        // does nothing.
        if ((uint)absoluteIndex >= (uint)totalCount)
            return;

        // Home and End align to 16-cell lines counted from the page's first offset, not to
        // absolute file offsets.
        var nextIndex = args.Key switch
        {
            Key.Left => Math.Max(0, absoluteIndex - 1),
            Key.Right => Math.Min(totalCount - 1, absoluteIndex + 1),
            Key.Up => Math.Max(0, absoluteIndex - 16),
            Key.Down => Math.Min(totalCount - 1, absoluteIndex + 16),
            Key.Home => absoluteIndex / 16 * 16,
            Key.End => Math.Min(totalCount - 1, absoluteIndex / 16 * 16 + 15),
            _ => -1
        };

        if (nextIndex < 0)
            return;

        var position = firstOffset + nextIndex;
        var row = document.Rows.First(row =>
            row.Cells.Any(cell => cell.Offset == position));
        // reveal scrolls the moved-to row into view; Handled stops the ListBox from also changing
        // rows.
        PositionInputByte(row, position, true);
        args.Handled = true;
    }

    /// <summary>
    /// In complete mode, shows the document's DifferenceBlocks under one root and skips the rebuild
    /// when the same list is already shown. Otherwise it recomputes page blocks from the loaded
    /// rows on every call.
    /// </summary>
    void RebuildDifferenceTree()
    {
        if (_document is null || _differenceTree is null) return;

        if (_document.HasCompleteComparison)
        {
            if (ReferenceEquals(_displayedDifferenceBlocks, _document.DifferenceBlocks)) return;
            _displayedDifferenceBlocks = _document.DifferenceBlocks;
            // Any navigation in progress refers to blocks of the old list, so it is invalidated.
            _differenceNavigationEpoch++;

            _updatingDifferenceTree = true;
            try
            {
                // Clearing selection before replacing the items keeps an old selected block from
                // triggering navigation; the flag makes SelectionChanged ignore this.
                _differenceTree.SetCurrentValue(TreeView.SelectedItemProperty, null);
                _differenceTree.ItemsSource = new[] { new CompleteDifferenceRoot(_document.DifferenceBlocks) };
            }
            finally { _updatingDifferenceTree = false; }

            return;
        }

        // Cleared so that a later switch back to complete mode rebuilds even if the document
        // reuses the same list.
        _displayedDifferenceBlocks = null;
        var blocks = DifferenceBlocks(_document.Rows);
        _updatingDifferenceTree = true;
        try
        {
            _differenceTree.SetCurrentValue(TreeView.SelectedItemProperty, null);
            _differenceTree.ItemsSource = new[] { new PageDifferenceRoot(blocks) };
        }
        finally { _updatingDifferenceTree = false; }
    }

    /// <summary>
    /// Merges differing cells into runs of consecutive offsets, running across row boundaries.
    /// Cells 0x10 and 0x11 differing, 0x12 equal and 0x13 differing give blocks (0x10, 2) and
    /// (0x13, 1). A gap in offsets or an equal cell closes a run; no rows give an empty list.
    /// </summary>
    internal static IReadOnlyList<PageDifferenceBlock> DifferenceBlocks(IReadOnlyList<DifferencePageRow> rows)
    {
        var result = new List<PageDifferenceBlock>();
        long? start = null;
        long previous = 0;
        var length = 0;

        foreach (var row in rows)
        {
            foreach (var cell in row.Cells)
            {
                if (cell.IsDifferent)
                {
                    // The long.MaxValue check comes before previous + 1, so that addition is never
                    // evaluated at the maximum offset.
                    if (start is not null && previous != long.MaxValue && cell.Offset == previous + 1)
                    {
                        length++;
                    }
                    else
                    {
                        if (start is { } closedStart)
                        {
                            result.Add(new(closedStart, length));
                        }

                        start = cell.Offset;
                        length = 1;
                    }

                    previous = cell.Offset;
                }
                else if (start is { } closedStart)
                {
                    result.Add(new(closedStart, length));
                    start = null;
                    length = 0;
                }
            }
        }

        if (start is { } finalStart)
        {
            result.Add(new(finalStart, length));
        }

        return result.AsReadOnly();
    }

    void LeftTemplateApplied(object sender, TemplateAppliedEventArgs args) { ConnectScrollViewers(); }
    void RightTemplateApplied(object sender, TemplateAppliedEventArgs args) { ConnectScrollViewers(); }

    /// <summary>
    /// Finds each list's first descendant ScrollViewer and rewires ScrollChanged only when the
    /// instance differs, so handlers are never attached twice. Does nothing while detached.
    /// </summary>
    void ConnectScrollViewers()
    {
        if (!this.IsAttachedToVisualTree()) return;

        if (!ReferenceEquals(_leftScroll, _leftRows?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()))
        {
            if (_leftScroll is not null) _leftScroll.ScrollChanged -= LeftScrollChanged;
            _leftScroll = _leftRows?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            if (_leftScroll is not null) _leftScroll.ScrollChanged += LeftScrollChanged;
        }

        if (!ReferenceEquals(_rightScroll, _rightRows?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()))
        {
            if (_rightScroll is not null) _rightScroll.ScrollChanged -= RightScrollChanged;
            _rightScroll = _rightRows?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            if (_rightScroll is not null) _rightScroll.ScrollChanged += RightScrollChanged;
        }
    }

    /// <summary>
    /// Handlers are removed before the references are cleared, so old viewers stop driving this
    /// view.
    /// </summary>
    void DisconnectScrollViewers()
    {
        if (_leftScroll is not null) _leftScroll.ScrollChanged -= LeftScrollChanged;
        if (_rightScroll is not null) _rightScroll.ScrollChanged -= RightScrollChanged;
        _leftScroll = _rightScroll = null;
    }

    /// <summary>
    /// Only vertical movement is mirrored; each pane keeps its own horizontal scroll.
    /// </summary>
    void LeftScrollChanged(object sender, ScrollChangedEventArgs args)
    {
        if (args.OffsetDelta.Y != 0) SynchronizeVerticalOffset(_leftScroll, _rightScroll);
    }

    void RightScrollChanged(object sender, ScrollChangedEventArgs args)
    {
        if (args.OffsetDelta.Y != 0) SynchronizeVerticalOffset(_rightScroll, _leftScroll);
    }

    /// <summary>
    /// The 0.01 tolerance stops the two viewers copying tiny rounding differences back and forth.
    /// The target keeps its own horizontal offset.
    /// </summary>
    void SynchronizeVerticalOffset(ScrollViewer source, ScrollViewer target)
    {
        if (_synchronizingScroll || source is null || target is null || Math.Abs(source.Offset.Y - target.Offset.Y) < .01) return;
        _synchronizingScroll = true;
        try { target.SetCurrentValue(ScrollViewer.OffsetProperty, new Vector(target.Offset.X, source.Offset.Y)); }
        finally { _synchronizingScroll = false; }
    }

    /// <summary>
    /// Builds one row for one pane from the shared metrics. It attaches per-byte click handlers and
    /// a bold offset cell, and puts a drawn overlay behind the text for highlights and the cursor.
    /// The code takes child 0 of the row as the offset cell and child 2 as the ASCII panel. The
    /// index-th hex and ASCII text blocks are taken as matching the index-th cell.
    /// </summary>
    Control BuildRow(DifferencePageRow row, bool left, BinaryRowMetrics metrics)
    {
        // A null row yields an empty placeholder instead of throwing.
        if (row is null) return new TextBlock();
        var ascii = left ? row.LeftAscii : row.RightAscii;
        var hex = ByteCells(row.Cells, left, metrics);
        var content = metrics.Row(row.Offset, hex, ascii, ByteFont, null, row.Cells.Count);
        var hexCells = hex.Children.OfType<TextBlock>().ToArray();
        var asciiCells = ((StackPanel)content.Children[2]).Children.OfType<TextBlock>().ToArray();

        for (var index = 0; index < row.Cells.Count; index++)
        {
            var byteCell = row.Cells[index];

            foreach (var control in new[] { hexCells[index], asciiCells[index] })
            {
                // A transparent background makes the whole cell area take pointer input, not just
                // the glyphs.
                control.Background = Brushes.Transparent;
                control.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
                {
                    // Bytes absent from this pane's file (shown as "--") and presses other than
                    // the left button are ignored.
                    if ((left ? byteCell.Left : byteCell.Right) is null ||
                        !args.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
                        return;

                    PositionInputByte(row, byteCell.Offset);
                }, RoutingStrategies.Bubble);
            }
        }

        var offsetCell = (TextBlock)content.Children[0];

        // The offset cell turns bold when the selected byte is in this row and returns to the
        // row's Medium weight otherwise.
        offsetCell.Bind(TextBlock.FontWeightProperty, new Binding(nameof(ByteSelectionOffset))
        {
            RelativeSource = SelectionSource(),
            Converter = new FuncValueConverter<long?, FontWeight>(offset =>
                offset is { } position &&
                row.Cells.Any(cell => cell.Offset == position) ? FontWeight.Bold : FontWeight.Medium)
        });

        // The overlay draws behind the text, lets clicks through to the cells and spans every
        // column. Its -2 vertical margin covers the 2-pixel item padding set in FilePane.
        var overlay = new ComparisonByteLayer(row, left, hexCells, asciiCells)
        {
            Name = "BinaryComparisonByteLayer",
            ZIndex = -1,
            IsHitTestVisible = false,
            UseLayoutRounding = false,
            Margin = new Thickness(0, -2)
        };
        overlay.Bind(ComparisonByteLayer.SelectedByteOffsetProperty,
            new Binding(nameof(SelectedByteOffset)) { RelativeSource = SelectionSource() });
        // HasSelection is true only for a real selection, so a cursor-only state draws the outline
        // without the fill.
        overlay.Bind(ComparisonByteLayer.HasSelectionProperty,
            new Binding(nameof(ByteSelectionOffset))
            {
                RelativeSource = SelectionSource(),
                Converter = new FuncValueConverter<long?, bool>(offset => offset.HasValue)
            });
        overlay.UseResource(ComparisonByteLayer.ActiveHighlightBrushProperty, "PelrelorHexDiffHighlightBrush");
        overlay.UseResource(ComparisonByteLayer.LeftPassiveBrushProperty, "PelrelorHexComparisonPassiveBrush");
        overlay.UseResource(ComparisonByteLayer.SelectionBrushProperty, "PelrelorHexSelectionBrush");
        Grid.SetColumnSpan(overlay, content.ColumnDefinitions.Count);
        content.Children.Add(overlay);

        return content;
    }

    /// <summary>
    /// A new RelativeSource each time; it resolves to the nearest enclosing BinaryDiffView for a
    /// row's bindings.
    /// </summary>
    static RelativeSource SelectionSource() => new(RelativeSourceMode.FindAncestor)
    {
        AncestorType = typeof(BinaryDiffView)
    };

    /// <summary>
    /// Enough state to tell, on reattach, whether the document changed while detached; HasSelection
    /// separates a selection from a cursor-only state.
    /// </summary>
    sealed record DetachedByteSelection(
        PagedBinaryDiffVM Document,
        IReadOnlyList<DifferencePageRow> Rows,
        DifferencePageRow SelectedRow,
        long? FoundOffset,
        long Offset,
        bool FromSearch,
        bool HasSelection);

    /// <summary>
    /// A run of differing bytes in the loaded page: Start is the first offset and Length the count.
    /// </summary>
    internal sealed record PageDifferenceBlock(long Start, int Length);

    internal sealed record PageDifferenceRoot(IReadOnlyList<PageDifferenceBlock> Children);

    internal sealed record CompleteDifferenceRoot(IReadOnlyList<BinaryDifferenceBlock> Children);

    /// <summary>
    /// Paints behind one row's text: difference highlights, the selection fill and the cursor
    /// outline. Rectangles come from where the hex and ASCII text blocks sit relative to the layer.
    /// </summary>
    internal sealed class ComparisonByteLayer : Control
    {
        public static readonly StyledProperty<long?> SelectedByteOffsetProperty =
            AvaloniaProperty.Register<ComparisonByteLayer, long?>(nameof(SelectedByteOffset));

        public static readonly StyledProperty<IBrush> ActiveHighlightBrushProperty =
            AvaloniaProperty.Register<ComparisonByteLayer, IBrush>(nameof(ActiveHighlightBrush));

        public static readonly StyledProperty<IBrush> LeftPassiveBrushProperty =
            AvaloniaProperty.Register<ComparisonByteLayer, IBrush>(nameof(LeftPassiveBrush));

        public static readonly StyledProperty<IBrush> SelectionBrushProperty =
            AvaloniaProperty.Register<ComparisonByteLayer, IBrush>(nameof(SelectionBrush));

        /// <summary>
        /// Defaults to true, so a layer without a binding fills the selected cell as well as
        /// outlining it.
        /// </summary>
        public static readonly StyledProperty<bool> HasSelectionProperty =
            AvaloniaProperty.Register<ComparisonByteLayer, bool>(nameof(HasSelection), true);

        /// <summary>
        /// The cursor pen is a fixed colour and 2.5 thick, and does not change with the theme.
        /// </summary>
        internal static readonly Pen CursorPen = new(
            new SolidColorBrush(Color.Parse("#0078D4")), 2.5);

        private readonly DifferencePageRow _row;
        private readonly bool _left;
        private readonly TextBlock[] _hex;
        private readonly TextBlock[] _ascii;

        public long? SelectedByteOffset
        {
            get => GetValue(SelectedByteOffsetProperty);
            set => SetValue(SelectedByteOffsetProperty, value);
        }

        public IBrush ActiveHighlightBrush
        {
            get => GetValue(ActiveHighlightBrushProperty);
            set => SetValue(ActiveHighlightBrushProperty, value);
        }

        public IBrush LeftPassiveBrush
        {
            get => GetValue(LeftPassiveBrushProperty);
            set => SetValue(LeftPassiveBrushProperty, value);
        }

        public IBrush SelectionBrush
        {
            get => GetValue(SelectionBrushProperty);
            set => SetValue(SelectionBrushProperty, value);
        }

        public bool HasSelection
        {
            get => GetValue(HasSelectionProperty);
            set => SetValue(HasSelectionProperty, value);
        }

        /// <summary>
        /// BoundsProperty is included because cell rectangles depend on layout, so a resize must
        /// repaint.
        /// </summary>
        static ComparisonByteLayer()
        {
            AffectsRender<ComparisonByteLayer>(
                SelectedByteOffsetProperty,
                ActiveHighlightBrushProperty,
                LeftPassiveBrushProperty,
                SelectionBrushProperty,
                HasSelectionProperty,
                BoundsProperty);
        }

        internal ComparisonByteLayer(
            DifferencePageRow row, bool left, TextBlock[] hex, TextBlock[] ascii)
        {
            _row = row;
            _left = left;
            _hex = hex;
            _ascii = ascii;
        }

        /// <summary>
        /// Asks for no size, so the layer never enlarges the row; it takes its size from the grid
        /// cells it spans.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => default;

        /// <summary>Paints each byte's hex and ASCII cell: difference highlight, then the cursor.</summary>
        public override void Render(DrawingContext context)
        {
            for (var index = 0; index < _row.Cells.Count; index++)
            {
                var cell = _row.Cells[index];
                var selected = SelectedByteOffset == cell.Offset;
                // Each cell is painted twice, once for the hex column and once for the ASCII
                // column, with a corner radius of 2 for the cursor.
                Paint(context, CellRectangle(index, false), cell.IsDifferent, selected, 2);
                Paint(context, CellRectangle(index, true), cell.IsDifferent, selected, 2);
            }
        }

        /// <summary>
        /// Returns null for an index past the controls or when TranslatePoint finds no common
        /// visual ancestor. Otherwise the rectangle takes the cell's x and width and the layer's
        /// full height.
        /// </summary>
        internal Rect? CellRectangle(int index, bool ascii)
        {
            var controls = ascii ? _ascii : _hex;
            if ((uint)index >= (uint)controls.Length)
                return null;

            var point = controls[index].TranslatePoint(default, this);
            return point is { } translated
                ? new Rect(translated.X, 0, controls[index].Bounds.Width, Bounds.Height)
                : null;
        }

        private void Paint(DrawingContext context, Rect? rectangle, bool different,
            bool selected, double radius)
        {
            // Zero-sized or missing rectangles, such as before layout, are skipped.
            if (rectangle is not { Width: > 0, Height: > 0 } bounds)
                return;

            if (different)
            {
                // The left pane puts the passive brush under the active highlight; the right pane
                // paints only the active highlight.
                if (_left)
                    context.DrawRectangle(LeftPassiveBrush, null, bounds);
                context.DrawRectangle(ActiveHighlightBrush, null, bounds);
            }

            if (!selected)
                return;

            // The selection fill needs a real selection; the rounded cursor outline is drawn for
            // every selected cell, including cursor-only.
            if (HasSelection)
                context.DrawRectangle(SelectionBrush, null, bounds);

            context.DrawRectangle(null, CursorPen, bounds, radius, radius);
        }
    }

    /// <summary>
    /// Lays out the toolbar band left to right: grip, search buttons, first separator, a credit
    /// link that takes the leftover width, last separator. The options button is pinned to the
    /// right edge. When the band is too narrow for the search buttons, it hides them and the first
    /// separator and shows the flyout copies.
    /// </summary>
    private sealed class DiffToolbarPanel : Panel
    {
        readonly Control _grip;
        readonly Control _search;
        readonly Control _firstSeparator;
        readonly Control _credit;
        readonly Control _lastSeparator;
        readonly Control _navigation;
        readonly Control _overflowSearch;
        /// <summary>
        /// Width of the search buttons at their last measure while visible. It is kept because a
        /// hidden control measures as zero.
        /// </summary>
        double _searchWidth;

        public DiffToolbarPanel(
            Control grip,
            Control search,
            Control firstSeparator,
            Control credit,
            Control lastSeparator,
            Control navigation,
            Control overflowSearch)
        {
            _grip = grip;
            _search = search;
            _firstSeparator = firstSeparator;
            _credit = credit;
            _lastSeparator = lastSeparator;
            _navigation = navigation;
            _overflowSearch = overflowSearch;
            Children.Add(grip);
            Children.Add(search);
            Children.Add(firstSeparator);
            Children.Add(credit);
            Children.Add(lastSeparator);
            // The overflow panel is not added here, because it lives in the flyout.
            Children.Add(navigation);
        }

        /// <summary>
        /// The breakpoint is 15 + 0 + search width + 11 + 16 + 14. With search buttons measuring
        /// 120 it is 176, so at 170 pixels the search pair and first separator are hidden and the
        /// overflow pair is shown.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (_search.IsVisible)
            {
                _search.Measure(new(double.PositiveInfinity, 34));
                _searchWidth = _search.DesiredSize.Width;
            }

            const double commandBarWidth = 15;
            const double commandTrailingInset = 0;
            const double navigationWidth = 14;
            const double separatorWidth = 11;
            var interactionBreakpoint = commandBarWidth + commandTrailingInset + _searchWidth + separatorWidth + 16 + navigationWidth;
            var integrated = availableSize.Width >= interactionBreakpoint;
            _search.SetCurrentValue(IsVisibleProperty, integrated);
            _firstSeparator.SetCurrentValue(IsVisibleProperty, integrated);
            _overflowSearch.SetCurrentValue(IsVisibleProperty, !integrated);

            _grip.Measure(new(commandBarWidth, 36));
            _search.Measure(new(double.PositiveInfinity, 34));
            _firstSeparator.Measure(new(separatorWidth, 34));
            _lastSeparator.Measure(new(16, 34));
            _navigation.Measure(new(navigationWidth, 38));
            // Fixed parts first; the credit is measured against what remains, never less than
            // zero. The desired width includes the credit and the height is always 36.
            var width = commandBarWidth + _search.DesiredSize.Width +
                        _firstSeparator.DesiredSize.Width + 16 + _navigation.DesiredSize.Width;
            _credit.Measure(new(Math.Max(0, availableSize.Width - width), 34));
            return new(width + _credit.DesiredSize.Width, 36);
        }

        /// <summary>
        /// Children sit at y = 1 with the height less 2 pixels. The credit is clipped to the space
        /// left after fixed parts. The options button is placed 13 pixels from the right edge
        /// whatever x has reached, e.g. at 387 for a 400-pixel band.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            _grip.Arrange(new(0, 0, 15, finalSize.Height));
            var height = Math.Max(0, finalSize.Height - 2);
            var searchWidth = _search.DesiredSize.Width;
            var navigationWidth = _navigation.DesiredSize.Width;
            var creditWidth = Math.Min(_credit.DesiredSize.Width, Math.Max(
                0,
                finalSize.Width - 15 - searchWidth - _firstSeparator.DesiredSize.Width - 16 - navigationWidth));
            var x = 15d;

            void Place(Control control, double width)
            {
                control.Arrange(new(x, 1, width, height));
                x += width;
            }

            Place(_search, searchWidth);
            Place(_firstSeparator, _firstSeparator.DesiredSize.Width);
            Place(_credit, creditWidth);
            // The last separator gets a fixed 16-pixel slot that includes its margin.
            Place(_lastSeparator, 16);
            _navigation.Arrange(new(finalSize.Width - 13, -1, 14, 38));
            return finalSize;
        }
    }

    /// <summary>
    /// One TextBlock per cell showing this side's byte in two hex digits, or "--" when the byte is
    /// absent from this file. Brushes alternate by even or odd offset, and the metrics insert group
    /// spacers and set the row width.
    /// </summary>
    static StackPanel ByteCells(IReadOnlyList<DifferenceByteCell> cells, bool left, BinaryRowMetrics metrics)
    {
        var panel = new StackPanel
        {
            Name = "BinaryByteCells",
            Orientation = Orientation.Horizontal,
            Width = metrics.HexWidthFor(cells.Count)
        };
        for (var index = 0; index < cells.Count; index++)
        {
            var cell = cells[index];
            BinaryRowMetrics.AddGroupSpacer(panel, index);
            var text = new TextBlock
            {
                Name = "BinaryByteText",
                Text = (left ? cell.Left : cell.Right)?.ToString("X2") ?? "--",
                Width = metrics.CellWidth,
                FontFamily = ByteFont,
                TextAlignment = TextAlignment.Center,
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                ClipToBounds = false
            };
            text.UseResource(TextBlock.ForegroundProperty, cell.Offset % 2 == 0 ? "PelrelorHexByteBrush" : "PelrelorHexAlternateByteBrush");

            if (cell.IsDifferent)
            {
                ToolTip.SetTip(text, Strings.Shell_DiffDifferentByteTip);
            }

            panel.Children.Add(text);
        }

        return panel;
    }

    /// <summary>
    /// Font size 11 or less gets the muted class. The tooltip repeats the bound value, with the
    /// same format except for path properties. Format may be null, which binds the plain value.
    /// </summary>
    static TextBlock BoundText(string path, double size, string format = null)
    {
        var text = new TextBlock { FontSize = size, LineHeight = 16, Margin = new(4, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        text.Classes.Add(size <= 11 ? "muted" : "body");
        if (path == nameof(PagedBinaryDiffVM.LeftPath) || path == nameof(PagedBinaryDiffVM.RightPath))
        {
            text.Bind(ToolTip.TipProperty, new Binding(path));
        }
        else
        {
            text.Bind(ToolTip.TipProperty, new Binding(path) { StringFormat = format });
        }

        text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });

        return text;
    }

    /// <summary>
    /// Two-way binding, so typing updates JumpOffset or SearchOffset on the document directly.
    /// </summary>
    static TextBox Input(string path, string placeholder)
    {
        var input = new TextBox { PlaceholderText = placeholder, Width = 190, Height = 26, MinHeight = 26, Padding = new(5, 2), FontSize = 12, Margin = new Thickness(4, 0) };
        input.Classes.Add("code-editor");
        input.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });

        return input;
    }

    /// <summary>
    /// The command is bound by property name against the DataContext, so enabling follows the
    /// document command's CanExecute.
    /// </summary>
    static Button CommandButton(string label, string path)
    {
        var button = new Button { Content = label, Margin = new(5, 0), Height = 25, MinHeight = 25, Padding = new(7, 2), BorderThickness = new(1), FontSize = 12, FontWeight = FontWeight.Normal, UseLayoutRounding = false };
        button.UseResource(TemplatedControl.FontFamilyProperty, "PelrelorUiFont");
        button.Classes.Add("secondary");
        button.Classes.Add("compact");
        button.Bind(Button.CommandProperty, new Binding(path));

        return button;
    }

    /// <summary>
    /// Replaces the Separator template with a plain border filled by the group border brush, giving
    /// a 1-pixel vertical rule of the given height.
    /// </summary>
    static Separator DiffToolbarSeparator(
        string name,
        double height,
        Thickness margin)
    {
        var separator = new Separator
        {
            Name = name,
            Width = 1,
            Height = height,
            Margin = margin,
            Padding = default,
            BorderThickness = default,
            VerticalAlignment = VerticalAlignment.Top,
            UseLayoutRounding = false
        };
        separator.Template = new FuncControlTemplate<Separator>((_, _) =>
        {
            var line = new Border
            {
                UseLayoutRounding = false
            };
            line.UseResource(Border.BackgroundProperty, "PelrelorGroupBorderBrush");
            return line;
        });
        return separator;
    }

    /// <summary>
    /// The four hex strings are parsed here into brushes for one theme variant.
    /// </summary>
    private static ResourceDictionary DiffPalette(
        string path,
        string enabledButton,
        string disabledButton,
        string overflow)
    {
        return new()
        {
            ["BinaryDiffPathForeground"] = new SolidColorBrush(Color.Parse(path)),
            ["BinaryDiffButtonForeground"] = new SolidColorBrush(Color.Parse(enabledButton)),
            ["BinaryDiffDisabledButtonForeground"] = new SolidColorBrush(Color.Parse(disabledButton)),
            ["BinaryDiffOverflowForeground"] = new SolidColorBrush(Color.Parse(overflow))
        };
    }

    /// <summary>
    /// Applies the flat search-action theme to buttons with the diff-search-action class that are
    /// already present under the owner; buttons added later are not themed. The added styles give
    /// them the button foreground and, when disabled, keep full opacity and normal brushes with a
    /// dimmer foreground.
    /// </summary>
    private static void ApplySearchActionStyles(Control owner)
    {
        var template = CreateSearchActionTheme();
        foreach (var button in owner.GetLogicalDescendants()
            .OfType<Button>()
            .Where(static button => button.Classes.Contains("diff-search-action")))
            button.Theme = template;

        owner.Styles.Add(new Style(static selector =>
                selector.OfType<Button>()
                    .Class("diff-search-action"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("BinaryDiffButtonForeground")) }
            });

        owner.Styles.Add(new Style(static selector =>
                selector.OfType<Button>().Class("diff-search-action").Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PelrelorButtonBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PelrelorButtonBorderBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BinaryDiffDisabledButtonForeground"))
                }
            });

        // Targets the ActionBorder inside the template from CreateSearchActionTheme, so that the
        // disabled border background and brush match the enabled look.
        owner.Styles.Add(new Style(static selector =>
                selector.OfType<Button>().Class("diff-search-action").Class(":disabled")
                    .Template().OfType<Border>().Name("ActionBorder"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PelrelorButtonBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PelrelorButtonBorderBrush"))
                }
            });
    }

    /// <summary>
    /// A flat, square-cornered button theme with no focus adorner. Its template is a border around
    /// a content presenter, with an overlaid focus ring that appears only on keyboard focus.
    /// Disabled buttons keep opacity and brushes but switch foreground.
    /// </summary>
    private static ControlTheme CreateSearchActionTheme()
    {
        var theme = new ControlTheme(typeof(Button));

        theme.Setters.Add(
            new Setter(TemplatedControl.CornerRadiusProperty, default(CornerRadius)));
        theme.Setters.Add(
            new Setter(ContentControl.HorizontalContentAlignmentProperty,
                HorizontalAlignment.Center));
        theme.Setters.Add(
            new Setter(ContentControl.VerticalContentAlignmentProperty,
                VerticalAlignment.Center));
        theme.Setters.Add(
            new Setter(Control.FocusAdornerProperty, null));
        theme.Setters.Add(
            new Setter(TemplatedControl.BackgroundProperty,
                new DynamicResourceExtension("PelrelorButtonBrush")));
        theme.Setters.Add(
            new Setter(TemplatedControl.BorderBrushProperty,
                new DynamicResourceExtension("PelrelorButtonBorderBrush")));
        theme.Setters.Add(
            new Setter(TemplatedControl.ForegroundProperty,
                new DynamicResourceExtension("BinaryDiffButtonForeground")));

        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Button>((_, scope) =>
            {
                var content = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    RecognizesAccessKey = true,
                    Background = Brushes.Transparent,
                    Opacity = 1,
                    UseLayoutRounding = false
                };
                // Registers the presenter under its part name in the template scope so the Button
                // can find it.
                scope.Register(content.Name, content);
                content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(
                    ContentControl.ContentProperty));
                content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(
                    ContentControl.ContentTemplateProperty));
                content.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(
                    TemplatedControl.PaddingProperty));
                content.Bind(ContentPresenter.HorizontalContentAlignmentProperty,
                    new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                content.Bind(ContentPresenter.VerticalContentAlignmentProperty,
                    new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                content.Bind(ContentPresenter.ForegroundProperty,
                    new TemplateBinding(TemplatedControl.ForegroundProperty));

                var border = new Border
                {
                    Name = "ActionBorder",
                    Child = content,
                    UseLayoutRounding = false
                };
                border.Bind(Border.BackgroundProperty, new TemplateBinding(
                    TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(
                    TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(
                    TemplatedControl.BorderThicknessProperty));
                border.Bind(Border.CornerRadiusProperty, new TemplateBinding(
                    TemplatedControl.CornerRadiusProperty));

                var focusRing = new Border
                {
                    Name = "FocusRing",
                    BorderThickness = new(1),
                    Margin = new(2),
                    IsHitTestVisible = false,
                    UseLayoutRounding = false
                };
                focusRing.UseResource(Border.BorderBrushProperty, "PelrelorTextBrush");
                // Opacity 0 is set at template priority rather than locally. A local value would
                // block the :focus-visible style from showing the ring.
                focusRing.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);

                var root = new Grid { UseLayoutRounding = false };
                root.Children.Add(border);
                root.Children.Add(focusRing);
                return root;
            })));

        theme.Children.Add(new Style(static selector => selector.Nesting().Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d),
                new Setter(TemplatedControl.BackgroundProperty,
                    new DynamicResourceExtension("PelrelorButtonBrush")),
                new Setter(TemplatedControl.BorderBrushProperty,
                    new DynamicResourceExtension("PelrelorButtonBorderBrush")),
                new Setter(TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("BinaryDiffDisabledButtonForeground"))
            }
        });
        theme.Children.Add(new Style(static selector =>
                selector.Nesting().Class(":focus-visible").Template()
                    .OfType<Border>().Name("FocusRing"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 1d) }
            });

        return theme;
    }

    /// <summary>
    /// Wraps content in a horizontally scrolling viewer with a bottom border, so a wide row of
    /// controls scrolls instead of being clipped.
    /// </summary>
    static Border Toolbar(Control content)
    {
        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var border = new Border { Child = scroll, Padding = new Thickness(3, 1), BorderThickness = new Thickness(0, 0, 0, 1) };
        border.UseResource(Border.BorderBrushProperty, "PelrelorBorderBrush");
        return border;
    }
}
