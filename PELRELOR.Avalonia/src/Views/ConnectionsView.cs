/*
 * Builds the whole control tree again whenever the DataContext changes, and builds content only
 * for an AvaloniaShellVM. That content is a serial port list with Connect and Configure buttons on
 * each row, plus a flyout of manual serial settings attached to the list. Rebuild clears the
 * _portInventory and _manualFlyout fields first and sets them again only once the new tree is
 * complete. The flyout's CanShow compares itself and its target with those fields by reference, so
 * a flyout from an earlier build refuses to open. Opening the flyout moves focus to the manual
 * port-name box and starts a PopupInitialOwnerFocus tracker, which is disposed when the flyout
 * closes or fails to show.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed class ConnectionsView : UserControl
{
    private ListBox? _portInventory;
    private ManualSerialFlyout? _manualFlyout;

    /// <summary>
    /// Reports the live tracker's diagnostic, or the one saved when the last tracker was cancelled;
    /// null when no flyout has been built.
    /// </summary>
    internal PopupInitialOwnerFocus.DiagnosticSnapshot? ManualInitialOwnerFocusDiagnostic => _manualFlyout?.InitialOwnerFocusDiagnostic;
    public ConnectionsView()
    {
        DataContextChanged += (_, _) => Rebuild();
        // Hiding on detach closes the flyout and disposes its focus tracker through OnClosed.
        DetachedFromVisualTree += (_, _) => _manualFlyout?.Hide();
    }

    /// <summary>
    /// Returns false when Rebuild made no flyout, as with a non-shell DataContext; otherwise
    /// returns whether the flyout really opened, since CanShow can refuse it.
    /// </summary>
    public bool ShowManualSettings()
    {
        if (_manualFlyout is not { } flyout || _portInventory is not { } target)
            return false;
        flyout.ShowAt(target);
        return flyout.IsOpen;
    }

    /// <summary>
    /// Captures the owning view, the shell it was built for and the port-name box, so that each
    /// showing can check it still belongs to the owner's current build.
    /// </summary>
    private sealed class ManualSerialFlyout(ConnectionsView owner, AvaloniaShellVM shell, TextBox input) : Flyout
    {
        private PopupInitialOwnerFocus? _initialOwnerFocus;
        private PopupInitialOwnerFocus.DiagnosticSnapshot? _lastInitialOwnerFocusDiagnostic;

        internal PopupInitialOwnerFocus.DiagnosticSnapshot? InitialOwnerFocusDiagnostic
            => _initialOwnerFocus is { } tracker ? tracker.Diagnostic : _lastInitialOwnerFocusDiagnostic;
        protected override bool ShowAtCore(Control target, bool showAtPointer = false)
        {
            if (!CanShow(target))
                return false;
            // Showing again at the same target while already open keeps the existing focus tracker
            // instead of making a new one.
            if (IsOpen && Target == target)
                return base.ShowAtCore(target, showAtPointer);
            // Disposes any tracker left from an earlier showing before a new one can be created.
            CancelInitialOwnerFocus();
            var shown = false;
            try
            {
            shown = base.ShowAtCore(target, showAtPointer);
            // Focus work is skipped when showing failed, the checks no longer pass, or the input
            // is not in a visual tree; the finally block then disposes nothing new.
            if (!shown || !IsOpen || !CanShow(target) || TopLevel.GetTopLevel(input) is null)
                return shown;
            if (TopLevel.GetTopLevel(owner) is WindowBase window)
                TrackFirstOwnerActivation(window, target);
            input.Focus(NavigationMethod.Tab);
            input.SelectAll();
            return shown;
            }
            finally
            {
                // Runs on early returns and on exceptions too, so a tracker never outlives a popup
                // that failed to open.
                if (!shown || !IsOpen)
                    CancelInitialOwnerFocus();
            }
        }

        protected override void OnClosed()
        {
            CancelInitialOwnerFocus();
            base.OnClosed();
        }
        private void CancelInitialOwnerFocus()
        {
            // The field is cleared before Dispose so a reentrant call finds no tracker; the final
            // diagnostic is kept for InitialOwnerFocusDiagnostic.
            var tracker = _initialOwnerFocus;
            _initialOwnerFocus = null;
            tracker?.Dispose();
            if (tracker is not null) _lastInitialOwnerFocusDiagnostic = tracker.Diagnostic;
        }
        private void TrackFirstOwnerActivation(WindowBase window, Control anchor)
        {
            // Without Control content no tracker is made; the predicate lets the tracker check
            // that the flyout is still open and its anchor still valid.
            if (Content is not Control dialog) return;
            _initialOwnerFocus = new PopupInitialOwnerFocus(
                window, dialog, input, () => IsOpen && CanShow(anchor));
        }

        /// <summary>
        /// True only while the owner is still bound to this shell, this flyout and this target are
        /// still the owner's current ones, both are effectively visible, and both share one visible
        /// top level that has a platform implementation.
        /// </summary>
        private bool CanShow(Control target) =>
            ReferenceEquals(owner.DataContext, shell) && ReferenceEquals(owner._manualFlyout, this) &&
            ReferenceEquals(owner._portInventory, target) && owner.IsEffectivelyVisible &&
            target.IsEffectivelyVisible && TopLevel.GetTopLevel(owner) is { IsVisible: true, PlatformImpl: not null } anchorTopLevel &&
            ReferenceEquals(anchorTopLevel, TopLevel.GetTopLevel(target));
    }

    private void Rebuild()
    {
        // Fields are cleared before Hide, so the old flyout's CanShow already fails while it
        // closes.
        var staleFlyout = _manualFlyout;
        _manualFlyout = null;
        _portInventory = null;
        staleFlyout?.Hide();
        Content = null;
        if (DataContext is not AvaloniaShellVM shell)
            return;
        Grid root = new() { Name = "ConnectionsRoot" };
        ListBox list = new() { Name = "SerialPorts" };
        WorkspaceDesign.UseResource(list, BackgroundProperty, "PelrelorCanvasBrush");
        // Items come from PortExplorer.AllPorts and the selection is bound two-way to
        // SelectedPort; the combo box below binds the same paths, so both stay in step.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(AvaloniaShellVM.PortExplorer) + "." + nameof(COMPortExplorerVM.AllPorts)));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AvaloniaShellVM.SelectedPort)) { Mode = BindingMode.TwoWay });
        // Without recycling, each port gets its own row from PortRow, whose handlers capture that
        // port.
        list.ItemTemplate = new FuncDataTemplate<COMPortVM>((port, _) => PortRow(port!, shell), supportsRecycling: false);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        root.Children.Add(list);

        StackPanel manual = new() { Name = "ManualSerialSettings", Margin = new Thickness(5), Spacing = 4, DataContext = shell };
        ComboBox ports = new() { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = Strings.Work_DetectedPorts };
        ports.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(AvaloniaShellVM.PortExplorer) + "." + nameof(COMPortExplorerVM.AllPorts)));
        ports.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AvaloniaShellVM.SelectedPort)) { Mode = BindingMode.TwoWay });
        ports.ItemTemplate = new FuncDataTemplate<COMPortVM>((port, _) =>
        {
            TextBlock text = new() { TextTrimming = TextTrimming.CharacterEllipsis };
            // Shows Description only when the third value, ShowComPortCaption, is exactly true;
            // otherwise it shows PortName. Missing or non-string values give an empty string.
            // Example: ("USB adapter", "COM3", false) gives "COM3".
            text.Bind(TextBlock.TextProperty, new MultiBinding
            {
                Bindings = { new Binding(nameof(COMPortVM.Description)), new Binding(nameof(COMPortVM.PortName)), new Binding("ShowComPortCaption") { Source = shell.Customizing } },
                Converter = new FuncMultiValueConverter<object?, string>(values =>
                {
                    var value = values.ToArray();
                    return value.Length == 3 && value[2] is true
                        ? value[0] as string ?? string.Empty
                        : value.ElementAtOrDefault(1) as string ?? string.Empty;
                })
            });
            return text;
        }, supportsRecycling: false);
        manual.Children.Add(ports);
        var manualPort = ViewFactory.Input(nameof(AvaloniaShellVM.ManualPortName),
            DesktopPlatform.IsMacOS ? "/dev/cu.usbserial-0001" : Strings.Work_ManualPortNameWatermark);
        manualPort.Name = "ManualSerialPortName";
        manual.Children.Add(manualPort);
        // Limits baud from 110 to 4,000,000 in steps of 100; NumberInputConverter converts between
        // the spinner value and BaudRate.
        NumericUpDown baud = new() { Minimum = 110, Maximum = 4_000_000, Increment = 100, FormatString = "0" };
        baud.Bind(NumericUpDown.ValueProperty, new Binding(nameof(AvaloniaShellVM.BaudRate)) { Mode = BindingMode.TwoWay, Converter = NumberInputConverter.Instance });
        manual.Children.Add(ViewFactory.PropertyRow(Resource.BaudRate, baud));
        manual.Children.Add(ViewFactory.Button(Strings.Work_ConnectSerial, nameof(AvaloniaShellVM.ConnectSerialCommand), "secondary"));
        Button details = new() { Content = Strings.Work_DetailedPortSettings, HorizontalAlignment = HorizontalAlignment.Stretch };
        details.Classes.Add("secondary");
        details.Name = "ManualSerialDetails";
        details.Click += (_, _) =>
        {
            // Ignores the click if the view was rebuilt after this button was made, since the
            // DataContext or the list then differs.
            if (!ReferenceEquals(DataContext, shell) || !ReferenceEquals(_portInventory, list))
                return;
            _manualFlyout?.Hide();
            shell.ConfigureSerialTarget();
        };
        manual.Children.Add(details);
        // Assigned only after the panel is complete; the flyout is attached to the list and opens
        // below its left edge.
        _portInventory = list;
        _manualFlyout = new ManualSerialFlyout(this, shell, manualPort) { Content = manual, Placement = PlacementMode.BottomEdgeAlignedLeft };
        FlyoutBase.SetAttachedFlyout(list, _manualFlyout);
        Content = root;
    }

    private static Control PortRow(COMPortVM port, AvaloniaShellVM shell)
    {
        Grid row = new()
        {
            RowDefinitions = RowDefinitions.Parse("Auto,Auto"),
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto")
        };
        // A null port yields an empty row grid.
        if (port is null)
            return row;
        // Put the human device description first; port names are too terse to identify real adapters.
        TextBlock text = new() { Margin = new(3), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        text.Bind(TextBlock.TextProperty, new Binding(nameof(COMPortVM.Description)));
        text.Bind(ToolTip.TipProperty, new Binding(nameof(COMPortVM.Description)));
        row.Children.Add(text);
        Button connect = ViewFactory.ToolbarButton(Resource.Connect, "Plug");
        connect.Margin = new(2, 0);
        // Does nothing while busy; otherwise it clears ManualPortName and selects this port before
        // running ConnectSerialCommand. IsEnabled is also bound to the inverse of IsBusy.
        connect.Command = new AsyncRelayCommand(async () =>
        {
            if (shell.IsBusy) return;
            shell.ManualPortName = string.Empty;
            shell.SelectedPort = port;
            await shell.ConnectSerialCommand.ExecuteAsync(null);
        });
        connect.Bind(InputElement.IsEnabledProperty, new Binding(nameof(AvaloniaShellVM.IsBusy)) { Source = shell, Converter = BoolConverters.Not });
        Grid.SetColumn(connect, 1);
        row.Children.Add(connect);
        Button settings = ViewFactory.ToolbarButton(Resource.ConfigurePort, "Settings");
        settings.Margin = new(2, 0);
        // Enabled only when both values are bools and both are false, so the port must be closed
        // and the shell idle. Example: IsPortOpen false and IsBusy true gives disabled; a non-bool
        // value also disables.
        settings.Bind(InputElement.IsEnabledProperty, new MultiBinding
        {
            Bindings = { new Binding(nameof(PortVM.IsPortOpen)), new Binding(nameof(AvaloniaShellVM.IsBusy)) { Source = shell } },
            Converter = new FuncMultiValueConverter<object?, bool>(values => values.All(value => value is bool enabled && !enabled))
        });
        settings.Click += (_, _) =>
        {
            // The handler checks the same conditions again on the current values before clearing
            // the manual name and opening the serial configuration for this port.
            if (shell.IsBusy || port.IsPortOpen) return;
            shell.ManualPortName = string.Empty;
            shell.SelectedPort = port;
            shell.ConfigureSerialTarget();
        };
        Grid.SetColumn(settings, 2);
        row.Children.Add(settings);

        TextBlock identity = new()
        {
            Margin = new(3, 0, 3, 2), FontSize = 11, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        identity.Classes.Add("port-caption");
        identity.Bind(TextBlock.TextProperty, new Binding(nameof(COMPortVM.Caption)));
        identity.Bind(ToolTip.TipProperty, new Binding(nameof(COMPortVM.Caption)));
        // Visible only when Caption is a non-empty string, ShowComPortCaption is true, and the
        // caption differs from PortName. Example: Caption "COM3" with PortName "COM3" stays
        // hidden.
        identity.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Bindings = { new Binding(nameof(COMPortVM.Caption)), new Binding("ShowComPortCaption") { Source = shell.Customizing } },
            Converter = new FuncMultiValueConverter<object?, bool>(values =>
                values.ToArray() is [string caption, true] && caption.Length > 0 && caption != port.PortName)
        });
        Grid.SetRow(identity, 1);
        Grid.SetColumnSpan(identity, 3);
        row.Children.Add(identity);
        return row;
    }
}
