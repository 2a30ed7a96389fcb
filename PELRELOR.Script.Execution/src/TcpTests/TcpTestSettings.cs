namespace PELRELOR.Script.Execution.TcpTests;

/// <summary>
/// Where and how hard a TCP test runs: ClientCount clients each connect RepeatCount times to
/// Host:Port, waiting DelayMilliseconds between their iterations. Sent to the worker as JSON.
/// </summary>
public sealed record TcpTestSettings(
    string Host,
    int Port,
    int ClientCount,
    int RepeatCount,
    int DelayMilliseconds)
{
    /// <summary>
    /// Throws an <see cref="ArgumentException"/> whose ParamName names the first invalid setting;
    /// the configuration dialog picks its message by that name.
    /// </summary>
    public void Validate()
    {
        // Surrounding blanks are ignored because the runner connects to the trimmed host.
        if (string.IsNullOrWhiteSpace(Host) || Uri.CheckHostName(Host.Trim()) == UriHostNameType.Unknown)
            throw new ArgumentException("The TCP test server must be an IP address or host name.", nameof(Host));
        if (Port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(Port), Port, "The TCP test port must be 1-65535.");
        if (ClientCount < 1)
            throw new ArgumentOutOfRangeException(nameof(ClientCount), ClientCount, "At least one client is required.");
        if (RepeatCount < 1)
            throw new ArgumentOutOfRangeException(nameof(RepeatCount), RepeatCount, "At least one iteration is required.");
        if (DelayMilliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(DelayMilliseconds), DelayMilliseconds, "The delay cannot be negative.");
    }
}
