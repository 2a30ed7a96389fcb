using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using PELRELOR.Avalonia;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Contracts;
using PELRELOR.Tests.AppJobs;
using PELRELOR.ViewModel.ToolWindowViewModel;
using AvaloniaApp = PELRELOR.Avalonia.App;

namespace PELRELOR.Tests.App;

/// <summary>
/// The program starts: App builds the real service graph (ValidateOnBuild) and
/// opens the main window with its default tools and the start page, and closing the window runs
/// the whole shutdown. Runs alone: App sets process-wide state (Ioc.Default, the UI dispatcher,
/// a SIGTERM handler), and Ioc.Default takes one container per process.
/// </summary>
[CollectionDefinition(nameof(AppStartTests), DisableParallelization = true)]
[Collection(nameof(AppStartTests))]
public sealed class AppStartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pelrelor-app-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Closes the window and waits until it has closed, which is when its shutdown has run.</summary>
    private static async Task CloseAsync(Window window)
    {
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [AvaloniaFact]
    public async Task AppOpensTheMainWindowAndClosingItShutsDown()
    {
        Environment.SetEnvironmentVariable("PELRELOR_AVALONIA_DATA_ROOT", _root);
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        try
        {
            // The headless session's App is already set up, so a second App is given the desktop
            // lifetime that Program's StartWithClassicDesktopLifetime would give it; the test shows
            // its main window in place of the lifetime's main loop.
            new AvaloniaApp { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
            // A registration fault puts StartupFailureWindow there instead, showing its message.
            var window = lifetime.MainWindow as MainWindow;
            Assert.True(window is not null, (lifetime.MainWindow?.Content as TextBlock)?.Text);

            window.Show();
            await window.WorkspaceReady.WaitAsync(TimeSpan.FromSeconds(30));
            foreach (var id in new[] { "connections", "sessions", "data-sender", "hex-data-sender" })
                Assert.True(window.DockSite.ToolWindows.Single(tool => tool.SerializationId == id).IsOpen, id);
            Assert.Contains(window.DockSite.DocumentWindows,
                document => document.Content is WorkspaceDocumentVM { Kind: WorkspaceDocumentKind.Welcome });

            await CloseAsync(window);
            Assert.True(window.IsShutdownCompleted);
            Assert.True(File.Exists(Path.Combine(_root, "layout.xml")));
        }
        finally
        {
            // Exit releases App's SIGTERM handler, which would otherwise outlive the test.
            lifetime.Shutdown();
            Environment.SetEnvironmentVariable("PELRELOR_AVALONIA_DATA_ROOT", null);
        }
    }

    /// <summary>The main window as App builds it, over a host started by the test, once its workspace has loaded.</summary>
    private static async Task<MainWindow> OpenAsync(ShellApp app)
    {
        var window = new MainWindow(app.Shell, app.Get<AvaloniaDialogService>(), app.Get<AppConfiguration>(),
            assistant: app.Get<AIAssistantVM>());
        window.Show();
        await window.WorkspaceReady.WaitAsync(TimeSpan.FromSeconds(30));
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// The window's place and size: a first start opens maximized; the normal frame the
    /// user leaves is written to main-window.json on close and the next start opens there.
    /// </summary>
    [AvaloniaFact]
    public async Task MainWindowOpensWhereItWasLeftAtTheLastClose()
    {
        await using (var app = await ShellApp.StartAsync(_root))
        {
            var window = await OpenAsync(app);
            Assert.Equal(WindowState.Maximized, window.WindowState);
            window.WindowState = WindowState.Normal;
            window.Position = new PixelPoint(100, 80);
            window.Width = 900;
            window.Height = 700;
            Dispatcher.UIThread.RunJobs();
            await CloseAsync(window);
        }
        Assert.True(File.Exists(Path.Combine(_root, "main-window.json")));

        await using (var app = await ShellApp.StartAsync(_root))
        {
            var window = await OpenAsync(app);
            Assert.Equal((WindowState.Normal, new PixelPoint(100, 80), new Size(900, 700)), (window.WindowState, window.Position, window.ClientSize));
            window.Close();
        }
    }

    /// <summary>
    /// A tool window opened where a closed one stood: CoTrace Collaboration opened after
    /// Probe Copilot was closed in the same place is laid out and shows its content.
    /// </summary>
    [AvaloniaFact]
    public async Task ToolWindowOpenedWhereAClosedOneStoodIsLaidOut()
    {
        await using var app = await ShellApp.StartAsync(_root);
        var window = await OpenAsync(app);
        ToolWindow Tool(string id) => window.DockSite.ToolWindows.Single(tool => tool.SerializationId == id);
        Tool("probe-copilot").Activate(true);
        Dispatcher.UIThread.RunJobs();
        Tool("probe-copilot").Close();
        Tool("cotrace-collaboration").Activate(true);
        Dispatcher.UIThread.RunJobs();

        Assert.True(Tool("cotrace-collaboration").Bounds.Height > 0);
        window.Close();
    }
}
