namespace Lantevel.AI.Models.Functions;

/// <summary>
/// A tool call the model asked for: the provider's call id, the tool name and its arguments as a
/// JSON object text.
/// </summary>
public sealed record FunctionCall(string Id, string Name, string Arguments);

/// <summary>
/// Limits of the tool-calling loop of one turn.
/// </summary>
public sealed class FunctionCallingPolicy
{
    /// <summary>Rounds of tool calls allowed in one turn; a further request ends the turn with an error.</summary>
    public int MaxRounds { get; init; } = 5;

    /// <summary>Seconds one tool call may take before it is answered with a timeout; 0 or less waits without limit.</summary>
    public int TimeoutSeconds { get; init; } = 60;

    /// <summary>Writes each call and its result to the trace output.</summary>
    public bool EnableLogging { get; init; }
}
