/*
 * MessageType has one value, SendFeedback, which is therefore also its default; DefaultMessage
 * carries one such value.
 */
namespace PELRELOR.Shared.Messages;

public enum MessageType
{
    SendFeedback,
}

public class DefaultMessage
{
    public MessageType MessageType { get; private set; }

    public DefaultMessage(MessageType messageType)
    {
        MessageType = messageType;
    }
}
