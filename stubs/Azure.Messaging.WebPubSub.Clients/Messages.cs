// Stand-in for Azure.Messaging.WebPubSub.Clients (message and event types): only what PELRELOR
// calls, written from PELRELOR's calls and the public json.webpubsub.azure.v1 protocol, not the
// vendor's code.
namespace Azure.Messaging.WebPubSub.Clients;

/// <summary>
/// How a message's data travels: JSON as is, text as a string, binary as base64.
/// </summary>
public enum WebPubSubDataType
{
    Json,
    Text,
    Binary
}

/// <summary>
/// A message another client (or the server) sent to a group this client joined.
/// </summary>
public sealed class GroupDataMessage(string group, WebPubSubDataType dataType, BinaryData data, string? fromUserId)
{
    /// <summary>The group the message was sent to.</summary>
    public string Group { get; } = group;

    /// <summary>The data type the sender gave.</summary>
    public WebPubSubDataType DataType { get; } = dataType;

    /// <summary>The data: JSON text, the text itself, or the decoded bytes.</summary>
    public BinaryData Data { get; } = data;

    /// <summary>The sender's user id; null when the server sent it.</summary>
    public string? FromUserId { get; } = fromUserId;
}

/// <summary>
/// Raised when the service confirmed the connection.
/// </summary>
public sealed class WebPubSubConnectedEventArgs(string? userId)
{
    /// <summary>The user id the access token gave this connection.</summary>
    public string? UserId { get; } = userId;
}

/// <summary>
/// Raised when the connection ended without this client being disposed.
/// </summary>
public sealed class WebPubSubDisconnectedEventArgs
{
}

/// <summary>
/// Raised for each message received from a joined group.
/// </summary>
public sealed class WebPubSubGroupMessageEventArgs(GroupDataMessage message)
{
    /// <summary>The received message.</summary>
    public GroupDataMessage Message { get; } = message;
}
