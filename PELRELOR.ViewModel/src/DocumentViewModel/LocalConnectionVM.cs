using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using CommandReceivedEventArgs = PELRELOR.Infrastructure.EventArgs.CommandReceivedEventArgs;
using DataSource = PELRELOR.Infrastructure.Services.DataSource;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.ViewModel.DocumentViewModel;

/// <summary>
/// Owns one serial or outbound TCP connection independently from its tool-window
/// presentation. Explicit synchronization turns concurrent connect and disconnect
/// attempts into ordered, idempotent operations.
/// </summary>
public sealed partial class LocalConnectionVM : SerialDataDocumentVM, IRecipient<DocumentBinaryMessage>,
    IAsyncDisposable, IRecipient<WriteMessage>, IRecipient<COMPortConfigChangedMessage>,
    IConnectedSerialDocument
{
    private CoTraceHostSession _coTrace;
    private CoTraceChatAttachment _coTraceChat;
    private bool _coTraceShutdownReserved;

    /// <summary>
    /// Called after the session has been cleaned up from a backend task. The flag is true
    /// when this session was still the connection selected by the document.
    /// </summary>
    public event EventHandler<bool> ConnectionClosed;

    private readonly IUiDispatcher _dispatcher;
    private readonly COMPortVM _serialPort;
    private readonly LocalNetworkPortVM _networkPort;
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _disposeSync = new();
    private readonly object _inputSync = new();
    private ConnectionSession _session;
    private Task _readCompletion;
    private TaskCompletionSource _inputsDrained;
    private int _activeInputs;
    private Task _disposeTask;
    private int _disposeRequested;
    private string _titleBeforeDisconnect;
    private string _serialSummary;

    [ObservableProperty]
    private bool connected;

    [ObservableProperty]
    private bool isConnecting;

    [ObservableProperty]
    private string exceptionMessage;

    /// <summary>Gets a value indicating whether shutdown has reserved this sharing.</summary>
    public bool IsCoTraceShutdownReserved => _coTraceShutdownReserved;

    /// <summary>Gets the active CoTrace host session, when this document is sharing.</summary>
    public CoTraceHostSession CoTrace => _coTrace;

    /// <summary>Gets the public CoTrace state for this local document.</summary>
    public CoTraceState CoTraceState
        => _coTrace?.State ?? new("stopped", false, PortVM.PortName, null, null, null, null, null);

    /// <summary>Binds an already-started host session to this attached local device.</summary>
    /// <param name="session">Host session created from this device.</param>
    public void AttachCoTrace(CoTraceHostSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (ConnectionKind != LocalConnectionKind.Serial)
        {
            throw new NotSupportedException(
                "CoTrace sharing is available for serial connections.");
        }
        if (_coTrace != null)
        {
            throw new InvalidOperationException(
                "The connection already owns a CoTrace session.");
        }

        _coTrace = session;
        session.Changed += CoTraceChanged;
        PortVM.PropertyChanged += CoTracePortSettingsChanged;
        CoTraceChanged();
    }

    /// <summary>
    /// Binds an attached collaboration room and its live chat to this device.
    /// </summary>
    /// <param name="api">Authenticated API used by the collaboration repository.</param>
    /// <param name="chat">Device chat panel receiving readable association entries.</param>
    public void AttachCoTraceChat(IApiService api, LiveChatVM chat)
    {
        if (_coTrace == null)
        {
            throw new InvalidOperationException("Attach the host session first.");
        }
        if (_coTraceChat != null)
        {
            throw new InvalidOperationException("Collaboration is already attached.");
        }

        _coTraceChat = new CoTraceChatAttachment(
            _coTrace, api, _dispatcher, Title, chat,
            () => !IsDisposed && !_coTraceShutdownReserved);
    }

    private async void CoTracePortSettingsChanged(object sender, PropertyChangedEventArgs args)
    {
        if (IsDisposed || (_coTrace is not { State.IsSharing: true }) || args.PropertyName is not
            (nameof(COMPortVM.BaudRate) or nameof(COMPortVM.DataBits) or
            nameof(COMPortVM.Parity) or nameof(COMPortVM.StopBit) or nameof(COMPortVM.Handshake)))
        {
            return;
        }

        // The expected session is captured before the await so a normal stop cannot
        // produce a device-side fault report.
        var session = _coTrace;
        try
        {
            await session.UpdateSerialSettingsAsync().ConfigureAwait(false);
        }
        catch (Exception) when (IsDisposed || !session.State.IsSharing)
        {
            // Sharing ended before the asynchronous settings update could complete.
        }
        catch (Exception)
        {
            await ReportCoTraceFailureAsync(Resource.Conn_CoTraceSerialSettingsShareFailed)
                .ConfigureAwait(false);
        }
    }

    private void CoTraceChanged()
    {
        if (IsDisposed)
        {
            return;
        }

        if (_coTraceShutdownReserved
            && _coTrace is { IsServerClosed: true, HasActiveDeviceCommands: true })
        {
            Volatile.Read(ref _session)?.Close();
        }

        var share = _coTrace?.Realtime;
        HostMode = _coTrace?.State.IsSharing ?? false;
        if (IsDisposed)
        {
            return;
        }
        ShareInfoMessage = _coTrace?.State.ShareUrl ?? string.Empty;
        if (IsDisposed)
        {
            return;
        }
        ShareStartTime = _coTrace?.State.StartedAt?.LocalDateTime;
        if (IsDisposed)
        {
            return;
        }
        ShowShareInfoBar = HostMode;
        if (IsDisposed)
        {
            return;
        }
        OnPropertyChanged(nameof(CoTraceState));
    }

    /// <summary>Sends a command received from another participant through this device.</summary>
    /// <param name="command">Validated plaintext command and participant metadata.</param>
    /// <returns>A task completed after the device receives the command.</returns>
    public async Task SendCoTraceCommandAsync(CommandReceivedEventArgs command)
    {
        ArgumentNullException.ThrowIfNull(command);
        BeginInput();
        try
        {
            if (_coTraceShutdownReserved
                && (_coTrace?.IsServerClosed ?? false))
            {
                Volatile.Read(ref _session)?.Close();
            }

            var session = GetWritableSession();

            var snapshot = command.Data.ToArray();
            await WriteToSessionAsync(snapshot, session).ConfigureAwait(false);
            if (DisplayInputData)
            {
                var participant = new ParticipantItem
                {
                    Id = command.Id, Role = command.Role, Name = command.Name
                };
                await _dispatcher.InvokeAsync(() =>
                    DisplayDataAsync(snapshot, DataProperty.ToSend, participant)).ConfigureAwait(false);
            }
        }
        finally
        {
            EndInput();
        }
    }

    /// <summary>Republishes device events through this device's CoTrace stream-role gate.</summary>
    /// <param name="message">Messenger event already dispatched by the concrete document type.</param>
    public async void Receive(DocumentBinaryMessage message)
    {
        var session = _coTrace;
        if (IsDisposed || session is not { State.IsSharing: true } ||
            !ReferenceEquals(message.Messenger, this) || message.Data.Length == 0 ||
            message.DataProp == DataProperty.InitMessage)
        {
            return;
        }
        try
        {
            await session.PublishAsync(
                message.DataProp is DataProperty.ToSend or DataProperty.Macro
                    ? DataSource.User
                    : DataSource.COM,
                message.Data, message.ParticipantRole, message.ParticipantId).ConfigureAwait(false);
        }
        catch (Exception) when (IsDisposed || !session.State.IsSharing)
        {
            // The device stopped sharing while publishing; ordinary data handling is unchanged.
        }
        catch (Exception)
        {
            await ReportCoTraceFailureAsync(Resource.Conn_CoTraceDataShareFailed)
                .ConfigureAwait(false);
        }
    }

    private async Task ReportCoTraceFailureAsync(string message)
    {
        try
        {
            await UpdateUiAsync(() =>
            {
                if (!IsDisposed)
                {
                    ExceptionMessage = message;
                }
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The owning application may already be shutting down.
        }
    }

    private async Task DisposeCoTraceAsync()
    {
        var session = _coTrace;
        if (session == null)
        {
            return;
        }
        session.Changed -= CoTraceChanged;
        PortVM.PropertyChanged -= CoTracePortSettingsChanged;
        await session.DisposeAsync().ConfigureAwait(false);
        _coTraceChat?.Dispose();
    }

    /// <summary>
    /// Stops this device's CoTrace host before the shared capture is closed. A null timeout set
    /// uses the session's configured stop timeouts.
    /// </summary>
    /// <param name="timeouts">Explicit connection-close budgets, or null for normal timeouts.</param>
    /// <returns>A task completed when this host reaches a terminal state.</returns>
    public async Task PrepareCoTraceShutdownAsync(CoTraceStopTimeouts timeouts = null)
    {
        var session = _coTrace;
        if (session == null)
        {
            return;
        }

        // Stop every device host before any participant disconnects the shared capture.
        _coTraceShutdownReserved = true;
        await _dispatcher.InvokeAsync(() =>
        {
            CoTraceChanged();
            return Task.CompletedTask;
        });
        await session.StopAsync(
            timeouts ?? session.StopTimeouts, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Gets the concrete transport kind owned by this document.</summary>
    public LocalConnectionKind ConnectionKind { get; }

    /// <summary>Gets a value indicating whether this document has started teardown.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposeRequested) != 0;

    /// <summary>
    /// Initializes a serial document. The supplied port remains application-owned; disposal
    /// closes the port but does not dispose the source view model.
    /// </summary>
    /// <param name="port">Serial device view model.</param>
    /// <param name="config">Application configuration.</param>
    /// <param name="loggerService">Receive-log service.</param>
    /// <param name="customizingVM">Screen-customization presenter.</param>
    /// <param name="macroVM">Macro presenter.</param>
    /// <param name="dispatcher">UI dispatcher.</param>
    public LocalConnectionVM(COMPortVM port, AppConfiguration config, ILoggerService loggerService,
        CustomizingVM customizingVM, MacroDlgVM macroVM, IUiDispatcher dispatcher)
        : this(port ?? throw new ArgumentNullException(nameof(port)), null, config, loggerService,
            customizingVM, macroVM, dispatcher)
    {
    }

    /// <summary>
    /// Initializes an outbound TCP document. The target may be a host name, IPv4, or IPv6 address.
    /// </summary>
    /// <param name="host">Remote host name or IP address.</param>
    /// <param name="port">Remote TCP port from 1 through 65535.</param>
    /// <param name="config">Application configuration.</param>
    /// <param name="loggerService">Receive-log service.</param>
    /// <param name="customizingVM">Screen-customization presenter.</param>
    /// <param name="macroVM">Macro presenter.</param>
    /// <param name="dispatcher">UI dispatcher.</param>
    public LocalConnectionVM(string host, int port, AppConfiguration config, ILoggerService loggerService,
        CustomizingVM customizingVM, MacroDlgVM macroVM, IUiDispatcher dispatcher)
        : this(null, new LocalNetworkPortVM(host, port), config, loggerService, customizingVM, macroVM,
            dispatcher)
    {
    }

    /// <summary>
    /// Shared setup of both kinds: exactly one of <paramref name="serialPort"/> and
    /// <paramref name="networkPort"/> is given. Received data drives the macros.
    /// </summary>
    private LocalConnectionVM(COMPortVM serialPort, LocalNetworkPortVM networkPort, AppConfiguration config,
        ILoggerService loggerService, CustomizingVM customizingVM, MacroDlgVM macroVM, IUiDispatcher dispatcher)
        : base((PortVM)serialPort ?? networkPort, config, loggerService, customizingVM, macroVM)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _serialPort = serialPort;
        _networkPort = networkPort;
        ConnectionKind = serialPort != null ? LocalConnectionKind.Serial : LocalConnectionKind.Tcp;
        _readCompletion = Task.CompletedTask;
        MacroEnabled = true;
    }

    /// <summary>
    /// Establishes the selected physical connection. Concurrent callers are serialized; a caller
    /// that finds an open session returns without reconnecting.
    /// </summary>
    /// <param name="cancellationToken">Cancels pending connection setup.</param>
    /// <returns>A task that completes when setup succeeds or fails.</returns>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // Disposal may interrupt setup already admitted by the lifecycle lock.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
            _shutdown.Token);
        cancellationToken = startup.Token;

        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (_session is { IsClosed: false })
            {
                return;
            }
            // A failed read has terminal ownership, but its read loop still owns the stream.
            await _readCompletion.ConfigureAwait(false);
            // Pending writes and inputs are quiesced before the replacement session.
            await WaitForOutboundAsync().ConfigureAwait(false);

            await UpdateUiAsync(() =>
            {
                IsConnecting = true;
                ExceptionMessage = string.Empty;
            }).ConfigureAwait(false);

            ConnectionSession session = null;
            TcpClient tcp = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_serialPort != null)
                {
                    if (!_serialPort.IsPortOpen)
                    {
                        await Task.Run(_serialPort.Open, cancellationToken).ConfigureAwait(false);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    session = new ConnectionSession(_serialPort._serialPort.BaseStream, null, _serialPort);
                }
                else
                {
                    tcp = new TcpClient();
                    await tcp.ConnectAsync(_networkPort.Host, _networkPort.Port, cancellationToken)
                        .ConfigureAwait(false);
                    session = new ConnectionSession(tcp.GetStream(), tcp, null);
                    tcp = null;
                }

                if (IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(LocalConnectionVM));
                }
                // A cancellation observed after setup discards the unpublished session.
                cancellationToken.ThrowIfCancellationRequested();
                Volatile.Write(ref _session, session);
                await UpdateUiAsync(() =>
                {
                    ResetLocalStreamDecoders();
                    SetConnected(true);
                }).ConfigureAwait(false);

                session.ReadCompletion = Task.Run(() => ReceiveAsync(session));
                _readCompletion = session.ReadCompletion;
            }
            catch (Exception ex)
            {
                session?.Close();
                session?.DisposeCancellation();
                tcp?.Dispose();
                if (_serialPort != null)
                {
                    try { _serialPort.Close(); } catch { }
                }
                Volatile.Write(ref _session, null);
                await UpdateUiAsync(() =>
                {
                    SetConnected(false);
                    // Cancellation is not reported to the user.
                    if (ex is not OperationCanceledException)
                    {
                        ExceptionMessage = DescribeFailure(ex, PortVM.PortName, true);
                    }
                }).ConfigureAwait(false);
                throw;
            }
            finally
            {
                await UpdateUiAsync(() => IsConnecting = false).ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Stops any CoTrace sharing, closes the active connection and waits for its read loop
    /// and pending writes to finish.
    /// </summary>
    /// <returns>A task completed after the active session has finished closing.</returns>
    public async Task DisconnectAsync()
    {
        // Stop every device host before any participant disconnects the shared capture.
        if (!IsDisposed && _coTrace is { State.SessionId: not null } coTrace)
        {
            await coTrace.StopAsync().ConfigureAwait(false);
        }

        Task readCompletion;
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            var session = Interlocked.Exchange(ref _session, null);
            readCompletion = _readCompletion;
            session?.Close();
            await UpdateUiAsync(() => SetConnected(false)).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
        // The read loop owns the stream until it completes.
        await readCompletion.ConfigureAwait(false);
        await WaitForOutboundAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one buffer through the active connection.
    /// </summary>
    /// <param name="data">Bytes to send.</param>
    /// <returns>A task completed after the transport write completes.</returns>
    public override async Task WriteToPortAsync(ReadOnlyMemory<byte> data)
    {
        var session = GetWritableSession();
        await WriteToSessionAsync(data, session).ConfigureAwait(false);
    }

    private ConnectionSession GetWritableSession()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        var session = Volatile.Read(ref _session);
        if (session is null or { IsClosed: true })
        {
            throw new InvalidOperationException(Resource.ConnectionClosed);
        }
        return session;
    }

    private async Task WriteToSessionAsync(ReadOnlyMemory<byte> data, ConnectionSession session)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (session.IsClosed || !ReferenceEquals(Volatile.Read(ref _session), session))
            {
                throw new InvalidOperationException(Resource.ConnectionClosed);
            }
            await session.Stream.WriteAsync(data).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await UpdateUiAsync(() => ExceptionMessage = DescribeFailure(ex, PortVM.PortName, false))
                .ConfigureAwait(false);
            throw;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Writes caller-provided data and displays it only after the transport accepts it.
    /// The supplied bytes are copied before any asynchronous writing or display.
    /// </summary>
    /// <param name="data">Outbound command data whose supplied memory is read synchronously once.</param>
    /// <returns>A task completed after the data is written and displayed.</returns>
    public override async Task InputDataToPortAsync(ReadOnlyMemory<byte> data)
    {
        BeginInput();
        try
        {
            // BeginInput prevents a pending send from overlapping another disconnect transition.
            var session = GetWritableSession();

            // Display receives the same snapshot that is written.
            var snapshot = data.ToArray();
            ParticipantItem participant = null;
            if (_coTrace?.State.IsSharing ?? false)
            {
                try
                {
                    participant = await _coTrace
                        .RelayLocalCommandAsync(snapshot)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                    await UpdateUiAsync(() => ExceptionMessage =
                        Resource.Conn_CoTraceCommandNoticeShareFailed)
                        .ConfigureAwait(false);
                }
            }

            await WriteToSessionAsync(snapshot, session).ConfigureAwait(false);
            if (DisplayInputData)
            {
                await _dispatcher.InvokeAsync(() =>
                    DisplayDataAsync(snapshot, DataProperty.ToSend, participant)).ConfigureAwait(false);
            }
        }
        finally
        {
            EndInput();
        }
    }

    private void BeginInput()
    {
        lock (_inputSync)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (_activeInputs++ == 0)
            {
                _inputsDrained =
                    new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    private void EndInput()
    {
        lock (_inputSync)
        {
            if (--_activeInputs == 0)
            {
                _inputsDrained.TrySetResult();
            }
        }
    }

    private async Task WaitForOutboundAsync()
    {
        // Await the current write and the inputs admitted while that wait queued.
        await _writeGate.WaitAsync().ConfigureAwait(false);
        _writeGate.Release();
        Task inputsDrained;
        lock (_inputSync)
        {
            inputsDrained = _inputsDrained?.Task ?? Task.CompletedTask;
        }
        await inputsDrained.ConfigureAwait(false);
    }

    /// <summary>Handles a request addressed to this serial connection by its stable port name.</summary>
    /// <param name="message">Send request with a stable writable target.</param>
    public async void Receive(WriteMessage message)
    {
        if (IsDisposed || message.Target == null || message.Target.PortName != PortVM.PortName
            || !Connected)
        {
            return;
        }

        try
        {
            await InputDataToPortAsync(message.WriteData);
        }
        catch (OperationCanceledException) when (IsDisposed || !Connected)
        {
            // Disconnect may win the race after Connected and the write gate have been checked.
        }
        catch (ObjectDisposedException) when (IsDisposed || !Connected)
        {
            // Close may dispose the transport while this request is still queued.
        }
        catch (Exception ex)
        {
            await UpdateUiAsync(() => ExceptionMessage = DescribeFailure(ex, PortVM.PortName, false));
        }
    }

    private async Task ReceiveAsync(ConnectionSession session)
    {
        try
        {
            // Use a receive-owned buffer; each chunk is copied before display.
            var buffer = new byte[4096];
            while (true)
            {
                var count = await session.Stream.ReadAsync(buffer, session.Cancellation.Token)
                    .ConfigureAwait(false);
                if (count == 0 || session.IsClosed)
                {
                    break;
                }

                var snapshot = buffer.AsSpan(0, count).ToArray();
                await _dispatcher.InvokeAsync(async () =>
                {
                    if (session.IsClosed)
                    {
                        return;
                    }
                    IncrementTotalReceivedBytes(snapshot.Length);
                    await DisplayDataAsync(snapshot, DataProperty.Received);
                }).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is an expected part of explicit disconnect or application shutdown.
        }
        catch (ObjectDisposedException)
        {
            // The transport can be closed concurrently by explicit disconnect.
        }
        catch (IOException ex) when (ex.HResult == unchecked((int)0x80070490))
        {
            // Windows cancelled the in-flight read while the port was being closed.
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted)
        {
            // POSIX sockets report a concurrently aborted read rather than returning zero.
        }
        catch (Exception ex)
        {
            await UpdateUiAsync(() => ExceptionMessage = DescribeFailure(ex, PortVM.PortName, false))
                .ConfigureAwait(false);
        }
        finally
        {
            // A read that ended (peer hang-up, device error) ends its session, so a later
            // ConnectAsync opens a new one instead of finding this one still open.
            session.Close();
            await UpdateUiAsync(() =>
            {
                var owned = ReferenceEquals(Volatile.Read(ref _session), session);
                if (owned)
                {
                    SetConnected(false);
                }
                // A completion may close the superseded stream after connection has replaced it,
                // but it must never mark the replacement disconnected.
                ConnectionClosed?.Invoke(this, owned);
            }).ConfigureAwait(false);
        }
    }

    private void SetConnected(bool value)
    {
        Connected = value;
        // Outbound TCP has no external port lifecycle, so its IsPortOpen follows Connected.
        _networkPort?.SetConnected(value);
    }

    /// <summary>Refreshes the saved description for the serial connection this device uses.</summary>
    /// <param name="message">Configuration save notification from the Serial dialog.</param>
    public void Receive(COMPortConfigChangedMessage message)
    {
        var saved = message.ChangedCOMPortProperty;
        if (IsDisposed || !Connected || _serialPort == null || saved == null)
        {
            return;
        }

        var current = _serialPort.GetCOMPortProperty();
        if (saved.PortName != current.PortName || saved.BaudRate != current.BaudRate
            || saved.DataBits != current.DataBits || saved.Parity != current.Parity
            || saved.StopBits != current.StopBits || saved.Handshake != current.Handshake)
        {
            return;
        }

        _serialSummary = DescribeSerialSettings(current);
        ShowSerialSummary();
    }

    /// <summary>
    /// Shows the current serial summary without prefixing it with receive-session diagnostics.
    /// </summary>
    public void ShowSerialSummary()
    {
        if (!IsDisposed && _serialSummary is not null)
        {
            DisplayMessageAsync(_serialSummary, DataProperty.InitMessage);
        }
    }

    private static string DescribeSerialSettings(COMPortProperty port) =>
        string.Join(
            '\n',
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Resource.ConnectedToComport, port.PortName),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Resource.Vm_PortSummaryBaudRate, port.BaudRate),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Resource.Vm_PortSummaryParity,
                SerialSettingText.Parity(port.Parity)),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Resource.Vm_PortSummaryStopBits,
                SerialSettingText.StopBits(port.StopBits)),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Resource.Vm_PortSummaryDataBits, port.DataBits),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Resource.Vm_PortSummaryHandshake,
                SerialSettingText.Handshake(port.Handshake)),
            string.Empty,
            string.Empty);

    /// <summary>Translates a connection failure into user-oriented text.</summary>
    /// <param name="error">Observed connection exception.</param>
    /// <param name="portName">Configured port name used for access errors.</param>
    /// <param name="opening">Whether the failure occurred while preparing the connection.</param>
    /// <returns>Localized complete status text.</returns>
    public static string DescribeFailure(Exception error, string portName, bool opening)
    {
        var socket = error as SocketException ?? error.InnerException as SocketException;
        return socket?.SocketErrorCode switch
        {
            SocketError.ConnectionRefused => Resource.Conn_TcpConnectionRefused,
            SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                => Resource.Conn_TcpHostNotFound,
            SocketError.TimedOut => Resource.Conn_TcpConnectTimedOut,
            SocketError.ConnectionReset => Resource.Conn_TcpConnectionReset,
            _ => error switch
            {
                UnauthorizedAccessException { InnerException: IOException inner }
                    when opening && inner.HResult != 16 =>
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Resource.Conn_CommunicationFailed, inner.Message),
                UnauthorizedAccessException when opening =>
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Resource.Conn_PortAccessDenied, portName),
                ObjectDisposedException => Resource.ConnectionClosed,
                // ERROR_INVALID_HANDLE: closing the port during a pending read or write.
                IOException io when io.HResult == 6 && !opening
                    => Resource.ConnectionClosed,
                UnauthorizedAccessException or IOException or SocketException =>
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Resource.Conn_CommunicationFailed, error.Message),
                _ => error.Message
            }
        };
    }

    private Task UpdateUiAsync(Action action)
        => _dispatcher.InvokeAsync(() =>
        {
            action();
            return Task.CompletedTask;
        });

    /// <summary>Starts asynchronous connection shutdown and then invokes the Clear callback.</summary>
    protected override void Close()
    {
        // Disposal is started without waiting for it to finish.
        _ = DisposeAsync().AsTask();
        Clear?.Invoke();
    }

    /// <summary>
    /// Unregisters, cancels ordered teardown and idempotently closes the owned connection.
    /// The once-only teardown task is shared by graceful close and dispose.
    /// </summary>
    /// <returns>A value task completed after the connection is closed.</returns>
    public ValueTask DisposeAsync()
    {
        lock (_disposeSync)
        {
            if (_disposeTask == null)
            {
                // Disposal is published before unregistering, so later queued receives skip.
                Interlocked.Exchange(ref _disposeRequested, 1);
                WeakReferenceMessenger.Default.UnregisterAll(this);
                _shutdown.Cancel();
                _disposeTask = Task.Run(async () =>
                {
                    var failures = new List<Exception>();
                    try
                    {
                        await DisconnectAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(ex);
                    }
                    try
                    {
                        await DisposeCoTraceAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(ex);
                    }
                    if (failures.Count > 0)
                    {
                        throw new AggregateException(
                            Resource.App_LocalConnectionCleanupFailed, failures);
                    }
                });
            }
            return new ValueTask(_disposeTask);
        }
    }

    partial void OnConnectedChanged(bool value)
    {
        if (_serialPort is null)
        {
            return;
        }

        if (!value)
        {
            _titleBeforeDisconnect = Title;
            Title = $"{Title} ({Resource.Disconnect})";
            return;
        }

        if (_titleBeforeDisconnect is not null)
        {
            Title = _titleBeforeDisconnect;
            _titleBeforeDisconnect = null;
        }
        _serialSummary = DescribeSerialSettings(_serialPort.GetCOMPortProperty());
        ShowSerialSummary();
    }

    private sealed class ConnectionSession(Stream stream, TcpClient tcp, COMPortVM serial)
    {
        private int _closed;
        private int _cancellationDisposed;

        public Stream Stream { get; } = stream;
        public CancellationTokenSource Cancellation { get; } = new();
        public Task ReadCompletion { get; set; } = Task.CompletedTask;
        public bool IsClosed => Volatile.Read(ref _closed) != 0;

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }
            try { Cancellation.Cancel(); } catch { }
            try { Stream.Dispose(); } catch { }
            try { tcp?.Dispose(); } catch { }
            try { serial?.Close(); } catch { }
        }

        public void DisposeCancellation()
        {
            if (Interlocked.Exchange(ref _cancellationDisposed, 1) == 0)
            {
                Cancellation.Dispose();
            }
        }
    }

    private sealed class LocalNetworkPortVM(string host, int port) : PortVM
    {
        private bool _connected;

        public string Host { get; } = !string.IsNullOrWhiteSpace(host)
            ? host.Trim()
            : throw new ArgumentException(Resource.Mgr_TcpHostPortInvalid);
        public int Port { get; } = port is >= 1 and <= 65535 ? port
            : throw new ArgumentOutOfRangeException(nameof(port));

        public override string PortName
            => $"tcp://{(Host.Contains(':') ? $"[{Host}]" : Host)}:{Port}";
        public override bool IsPortOpen => _connected;

        public void SetConnected(bool value)
        {
            if (_connected == value)
            {
                return;
            }
            _connected = value;
            OnPropertyChanged(nameof(IsPortOpen));
        }
    }
}
