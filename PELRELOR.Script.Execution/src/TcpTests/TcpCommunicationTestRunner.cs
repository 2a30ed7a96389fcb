using System.Net.Sockets;

namespace PELRELOR.Script.Execution.TcpTests;

/// <summary>One connection of one client: both numbers start at 1.</summary>
public sealed record TcpTestAttempt(int ClientId, int Iteration);

/// <summary>
/// The lines a script attempt left in its logQueue. Callers pass at most 4097 lines, so a 4097th
/// line only tells the runner that output was cut.
/// </summary>
public sealed record TcpTestAttemptResult(IReadOnlyList<string> LogLines)
{
    /// <summary>An attempt that logged nothing.</summary>
    public static TcpTestAttemptResult Empty { get; } = new(Array.Empty<string>());
}

/// <summary>
/// Runs the TCP test: every client connects once per iteration, hands the socket to the script and
/// reports each step through the progress callback.
/// </summary>
public static class TcpCommunicationTestRunner
{
    private const int MaximumLogLines = 4096;
    /// <summary>The host refuses progress messages longer than this.</summary>
    private const int MaximumMessageCharacters = 8192;

    /// <summary>
    /// Runs ClientCount clients side by side, each RepeatCount iterations with the configured
    /// delay between them. A failed attempt counts as completed and as failed; cancellation ends
    /// the run with Cancelled set instead of throwing.
    /// </summary>
    public static async Task<TcpTestRunResult> RunAsync(
        TcpTestSettings settings,
        Func<TcpTestAttempt, Socket, CancellationToken, Task<TcpTestAttemptResult>> attempt,
        Action<TcpTestLogEntry> progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(attempt);
        ArgumentNullException.ThrowIfNull(progress);
        settings.Validate();
        var host = settings.Host.Trim();
        long completed = 0;
        long failed = 0;
        await Task.WhenAll(Enumerable.Range(1, settings.ClientCount)
            .Select(clientId => Task.Run(() => RunClientAsync(clientId)))).ConfigureAwait(false);
        return new TcpTestRunResult(
            Interlocked.Read(ref completed),
            Interlocked.Read(ref failed),
            cancellationToken.IsCancellationRequested);

        async Task RunClientAsync(int clientId)
        {
            var iteration = 1;
            try
            {
                for (; iteration <= settings.RepeatCount; iteration++)
                {
                    if (iteration > 1 && settings.DelayMilliseconds > 0)
                    {
                        Log(clientId, iteration, TcpTestLogKind.Waiting,
                            $"Waiting {settings.DelayMilliseconds} ms before the next iteration.");
                        await Task.Delay(settings.DelayMilliseconds, cancellationToken).ConfigureAwait(false);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    await RunAttemptAsync(clientId, iteration).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                Log(clientId, Math.Min(iteration, settings.RepeatCount), TcpTestLogKind.Cancelled, "Cancelled.");
            }
        }

        async Task RunAttemptAsync(int clientId, int iteration)
        {
            var connected = false;
            try
            {
                Log(clientId, iteration, TcpTestLogKind.Connecting, $"Connecting to {host}:{settings.Port}.");
                using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(host, settings.Port, cancellationToken).ConfigureAwait(false);
                connected = true;
                Log(clientId, iteration, TcpTestLogKind.Connected, $"Connected to {host}:{settings.Port}.");
                var result = await attempt(new TcpTestAttempt(clientId, iteration), socket, cancellationToken)
                    .ConfigureAwait(false);
                foreach (var line in result.LogLines.Take(MaximumLogLines))
                    Log(clientId, iteration, TcpTestLogKind.ScriptOutput, line ?? string.Empty);
                if (result.LogLines.Count > MaximumLogLines)
                    Log(clientId, iteration, TcpTestLogKind.OutputOmitted, "Further script output was omitted.");
                Interlocked.Increment(ref completed);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                Interlocked.Increment(ref failed);
                Interlocked.Increment(ref completed);
                Log(clientId, iteration, TcpTestLogKind.Error, exception.Message, isError: true);
            }
            // The close is reported after any error, so a listener that pairs the two never
            // counts one failed attempt twice.
            if (connected)
                Log(clientId, iteration, TcpTestLogKind.Completed, "Connection closed.");
        }

        void Log(int clientId, int iteration, TcpTestLogKind kind, string message, bool isError = false) =>
            progress(new TcpTestLogEntry(
                clientId,
                iteration,
                DateTimeOffset.Now,
                message.Length > MaximumMessageCharacters ? message[..MaximumMessageCharacters] : message,
                isError,
                kind));
    }
}
