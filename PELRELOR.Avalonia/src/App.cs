/*
 * Starts the Avalonia desktop app. Initialize sets up fonts, Mac key bindings and control-click,
 * loads the XAML, and installs the application menu, whose callbacks look up the main window only
 * when they run. OnFrameworkInitializationCompleted hooks SIGTERM on macOS and Linux, then builds
 * the DI container and resolves the services in a fixed order into a shared owned list. It builds
 * the main window from those services, and any exception on that path shows a startup failure
 * window instead. ShutdownAsync disposes the container and the owned objects, and it clears the
 * shared _services field.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using CommunityToolkit.Mvvm.DependencyInjection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PELRELOR.Common;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Avalonia.Views;
using PELRELOR.Mcp;
using PELRELOR.Script;
namespace PELRELOR.Avalonia
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once the container is built and cleared by ShutdownAsync. The failure window's
        /// liveness check reads it, so null there means no live container.
        /// </summary>
        private ServiceProvider? _services;
        private PosixSignalRegistration? _terminationSignal;
        /// <summary>
        /// One instance serves the menu quit path, the SIGTERM path (which calls QuitFromMenu) and
        /// the macOS ShutdownRequested handler.
        /// </summary>
        readonly MacTermination _termination = new(null);

        public override void Initialize()
        {
            // The value is discarded; the property is read only so that it is evaluated before
            // anything else in startup.
            _ = ActiproLicenseConfiguration.HasConfiguredLicense;
            WorkspaceFontConfiguration.PrepareKoreanFallbackFaces();
            var platformSettings = PlatformSettings;
            // PlatformSettings can be null, and then the Mac document-navigation hotkeys are
            // simply not added.
            if (platformSettings is not null)
                CommandKeys.AddMacDocumentNavigation(platformSettings.HotkeyConfiguration, DesktopPlatform.IsMacOS);
            MacControlClick.Register();
            AvaloniaXamlLoader.Load(this);
            var updater = MacUpdater.Start(OperatingSystem.IsMacOS());
            // The menu callbacks run later, at click time, so they see whatever main window exists
            // then.
            MacDesktopIntegration.InstallApplicationMenu(this, OperatingSystem.IsMacOS(), QuitFromMenu, OpenSettingsFromMenu, OpenMacrosFromMenu, updater);
        }
        void OpenSettingsFromMenu()
        {
            // Does nothing unless the lifetime is classic desktop and the main window is a
            // MainWindow; when the startup failure window is shown instead, the menu item has no
            // effect.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                desktop.MainWindow is MainWindow window)
                window.OpenSettingsFromMenuBar();
        }
        void OpenMacrosFromMenu()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                desktop.MainWindow is MainWindow window)
                window.OpenMacrosFromMenuBar();
        }
        void QuitFromMenu()
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
            // TryShutdown is handed over as a delegate, so _termination decides whether and when
            // shutdown is actually requested.
            _termination.QuitFromMenu(() => desktop.TryShutdown());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                MacNativeEditMenu.Start(OperatingSystem.IsMacOS());
                MacWebViewEditKeys.Start(OperatingSystem.IsMacOS());
                if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
                {
                    // The signal arrives off the UI thread, so the quit action is posted to the
                    // Avalonia UI dispatcher before it runs.
                    _terminationSignal = PosixSignalRegistration.Create(
                        PosixSignal.SIGTERM,
                        signal => MacTermination.OnTerminationSignal(
                            signal,
                            quit => global::Avalonia.Threading.Dispatcher.UIThread.Post(quit),
                            QuitFromMenu));
                    // Disposing the registration on Exit stops the SIGTERM handler from outliving
                    // the app.
                    desktop.Exit += (_, _) => _terminationSignal?.Dispose();
                }
                var dispatcher = new AvaloniaUiDispatcher();
                // The UI context is initialized before the container is built, so it is already in
                // place when services are resolved below.
                UiContextProvider.Initialize(dispatcher);
                // Collects each resolved object in resolution order. Both the main window's and
                // the failure window's shutdown callbacks capture this list, so a partly filled
                // list is still disposed after a failed start.
                var owned = new List<object>();
                try
                {
                    var services = new ServiceCollection().AddPelrelorAvaloniaHost(dispatcher);
                    // ValidateOnBuild makes a missing or unresolvable registration throw here,
                    // inside the try, so it reaches the failure window rather than surfacing
                    // later.
                    _services = services.BuildServiceProvider(
                        new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
                    Ioc.Default.ConfigureServices(_services);
                    var logger = _services.GetRequiredService<ILoggerService>();
                    owned.Add(logger);
                    UnhandledExceptionLog.Start(logger.CreateSystemLogger<App>(), global::Avalonia.Threading.Dispatcher.UIThread);

                    var dialog = _services.GetRequiredService<AvaloniaDialogService>();
                    owned.Add(dialog);

                    var config = _services.GetRequiredService<AppConfiguration>();
                    // CreateDirectory leaves existing folders alone and creates missing parents;
                    // an IO error here also falls to the catch below.
                    foreach (var path in new[] { config.AppDataRoot, config.CacheRoot, config.SystemLogDir, config.COMPortLogDir, config.TerminalLogDir, config.UserComPortSettingsDir })
                        System.IO.Directory.CreateDirectory(path);

                    ScriptTooltipTrace.Connect(logger);
                    // These are resolved eagerly so that they are constructed now and recorded for
                    // disposal, even the ones the window does not take directly.
                    owned.Add(_services.GetRequiredService<COMPortExplorerVM>());
                    owned.Add(_services.GetRequiredService<LocalPortMonitor>());
                    owned.Add(_services.GetRequiredService<LocalDataSenderVM>());
                    owned.Add(_services.GetRequiredService<LocalSessionManagerVM>());
                    owned.Add(_services.GetRequiredService<LocalLogCatalogVM>());
                    owned.Add(_services.GetRequiredService<OnlineAccountVM>());
                    var shell = _services.GetRequiredService<AvaloniaShellVM>();
                    owned.Add(shell);
                    var ai = _services.GetRequiredService<AIAssistantVM>();
                    owned.Add(ai);
                    var bridge = _services.GetRequiredService<AvaloniaPowerShellBridge>();
                    owned.Add(bridge);
                    var controlSurface = _services.GetRequiredService<AvaloniaPelrelorControlSurface>();
                    owned.Add(controlSurface);
                    owned.Add(_services.GetRequiredService<PelrelorMcpServer>());
                    var mcp = _services.GetRequiredService<LocalMcpManagerVM>();
                    owned.Add(mcp);
                    // The window receives ShutdownAsync over the same owned list, so closing it
                    // disposes everything gathered above.
                    var window = new MainWindow(shell, dialog, config, () => ShutdownAsync(owned), mcp, controlSurface,
                        _services.GetRequiredService<ISenderScriptCompiler>(),
                        _services.GetRequiredService<NativeSshWorkspaceFactory>(),
                        _services.GetRequiredService<NativeScriptWorkspaceFactory>(),
                        null,
                        ai,
                        _services.GetRequiredService<NativeAccountWorkspaceFactory>(),
                        bridge,
                        null,
                        null);
                    // The Opened handler is attached before the window becomes the main window, so
                    // the first Opened event is not missed.
                    RestoreSavedLoginWhenOpened(window, _services.GetRequiredService<OnlineAccountVM>());
                    desktop.MainWindow = window;
                    if (OperatingSystem.IsMacOS())
                        desktop.ShutdownRequested += (_, request) =>
                            _termination.OnShutdownRequested(window, request);
                }
                catch (Exception ex)
                {
                    // ! A DI/docking defect shows the message instead of a headless, unexplained exit.
                    var failureMessage = string.Format(CultureInfo.CurrentCulture, Properties.Strings.Main_WorkspaceStartFailed,
                        ActiproLicenseConfiguration.SanitizeDiagnostic(ex.Message));
                    // Kept in a variable so that the cleanup-error callback can later replace its
                    // text with the combined message.
                    var failureContent = new TextBlock { Text = failureMessage, Margin = new Thickness(28), TextWrapping = TextWrapping.Wrap };
                    var errorWindow = new StartupFailureWindow(
                        () => ShutdownAsync(owned),
                        () =>
                        {
                            // Reports whether the container is still usable. It returns false when
                            // ShutdownAsync has already cleared the field, or when resolving from
                            // an already disposed ServiceProvider throws ObjectDisposedException.
                            var provider = _services;
                            if (provider is null) return false;
                            try
                            {
                                provider.GetService<IServiceProvider>();
                                return true;
                            }
                            catch (ObjectDisposedException)
                            {
                                return false;
                            }
                        },
                        cleanupError => failureContent.Text = string.Format(
                            CultureInfo.CurrentCulture, Properties.Strings.Main_StartupCleanupError,
                            failureMessage, ActiproLicenseConfiguration.SanitizeDiagnostic(cleanupError.Message)))
                    { Title = Properties.Strings.Main_StartupErrorWindowTitle, Width = 600, Height = 320,
                      Content = failureContent
                    };
                    // Making the error window the main window keeps the app running and shows the
                    // message instead of exiting.
                    desktop.MainWindow = errorWindow;
                }
            }

            // Runs on both the success path and the failure path, and also when the lifetime is
            // not classic desktop.
            base.OnFrameworkInitializationCompleted();
        }

        internal async ValueTask ShutdownAsync(List<object> owned)
        {
            // Takes a snapshot of the field; a null value means the container was never built or
            // has already been shut down, so the call returns early.
            var provider = _services;
            if (provider is null) return;
            await HostShutdown.DisposeAsync(provider, owned);
            // Clears the field only if it still holds the provider that was just disposed, so a
            // different provider stored during the await is not dropped.
            if (ReferenceEquals(_services, provider)) _services = null;
        }
        internal static void RestoreSavedLoginWhenOpened(Window window, OnlineAccountVM account)
        {
            // The flag limits the restore to a single attempt, even if Opened fires again after
            // the window is reshown.
            bool requested = false;
            window.Opened += (_, _) =>
            {
                if (requested) return;
                requested = true;
                // Posting at Background priority defers the restore until more urgent UI work has
                // run; if the window is no longer visible by then, nothing happens.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    if (!window.IsVisible) return;
                    // Failures here are swallowed, so a failed login restore leaves the UI running
                    // without raising an error.
                    try { await account.RestoreSavedLoginAsync(); }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                }, global::Avalonia.Threading.DispatcherPriority.Background);
            };
        }
    }
}
