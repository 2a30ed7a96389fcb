namespace PELRELOR.Platform.Desktop.Remote;

/// <summary>
/// Turns a timeout into the whole milliseconds that library and system timeouts take.
/// </summary>
internal static class SystemTimeout
{
    /// <summary>
    /// Rounds up, so a positive timeout never becomes zero (no wait).
    /// </summary>
    public static int Milliseconds(TimeSpan timeout) => checked((int)Math.Ceiling(timeout.TotalMilliseconds));
}
