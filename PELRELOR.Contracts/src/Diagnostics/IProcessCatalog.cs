/*
 * Contract for listing processes, with a flag that tells callers whether listing is supported
 * here.
 */
namespace PELRELOR.Contracts.Diagnostics;

public interface IProcessCatalog
{
    bool IsSupported { get; }

    IReadOnlyList<ProcessInfo> GetProcesses();
}
