// Stand-in for ActiproSoftware's Avalonia controls: the places docking windows are shown in
// (MDI tabs, tool window containers) and the layout elements of MainWindow.axaml, written from
// PELRELOR's calls, not the vendor's code.
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DockingSR = ActiproSoftware.Properties.Docking.SR;
using DockingSRName = ActiproSoftware.Properties.Docking.SRName;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking;

/// <summary>Lays its children out side by side (or stacked when vertical), sharing the space evenly.</summary>
public class SplitContainer : Panel
{
    public static readonly StyledProperty<Orientation> OrientationProperty =
        StackPanel.OrientationProperty.AddOwner<SplitContainer>(new(Orientation.Horizontal));

    static SplitContainer() => AffectsMeasure<SplitContainer>(OrientationProperty);

    public Orientation Orientation { get => GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        var share = Share(availableSize);
        double along = 0, across = 0;
        foreach (var child in Children)
        {
            child.Measure(share);
            along += Orientation == Orientation.Horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
            across = Math.Max(across, Orientation == Orientation.Horizontal ? child.DesiredSize.Height : child.DesiredSize.Width);
        }
        return Orientation == Orientation.Horizontal ? new Size(along, across) : new Size(across, along);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var share = Share(finalSize);
        var offset = 0d;
        foreach (var child in Children)
        {
            var point = Orientation == Orientation.Horizontal ? new Point(offset, 0) : new Point(0, offset);
            child.Arrange(new Rect(point, share));
            offset += Orientation == Orientation.Horizontal ? share.Width : share.Height;
        }
        return finalSize;
    }

    private Size Share(Size size)
    {
        var count = Math.Max(1, Children.Count);
        return Orientation == Orientation.Horizontal ? size.WithWidth(size.Width / count) : size.WithHeight(size.Height / count);
    }
}

/// <summary>The document area of the layout; holds the <see cref="TabbedMdiHost"/>.</summary>
public class Workspace : Decorator;

/// <summary>Shows the dock site's open documents as tabs, each with a close button.</summary>
public class TabbedMdiHost : Control
{
    public TabbedMdiHost()
    {
        Tabs = new WindowTabs(Dock.Top, closableTabs: true, alwaysShowStrip: true);
        Tabs.Changed += () => Site?.SetPrimaryDocument(Tabs.Selected as DocumentWindow);
        LogicalChildren.Add(Tabs);
        VisualChildren.Add(Tabs);
    }

    internal WindowTabs Tabs { get; }

    /// <summary>The dock site whose documents this host shows.</summary>
    internal DockSite? Site { get; set; }
}

/// <summary>
/// A docked (or auto-hidden) side of the dock site: a header with the selected tool window's
/// title, auto-hide and close buttons, the windows, and tabs under them when there are several.
/// </summary>
internal sealed class ToolWindowContainer : DockPanel
{
    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Border _header;

    public ToolWindowContainer(DockHost host, bool autoHidden)
    {
        Tabs = new WindowTabs(Dock.Bottom, closableTabs: false, alwaysShowStrip: false);
        var pin = HeaderButton(autoHidden ? GlyphTemplateKind.PinItem : GlyphTemplateKind.UnpinItem,
            DockingSRName.ToolWindowContainer_ToggleAutoHideButton,
            () =>
            {
                if (Tabs.Selected is not ToolWindow tool)
                    return;
                host.SetAutoHidden(tool, !autoHidden);
                // A window pinned back in place stays the one in use.
                if (autoHidden)
                    tool.Activate(true);
            });
        var close = HeaderButton(null, DockingSRName.ToolWindowContainer_CloseButton, () => Tabs.Selected?.Close());
        SetDock(pin, Dock.Right);
        SetDock(close, Dock.Right);
        _header = new Border { Classes = { "docking-header" }, Child = new DockPanel { Children = { close, pin, _title } } };
        _header.PointerPressed += (_, e) => { Tabs.Selected?.Activate(true); e.Handled = true; };
        SetDock(_header, Dock.Top);
        Children.Add(_header);
        Children.Add(Tabs);
        Tabs.Changed += () =>
        {
            if (Tabs.Selected is { } selected)
                _title.Bind(TextBlock.TextProperty, selected.GetObservable(DockingWindow.TitleProperty));
            _header.Classes.Set("active", Tabs.Selected?.IsActive == true);
        };
    }

    public WindowTabs Tabs { get; }

    private static Button HeaderButton(GlyphTemplateKind? glyph, DockingSRName tip, Action click)
    {
        var button = new Button
        {
            Classes = { "docking-button" },
            Content = new Path { Data = glyph is { } kind ? ModernTheme.GlyphGeometry(kind) : ModernTheme.CloseGeometry, Width = 10, Height = 10, Stretch = Stretch.Uniform, StrokeThickness = 1.2 }
                .UseResource(Shape.FillProperty, ThemeResourceKind.DefaultForegroundBrush.ToResourceKey())
                .UseResource(Shape.StrokeProperty, ThemeResourceKind.DefaultForegroundBrush.ToResourceKey()),
        };
        ToolTip.SetTip(button, DockingSR.GetString(tip));
        button.Click += (_, e) => { click(); e.Handled = true; };
        return button;
    }
}

/// <summary>Shows docking windows as tabs; only the selected window is visible.</summary>
internal sealed class WindowTabs : DockPanel
{
    private readonly WrapPanel _strip = new();
    private readonly WindowPresenter _presenter = new();
    private readonly bool _closableTabs;
    private readonly bool _alwaysShowStrip;

    public WindowTabs(Dock stripDock, bool closableTabs, bool alwaysShowStrip)
    {
        _closableTabs = closableTabs;
        _alwaysShowStrip = alwaysShowStrip;
        _strip.Classes.Add("docking-tabs");
        SetDock(_strip, stripDock);
        Children.Add(_strip);
        Children.Add(_presenter);
        Refresh();
    }

    /// <summary>Raised after the windows, the selection or the active window changed.</summary>
    public event Action? Changed;

    public List<DockingWindow> Windows { get; } = [];
    public DockingWindow? Selected { get; private set; }

    public void Add(DockingWindow window)
    {
        if (Windows.Contains(window))
            return;
        Windows.Add(window);
        _presenter.Add(window);
        if (Selected is null)
            Select(window);
        else
            Refresh();
    }

    public void Remove(DockingWindow window)
    {
        int index = Windows.IndexOf(window);
        if (index < 0)
            return;
        Windows.RemoveAt(index);
        _presenter.Remove(window);
        if (Selected != window)
        {
            Refresh();
            return;
        }
        // The neighbour takes the place of the removed selected window.
        Selected = null;
        if (Windows.Count > 0)
            Select(Windows[Math.Min(index, Windows.Count - 1)]);
        else
            Refresh();
    }

    public void Select(DockingWindow window)
    {
        if (Selected == window || !Windows.Contains(window))
            return;
        var previous = Selected;
        Selected = window;
        previous?.SetCurrentValue(DockingWindow.IsSelectedProperty, false);
        window.SetCurrentValue(DockingWindow.IsSelectedProperty, true);
        Refresh();
    }

    /// <summary>Puts the windows in the order <paramref name="rank"/> gives.</summary>
    public void Sort(Func<DockingWindow, int> rank)
    {
        var sorted = Windows.OrderBy(rank).ToList();
        Windows.Clear();
        Windows.AddRange(sorted);
        Refresh();
    }

    /// <summary>Rebuilds the tabs and shows only the selected window.</summary>
    public void Refresh()
    {
        foreach (var window in Windows)
            window.IsVisible = window == Selected;
        _strip.Children.Clear();
        foreach (var window in Windows)
            _strip.Children.Add(Tab(window));
        _strip.IsVisible = _alwaysShowStrip || Windows.Count > 1;
        Changed?.Invoke();
    }

    private Control Tab(DockingWindow window)
    {
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center }
            .Follow(TextBlock.TextProperty, window, DockingWindow.TitleProperty);
        var panel = new DockPanel();
        if (_closableTabs)
        {
            var close = new Button
            {
                Classes = { "docking-button" },
                Margin = new Thickness(6, 0, 0, 0),
                Content = new Path { Data = ModernTheme.CloseGeometry, Width = 8, Height = 8, Stretch = Stretch.Uniform, StrokeThickness = 1.5 }
                    .UseResource(Shape.StrokeProperty, ThemeResourceKind.DefaultForegroundBrush.ToResourceKey()),
            };
            ToolTip.SetTip(close, DockingSR.GetString(DockingSRName.AdvancedTabItem_CloseButton));
            close.Click += (_, e) => { window.Close(); e.Handled = true; };
            SetDock(close, Dock.Right);
            panel.Children.Add(close);
        }
        panel.Children.Add(title);
        var tab = new Border { Classes = { "docking-tab" }, Child = panel };
        tab.Classes.Set("selected", window == Selected);
        tab.Classes.Set("active", window == Selected && window.IsActive);
        if (window.Description is { Length: > 0 } description)
            ToolTip.SetTip(tab, description);
        tab.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(tab).Properties.IsLeftButtonPressed)
            {
                window.Activate(true);
                e.Handled = true;
            }
        };
        return tab;
    }
}

/// <summary>
/// Holds docking windows as visual children only: they stay logical children of their dock site,
/// which keeps their styles, resources and data context wherever they are shown.
/// </summary>
internal sealed class WindowPresenter : Control
{
    // A visual child added to a measured presenter is laid out only when the presenter is measured
    // again: a window opened where a closed one stood would otherwise stay unmeasured and blank.
    public void Add(Control window)
    {
        VisualChildren.Add(window);
        InvalidateMeasure();
    }

    public void Remove(Control window)
    {
        VisualChildren.Remove(window);
        InvalidateMeasure();
    }
}
