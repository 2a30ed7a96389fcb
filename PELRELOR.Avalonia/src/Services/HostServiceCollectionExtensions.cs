using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Diagnostics;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.Terminal;
using PELRELOR.Contracts.UI;
using PELRELOR.Mcp;
using PELRELOR.Mcp.Clients;
using PELRELOR.Platform.Desktop;
using PELRELOR.Platform.Desktop.Diagnostics;
using PELRELOR.Platform.Desktop.Keychain;
using PELRELOR.Platform.Desktop.Terminal;
using PELRELOR.Script;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.Accounts;
using PELRELOR.ViewModel.AI;
using PELRELOR.ViewModel.Auth;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Toolkit;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Microsoft.Extensions.DependencyInjection;
using Lantevel.Client;
using Lantevel.Client.Auth;
using Lantevel.Client.Extensions;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Registers the shell-owned Avalonia services: native transports, screens, and platform
/// lifetime hooks.
/// </summary>
public static class HostServiceCollectionExtensions
{
    public static IServiceCollection AddPelrelorAvaloniaHost(
        this IServiceCollection services, IUiDispatcher dispatcher)
    {
        // Both arguments are checked before anything is added, so a null argument leaves the
        // collection untouched.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(dispatcher);

        services.AddLantevelClient("PELRELOR", "pelrelor", options =>
        {
            // Windows maps to Windows and macOS maps to MacCatalyst. Every other operating system,
            // not only Linux, falls through to Linux.
            options.Platform = OperatingSystem.IsWindows() ? PlatformCode.Windows
                : OperatingSystem.IsMacOS() ? PlatformCode.MacCatalyst
                : PlatformCode.Linux;
            // Uses the host assembly's version when one is present, and 1.0 otherwise.
            options.AppVersion = typeof(HostServiceCollectionExtensions).Assembly.GetName().Version
                ?? new Version(1, 0);
            options.BaseUrl = AppConstConfig.BaseUrl;
        }).AddRefitService<IApiService>(relativeUrl: "PELRELOR/");

        // The caller's dispatcher instance is registered as-is. The forwarding lambdas further
        // down resolve the concrete singleton, so a service asked for as `IDialogService`,
        // `IPelrelorControlSurface` or `IMcpServerControl` is the same object as its concrete
        // registration.
        services.AddSingleton(dispatcher)
            .AddSingleton<IStoragePaths, DesktopStoragePaths>()
            .AddSingleton<AppConfiguration>()
            .AddSingleton<IAppAssets, AvaloniaAppAssets>()
            .AddSingleton<ILoggerService, DesktopLoggerService>()
            .AddSingleton<AvaloniaDialogService>()
            .AddSingleton<IDialogService>(static sp => sp.GetRequiredService<AvaloniaDialogService>())
            .AddSingleton<IProcessCatalog, DesktopProcessCatalog>()
            .AddSingleton<IWiretapService, UnsupportedWiretapService>()
            .AddSingleton<LocalPortMonitor>()
            .AddSingleton<AvaloniaShellVM>()
            .AddSingleton<LoginSessionKeeper>()
            .AddSingleton<OnlineAccountVM>()
            .AddSingleton<CreditCommerceService>()
            .AddSingleton<NativeAccountWorkspaceFactory>()
            .AddSingleton<ToolKitPowerShell>()
            .AddSingleton<IProbeConversationFactory, ProbeConversationFactory>()
            .AddSingleton<AIAssistantVM>()
            .AddSingleton<AvaloniaPowerShellBridge>()
            .AddSingleton<LiveChatVM>()
            .AddSingleton<NativeCoTraceGuestFactory>()
            .AddSingleton<Func<string, LocalCoTraceGuestVM>>(static sp =>
                sp.GetRequiredService<NativeCoTraceGuestFactory>().Create)
            .AddSingleton<NativeCoTraceSessionFactory>()
            .AddSingleton<AvaloniaPelrelorControlSurface>()
            .AddSingleton<IPelrelorControlSurface>(static sp =>
                sp.GetRequiredService<AvaloniaPelrelorControlSurface>())
            .AddSingleton<McpServerOptions>()
            .AddSingleton<PelrelorMcpServer>()
            .AddSingleton<IMcpServerControl>(static sp => sp.GetRequiredService<PelrelorMcpServer>())
            .AddSingleton<IMcpClientRegistry, McpClientRegistry>()
            .AddSingleton<LocalMcpManagerVM>()
            .AddSingleton<ISenderScriptCompiler, PortableSenderScriptCompiler>()
            .AddSingleton<NativeScriptWorkspaceFactory>()
            .AddSingleton<NativeSshWorkspaceFactory>()
            .AddPelrelorLocalViewModels();
        // The token store is built from a factory when first resolved. Storage paths are required
        // and resolution throws if they are absent, while the logger is optional and may be passed
        // as null.
        services.AddSingleton<ISerialDeviceDiscovery, DesktopSerialDeviceDiscovery>()
            .AddSingleton<ITerminalSessionFactory, UnsupportedTerminalSessionFactory>()
            .AddSingleton<IPowerShellCommandAnalyzer, UnsupportedPowerShellCommandAnalyzer>()
            .AddSingleton<ITokenStore>(sp => KeychainTokenStore.CreateForThisApp(
                sp.GetRequiredService<IStoragePaths>(),
                sp.GetService<ILoggerService>()));

        // Returns the same collection so calls can be chained.
        return services;
    }
}
