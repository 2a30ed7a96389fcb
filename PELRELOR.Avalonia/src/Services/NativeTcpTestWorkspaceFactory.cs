/*
 * Builds a TCP test view on the UI dispatcher. It creates a LocalTcpTestWorkspaceVM from the app
 * configuration, wraps it in a NativeTcpTestView and returns the view to the caller. If
 * construction fails, or cancellation is requested before the view is returned, whatever was
 * already built is disposed before the error propagates.
 */
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Views;
using PELRELOR.Infrastructure;
using PELRELOR.Contracts;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.TcpTests;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Services;

public sealed class NativeTcpTestWorkspaceFactory
{
    private readonly IUiDispatcher _dispatcher;
    private readonly AppConfiguration _configuration;

    public NativeTcpTestWorkspaceFactory(IUiDispatcher dispatcher, AppConfiguration configuration)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public async Task<NativeTcpTestView> CreateAsync(CancellationToken cancellationToken = default)
    {
        // When called off the dispatcher it throws at once rather than marshalling the call.
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("TCP test documents belong to the UI dispatcher.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        var workspace = new LocalTcpTestWorkspaceVM(_dispatcher, _configuration);
        NativeTcpTestView? view = null;
        try
        {
            view = new NativeTcpTestView(workspace);
            cancellationToken.ThrowIfCancellationRequested();
            return view;
        }
        catch (Exception constructionError)
        {
            // Once the view exists, only the view is disposed; otherwise the bare workspace is. A
            // cleanup failure is combined with the construction error. Without one, throw rethrows
            // the original exception with its stack intact.
            try
            {
                if (view != null)
                {
                    await view.DisposeAsync();
                }
                else
                {
                    await workspace.DisposeAsync();
                }
            }
            catch (Exception cleanupError)
            {
                throw new AggregateException(
                    Strings.Desk_TcpTestCreateAndCleanupFailed,
                    constructionError,
                    cleanupError);
            }
            throw;
        }
    }
}
