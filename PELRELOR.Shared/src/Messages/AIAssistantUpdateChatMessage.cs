/*
 * Pairs a message id with replacement text, both set once at construction.
 */
namespace PELRELOR.Shared.Messages;

public class AIAssistantUpdateChatMessage
{
    public string MessageId { get; }
    public string Text { get; }

    public AIAssistantUpdateChatMessage(string messageId, string text)
    {
        MessageId = messageId;
        Text = text;
    }
}
