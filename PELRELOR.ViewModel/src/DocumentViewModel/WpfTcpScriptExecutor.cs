using PELRELOR.Script;
using PELRELOR.Script.Execution.TcpTests;
using System.Net.Sockets;
using System.Reflection;

namespace PELRELOR.ViewModel.DocumentViewModel
{
    /// <summary>
    /// Adapts PELRELOR's compiled script entry point for the WPF-free TCP runner.
    /// </summary>
    public static class WpfTcpScriptExecutor
    {
        public static async Task<TcpTestAttemptResult> ExecuteAsync(
            BuildResult build,
            TcpTestAttempt attempt,
            Socket socket,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(build);
            ArgumentNullException.ThrowIfNull(attempt);
            ArgumentNullException.ThrowIfNull(socket);

            // Running an uncompiled build is rejected before any script code runs.
            if (!build.IsSuccess)
            {
                throw new InvalidOperationException("The TCP script has not compiled successfully.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            var result = await build.ExecuteUserMethod(
                "TCPScript",
                "ProcessAfterConnectAsync",
                attempt.ClientId,
                attempt.Iteration,
                socket).ConfigureAwait(false);

            // Cancellation is only checked before and after the script call, not while it runs.
            cancellationToken.ThrowIfCancellationRequested();
            var instance = result.ClassInstance;
            // The log is read by reflection from a "logQueue" member, public or not. The field is
            // tried first, and the property only when no field exists.
            var field = instance.GetType().GetField("logQueue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var property = field is null
                ? instance.GetType().GetProperty("logQueue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                : null;
            var value = field?.GetValue(instance) ?? property?.GetValue(instance);
            // At most 4097 lines are kept. If the member is missing or not a string sequence, the
            // result is Empty.
            return value is IEnumerable<string> lines
                ? new TcpTestAttemptResult(lines.Take(4097).ToArray())
                : TcpTestAttemptResult.Empty;
        }
    }
}
