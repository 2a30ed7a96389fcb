/*
 * Runs a TCP test script in a separate worker through a ProcessSenderScriptExecutor built in TCP
 * mode, passing the JSON-serialized settings as input and forwarding the progress callback. The
 * worker's output is deserialized as the JSON run summary, and its counters are checked against
 * the settings before it is returned. Disposal goes to the inner executor.
 */
using System.Text.Json;

namespace PELRELOR.Script.Execution.TcpTests;

public sealed class ProcessTcpTestExecutor : ITcpTestExecutor, IAsyncDisposable
{
    private readonly ProcessSenderScriptExecutor worker;

    public ProcessTcpTestExecutor(
        ScriptWorkerDeployment deployment,
        ScriptExecutionOptions? options = null)
    {
        // Only when the caller gives no options: no execution timeout and a 1 MiB console limit.
        worker = new ProcessSenderScriptExecutor(deployment, options ?? new ScriptExecutionOptions
        {
            ExecutionTimeout = Timeout.InfiniteTimeSpan,
            MaximumConsoleBytes = 1024 * 1024
        }, tcpRun: true);
    }

    public async Task<TcpTestRunResult> ExecuteAsync(
        ScriptExecutableStage stage,
        TcpTestSettings settings,
        Action<TcpTestLogEntry>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(settings);
        if (stage.Contract != ScriptContractKind.TcpTest)
            throw new ArgumentException("A TCP test script is required.", nameof(stage));
        settings.Validate();
        var report = await worker.ExecuteTcpAsync(
            stage,
            JsonSerializer.SerializeToUtf8Bytes(settings),
            progress ?? (_ => { }),
            cancellationToken).ConfigureAwait(false);
        byte[] output = report.GetOutputCopy();
        TcpTestRunResult result = JsonSerializer.Deserialize<TcpTestRunResult>(output) ??
            throw new InvalidDataException("The TCP worker returned no summary.");
        // With 10 clients and 5 repeats, at most 50 attempts may be completed, and failures can't
        // exceed completions; the long cast keeps the product from overflowing int.
        if (result.CompletedAttempts < 0 || result.FailedAttempts < 0 ||
            result.FailedAttempts > result.CompletedAttempts ||
            result.CompletedAttempts > (long)settings.ClientCount * settings.RepeatCount)
            throw new InvalidDataException("The TCP worker returned invalid attempt counters.");
        return result;
    }

    public ValueTask DisposeAsync() => worker.DisposeAsync();
}
