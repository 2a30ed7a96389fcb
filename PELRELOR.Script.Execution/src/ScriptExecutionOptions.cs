/*
 * Holds the worker's startup, execution and drain deadlines and a console capture size, with
 * defaults of 5 s, 5 s, 2 s and 64 KiB. Validate must be called before the options are used and
 * throws on any value out of range.
 */
namespace PELRELOR.Script.Execution;

/// <summary>Independent worker deadlines and bounded raw console capture sizes.</summary>
public sealed record ScriptExecutionOptions
{
    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ExecutionTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan DrainTimeout { get; init; } = TimeSpan.FromSeconds(2);
    public int MaximumConsoleBytes { get; init; } = 64 * 1024;

    internal void Validate(bool tcpRun = false)
    {
        // Startup and drain deadlines must fall between 1 ms and 2 minutes inclusive.
        foreach (var timeout in new[] { StartupTimeout, DrainTimeout })
        {
            if (timeout < TimeSpan.FromMilliseconds(1) || timeout > TimeSpan.FromMinutes(2))
                throw new ArgumentOutOfRangeException(
                    nameof(timeout),
                    "Worker deadlines must be finite and positive.");
        }
        // Timeout.InfiniteTimeSpan (-1 ms) passes only when tcpRun is true. Every other execution
        // deadline, for TCP tests too, must fall within 1 ms to 2 minutes.
        if ((!tcpRun || ExecutionTimeout != Timeout.InfiniteTimeSpan) &&
            (ExecutionTimeout < TimeSpan.FromMilliseconds(1) ||
             ExecutionTimeout > TimeSpan.FromMinutes(2)))
        {
            throw new ArgumentOutOfRangeException(
                nameof(ExecutionTimeout),
                "Worker execution deadline must be finite and positive, or explicitly unlimited for a TCP test.");
        }
        var size = MaximumConsoleBytes;
        // The cap allows 1 byte up to 1 MiB (1,048,576 bytes).
        if (size is < 1 or > 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(MaximumConsoleBytes));
    }
}
