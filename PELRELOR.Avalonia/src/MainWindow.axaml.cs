/*
 * Builds the main docking workspace window and wires its services, platform integration, menus and
 * window events in the constructor. Optional services fall back to default implementations there,
 * and the workspace helpers, the docking host and the title bar all share the same DockSite. The
 * keyboard gestures are static properties, so both the menu-item key bindings and the macOS
 * menu-bar command list read the same gestures. Every menu-bar action goes through RunFromMenuBar,
 * which drops the action while the window is shutting down or while the dialog service has owned
 * windows open.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Avalonia.Views;
using PELRELOR.Contracts;
using PELRELOR.Script;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia;

public partial class MainWindow : Window, ITerminableWorkspace
{
    private readonly AvaloniaShellVM _shell;
    private readonly AvaloniaDialogService _dialogs;
    private readonly AppConfiguration _configuration;
    private readonly Func<ValueTask>? _shutdownServices;
    private readonly LocalMcpManagerVM? _mcp;
    private readonly AvaloniaPelrelorControlSurface? _controlSurface;
    private readonly ISenderScriptCompiler _scriptCompiler;
    private readonly NativeSshWorkspaceFactory _sshWorkspaces;
    private readonly NativeScriptWorkspaceFactory _scriptWorkspaces;
    private readonly NativeScriptDocumentHost _scriptDocuments;
    private readonly NativeTcpTestDocumentHost _tcpTestDocuments;
    private readonly NativeBinaryDiffSelector _binaryDiffSelector;
    private readonly WpfFileMenuWidth _fileMenuWidth;
    private readonly MainWindowPlacementTracker _placement;
    private readonly MacWorkspaceWindow _mac;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting WorkspaceReady does not run inline on the
    /// thread that completes this source.
    /// </summary>
    private readonly TaskCompletionSource _workspaceReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The pending manual-settings state is cleared by CancelManualSettingsRequest when the window
    /// closes.
    /// </summary>
    private object? _manualSettingsRequest;
    private ToolWindow? _manualSettingsPendingTool;
    private readonly CancellationTokenSource _fileCancellation = new();
    private readonly HashSet<Task> _fileReads = [];
    private readonly Dictionary<LocalDataSenderVM, ToolWindow> _senderTools = [];
    private bool _openingBinaryDiff;
    /// <summary>
    /// RunFromMenuBar reads _shuttingDown to ignore menu-bar commands once shutdown has started.
    /// </summary>
    private bool _shuttingDown;
    private bool _shutdownAttemptInProgress;
    private bool _shutdownCompleted;
    private Task<bool>? _shutdownAttempt;
    private bool _endingProcess;
    private string? _defaultToolLayout;
    private bool _workspaceInitialized;
    private bool _layoutRestored;
    private ToolWindow? _collaborationTool;
    internal const double ProbeDockedWidth = 380;
    private NativeAccountWorkspaceFactory? _accountWorkspaces;
    private ToolWindow? _probeTool;
    private bool _openingAccountWorkspace;
    private bool _openingAccountLogin;
    private AIAssistantVM? _assistant;
    private AvaloniaPowerShellBridge? _powerShellBridge;
    private bool _restoringToolLayout;
    internal AvaloniaDialogService DialogService => _dialogs;
    public Task WorkspaceReady => _workspaceReady.Task;
    public DockSite DockSite => Workspace;
    public MainWindow(AvaloniaShellVM shell, AvaloniaDialogService dialogs,
        AppConfiguration configuration, Func<ValueTask>? shutdownServices = null,
        LocalMcpManagerVM? mcp = null,
        AvaloniaPelrelorControlSurface? controlSurface = null,
        ISenderScriptCompiler? scriptCompiler = null,
        NativeSshWorkspaceFactory? sshWorkspaces = null,
        NativeScriptWorkspaceFactory? scriptWorkspaces = null,
        NativeBinaryDiffSelector? binaryDiffSelector = null,
        AIAssistantVM? assistant = null,
        NativeAccountWorkspaceFactory? accountWorkspaces = null,
        AvaloniaPowerShellBridge? powerShellBridge = null,
        Func<AIAssistantVM, bool, ProbeWebTranscriptView>? probeTranscriptFactory = null,
        Func<CancellationToken, Task<NativeTcpTestView>>? tcpTestViewFactory = null)
    {
        _shell = shell;
        _dialogs = dialogs;
        _configuration = configuration;
        _shutdownServices = shutdownServices; _mcp = mcp;
        _controlSurface = controlSurface;
        // Each optional dependency below falls back to a default built from the shared dispatcher
        // type, the dialogs and the configuration, so none of these fields is null after
        // construction.
        _scriptCompiler = scriptCompiler ?? new PortableSenderScriptCompiler();
        _sshWorkspaces = sshWorkspaces ?? new(new AvaloniaUiDispatcher(), dialogs);
        _scriptWorkspaces = scriptWorkspaces ?? new(_scriptCompiler, new AvaloniaUiDispatcher(),
            configuration);
        _binaryDiffSelector = binaryDiffSelector ??
            new NativeBinaryDiffSelector(null);
        // The named controls used from here on (WorkspaceTitleBar, Workspace behind DockSite,
        // WorkspaceFileMenu and the menu items) are only assigned by InitializeComponent, so it
        // must run first.
        InitializeComponent();
        WorkspaceTitleBar.TitleText = CenteredWindowTitle;
        // Window placement is persisted in main-window.json under the configuration's AppDataRoot.
        MacDesktopIntegration.KeepMinimumSize(this, OperatingSystem.IsMacOS()); _placement =
            MainWindowPlacementTracker.Restore(this, Path.Combine(configuration.AppDataRoot,
                "main-window.json"));
        // The Probe Copilot and CoTrace entries are enabled only when an assistant was passed in
        // and the shell has a LiveChat.
        _mac = MacDesktopIntegration.ConfigureWorkspaceWindow(
            this, WorkspaceTitleBar, DockSite, OperatingSystem.IsMacOS(),
            null,
            null,
            MacToolWindowCommands(assistant is not null, _shell.LiveChat is not null),
            null);
        // The factory lambda defers to _scriptWorkspaces at the time a document is created, and
        // creation failures are routed to WriteDiagnostic instead of being thrown.
        _scriptDocuments = new(DockSite,
            ct => _scriptWorkspaces.CreateAsync(ct),
            exception => WriteDiagnostic(exception));
        NativeTcpTestWorkspaceFactory tcpFactory = new(new AvaloniaUiDispatcher(), configuration);
        // A supplied tcpTestViewFactory replaces the default factory's CreateAsync.
        _tcpTestDocuments = new(DockSite, tcpTestViewFactory ?? tcpFactory.CreateAsync,
            exception => WriteDiagnostic(exception));
        DockSite.PrimaryDocumentChanged += (_, _) =>
        {
            // When a script-compilation or TCP-test view becomes the primary document, the shell's
            // selected document is cleared. Any other primary document leaves the selection
            // untouched.
            if (DockSite.PrimaryDocument?.Content is
                NativeScriptCompilationView or NativeTcpTestView)
                _shell.SelectedDocument = null;
        };
        _fileMenuWidth = new(WorkspaceFileMenu);
        // On close, any pending manual-settings request is cancelled and the file-menu width
        // helper is disposed.
        Closed += (_, _) => { CancelManualSettingsRequest(); _fileMenuWidth.Dispose(); };
        OpenFileMenu.Icon = WorkspaceDesign.Icon("folder", 16);
        ClosingBehavior = WindowClosingBehavior.OwnerWindowOnly;
        // XAML bindings in the window resolve against the shell view model.
        DataContext = shell;
        InitializeSenderWindows();
        InitializeOnlineWorkspaces(assistant, accountWorkspaces, powerShellBridge,
            probeTranscriptFactory);
        InitializeCoTraceCollaboration();
        AddShortcut(ConnectionsMenuItem, ConnectionsGesture,
            new RelayCommand(() => ShowToolWindow("connections")));
        // On macOS the PowerShell item is hidden and no shortcut is bound for it, and the Save
        // Layout item loses its margin.
        if (DesktopPlatform.IsMacOS)
        {
            PowerShellMenuItem.IsVisible = false;
            SaveLayoutMenuItem.Margin = default;
        }
        else
        {
            AddShortcut(PowerShellMenuItem, PowerShellGesture, shell.OpenPowerShellCommand);
        }
        // Settings and Macros shortcuts call the same click handlers as the menu items, passing a
        // new RoutedEventArgs.
        AddShortcut(SettingsMenuItem, SettingsGesture, new RelayCommand(() =>
            OpenSettingsClick(this, new RoutedEventArgs())));
        AddShortcut(MacrosMenuItem, MacrosGesture, new RelayCommand(() =>
            OpenMacrosClick(this, new RoutedEventArgs())));
        // Dialogs opened through the service are owned by this window, which is what
        // HasOwnedWindows reports in RunFromMenuBar.
        dialogs.Owner = this;
        shell.Logs.OpenRequested += OpenLogRequested;
        Opened += OnOpened;
        DockSite.Loaded += OnWorkspaceLoaded;
        ActualThemeVariantChanged += (_, _) => SynchronizeThemeMenu();
        // The theme menu is synchronized once now to match the initial theme; after that, the
        // handler above keeps it in sync with theme changes.
        SynchronizeThemeMenu();
        Closing += OnClosing;
    }
    /// <summary>
    /// Each gesture is rebuilt through CommandKeys.Gesture on every access and is shared by
    /// AddShortcut and MacToolWindowCommands.
    /// </summary>
    internal static KeyGesture ConnectionsGesture =>
        CommandKeys.Gesture(Key.C, KeyModifiers.Shift);
    internal static KeyGesture PowerShellGesture =>
        CommandKeys.Gesture(Key.X, KeyModifiers.Shift);
    internal static KeyGesture MacrosGesture =>
        CommandKeys.Gesture(Key.M, KeyModifiers.Shift);
    internal static KeyGesture ProbeCopilotGesture =>
        CommandKeys.Gesture(Key.E, KeyModifiers.Shift);
    /// <summary>
    /// Settings uses OemComma with no extra modifier on macOS and G with Shift elsewhere.
    /// </summary>
    internal static KeyGesture SettingsGesture =>
        DesktopPlatform.IsMacOS
            ? CommandKeys.Gesture(Key.OemComma, KeyModifiers.None)
            : CommandKeys.Gesture(Key.G, KeyModifiers.Shift);
    /// <summary>
    /// The Probe Copilot and CoTrace entries take their enabled flag from the probe and coTrace
    /// arguments, while the other entries pass true. Every action is wrapped in RunFromMenuBar.
    /// </summary>
    internal IReadOnlyList<MacMenuCommand> MacToolWindowCommands(bool probe, bool coTrace) =>
    [
        new(PELRELOR.ViewModel.Properties.Resource.COMPortExplorer, ConnectionsGesture,
            () => RunFromMenuBar(() => ShowToolWindow("connections")), true, false),
        new(PELRELOR.ViewModel.Properties.Resource.SessionManager, null,
            () => RunFromMenuBar(() => ShowToolWindow("sessions")), true, false),
        new(PELRELOR.ViewModel.Properties.Resource.Encoder, null,
            () => RunFromMenuBar(() => ShowToolWindow("encoder")), true, false),
        new("Probe Copilot",
            ProbeCopilotGesture,
            () => RunFromMenuBar(() => ShowProbeCopilotClick(this, new RoutedEventArgs())),
            probe, false),
        new(PELRELOR.Avalonia.Properties.Strings.Main_CoTraceCollaboration, null,
            () => RunFromMenuBar(() => ShowCoTraceCollaborationClick(
                this, new RoutedEventArgs())), coTrace, false),
        new(PELRELOR.ViewModel.Properties.Resource.StringSender, null, () => RunFromMenuBar(() =>
            ShowToolWindow("data-sender")), true, true),
        new(PELRELOR.ViewModel.Properties.Resource.HexSender, null,
            () => RunFromMenuBar(() => ShowToolWindow("hex-data-sender")), true, false),
        new(PELRELOR.Avalonia.Properties.Strings.Main_Output, null, () => RunFromMenuBar(() =>
            ShowToolWindow("output")), true, true),
        new(PELRELOR.Avalonia.Properties.Strings.Main_LogFiles, null,
            () => RunFromMenuBar(() => ShowToolWindow("log-files")), true, false),
    ];
    internal void OpenSettingsFromMenuBar() => RunFromMenuBar(() =>
        OpenSettingsClick(this, new RoutedEventArgs()));
    internal void OpenMacrosFromMenuBar() => RunFromMenuBar(() =>
        OpenMacrosClick(this, new RoutedEventArgs()));

    /// <summary>
    /// A blocked action is dropped rather than queued, so a menu-bar command issued during shutdown
    /// or while a dialog is open has no effect.
    /// </summary>
    private void RunFromMenuBar(Action action)
    {
        if (_shuttingDown || _dialogs.HasOwnedWindows)
            return;
        action();
    }

    /// <summary>
    /// Shows the gesture text on the menu item and registers a window-level KeyBinding, so the
    /// shortcut works without opening the menu.
    /// </summary>
    private void AddShortcut(MenuItem menuItem, KeyGesture gesture, System.Windows.Input.ICommand command)
    {
        CommandKeys.ShowGesture(menuItem, gesture);
        KeyBindings.Add(new KeyBinding { Gesture = gesture, Command = command });
    }
    /// <summary>
    /// The saved theme is restored once the window has opened.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e) => RestoreTheme();
}
