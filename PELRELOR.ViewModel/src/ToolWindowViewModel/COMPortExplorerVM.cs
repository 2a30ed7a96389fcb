/*
 * Tool-window view model that keeps the serial-port list in step with port-list messages and
 * enriches each entry with caption, device id and USB flag from a device-discovery service. A
 * message first synchronizes AllPorts, then builds a case-insensitive key of the port names.
 * Discovery is queried only if that set changed or at least two seconds passed since the last
 * successful refresh, and a flag keeps it to one refresh at a time. Commands open and close ports
 * and report through events, or open dialogs. Dispose cancels pending discovery and unregisters
 * from the messenger; later messages are ignored.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.Collections;
using PELRELOR.Model.ToolWindowStatus;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Diagnostics;
using PELRELOR.Contracts.Logging;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using System;
using System.Threading.Tasks;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

public partial class COMPortExplorerVM : ToolWindowVM, IDisposable
{
    public event EventHandler<COMPortVM>? PortOpened;

    public event EventHandler<COMPortVM>? PortClosed;

    public event EventHandler<Exception>? PortErrorFired;

    private readonly IDialogService dialogService;
    private readonly ISerialDeviceDiscovery _deviceDiscovery;
    private readonly IProcessCatalog _processCatalog;
    private readonly CancellationTokenSource _disposeCancellation = new();
    private string? _lastPortSetKey;
    /// <summary>
    /// 0 or 1, swapped atomically so that a refresh started while another runs returns at once.
    /// </summary>
    private int _usbRefreshRunning;
    /// <summary>
    /// Starts at the default value, so the first message always passes the two-second test.
    /// </summary>
    private DateTimeOffset _lastUsbRefreshAt;
    /// <summary>
    /// 0 until Dispose sets it to 1; read with Volatile from the async paths.
    /// </summary>
    private int _disposed;

    [ObservableProperty] private bool _showComPortCaption = true;

    /// <summary>
    /// Shows the available COM
    /// </summary>
    public DeferrableObservableCollection<COMPortVM> AllPorts { get; } = new();

    //--------------------------------------------------------------
    // ctor
    //--------------------------------------------------------------

    public COMPortExplorerVM(
        IDialogService dialogService,
        ISerialDeviceDiscovery deviceDiscovery,
        IProcessCatalog processCatalog)
    {
        // 툴 ID & 제목
        SerializationId = "COMPortExplorerVM";
        Title = Resource.COMPortExplorer;
        DefaultDockSide = ToolItemDockSide.Left;

        WeakReferenceMessenger.Default.Register<COMPortListMessage>(this, (r, m)
            => ProcessCOMPortListMessage(m));

        WeakReferenceMessenger.Default.Register<COMPortExplorerConfigChangedMessage>(this, (r, m) =>
        {
            ShowComPortCaption = m.ShowComPortCaption;
        });

        this.dialogService = dialogService;
        _deviceDiscovery =
            deviceDiscovery ?? throw new ArgumentNullException(nameof(deviceDiscovery));
        _processCatalog =
            processCatalog ?? throw new ArgumentNullException(nameof(processCatalog));
    }

    [RelayCommand]
    private async Task Connect(COMPortVM port)
    {
        try
        {
            // Open runs on a thread-pool thread. Any failure is caught below and reported through
            // PortErrorFired instead of PortOpened.
            await Task.Run(() => port.Open());

            PortOpened?.Invoke(this, port);
        }
        catch (Exception ex) { PortErrorFired?.Invoke(this, ex); }
    }
    [RelayCommand]
    private void Disconnect(COMPortVM port)
    {
        try
        {
            // Unlike Connect, Close runs synchronously on the caller's thread.
            port.Close();
            PortClosed?.Invoke(this, port);
        }
        catch (Exception ex) { PortErrorFired?.Invoke(this, ex); }
    }

    //--------------------------------------------------------------
    #region Private method
    //--------------------------------------------------------------

    [LoggingOnExceptionAspect]
    private async void ProcessCOMPortListMessage(COMPortListMessage m)
    {
        // Messages that arrive after Dispose are dropped before they touch AllPorts.
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // 리스트 갱신을 우선 반영
        AllPorts.Synchronize(m.NowCOMList);

        // 메시지 1회 처리 키(포트 세트 비교)
        var key = BuildPortSetKey(AllPorts);
        if (!ShouldPerformUsbRefresh(key))
            return;

        await PerformUsbRefreshAsync(key);
    }

    private async Task<bool> UpdateUsbFlagsAsync(IEnumerable<COMPortVM> ports)
    {
        var devices =
            await _deviceDiscovery.GetDeviceInfoAsync(_disposeCancellation.Token);
        // Checked after the await, because Dispose may have run while discovery was pending.
        if (Volatile.Read(ref _disposed) != 0)
            return false;
        if (devices is null)
            return false;

        foreach (var p in ports)
        {
            // Ports missing from the device map are reset to Unknown and non-USB, so values from
            // an earlier refresh don't linger.
            if (devices.TryGetValue(p.PortName, out var info))
            {
                p.Caption = info.Caption;
                p.DeviceId = info.DeviceId;
                p.IsUsb = info.IsUsb;
            }
            else
            {
                p.Caption = Resource.Unknown;
                p.DeviceId = "Unknown";
                p.IsUsb = false;
            }
        }

        return true;
    }

    private async Task PerformUsbRefreshAsync(string key)
    {
        // Exchange returns the previous value; 1 means a refresh is already running, and this key
        // is not recorded, so a later message retries.
        if (Interlocked.Exchange(ref _usbRefreshRunning, 1) == 1)
            return;
        try
        {
            // 스냅샷으로 ObservableCollection 교차 접근 회피
            var snapshot = AllPorts.ToList();
            // A false result (disposed, or no device map) leaves the key and time unchanged, so
            // the next message tries again.
            var applied = await UpdateUsbFlagsAsync(snapshot);
            if (!applied)
                return;

            _lastPortSetKey = key;
            _lastUsbRefreshAt = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException) when (_disposeCancellation.IsCancellationRequested)
        {
            // Dispose 중 정상 취소
        }
        finally
        {
            // Cleared in finally, so a failing discovery can't leave refreshing blocked;
            // exceptions other than a dispose-time cancellation still propagate to the caller.
            Volatile.Write(ref _usbRefreshRunning, 0);
        }
    }

    private bool ShouldPerformUsbRefresh(string currentKey)
    {
        // Example: last refresh 1.5 s ago with an unchanged key returns false; at 2 s or later, or
        // with a different port set, it returns true.
        if (DateTimeOffset.UtcNow - _lastUsbRefreshAt >= TimeSpan.FromSeconds(2))
            return true;

        return !string.Equals(currentKey, _lastPortSetKey, StringComparison.Ordinal);
    }

    private static string BuildPortSetKey(IEnumerable<COMPortVM> ports)
    {
        // Ports COM3, com3 and COM1 give the key "COM1|COM3": empty names are dropped,
        // case-insensitive duplicates keep their first spelling, and the names are sorted.
        var names = ports
            .Select(p => p.PortName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return string.Join("|", names);
    }
    #endregion

    [RelayCommand]
    private void ShowProcessList(COMPortVM port)
    {
        dialogService.ShowDialog<ProcessListDlgVM>(new ProcessListDlgVM(port, _processCatalog), 800, 600);
    }

    [RelayCommand]
    private void OpenConfigure(COMPortVM port)
    {
        // The dialog receives the live port object, not a copy.
        dialogService.ShowDialog<ConfigureComportVM>(new ConfigureComportVM(port), 400, 420);
    }

    public void Dispose()
    {
        // A second call returns at once. Cancelling stops an in-flight discovery call, whose
        // OperationCanceledException PerformUsbRefreshAsync absorbs.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _disposeCancellation.Cancel();
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
