namespace PELRELOR.Infrastructure.EventArgs;

/// <summary>
/// Represents a received command (binary) message with directional metadata.
/// - Role/Id/Name: inferred from the message envelope (role/id + display-name mapping)
/// - Data: raw command bytes (decoded from base64 payload)
/// </summary>
public record CommandReceivedEventArgs(
	string Role,
	string Id,
	string Name,
	ReadOnlyMemory<byte> Data
);
