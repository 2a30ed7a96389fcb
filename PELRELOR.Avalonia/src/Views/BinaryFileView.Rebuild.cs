/*
 * Rebuilds the whole binary document view in code each time it is called. It first drops every
 * cached control, selection and editing value left from the previous document, and it leaves the
 * view empty unless the DataContext is a PagedBinaryFileVM. For a matching document it builds a
 * five-row grid holding a toolbar with flyouts, a hex row list inside a BinaryDataPane, a status
 * bar, save and busy metadata, and error text. Most controls bind to view-model properties by
 * name, with no explicit source, so they resolve against the inherited DataContext. Document
 * subscriptions are removed before any field is cleared and added back only after Content holds
 * the new grid.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl
{
    private void Rebuild()
    {
        // Editing state and the document subscription are torn down before _document is set to
        // null below, so both calls still run while the field holds the previous view model.
        ResetEditingState();
        UnsubscribeDocument();
        _document = null;
        _rows = null;
        _dataPane = null;
        _fontFamilyInput = null;
        _fontSizeInput = null;
        // The old status bar's selection is cleared before the reference is dropped, because that
        // bar is discarded with the old grid.
        _statusBar?.SetSelection(null);
        _statusBar = null;
        _hasStatusSelection = false;
        _detachedSelection = null;
        _presentedRows = null;
        _initialCursorRows = null;
        SelectedByteOffset = null;
        ByteSelectionOffset = null;

        // A null DataContext or any other view model leaves the view empty, and every field stays
        // at the cleared values set above.
        if (DataContext is not PagedBinaryFileVM document)
        {
            Content = null;
            return;
        }

        _document = document;
        _presentedRows = document.Rows;
        _initialCursorRows = document.Rows;
        // The row metrics depend on the editor font, the file length and the bytes per line, and
        // the same instance is handed to the BinaryDataPane below.
        _rowMetrics = BinaryRowMetrics.Create(EditorFontFamily, document.Length,
            EditorFontSize, document.BytesPerLine);
        // Row 0 is a fixed 30-pixel toolbar and row 1, the data pane, takes the remaining height.
        // Rows 2 to 4 (status bar, save metadata, error text) take only the height they need.
        var root = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("30,*,Auto,Auto,Auto"),
            UseLayoutRounding = false
        };

        var pageToolbar = new StackPanel { Orientation = Orientation.Horizontal };
        pageToolbar.Children.Add(CommandButton(Strings.Shell_BinaryPreviousPage, nameof(document.PreviousPageCommand)));
        pageToolbar.Children.Add(CommandButton(Strings.Shell_BinaryNextPage, nameof(document.NextPageCommand)));
        var offsetInput = BoundInput(nameof(document.JumpOffset), Strings.Shell_BinaryOffsetPlaceholder);
        offsetInput.Width = 190;
        pageToolbar.Children.Add(offsetInput);
        pageToolbar.Children.Add(CommandButton(Strings.Shell_BinaryGo, nameof(document.JumpCommand)));
        var pageSizeLabel = WorkspaceDesign.Text(Strings.Shell_BinaryPageSize, "label");
        pageSizeLabel.VerticalAlignment = VerticalAlignment.Center;
        pageToolbar.Children.Add(pageSizeLabel);
        var pageSize = new ComboBox
        {
            ItemsSource = new[] { 256, 512, 1024, 2048, 4096 },
            SelectedItem = document.PageSize,
            Width = 86,
            MinHeight = 26,
            Height = 26,
            Padding = new Thickness(4, 2),
            FontSize = 12
        };
        // The binding is one-way, so picking an item never writes PageSize directly. A change goes
        // through ChangePageSizeAsync in the SelectionChanged handler instead.
        pageSize.Bind(IsEnabledProperty, new global::Avalonia.Data.Binding(nameof(document.CanNavigate)));
        pageSize.Bind(SelectingItemsControl.SelectedItemProperty,
            new global::Avalonia.Data.Binding(nameof(document.PageSize))
            {
                Mode = global::Avalonia.Data.BindingMode.OneWay
            });
        // The resizing flag is shared by the handler below and blocks re-entry while a resize is
        // awaited or while the finally block resets the selection.
        var resizing = false;
        pageSize.SelectionChanged += async (_, _) =>
        {
            // The handler returns early for non-int selections and for reselecting the current
            // size. This also makes the SelectionChanged raised by the reset in finally a no-op.
            if (resizing || pageSize.SelectedItem is not int pageBytes || pageBytes == document.PageSize)
                return;
            resizing = true;
            try { await document.ChangePageSizeAsync(pageBytes); }
            catch (Exception exception) { document.ErrorText = exception.Message; }
            finally
            {
                // SetCurrentValue re-syncs the combo box with the document's actual size without
                // removing the one-way binding. For example, picking 1024 while PageSize is 512
                // snaps back to 512 if the change throws.
                pageSize.SetCurrentValue(SelectingItemsControl.SelectedItemProperty, document.PageSize);
                resizing = false;
            }
        };
        pageToolbar.Children.Add(pageSize);
        // Each toolbar child gets the same 8-pixel right margin, and this includes the page-size
        // combo box added just above.
        foreach (var control in pageToolbar.Children.OfType<Control>())
            control.Margin = new Thickness(0, 0, 8, 0);

        var toolbarItems = new StackPanel
        {
            Name = "BinaryToolbarItems",
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 1),
            UseLayoutRounding = false
        };
        var navigationTools = new StackPanel { Spacing = 8 };
        navigationTools.Children.Add(Toolbar(pageToolbar));
        var navigationScroll = new ScrollViewer
        {
            Content = navigationTools,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // The flyout width follows the view's width minus 40, clamped to 0..430. A 500-wide view
        // gives 430 and a 30-wide view gives 0.
        navigationScroll.Bind(Layoutable.WidthProperty, new global::Avalonia.Data.Binding("Bounds.Width")
        {
            Source = this,
            Converter = new global::Avalonia.Data.Converters.FuncValueConverter<double, double>(width =>
                Math.Clamp(width - 40.0, 0.0, 430.0))
        });
        // The flyout height is capped at the view's height minus 40, never below zero, so the
        // vertical scroll bar appears before the flyout outgrows the view.
        navigationScroll.Bind(Layoutable.MaxHeightProperty, new global::Avalonia.Data.Binding("Bounds.Height")
        {
            Source = this,
            Converter = new global::Avalonia.Data.Converters.FuncValueConverter<double, double>(height =>
                Math.Max(0, height - 40.0))
        });
        var navigationOptions = new Button
        {
            Name = "BinaryNavigationOptions",
            Content = Strings.Shell_BinaryViewOptions,
            MinWidth = 50,
            MinHeight = 24,
            Height = 24,
            Padding = new Thickness(2),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 4, 0),
            FontSize = 12,
            Flyout = new Flyout { Content = navigationScroll },
            UseLayoutRounding = false
        };
        // The options button shows an icon beside its string label. Recycling is off, so each use
        // of the template creates a new panel.
        navigationOptions.ContentTemplate = new FuncDataTemplate<string>((label, _) =>
        {
            var content = new global::Avalonia.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            content.Children.Add(WorkspaceDesign.Icon("Options", 16));
            var text = new TextBlock
            {
                Text = label,
                FontSize = 12,
                TextWrapping = global::Avalonia.Media.TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            WorkspaceDesign.UseResource(text, TextBlock.FontFamilyProperty, "PelrelorUiFont");
            content.Children.Add(text);
            return content;
        }, supportsRecycling: false);
        navigationOptions.Classes.Add("ghost");
        // Each BinaryPageRow is drawn by BuildRow, and recycling is turned off for that template
        // as well.
        var rows = new ListBox
        {
            Focusable = true,
            FontFamily = EditorFontFamily,
            FontSize = EditorFontSize,
            FontWeight = FontWeight.Medium,
            MinHeight = 32,
            UseLayoutRounding = false,
            ItemTemplate = new FuncDataTemplate<BinaryPageRow>((row, _) => BuildRow(row!), supportsRecycling: false)
        };
        rows.Classes.Add("hex-rows");
        rows.Classes.Add("hex-byte-selection");
        _rows = rows;
        WorkspaceDesign.UseResource(rows, BackgroundProperty, "PelrelorHexBackgroundBrush");
        WorkspaceDesign.UseResource(rows, ForegroundProperty, "PelrelorHexByteBrush");
        // Rows and SelectedRow come from the document, and the two-way selection binding keeps the
        // list's selected row and the view model in step in both directions.
        rows.Bind(ItemsControl.ItemsSourceProperty, new global::Avalonia.Data.Binding(nameof(document.Rows)));
        rows.Bind(SelectingItemsControl.SelectedItemProperty,
            new global::Avalonia.Data.Binding(nameof(document.SelectedRow)) { Mode = global::Avalonia.Data.BindingMode.TwoWay });
        ScrollViewer.SetHorizontalScrollBarVisibility(rows, ScrollBarVisibility.Auto);
        rows.Name = "BinaryRows";
        rows.BorderThickness = default;
        rows.Padding = new Thickness(0, 2, 0, 0);
        rows.Styles.Add(new Style(selector => selector.OfType<ListBoxItem>())
        {
            Setters = { new Setter(PaddingProperty, new Thickness(0, 2)) }
        });
        // The key, text-input and pointer-move handlers are registered for the tunnel phase. They
        // therefore see input on the ListBox before its item containers do.
        rows.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        rows.AddHandler(TextInputEvent, HandleEditorText, RoutingStrategies.Tunnel);
        rows.AddHandler(PointerMovedEvent, HandleSelectionDrag, RoutingStrategies.Tunnel);
        // Losing pointer capture for any reason ends a drag selection, even when no release event
        // arrives.
        rows.PointerCaptureLost += (_, _) => _dragSelecting = false;
        rows.AddHandler(PointerReleasedEvent, (_, args) =>
        {
            // A release only ends a drag and releases capture when a drag selection is in
            // progress. Otherwise the event passes through untouched.
            if (!_dragSelecting)
                return;
            _dragSelecting = false;
            args.Pointer.Capture(null);
        }, RoutingStrategies.Tunnel);
        rows.ContextMenu = CreateEditingMenu(document);
        var dataPane = new BinaryDataPane(rows, _rowMetrics, EditorFontFamily, 0);
        _dataPane = dataPane;
        // Single throws unless the data pane holds exactly one StackPanel named BinaryHeaderCells.
        // The header cells are its TextBlock children, one per column.
        var headerCells = dataPane.GetLogicalDescendants().OfType<StackPanel>()
            .Single(panel => panel.Name == "BinaryHeaderCells").Children.OfType<TextBlock>().ToArray();
        for (var column = 0; column < headerCells.Length; column++)
        {
            // The loop variable is copied because a for-loop variable is shared by all closures.
            // Without the copy, every converter would compare against the final column count.
            var currentColumn = column;
            var headerCell = headerCells[column];
            headerCell.Bind(TextBlock.FontWeightProperty,
                new global::Avalonia.Data.Binding(nameof(ByteSelectionOffset))
                {
                    // A header cell turns bold when the selected offset falls in its column. With
                    // 16 bytes per line and offset 37, 37 % 16 = 5 makes cell 5 bold, and a null
                    // offset leaves every cell normal.
                    RelativeSource = SelectionSource(),
                    Converter = new global::Avalonia.Data.Converters.FuncValueConverter<long?, FontWeight>(position =>
                        position is { } value && value % document.BytesPerLine == currentColumn
                            ? FontWeight.Bold : FontWeight.Normal)
                });
        }
        Grid.SetRow(dataPane, 1);
        root.Children.Add(dataPane);

        var patchToolbar = new WrapPanel { Orientation = Orientation.Horizontal };
        var patchOffsetLabel = WorkspaceDesign.Text(Strings.Shell_BinaryEditOffset, "label");
        patchOffsetLabel.VerticalAlignment = VerticalAlignment.Center;
        patchToolbar.Children.Add(patchOffsetLabel);
        var addressInput = BoundInput(nameof(document.EditOffsetText), Strings.Shell_BinaryBytePositionPlaceholder);
        addressInput.Width = 190;
        patchToolbar.Children.Add(addressInput);
        var byteInput = BoundInput(nameof(document.EditByteText), "FF");
        byteInput.Width = 70;
        // The byte field accepts at most two characters, matching the width of its FF placeholder.
        byteInput.MaxLength = 2;
        patchToolbar.Children.Add(byteInput);
        patchToolbar.Children.Add(CommandButton(Strings.Shell_BinaryApplyByte, nameof(document.ApplyPatchCommand)));
        patchToolbar.Children.Add(CommandButton(Strings.Shell_BinaryDiscardChanges, nameof(document.DiscardChangesCommand)));
        patchToolbar.Children.Add(BoundText(nameof(document.DraftByteCount), 11, Strings.Shell_BinaryChangedBytes));
        var toolbarSaveAs = new Button
        {
            Content = Strings.Shell_BinarySaveAs,
            Classes = { "secondary", "compact" },
            MinHeight = 26,
            Padding = new Thickness(7, 2),
            FontSize = 12
        };
        toolbarSaveAs.Bind(InputElement.IsEnabledProperty,
            new global::Avalonia.Data.Binding(nameof(document.CanNavigate)));
        // Save As opens a file picker and writes the document to the chosen local path. Any
        // failure other than cancellation is reported through the document's ErrorText.
        toolbarSaveAs.Click += async (_, _) =>
        {
            try
            {
                var top = TopLevel.GetTopLevel(this);
                if (top is null)
                    return;
                using var target = await top.StorageProvider.SaveFilePickerAsync(new()
                {
                    Title = Strings.Shell_BinarySaveAsDialogTitle,
                    SuggestedFileName = Path.GetFileNameWithoutExtension(document.SourcePath) +
                        (document.IsIntelHex ? "-decoded.bin" : "-edited" + Path.GetExtension(document.SourcePath))
                });
                // These checks run again after the picker returns, because the view may have been
                // rebuilt for another document, detached, or started a busy operation while the
                // dialog was open.
                if (target is null || !ReferenceEquals(_document, document) || !this.IsAttachedToVisualTree() || document.IsBusy)
                    return;
                // Locations without a local path raise NotSupportedException, which the general
                // catch below turns into ErrorText.
                var localPath = target.TryGetLocalPath() ?? throw new NotSupportedException(Strings.Shell_BinarySaveLocalOnly);
                await document.SaveAsAsync(localPath!);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { document.ErrorText = exception.Message; }
        };
        patchToolbar.Children.Add(toolbarSaveAs);
        foreach (var control in patchToolbar.Children.OfType<Control>())
            control.Margin = new Thickness(0, 0, 6, 6);

        var editScroll = new ScrollViewer
        {
            Content = patchToolbar,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // The edit flyout uses the same width and height limits as the navigation flyout above.
        editScroll.Bind(Layoutable.WidthProperty, new global::Avalonia.Data.Binding("Bounds.Width")
        {
            Source = this,
            Converter = new global::Avalonia.Data.Converters.FuncValueConverter<double, double>(width =>
                Math.Clamp(width - 40.0, 0.0, 430.0))
        });
        editScroll.Bind(Layoutable.MaxHeightProperty, new global::Avalonia.Data.Binding("Bounds.Height")
        {
            Source = this,
            Converter = new global::Avalonia.Data.Converters.FuncValueConverter<double, double>(height =>
                Math.Max(0, height - 40.0))
        });
        var editOptions = new Button
        {
            Name = "BinaryEditOptions",
            Content = Strings.Shell_BinaryEditBytesMenu,
            MinHeight = 26,
            Height = 26,
            Padding = new Thickness(5, 2),
            FontSize = 12,
            Flyout = new Flyout { Content = editScroll }
        };
        editOptions.Classes.Add("ghost");
        // The edit-bytes button is placed inside the navigation flyout rather than on the main
        // toolbar, so its own flyout opens from within that one.
        navigationTools.Children.Add(editOptions);

        // The editing options are appended to the navigation flyout. On the visible toolbar, the
        // font options come first, followed by the navigation options button.
        AddEditingOptions(navigationTools, document, dataPane);
        toolbarItems.Children.Add(CreateFontOptions(document));
        toolbarItems.Children.Add(navigationOptions);

        var binaryAcknowledgement = new WpfTextBlock
        {
            Text = Strings.Shell_BinaryAcknowledgement,
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            TextWrapping = global::Avalonia.Media.TextWrapping.NoWrap,
            TextDecorations = global::Avalonia.Media.TextDecorations.Underline,
            MatchWpfLineMetrics = true,
            ClipToBounds = false
        };
        WorkspaceDesign.UseResource(binaryAcknowledgement, TextBlock.FontFamilyProperty, "PelrelorUiFont");
        var binaryAcknowledgementLink = new HyperlinkButton
        {
            Name = "BinaryAcknowledgementLink",
            Content = binaryAcknowledgement,
            NavigateUri = new Uri("https://hexeditor-credits.example/"),
            Padding = default,
            BorderThickness = default,
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            VerticalContentAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        binaryAcknowledgementLink.Classes.Add("start-link");
        // The chrome row has four columns: a 15-pixel grip, the toolbar items, an 11-pixel
        // separator column, and the acknowledgement link, which takes the remaining width.
        var chromeRow = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("15,Auto,11,*"),
            ClipToBounds = true,
            UseLayoutRounding = false
        };
        chromeRow.Children.Add(new WpfToolbarGrip
        {
            Name = "BinaryToolbarGrip",
            Margin = new Thickness(2, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        });
        Grid.SetColumn(toolbarItems, 1);
        chromeRow.Children.Add(toolbarItems);
        var toolbarSeparator = new Separator
        {
            Name = "BinaryToolbarSeparator",
            Width = 1,
            Height = 24,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = default,
            BorderThickness = default,
            VerticalAlignment = VerticalAlignment.Center,
            UseLayoutRounding = false,
            Template = new FuncControlTemplate<Separator>((_, _) =>
            {
                var separator = new Border { UseLayoutRounding = false };
                WorkspaceDesign.UseResource(separator, Border.BackgroundProperty, "PelrelorGroupBorderBrush");
                return separator;
            })
        };
        Grid.SetColumn(toolbarSeparator, 2);
        chromeRow.Children.Add(toolbarSeparator);
        Grid.SetColumn(binaryAcknowledgementLink, 3);
        chromeRow.Children.Add(binaryAcknowledgementLink);
        var toolbarChrome = new Border
        {
            Name = "BinaryToolbarChrome",
            Child = chromeRow,
            Margin = new Thickness(1, 1, 0, 1),
            BorderThickness = new Thickness(1),
            UseLayoutRounding = false
        };
        WorkspaceDesign.UseResource(toolbarChrome, Border.BackgroundProperty, "PelrelorToolbarBrush");
        WorkspaceDesign.UseResource(toolbarChrome, Border.BorderBrushProperty, "PelrelorToolbarBrush");
        var toolbar = new Border { Child = toolbarChrome, UseLayoutRounding = false };
        WorkspaceDesign.UseResource(toolbar, Border.BackgroundProperty, "PelrelorToolbarBrush");
        // The toolbar sets no Grid.Row, so it lands in row 0, the 30-pixel row.
        root.Children.Add(toolbar);
        var status = new BinaryStatusBar("Binary", EditorFontFamily,
            26, document.SourcePath,
            document.Length, document.IsReadOnly);
        // The status bar is stored before UpdateFooterFont runs, so the font update applies to
        // this new bar and not the discarded one.
        _statusBar = status;
        status.BytesPerLineText.Text = string.Format(CultureInfo.CurrentCulture, Strings.Hex_StatusBytesPerLine, document.BytesPerLine);
        UpdateFooterFont();
        Grid.SetRow(status, 2);
        root.Children.Add(status);

        var diskMetadata = new StackPanel { Spacing = 2, Margin = new Thickness(4, 0) };
        // On macOS the redo key shown in the tip comes from the redo gesture. On other platforms
        // it is the literal "Y".
        var redoKey = DesktopPlatform.IsMacOS ? CommandKeys.Text(CommandKeys.RedoGesture) : "Y";
        var editingTip = string.Format(CultureInfo.CurrentCulture, Strings.Shell_BinaryEditingTip,
            CommandKeys.WithModifiers(KeyModifiers.Shift, Strings.Shell_BinaryArrowKeys),
            CommandKeys.Text(Key.C, KeyModifiers.None),
            CommandKeys.Text(Key.Z, KeyModifiers.None),
            redoKey,
            CommandKeys.Text(Key.F, KeyModifiers.None));
        // The formatted editing tip, listing the shifted arrow keys and the C, Z, redo and F keys,
        // becomes the tooltip of the edit-bytes button.
        ToolTip.SetTip(editOptions, editingTip);
        var lastSaved = BoundText(nameof(document.LastSavedPath), 11, Strings.Shell_BinaryLastSaved);
        // The last-saved line stays hidden while LastSavedPath is null or empty.
        lastSaved.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding(nameof(document.LastSavedPath))
        {
            Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty
        });
        diskMetadata.Children.Add(lastSaved);
        var busyIndicator = new ProgressBar { IsIndeterminate = true, Height = 2 };
        busyIndicator.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding(nameof(document.IsBusy)));
        diskMetadata.Children.Add(busyIndicator);
        Grid.SetRow(diskMetadata, 3);
        root.Children.Add(diskMetadata);

        // The error text swaps the muted class for the error class and wraps to at most two lines.
        // It is visible only while ErrorText is non-empty.
        var error = BoundText(nameof(document.ErrorText), 12, null);
        error.Classes.Remove("muted");
        error.Classes.Add("error");
        error.TextWrapping = TextWrapping.Wrap;
        error.MaxLines = 2;
        error.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding(nameof(document.ErrorText))
        {
            Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty
        });
        Grid.SetRow(error, 4);
        root.Children.Add(error);
        // The new grid replaces Content before SubscribeDocument, so document events that arrive
        // after subscription always find the rebuilt controls in place.
        Content = root;
        SubscribeDocument();
    }
}
