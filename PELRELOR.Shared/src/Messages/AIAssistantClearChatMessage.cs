/*
 * Carries no data, so its type alone is the signal it conveys.
 */
namespace PELRELOR.Shared.Messages;

public class AIAssistantClearChatMessage
{
    public AIAssistantClearChatMessage() { }
}
