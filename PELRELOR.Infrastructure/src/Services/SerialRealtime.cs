/*
 * Connects one session to a Web PubSub service and maps its four groups, named
 * sess:{sid}:{cmd|chat|data|alarm}, onto typed events and send methods. ConnectAsync builds the
 * client and wires its handlers; each group message is routed by the last segment of its group
 * name through ProcessGroupMessage, which filters by sender, to a handler that parses the JSON
 * payload and raises events. Outgoing data goes in a JSON envelope of source, role, id and base64
 * bytes, stamped with the identity learned in the Connected handler. Join, leave and send throw
 * InvalidOperationException before ConnectAsync or after DisposeAsync.
 */
using Azure.Messaging.WebPubSub.Clients;
using System.Text.Json;
using System.Text.Json.Serialization;
using PELRELOR.Infrastructure.EventArgs;

namespace PELRELOR.Infrastructure.Services;

public sealed class SerialRealtime : IRealtime
{
    public string Sid { get; }
    public bool IsConnected { get; private set; }
    /// <summary>
    /// Filled only when the Connected handler runs, so envelopes built before then carry an empty
    /// role and id.
    /// </summary>
    public string SelfFullUserId { get; private set; } = string.Empty;
    public string SelfParticipantId { get; private set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SelfRole { get; private set; } = string.Empty;

    public event Action<ReadOnlyMemory<byte>>? CmdBinaryReceived;
    public event Action<CommandReceivedEventArgs>? CmdReceived;
    public event Action<string>? CmdTextReceived;

    public event Action<ChatReceivedEventArgs>? ChatReceived;
    public event Action<string>? AlarmReceived;

    // DATA group
    public event Action<DataReceivedEventArgs>? DataReceived;

    public event Action? Disconnected;

    private WebPubSubClient? _c;

    public SerialRealtime(string sid) => Sid = sid;


    /// <summary>
    /// For sid "s1" and Cmd this gives "sess:s1:cmd"; any value other than Cmd, Chat or Data maps
    /// to the alarm group.
    /// </summary>
    private static string G(string sid, GroupType t) => t switch
    {
        GroupType.Cmd => $"sess:{sid}:cmd",
        GroupType.Chat => $"sess:{sid}:chat",
        GroupType.Data => $"sess:{sid}:data",
        _ => $"sess:{sid}:alarm"
    };

    /// <summary>
    /// "host:s1:42" gives "42"; ids with fewer than three segments come back whole, and null or
    /// empty gives "Unknown".
    /// </summary>
    private static string ExtractUserId(string fromUserId)
    {
        if (string.IsNullOrEmpty(fromUserId)) return "Unknown";

        try
        {
            var parts = fromUserId.Split(':');
            if (parts.Length >= 3)
            {
                return parts[2];
            }

            return fromUserId;
        }
        catch
        {
            return fromUserId;
        }
    }

    /// <summary>
    /// "Host:s1:42" gives "host"; an id without colons comes back whole, lower-cased.
    /// </summary>
    private static string ExtractRole(string fromUserId)
    {
        try
        {
            if (string.IsNullOrEmpty(fromUserId)) return string.Empty;
            var parts = fromUserId.Split(':');
            return parts.Length >= 1 ? parts[0].ToLowerInvariant() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public async Task ConnectAsync(string clientAccessUrl, CancellationToken ct = default)
    {
        // Disposes any earlier client first, so a repeat call replaces it rather than running two
        // at once.
        await DisposeAsync();
        _c = new WebPubSubClient(new Uri(clientAccessUrl));

        _c.Connected += e =>
        {
            SelfFullUserId = e.UserId;
            IsConnected = true;
            SelfParticipantId = ExtractUserId(SelfFullUserId ?? string.Empty);
            SelfRole = ExtractRole(SelfFullUserId ?? string.Empty);
            return Task.CompletedTask;
        };

        _c.GroupMessageReceived += e =>
        {
            try
            {
                var msg = e.Message;
                var parts = msg.Group.Split(':');
                var type = parts[^1];

                ProcessGroupMessage(type, msg);
            }
            catch (Exception)
            {
                // Silently ignore exceptions inside the handler to prevent breaking the connection
            }
            return Task.CompletedTask;
        };

        _c.Disconnected += e =>
        {
            IsConnected = false;
            try { Disconnected?.Invoke(); } catch { }
            return Task.CompletedTask;
        };

        await _c.StartAsync(ct);
        // The Connected handler also sets the flag, so it comes back after an automatic reconnect.
        IsConnected = true;
    }

    /// <summary>
    /// Data-group messages are kept only when the sender's user id starts with "host:{Sid}:"
    /// (ordinal, case-sensitive); every other group accepts only messages with no sender user id.
    /// Unknown group types can pass the filter but match no case and are dropped.
    /// </summary>
    internal void ProcessGroupMessage(string groupType, GroupDataMessage msg)
    {
        var accepted = groupType == "data"
            ? msg.FromUserId?.StartsWith($"host:{this.Sid}:", StringComparison.Ordinal) ?? false
            : string.IsNullOrEmpty(msg.FromUserId);
        if (!accepted)
        {
            return;
        }
        switch (groupType)
        {
            case "cmd":
                HandleCmdMessage(msg);
                break;
            case "chat":
                HandleChatMessage(msg);
                break;
            case "alarm":
                HandleAlarmMessage(msg);
                break;
            case "data":
                HandleDataMessage(msg);
                break;
        }
    }

    /// <summary>
    /// Properties missing from the JSON keep these defaults, so an absent name, id or data reads as
    /// an empty string.
    /// </summary>
    class MessageEnvelope
    {
        [JsonPropertyName("t")] public string T { get; set; } = string.Empty;
        [JsonPropertyName("v")] public int V { get; set; } = 1;
        [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("data")] public string Data { get; set; } = string.Empty;
    }

    /// <summary>
    /// Blank or whitespace values are skipped. Because cmd and chat messages reach their handlers
    /// only with an empty sender id, the fallback there is always "Unknown".
    /// </summary>
    private static string ComputeDisplayName(MessageEnvelope env, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(env.Name)) return env.Name;
        if (!string.IsNullOrWhiteSpace(env.Id)) return env.Id;
        return fallback;
    }

    /// <summary>
    /// Succeeds only for a JSON-typed message whose UTF-8 text deserializes to an envelope whose t
    /// equals expectedType ignoring case ("CMD" matches "cmd"). Other data types, malformed JSON, a
    /// literal null or a different t return false with env null; fallbackUserId is set in every
    /// case.
    /// </summary>
    private static bool TryParseEnvelope(GroupDataMessage msg, string expectedType, out MessageEnvelope? env, out string fallbackUserId)
    {
        fallbackUserId = ExtractUserId(msg.FromUserId);
        if (msg.DataType != WebPubSubDataType.Json)
        {
            env = null;
            return false;
        }

        var payload = msg.Data.ToString()!;
        try
        {
            env = JsonSerializer.Deserialize<MessageEnvelope>(payload);
        }
        catch (Exception)
        {
            env = null; // ignore bad payload
            return false;
        }

        if (env == null || !string.Equals(env.T, expectedType, StringComparison.OrdinalIgnoreCase))
        {
            env = null; // not this type
            return false;
        }

        return true;
    }

    private static bool TryDecodeBase64(string base64, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(base64);
            return true;
        }
        catch
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// The decoded bytes go out in order to CmdBinaryReceived, CmdReceived and AlarmReceived. Only
    /// the last two are guarded, so a throwing CmdBinaryReceived subscriber ends handling there,
    /// caught by the group-message handler.
    /// </summary>
    private void HandleCmdMessage(GroupDataMessage msg)
    {
        if (!TryParseEnvelope(msg, "cmd", out var env, out var fallbackUserId) || env == null) return;
        if (string.IsNullOrEmpty(env.Data)) return;
        if (!TryDecodeBase64(env.Data, out var bytes)) return;

        // 統一 name/id/role 的計算方式（沿用 Chat 的策略）
        var name = ComputeDisplayName(env, fallbackUserId);

        var text = $"Binary command ({bytes.Length} bytes)";
        // 導向通用二進位命令事件（若訂閱者存在）
        CmdBinaryReceived?.Invoke(bytes);
        // 導向帶方向性的命令事件，供上層顯示並辨別發送者
        try { CmdReceived?.Invoke(new CommandReceivedEventArgs(env.Role, env.Id, name, bytes)); } catch { }
        // 以 Alarm 語意按位元參數顯示（供 UI 監聽）
        try
        {
            // With name "u7" and 4 bytes this yields "[CMD] u7 sent Binary command (4 bytes)".
            var alarmOut = $"[CMD] {name} sent {text}";
            AlarmReceived?.Invoke(alarmOut);
        }
        catch { }
    }

    /// <summary>
    /// Chat text is the envelope's data string used as is, with no base64 step, and role and id
    /// come from the envelope rather than the sender's user id.
    /// </summary>
    private void HandleChatMessage(GroupDataMessage msg)
    {
        if (!TryParseEnvelope(msg, "chat", out var env, out var fallbackUserId)) return;
        if (env == null) return;
        // 統一 name/id/role 的計算方式（沿用 Chat 的策略）
        var name = ComputeDisplayName(env, fallbackUserId);
        var id = env.Id;
        var text = env.Data;
        ChatReceived?.Invoke(new ChatReceivedEventArgs(name, env.Role, id, text));
    }

    // Unified alarm envelope class
    private sealed class UnifiedAlarm
    {
        [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
        [JsonPropertyName("aud")] public string Aud { get; set; } = string.Empty;
        [JsonPropertyName("data")] public JsonElement Data { get; set; }
    }

    /// <summary>
    /// Subscribers get the raw JSON text, not the parsed object, and only when it has a non-blank
    /// type.
    /// </summary>
    private void HandleAlarmMessage(GroupDataMessage msg)
    {
        if (msg.DataType != WebPubSubDataType.Json) return;
        var payload = msg.Data.ToString()!;
        UnifiedAlarm? ua = null;

        // Only support unified alarm envelope; ignore non-envelope payloads
        try { ua = JsonSerializer.Deserialize<UnifiedAlarm>(payload); } catch { return; }
        if (ua == null || string.IsNullOrWhiteSpace(ua.Type)) return; // ignore invalid payload silently

        // An empty aud or "*" reaches everyone; otherwise aud must equal SelfRole after both are
        // trimmed and lower-cased, so " Host" passes for role "host" and is dropped for "user".
        var aud = ua.Aud?.Trim().ToLowerInvariant();
        var selfRole = (SelfRole ?? string.Empty).Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(aud) && aud != "*" && aud != selfRole) return; // drop if not our role

        AlarmReceived?.Invoke(payload);
    }

    class DataMessage
    {
        [JsonPropertyName("source")] public string? Source { get; set; }
        [JsonPropertyName("role")] public string? Role { get; set; }
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("data")] public string? Data { get; set; }
    }

    private void HandleDataMessage(GroupDataMessage msg)
    {
        if (msg.DataType != WebPubSubDataType.Json) return;
        var payload = msg.Data.ToString()!;
        try
        {
            var dm = JsonSerializer.Deserialize<DataMessage>(payload);
            if (dm == null || string.IsNullOrEmpty(dm.Data)) return;
            // Only "user" (trimmed, any case) selects User; a missing source defaults to "serial",
            // and any other value also maps to COM.
            var source = (dm.Source ?? "serial").Trim().ToLowerInvariant() == "user" ? DataSource.User : DataSource.COM;
            var role = dm.Role ?? string.Empty;
            var id = dm.Id ?? string.Empty;
            // The base64 stays undecoded here; DataReceivedEventArgs decodes it on first read of
            // BinaryData, yielding an empty array if invalid. Subscriber exceptions land in the
            // catch below.
            var dataArgs = new DataReceivedEventArgs(source, role, id, dm.Data!);
            DataReceived?.Invoke(dataArgs);
        }
        catch (Exception)
        {
            // ignore malformed
        }
    }

    /// <summary>
    /// _c is null before ConnectAsync and after DisposeAsync, hence the throw.
    /// </summary>
    public Task JoinAsync(GroupType type, CancellationToken ct = default) =>
        (_c ?? throw new InvalidOperationException("Not connected")).JoinGroupAsync(G(Sid, type), cancellationToken: ct);

    public Task LeaveAsync(GroupType type, CancellationToken ct = default) =>
        (_c ?? throw new InvalidOperationException("Not connected")).LeaveGroupAsync(G(Sid, type), cancellationToken: ct);

    private static string MapSource(DataSource source) => source == DataSource.User ? "user" : "serial";

    /// <summary>
    /// Emits {source, role, id, data} with the payload base64-encoded on one line, the same
    /// property names HandleDataMessage reads; role and id default to this connection's own unless
    /// overridden.
    /// </summary>
    private byte[] BuildDataEnvelope(DataSource source, ReadOnlyMemory<byte> data, string? roleOverride = null, string? idOverride = null)
    {
        var base64 = Convert.ToBase64String(data.Span, Base64FormattingOptions.None);
        var envelope = new
        {
            source = MapSource(source),
            role = roleOverride ?? SelfRole,
            id = idOverride ?? SelfParticipantId,
            data = base64
        };
        return JsonSerializer.SerializeToUtf8Bytes(envelope);
    }

    public Task SendTextDataAsync(DataSource source, string data, string? roleOverride = null, string? idOverride = null, CancellationToken ct = default)
    {
        // Null text is sent as empty; its UTF-8 bytes travel base64-encoded in the same envelope
        // as binary data.
        var rawText = System.Text.Encoding.UTF8.GetBytes(data ?? string.Empty);
        var payload = BuildDataEnvelope(source, rawText, roleOverride, idOverride);
        return (_c ?? throw new InvalidOperationException("Not connected"))
            .SendToGroupAsync(G(Sid, GroupType.Data), BinaryData.FromBytes(payload), WebPubSubDataType.Json, noEcho: true, ackId: null, cancellationToken: ct);
    }

    public Task SendBinaryDataAsync(DataSource source, ReadOnlyMemory<byte> data, string? roleOverride = null, string? idOverride = null, CancellationToken ct = default)
    {
        var payload = BuildDataEnvelope(source, data, roleOverride, idOverride);
        return (_c ?? throw new InvalidOperationException("Not connected"))
            .SendToGroupAsync(G(Sid, GroupType.Data), BinaryData.FromBytes(payload), WebPubSubDataType.Json, noEcho: true, cancellationToken: ct);
    }
    /// <summary>
    /// noEcho keeps the service from delivering this command back to the sending connection.
    /// </summary>
    public Task SendCmdAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default) =>
        (_c ?? throw new InvalidOperationException("Not connected"))
          .SendToGroupAsync(G(Sid, GroupType.Cmd), BinaryData.FromBytes(bytes), WebPubSubDataType.Binary, noEcho: true, cancellationToken: ct);

    public Task SendCmdAsync(string text, CancellationToken ct = default) =>
        (_c ?? throw new InvalidOperationException("Not connected"))
          .SendToGroupAsync(G(Sid, GroupType.Cmd), BinaryData.FromString(text), WebPubSubDataType.Text, noEcho: true, cancellationToken: ct);

    public Task SendChatAsync(string text, CancellationToken ct = default) =>
        (_c ?? throw new InvalidOperationException("Not connected"))
          .SendToGroupAsync(G(Sid, GroupType.Chat), BinaryData.FromString(text), WebPubSubDataType.Text, noEcho: true, cancellationToken: ct);



    /// <summary>
    /// Does nothing when no client exists, so repeat calls and the call at the start of
    /// ConnectAsync return at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_c is null) return;
        IsConnected = false;
        await _c.DisposeAsync();
        _c = null;
    }

}
