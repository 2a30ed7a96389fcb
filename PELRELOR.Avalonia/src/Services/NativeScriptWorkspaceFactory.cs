/*
 * Builds a C# script editor view on the UI thread. It resolves the script-worker executable beside
 * the application, adding ".exe" on Windows, and creates a process executor whose worker directory
 * lies under the configured temp folder. The executor is wrapped in a LocalSenderScriptWorkspaceVM
 * and then in a NativeScriptCompilationView. If construction fails or cancellation arrives late,
 * whatever was built is disposed before the error propagates.
 */
using PELRELOR.Avalonia.Views;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Contracts;
using PELRELOR.Script;
using PELRELOR.Script.Execution;

namespace PELRELOR.Avalonia.Services;

public sealed class NativeScriptWorkspaceFactory
{
    private readonly ISenderScriptCompiler _compiler;
    private readonly PELRELOR.Contracts.UI.IUiDispatcher _dispatcher;
    private readonly AppConfiguration _configuration;

    public NativeScriptWorkspaceFactory(
        ISenderScriptCompiler compiler,
        PELRELOR.Contracts.UI.IUiDispatcher dispatcher,
        AppConfiguration configuration)
    {
        _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public async Task<NativeScriptCompilationView> CreateAsync(CancellationToken cancellationToken = default)
    {
        // Throws rather than marshalling, so callers must already be on the UI dispatcher.
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("Script workspace construction belongs to the UI dispatcher.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        var runtime = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory,
            "script-worker",
            OperatingSystem.IsWindows() ? "PELRELOR.Script.Worker.exe" : "PELRELOR.Script.Worker"));
        var worker = new ProcessSenderScriptExecutor(
            new ScriptWorkerDeployment(
                runtime,
                Path.GetFullPath(Path.Combine(_configuration.TempFilesDir, "script-workers"))),
            null);
        LocalSenderScriptWorkspaceVM? workspace = null;
        try
        {
            workspace = new LocalSenderScriptWorkspaceVM(_compiler, _dispatcher, worker);
            var view = new NativeScriptCompilationView(workspace);
            // Cancellation that arrives after the view is built still runs the cleanup below
            // instead of returning the view.
            cancellationToken.ThrowIfCancellationRequested();
            return view;
        }
        catch (Exception constructionError)
        {
            try
            {
                // Once the workspace exists it is disposed in place of the worker; otherwise only
                // the worker, the sole resource built so far, is disposed.
                if (workspace is not null)
                {
                    await workspace.DisposeAsync();
                }
                else
                {
                    await worker.DisposeAsync();
                }
            }
            catch (Exception cleanupError)
            {
                // When cleanup also fails, both errors are thrown together; otherwise the bare
                // rethrow below keeps the original exception and its stack.
                throw new AggregateException(
                    Properties.Strings.Desk_CSharpEditorCreateAndCleanupFailed,
                    constructionError,
                    cleanupError);
            }
            throw;
        }
    }
}
