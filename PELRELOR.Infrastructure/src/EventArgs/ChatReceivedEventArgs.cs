namespace PELRELOR.Infrastructure.EventArgs;

/// <summary>
/// Represents an incoming chat message with unified identity mapping.
/// Name: message.name (fallback to message.id)
/// Id: message.id
/// Role: message.role
/// Text: message.data
/// </summary>
public record ChatReceivedEventArgs(
	string Name,
	string Role,
	string Id,
	string Text
);
