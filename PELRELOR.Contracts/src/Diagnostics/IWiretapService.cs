/*
 * Contract with a support flag and an async run against a process id, port name and resources
 * directory, which reports each WiretapEvent through a callback.
 */
namespace PELRELOR.Contracts.Diagnostics;

public interface IWiretapService
{
    bool IsSupported { get; }

    Task RunAsync(
        int processId,
        string portName,
        string resourcesDirectory,
        Action<WiretapEvent> onEvent);
}
