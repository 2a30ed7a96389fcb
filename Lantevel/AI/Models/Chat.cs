using Lantevel.AI.Models.Messages;

namespace Lantevel.AI.Models;

/// <summary>
/// The message history of one conversation.
/// </summary>
public sealed class Chat
{
    private readonly List<Message> _messages = [];

    /// <summary>The messages, oldest first.</summary>
    public IReadOnlyList<Message> Messages => _messages;

    internal void Add(Message message) => _messages.Add(message);

    internal Chat Clone()
    {
        var copy = new Chat();
        copy._messages.AddRange(_messages);
        return copy;
    }
}

/// <summary>
/// Options of one streamed turn.
/// </summary>
[Flags]
public enum StreamOptions
{
    /// <summary>Plain text reply.</summary>
    None = 0,
    /// <summary>Offers the registered tools to the model and runs the calls it asks for.</summary>
    WithFunctions = 1,
}
