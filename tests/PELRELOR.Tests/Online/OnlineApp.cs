using Lantevel.Client;
using Lantevel.Client.Auth;
using Lantevel.Client.Extensions;
using Microsoft.Extensions.DependencyInjection;
using PELRELOR.Backend.Stub;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.Terminal;
using PELRELOR.Contracts.UI;
using PELRELOR.Platform.Desktop.Keychain;
using PELRELOR.Platform.Desktop.Terminal;
using PELRELOR.Shared.Services;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel.AI;
using PELRELOR.ViewModel.Auth;
using PELRELOR.ViewModel.Toolkit;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Supabase.Gotrue.Constants;

namespace PELRELOR.Tests.Online;

/// <summary>
/// One app instance against the backend stand-in: the online registrations the desktop host makes
/// (client, PELRELOR API, session keeper, Probe Copilot), on a test host for the UI parts.
/// </summary>
internal sealed class OnlineApp : IAsyncDisposable
{
    /// <summary>How long any one online step may take before the test fails.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private static readonly Lazy<string> Browser = new(InstallBrowser);
    private readonly ViewModelTestHost _host = new();
    private readonly ServiceProvider _services;

    public OnlineApp(BackendStub server)
    {
        // The client reads the server address from the environment when it is registered.
        Environment.SetEnvironmentVariable("PELRELOR_API_BASE_URL", server.HttpBaseUrl);
        var services = new ServiceCollection();
        services.AddLantevelClient("PELRELOR", "pelrelor", options => options.Platform = PlatformCode.Linux)
            .AddRefitService<IApiService>(relativeUrl: "PELRELOR/");
        services.AddSingleton<IUiDispatcher>(_host)
            .AddSingleton<IStoragePaths>(_host)
            .AddSingleton<ILoggerService>(_host)
            .AddSingleton<IDialogService, NoDialogs>()
            .AddSingleton<IPowerShellCommandAnalyzer, UnsupportedPowerShellCommandAnalyzer>()
            .AddSingleton<ToolKitPowerShell>()
            .AddSingleton<IProbeConversationFactory, ProbeConversationFactory>()
            .AddSingleton<AIAssistantVM>()
            .AddSingleton<LoginSessionKeeper>()
            .AddSingleton<ITokenStore>(sp => KeychainTokenStore.CreateForThisApp(
                sp.GetRequiredService<IStoragePaths>(), sp.GetService<ILoggerService>()));
        _services = services.BuildServiceProvider();
    }

    public IUiDispatcher Dispatcher => _host;

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Signs in as the account menu does: an interactive login through the keeper.</summary>
    public async Task<InteractiveLoginResult> SignInAsync()
    {
        _ = Browser.Value;
        var keeper = Get<LoginSessionKeeper>();
        using var login = keeper.BeginInteractiveLogin();
        return await keeper.LoginInteractivelyAsync(login, () => Get<IAuthenticationService>().LoginAsync(Provider.Google))
            .WaitAsync(Timeout);
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        _host.Dispose();
    }

    /// <summary>
    /// Puts a stand-in for the user's browser first on PATH: sign-in opens the page with xdg-open,
    /// and the page sends the browser straight back to the app's loopback callback.
    /// </summary>
    private static string InstallBrowser()
    {
        var folder = Directory.CreateTempSubdirectory("pelrelor-browser-").FullName;
        var script = Path.Combine(folder, "xdg-open");
        File.WriteAllText(script, "#!/bin/sh\nexec curl -s -L -o /dev/null \"$1\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return folder;
    }

    /// <summary>No dialog is expected on these paths; one that opens fails the test.</summary>
    private sealed class NoDialogs : IDialogService
    {
        public void ShowDialog<TViewModel>(TViewModel viewModel, int width, int height, string title = "") => throw new NotSupportedException();
        public void ShowPseudoModalDialog<TViewModel>(TViewModel viewModel, int width, int height, string title = "") => throw new NotSupportedException();
        public bool ShowWarningQuestion(string message) => throw new NotSupportedException(message);
        public bool ShowInfoQuestion(string message) => throw new NotSupportedException(message);
        public bool ShowQuesion(string message) => throw new NotSupportedException(message);
        public void ShowWarningPrompt(string title, string message) => throw new NotSupportedException(message);
        public void ShowPrompt(string title, string message) => throw new NotSupportedException(message);
        public string ShowInput(string title, string message, string defaultValue = "") => throw new NotSupportedException(message);
        public void ShowError(string message) => throw new NotSupportedException(message);
        public void ShowWarning(string title, string message) => throw new NotSupportedException(message);
        public void ShowInformation(string title, string message) => throw new NotSupportedException(message);
    }
}
