/*
 * Builds a map-analysis view in code. It has an objects table bound to the view model's filtered
 * rows and selected row, a sections table below it that starts hidden, and an options flyout
 * holding a filter box, a show-sections check box and a summary. The flyout opens from the table's
 * context menu, and the context menu also opens on Shift+F10. While the view is attached to a
 * top-level, the flyout's size limits follow that window's bounds. On detach those bindings are
 * disposed and the menu and flyout are closed.
 */
using System.Collections;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ActiproSoftware.UI.Avalonia.Themes;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Models.MapModels;
using Lantevel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Avalonia.Views;

public sealed class MapAnalysisView : UserControl
{
    /// <summary>
    /// Created once in the constructor, attached to the objects grid, shown by the Options menu
    /// item and hidden when the view leaves the visual tree.
    /// </summary>
    private readonly Flyout _optionsFlyout;
    /// <summary>
    /// Starts capped at 360 by 480; BoundPopupToOwner replaces these caps with values derived from
    /// the owner's bounds.
    /// </summary>
    private readonly ScrollViewer _optionsViewport;
    /// <summary>
    /// Both binding handles are non-null only between BoundPopupToOwner and ReleasePopupOwner.
    /// </summary>
    private IDisposable? _popupWidthBinding;
    private IDisposable? _popupHeightBinding;

    public MapAnalysisView()
    {
        // Row 0 (star) takes the space the fixed-height section pane in row 1 (Auto) does not use.
        var root = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("*,Auto"),
            RowSpacing = 0
        };

        var objects = Table("MapObjects");
        // The file-name column starts pinned; the pin button in its header toggles this between 0
        // and 1.
        objects.FrozenColumnCount = 1;
        objects.Bind(DataGrid.ItemsSourceProperty, new Binding(nameof(MapAnalysisVM.FilteredObjects)));
        // Two-way, so a row the user picks is written to SelectedObject and a selection set by the
        // view model shows in the grid.
        objects.Bind(DataGrid.SelectedItemProperty, new Binding(nameof(MapAnalysisVM.SelectedObject))
        {
            Mode = BindingMode.TwoWay
        });
        // A template column has no binding to sort by, so SortMemberPath makes header sorting use
        // Name.
        objects.Columns.Add(new DataGridTemplateColumn
        {
            Header = Resource.FileName,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 160,
            SortMemberPath = nameof(MapObjectRow.Name),
            HeaderTemplate = new FuncDataTemplate<object>((header, _) =>
                FileNameHeader(objects, header)),
            CellTemplate = new FuncDataTemplate<MapObjectRow>((row, _) =>
            {
                // Long names are cut with an ellipsis rather than wrapped, which keeps every row
                // at the grid's fixed 24-pixel height.
                var text = new TextBlock
                {
                    Text = row?.Name,
                    FontSize = 12,
                    Margin = new Thickness(4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The template can be handed a null row; such a cell gets a blank text and no
                // tooltip.
                if (row is not null)
                    ToolTip.SetTip(text, $"{row.DisplayText}\n{row.Path}");
                return text;
            })
        });
        // Each of the three categories gets an address column followed by a size column; the
        // category names are inserted as fixed text into the localized format strings.
        objects.Columns.Add(AddressColumn(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Map_ColumnStartAddressOf,
            "ro code"),
            MemorySectionCategory.RoCode));
        objects.Columns.Add(SizeColumn(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Map_ColumnSizeOf,
            "ro code"),
            nameof(MapObjectRow.CodeBytes)));
        objects.Columns.Add(AddressColumn(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Map_ColumnStartAddressOf,
            "ro data"),
            MemorySectionCategory.RoData));
        objects.Columns.Add(SizeColumn(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Map_ColumnSizeOf,
            "ro data"),
            nameof(MapObjectRow.ReadOnlyBytes)));
        objects.Columns.Add(AddressColumn(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Map_ColumnStartAddressOf,
            "rw data"),
            MemorySectionCategory.RwData));
        objects.Columns.Add(SizeColumn(string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Map_ColumnSizeOf,
            "rw data"),
            nameof(MapObjectRow.ReadWriteBytes)));
        root.Children.Add(objects);

        // Hidden at first; its visibility is bound to the show-sections check box further down.
        var sectionPane = new Grid
        {
            Name = "MapSectionPane",
            Height = 120,
            IsVisible = false,
            RowDefinitions = RowDefinitions.Parse("20,*")
        };
        var title = WorkspaceDesign.Text(Strings.Macro_MapSelectedObjectSections, "body");
        title.FontSize = 12;
        title.Margin = new Thickness(4, 1);
        sectionPane.Children.Add(title);
        var sections = Table("MapSections");
        sections.Bind(DataGrid.ItemsSourceProperty, new Binding(nameof(MapAnalysisVM.Sections)));
        sections.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.Map_ColumnSection,
            Binding = new Binding(nameof(MapSectionRow.Name)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 140
        });
        sections.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.Map_ColumnCategory,
            Binding = new Binding(nameof(MapSectionRow.CategoryText)),
            SortMemberPath = nameof(MapSectionRow.Category),
            Width = DataGridLength.Auto
        });
        // Formats the address as eight upper-case hex digits, so 4096 is shown as 0x00001000.
        sections.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.Map_ColumnStartAddress,
            Binding = new Binding(nameof(MapSectionRow.Address)) { StringFormat = "0x{0:X8}" },
            Width = DataGridLength.Auto
        });
        sections.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.Map_ColumnSize,
            Binding = new Binding(nameof(MapSectionRow.Size)),
            Width = DataGridLength.Auto
        });
        sections.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.Map_ColumnRegion,
            Binding = new Binding(nameof(MapSectionRow.Region)),
            Width = DataGridLength.Auto
        });
        // The sections table sits under the 20-pixel title row of the pane, and the pane sits in
        // the root's Auto row.
        Grid.SetRow(sections, 1);
        sectionPane.Children.Add(sections);
        Grid.SetRow(sectionPane, 1);
        root.Children.Add(sectionPane);

        var options = new StackPanel
        {
            Name = "MapOptions",
            Spacing = 8,
            MaxWidth = 320,
            Margin = new Thickness(4)
        };
        // The options panel is shown in a flyout, so its DataContext is bound to this view's.
        // Otherwise the filter and summary bindings would have nothing to resolve against.
        options.Bind(DataContextProperty, new Binding("DataContext") { Source = this });
        var searchLabel = WorkspaceDesign.Text(Strings.Macro_MapSearchLabel, "body");
        searchLabel.FontSize = 12;
        options.Children.Add(searchLabel);
        // Typing here writes FilterText, which the view model uses for FilteredObjects.
        var filter = ViewFactory.Input(nameof(MapAnalysisVM.FilterText), Strings.Macro_MapFilterPlaceholder);
        filter.Name = "MapFilter";
        filter.Height = 26;
        filter.MinHeight = 26;
        filter.Padding = new Thickness(4, 2);
        filter.FontSize = 12;
        AutomationProperties.SetName(filter, Strings.Macro_MapFilterPlaceholder);
        options.Children.Add(filter);
        var showSections = new CheckBox
        {
            Name = "MapSectionOptions",
            Content = Strings.Macro_MapShowSections,
            IsChecked = false
        };
        // Binds the pane's visibility to the check box that lives in the flyout; the pane is
        // visible only while the box is checked.
        sectionPane.Bind(Visual.IsVisibleProperty, new Binding(nameof(CheckBox.IsChecked))
        {
            Source = showSections
        });
        options.Children.Add(showSections);
        var summary = new TextBlock
        {
            Name = "MapSummary",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        summary.Bind(TextBlock.TextProperty, new Binding(nameof(MapAnalysisVM.Summary)));
        summary.Bind(ToolTip.TipProperty, new Binding(nameof(MapAnalysisVM.Summary)));
        options.Children.Add(summary);
        // With horizontal scrolling disabled, the options are laid out to the viewport's width, so
        // the summary wraps; taller content scrolls vertically.
        _optionsViewport = new ScrollViewer
        {
            Name = "MapOptionsViewport",
            Content = options,
            MaxWidth = 360,
            MaxHeight = 480,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _optionsFlyout = new Flyout
        {
            Content = _optionsViewport,
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };
        objects.SetValue(FlyoutBase.AttachedFlyoutProperty, _optionsFlyout);
        var contextMenu = new ContextMenu { Name = "MapContextMenu" };
        var optionsItem = new MenuItem
        {
            Name = "MapOptionsMenu",
            Header = Strings.Macro_MapOptionsMenu
        };
        // The context menu is closed before the flyout is shown, so the menu does not stay open on
        // top of the flyout anchored to the grid.
        optionsItem.Click += (_, _) =>
        {
            contextMenu.Close();
            _optionsFlyout.ShowAt(objects);
        };
        contextMenu.Items.Add(optionsItem);
        objects.ContextMenu = contextMenu;
        // Gives keyboard users a Shift+F10 route to the context menu where the platform does not
        // provide one.
        objects.KeyUp += OnOptionsMenuKeyUp;
        // The help text names the ways to open the context menu, so screen readers can announce
        // how to reach the options.
        AutomationProperties.SetHelpText(objects, string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Macro_MapOptionsHelp,
            CommandKeys.ContextMenuWays(Strings.Macro_RightMouseButton)));
        Content = root;
        // Each attach rebinds the size caps to the current top-level.
        AttachedToVisualTree += (_, _) => BoundPopupToOwner();
        DetachedFromVisualTree += (_, _) =>
        {
            // Disposes the owner bindings so the detached view no longer tracks the old window. It
            // also closes any open menu or flyout.
            ReleasePopupOwner();
            contextMenu.Close();
            _optionsFlyout.Hide();
        };
    }

    /// <summary>
    /// Acts only on an unhandled Shift+F10 with no other modifiers, raised on a DataGrid. If the
    /// platform's open-context-menu gestures already match the key, it returns so the menu is not
    /// requested twice. Otherwise it raises ContextRequested on the grid, which opens its
    /// ContextMenu, and copies that event's handled state back to the key event.
    /// </summary>
    private static void OnOptionsMenuKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Handled ||
            e.Key != Key.F10 ||
            e.KeyModifiers != KeyModifiers.Shift ||
            sender is not DataGrid objects)
        {
            return;
        }

        // Without platform settings, hotkeys is null, the comparison is false and the fallback
        // request is raised.
        var hotkeys = objects.GetPlatformSettings()?.HotkeyConfiguration;
        if (hotkeys?.OpenContextMenu.Any(gesture => gesture.Matches(e)) == true)
            return;

        var request = new ContextRequestedEventArgs();
        objects.RaiseEvent(request);
        e.Handled = request.Handled;
    }

    /// <summary>
    /// Releases earlier bindings first so repeated attaches do not stack them. Each cap is the
    /// owner's size minus 40, clamped to between 0 and the default: a 300-wide window gives 260, a
    /// 30-wide one gives 0, and a 1000-wide one gives 360.
    /// </summary>
    private void BoundPopupToOwner()
    {
        ReleasePopupOwner();
        // Outside a top-level, no new bindings are made.
        if (TopLevel.GetTopLevel(this) is not { } owner)
            return;
        _popupWidthBinding = _optionsViewport.Bind(MaxWidthProperty, new Binding("Bounds.Width")
        {
            Source = owner,
            Converter = new FuncValueConverter<double, double>(width =>
                Math.Clamp(width - 40, 0, 360))
        });
        _popupHeightBinding = _optionsViewport.Bind(MaxHeightProperty, new Binding("Bounds.Height")
        {
            Source = owner,
            Converter = new FuncValueConverter<double, double>(height =>
                Math.Clamp(height - 40, 0, 480))
        });
    }

    /// <summary>
    /// The null-conditional disposes make a repeated call do nothing.
    /// </summary>
    private void ReleasePopupOwner()
    {
        _popupWidthBinding?.Dispose();
        _popupWidthBinding = null;
        _popupHeightBinding?.Dispose();
        _popupHeightBinding = null;
    }

    /// <summary>
    /// Shared setup for both tables. Columns are added by the caller, since auto-generation is off,
    /// and the background, text and border brushes are looked up by resource key.
    /// </summary>
    private static DataGrid Table(string name)
    {
        var grid = new DataGrid
        {
            Name = name,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            CanUserResizeColumns = true,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            RowHeight = 24,
            MinHeight = 32
        };
        WorkspaceDesign.UseResource(grid, TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
        WorkspaceDesign.UseResource(grid, TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        WorkspaceDesign.UseResource(grid, TemplatedControl.BorderBrushProperty, "PelrelorBorderBrush");
        return grid;
    }

    /// <summary>
    /// Shows the named row property through a plain binding with no format string.
    /// </summary>
    private static DataGridTextColumn SizeColumn(string header, string property) => new()
    {
        Header = header,
        Binding = new Binding(property),
        Width = DataGridLength.Auto,
        MinWidth = 90
    };

    /// <summary>
    /// Builds the file-name header: a pin button docked right and the header text filling the rest.
    /// The button shows and toggles whether the first column is frozen.
    /// </summary>
    private static Control FileNameHeader(DataGrid objects, object? header)
    {
        var panel = new DockPanel();
        var pin = new Button
        {
            Name = "MapFileNamePin",
            Content = string.Empty,
            Padding = new Thickness(1),
            MinHeight = 0,
            MinWidth = 0,
            Margin = new Thickness(3, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = true
        };
        WorkspaceDesign.UseResource(
            pin,
            StyledElement.ThemeProperty,
            ControlThemeKind.IconButtonSmallCompact.ToResourceKey());
        // PropertyChanged fires for every grid property, so only FrozenColumnCount changes refresh
        // the pin.
        EventHandler<AvaloniaPropertyChangedEventArgs> updatePin = (_, args) =>
        {
            if (args.Property == DataGrid.FrozenColumnCountProperty)
                UpdatePin();
        };
        // Shows a closed lock while a column is frozen and an open lock otherwise. The tooltip and
        // automation name describe what a click will do: unpin when pinned, pin when not.
        void UpdatePin()
        {
            var frozen = objects.FrozenColumnCount > 0;
            WorkspaceDesign.UseResource(
                pin,
                ContentControl.ContentTemplateProperty,
                (frozen
                    ? GlyphTemplateKind.LockClosed
                    : GlyphTemplateKind.LockOpen).ToResourceKey());
            var label = frozen ? Strings.Macro_MapUnpinFirstColumn : Strings.Macro_MapPinFirstColumn;
            ToolTip.SetTip(pin, label);
            AutomationProperties.SetName(pin, label);
        }
        // The grid handler is subscribed only while the pin is in the visual tree. Refreshing on
        // attach picks up any freeze change made while it was detached.
        pin.AttachedToVisualTree += (_, _) =>
        {
            objects.PropertyChanged += updatePin;
            UpdatePin();
        };
        pin.DetachedFromVisualTree += (_, _) => objects.PropertyChanged -= updatePin;
        pin.Click += (_, args) =>
        {
            // Before freezing, the file-name column, which is the first one added, is moved back
            // to display position 0. The single frozen column is the leftmost displayed one, so
            // this keeps it the file-name column after the user reorders columns.
            if (objects.FrozenColumnCount == 0)
                objects.Columns[0].DisplayIndex = 0;
            // SetCurrentValue toggles 0 and 1 without replacing the property's value priority.
            objects.SetCurrentValue(DataGrid.FrozenColumnCountProperty,
                objects.FrozenColumnCount > 0 ? 0 : 1);
            // Marks the click handled so it goes no further up the header.
            args.Handled = true;
        };
        // Runs once at build time so the pin has a glyph and label before it is attached.
        UpdatePin();
        DockPanel.SetDock(pin, Dock.Right);
        panel.Children.Add(pin);
        panel.Children.Add(new TextBlock
        {
            Text = header?.ToString(),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// Sorts rows by the lowest address among their sections of one category. It compares the hex
    /// text of those addresses with a current-culture string comparison; null items sort first, and
    /// rows with no section of the category use the key "-".
    /// </summary>
    private sealed class AddressComparer(MemorySectionCategory category) : IComparer
    {
        public int Compare(object? left, object? right)
        {
            if (ReferenceEquals(left, right))
                return 0;
            if (left is null)
                return -1;
            if (right is null)
                return 1;
            // Every non-null item is cast to MapObjectRow.
            return StringComparer.CurrentCulture.Compare(
                Key((MapObjectRow)left), Key((MapObjectRow)right));
        }

        /// <summary>
        /// For RoCode sections at 0x2000 and 0x1000, the loop keeps 0x1000. Sections of other
        /// categories are ignored.
        /// </summary>
        private string Key(MapObjectRow row)
        {
            uint? address = null;
            foreach (var section in row.Sections)
            {
                if (section.Category == category &&
                    (address is null || section.Address < address.Value))
                {
                    address = section.Address;
                }
            }
            return address?.ToPrefixedHexString() ?? "-";
        }
    }

    /// <summary>
    /// The cell shows the lowest address among the row's sections of the given category, for
    /// example 0x08000400, or "-" when there are none. Sorting goes through AddressComparer,
    /// because the template column has no binding to sort on.
    /// </summary>
    private static DataGridTemplateColumn AddressColumn(
        string header,
        MemorySectionCategory category) => new()
        {
            Header = header,
            Width = DataGridLength.Auto,
            MinWidth = 160,
            CanUserSort = true,
            CustomSortComparer = new AddressComparer(category),
            CellTemplate = new FuncDataTemplate<MapObjectRow>((row, _) =>
            {
                // A null row leaves values null, which shows "-".
                var values = row?.Sections.Where(section =>
                    section.Category == category).ToArray();
                return new TextBlock
                {
                    Text = values is { Length: > 0 }
                        ? $"0x{values.Min(section => section.Address):X8}"
                        : "-",
                    FontSize = 12,
                    Margin = new Thickness(4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
            })
        };
}
