/*
 * Reports serial traffic observation as unsupported: IsSupported is false and RunAsync returns a
 * faulted task.
 */
using PELRELOR.Contracts.Diagnostics;

namespace PELRELOR.Platform.Desktop.Diagnostics;

public sealed class UnsupportedWiretapService : IWiretapService
{
    public bool IsSupported => false;

    public Task RunAsync(
        int processId,
        string portName,
        string resourcesDirectory,
        Action<WiretapEvent> onEvent)
    {
        // A null callback throws at once, and the other arguments are not inspected.
        ArgumentNullException.ThrowIfNull(onEvent);
        return Task.FromException(new PlatformNotSupportedException(
            "Observing another process's serial traffic is unavailable on this platform."));
    }
}
