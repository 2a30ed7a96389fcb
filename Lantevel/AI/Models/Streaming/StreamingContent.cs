namespace Lantevel.AI.Models.Streaming;

/// <summary>What a streamed piece carries.</summary>
public enum StreamingContentType
{
    /// <summary>A piece of the reply text.</summary>
    Text,
    /// <summary>A tool call is starting; Content is the tool name.</summary>
    FunctionCall,
    /// <summary>A tool call finished; Content is its result.</summary>
    FunctionResult,
    /// <summary>The turn failed; Content (and Metadata "error") tell why.</summary>
    Error,
}

/// <summary>
/// One piece of a streamed turn.
/// </summary>
public sealed class StreamingContent(StreamingContentType type, string? content, IReadOnlyDictionary<string, object?>? metadata = null)
{
    /// <summary>What the piece carries.</summary>
    public StreamingContentType Type { get; } = type;

    /// <summary>The text of the piece.</summary>
    public string? Content { get; } = content;

    /// <summary>Details by name (e.g. "name", "arguments", "result", "error", "status").</summary>
    public IReadOnlyDictionary<string, object?>? Metadata { get; } = metadata;
}
