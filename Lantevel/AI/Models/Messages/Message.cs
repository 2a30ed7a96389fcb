using Lantevel.AI.Models.Functions;

namespace Lantevel.AI.Models.Messages;

/// <summary>Who wrote a chat message.</summary>
public enum ActorRole
{
    /// <summary>The person chatting.</summary>
    User,
    /// <summary>The model.</summary>
    Assistant,
    /// <summary>The result of a tool the model called.</summary>
    Function,
}

/// <summary>
/// One message of a chat, kept in a provider-neutral form so that a chat can move between
/// providers.
/// </summary>
public sealed class Message(ActorRole role, string content)
{
    /// <summary>Who wrote the message.</summary>
    public ActorRole Role { get; } = role;

    /// <summary>The text; for <see cref="ActorRole.Function"/> the tool's result.</summary>
    public string Content { get; } = content ?? string.Empty;

    /// <summary>Tools the model asked to call in this (assistant) message.</summary>
    public IReadOnlyList<FunctionCall> FunctionCalls { get; init; } = [];

    /// <summary>For <see cref="ActorRole.Function"/>: the id of the call this result answers.</summary>
    public string? FunctionCallId { get; init; }
}
