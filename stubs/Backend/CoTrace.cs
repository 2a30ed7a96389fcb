// Stand-in for the maker's CoTrace session relay: shares of a serial session, their participants,
// settings and settlements, kept in memory; hands out client access URLs of the realtime hub and
// relays chat, commands and changes into the session's groups. Billing is the plain stand-in's:
// a share needs credits, which only a test's own in-process grant gives (no route does). Written
// from PELRELOR's calls, not the maker's code.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace PELRELOR.Backend.Stub;

/// <summary>A session's rules, as the app's SessionSettingsDto carries them.</summary>
internal sealed class SessionSettings
{
    public bool IsPublic { get; set; }
    public bool RequiresAuth { get; set; }
    public bool AllowMemberCommand { get; set; }
    public bool AllowMemberChat { get; set; }
    public bool AllowGuestCommand { get; set; }
    public bool AllowGuestChat { get; set; }
    public byte MaxParticipants { get; set; }
    public decimal CostPerSecond { get; set; }
    public string SettlementMode { get; set; } = "HOST_PAY";
}

/// <summary>The shared port's parameters, as the app's SerialSettingsRequest carries them.</summary>
internal sealed class SerialSettings
{
    [JsonPropertyName("portname")] public string PortName { get; set; } = string.Empty;
    [JsonPropertyName("baudrate")] public uint Baudrate { get; set; }
    [JsonPropertyName("databits")] public byte Databits { get; set; }
    [JsonPropertyName("parity")] public string Parity { get; set; } = string.Empty;
    [JsonPropertyName("stopbits")] public string Stopbits { get; set; } = string.Empty;
    [JsonPropertyName("handshake")] public string Handshake { get; set; } = string.Empty;
}

/// <summary>Body of POST /negotiate/serial.</summary>
internal sealed class NegotiateBody
{
    [JsonPropertyName("serial")] public SerialSettings? Serial { get; set; }
    [JsonPropertyName("settings")] public SessionSettings? Settings { get; set; }
}

/// <summary>
/// The shares: sessions, their participants (present or past, for billing) and the settlements.
/// </summary>
internal sealed class CoTraceStore
{
    /// <summary>Credits per second of each participant's time.</summary>
    public const decimal CostPerSecond = 0.001m;

    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<(string Sid, ulong User), object> _settlements = new();
    private readonly RealtimeHub _hub;
    private readonly CreditLedger _ledger;
    private readonly StubEndpoints _endpoints;
    private long _lastSettlementId;

    public CoTraceStore(RealtimeHub hub, CreditLedger ledger, StubEndpoints endpoints)
    {
        _hub = hub;
        _ledger = ledger;
        _endpoints = endpoints;
        hub.ClientConnected += OnConnectedAsync;
        hub.ClientDisconnected += OnDisconnectedAsync;
    }

    internal sealed class Session(string sid, ulong hostUser, SessionSettings settings, SerialSettings? serial)
    {
        public string Sid { get; } = sid;
        public ulong HostUser { get; } = hostUser;
        public SessionSettings Settings { get; set; } = settings;
        public SerialSettings? Serial { get; set; } = serial;
        public DateTime Opened { get; } = DateTime.UtcNow;
        public DateTime? Closed { get; set; }
        public List<Participant> Participants { get; } = [];
    }

    internal sealed class Participant(string role, string id, string name, ulong? user)
    {
        public string Key { get; } = Guid.NewGuid().ToString("N");
        public string Role { get; } = role;
        public string Id { get; } = id;
        public string Name { get; set; } = name;
        public ulong? User { get; } = user;
        public DateTime? JoinedAt { get; set; }
        public DateTime? LeftAt { get; set; }
        public bool Present => LeftAt is null;
    }

    internal static string Group(string sid, string type) => $"sess:{sid}:{type}";

    /// <summary>Looks up an open session: 404 when unknown, 410 once closed.</summary>
    internal IResult? Find(string? sid, out Session session)
    {
        session = null!;
        if (sid is null || !_sessions.TryGetValue(sid, out var found)) return Refusal.NotFound();
        session = found;
        return found.Closed is null ? null : Refusal.Gone();
    }

    internal bool Exists(string? sid, out Session session) => _sessions.TryGetValue(sid ?? string.Empty, out session!);

    /// <summary>Opens a share for its host.</summary>
    internal object Open(StubUser host, NegotiateBody body)
    {
        var settings = body.Settings!;
        settings.CostPerSecond = CostPerSecond;
        settings.SettlementMode = string.Equals(settings.SettlementMode, "DUTCH_PAY", StringComparison.OrdinalIgnoreCase) ? "DUTCH_PAY" : "HOST_PAY";
        var session = new Session(AuthStore.Base64Url(RandomNumberGenerator.GetBytes(16)), host.Id, settings, body.Serial);
        _sessions[session.Sid] = session;
        return Admit(session, new Participant("host", host.Id.ToString(), host.Name, host.Id));
    }

    /// <summary>Lets a viewer in: 401 when the share wants sign-in, 402 when a paying member has no credits, 403 when full.</summary>
    internal IResult Join(Session session, StubUser? member)
    {
        lock (session)
        {
            if (member is null && session.Settings.RequiresAuth) return Refusal.Unauthorized();
            if (member is not null && session.Settings.SettlementMode == "DUTCH_PAY" && _ledger.Balance <= 0) return Refusal.NotEnoughCash();
            if (session.Settings.MaxParticipants > 0
                && session.Participants.Count(p => p.Present && p.JoinedAt is not null && p.Role != "host") >= session.Settings.MaxParticipants)
                return Refusal.Forbidden("PELRELOR.SessionFull");
        }
        var guestId = "g" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        return Results.Json(Admit(session, member is null
            ? new Participant("guest", guestId, "Guest-" + guestId[^4..], null)
            : new Participant("member", member.Id.ToString(), member.Name, member.Id)));
    }

    /// <summary>
    /// Adds the participant and hands out its client access URL: everyone may join the data,
    /// chat and alarm groups; the host also the command group, and only the host sends (its data).
    /// </summary>
    private object Admit(Session session, Participant participant)
    {
        lock (session) session.Participants.Add(participant);
        string sid = session.Sid;
        var join = new HashSet<string> { Group(sid, "data"), Group(sid, "chat"), Group(sid, "alarm") };
        var send = new HashSet<string>();
        if (participant.Role == "host")
        {
            join.Add(Group(sid, "cmd"));
            send.Add(Group(sid, "data"));
        }
        var token = _hub.IssueToken(new HubGrant($"{participant.Role}:{sid}:{participant.Id}", sid, participant.Key, join, send));
        return new
        {
            absoluteUrl = $"wss://{_endpoints.Host}:{_endpoints.HttpsPort}/client/hubs/serial?access_token={Uri.EscapeDataString(token)}",
            sid,
            role = participant.Role,
            id = participant.Id,
            name = participant.Name,
        };
    }

    /// <summary>The signed-in user's present place in the session, the host's first.</summary>
    internal static Participant? Member(Session session, StubUser user)
    {
        lock (session)
            return session.Participants.Where(p => p.Present && p.User == user.Id && p.Role != "guest")
                .OrderBy(p => p.Role == "host" ? 0 : 1).FirstOrDefault();
    }

    /// <summary>A present guest by the id its relay calls give as sender.</summary>
    internal static Participant? Guest(Session session, string? sender)
    {
        lock (session) return session.Participants.FirstOrDefault(p => p.Present && p.Role == "guest" && p.Id == sender);
    }

    /// <summary>Whether the participant may chat (or send commands) under the session's rules.</summary>
    internal static bool May(Session session, Participant participant, bool command) => participant.Role switch
    {
        "host" => true,
        "member" => command ? session.Settings.AllowMemberCommand : session.Settings.AllowMemberChat,
        _ => !session.Settings.RequiresAuth && (command ? session.Settings.AllowGuestCommand : session.Settings.AllowGuestChat),
    };

    internal object List(Session session)
    {
        lock (session)
        {
            var participants = session.Participants.Where(p => p.Present && p.JoinedAt is not null).Select(p => new
            {
                id = p.Id,
                role = p.Role,
                name = p.Name,
                allowChat = May(session, p, command: false),
                allowCommand = May(session, p, command: true),
                joinedAt = p.JoinedAt,
                isHost = p.Role == "host",
                isGuest = p.Role == "guest",
                iconUrl = string.Empty,
            }).ToList();
            return new { sid = session.Sid, count = participants.Count, participants };
        }
    }

    /// <summary>Publishes a unified alarm {type, aud, data} to every role.</summary>
    internal Task AlarmAsync(Session session, string type, object data) =>
        _hub.PublishAsync(Group(session.Sid, "alarm"), new { type, aud = "*", data });

    /// <summary>Publishes a chat or command envelope {t, v, role, id, name, data} as the server.</summary>
    internal Task RelayAsync(Session session, string type, Participant sender, string data) =>
        _hub.PublishAsync(Group(session.Sid, type), new { t = type, v = 1, role = sender.Role, id = sender.Id, name = sender.Name, data });

    /// <summary>The user's settlement of the session; an anonymous viewer gets the session's once it closed.</summary>
    internal object Settlement(Session session, StubUser? user)
    {
        if (user is not null && _settlements.TryGetValue((session.Sid, user.Id), out var settled)) return settled;
        if (user is null && session.Closed is { } closed)
            return new { sid = session.Sid, hasSettlement = true, creditUsed = 0m, totalDurationSec = Seconds(session.Opened, closed), settledAt = closed, remainedCredits = 0m };
        return new { sid = session.Sid, hasSettlement = false, creditUsed = 0m, totalDurationSec = 0u, settledAt = default(DateTime), remainedCredits = 0m };
    }

    /// <summary>
    /// Ends the share: everyone's time stops, the payers are charged, and every connection is told
    /// and closed.
    /// </summary>
    internal async Task CloseAsync(Session session, string reason)
    {
        List<Participant> everyone, present;
        lock (session)
        {
            if (session.Closed is not null) return;
            var now = DateTime.UtcNow;
            session.Closed = now;
            present = session.Participants.Where(p => p.Present).ToList();
            foreach (var participant in present) participant.LeftAt = now;
            everyone = [.. session.Participants];
        }
        // Members still present settle now (the others did when they left), before the host so
        // that the host's settlement wins where host and member are the same test user.
        foreach (var member in present.Where(p => p.Role == "member" && p.JoinedAt is not null))
            SettleMember(session, member);
        var dutch = session.Settings.SettlementMode == "DUTCH_PAY";
        // The host pays its own time and, in HOST_PAY, everyone's; in DUTCH_PAY still the anonymous guests'.
        var seconds = Seconds(session.Opened, session.Closed!.Value) + (uint)everyone
            .Where(p => p.Role == "guest" || p.Role == "member" && !dutch)
            .Sum(p => p.JoinedAt is { } joined ? Seconds(joined, p.LeftAt!.Value) : 0);
        Settle(session, session.HostUser, seconds, charged: true);
        await _hub.CloseAsync(grant => grant.Sid == session.Sid, reason);
    }

    private void SettleMember(Session session, Participant member) =>
        Settle(session, member.User!.Value, Seconds(member.JoinedAt!.Value, member.LeftAt!.Value), charged: session.Settings.SettlementMode == "DUTCH_PAY");

    private void Settle(Session session, ulong payer, uint seconds, bool charged)
    {
        var id = (ulong)Interlocked.Increment(ref _lastSettlementId);
        var cost = charged ? seconds * CostPerSecond : 0m;
        var (taken, balance) = _ledger.Charge("CollaborationUsage", cost, new
        {
            settlementId = id, sid = session.Sid, payerUserId = payer, unitCost = CostPerSecond, totalSeconds = seconds, totalCost = cost,
        });
        _settlements[(session.Sid, payer)] = new
        {
            sid = session.Sid, hasSettlement = true, creditUsed = taken, totalDurationSec = seconds, settledAt = DateTime.UtcNow, remainedCredits = balance,
        };
    }

    private static uint Seconds(DateTime from, DateTime to) => (uint)Math.Ceiling(Math.Max(0, (to - from).TotalSeconds));

    private async Task OnConnectedAsync(HubGrant grant)
    {
        if (!_sessions.TryGetValue(grant.Sid, out var session)) return;
        Participant? participant;
        lock (session)
        {
            participant = session.Participants.FirstOrDefault(p => p.Key == grant.Key && p.Present && p.JoinedAt is null);
            if (participant is not null) participant.JoinedAt = DateTime.UtcNow;
        }
        if (participant is not null && participant.Role != "host")
            await AlarmAsync(session, "participant.joined", new { id = participant.Id, name = participant.Name, role = participant.Role, iconUrl = string.Empty });
    }

    /// <summary>A viewer that leaves is settled; a host that drops ends the share.</summary>
    private async Task OnDisconnectedAsync(HubGrant grant)
    {
        if (!_sessions.TryGetValue(grant.Sid, out var session)) return;
        Participant? participant;
        lock (session)
        {
            if (session.Closed is not null) return;
            participant = session.Participants.FirstOrDefault(p => p.Key == grant.Key && p.Present);
            if (participant is null) return;
            participant.LeftAt = DateTime.UtcNow;
        }
        if (participant.Role == "host")
        {
            await CloseAsync(session, "The host disconnected.");
            return;
        }
        if (participant.Role == "member" && participant.JoinedAt is not null) SettleMember(session, participant);
        await AlarmAsync(session, "participant.left", new { id = participant.Id, name = participant.Name, role = participant.Role, reason = "disconnected" });
    }
}

/// <summary>The CoTrace routes, under the app's API prefix.</summary>
internal static class CoTraceRoutes
{
    private const int MaxCommandBytes = 1024 * 1024;

    public static void MapCoTrace(this WebApplication app)
    {
        var api = app.MapGroup("/PELRELOR");

        api.MapPost("/negotiate/serial", (HttpContext context, AuthStore auth, CreditLedger ledger, CoTraceStore store, NegotiateBody body) =>
        {
            if (auth.UserOf(context) is not { } user) return Refusal.Unauthorized();
            if (body.Settings is null) return Refusal.BadRequest();
            // Billing stand-in: sharing costs credits, and the balance is 0 unless a test grants credits in-process.
            if (ledger.Balance <= 0) return Refusal.NotEnoughCash();
            return Results.Json(store.Open(user, body));
        });

        api.MapGet("/negotiate-guest", (CoTraceStore store, string? sid, string? ip) =>
            store.Find(sid, out var session) ?? store.Join(session, member: null));

        api.MapGet("/negotiate-guest-auth", (HttpContext context, AuthStore auth, CoTraceStore store, string? sid) =>
            auth.UserOf(context) is not { } user ? Refusal.Unauthorized() : store.Find(sid, out var session) ?? store.Join(session, user));

        api.MapPost("/sessions/{sid}/close", async (HttpContext context, AuthStore auth, CoTraceStore store, string sid) =>
        {
            if (auth.UserOf(context) is not { } user) return Refusal.Unauthorized();
            if (!store.Exists(sid, out var session)) return Refusal.NotFound();
            if (session.HostUser != user.Id) return Refusal.Forbidden();
            await store.CloseAsync(session, "The host closed the session.");
            return Results.Json(new { sid, closed = true });
        });

        api.MapGet("/sessions/settlement", (HttpContext context, AuthStore auth, CoTraceStore store, string? sid) =>
            store.Exists(sid, out var session) ? Results.Json(store.Settlement(session, auth.UserOf(context))) : Refusal.NotFound());

        api.MapGet("/sessions/settings/get", (CoTraceStore store, string? sid) =>
            store.Find(sid, out var session) ?? Results.Json(session.Settings));

        api.MapPost("/sessions/settings/set", async (HttpContext context, AuthStore auth, CoTraceStore store, string? sid, SessionSettings body) =>
        {
            if (HostOnly(context, auth, store, sid, out var session) is { } refused) return refused;
            // The payment mode and the rate are the server's; the rest is the host's to change.
            lock (session)
            {
                body.SettlementMode = session.Settings.SettlementMode;
                body.CostPerSecond = session.Settings.CostPerSecond;
                session.Settings = body;
            }
            await store.AlarmAsync(session, "settings.updated", body);
            return Results.Json(body);
        });

        api.MapGet("/serial/monitor/status", (CoTraceStore store, string? sid) =>
            store.Find(sid, out var session) ?? Results.Json(session.Serial ?? new SerialSettings()));

        api.MapPost("/serial/monitor/update", async (HttpContext context, AuthStore auth, CoTraceStore store, string? sid, SerialSettings body) =>
        {
            if (HostOnly(context, auth, store, sid, out var session) is { } refused) return refused;
            session.Serial = body;
            await store.AlarmAsync(session, "serial.settings.updated", body);
            return Results.Json(body);
        });

        api.MapGet("/participants/list", (CoTraceStore store, string? sid) =>
            store.Find(sid, out var session) ?? Results.Json(store.List(session)));

        api.MapPost("/participants/rename-member", (HttpContext context, AuthStore auth, CoTraceStore store, string? sid) =>
            SpeakAsync(context, auth, store, sid, null, RenameAsync));
        api.MapPost("/participants/rename-public", (HttpContext context, CoTraceStore store, string? sid, string? sender) =>
            SpeakAsync(context, null, store, sid, sender, RenameAsync));
        api.MapPost("/chat/relay-member", (HttpContext context, AuthStore auth, CoTraceStore store, string? sid) =>
            SpeakAsync(context, auth, store, sid, null, ChatAsync));
        api.MapPost("/chat/relay-public", (HttpContext context, CoTraceStore store, string? sid, string? sender) =>
            SpeakAsync(context, null, store, sid, sender, ChatAsync));
        api.MapPost("/cmd/relay-member", (HttpContext context, AuthStore auth, CoTraceStore store, string? sid) =>
            SpeakAsync(context, auth, store, sid, null, CommandAsync));
        api.MapPost("/cmd/relay-public", (HttpContext context, CoTraceStore store, string? sid, string? sender) =>
            SpeakAsync(context, null, store, sid, sender, CommandAsync));
    }

    /// <summary>The open session, if the caller is its host.</summary>
    private static IResult? HostOnly(HttpContext context, AuthStore auth, CoTraceStore store, string? sid, out CoTraceStore.Session session)
    {
        session = null!;
        if (auth.UserOf(context) is not { } user) return Refusal.Unauthorized();
        if (store.Find(sid, out session) is { } missing) return missing;
        return session.HostUser == user.Id ? null : Refusal.Forbidden();
    }

    /// <summary>
    /// Finds who speaks, then acts for them: the signed-in caller's place in the session (member
    /// routes, auth given) or the guest named by sender (public routes). A guest that is gone gets
    /// 404, as a lost connection.
    /// </summary>
    private static async Task<IResult> SpeakAsync(HttpContext context, AuthStore? auth, CoTraceStore store, string? sid, string? sender,
        Func<HttpContext, CoTraceStore, CoTraceStore.Session, CoTraceStore.Participant, Task<IResult>> act)
    {
        StubUser? user = null;
        if (auth is not null && (user = auth.UserOf(context)) is null) return Refusal.Unauthorized();
        if (store.Find(sid, out var session) is { } missing) return missing;
        var participant = user is not null ? CoTraceStore.Member(session, user) : CoTraceStore.Guest(session, sender);
        if (participant is null) return user is null ? Refusal.NotFound() : Refusal.Forbidden();
        return await act(context, store, session, participant);
    }

    private static async Task<IResult> ChatAsync(HttpContext context, CoTraceStore store, CoTraceStore.Session session, CoTraceStore.Participant participant)
    {
        if (!CoTraceStore.May(session, participant, command: false)) return Refusal.Forbidden();
        var text = AuthRoutes.Field(await AuthRoutes.ReadJsonAsync(context.Request), "data");
        if (string.IsNullOrWhiteSpace(text)) return Refusal.BadRequest();
        await store.RelayAsync(session, "chat", participant, text);
        return Results.Json(new { success = true });
    }

    private static async Task<IResult> CommandAsync(HttpContext context, CoTraceStore store, CoTraceStore.Session session, CoTraceStore.Participant participant)
    {
        if (!CoTraceStore.May(session, participant, command: true)) return Refusal.Forbidden();
        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        if (body.Length == 0) return Refusal.BadRequest();
        if (body.Length > MaxCommandBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        var data = Convert.ToBase64String(body.GetBuffer(), 0, (int)body.Length);
        // The host's command group carries it to the port; the alarm tells everyone it was sent.
        await store.RelayAsync(session, "cmd", participant, data);
        await store.AlarmAsync(session, "command.sent", new { role = participant.Role, id = participant.Id, name = participant.Name, body = data });
        return Results.Json(new { success = true });
    }

    private static async Task<IResult> RenameAsync(HttpContext context, CoTraceStore store, CoTraceStore.Session session, CoTraceStore.Participant participant)
    {
        var name = AuthRoutes.Field(await AuthRoutes.ReadJsonAsync(context.Request), "name").Trim();
        if (name.Length is < 1 or > 50) return Refusal.BadRequest();
        participant.Name = name;
        await store.AlarmAsync(session, "participant.renamed", new { id = participant.Id, name, role = participant.Role });
        return Results.Json(new { success = true, name });
    }
}
