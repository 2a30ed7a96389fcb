/*
 * Lists running processes as identifier and name pairs, sorted by name and then by identifier. The
 * process source is a delegate, Process.GetProcesses by default, and another source can be passed
 * to the internal constructor. A failure to enumerate at all produces an empty list. A process
 * that fails while being read is skipped, and the rest of the call goes on.
 */
using System.ComponentModel;
using System.Diagnostics;
using PELRELOR.Contracts.Diagnostics;

namespace PELRELOR.Platform.Desktop.Diagnostics;

/// <summary>A name list; another process's command line cannot be read portably from the managed runtime.</summary>
public sealed class DesktopProcessCatalog : IProcessCatalog
{
    private readonly Func<Process[]> _getProcesses;

    public DesktopProcessCatalog()
        : this(Process.GetProcesses)
    {
    }

    internal DesktopProcessCatalog(Func<Process[]> getProcesses)
    {
        // A null source is refused at construction, so GetProcesses never has to check it.
        _getProcesses = getProcesses ?? throw new ArgumentNullException(nameof(getProcesses));
    }

    public bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    public IReadOnlyList<ProcessInfo> GetProcesses()
    {
        if (!IsSupported)
        {
            return Array.Empty<ProcessInfo>();
        }

        Process[] processes;
        try
        {
            processes = _getProcesses();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
            or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Array.Empty<ProcessInfo>();
        }

        var result = new List<ProcessInfo>(processes.Length);
        try
        {
            // Only Id and ProcessName are read; the remaining three string fields are left empty.
            foreach (var process in processes)
            {
                try
                {
                    result.Add(new ProcessInfo(process.Id, process.ProcessName, string.Empty, string.Empty, string.Empty));
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
                    or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // The process exited (or became unreadable) mid-enumeration; drop it.
                }
            }
        }
        finally
        {
            // Runs even when the loop throws, so every Process object from the source is disposed.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        // Names compare ignoring case, so "Bash" (7), "bash" (12) and "zsh" (3) come out in that
        // order, with ties broken by identifier.
        return result.OrderBy(process => process.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(process => process.ProcessId)
            .ToArray();
    }
}
