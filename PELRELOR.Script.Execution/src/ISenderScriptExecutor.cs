namespace PELRELOR.Script.Execution;

/// <summary>
/// Executes optional fixed-contract sender scripts.
/// </summary>
public interface ISenderScriptExecutor : IAsyncDisposable
{
    /// <summary>
    /// Runs one stage on one datagram's bytes and returns the script's packet result for the sender
    /// contract.
    /// </summary>
    Task<ScriptPacketResult> ExecuteAsync(
        ScriptExecutableStage stage,
        ReadOnlyMemory<byte> input,
        CancellationToken cancellationToken = default);
}
