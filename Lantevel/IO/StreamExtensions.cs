namespace Lantevel.IO;

/// <summary>
/// Stream helpers.
/// </summary>
public static class StreamExtensions
{
    /// <summary>
    /// Reads up to <c>buffer.Length</c> bytes, giving up after <paramref name="timeoutMilliseconds"/>.
    /// Returns the number of bytes read, or 0 when nothing arrived in time. Streams whose reads
    /// block (e.g. an SSH shell stream) are waited on, not cancelled, so the timeout holds for them too.
    /// </summary>
    public static async Task<int> ReadExAsync(this Stream stream, byte[] buffer, int timeoutMilliseconds, CancellationToken cancellationToken = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var read = stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token);
        if (await Task.WhenAny(read, Task.Delay(timeoutMilliseconds, cancellationToken)).ConfigureAwait(false) == read)
        {
            return await read.ConfigureAwait(false);
        }

        timeout.Cancel();
        cancellationToken.ThrowIfCancellationRequested();
        // The abandoned read is observed so that its late failure is not reported as unobserved.
        _ = read.ContinueWith(static t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        return 0;
    }
}
