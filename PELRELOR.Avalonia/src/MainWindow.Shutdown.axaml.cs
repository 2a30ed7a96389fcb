/*
 * Shuts down the main window's workspace in stages and reports whether shutdown went ahead,
 * alongside a collaboration hook and two small control factories. TryShutdownAsync disables the
 * window, sets shutdown flags, closes prompts and prepares the shell, and a failure in either of
 * those two steps undoes the flags and returns false. It then disposes session objects under a
 * time limit, disposes dialogs and document sets, cancels file work, and waits for pending reads
 * before saving layout and placement and disposing the shell. Disposal of MCP and the control
 * surface, the optional service callback and disposal of the cancellation source sit in a finally
 * block, so they run even if those last stages throw.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.Views;
using PELRELOR.ViewModel.Message;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PELRELOR.Avalonia;

public partial class MainWindow : Window, ITerminableWorkspace
{
    private static Control CreateBottomBorder() => new Border { MinWidth = 70, VerticalAlignment = VerticalAlignment.Bottom };

    private static Control CreateTitleBarMenuPanel() => new TitleBarMenuPanel();

    private void ShowSharedSessionCollaboration(ShareSessionStartedMessage message)
    {
        // Opens the collaboration view only while not shutting down, visible and docked, and only
        // if live chat still holds a session with the same Sid and the very same Realtime object;
        // a null LiveChat makes the test false.
        if (_shuttingDown || !IsVisible || !DockSite.IsLoaded || _shell.LiveChat?.Sessions.Any(session => session.Sid == message.Sid && ReferenceEquals(session.Realtime, message.Realtime)) != true) return;
        ShowCoTraceCollaborationClick(this, new RoutedEventArgs());
    }

    private async Task<bool> TryShutdownAsync()
    {
        // Set before the first await, so anything reading these flags during the awaits already
        // sees a shutdown under way.
        _shutdownAttemptInProgress = true; _shuttingDown = true; IsEnabled = false;
        // Undoes all three changes above and returns false, leaving the window usable.
        try { await _dialogs.ClosePromptsAsync(); } catch (Exception ex) { ReportShutdownFailure(ex); _shuttingDown = false; _shutdownAttemptInProgress = false; IsEnabled = true; return false; }
        try { await _shell.PrepareShutdownAsync(); } catch (Exception ex) { ReportShutdownFailure(ex); _shuttingDown = false; _shutdownAttemptInProgress = false; IsEnabled = true; return false; }
        // Both disposals start at once; an absent object counts as finished.
        var assistantDispose = (_assistant is { } assistant ? assistant.DisposeAsync().AsTask() : Task.CompletedTask);
        var powerShellDispose = (_powerShellBridge is { } powerShellBridge ? powerShellBridge.DisposeAsync().AsTask() : Task.CompletedTask);
        var terminalSessions = Task.WhenAll(assistantDispose, powerShellDispose);
        try
        {
            // WaitAsync stops waiting after ShutdownLimit without cancelling the disposals; that
            // timeout is ignored while they still run, and other errors are logged.
            await terminalSessions.WaitAsync(NativeCoTraceSessionFactory.ShutdownLimit);
        }
        catch (TimeoutException) when (!terminalSessions.IsCompleted)
        {
        }
        catch (Exception exception)
        {
            WriteDiagnostic(exception);
        }
        // Returns false only if dialogs still own windows; otherwise shutdown carries on.
        try { await _dialogs.DisposeAsync(); } catch (Exception ex) { ReportShutdownFailure(ex); if (_dialogs.HasOwnedWindows) { _shutdownAttemptInProgress = false; return false; } }
        _shell.Logs.OpenRequested -= OpenLogRequested;
        try { await _scriptDocuments.DisposeAsync(); } catch (Exception ex) { WriteDiagnostic(ex); }
        try { await _tcpTestDocuments.DisposeAsync(); } catch (Exception ex) { WriteDiagnostic(ex); }
        // Cancelled before _fileReads is awaited, so that pending reads can stop.
        _fileCancellation.Cancel();
        var mcpDispose = (_mcp is { } mcp ? mcp.DisposeAsync().AsTask() : Task.CompletedTask);
        var controlSurfaceDispose = (_controlSurface is { } controlSurface ? controlSurface.DisposeAsync().AsTask() : Task.CompletedTask);
        try
        {
            try
            {
                try
                {
                    // ToArray takes a snapshot of the reads before awaiting them.
                    await Task.WhenAll(_fileReads.ToArray());
                }
                catch (Exception ex)
                {
                    WriteDiagnostic(ex);
                }
                try
                {
                    // Layout is saved only if it was restored earlier; save errors are ignored.
                    if (_layoutRestored)
                        SaveLayout();
                }
                catch (Exception)
                {
                }
                try
                {
                    _placement.Save();
                }
                catch (Exception)
                {
                }
                await _shell.DisposeAsync();
            }
            catch (Exception ex)
            {
                WriteDiagnostic(ex);
            }
        }
        finally
        {
            try
            {
                await Task.WhenAll(mcpDispose, controlSurfaceDispose);
            }
            catch (Exception ex)
            {
                WriteDiagnostic(ex);
            }
            if (_shutdownServices is not null)
            {
                try
                {
                    await _shutdownServices();
                }
                catch (Exception ex)
                {
                    WriteDiagnostic(ex);
                }
            }
            // Reached whenever the finally block runs.
            _shutdownCompleted = true;
            _fileCancellation.Dispose();
        }
        return true;
    }
}
