/*
 * Declares the contract for running a TCP test script stage with the given settings, sending log
 * entries to an optional progress callback and returning completed and failed attempt counts.
 */
using System.Buffers;
using System.Buffers.Binary;
using PELRELOR.Script;

namespace PELRELOR.Script.Execution.TcpTests;

public interface ITcpTestExecutor : IAsyncDisposable
{
    Task<TcpTestRunResult> ExecuteAsync(
        ScriptExecutableStage stage,
        TcpTestSettings settings,
        Action<TcpTestLogEntry>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Classifies each TcpTestLogEntry; ScriptOutput is the entry's default kind when none is given.
/// </summary>
public enum TcpTestLogKind
{
    Connecting,
    Connected,
    ScriptOutput,
    Completed,
    Error,
    Waiting,
    Cancelled,
    OutputOmitted
}
