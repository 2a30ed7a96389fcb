namespace PELRELOR.Platform.Desktop.Remote;

/// <summary>
/// Runtime limits for one explicit failure-aware SSH operation.
/// </summary>
public sealed record SshWorkspaceOptions
{
    /// <summary>
    /// Gets the bounded endpoint connection wait.
    /// </summary>
    public TimeSpan ConnectTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Gets the bounded wait for listing, stat, read, write, and create operations.
    /// </summary>
    public TimeSpan OperationTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Gets the bounded remote command execution wait.
    /// </summary>
    public TimeSpan CommandTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets the bounded channel shutdown wait after a timed-out command.
    /// </summary>
    public TimeSpan ChannelCloseTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Gets the maximum UTF-8 response text accepted from one remote command.
    /// </summary>
    public int MaximumCommandOutputBytes
    {
        get;
        init;
    } = 2 * 1024 * 1024;

    /// <summary>
    /// Gets the maximum file contents buffered by one download operation.
    /// </summary>
    public long MaximumDownloadBytes
    {
        get;
        init;
    } = 1024L * 1024L * 1024L;

    /// <summary>
    /// Gets the maximum listing entries buffered for one request.
    /// </summary>
    public int MaximumDirectoryEntries
    {
        get;
        init;
    } = 10000;

    /// <summary>
    /// Throws on the first limit out of range, so a caller sees only one bad value per call;
    /// nothing is clamped or corrected.
    /// </summary>
    internal void Validate()
    {
        foreach (var timeout in new[]
                 {
                     ConnectTimeout,
                     OperationTimeout,
                     CommandTimeout,
                     ChannelCloseTimeout
                 })
        {
            // Bounds are inclusive: one millisecond and exactly ten minutes both pass, while zero,
            // negative and infinite spans fail.
            if (timeout < TimeSpan.FromMilliseconds(1) || timeout > TimeSpan.FromMinutes(10))
            {
                // The parameter name is the loop variable, so the exception does not say which of
                // the four timeouts failed.
                throw new ArgumentOutOfRangeException(nameof(timeout), "SSH timeouts must be finite and positive.");
            }
        }

        if (MaximumCommandOutputBytes < 1 || MaximumCommandOutputBytes > 32 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumCommandOutputBytes));
        }

        // Only a lower bound applies here, so any positive long up to its maximum is accepted.
        if (MaximumDownloadBytes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumDownloadBytes));
        }

        // The default of 10000 already sits at the upper bound, so the entry cap can only be
        // lowered.
        if (MaximumDirectoryEntries is < 1 or > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumDirectoryEntries));
        }
    }
}
