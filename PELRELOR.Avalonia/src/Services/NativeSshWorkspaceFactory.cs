/*
 * Builds the SSH workspace view on the UI thread. It creates an SSH.NET backend, a host-key
 * approval prompt, a LocalSshWorkspaceVM, and a NativeSshWorkspaceView wired to the dialog
 * service. If construction fails or cancellation arrives after construction, the workspace, or the
 * backend alone if the workspace was never made, is disposed before the error propagates, and a
 * cleanup failure is combined with the original error.
 */
using PELRELOR.Contracts.Remote;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.Avalonia.Views;
using PELRELOR.Contracts;
using PELRELOR.Platform.Desktop.Remote;
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

public sealed class NativeSshWorkspaceFactory
{
    private readonly PELRELOR.Contracts.UI.IUiDispatcher _dispatcher;
    private readonly AvaloniaDialogService _dialogs;

    public NativeSshWorkspaceFactory(
        PELRELOR.Contracts.UI.IUiDispatcher dispatcher,
        AvaloniaDialogService dialogs)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    public async Task<NativeSshWorkspaceView> CreateAsync(CancellationToken cancellationToken = default)
    {
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("SSH workspace construction belongs to the UI dispatcher.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        var backend = new SshNetWorkspaceBackend();
        LocalSshWorkspaceVM? workspace = null;
        try
        {
            // Declared before the approval so its owner lambda captures the variable. Prompts
            // raised before the view exists use the dialog owner. Afterwards they use the window
            // that hosts the view, falling back to the dialog owner when the view is not in a
            // Window.
            NativeSshWorkspaceView? view = null;
            AvaloniaSshHostKeyApproval approval = new(_dispatcher,
                () => view is not null
                    ? TopLevel.GetTopLevel(view) as Window ?? _dialogs.Owner
                    : _dialogs.Owner,
                _dialogs);
            workspace = new LocalSshWorkspaceVM(
                backend,
                approval,
                _dispatcher);
            // The view can dismiss a pending host-key prompt and can open or close workspace
            // dialogs, which are shown at 800 by 700.
            view = new NativeSshWorkspaceView(
                workspace,
                approval.ClosePendingPromptAsync,
                (settings, owner) =>
                    _dialogs.ShowWorkspaceDialogAsync(settings, owner, "PELRELOR", width: 800, height: 700),
                settings => _dialogs.CloseWorkspaceDialogAsync(settings));
            // Late cancellation still goes through the cleanup below instead of returning a view.
            cancellationToken.ThrowIfCancellationRequested();
            return view;
        }
        catch (Exception constructionError)
        {
            try
            {
                // After the workspace exists it is disposed in place of the backend; before that,
                // only the backend needs disposing.
                if (workspace is not null)
                {
                    await workspace.DisposeAsync();
                }
                else
                {
                    await backend.DisposeAsync();
                }
            }
            catch (Exception cleanupError)
            {
                // Cleanup failure replaces the rethrow with both errors together; otherwise the
                // bare throw below keeps the original stack.
                throw new AggregateException(
                    PELRELOR.Avalonia.Properties.Strings.Desk_SshWorkspaceCreateAndCleanupFailed,
                    constructionError,
                    cleanupError);
            }
            throw;
        }
    }
}
