// Stand-in for ActiproSoftware's Avalonia controls: the host laying out a dock site, written from
// PELRELOR's calls (MainWindow*, Services/MacDesktopIntegration), not the vendor's code.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking;

/// <summary>
/// Lays out a dock site in a grid: the site's content in the middle, a docked tool window
/// container at each side that has docked windows (sized by a splitter), and at each edge a strip
/// of tabs for the auto-hidden tool windows, which slide over the middle while in use.
/// </summary>
public class DockHost : Control
{
    // Grid tracks: edge strip, docked area, splitter, middle, splitter, docked area, edge strip.
    private const int Strip0 = 0, Area0 = 1, Split0 = 2, Middle = 3, Split1 = 4, Area1 = 5, Strip1 = 6;

    private readonly Grid _grid = new() { ColumnDefinitions = new("Auto,0,Auto,*,Auto,0,Auto"), RowDefinitions = new("Auto,0,Auto,*,Auto,0,Auto") };
    private readonly Dictionary<Dock, Side> _sides = [];
    private readonly Workspace _fallbackCenter = new() { Child = new TabbedMdiHost() };
    private Control _center;

    internal DockHost(DockSite site)
    {
        DockSite = site;
        _center = _fallbackCenter;
        Place(_center, Middle, Middle, 1, 1);
        _grid.Children.Add(_center);
        foreach (var dock in new[] { Dock.Left, Dock.Right, Dock.Top, Dock.Bottom })
            _sides[dock] = new Side(this, dock);
        LogicalChildren.Add(_grid);
        VisualChildren.Add(_grid);
        AddHandler(PointerPressedEvent, (_, e) => HideFlyoutsOutside(e.Source as Visual), RoutingStrategies.Tunnel, true);
    }

    /// <summary>The dock site this host lays out.</summary>
    public DockSite DockSite { get; }

    /// <summary>The workspace (document area) of the site's layout.</summary>
    public Workspace? Workspace => Find<Workspace>();

    private TabbedMdiHost Mdi
    {
        get
        {
            var mdi = Find<TabbedMdiHost>() ?? (TabbedMdiHost)_fallbackCenter.Child!;
            mdi.Site = DockSite;
            return mdi;
        }
    }

    private T? Find<T>() where T : class =>
        _center as T ?? _center.GetLogicalDescendants().OfType<T>().FirstOrDefault();

    /// <summary>Puts the dock site's content (or, without one, a plain MDI host) in the middle.</summary>
    internal void SetCenter(Control? content)
    {
        _grid.Children.Remove(_center);
        _center = content ?? _fallbackCenter;
        Place(_center, Middle, Middle, 1, 1);
        _grid.Children.Insert(0, _center);
    }

    internal void SetSplitterSize(double size)
    {
        foreach (var side in _sides.Values)
            side.SetSplitterSize(size);
    }

    /// <summary>Shows an opened window: documents in the MDI host, tool windows at their side.</summary>
    internal void Show(DockingWindow window)
    {
        if (window is ToolWindow tool)
            _sides[tool.DefaultDockSide].Add(tool);
        else
            Mdi.Tabs.Add(window);
    }

    /// <summary>Takes a closed window out of the layout.</summary>
    internal void Hide(DockingWindow window)
    {
        if (window is ToolWindow tool)
            _sides[tool.DefaultDockSide].Remove(tool);
        else
            Mdi.Tabs.Remove(window);
    }

    /// <summary>Makes a window the visible one of its place; an auto-hidden one slides in.</summary>
    internal void Select(DockingWindow window)
    {
        if (window is ToolWindow tool)
            _sides[tool.DefaultDockSide].Select(tool);
        else
            Mdi.Tabs.Select(window);
    }

    /// <summary>Moves a tool window between its docked container and its edge's auto-hide tabs.</summary>
    internal void SetAutoHidden(ToolWindow tool, bool autoHidden)
    {
        if (!tool.IsOpen)
        {
            tool.IsAutoHidden = autoHidden;
            tool.Open();
            return;
        }
        if (tool.IsAutoHidden == autoHidden)
            return;
        DockSite.RaiseDragging(tool);
        var side = _sides[tool.DefaultDockSide];
        side.Remove(tool);
        tool.IsAutoHidden = autoHidden;
        side.Add(tool);
        DockSite.RaiseDragged(tool);
    }

    /// <summary>Updates the active marks and slides away auto-hidden windows no longer in use.</summary>
    internal void ActiveChanged(DockingWindow? previous, DockingWindow? current)
    {
        foreach (var side in _sides.Values)
        {
            if (current is null || !side.Flyout.Tabs.Windows.Contains(current))
                side.HideFlyout();
        }
        Refresh(previous);
        Refresh(current);
    }

    private void Refresh(DockingWindow? window)
    {
        if (window is ToolWindow tool)
            _sides[tool.DefaultDockSide].Refresh();
        else if (window is not null)
            Mdi.Tabs.Refresh();
    }

    private void HideFlyoutsOutside(Visual? source)
    {
        foreach (var side in _sides.Values)
        {
            if (source is null || !side.Contains(source))
                side.HideFlyout();
        }
    }

    /// <summary>The size of each side that has been shown, for the layout serializer.</summary>
    internal IEnumerable<(Dock Dock, double Size)> SideSizes() =>
        _sides.Values.Where(side => !double.IsNaN(side.CurrentSize)).Select(side => (side.Dock, side.CurrentSize));

    internal void SetSideSize(Dock dock, double size) => _sides[dock].SetSize(size);

    /// <summary>The docked and auto-hidden tool windows in their tab order.</summary>
    internal IEnumerable<ToolWindow> OpenToolWindows() =>
        _sides.Values.SelectMany(side => side.Docked.Tabs.Windows.Concat(side.Flyout.Tabs.Windows)).OfType<ToolWindow>();

    /// <summary>The open documents in their tab order.</summary>
    internal IReadOnlyList<DockingWindow> OpenDocuments => Mdi.Tabs.Windows;

    /// <summary>Puts the tabs of every place in the order <paramref name="rank"/> gives.</summary>
    internal void Sort(Func<DockingWindow, int> rank)
    {
        foreach (var side in _sides.Values)
        {
            side.Docked.Tabs.Sort(rank);
            side.Flyout.Tabs.Sort(rank);
            side.Refresh();
        }
        Mdi.Tabs.Sort(rank);
    }

    private static void Place(Control control, int row, int column, int rowSpan, int columnSpan)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetRowSpan(control, rowSpan);
        Grid.SetColumnSpan(control, columnSpan);
    }

    /// <summary>One side of the host: its docked container, splitter, auto-hide tabs and slide-in frame.</summary>
    private sealed class Side
    {
        private readonly DockHost _host;
        private readonly DefinitionBase _track;
        private readonly GridSplitter _splitter;
        private readonly StackPanel _strip;
        private readonly Border _flyoutFrame;
        private double _size = double.NaN;

        public Side(DockHost host, Dock dock)
        {
            _host = host;
            Dock = dock;
            bool vertical = dock is Dock.Left or Dock.Right;
            bool near = dock is Dock.Left or Dock.Top;
            _track = vertical ? host._grid.ColumnDefinitions[near ? Area0 : Area1] : host._grid.RowDefinitions[near ? Area0 : Area1];
            Docked = new ToolWindowContainer(host, autoHidden: false) { IsVisible = false };
            Flyout = new ToolWindowContainer(host, autoHidden: true);
            _splitter = new GridSplitter
            {
                IsVisible = false,
                Background = Brushes.Transparent,
                ResizeDirection = vertical ? GridResizeDirection.Columns : GridResizeDirection.Rows,
            };
            _strip = new StackPanel { Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal, Classes = { "docking-autohide" }, IsVisible = false };
            _flyoutFrame = new Border
            {
                Classes = { "docking-flyout" },
                Child = Flyout,
                IsVisible = false,
                ZIndex = 1,
                HorizontalAlignment = dock switch { Dock.Left => HorizontalAlignment.Left, Dock.Right => HorizontalAlignment.Right, _ => HorizontalAlignment.Stretch },
                VerticalAlignment = dock switch { Dock.Top => VerticalAlignment.Top, Dock.Bottom => VerticalAlignment.Bottom, _ => VerticalAlignment.Stretch },
            };
            int area = near ? Area0 : Area1, split = near ? Split0 : Split1, strip = near ? Strip0 : Strip1;
            if (vertical)
            {
                Place(Docked, Area0, area, 5, 1);
                Place(_splitter, Area0, split, 5, 1);
                Place(_strip, Area0, strip, 5, 1);
            }
            else
            {
                Place(Docked, area, Middle, 1, 1);
                Place(_splitter, split, Middle, 1, 1);
                Place(_strip, strip, Area0, 1, 5);
            }
            Place(_flyoutFrame, Area0, Area0, 5, 5);
            host._grid.Children.AddRange([Docked, _splitter, _strip, _flyoutFrame]);
            SetSplitterSize(host.DockSite.SplitterSize);
        }

        public Dock Dock { get; }
        public ToolWindowContainer Docked { get; }
        public ToolWindowContainer Flyout { get; }

        private bool IsVertical => Dock is Dock.Left or Dock.Right;

        /// <summary>The size of the side: as dragged while shown, else as last shown.</summary>
        public double CurrentSize => Docked.IsVisible ? Track : _size;

        private double Track
        {
            get => _track is ColumnDefinition column ? column.Width.Value : ((RowDefinition)_track).Height.Value;
            set
            {
                if (_track is ColumnDefinition column)
                    column.Width = new GridLength(value);
                else
                    ((RowDefinition)_track).Height = new GridLength(value);
            }
        }

        public void SetSplitterSize(double size)
        {
            if (IsVertical)
                _splitter.Width = size;
            else
                _splitter.Height = size;
        }

        public void SetSize(double size)
        {
            _size = size;
            if (Docked.IsVisible)
                Track = size;
        }

        public void Add(ToolWindow tool)
        {
            // The first window docked at the side sizes it; later ones keep the size the user gave it.
            if (double.IsNaN(_size) && !tool.IsAutoHidden)
                _size = DockedSize(tool);
            (tool.IsAutoHidden ? Flyout : Docked).Tabs.Add(tool);
            Refresh();
        }

        private double DockedSize(ToolWindow tool) => IsVertical ? tool.ContainerDockedSize.Width : tool.ContainerDockedSize.Height;

        public void Remove(ToolWindow tool)
        {
            Docked.Tabs.Remove(tool);
            Flyout.Tabs.Remove(tool);
            Refresh();
        }

        public void Select(ToolWindow tool)
        {
            if (tool.IsAutoHidden)
            {
                Flyout.Tabs.Select(tool);
                ShowFlyout();
            }
            else
                Docked.Tabs.Select(tool);
        }

        public bool Contains(Visual visual) =>
            _flyoutFrame.IsVisible && (_flyoutFrame.IsVisualAncestorOf(visual) || _flyoutFrame == visual) ||
            _strip.IsVisualAncestorOf(visual);

        private void ShowFlyout()
        {
            var size = double.IsNaN(_size) && Flyout.Tabs.Selected is ToolWindow tool ? DockedSize(tool) : _size;
            if (IsVertical)
                _flyoutFrame.Width = size;
            else
                _flyoutFrame.Height = size;
            _flyoutFrame.IsVisible = true;
        }

        public void HideFlyout() => _flyoutFrame.IsVisible = false;

        /// <summary>Shows the docked area only while it holds windows and rebuilds the auto-hide tabs.</summary>
        public void Refresh()
        {
            bool shown = Docked.Tabs.Windows.Count > 0;
            if (shown != Docked.IsVisible)
            {
                if (!shown)
                    _size = Track;
                Track = shown ? _size : 0;
                Docked.IsVisible = _splitter.IsVisible = shown;
            }
            if (Flyout.Tabs.Windows.Count == 0)
                HideFlyout();
            _strip.Children.Clear();
            foreach (var window in Flyout.Tabs.Windows)
                _strip.Children.Add(StripTab(window));
            _strip.IsVisible = _strip.Children.Count > 0;
            Docked.Tabs.Refresh();
            Flyout.Tabs.Refresh();
        }

        private Control StripTab(DockingWindow window)
        {
            var title = new TextBlock().Follow(TextBlock.TextProperty, window, DockingWindow.TitleProperty);
            var tab = new Button
            {
                Classes = { "docking-autohide-tab" },
                Content = IsVertical ? new LayoutTransformControl { LayoutTransform = new RotateTransform(90), Child = title } : title,
            };
            tab.Click += (_, e) =>
            {
                if (_flyoutFrame.IsVisible && Flyout.Tabs.Selected == window)
                    HideFlyout();
                else
                    window.Activate(true);
                e.Handled = true;
            };
            return tab;
        }
    }
}
