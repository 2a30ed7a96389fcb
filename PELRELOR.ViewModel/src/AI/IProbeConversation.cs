using PELRELOR.Contracts.Services;

namespace PELRELOR.ViewModel.AI;

/// <summary>
/// A probe chat session that streams replies and can return its message history.
/// </summary>
public interface IProbeConversation : IDisposable
{
    IReadOnlyList<AIMessageDto> SnapshotMessages();
    IAsyncEnumerable<ProbeStreamPart> StreamAsync(string input, CancellationToken cancellationToken);
}

public interface IProbeConversationFactory
{
    /// <summary>
    /// The previous conversation may be passed in for the new one to continue from.
    /// </summary>
    IProbeConversation Create(string model, IProbeConversation? previous);
}

public enum ProbeStreamKind
{
    Text,
    FunctionCall,
    FunctionResult,
    Error,
    /// <summary>A chart drawn as text; the chat only starts a new paragraph after it.</summary>
    AsciiChart,
    /// <summary>A Vega-Lite chart; the chat only starts a new paragraph after it.</summary>
    Vegalite,
}
