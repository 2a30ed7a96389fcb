using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Handles quit requests: quitting from the menu, shutdown requests that finish in an exit,
/// and termination signals that are cancelled and turned into a posted quit.
/// </summary>
sealed class MacTermination(Action<int>? exit = null)
{
    /// <summary>
    /// Exit can be passed in so shutdown handling can run without ending the process.
    /// </summary>
    private readonly Action<int> _exit = exit ?? Environment.Exit;
    private bool _quittingFromMenu;

    internal void QuitFromMenu(Action shutdown)
    {
        ArgumentNullException.ThrowIfNull(shutdown);
        // The flag is only set while shutdown runs, and finally clears it even when shutdown
        // throws.
        _quittingFromMenu = true;
        try { shutdown(); }
        finally { _quittingFromMenu = false; }
    }

    internal void OnShutdownRequested(ITerminableWorkspace? workspace, CancelEventArgs request)
    {
        // The process exits with code 0 only when the request is to finish in an exit.
        if (MacDesktopIntegration.FinishTerminationRequest(workspace, _quittingFromMenu, request))
            _exit(0);
    }

    internal static void OnTerminationSignal(
        PosixSignalContext signal, Action<Action> post, Action quit)
    {
        // The signal's default termination is cancelled; the quit is posted and runs later through
        // the normal quit path.
        signal.Cancel = true;
        post(quit);
    }
}
