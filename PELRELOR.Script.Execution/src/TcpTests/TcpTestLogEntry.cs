namespace PELRELOR.Script.Execution.TcpTests;

/// <summary>
/// One progress line for a client's attempt; Kind defaults to ScriptOutput, so lifecycle events
/// must set it explicitly.
/// </summary>
public sealed record TcpTestLogEntry(
    int ClientId,
    int Iteration,
    DateTimeOffset Timestamp,
    string Message,
    bool IsError = false,
    TcpTestLogKind Kind = TcpTestLogKind.ScriptOutput);

/// <summary>
/// Terminal outcome of one executor-owned TCP test run.
/// </summary>
public sealed record TcpTestRunResult(
    long CompletedAttempts,
    long FailedAttempts,
    bool Cancelled);
