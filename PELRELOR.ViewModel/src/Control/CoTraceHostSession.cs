/*
 * Runs the host side of a shared serial session. It negotiates a session with the API, connects a
 * realtime channel, sends local serial data out through it and passes permitted remote commands to
 * the device, then tears everything down with a server close and a settlement lookup. One
 * semaphore serializes the stateful operations. A separate lock object guards the traffic fields
 * that publishing and command receipt touch from other threads. Checks on the UI-bound delegates
 * and the Changed notifications run through the dispatcher. Stopping runs in order: block traffic,
 * drain, close on the server (or the legacy lifetime-and-poll path), release the connection, drain
 * again, record the settlement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Infrastructure.EventArgs;
using PELRELOR.Infrastructure.Services;
using Lantevel.Client.PELRELOR.Dtos;
using Refit;

namespace PELRELOR.ViewModel.Control;

/// <summary>
/// The phase moves through "stopped", "starting", "sharing", "stopping" and back to "stopped".
/// "settings_unknown" marks an unclear configure outcome, and remote commands run only while the
/// phase is "sharing".
/// </summary>
public sealed class CoTraceHostSession : IPelrelorCoTraceSession, IAsyncDisposable
{
    private readonly IApiService _api;
    private readonly Func<string, IRealtime> _factory;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// These delegates are only ever invoked inside dispatcher calls, because they read UI-bound
    /// document and login state.
    /// </summary>
    private readonly Func<bool> _authenticated;
    private readonly Func<bool> _connected, _available;
    private readonly Func<SerialSettingsRequest?> _serialSettings;
    private readonly Func<CommandReceivedEventArgs, Task> _sendCommand;
    private readonly string _port, _title;
    /// <summary>
    /// Serializes start, configure, stop, state refresh, serial updates and lost-connection
    /// cleanup. It is not reentrant, so the private helpers called under it never wait on it
    /// themselves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaced as a whole record and read through Volatile in State, so other threads see either
    /// the old snapshot or the new one.
    /// </summary>
    private CoTraceState _state;
    private IRealtime? _realtime;
    private ParticipantItem? _self;
    /// <summary>
    /// Guards _acceptTraffic, _publishTail, the queue counters, _commands and _trafficCancellation,
    /// which publishers and realtime event threads touch outside the gate.
    /// </summary>
    private readonly object _traffic = new();
    private readonly HashSet<Task> _commands = [];
    /// <summary>
    /// The last link of the publication chain. Each new publication awaits it, so when it
    /// completes, every earlier publication has finished too.
    /// </summary>
    private Task _publishTail = Task.CompletedTask;
    /// <summary>
    /// Raised in PublishAsync and lowered in the finally of PublishAfterAsync, so they count
    /// publications accepted but not yet finished.
    /// </summary>
    private long _queuedBytes;
    private int _queuedItems;
    /// <summary>
    /// _serverClosed makes CloseServerAsync return true without another call. _legacyCloseProtocol
    /// is set after the close endpoint answers 404 or 405 and is cleared again at the next start.
    /// </summary>
    private bool _acceptTraffic, _disposed, _serverClosed, _legacyCloseProtocol;
    /// <summary>
    /// A Stopwatch timestamp taken once negotiation returns a session. 0 means no session was
    /// created, and it disables the legacy minimum-lifetime wait.
    /// </summary>
    private long _hostLifetimeTimestamp;
    /// <summary>
    /// Replaced at each successful start because EndShareAsync schedules cancellation of the
    /// current one.
    /// </summary>
    private CancellationTokenSource _trafficCancellation = new();
    /// <summary>
    /// An int so Interlocked can set it. Once it is 1, start is refused and in-flight starts abort
    /// before negotiating.
    /// </summary>
    private int _disposeRequested;
    private int _activeDeviceCommands;
    /// <summary>
    /// The exact delegates subscribed to the realtime events, kept so ReleaseRealtimeAsync can
    /// unsubscribe them.
    /// </summary>
    private Action<CommandReceivedEventArgs>? _commandHandler;
    private Action? _disconnectHandler;
    /// <summary>
    /// After a stop, _settlementSid names the session whose charge is still tracked. _settlement is
    /// null before any lookup, and HasSettlement false means a lookup ran but nothing final is
    /// known yet.
    /// </summary>
    private string? _settlementSid;
    private CoTraceSettlement? _settlement;

    /// <summary>
    /// Returned as "stopped_unconfirmed" whenever the server close could not be confirmed.
    /// </summary>
    private const string UnconfirmedStopMessage = "CoTrace sharing ended on this PC and its realtime connection was released, but the server did not confirm the close. The server settles the session automatically when it detects the host disconnect, so the charge appears in the PELRELOR credit usage log later. Do not retry stopping.";

    /// <summary>
    /// The first two values apply only to the legacy close path. OperationTimeout is the deadline
    /// of every CancellationTokenSource that Deadline() creates.
    /// </summary>
    internal TimeSpan LegacySettlementPollInterval { get; set; } = TimeSpan.FromMilliseconds(250);
    internal TimeSpan LegacyMinimumHostLifetime { get; set; } = TimeSpan.FromMilliseconds(1100);
    internal TimeSpan OperationTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public CoTraceStopTimeouts StopTimeouts { get; set; } = CoTraceStopTimeouts.Interactive;

    /// <summary>
    /// The Volatile reads let callers poll these from any thread without taking the gate; Self is
    /// read plainly.
    /// </summary>
    public CoTraceState State => Volatile.Read(ref _state);
    public IRealtime? Realtime => Volatile.Read(ref _realtime);
    public ParticipantItem? Self => _self;
    public bool IsDisposed => Volatile.Read(ref _disposed);
    public bool HasActiveDeviceCommands => Volatile.Read(ref _activeDeviceCommands) != 0;
    public bool IsServerClosed => Volatile.Read(ref _serverClosed);
    /// <summary>
    /// Invoked on the dispatcher during StartAsync. A non-null result aborts the start and is
    /// returned to the caller unchanged.
    /// </summary>
    public Func<CoTraceResult?>? StartGuard { get; set; }
    /// <summary>
    /// Raised on the dispatcher by NotifyAsync, where each handler is isolated from the others'
    /// exceptions.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Only api, realtimeFactory and dispatcher are null-checked; the other delegates are used as
    /// given. isAvailable defaults to always true.
    /// </summary>
    public CoTraceHostSession(IApiService api, Func<string, IRealtime> realtimeFactory, IUiDispatcher dispatcher, Func<bool> authenticated, Func<bool> connected, Func<SerialSettingsRequest?> serialSettings, Func<CommandReceivedEventArgs, Task> sendCommand, string portName, string title, Func<bool>? isAvailable = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _factory = realtimeFactory ?? throw new ArgumentNullException(nameof(realtimeFactory));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _authenticated = authenticated;
        _connected = connected;
        _serialSettings = serialSettings;
        _sendCommand = sendCommand;
        _available = isAvailable ?? (() => true);
        _port = portName; _title = title;
        _state = new CoTraceState("stopped", false, portName);
    }

    /// <summary>
    /// While sharing, this refreshes options and the rate from the server. After a stop, it retries
    /// the settlement lookup until the charge is final.
    /// </summary>
    public async Task<CoTraceResult> GetAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_state.IsSharing && _state.SessionId is { } refreshSid)
            {
                try
                {
                    // The deadline is linked with the caller's token. WaitAsync returns on
                    // cancellation even if the API call itself does not observe the token.
                    using var deadline = Deadline();
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, cancellationToken);
                    var dto = await _api.GetSessionSettingsAsync(refreshSid, linked.Token).WaitAsync(linked.Token);
                    _state = _state with { Phase = "sharing", Options = FromDto(dto), CostPerSecond = Rate(dto) };
                    await NotifyAsync();
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch { return Result("state_unavailable", "Local sharing state is retained; server settings could not be refreshed."); }
            }
            // This also runs when _settlement is null, because null?.HasSettlement != true
            // evaluates to true.
            if (_settlementSid is not null && _settlement?.HasSettlement != true)
                await RefreshSettlementAsync(cancellationToken);
            return Result("ok", "CoTrace state. HOST_PAY charges the host for all participants; DUTCH_PAY still charges the host for anonymous guests.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs the same preconditions as StartAsync without creating anything. A null result means a
    /// start may proceed.
    /// </summary>
    public async Task<CoTraceResult> ReviewStartAsync(CoTraceOptions options, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return await RefuseStartAsync(options); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Checks, in order, disposal, option validity, an existing share, document availability, login
    /// and serial connection. Normalize's result is discarded here; it is called only so that
    /// invalid options throw.
    /// </summary>
    private async Task<CoTraceResult?> RefuseStartAsync(CoTraceOptions options)
    {
        ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeRequested) != 0, this);
        Normalize(options);
        if (_state.IsSharing)
            return Result("already_sharing", "Existing session retained. Starting again never changes its payment mode; stop it before opening another.");
        var authenticated = false; var connected = false; var available = false;
        // All three delegates are read in one dispatcher call, so they come from one consistent UI
        // moment.
        await _dispatcher.InvokeAsync(() => { available = _available(); authenticated = _authenticated(); connected = _connected(); return Task.CompletedTask; });
        if (!available)
            return Result("document_unavailable", "The communication document was retired.");
        if (!authenticated)
            return Result("login_required", "Sign in to PELRELOR before starting CoTrace. No session was created.");
        if (!connected)
            return Result("not_connected", "Connect this serial document before sharing it.");
        return null;
    }

    public async Task<CoTraceResult> StartAsync(CoTraceOptions options, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The refusal check runs under the same gate hold as the start, so no other operation
            // can change sharing state in between.
            var refusal = await RefuseStartAsync(options);
            if (refusal is not null) return refusal;
            options = Normalize(options);
            cancellationToken.ThrowIfCancellationRequested();
            // A leftover session id or connection from an earlier share is ended first, with the
            // settlement lookup skipped.
            if (_state.SessionId is not null || _realtime is not null) await EndShareAsync(StopTimeouts with { QuerySettlement = false });
            _serverClosed = false;
            // "starting" is published before the second dispatcher check, so the UI reflects the
            // attempt even if it is blocked.
            _state = new CoTraceState("starting", false, _port, Options: options);
            await NotifyAsync();
            var authenticated = false; var connected = false; var available = false;
            SerialSettingsRequest? serial = null;
            CoTraceResult? blocked = null;
            try
            {
                await _dispatcher.InvokeAsync(() =>
                {
                    // The guard and the delegates are evaluated again, because conditions may have
                    // changed since the refusal check. Serial settings are read only when every
                    // check passes.
                    blocked = StartGuard?.Invoke();
                    available = _available(); connected = _connected(); authenticated = _authenticated();
                    if (blocked is null && available && connected && authenticated) serial = _serialSettings();
                    return Task.CompletedTask;
                });
            }
            catch (Exception) { blocked = new CoTraceResult("state_unavailable", _port, "Document ownership could not be confirmed. No session was created."); }
            // Any block, including disposal or caller cancellation, resets the state to "stopped"
            // first. Cancellation then throws instead of returning a result.
            if (blocked is not null || !available || !connected || !authenticated || Volatile.Read(ref _disposeRequested) != 0 || cancellationToken.IsCancellationRequested)
            {
                _state = new CoTraceState("stopped", false, _port);
                await NotifyAsync();
                cancellationToken.ThrowIfCancellationRequested();
                // Without a guard result, an unauthenticated user gets "login_required".
                // Unavailability, disconnection and disposal all report "document_unavailable".
                return blocked ?? (!authenticated ? Result("login_required", "Sign in to PELRELOR before starting CoTrace. No session was created.") : Result("document_unavailable", "Document shutdown or disconnection began before session creation. No session was created."));
            }
            // Clears the close and settlement tracking before negotiating, so a still-pending
            // settlement of an earlier session is no longer followed.
            _legacyCloseProtocol = false; _hostLifetimeTimestamp = 0; _settlementSid = null; _settlement = null;
            // One deadline covers negotiation, connection, every group join and the settings read.
            using var operation = Deadline();
            try
            {
                var negotiation = await _api.NegotiateHostAsync(new CollaborationSettingsRequest { Settings = ToDto(options), Serial = serial }, operation.Token).WaitAsync(operation.Token);
                // An empty sid, or one longer than 1024 characters, is rejected before it is
                // stored.
                if (string.IsNullOrWhiteSpace(negotiation.Sid) || negotiation.Sid.Length > 1024) throw new InvalidOperationException("Invalid session response.");
                // The sid is recorded immediately, so the failure path's EndShareAsync closes the
                // new session on the server.
                _state = _state with { SessionId = negotiation.Sid };
                _hostLifetimeTimestamp = Stopwatch.GetTimestamp();
                _serverClosed = false;
                // Accepts only an absolute wss or https URL of at most 16384 characters with no
                // user info. Anything else is rejected, and the failure path closes the session.
                if (negotiation.AbsoluteUrl.Length > 16384 || !Uri.TryCreate(negotiation.AbsoluteUrl, UriKind.Absolute, out var access) || access is not ({ Scheme: "wss" or "https" }) || access.UserInfo.Length != 0) throw new InvalidOperationException("Invalid realtime response.");
                // The connection is stored before connecting so a later failure still releases it.
                // Both handlers capture this instance, and the owner comparisons in ReceiveCommand
                // and EndLostShareAsync then ignore events from a replaced connection.
                var realtime = _factory(negotiation.Sid);
                _realtime = realtime;
                if (realtime is SerialRealtime serialRealtime) serialRealtime.DisplayName = negotiation.Name;
                _commandHandler = command => ReceiveCommand(realtime, command);
                _disconnectHandler = () => OnDisconnected(realtime);
                realtime.CmdReceived += _commandHandler;
                realtime.Disconnected += _disconnectHandler;
                await realtime.ConnectAsync(negotiation.AbsoluteUrl, operation.Token);
                // Joins every GroupType value, one at a time, in enum order.
                foreach (var group in Enum.GetValues<GroupType>()) await realtime.JoinAsync(group, operation.Token);
                var stillAvailable = false;
                // The document is checked again after connecting, because the UI may have retired
                // it during the network wait.
                await _dispatcher.InvokeAsync(() => { stillAvailable = _available() && _connected(); return Task.CompletedTask; });
                if (!stillAvailable || !realtime.IsConnected) throw new InvalidOperationException("Communication retired during startup.");
                decimal? rate = null;
                try
                {
                    // A payment mode that differs from the requested one aborts the start and
                    // closes the session. Any other failure keeps the requested options with no
                    // known rate.
                    var dto = await _api.GetSessionSettingsAsync(negotiation.Sid, operation.Token).WaitAsync(operation.Token);
                    var effective = FromDto(dto);
                    if (effective.SettlementMode != options.SettlementMode)
                        throw new PaymentModeMismatchException();
                    options = effective;
                    rate = Rate(dto);
                }
                catch (PaymentModeMismatchException) { throw; }
                catch (Exception) { }
                // A final check after the settings read; a retirement here also closes the
                // session.
                await _dispatcher.InvokeAsync(() => { stillAvailable = _available() && _connected(); return Task.CompletedTask; });
                if (!stillAvailable || !realtime.IsConnected) throw new InvalidOperationException("Communication retired during startup.");
                _self = new ParticipantItem { Id = negotiation.Id, Name = negotiation.Name, Role = negotiation.Role };
                _state = new CoTraceState("sharing", true, _port, negotiation.Sid, PELRELOR.Contracts.Control.CoTraceShareLink.Create(new("https://product.example/"), negotiation.Sid), DateTimeOffset.Now, options, rate);
                _settlementSid = null; _settlement = null;  // nothing is known about this session's settlement yet
                // Traffic reopens with a fresh cancellation source, because EndShareAsync
                // scheduled cancellation of the previous one.
                lock (_traffic) { _trafficCancellation.Dispose(); _trafficCancellation = new CancellationTokenSource(); _acceptTraffic = true; }
                await NotifyAsync();
                return Result("ok", "CoTrace started with " + options.SettlementMode + ". The host pays for anonymous guests in both modes. Rates are server supplied; no pre-start quote is available.");
            }
            catch (Exception error)
            {
                // Closes whatever was created, using the full stop timeouts, including the
                // settlement lookup if it is enabled.
                var closed = await EndShareAsync(StopTimeouts);
                // Maps HTTP 401 to "login_required", 402 to "billing_rejected" and 403 to
                // "access_denied". Every other failure, including invalid responses and a mode
                // mismatch, becomes "start_failed".
                var status = error is ApiException { StatusCode: HttpStatusCode.Unauthorized } ? "login_required"
                    : error is ApiException { StatusCode: HttpStatusCode.PaymentRequired } ? "billing_rejected"
                    : error is ApiException { StatusCode: HttpStatusCode.Forbidden } ? "access_denied" : "start_failed";
                return Result(status, "CoTrace startup did not complete. " + (status == "billing_rejected" ? "The server rejected billing; check your PELRELOR credits and payment conditions. " : "") + "No automatic creation retry is performed. " + (closed ? "Known session resources were closed." : "The server did not confirm closing the created session; the server ends and settles it automatically."));
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<CoTraceResult> ConfigureAsync(CoTraceOptionsPatch patch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(patch);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeRequested) != 0, this);
            if (!_state.IsSharing || _state.SessionId is not { } sid) return Result("not_sharing", "Start CoTrace before changing session settings.");
            // An unknown mode string throws ArgumentException from ParseMode; the finally still
            // releases the gate.
            var mode = patch.SettlementMode is null ? null : ParseMode(patch.SettlementMode);
            // A mode change is refused locally before any server call.
            if (mode is not null && mode != _state.Options?.SettlementMode) return Result("payment_mode_locked", "Payment mode cannot change after sharing starts. Stop and create a new session to change it.");
            // The whole configure (reconciliation + update + apply + notify) runs under one deadline.
            using var deadline = Deadline();
            SessionSettingsDto current;
            // The caller's token is not passed to these server calls. It is only checked once
            // before the update is sent.
            try { current = await _api.GetSessionSettingsAsync(sid, deadline.Token).WaitAsync(deadline.Token); }
            catch (Exception) { return Result("state_unavailable", "No settings were changed because current server settings could not be read."); }
            var effective = FromDto(current);
            // When the server mode differs, the server snapshot is adopted and the phase becomes
            // "settings_unknown". That blocks remote commands until GetAsync sets "sharing" again.
            if (effective.SettlementMode != _state.Options?.SettlementMode)
            {
                _state = _state with { Options = effective, CostPerSecond = Rate(current), Phase = "settings_unknown" };
                await NotifyAsync(); return Result("payment_mode_changed", "Server payment mode differs from the known session. No settings update was sent; refresh state before continuing.");
            }
            // Every property not in the patch defaults to the effective server snapshot.
            if (mode is not null && mode != effective.SettlementMode) return Result("payment_mode_locked", "Payment mode cannot change after sharing starts.");
            // Example: a patch with only AllowGuest = false copies every other value from the
            // server and turns guests off. Normalize then forces AllowGuestCommand and
            // AllowGuestChat to false as well.
            var desired = effective with
            {
                AllowGuest = patch.AllowGuest ?? effective.AllowGuest,
                AllowMemberCommand = patch.AllowMemberCommand ?? effective.AllowMemberCommand,
                AllowGuestCommand = patch.AllowGuestCommand ?? effective.AllowGuestCommand,
                AllowMemberChat = patch.AllowMemberChat ?? effective.AllowMemberChat,
                AllowGuestChat = patch.AllowGuestChat ?? effective.AllowGuestChat,
                MaxParticipants = patch.MaxParticipants ?? effective.MaxParticipants
            };
            // Also range-checks MaxParticipants, so a patch outside 0-255 throws
            // ArgumentOutOfRangeException.
            desired = Normalize(desired);
            // Apply new permissions only after a final check that the document is still available.
            var available = false;
            await _dispatcher.InvokeAsync(() => { available = _available(); return Task.CompletedTask; });
            if (!available)
                return Result("document_unavailable", "No settings were changed; the communication document was retired.");
            cancellationToken.ThrowIfCancellationRequested();
            // Carry the current server rate so that an update does not change billing.
            var requested = ToDto(desired);
            requested.CostPerSecond = current.CostPerSecond;
            try
            {
                // The phase returns to "sharing" only when the server echoes the expected payment
                // mode.
                var dto = await _api.UpdateSessionSettingsAsync(sid, requested, deadline.Token).WaitAsync(deadline.Token);
                var actual = FromDto(dto);
                _state = _state with
                {
                    Phase = actual.SettlementMode == desired.SettlementMode ? "sharing" : "settings_unknown",
                    Options = actual,
                    CostPerSecond = Rate(dto)
                };
                await NotifyAsync();
                if (actual.SettlementMode != desired.SettlementMode)
                    return Result("payment_mode_changed", "Server returned a different payment mode. The actual state is retained; refresh before continuing.");
                return Result("ok", "CoTrace permissions and participant limit updated; payment mode is unchanged.");
            }
            catch (Exception)
            {
                // A failure or timeout leaves the server state unknown. "settings_unknown" then
                // pauses remote commands until a later GetAsync succeeds.
                _state = _state with { Phase = "settings_unknown" };
                await NotifyAsync();
                return Result("settings_unknown", "The update outcome is unknown. Refresh state before retrying; remote device commands are paused until settings are known.");
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Uses the StopTimeouts property, which is interactive by default.
    /// </summary>
    public Task<CoTraceResult> StopAsync(CancellationToken cancellationToken = default)
        => StopAsync(StopTimeouts, cancellationToken);

    /// <summary>
    /// The caller's token only guards the gate wait and the first check. The shutdown itself is
    /// bounded by the timeouts alone.
    /// </summary>
    public async Task<CoTraceResult> StopAsync(CoTraceStopTimeouts timeouts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeouts);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Already stopped: this only reports, and optionally refreshes, the tracked
            // settlement, bounded by the close timeout and the caller's token.
            if (_state.SessionId is null && _realtime is null)
            {
                if (timeouts.QuerySettlement && _settlementSid is not null && _settlement?.HasSettlement != true)
                    using (var limit = new CancellationTokenSource(timeouts.Close)) await RefreshSettlementAsync(cancellationToken, limit.Token);
                // The outcome depends on the tracked settlement. With no tracked session or a
                // final charge, the result is "stopped". A server-confirmed close still awaiting
                // its charge gives "settlement_pending". An unconfirmed close gives
                // "stopped_unconfirmed".
                if (_settlementSid is null || _settlement?.HasSettlement == true)
                    return Result("stopped", "CoTrace is stopped. Pending settlement is never reported as a zero charge.");
                return Result(_serverClosed ? "settlement_pending" : "stopped_unconfirmed",
                    _serverClosed ? "CoTrace is stopped. Pending settlement is never reported as a zero charge." : UnconfirmedStopMessage);
            }
            // EndShareAsync returns false only when the server did not confirm the close.
            if (!await EndShareAsync(timeouts)) return Result("stopped_unconfirmed", UnconfirmedStopMessage);
            return Result(_settlement?.HasSettlement == true ? "stopped" : "settlement_pending", _settlement?.HasSettlement == true ? "CoTrace stopped; server settlement is final." : "CoTrace stopped; server settlement is pending or unavailable.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Callable from any thread. Data is silently dropped while traffic is not accepted. The
    /// returned task is the new tail, so awaiting it also waits for every earlier publication.
    /// </summary>
    public Task PublishAsync(DataSource source, ReadOnlyMemory<byte> data, string? role = null, string? id = null)
    {
        if (data.IsEmpty)
            return Task.CompletedTask;
        lock (_traffic)
        {
            // The tail is armed only while traffic is accepted and a realtime connection exists.
            var realtime = _realtime;
            if (!_acceptTraffic || realtime is null) return Task.CompletedTask;
            // Bound the queued publications by size and count.
            if (data.Length > 1024 * 1024 || _queuedBytes + data.Length > 4L * 1024 * 1024 || _queuedItems >= 512)
                return Task.FromException(new InvalidOperationException("CoTrace publication queue limit exceeded."));
            // Copied so the caller may reuse its memory once this returns.
            var owned = data.ToArray();
            _queuedBytes += owned.Length;
            _queuedItems++;
            // Chaining under the lock makes the send order match the call order.
            _publishTail = PublishAfterAsync(_publishTail, realtime, source, owned, role, id,
                _trafficCancellation.Token);
            return _publishTail;
        }
    }

    /// <summary>
    /// Waits for the previous link and ignores its failure. Once the traffic token is cancelled,
    /// the throw before sending drops the queued bytes. The finally releases the counters, so the
    /// queue limits recover even after failures.
    /// </summary>
    private async Task PublishAfterAsync(Task previous, IRealtime realtime, DataSource source, byte[] bytes,
        string? role, string? id, CancellationToken trafficToken)
    {
        try
        {
            // A failure of the previous publication must not stop this one.
            try { await previous.ConfigureAwait(false); } catch { }
            using var deadline = Deadline();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(trafficToken, deadline.Token);
            linked.Token.ThrowIfCancellationRequested();
            await realtime.SendBinaryDataAsync(source, bytes, role, id, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            lock (_traffic) { _queuedBytes -= bytes.Length; _queuedItems--; }
        }
    }

    /// <summary>
    /// Runs without the gate, on a state snapshot. Relay failures are swallowed, and the host
    /// participant is returned either way; it is null if a stop cleared it meanwhile.
    /// </summary>
    public async Task<ParticipantItem?> RelayLocalCommandAsync(ReadOnlyMemory<byte> data)
    {
        var state = State;
        if (!state.IsSharing || state.SessionId is not { } sid) return null;
        using var body = new MemoryStream(data.ToArray(), writable: false);
        using var deadline = Deadline();
        try { await _api.RelayCmdMemberAsync(sid, body, deadline.Token); }
        catch (Exception) { }
        return _self;
    }

    /// <summary>
    /// Does nothing when not sharing, when the document is unavailable or when no settings are
    /// returned. API failures and timeouts propagate to the caller.
    /// </summary>
    public async Task UpdateSerialSettingsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!_state.IsSharing || _state.SessionId is not { } sid) return;
            SerialSettingsRequest? settings = null;
            await _dispatcher.InvokeAsync(() => { if (_available()) settings = _serialSettings(); return Task.CompletedTask; });
            if (settings is null) return;
            using var deadline = Deadline();
            await _api.UpdateSerialMonitorSettingsAsync(sid, settings, deadline.Token).WaitAsync(deadline.Token);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A realtime event handler. Under the lock it accepts only the current connection while
    /// traffic is open, with fewer than 64 commands in flight and a payload of 1 byte to 1 MiB. The
    /// task is registered before work starts, so DrainTrafficAsync can see it.
    /// </summary>
    private void ReceiveCommand(IRealtime source, CommandReceivedEventArgs command)
    {
        // Asynchronous continuations keep drain waiters from running inline on the thread that
        // completes the command.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        IRealtime? owner;
        lock (_traffic)
        {
            if (!_acceptTraffic || source != _realtime || _commands.Count >= 64 || command.Data.Length > 1024 * 1024 || command.Data.Length == 0) return;
            owner = _realtime;
            if (owner is null) return;
            _commands.Add(completion.Task);
        }
        // The payload is copied before the hand-off to the dispatcher.
        _ = CompleteCommandAsync(owner, command with { Data = command.Data.ToArray() }, completion);
    }

    /// <summary>
    /// Runs on the dispatcher. Every failure is swallowed, and the completion is always set and
    /// removed from the set.
    /// </summary>
    private async Task CompleteCommandAsync(IRealtime owner, CommandReceivedEventArgs command, TaskCompletionSource completion)
    {
        try
        {
            await _dispatcher.InvokeAsync(async () =>
            {
                // Checked again on the dispatcher, because a stop may have begun after the command
                // was queued.
                lock (_traffic)
                {
                    if (!_acceptTraffic || owner != _realtime)
                        return;
                }
                var state = State;
                // The phase must be exactly "sharing". "starting", "stopping" and
                // "settings_unknown" all drop the command, as do a retired or disconnected
                // document.
                if (owner != _realtime || state.Phase != "sharing" || !_available() || !_connected())
                    return;
                // The role match ignores case. Example: "Guest" with AllowGuest true but
                // AllowGuestCommand false is dropped. Any role other than member or guest is
                // always refused.
                var allowed = command.Role.ToLowerInvariant() switch
                {
                    "member" => state.Options?.AllowMemberCommand == true,
                    "guest" => state.Options is { AllowGuest: true, AllowGuestCommand: true },
                    _ => false
                };
                if (!allowed) return;
                // Surrounds the device send so HasActiveDeviceCommands reports true while a
                // command is running.
                Interlocked.Increment(ref _activeDeviceCommands);
                try { await _sendCommand(command); }
                finally { Interlocked.Decrement(ref _activeDeviceCommands); }
            });
        }
        catch (Exception) { }
        finally { completion.TrySetResult(); lock (_traffic) _commands.Remove(completion.Task); }
    }

    /// <summary>
    /// Fire-and-forget, so the realtime event thread does not wait for the gate.
    /// </summary>
    private void OnDisconnected(IRealtime owner) => _ = EndLostShareAsync(owner);
    /// <summary>
    /// Ignored if the connection was replaced or is connected again by the time the gate is held.
    /// Exceptions are swallowed because no caller observes this task.
    /// </summary>
    private async Task EndLostShareAsync(IRealtime owner)
    {
        try
        {
            await _gate.WaitAsync();
            try
            {
                if (owner != _realtime || owner.IsConnected) return;
                lock (_traffic) _acceptTraffic = false;
                _state = _state with { Phase = "stopping", IsSharing = false, ShareUrl = null };
                await NotifyAsync();
                await EndShareAsync(StopTimeouts);
            }
            finally { _gate.Release(); }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Must run under the gate. Returns whether the server confirmed the close; the local state
    /// always ends "stopped" regardless.
    /// </summary>
    private async Task<bool> EndShareAsync(CoTraceStopTimeouts timeouts)
    {
        var sid = _state.SessionId;
        // One budget bounds the publication drain, the server close (including legacy polling) and
        // the final settlement lookup.
        using var closeLimit = new CancellationTokenSource(timeouts.Close);
        // Stop accepting remote commands and cancel every unstarted publication.
        lock (_traffic) { _acceptTraffic = false; _trafficCancellation.CancelAfter(timeouts.Close); }
        // Pending publications get a chance to flush before the server close.
        await DrainPublicationsAsync(timeouts.Release, closeLimit.Token);
        var closedByServer = await CloseServerAsync(sid, timeouts, closeLimit.Token);
        if (sid is not null)
        {
            _state = _state with { Phase = "stopping", IsSharing = false, ShareUrl = null };
            await NotifyAsync();
        }
        // The connection is released even when the server close failed.
        await ReleaseRealtimeAsync(timeouts.Release);
        // Waits for command work still on the dispatcher and any remaining publication tail, up to
        // the release timeout.
        await DrainTrafficAsync(timeouts.Release);
        // The legacy close path may already have recorded a final settlement for this session, and
        // that settlement is kept.
        var hadSettlement = sid is not null && _settlementSid == sid && _settlement?.HasSettlement == true;
        if (sid is not null)
        {
            _settlementSid = sid;
            // A settlement already known for this session is kept; any other is dropped.
            if (!hadSettlement) _settlement = null;
        }
        _state = new CoTraceState("stopped", false, _port);
        _self = null;
        await NotifyAsync();
        // The lookup runs only after a confirmed close that has no known charge yet, and only if
        // the timeouts allow it.
        if (closedByServer && sid is not null && !hadSettlement && timeouts.QuerySettlement)
        {
            // The close timeout bounds this settlement look-up.
            await RefreshSettlementAsync(CancellationToken.None, closeLimit.Token);
        }
        return closedByServer;
    }

    /// <summary>
    /// Snapshots the tasks under the lock and waits outside it; a timeout or any fault is
    /// swallowed.
    /// </summary>
    private async Task DrainTrafficAsync(TimeSpan timeout)
    {
        Task[] wait;
        lock (_traffic)
        {
            var tasks = new List<Task> { _publishTail };
            tasks.AddRange(_commands);
            wait = tasks.ToArray();
        }
        try { await Task.WhenAll(wait).WaitAsync(timeout); } catch (Exception) { }
    }

    /// <summary>
    /// Waits on the tail alone, because each link awaits its predecessor.
    /// </summary>
    private async Task DrainPublicationsAsync(TimeSpan timeout, CancellationToken closing)
    {
        Task wait;
        lock (_traffic) wait = _publishTail;
        try { await wait.WaitAsync(timeout, closing); }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns true without a call when the close is already confirmed or no session exists. The
    /// close counts only if the response reports it closed and echoes the same sid.
    /// </summary>
    private async Task<bool> CloseServerAsync(string? sid, CoTraceStopTimeouts timeouts, CancellationToken closing)
    {
        if (_serverClosed || sid is null) return true;
        if (!_legacyCloseProtocol)
        {
            try
            {
                var closed = await _api.CloseSessionAsync(sid, closing).WaitAsync(closing);
                if (!closed.Closed || closed.Sid != sid) return false;
                _serverClosed = true; return true;
            }
            // A server without the close endpoint falls back to the legacy close protocol.
            catch (ApiException error) when (error.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            {
                // The legacy flag stays set until the next start clears it, so later closes of
                // this session go straight to polling.
                _legacyCloseProtocol = true;
            }
            catch (Exception) { return false; }
        }
        // Legacy close: keep the minimum host lifetime, release the realtime connection,
        // then poll the same session until the server reports its settlement.
        _state = _state with { Phase = "stopping", IsSharing = false, ShareUrl = null };
        await NotifyAsync();
        try
        {
            // Example: with a 1100 ms minimum and a share that ran 400 ms, this waits 700 ms. A
            // closeLimit cancellation cuts the wait short, and the close continues anyway.
            if (_hostLifetimeTimestamp != 0 && _realtime is not null)
            {
                var remaining = LegacyMinimumHostLifetime - Stopwatch.GetElapsedTime(_hostLifetimeTimestamp);
                if (remaining > TimeSpan.Zero) await Task.Delay(remaining, closing);
            }
        }
        catch (OperationCanceledException) { }
        // Released before polling, because the legacy server settles only once it detects the host
        // disconnect.
        await ReleaseRealtimeAsync(timeouts.Release);
        try
        {
            // The loop ends on a settlement, on a sid mismatch or on any exception, including the
            // closeLimit cancellation.
            while (true)
            {
                var settlement = await _api.GetSessionSettlementAsync(sid, closing).WaitAsync(closing);
                if (settlement.Sid != sid) return false;
                if (settlement.HasSettlement)
                {
                    _settlementSid = sid;
                    _settlement = new CoTraceSettlement(true, settlement.CreditUsed, settlement.TotalDurationSec, ServerUtc(settlement.SettledAt), settlement.RemainedCredits);
                    _serverClosed = true; return true;
                }
                await Task.Delay(LegacySettlementPollInterval, closing);
            }
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The handlers and fields are cleared before disposal, so events still arriving see no current
    /// connection and are rejected.
    /// </summary>
    private async Task ReleaseRealtimeAsync(TimeSpan timeout)
    {
        var realtime = _realtime;
        if (realtime is null) return;
        if (_commandHandler is not null) realtime.CmdReceived -= _commandHandler;
        if (_disconnectHandler is not null) realtime.Disconnected -= _disconnectHandler;
        _realtime = null; _commandHandler = null; _disconnectHandler = null;
        Task disposal;
        // A synchronous throw from DisposeAsync abandons the disposal. A disposal that times out
        // is handed to Observe, so its fault is not left unobserved.
        try { disposal = realtime.DisposeAsync().AsTask(); }
        catch (Exception) { return; }
        // A stalled disposal is observed and abandoned rather than blocking the caller.
        try { await disposal.WaitAsync(timeout); }
        catch (Exception) { Observe(disposal); }
    }

    /// <summary>
    /// Links the caller's token, its own deadline and an optional extra bound. Only the caller's
    /// own cancellation propagates.
    /// </summary>
    private async Task RefreshSettlementAsync(CancellationToken caller, CancellationToken bound = default)
    {
        if (_settlementSid is null) return;
        using var deadline = Deadline();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(caller, deadline.Token, bound);
        try
        {
            var settlement = await _api.GetSessionSettlementAsync(_settlementSid, linked.Token).WaitAsync(linked.Token);
            // An unsettled or mismatched answer records HasSettlement false rather than null, so
            // GetAsync and StopAsync keep retrying.
            if (settlement.Sid != _settlementSid || !settlement.HasSettlement) { _settlement = new CoTraceSettlement(false, null, null, null, null); return; }
            _settlement = new CoTraceSettlement(true, settlement.CreditUsed, settlement.TotalDurationSec, ServerUtc(settlement.SettledAt), settlement.RemainedCredits);
        }
        catch (OperationCanceledException) when (caller.IsCancellationRequested) { throw; }
        catch (Exception) { _settlement = new CoTraceSettlement(false, null, null, null, null); }
    }

    /// <summary>
    /// Setting the flag first makes concurrent starts refuse. The stop skips the settlement lookup,
    /// and _disposed is set under the gate afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _disposeRequested, 1);
        await StopAsync(StopTimeouts with { QuerySettlement = false });
        await _gate.WaitAsync();
        try { _disposed = true; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Dispatcher failures are swallowed as well, so notifying never fails the caller.
    /// </summary>
    private async Task NotifyAsync()
    {
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                // A failing handler must not abort session cleanup.
                foreach (var handler in Changed?.GetInvocationList() ?? [])
                {
                    try { ((Action)handler).Invoke(); } catch (Exception) { }
                }
                return Task.CompletedTask;
            });
        }
        catch (Exception) { }
    }
    /// <summary>
    /// Reads Exception only on fault, which marks the abandoned task's exception as observed.
    /// </summary>
    private static void Observe(Task task)
        => task.ContinueWith(t => t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled,
            TaskScheduler.Default);

    /// <summary>
    /// Every result carries the state snapshot and the tracked settlement at the moment it is
    /// built.
    /// </summary>
    private CoTraceResult Result(string status, string message) => new(status, _port, message, State, _settlement);
    /// <summary>
    /// A fresh source per call; callers dispose it with using.
    /// </summary>
    private CancellationTokenSource Deadline() => new(OperationTimeout);
    /// <summary>
    /// Case-insensitive, returning the canonical upper-case mode. Null or any other value throws.
    /// </summary>
    private static string ParseMode(string? value) => value?.ToUpperInvariant() switch { "HOST_PAY" => "HOST_PAY", "DUTCH_PAY" => "DUTCH_PAY", _ => throw new ArgumentException("settlementMode must be HOST_PAY or DUTCH_PAY.") };
    /// <summary>
    /// Guest command and chat can only be on while guests are allowed. Example: AllowGuest false
    /// with AllowGuestCommand true yields false. The 0-255 range keeps the byte cast in ToDto
    /// lossless.
    /// </summary>
    public static CoTraceOptions Normalize(CoTraceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.MaxParticipants is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(options), "maxParticipants must be 0-255; 0 means unlimited.");
        return options with { SettlementMode = ParseMode(options.SettlementMode), AllowGuestCommand = options.AllowGuest && options.AllowGuestCommand, AllowGuestChat = options.AllowGuest && options.AllowGuestChat };
    }
    /// <summary>
    /// Sessions are always requested as non-public, and RequiresAuth is the inverse of AllowGuest.
    /// CostPerSecond is left unset here; ConfigureAsync sets it separately.
    /// </summary>
    public static SessionSettingsDto ToDto(CoTraceOptions options) { options = Normalize(options); return new() { IsPublic = false, RequiresAuth = !options.AllowGuest, AllowMemberCommand = options.AllowMemberCommand, AllowGuestCommand = options.AllowGuestCommand, AllowMemberChat = options.AllowMemberChat, AllowGuestChat = options.AllowGuestChat, MaxParticipants = (byte)options.MaxParticipants, SettlementMode = options.SettlementMode }; }
    /// <summary>
    /// Normalizing server values clears guest permissions whenever the server requires
    /// authentication. An unknown server mode throws ArgumentException.
    /// </summary>
    public static CoTraceOptions FromDto(SessionSettingsDto dto) => Normalize(new(dto.SettlementMode, !dto.RequiresAuth, dto.AllowMemberCommand, dto.AllowGuestCommand, dto.AllowMemberChat, dto.AllowGuestChat, dto.MaxParticipants));
    /// <summary>
    /// A negative server rate is reported as unknown (null).
    /// </summary>
    private static decimal? Rate(SessionSettingsDto dto) => dto.CostPerSecond >= 0 ? dto.CostPerSecond : null;
    /// <summary>
    /// Local times are converted to UTC; Utc and Unspecified values are both taken as UTC.
    /// </summary>
    internal static DateTimeOffset ServerUtc(DateTime value)
        => value.Kind == DateTimeKind.Local ? new DateTimeOffset(value).ToUniversalTime() : new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Lets a payment-mode mismatch escape the catch-all around the settings read in StartAsync.
    /// </summary>
    private sealed class PaymentModeMismatchException : Exception;
}
