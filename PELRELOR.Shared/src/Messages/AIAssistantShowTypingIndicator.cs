/*
 * Carries one flag, Show, set once at construction and read-only afterwards.
 */
namespace PELRELOR.Shared.Messages;

public class AIAssistantShowTypingIndicator
{
    public bool Show { get; }

    public AIAssistantShowTypingIndicator(bool show)
    {
        Show = show;
    }
}
