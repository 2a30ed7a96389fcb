using Microsoft.Extensions.DependencyInjection;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Mcp;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Tests.AppJobs;

/// <summary>
/// The desktop host as App.OnFrameworkInitializationCompleted joins it: AddPelrelorAvaloniaHost
/// built with validation over a data folder (PELRELOR_AVALONIA_DATA_ROOT), the shell initialised
/// as the main window does once its workspace loads, and torn down through HostShutdown. Runs on
/// the headless UI thread. The MCP server is set to a free port, so no test binds 5599.
/// </summary>
internal sealed class ShellApp : IAsyncDisposable
{
    private readonly ServiceProvider _services;
    private readonly List<object> _owned = [];

    private ShellApp(ServiceProvider services) => _services = services;

    public AvaloniaShellVM Shell { get; private set; } = null!;
    public LocalMcpManagerVM Mcp { get; private set; } = null!;

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static async Task<ShellApp> StartAsync(string root)
    {
        var dispatcher = new AvaloniaUiDispatcher();
        UiContextProvider.Initialize(dispatcher);
        var app = new ShellApp(new ServiceCollection().AddPelrelorAvaloniaHost(dispatcher)
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true }));
        // The storage paths read the variable once, when first resolved.
        Environment.SetEnvironmentVariable("PELRELOR_AVALONIA_DATA_ROOT", root);
        try
        {
            var config = app.Get<AppConfiguration>();
            foreach (var path in new[] { config.AppDataRoot, config.CacheRoot, config.SystemLogDir, config.COMPortLogDir, config.TerminalLogDir, config.UserComPortSettingsDir })
                Directory.CreateDirectory(path);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELRELOR_AVALONIA_DATA_ROOT", null);
        }
        app._owned.Add(app.Get<ILoggerService>());
        app._owned.Add(app.Get<AvaloniaDialogService>());
        app._owned.Add(app.Shell = app.Get<AvaloniaShellVM>());
        app._owned.Add(app.Get<AvaloniaPelrelorControlSurface>());
        app.Get<McpServerOptions>().Port = 0;
        app._owned.Add(app.Get<PelrelorMcpServer>());
        app._owned.Add(app.Mcp = app.Get<LocalMcpManagerVM>());
        await app.Shell.InitializeAsync();
        return app;
    }

    public async ValueTask DisposeAsync() => await HostShutdown.DisposeAsync(_services, _owned);
}
