/*
 * Defines a session-scoped real-time link: connect with a client access URL, join or leave the
 * per-session data, chat, command and alarm groups, send on them, and receive their traffic
 * through events. GroupType picks the group, and DataSource tags data payloads as coming from the
 * serial side or a user.
 */
using PELRELOR.Infrastructure.EventArgs;

namespace PELRELOR.Infrastructure.Services;

/// <summary>
/// On the wire, SerialRealtime writes COM as "serial" and User as "user", and reads any source
/// other than "user" back as COM.
/// </summary>
public enum DataSource { COM, User }

public interface IRealtime : IAsyncDisposable
{
    string Sid { get; }
    bool IsConnected { get; }

    Task ConnectAsync(string clientAccessUrl, CancellationToken ct = default);
    Task JoinAsync(GroupType type, CancellationToken ct = default);
    Task LeaveAsync(GroupType type, CancellationToken ct = default);

    Task SendCmdAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default);
    Task SendCmdAsync(string text, CancellationToken ct = default);
    Task SendTextDataAsync(DataSource source, string data, string? roleOverride = null, string? idOverride = null, CancellationToken ct = default);
    Task SendBinaryDataAsync(DataSource source, ReadOnlyMemory<byte> data, string? roleOverride = null, string? idOverride = null, CancellationToken ct = default);
    Task SendChatAsync(string text, CancellationToken ct = default);

    // Events
    event Action<ReadOnlyMemory<byte>>? CmdBinaryReceived;
    event Action<CommandReceivedEventArgs>? CmdReceived;
    event Action<string>? CmdTextReceived;

    event Action<ChatReceivedEventArgs>? ChatReceived;
    event Action<string>? AlarmReceived;

    // DATA group events
    event Action<DataReceivedEventArgs>? DataReceived;

    event Action? Disconnected;
}

public enum GroupType { Data, Chat, Cmd, Alarm }

public enum DataType { Text, Binary }
