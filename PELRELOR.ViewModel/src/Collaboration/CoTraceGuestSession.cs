/*
 * Connects this client as a guest or member to a shared serial-monitor session and keeps an
 * immutable snapshot of that session for the UI. A join parses the id or share link and negotiates
 * access through the API service. It then opens a realtime connection, joins the data, chat and
 * alarm groups, and loads settings, serial status and participants. A semaphore makes join,
 * refresh, leave and disconnect cleanup run one at a time, and a lock guards the cancellation
 * sources and flags. A generation counter lets in-flight work see that a leave superseded it. A
 * receive epoch makes handlers of a released connection drop their events, and each state change
 * is published on the UI dispatcher.
 */
using System.Net;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Infrastructure.EventArgs;
using PELRELOR.Infrastructure.Services;
using Refit;

namespace PELRELOR.ViewModel.Collaboration;

public sealed class CoTraceGuestSession : IAsyncDisposable
{
    private readonly IApiService _api;
    private readonly Func<string, IRealtime> _factory;
    private readonly IUiDispatcher _dispatcher;
    private readonly Func<bool> _authenticated;
    private readonly Func<CancellationToken, Task<string>> _publicIp;
    /// <summary>
    /// Held for the whole of JoinAsync, RefreshAsync, LeaveAsync and disconnect cleanup;
    /// SendCommandAsync never takes it, so a command can go out while a refresh runs.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the disposed and stop flags and the two cancellation sources, which CancelPending
    /// reaches from any thread.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Linked source of the join or refresh now running, kept here so CancelPending can abort it;
    /// each method clears it only if it still holds its own instance.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Lives from the start of a join until ReleaseRealtimeAsync; commands link to it, so a leave
    /// or disconnect cancels sends in flight.
    /// </summary>
    private CancellationTokenSource? _sessionCancellation;
    private IRealtime? _realtime;
    /// <summary>
    /// The exact delegates attached to the connection, kept so ReleaseRealtimeAsync can detach
    /// those same instances.
    /// </summary>
    private Action<DataReceivedEventArgs>? _dataHandler;
    private Action? _disconnectHandler;
    private Action<string>? _alarmHandler;
    /// <summary>
    /// Joined in this order after connecting and left in the same order on release.
    /// </summary>
    private static readonly GroupType[] GuestGroups =
        [GroupType.Data, GroupType.Chat, GroupType.Alarm];
    private Task? _disposeTask;
    /// <summary>
    /// Bumped by every CancelPending; work that captured an older value treats itself as
    /// superseded.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Bumped on each connect and each release; a handler whose captured epoch differs ignores its
    /// event.
    /// </summary>
    private long _receiveEpoch;
    private bool _disposed;
    /// <summary>
    /// Set by CancelPending and cleared only when a join starts at an unchanged generation, so
    /// sends and refreshes are refused after a leave until the next join.
    /// </summary>
    private bool _stopRequested;
    private CoTraceGuestState _state = new(Phase: "stopped");

    /// <summary>
    /// Replaced as a whole only inside SetStateAsync on the dispatcher; readers get a consistent
    /// snapshot without the lock.
    /// </summary>
    public CoTraceGuestState State => Volatile.Read(in _state);
    public IRealtime? Realtime => Volatile.Read(in _realtime);
    public bool IsDisposed
    {
        get { lock (_sync) return _disposed; }
    }
    public event Action? Changed;
    public event Action<CoTraceGuestData>? DataReceived;
    public event Action<string>? AlarmReceived;

    /// <summary>
    /// Each join, refresh and send is cancelled after this span; ReleaseTimeout bounds the group
    /// leaves, the connection dispose and the settlement fetch.
    /// </summary>
    internal TimeSpan OperationTimeout { get; set; } = TimeSpan.FromSeconds(30);
    internal TimeSpan ReleaseTimeout { get; set; } = TimeSpan.FromSeconds(3);

    public CoTraceGuestSession(IApiService api, Func<string, IRealtime> realtimeFactory, IUiDispatcher dispatcher,
        Func<bool> authenticated, Func<CancellationToken, Task<string>>? publicIpProvider = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _factory = realtimeFactory ?? throw new ArgumentNullException(nameof(realtimeFactory));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _authenticated = authenticated ?? throw new ArgumentNullException(nameof(authenticated));
        // The public IP is only sent when negotiating as an anonymous guest.
        _publicIp = publicIpProvider ?? NetUtil.GetPublicIpAsync;
    }

    /// <summary>
    /// Any value that parses as an absolute URI must meet the link rules: https, the canonical host
    /// and port, no user info or fragment, one of the two share pages, exactly one sid. The raw or
    /// extracted id must then be 1 to 1024 ASCII letters, digits, hyphens or underscores, e.g. "
    /// ab-1_2 " yields "ab-1_2".
    /// </summary>
    public static string ParseSessionId(string sidOrUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sidOrUrl);
        var value = sidOrUrl.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            // An https link with no port reports 443, as the canonical URI does, so an explicit
            // ":443" also matches.
            var canonical = new Uri("https://product.example/");
            if (uri.Scheme != "https" || !string.Equals(uri.IdnHost, canonical.IdnHost, StringComparison.OrdinalIgnoreCase)
                || uri.Port != canonical.Port || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0
                || uri.AbsolutePath is not ("/serial/v1/serialshare.html" or "/serial/v2/serialshare.html"))
            {
                throw new ArgumentException(ViewModel.Properties.Resource.CoTraceShareLinkInvalid);
            }
            var values = System.Web.HttpUtility.ParseQueryString(uri.Query).GetValues("sid");
            if (values is not { Length: 1 })
            {
                throw new ArgumentException(ViewModel.Properties.Resource.App_CoTraceLinkNeedsOneSessionId);
            }
            // An empty sid value falls through to the length check below and is rejected there.
            value = values[0] ?? string.Empty;
        }
        if (value.Length is < 1 or > 1024 || value.Any(character => !char.IsAsciiLetterOrDigit(character)
            && character is not ('-' or '_')))
        {
            throw new ArgumentException(ViewModel.Properties.Resource.App_CoTraceInvalidSessionId);
        }
        return value;
    }

    /// <summary>
    /// A null value becomes empty, which the whitespace check rejects; the ArgumentException catch
    /// also covers ArgumentNullException.
    /// </summary>
    public static bool TryParseSessionId(string? value, out string sid)
    {
        try { sid = ParseSessionId(value ?? string.Empty); return true; }
        catch (ArgumentException) { sid = string.Empty; return false; }
    }

    public async Task<CoTraceGuestResult> JoinAsync(string sidOrUrl, CancellationToken cancellationToken = default)
    {
        var sid = ParseSessionId(sidOrUrl);
        // The generation is read before waiting on the gate, so a leave or dispose issued while
        // this call waits makes it return "cancelled" instead of connecting.
        long generation;
        lock (_sync) { ObjectDisposedException.ThrowIf(_disposed, this); generation = _generation; }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sync) ObjectDisposedException.ThrowIf(_disposed, this);
            if (generation != Volatile.Read(in _generation)) return Result("cancelled", "Joining was cancelled.");
            // A live session is left untouched; the status tells whether the caller asked for the
            // same sid or another one.
            if (State.IsConnected) return Result(State.SessionId == sid ? "already_joined" : "already_connected", "Leave the current shared session before joining another.");
            // Clears any connection still held from a lost session before a new one is made.
            await ReleaseRealtimeAsync().ConfigureAwait(false);
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            operation.CancelAfter(OperationTimeout);
            // The operation is published and a fresh session source made together; if a stop
            // slipped in after the generation check, the operation is cancelled at once and the
            // stop flag stays set.
            lock (_sync)
            {
                _operation = operation;
                _sessionCancellation = new CancellationTokenSource();
                if (_disposed || generation != _generation) operation.Cancel(); else _stopRequested = false;
            }
            await SetStateAsync(new CoTraceGuestState(Phase: "joining", SessionId: sid)).ConfigureAwait(false);
            try
            {
                var member = false;
                // The login check runs on the dispatcher, and the wait is bounded by the operation
                // token.
                await _dispatcher.InvokeAsync(() => { member = _authenticated(); return Task.CompletedTask; }).WaitAsync(operation.Token).ConfigureAwait(false);
                var negotiation = member
                    ? await _api.NegotiateGuestAuthAsync(sid, operation.Token).WaitAsync(operation.Token).ConfigureAwait(false)
                    : await _api.NegotiateGuestAsync(sid, await _publicIp(operation.Token).WaitAsync(operation.Token).ConfigureAwait(false), operation.Token).WaitAsync(operation.Token).ConfigureAwait(false);
                // Because && binds tighter than ||, a missing sid in the reply is accepted while a
                // different one fails; the role must also match the path taken, and the URL must
                // be absolute wss or https without user info.
                if (!string.IsNullOrEmpty(negotiation.Sid) && negotiation.Sid != sid || negotiation.Id.Length is < 1 or > 1024 || negotiation.Role != (member ? "member" : "guest")
                    || negotiation.AbsoluteUrl.Length > 16384 || !Uri.TryCreate(negotiation.AbsoluteUrl, UriKind.Absolute, out var _)
                    || new Uri(negotiation.AbsoluteUrl).Scheme is not ("wss" or "https") || new Uri(negotiation.AbsoluteUrl).UserInfo.Length != 0)
                { throw new InvalidOperationException("Invalid guest negotiation response."); }
                operation.Token.ThrowIfCancellationRequested();
                // The connection is stored and the epoch bumped before handlers attach, so their
                // identity and epoch checks pass only for this connection.
                var realtime = _factory(sid);
                _realtime = realtime;
                var receiveEpoch = Interlocked.Increment(ref _receiveEpoch);
                if (realtime is SerialRealtime serial) serial.DisplayName = negotiation.Name;
                _dataHandler = data => ReceiveData(realtime, receiveEpoch, data);
                _disconnectHandler = () => { if (receiveEpoch == Volatile.Read(in _receiveEpoch)) Disconnected(realtime); };
                _alarmHandler = alarm => ReceiveAlarm(realtime, receiveEpoch, alarm);
                realtime.DataReceived += _dataHandler;
                realtime.Disconnected += _disconnectHandler;
                realtime.AlarmReceived += _alarmHandler;
                // If the wait is abandoned while the connect still runs,
                // ReleaseLateConnectionAsync awaits it in the background and disposes the
                // connection, and the error goes on to the catch below.
                var connection = realtime.ConnectAsync(negotiation.AbsoluteUrl, operation.Token);
                try { await connection.WaitAsync(operation.Token).ConfigureAwait(false); }
                catch { if (!connection.IsCompleted) ReleaseLateConnectionAsync(connection, realtime); throw; }
                var self = new ParticipantItem { Id = negotiation.Id, Name = negotiation.Name, Role = negotiation.Role };
                // Self from the negotiation is published while still joining; the server's
                // participant entry replaces it once connected.
                await SetStateAsync(new CoTraceGuestState(Phase: "joining", SessionId: sid, Self: self)).ConfigureAwait(false);
                foreach (var group in GuestGroups)
                {
                    operation.Token.ThrowIfCancellationRequested();
                    var joining = realtime.JoinAsync(group, operation.Token);
                    try { await joining.WaitAsync(operation.Token).ConfigureAwait(false); }
                    catch { if (!joining.IsCompleted) ReleaseLateConnectionAsync(joining, realtime); throw; }
                }
                var settings = await _api.GetSessionSettingsAsync(sid, operation.Token).WaitAsync(operation.Token).ConfigureAwait(false);
                var serialSettings = await _api.GetSerialMonitorStatusAsync(sid, operation.Token)
                    .WaitAsync(operation.Token).ConfigureAwait(false);
                var participants = await _api.GetParticipantsAsync(sid, operation.Token).WaitAsync(operation.Token).ConfigureAwait(false);
                operation.Token.ThrowIfCancellationRequested();
                // A connection that dropped, or a leave that bumped the generation, during the
                // three fetches ends the join as cancelled.
                if (!realtime.IsConnected || generation != Volatile.Read(in _generation))
                {
                    throw new OperationCanceledException(operation.Token);
                }
                // Prefers the server's entry with the same id and role; otherwise builds one whose
                // command and chat rights come from the settings for that role.
                self = participants.Participants.FirstOrDefault(participant => participant.Id == negotiation.Id && participant.Role == negotiation.Role)
                    ?? new ParticipantItem { Id = negotiation.Id, Name = negotiation.Name, Role = negotiation.Role,
                        AllowCommand = member ? settings.AllowMemberCommand : settings.AllowGuestCommand, AllowChat = member ? settings.AllowMemberChat : settings.AllowGuestChat };
                await SetStateAsync(new CoTraceGuestState("connected", sid, true, self, settings,
                    SerialSettings: serialSettings, Participants: participants.Participants.ToArray())).ConfigureAwait(false);
                return Result("ok", "Connected to the shared serial session.");
            }
            catch (Exception error)
            {
                // Every failure releases the connection and leaves a stopped state that carries
                // the error code for the UI.
                await ReleaseRealtimeAsync().ConfigureAwait(false);
                var status = error is OperationCanceledException ? "cancelled" : Status(error, "join_failed");
                await SetStateAsync(new CoTraceGuestState(Phase: "stopped", SessionId: sid, ErrorCode: status)).ConfigureAwait(false);
                // Only the caller's own cancellation is thrown; a timeout or a cancellation from
                // leave returns a "cancelled" result instead.
                if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();
                return Result(status, "Could not join the shared session. No host room was closed.");
            }
            finally { lock (_sync) if (ReferenceEquals(_operation, operation)) _operation = null; }
        }
        finally { _gate.Release(); }
    }

    public async Task<CoTraceGuestResult> SendCommandAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken = default)
    {
        var state = State; var realtime = Realtime; CancellationToken session;
        long generation;
        // Generation and session token are taken under the lock; with no session source the token
        // is already cancelled, so no send can start without a session.
        lock (_sync)
        { if (_stopRequested) return Result("not_connected", "The viewer is leaving."); generation = _generation; session = _sessionCancellation?.Token ?? new CancellationToken(true); }
        if (!state.IsConnected || state.SessionId is not { } sid || state.Self is not { } self || realtime?.IsConnected != true || IsDisposed)
        { return Result("not_connected", "Connect to a shared session before sending a command."); }
        if (bytes.Length == 0) return Result("empty_command", "The command is empty.");
        // Sending stops on the caller's token, on leave or disconnect through the session token,
        // or after OperationTimeout.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session);
        operation.CancelAfter(OperationTimeout);
        try
        {
            using var stream = new MemoryStream(bytes.ToArray(), writable: false);
            // Members relay under their login; anonymous guests pass their participant id with the
            // bytes.
            var result = await (self.Role == "member"
                ? _api.RelayCmdMemberAsync(sid, stream, operation.Token)
                : _api.RelayCmdAnonymousAsync(sid, self.Id, stream, operation.Token))
                .WaitAsync(operation.Token).ConfigureAwait(false);
            // If a leave or a new connection happened during the send, the result is reported as
            // not connected even when the server took it.
            if (generation != Volatile.Read(in _generation) || !ReferenceEquals(realtime, Realtime)) return Result("not_connected", "The command belonged to a viewer that has left.");
            return result.Success ? Result("ok", "Command relayed; its remote echo will appear in the monitor.") : Result("command_rejected", "The server did not accept the command.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            // The same check for errors, so a stale failure never ends the current session.
            if (generation != Volatile.Read(in _generation) || !ReferenceEquals(realtime, Realtime))
            {
                return Result("not_connected", "The command belonged to a viewer that has left.");
            }
            // A 404 or 410 means the session no longer exists, so cleanup starts as if the
            // connection had dropped.
            var lost = error is Refit.ApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone };
            if (lost) Disconnected(realtime);
            return Result(Status(error, "command_failed"), "The command could not be relayed.");
        }
    }

    /// <summary>
    /// Reloads settings, serial status and participants under the gate, keeping phase and session
    /// id from the snapshot taken at the start.
    /// </summary>
    public async Task<CoTraceGuestResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = State;
            if (!state.IsConnected || state.SessionId is not { } sid || IsDisposed) return Result("not_connected", "The viewer is disconnected.");
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            operation.CancelAfter(OperationTimeout);
            // Registering the operation lets a leave cancel this refresh; a stop already requested
            // refuses it.
            lock (_sync) { if (_stopRequested || _disposed) return Result("not_connected", "The viewer is leaving."); _operation = operation; }
            try
            {
                var settings = await _api.GetSessionSettingsAsync(sid, operation.Token).WaitAsync(operation.Token).ConfigureAwait(false);
                var serialSettings = await _api.GetSerialMonitorStatusAsync(sid, operation.Token)
                    .WaitAsync(operation.Token).ConfigureAwait(false);
                var participants = await _api.GetParticipantsAsync(sid, operation.Token).WaitAsync(operation.Token).ConfigureAwait(false);
                // Results are thrown away if the connection dropped or the operation was cancelled
                // or timed out during the fetches.
                if (Realtime?.IsConnected != true || operation.IsCancellationRequested) return Result("not_connected", "The viewer is disconnected.");
                // If the server list no longer holds this viewer, the previous Self is kept.
                var self = participants.Participants.FirstOrDefault(item => item.Id == state.Self?.Id && item.Role == state.Self?.Role) ?? state.Self;
                await SetStateAsync(state with { Settings = settings, SerialSettings = serialSettings,
                    Participants = participants.Participants.ToArray(), Self = self }).ConfigureAwait(false);
                return Result("ok", "Shared session state refreshed.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception error) { return Result(Status(error, "refresh_failed"), "Could not refresh the shared session."); }
            finally { lock (_sync) if (ReferenceEquals(_operation, operation)) _operation = null; }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// CancelPending runs before the gate is awaited, so a join or refresh holding the gate aborts
    /// now rather than at its timeout.
    /// </summary>
    public async Task<CoTraceGuestResult> LeaveAsync(CancellationToken cancellationToken = default)
    {
        CancelPending();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var previous = State; var hadConnection = Realtime is not null;
            await ReleaseRealtimeAsync().ConfigureAwait(false);
            // The settlement is fetched only when a connection existed; it is bounded by
            // ReleaseTimeout, and on failure the previous one is kept.
            var settlement = previous.Settlement;
            if (previous.SessionId is { } sid && hadConnection)
            {
                using var deadline = new CancellationTokenSource(ReleaseTimeout);
                try { settlement = await _api.GetSessionSettlementAsync(sid, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false); }
                catch { }
            }
            // The stop flag stays set after leaving; only the next join clears it.
            await SetStateAsync(previous with { Phase = "stopped", IsConnected = false, Settlement = settlement, ErrorCode = null }).ConfigureAwait(false);
            return Result("left", "The viewer left. The host session remains open.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Cancel can throw ObjectDisposedException once a using block has disposed the source, so each
    /// call is guarded.
    /// </summary>
    private void CancelPending()
    {
        lock (_sync)
        {
            Interlocked.Increment(ref _generation); _stopRequested = true;
            try { _operation?.Cancel(); } catch (Exception) { }
            try { _sessionCancellation?.Cancel(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Checked on the connection's thread before copying the payload, then again on the dispatcher,
    /// because a release may come in between; empty payloads are dropped and subscribers get a
    /// copied array.
    /// </summary>
    private void ReceiveData(IRealtime realtime, long epoch, DataReceivedEventArgs data)
    {
        if (!ReferenceEquals(Realtime, realtime) || epoch != Volatile.Read(in _receiveEpoch) || IsDisposed || data.BinaryData.Length == 0) return;
        var snapshot = new CoTraceGuestData(data.Source, data.Role, data.Id, data.BinaryData.ToArray());
        _dispatcher.Post(() =>
        {
            if (!ReferenceEquals(Realtime, realtime) || epoch != Volatile.Read(in _receiveEpoch) || IsDisposed) return;
            InvokeSafely(DataReceived, snapshot);
        });
    }

    /// <summary>
    /// Alarms are checked once, on the dispatcher, against the same connection, epoch and disposed
    /// state.
    /// </summary>
    private void ReceiveAlarm(IRealtime realtime, long epoch, string alarm)
    {
        _dispatcher.Post(() => { if (ReferenceEquals(Realtime, realtime) && epoch == Volatile.Read(in _receiveEpoch) && !IsDisposed) InvokeSafely(AlarmReceived, alarm); });
    }

    /// <summary>
    /// Events from a connection already released are ignored; otherwise pending work is cancelled
    /// and cleanup runs unawaited.
    /// </summary>
    private void Disconnected(IRealtime realtime)
    {
        if (!ReferenceEquals(Realtime, realtime) || IsDisposed) return;
        CancelPending();
        _ = EndDisconnectedAsync(realtime);
    }

    /// <summary>
    /// Waits on the gate with no token, then checks the connection is still current, since a leave
    /// or join may have replaced it meanwhile. The settlement starts from null here, and every
    /// error is swallowed because nothing awaits this task.
    /// </summary>
    private async Task EndDisconnectedAsync(IRealtime realtime)
    {
        try
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!ReferenceEquals(Realtime, realtime)) return;
                var previous = State;
                await ReleaseRealtimeAsync().ConfigureAwait(false);
                SessionSettlementDto? settlement = null;
                if (previous.SessionId is { } sid)
                {
                    using var deadline = new CancellationTokenSource(ReleaseTimeout);
                    try { settlement = await _api.GetSessionSettlementAsync(sid, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false); }
                    catch { }
                }
                await SetStateAsync(previous with { Phase = "disconnected", IsConnected = false, Settlement = settlement, ErrorCode = "connection_lost" }).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The epoch is bumped first so events still in flight are dropped. The exchange means only one
    /// caller gets the connection to release; the group leaves share one ReleaseTimeout deadline
    /// and the dispose has its own, with all errors ignored.
    /// </summary>
    private async Task ReleaseRealtimeAsync()
    {
        Interlocked.Increment(ref _receiveEpoch);
        lock (_sync)
        {
            try { _sessionCancellation?.Cancel(); } catch (Exception) { }
            _sessionCancellation?.Dispose();
            _sessionCancellation = null;
        }
        var realtime = Interlocked.Exchange(ref _realtime, null);
        if (realtime is null) return;
        if (_dataHandler is not null) realtime.DataReceived -= _dataHandler;
        if (_disconnectHandler is not null) realtime.Disconnected -= _disconnectHandler;
        if (_alarmHandler is not null) realtime.AlarmReceived -= _alarmHandler;
        _dataHandler = null; _disconnectHandler = null; _alarmHandler = null;
        using var cleanupDeadline = new CancellationTokenSource(ReleaseTimeout);
        foreach (var group in GuestGroups)
        {
            try { await realtime.LeaveAsync(group, cleanupDeadline.Token).WaitAsync(cleanupDeadline.Token).ConfigureAwait(false); }
            catch (Exception) { }
        }
        try { await realtime.DisposeAsync().AsTask().WaitAsync(ReleaseTimeout).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Waits for an abandoned connect or group join to finish, whatever its outcome, and then
    /// disposes the connection it used.
    /// </summary>
    private async Task ReleaseLateConnectionAsync(Task connection, IRealtime realtime)
    {
        try { await connection.ConfigureAwait(false); } catch (Exception) { }
        try { await realtime.DisposeAsync().AsTask().WaitAsync(ReleaseTimeout).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// The new state is written and Changed is raised on the dispatcher; each handler runs in its
    /// own try, so one that throws neither skips the rest nor fails the caller.
    /// </summary>
    private Task SetStateAsync(CoTraceGuestState state) => _dispatcher.InvokeAsync(() =>
    {
        Volatile.Write(ref _state, state);
        var handlers = Changed;
        if (handlers is not null)
        {
            foreach (var handler in handlers.GetInvocationList())
            {
                try { ((Action)handler)(); } catch (Exception) { }
            }
        }
        return Task.CompletedTask;
    });

    /// <summary>
    /// Each subscriber is called separately, and its exceptions are swallowed.
    /// </summary>
    private static void InvokeSafely<T>(Action<T>? handlers, T value)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((Action<T>)handler)(value); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Maps API status codes to result codes, e.g. 410 gives "session_ended"; any other exception,
    /// a timeout included, gets the fallback.
    /// </summary>
    private static string Status(Exception error, string fallback) => error is ApiException exception
        ? exception.StatusCode switch { HttpStatusCode.Unauthorized => "login_required", HttpStatusCode.Forbidden => "access_denied", HttpStatusCode.NotFound => "not_found", HttpStatusCode.Gone => "session_ended", HttpStatusCode.PaymentRequired => "billing_rejected", _ => fallback }
        : fallback;

    /// <summary>
    /// Every result carries the state as it is when the result is built.
    /// </summary>
    private CoTraceGuestResult Result(string status, string message) => new(status, message, State);

    /// <summary>
    /// The first call marks the session disposed and starts teardown; later calls get the same
    /// task. The completion source runs continuations asynchronously so awaiting callers do not
    /// continue on the thread that completes it.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (_sync)
        {
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            _disposed = true;
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
        }
        CancelPending();
        _ = CompleteDisposalAsync(completion);
        return new ValueTask(completion.Task);
    }

    /// <summary>
    /// Teardown runs unawaited, so its outcome reaches callers only through the completion source.
    /// </summary>
    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try { await DisposeCoreAsync().ConfigureAwait(false); completion.TrySetResult(); }
        catch (Exception error) { completion.TrySetException(error); }
    }

    /// <summary>
    /// A join waiting on the gate sees the disposed flag and throws, and the events are cleared
    /// only after the leave has published its final state.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        await LeaveAsync().ConfigureAwait(false);
        DataReceived = null; AlarmReceived = null; Changed = null;
    }
}
