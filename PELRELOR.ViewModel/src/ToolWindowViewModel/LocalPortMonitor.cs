/*
 * Tracks the machine's serial ports by polling every half second and keeps one view model per port
 * name. Each refresh gets the names off the UI thread, then compares them with the dictionary on
 * the dispatcher: ports that vanished are closed and disposed, and new ones are created with any
 * saved JSON settings applied. Every result is published as an immutable sorted array and as a
 * messenger broadcast. Settings changes that arrive through the messenger are validated and
 * written to one file per port under their own lock. Start begins polling; DisposeAsync stops the
 * loop, waits for in-flight saves and refreshes, then closes every port and publishes an empty
 * list.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.Contracts;
using PELRELOR.Contracts.UI;
using Newtonsoft.Json;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>
/// Event-driven owner of local serial-port state. Hardware opens execute
/// through the supplied UI dispatcher.
/// </summary>
public sealed class LocalPortMonitor : IAsyncDisposable
{
    /// <summary>
    /// Live view of the latest published port snapshot. Each returned list is immutable.
    /// </summary>
    public IReadOnlyList<COMPortVM> Ports => Volatile.Read(ref _snapshot);
    /// <summary>
    /// Raised for close, dispose, creation, settings-load and settings-save failures and for failed
    /// polling refreshes; each subscriber is called separately, so a throwing handler neither skips
    /// the others nor reaches the monitor.
    /// </summary>
    public event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// Gets names from SerialPort.GetPortNames on a thread-pool thread and passes them through
    /// SerialPortNames.ForCurrentPlatform before a refresh sees them.
    /// </summary>
    public LocalPortMonitor(PELRELOR.Contracts.AppConfiguration config, IUiDispatcher dispatcher)
        : this(config, dispatcher, async token => await Task.Run(() =>
                SerialPortNames.ForCurrentPlatform(SerialPort.GetPortNames()), token).ConfigureAwait(false))
    {
    }
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Single-slot gate that keeps RefreshAsync calls from overlapping each other or the final
    /// teardown in StopAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly string _settingsDirectory;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _enumeratePorts;
    /// <summary>
    /// Only changed inside dispatcher callbacks in RefreshAsync and StopAsync.
    /// </summary>
    private readonly Dictionary<string, COMPortVM> _ports;
    /// <summary>
    /// On Windows "com3" and "COM3" become one key; on other platforms they are two different
    /// ports.
    /// </summary>
    private readonly StringComparer _portComparer;
    private readonly object _lifecycle = new();
    private readonly object _settingsSync = new();
    private Task? _monitorTask;
    private Task? _disposeTask;
    /// <summary>
    /// 0 while live and 1 once DisposeAsync runs; read with Volatile.Read because it is checked
    /// from the poll loop, messenger callbacks and callers.
    /// </summary>
    private int _disposed;

    // Immutable snapshot published after every refresh. Readers take the latest snapshot
    // with a single volatile read and never observe a partially updated collection.
    private IReadOnlyList<COMPortVM> _snapshot = Array.Empty<COMPortVM>();

    // Constructor for testing with custom port enumeration
    internal LocalPortMonitor(PELRELOR.Contracts.AppConfiguration config, IUiDispatcher dispatcher,
        Func<CancellationToken, Task<IReadOnlyList<string>>> enumeratePorts)
    {
        ArgumentNullException.ThrowIfNull(config);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _enumeratePorts = enumeratePorts ?? throw new ArgumentNullException(nameof(enumeratePorts));
        _settingsDirectory = config.UserComPortSettingsDir;
        // Created up front so later saves do not fail on a missing directory.
        Directory.CreateDirectory(_settingsDirectory);
        _portComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        _ports = new(_portComparer);

        // The static lambda casts the recipient instead of capturing this, so the messenger's weak
        // reference stays the only link; DisposeAsync unregisters it.
        WeakReferenceMessenger.Default.Register<COMPortConfigChangedMessage>(
            this,
            static (recipient, message) => ((LocalPortMonitor)recipient).SaveSettings(message));
    }

    public void Start()
    {
        lock (_lifecycle)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // Repeated calls reuse one loop; the lock with the disposed check means no loop can
            // start after DisposeAsync has begun.
            _monitorTask ??= Task.Run(MonitorAsync);
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Cancels when either the caller's token or the shutdown token fires.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        await _refreshGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var names = await _enumeratePorts(linked.Token).ConfigureAwait(false);
            // Checked again so a refresh cancelled during enumeration does not go to the
            // dispatcher.
            linked.Token.ThrowIfCancellationRequested();

            await _dispatcher.InvokeAsync(() =>
            {
                linked.Token.ThrowIfCancellationRequested();
                // Blank names are dropped, and the set uses the dictionary's comparer so its
                // membership matches the keys.
                var current = names.Where(name => !string.IsNullOrWhiteSpace(name)).ToHashSet(_ports.Comparer);

                // Keys are copied with ToArray because removing entries while enumerating the
                // dictionary would throw.
                foreach (var name in _ports.Keys.Where(name => !current.Contains(name)).ToArray())
                {
                    var port = _ports[name];
                    // Close and dispose each have their own try, so a failed close still leads to
                    // dispose and removal.
                    try { port.Close(); } catch (Exception ex) { ReportError(ex); }
                    try { port._serialPort.Dispose(); } catch (Exception ex) { ReportError(ex); }
                    _ports.Remove(name);
                }

                foreach (var name in current.OrderBy(name => name, _portComparer))
                {
                    if (_ports.ContainsKey(name))
                        continue;
                    try
                    {
                        // If construction throws, the port is reported and left out; the next
                        // refresh tries again because the name is still missing.
                        var port = new COMPortVM(name);
                        ApplySavedSettings(port);
                        _ports.Add(name, port);
                    }
                    catch (Exception ex)
                    {
                        ReportError(ex);
                    }
                }

                // Publish a fresh immutable snapshot, then notify consumers that it changed.
                var ordered = _ports.Values.OrderBy(port => port.PortName, _portComparer).ToArray();
                // Readers of Ports switch to this new array in one step; the message below gets
                // its own List copy.
                Volatile.Write(ref _snapshot, ordered);
                WeakReferenceMessenger.Default.Send(new COMPortListMessage(ordered.ToList()));
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task MonitorAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        try
        {
            while (true)
            {
                // Cancellation or disposal during shutdown ends the loop; any other failure is
                // reported on the dispatcher and polling continues.
                try { await RefreshAsync(_shutdown.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { break; }
                catch (ObjectDisposedException) when (Volatile.Read(ref _disposed) != 0) { break; }
                catch (Exception ex)
                {
                    await _dispatcher.InvokeAsync(() =>
                    {
                        ReportError(ex);
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
                }
                // Returns false, ending the loop, if the timer is disposed; shutdown cancellation
                // throws and is caught by the outer filter.
                if (!await timer.WaitForNextTickAsync(_shutdown.Token).ConfigureAwait(false))
                    break;
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    private void ApplySavedSettings(COMPortVM port)
    {
        lock (_settingsSync)
        {
            var path = GetSettingsPath(port.PortName);
            // With no saved file the port keeps its constructor defaults.
            if (!File.Exists(path)) return;
            try
            {
                // Bad JSON or values that fail validation are reported and leave the port
                // unchanged.
                var settings = JsonConvert.DeserializeObject<COMPortProperty>(File.ReadAllText(path));
                if (settings is not null)
                {
                    ValidateSerialSettings(settings);
                    port.SetCOMPortProperty(settings);
                }
            }
            catch (Exception ex) { ReportError(ex); }
        }
    }

    private void SaveSettings(COMPortConfigChangedMessage message)
    {
        lock (_settingsSync)
        {
            // Checked inside the lock so that once StopAsync has passed its empty lock, no save
            // can still write.
            if (Volatile.Read(ref _disposed) != 0) return;
            var settings = message.ChangedCOMPortProperty;
            if (settings is null || string.IsNullOrWhiteSpace(settings.PortName)) return;
            try
            {
                ValidateSerialSettings(settings);
                AtomicFile.WriteAllText(GetSettingsPath(settings.PortName),
                    JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Posted without waiting, because this can run on whichever thread sent the
                // message while _settingsSync is held.
                _dispatcher.Post(() => ReportError(ex));
            }
        }
    }

    /// <summary>
    /// The name is trimmed and then sanitized, so " COM3 " becomes "port_COM3.json".
    /// </summary>
    private string GetSettingsPath(string portName)
        => Path.Combine(_settingsDirectory, "port_" + FileNameSanitizer.ReplaceInvalidCharacters(portName.Trim()) + ".json");

    private static void ValidateSerialSettings(COMPortProperty properties)
    {
        // For example DataBits 9, BaudRate 0 or an undefined Parity value fails here.
        var valid = properties.BaudRate > 0 &&
                    properties.DataBits is >= 5 and <= 8 &&
                    Enum.IsDefined(properties.Parity) &&
                    Enum.IsDefined(properties.StopBits) &&
                    Enum.IsDefined(properties.Handshake);
        // Both callers catch this and send it to ErrorOccurred.
        if (!valid) throw new InvalidDataException(Resource.Mgr_SerialSettingsToSaveInvalid);
    }

    private void ReportError(Exception exception)
    {
        // The delegate is copied so an unsubscribe between the null check and the loop cannot
        // cause a null call.
        var handler = ErrorOccurred;
        if (handler is null) return;
        foreach (EventHandler<Exception> subscriber in handler.GetInvocationList())
        {
            try { subscriber(this, exception); }
            catch (Exception) { } // Must not alter port-monitor control flow.
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_lifecycle)
        {
            if (_disposeTask is null)
            {
                // Set before cancelling so the loop's ObjectDisposedException filter and the check
                // in SaveSettings already see disposal.
                Interlocked.Exchange(ref _disposed, 1);
                WeakReferenceMessenger.Default.UnregisterAll(this);
                _shutdown.Cancel();
                // Hardware close/dispose and settings-file writes may block. Keep that
                // work on one background owner; never synchronously re-enter a UI
                // dispatcher's queue from DisposeAsync.
                _disposeTask = Task.Run(StopAsync);
            }
            // Every call, first or repeated, returns the same teardown task.
            return new ValueTask(_disposeTask);
        }
    }

    private async Task StopAsync()
    {
        // The loop is awaited first so it cannot start another refresh during teardown.
        if (_monitorTask is not null)
            await _monitorTask.ConfigureAwait(false);
        // Taking and releasing the lock waits for a save that is already past its disposed check.
        lock (_settingsSync) { } // Wait for any save already past its disposed check.
        // Waits out a caller's RefreshAsync in progress; later callers fail on the disposed check
        // or on the cancelled shutdown token.
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                foreach (var port in _ports.Values)
                {
                    try { port.Close(); } catch (Exception ex) { ReportError(ex); }
                    try { port._serialPort.Dispose(); } catch (Exception ex) { ReportError(ex); }
                }
                _ports.Clear();
                Volatile.Write(ref _snapshot, Array.Empty<COMPortVM>());
                // Consumers get a final empty list so they drop references to the closed ports.
                WeakReferenceMessenger.Default.Send(new COMPortListMessage(new List<COMPortVM>()));
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
