// Stand-in for ActiproSoftware's Avalonia controls: the tab control with closable tabs, written
// from PELRELOR's calls (Views/LineHexInspectorView), not the vendor's code.
using System.ComponentModel;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using DockingSR = ActiproSoftware.Properties.Docking.SR;
using DockingSRName = ActiproSoftware.Properties.Docking.SRName;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking;

/// <summary>How a tab is laid out.</summary>
public enum TabLayoutKind
{
    /// <summary>A document tab.</summary>
    Document,
}

/// <summary>The tab a closing event is about; setting <see cref="CancelEventArgs.Cancel"/> keeps it.</summary>
public class AdvancedTabItemEventArgs(AdvancedTabItem item) : CancelEventArgs
{
    public AdvancedTabItem Item { get; } = item;
}

/// <summary>
/// A tab control whose tabs carry close buttons when <see cref="HasTabCloseButtons"/>. The tab
/// features the stand-in does not offer (dragging, pinning, promoting, a new-tab button, icons)
/// are kept as settings only.
/// </summary>
public class AdvancedTabControl : TabControl
{
    public static readonly StyledProperty<bool> HasTabCloseButtonsProperty =
        AvaloniaProperty.Register<AdvancedTabControl, bool>(nameof(HasTabCloseButtons));

    protected override Type StyleKeyOverride => typeof(TabControl);

    public bool CanTabsDrag { get; set; }
    public bool CanTabsPin { get; set; }
    public bool CanTabsPromote { get; set; }
    public bool CanTabsHighlightOnPointerOverWhenInactive { get; set; }
    public bool HasNewTabButton { get; set; }
    public bool HasTabIcons { get; set; }
    /// <summary>The stand-in always shows the embedded tab buttons.</summary>
    public bool AreTabEmbeddedButtonsAlwaysVisible { get; set; }
    /// <summary>Whether closable tabs show a close button.</summary>
    public bool HasTabCloseButtons { get => GetValue(HasTabCloseButtonsProperty); set => SetValue(HasTabCloseButtonsProperty, value); }

    /// <summary>Raised when a tab's close button is pressed; the tab is removed unless cancelled.</summary>
    public event EventHandler<AdvancedTabItemEventArgs>? TabClosing;

    internal void RequestClose(AdvancedTabItem item)
    {
        var args = new AdvancedTabItemEventArgs(item);
        TabClosing?.Invoke(this, args);
        if (!args.Cancel)
            Items.Remove(item);
    }
}

/// <summary>A tab of an <see cref="AdvancedTabControl"/>.</summary>
public class AdvancedTabItem : TabItem
{
    public static readonly StyledProperty<bool> CanCloseProperty =
        AvaloniaProperty.Register<AdvancedTabItem, bool>(nameof(CanClose), true);

    public AdvancedTabItem() => HeaderTemplate = ClosableHeader;

    protected override Type StyleKeyOverride => typeof(TabItem);

    public TabLayoutKind LayoutKind { get; set; }
    /// <summary>Whether the tab has a close button (when its control has close buttons).</summary>
    public bool CanClose { get => GetValue(CanCloseProperty); set => SetValue(CanCloseProperty, value); }
    public bool CanPin { get; set; }
    public bool CanPromote { get; set; }
    public bool IsReadOnly { get; set; }

    /// <summary>The header followed by a close button shown when both the tab and its control allow it.</summary>
    private static readonly IDataTemplate ClosableHeader = new FuncDataTemplate<object?>((header, _) =>
    {
        var close = new Button
        {
            Classes = { "docking-button" },
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Path { Data = ModernTheme.CloseGeometry, Width = 8, Height = 8, Stretch = Stretch.Uniform, StrokeThickness = 1.5 }
                .UseResource(Shape.StrokeProperty, ThemeResourceKind.DefaultForegroundBrush.ToResourceKey()),
            [!Visual.IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding(nameof(CanClose)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(AdvancedTabItem) } },
                    new Binding(nameof(AdvancedTabControl.HasTabCloseButtons)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(AdvancedTabControl) } },
                },
            },
        };
        ToolTip.SetTip(close, DockingSR.GetString(DockingSRName.AdvancedTabItem_CloseButton));
        close.Click += (_, e) =>
        {
            if (close.FindAncestorOfType<AdvancedTabItem>() is { } item && item.FindAncestorOfType<AdvancedTabControl>() is { } control)
                control.RequestClose(item);
            e.Handled = true;
        };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { new ContentPresenter { Content = header, VerticalAlignment = VerticalAlignment.Center }, close } };
    });
}
