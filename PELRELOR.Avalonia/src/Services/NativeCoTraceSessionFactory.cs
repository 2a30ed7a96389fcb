/*
 * Creates and tracks co-trace host sessions for serial connections and coordinates their shutdown
 * on close and logout. Attach builds a CoTraceHostSession from the connection's serial settings
 * and command sender, and records weak references to the session and its connection under one
 * lock. A session in the "starting" phase or holding a SessionId is also held strongly, so it
 * stays reachable while a room may be open. The shutdown flag blocks new attaches and new room
 * starts. On logout or disposal, owned sessions are stopped in parallel, and the whole wait is
 * capped at ShutdownLimit.
 */
using System.Runtime.CompilerServices;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Infrastructure.Services;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Lantevel.Client.PELRELOR.Dtos;

namespace PELRELOR.Avalonia.Services;

public sealed class NativeCoTraceSessionFactory : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Cap on how long WithinShutdownLimitAsync waits for all stops together before returning.
    /// </summary>
    internal static readonly TimeSpan ShutdownLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Weak references keep this tracking from holding a closed tab or its session alive; only
    /// _retained holds sessions strongly.
    /// </summary>
    private sealed record Owner(
        WeakReference<CoTraceHostSession> Session,
        WeakReference<LocalConnectionVM> Connection);

    private readonly IApiService _api;
    private readonly OnlineAccountVM _account;
    private readonly IUiDispatcher _dispatcher;
    private readonly Func<Task> _beforeLogout;
    private readonly Func<string, IRealtime> _realtimeFactory;
    private readonly LiveChatVM? _chat;
    private readonly NativeCoTraceGuestFactory? _guests;
    /// <summary>
    /// Guards _sessions and _retained; every read and write of either collection takes this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Owner> _sessions = [];
    /// <summary>
    /// Compared by reference, so each session instance is one entry whatever its Equals does.
    /// </summary>
    private readonly HashSet<CoTraceHostSession> _retained =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Both flags are 0 or 1 and change through Interlocked, so Dispose runs its body once and
    /// reserve/release are seen across threads.
    /// </summary>
    private int _disposed;
    private int _shutdownReserved;
    public bool IsShutdownReserved => Volatile.Read(ref _shutdownReserved) != 0;

    public NativeCoTraceSessionFactory(IApiService api, OnlineAccountVM account,
        IUiDispatcher dispatcher, LiveChatVM? chat = null,
        NativeCoTraceGuestFactory? guests = null)
        : this(api, account, dispatcher, sid => new SerialRealtime(sid), chat, guests)
    {
    }

    /// <summary>
    /// realtimeFactory supplies the IRealtime for a session id; the public constructor passes
    /// SerialRealtime.
    /// </summary>
    internal NativeCoTraceSessionFactory(IApiService api, OnlineAccountVM account,
        IUiDispatcher dispatcher, Func<string, IRealtime> realtimeFactory,
        LiveChatVM? chat = null, NativeCoTraceGuestFactory? guests = null)
    {
        _api = api;
        _account = account;
        _dispatcher = dispatcher;
        _realtimeFactory = realtimeFactory;
        _chat = chat;
        _guests = guests;
        // Kept in a field so Dispose can check by reference that the account's hook is still this
        // one before clearing it.
        _beforeLogout = CloseSharesBeforeLogoutAsync;
        account.BeforeLogout = _beforeLogout;
    }

    public CoTraceHostSession? Attach(LocalConnectionVM connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Do not allocate a SessionId when a close/logout critical section
        // already holds ownership of the tab.
        if (IsShutdownReserved)
            throw new InvalidOperationException(
                Properties.Strings.Desk_ShutdownInProgress);

        // Only serial connections get a session; other kinds return null, and the casts below
        // depend on this check.
        if (connection.ConnectionKind != LocalConnectionKind.Serial)
            return null;

        var serial = (COMPortVM)((SerialDataDocumentVM)connection).PortVM!;
        var session = new CoTraceHostSession(_api, _realtimeFactory, _dispatcher,
            () => _account.IsAuthenticated,
            () => connection.Connected,
            () => new SerialSettingsRequest
            {
                PortName = serial.PortName,
                Baudrate = (uint)serial.BaudRate,
                Databits = (byte)serial.DataBits,
                Parity = serial.Parity.ToString(),
                Stopbits = serial.StopBit.ToString(),
                Handshake = serial.Handshake.ToString()
            }, connection.SendCoTraceCommandAsync, serial.PortName,
            connection.Title,
            () => !connection.IsDisposed &&
                  !connection.IsCoTraceShutdownReserved &&
                  !IsShutdownReserved);
        // Checked when the session starts a room, so a shutdown reserved after Attach still blocks
        // the start.
        session.StartGuard = () => CheckStart(session);
        // Re-evaluated on every change so strong retention follows the session's current phase.
        session.Changed += () => RetainBillingOwner(session);
        lock (_gate)
        {
            // Drops entries whose session was collected, so the list does not grow across repeated
            // attaches.
            _sessions.RemoveAll(o => !o.Session.TryGetTarget(out _));
            _sessions.Add(new(new(session), new(connection)));
        }
        connection.AttachCoTrace(session);
        if (_chat is not null)
            connection.AttachCoTraceChat(_api, _chat);
        return session;
    }

    /// <summary>
    /// Example: phase "starting", or a non-null SessionId, adds the session to _retained; once it
    /// is disposed, or has no id outside "starting", it is removed and only the weak reference
    /// remains.
    /// </summary>
    private void RetainBillingOwner(CoTraceHostSession session)
    {
        lock (_gate)
        {
            if (!session.IsDisposed &&
                (session.State.Phase == "starting" ||
                 session.State.SessionId is not null))
            {
                _retained.Add(session);
                return;
            }

            _retained.Remove(session);
        }
    }

    /// <summary>
    /// Null lets the start go ahead; a result makes it fail with "document_unavailable" for this
    /// port.
    /// </summary>
    private CoTraceResult? CheckStart(CoTraceHostSession session) => IsShutdownReserved
        ? new("document_unavailable", session.State.PortName,
            "The workspace is preparing to close; no new room was created.")
        : null;

    /// <summary>
    /// Merges live weakly tracked sessions with retained ones; Distinct removes a session that
    /// appears in both.
    /// </summary>
    public IReadOnlyList<CoTraceHostSession> GetOwnedSessions()
    {
        lock (_gate)
            return _sessions.Select(o => o.Session.TryGetTarget(out var s) ? s : null)
                .OfType<CoTraceHostSession>()
                .Concat(_retained)
                .Distinct<CoTraceHostSession>(ReferenceEqualityComparer.Instance)
                .ToArray();
    }

    /// <summary>
    /// Reserves first so no session or room starts while existing connections prepare to stop.
    /// </summary>
    public async Task PrepareShutdownAsync()
    {
        ReserveShutdown();
        await WithinShutdownLimitAsync(
            GetConnections().Select(owner => owner.PrepareCoTraceShutdownAsync(
                CoTraceStopTimeouts.Shutdown)));
    }

    internal static Task WithinShutdownLimitAsync(
        IEnumerable<Task> stops) => WithinShutdownLimitAsync(stops, ShutdownLimit);

    internal static async Task WithinShutdownLimitAsync(
        IEnumerable<Task> stops, TimeSpan limit)
    {
        // Each stop is wrapped so a failure in one is swallowed and cannot fault WhenAll for the
        // rest.
        var tasks = stops.Select(async stop =>
        {
            try { await stop.ConfigureAwait(false); }
            catch (Exception) { }
        }).ToArray();
        // A negative limit is clamped to zero; on timeout the method returns while the stops may
        // still be running.
        try { await Task.WhenAll(tasks).WaitAsync(limit < TimeSpan.Zero
            ? TimeSpan.Zero : limit).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }

    /// <summary>
    /// Not counted: a single ReleaseShutdown clears any number of earlier reserves.
    /// </summary>
    public void ReserveShutdown() => Interlocked.Exchange(ref _shutdownReserved, 1);
    public void ReleaseShutdown() => Interlocked.Exchange(ref _shutdownReserved, 0);

    private LocalConnectionVM[] GetConnections()
    {
        lock (_gate)
            return _sessions.Select(o => o.Connection.TryGetTarget(out var c) ? c : null)
                .OfType<LocalConnectionVM>().Distinct<LocalConnectionVM>(ReferenceEqualityComparer.Instance)
                .ToArray();
    }

    /// <summary>
    /// Installed as the account's BeforeLogout hook; stops every owned session and, when a guest
    /// factory was given, leaves guest rooms, all under one shared limit.
    /// </summary>
    private Task CloseSharesBeforeLogoutAsync() =>
        WithinShutdownLimitAsync(GetOwnedSessions().Select<CoTraceHostSession, Task>(session =>
            session.StopAsync(CoTraceStopTimeouts.Shutdown))
            .Concat(_guests is null ? Array.Empty<Task>() : [_guests.LeaveAllAsync()]));

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Clears the hook only if it is still this instance's, so a hook set by another owner is
        // kept.
        if (ReferenceEquals(_account.BeforeLogout, _beforeLogout))
            _account.BeforeLogout = null;
        lock (_gate)
        {
            _sessions.Clear();
            _retained.Clear();
        }
    }

    /// <summary>
    /// Order matters: reserve and prepare connections, dispose sessions while they are still
    /// tracked, then Dispose clears the lists and the hook.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await PrepareShutdownAsync();
        foreach (var session in GetOwnedSessions())
            await session.DisposeAsync();
        Dispose();
    }
}
