/*
 * Holds the text of one chat entry and the side, Left or Right, it belongs to; the id is optional
 * and defaults to null.
 */
namespace PELRELOR.Shared.Messages;

public class AIAssistantAddChatMessage
{
    public string Text { get; }
    public AIAssistantChatSide Side { get; }
    public string? MessageId { get; }

    public AIAssistantAddChatMessage(string text, AIAssistantChatSide side, string? messageId = null)
    {
        Text = text;
        Side = side;
        MessageId = messageId;
    }
}

public enum AIAssistantChatSide
{
    Left,
    Right
}
