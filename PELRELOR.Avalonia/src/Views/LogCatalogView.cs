/*
 * Shows a catalog view model's local log files in a tree grouped by modification date. The filter,
 * refresh and open controls sit in a flyout, which is opened from an item in the tree's context
 * menu; Shift+F10 can also raise that menu. The constructor builds the controls and binds them to
 * the view model. Attaching to the visual tree sizes the flyout to the window and subscribes to
 * the catalog's entry collection and property changes, and detaching undoes both. Every entry
 * change rebuilds the tree through GroupEntries, and a per-bucket expansion set keeps groups open
 * or closed across rebuilds and container reuse.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.ViewModel.ToolWindowViewModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace PELRELOR.Avalonia.Views;

public sealed class LogCatalogView : UserControl
{
    /// <summary>
    /// Source of the entries, the selection, the category and filter values, and the commands that
    /// every binding below reads.
    /// </summary>
    private readonly LocalLogCatalogVM _catalog;
    private readonly TreeView _tree;
    private readonly Flyout _operationsFlyout;
    private readonly ScrollViewer _operationsViewport;
    /// <summary>
    /// Subscriptions created by BoundPopupToOwner; they are disposed on detach and before each
    /// rebind.
    /// </summary>
    private IDisposable? _popupWidthBinding;
    private IDisposable? _popupHeightBinding;
    /// <summary>
    /// True only while attached; it decides whether newly prepared group containers are tracked for
    /// expansion changes.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Set during RebuildTree so that selection and expansion events raised by replacing the items
    /// are not written back.
    /// </summary>
    private bool _updatingTree;
    /// <summary>
    /// Buckets whose group should show expanded; it starts with every bucket, so all groups open
    /// the first time.
    /// </summary>
    private readonly HashSet<LogDateBucket> _expandedGroups =
        new(Enum.GetValues<LogDateBucket>());
    /// <summary>
    /// Realized group containers and the bucket each one currently shows, so a user toggle can be
    /// mapped back into _expandedGroups.
    /// </summary>
    private readonly Dictionary<TreeViewItem, LogDateBucket> _trackedGroups =
        new();

    public LogCatalogView(LocalLogCatalogVM catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
        DataContext = catalog;
        var content = new Grid { RowDefinitions = RowDefinitions.Parse("*,Auto") };
        // The operations grid is hosted in the flyout rather than in Content, so its DataContext
        // is bound to this control's explicitly.
        var operations = new Grid
        {
            Name = "LogOperations", Margin = new Thickness(2), RowDefinitions = RowDefinitions.Parse("Auto,Auto"),
            RowSpacing = 2,
            [!StyledElement.DataContextProperty] = new Binding("DataContext") { Source = this }
        };
        var filters = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("92,*,Auto"), ColumnSpacing = 3 };
        // Items are Choice wrappers around a category and its label; SelectedValueBinding "Value"
        // makes SelectedValue the raw category, so it can bind two-way to SelectedCategory, while
        // the item template shows the choice's ToString.
        var category = new ComboBox
        {
            Name = "LogCategory", Height = 26, MinHeight = 26, Padding = new Thickness(4, 2), FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = catalog.Categories.Select(category =>
                new ViewFactory.Choice<LocalLogCategory>(category, CategoryLabel(category))).ToArray(),
            SelectedValueBinding = new Binding("Value"),
            ItemTemplate = new FuncDataTemplate<object>((choice, _) =>
                new TextBlock
                {
                    Text = choice?.ToString(), TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                })
        };
        category[!SelectingItemsControl.SelectedValueProperty] = new Binding("SelectedCategory") { Mode = BindingMode.TwoWay };
        filters.Children.Add(category);
        var filter = new TextBox
        {
            Name = "LogFilter", PlaceholderText = Strings.Script_LogFilterPlaceholder,
            Height = 26, MinHeight = 26, Padding = new Thickness(4, 2), FontSize = 12
        };
        AutomationProperties.SetName(filter, Strings.Script_LogFilterName);
        AutomationProperties.SetName(category, Strings.Script_LogCategoryName);
        filter[!TextBox.TextProperty] = new Binding("FilterText") { Mode = BindingMode.TwoWay };
        Grid.SetColumn(filter, 1);
        filters.Children.Add(filter);
        var refresh = new Button
        {
            Name = "RefreshLogs", Content = Strings.Script_Refresh, Height = 26, MinHeight = 26,
            Padding = new Thickness(6, 2), FontSize = 12, Classes = { "secondary", "compact" },
            [!Button.CommandProperty] = new Binding("RefreshCommand")
        };
        Grid.SetColumn(refresh, 2);
        filters.Children.Add(refresh);
        operations.Children.Add(filters);
        _tree = new TreeView
        {
            Name = "LogFiles", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 0,
            Padding = new Thickness(0), BorderThickness = new Thickness(0)
        };
        // Only containers for top-level group rows are handled; the index checks guard against
        // containers whose index is no longer in Items.
        _tree.ContainerPrepared += (_, args) =>
        {
            if (args.Container is not TreeViewItem item || args.Index is < 0 ||
                args.Index >= _tree.Items.Count || _tree.Items[args.Index] is not LogCatalogGroup group)
                return;
            // A reused container may still be tracked for an earlier group, so it is released
            // before it is bound to the new bucket.
            UntrackGroup(item);
            // Expansion is restored before the PropertyChanged handler is attached, so this
            // assignment does not feed back into _expandedGroups.
            item.IsExpanded = _expandedGroups.Contains(group.Bucket);
            // While detached, containers get their expansion but are not tracked; Subscribe
            // rebuilds the tree, and the containers are prepared again once it is true.
            if (!_subscribed)
                return;
            _trackedGroups[item] = group.Bucket;
            item.PropertyChanged += GroupExpansionChanged;
        };
        _tree.ContainerClearing += (_, args) =>
        {
            if (args.Container is TreeViewItem item)
                UntrackGroup(item);
        };
        // Groups supply their entries as children, and entries are leaves with no children.
        _tree.ItemTemplate = new FuncTreeDataTemplate<object>(
            (node, _) => node switch
            {
                LocalLogEntry entry => Row(entry),
                LogCatalogGroup group => GroupRow(group),
                _ => new TextBlock()
            },
            node => node is LogCatalogGroup group ? group.Children : Array.Empty<LocalLogEntry>());
        // Selecting a group row sets SelectedEntry to null, because the 'as' cast yields null for
        // non-entries.
        _tree.SelectionChanged += (_, _) =>
        {
            if (!_updatingTree)
                catalog.SelectedEntry = _tree.SelectedItem as LocalLogEntry;
        };
        // A double tap anywhere on the tree runs OpenCommand with a null parameter, but only when
        // CanExecute allows it.
        _tree.DoubleTapped += (_, _) =>
        {
            if (catalog.OpenCommand.CanExecute(null))
                catalog.OpenCommand.Execute(null);
        };
        content.Children.Add(_tree);
        var error = new TextBlock
        {
            Name = "LogError", TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        error.Classes.Add("error");
        error[!TextBlock.TextProperty] = new Binding("ErrorMessage");
        error[!ToolTip.TipProperty] = new Binding("ErrorMessage");
        // The error line takes space only when ErrorMessage is neither null nor empty.
        error[!IsVisibleProperty] =
            new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty };
        Grid.SetRow(error, 1);
        content.Children.Add(error);
        var footer = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 4 };
        var status = new TextBlock
        {
            Name = "LogStatus", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Classes.Add("muted");
        // BottomStatus is called once for each target because each property needs its own
        // MultiBinding instance.
        status[!TextBlock.TextProperty] = BottomStatus();
        status[!ToolTip.TipProperty] = BottomStatus();
        footer.Children.Add(status);
        var open = new Button
        {
            Name = "OpenLog", Content = Strings.Script_OpenLog, Height = 24, MinHeight = 24,
            Padding = new Thickness(6, 2), FontSize = 12, Classes = { "secondary", "compact" },
            [!Button.CommandProperty] = new Binding("OpenCommand")
        };
        Grid.SetColumn(open, 1);
        footer.Children.Add(open);
        Grid.SetRow(footer, 1);
        operations.Children.Add(footer);
        // The viewport caps the popup at 360 by 480 and scrolls vertically; BoundPopupToOwner
        // tightens these caps to the window.
        _operationsViewport = new ScrollViewer
        {
            Name = "LogOperationsViewport", Content = operations, MaxWidth = 360, MaxHeight = 480,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _operationsFlyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft, Content = _operationsViewport
        };
        _tree.SetValue(FlyoutBase.AttachedFlyoutProperty, _operationsFlyout);
        var contextMenu = new ContextMenu { Name = "LogContextMenu" };
        var operationsMenu = new MenuItem { Name = "LogOperationsMenu", Header = Strings.Script_LogOperations };
        // The context menu is closed before the flyout opens, anchored at the tree.
        operationsMenu.Click += (_, _) =>
        {
            contextMenu.Close();
            _operationsFlyout.ShowAt(_tree);
        };
        contextMenu.Items.Add(operationsMenu);
        _tree.ContextMenu = contextMenu;
        _tree.KeyUp += OnOperationsMenuKeyUp;
        // The help text lists the ways to open the context menu, which is the only route to the
        // operations.
        AutomationProperties.SetHelpText(_tree, string.Format(CultureInfo.CurrentCulture,
            Strings.Script_LogTreeHelp, CommandKeys.ContextMenuWays(Strings.Script_RightMouseButton)));
        Content = content;
        // Attach and detach form a pair, so the control can be detached and reattached and still
        // end with one set of subscriptions.
        AttachedToVisualTree += (_, _) =>
        {
            BoundPopupToOwner();
            Subscribe();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            Unsubscribe();
            ReleasePopupOwner();
            contextMenu.Close();
            _operationsFlyout.Hide();
        };
        // The tree is built once at construction for the initial state; Subscribe rebuilds it
        // again on attach.
        RebuildTree();

        // The converter ignores the bound values; the two bindings serve only to trigger a new
        // read of catalog.StatusText when the status text or the entry count changes.
        MultiBinding BottomStatus() => new()
        {
            Bindings =
            {
                new Binding("StatusText") { Source = catalog },
                new Binding("Entries.Count") { Source = catalog }
            },
            Converter = new FuncMultiValueConverter<object, string>(_ => catalog.StatusText)
        };
    }

    /// <summary>
    /// Shift+F10 raises ContextRequested on the tree unless the platform's open-context-menu
    /// hotkeys already match it, because the platform then opens the menu itself. The key is marked
    /// handled only if something handled the request.
    /// </summary>
    private static void OnOperationsMenuKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Handled || sender is not TreeView tree ||
            e.Key != Key.F10 || e.KeyModifiers != KeyModifiers.Shift)
            return;
        // Comparing with true makes missing platform settings count as no match, so the handler
        // then raises the request itself.
        var menuShortcut = tree.GetPlatformSettings()?.HotkeyConfiguration.OpenContextMenu.Any(
            gesture => gesture.Matches(e)) == true;
        if (menuShortcut)
            return;
        var requested = new ContextRequestedEventArgs();
        tree.RaiseEvent(requested);
        e.Handled = requested.Handled;
    }

    /// <summary>
    /// Binds the viewport's maximum size to the window bounds less 40, clamped to the fixed caps.
    /// For example, a width of 300 gives 260, a width of 500 gives 360, and a width of 30 gives 0.
    /// </summary>
    private void BoundPopupToOwner()
    {
        // Earlier bindings are disposed first, so repeated attaches never stack them.
        ReleasePopupOwner();
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;
        _popupWidthBinding = _operationsViewport.Bind(
            MaxWidthProperty, new Binding("Bounds.Width")
            {
                Source = topLevel,
                Converter = new FuncValueConverter<double, double>(width =>
                    Math.Clamp(width - 40, 0, 360))
            });
        _popupHeightBinding = _operationsViewport.Bind(
            MaxHeightProperty, new Binding("Bounds.Height")
            {
                Source = topLevel,
                Converter = new FuncValueConverter<double, double>(height =>
                    Math.Clamp(height - 40, 0, 480))
            });
    }

    private void ReleasePopupOwner()
    {
        _popupWidthBinding?.Dispose();
        _popupWidthBinding = null;
        _popupHeightBinding?.Dispose();
        _popupHeightBinding = null;
    }

    /// <summary>
    /// Returns at once if already subscribed. The rebuild picks up any entry changes made while
    /// detached, when no handler was listening.
    /// </summary>
    private void Subscribe()
    {
        if (_subscribed)
            return;
        _catalog.Entries.CollectionChanged += EntriesChanged;
        _catalog.PropertyChanged += CatalogChanged;
        _subscribed = true;
        RebuildTree();
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
            return;
        // Expansion is recorded while the containers still exist, before tracking stops.
        RememberExpansion();
        _catalog.Entries.CollectionChanged -= EntriesChanged;
        _catalog.PropertyChanged -= CatalogChanged;
        _subscribed = false;
        // The keys are copied because UntrackGroup removes them from the dictionary during the
        // loop.
        foreach (var container in _trackedGroups.Keys.ToArray())
            UntrackGroup(container);
    }

    private void UntrackGroup(TreeViewItem container)
    {
        if (_trackedGroups.Remove(container))
            container.PropertyChanged -= GroupExpansionChanged;
    }

    /// <summary>
    /// Only IsExpanded changes on tracked containers, made while subscribed and outside a rebuild,
    /// update the remembered state.
    /// </summary>
    private void GroupExpansionChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (!_subscribed || _updatingTree ||
            args.Property != TreeViewItem.IsExpandedProperty ||
            sender is not TreeViewItem container ||
            !_trackedGroups.TryGetValue(container, out var bucket))
            return;
        if (container.IsExpanded)
            _expandedGroups.Add(bucket);
        else
            _expandedGroups.Remove(bucket);
    }
    private void EntriesChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Any collection change, whether an add, a remove or a reset, regroups all entries from
        // scratch.
        RebuildTree();
    }
    private void CatalogChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Pushes the view model's selection into the tree; SetCurrentValue leaves any binding on
        // SelectedItem in place.
        if (args.PropertyName == nameof(LocalLogCatalogVM.SelectedEntry))
            _tree.SetCurrentValue(TreeView.SelectedItemProperty, _catalog.SelectedEntry);
    }

    private void RebuildTree()
    {
        // Replacing ItemsSource clears the current containers, so their expansion state must be
        // read first.
        RememberExpansion();
        _updatingTree = true;
        try
        {
            // Today's date and the culture's first weekday are read at each rebuild, so the
            // buckets move on with the clock only when the entries change.
            _tree.ItemsSource = GroupEntries(_catalog.Entries, DateTime.Today, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
            _tree.SetCurrentValue(TreeView.SelectedItemProperty, _catalog.SelectedEntry);
        }
        finally
        {
            // The flag is cleared in finally, so a failed rebuild does not leave the selection and
            // expansion handlers disabled.
            _updatingTree = false;
        }
    }

    private void RememberExpansion()
    {
        // Only realized containers report; a group with no container keeps its earlier remembered
        // state.
        for (var row = 0; row < _tree.Items.Count; row++)
        {
            if (_tree.Items[row] is not LogCatalogGroup group ||
                _tree.ContainerFromIndex(row) is not TreeViewItem container)
                continue;
            if (container.IsExpanded)
                _expandedGroups.Add(group.Bucket);
            else
                _expandedGroups.Remove(group.Bucket);
        }
    }

    /// <summary>
    /// The declaration order is significant, because each value's integer indexes both the bucket
    /// lists and the label array in GroupEntries.
    /// </summary>
    internal enum LogDateBucket { Today, Yesterday, ThisWeek, ThisMonth, Older }

    /// <summary>
    /// Sorts entries newest first, breaking ties by name (ignoring case) and then by full path
    /// (ordinal). Each entry goes into the first bucket whose start it reaches, and the groups come
    /// back in enum order.
    /// </summary>
    internal static IReadOnlyList<LogCatalogGroup> GroupEntries(
        IEnumerable<LocalLogEntry> entries, DateTime localToday, DayOfWeek firstDayOfWeek)
    {
        var today = localToday.Date;
        var yesterday = today.AddDays(-1);
        // Steps back to the most recent first weekday. For a Wednesday with Monday first, (7 + 3 -
        // 1) % 7 = 2 gives Monday; for a Sunday with Monday first, (7 + 0 - 1) % 7 = 6 gives the
        // Monday before.
        var week = today.AddDays(-((7 + (today.DayOfWeek - firstDayOfWeek)) % 7));
        var month = new DateTime(today.Year, today.Month, 1);
        var buckets = Enum.GetValues<LogDateBucket>()
            .Select(_ => new List<LocalLogEntry>()).ToArray();
        foreach (var entry in entries.OrderByDescending(entry => entry.Modified)
                     .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(entry => entry.FullPath, StringComparer.Ordinal))
        {
            // Timestamps are converted to local time to match the local-date boundaries; future
            // times fall into Today.
            var date = entry.Modified.LocalDateTime;
            // The checks run from newest to oldest. When the month began after the week did, older
            // days of that week still land in ThisWeek, and ThisMonth receives nothing.
            var bucket = date >= today ? LogDateBucket.Today :
                date >= yesterday ? LogDateBucket.Yesterday :
                date >= week ? LogDateBucket.ThisWeek :
                date >= month ? LogDateBucket.ThisMonth : LogDateBucket.Older;
            buckets[(int)bucket].Add(entry);
        }
        var names = new[]
        {
            Strings.Script_LogToday, Strings.Script_LogYesterday,
            Strings.Script_LogThisWeek, Strings.Script_LogThisMonth,
            Strings.Script_LogOlder
        };
        var result = new List<LogCatalogGroup>(buckets.Length);
        // Today, Yesterday, ThisWeek and ThisMonth appear even when empty, while Older appears
        // only when it has entries, so the result holds four or five groups.
        foreach (var bucket in Enum.GetValues<LogDateBucket>())
        {
            if (bucket == LogDateBucket.Older && buckets[(int)bucket].Count == 0)
                continue;
            result.Add(new LogCatalogGroup(
                names[(int)bucket], Array.AsReadOnly(buckets[(int)bucket].ToArray()), bucket));
        }
        return result.AsReadOnly();
    }

    internal sealed record LogCatalogGroup(
        string Name, IReadOnlyList<LocalLogEntry> Children, LogDateBucket Bucket);

    private static Control GroupRow(LogCatalogGroup group) => new TextBlock
    { Text = group.Name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private static Control Row(LocalLogEntry entry)
    {
        var text = new TextBlock
        {
            Text = entry.Name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap
        };
        // The tooltip prints Modified in its own stored offset, not the local time used for
        // bucketing.
        ToolTip.SetTip(text, $"{entry.FullPath}\n{CategoryLabel(entry.Category)} · {SizeLabel(entry.Length)} · {entry.Modified:yyyy-MM-dd HH:mm}");
        return text;
    }
    /// <summary>
    /// Any category not named here gets the All label.
    /// </summary>
    private static string CategoryLabel(LocalLogCategory category) => category switch
    {
        LocalLogCategory.System => Strings.Script_LogCategorySystem,
        LocalLogCategory.Serial => Strings.Script_LogCategorySerial,
        LocalLogCategory.Terminal => Strings.Script_LogCategoryTerminal,
        LocalLogCategory.AI => Strings.Script_LogCategoryAI,
        _ => Strings.Script_LogCategoryAll
    };
    /// <summary>
    /// Sizes use binary units in the current culture's number format: 512 gives "512 B", 1536 gives
    /// "1.5 KiB" and 5,242,880 gives "5.0 MiB"; negative values fall into the byte case.
    /// </summary>
    private static string SizeLabel(long bytes) => bytes switch
    {
        < 1024 => $"{bytes:N0} B",
        < 1024 * 1024 => $"{bytes / 1024d:N1} KiB",
        _ => $"{bytes / 1024d / 1024d:N1} MiB"
    };
}
