/*
 * Connects the main window's menus, messages and tool windows to the shell view model. It covers
 * analysis and log file opening, binary comparison, the collaboration and Probe Copilot tool
 * windows, account dialogs and per-sender tool windows. Async handlers check _shuttingDown before
 * they start and again after each await. File reads take _fileCancellation's token and are held in
 * _fileReads while they run, and failures go to error dialogs. Tool windows are created hidden,
 * added to DockSite, and opened and activated on demand. Each initializer hooks Closed to
 * unsubscribe its handlers and dispose its views, and reentrancy flags keep a second modal from
 * opening while one is pending.
 */
using System.Globalization;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ActiproSoftware.UI.Avalonia.Controls;
using AvaloniaEdit;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Input;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Avalonia.Views;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.ViewModel.Message;
namespace PELRELOR.Avalonia;

/// <summary>
/// The primary run-mode-aware shell. Its menus use the same native dialog and file contracts
/// throughout Windows, macOS, and Linux.
/// </summary>
public partial class MainWindow : Window, ITerminableWorkspace
{
    /// <summary>
    /// Shows a single-file picker and passes the chosen local path to the shell. The binary flag
    /// selects both the picker title and whether the file is opened as a binary or a map analysis.
    /// Shutdown is checked again after the picker returns, because the window can start closing
    /// while the modal is open. Every failure, including a file with no local path, ends in the one
    /// error dialog below.
    /// </summary>
    private async Task OpenAnalysisFileAsync(bool binary)
    {
        try
        {
            if (_shuttingDown) return;
            IStorageProvider storageProvider = StorageProvider;
            FilePickerOpenOptions options = new()
            {
                Title = binary
                    ? Properties.Strings.Main_OpenBinaryFileTitle
                    : Properties.Strings.Main_OpenIarMapFile,
                AllowMultiple = false
            };
            IReadOnlyList<IStorageFile> selected = await storageProvider.OpenFilePickerAsync(options);
            // An empty selection means the picker was dismissed, so the method returns without
            // reporting anything.
            if (selected.Count == 0) return;
            using IStorageFile file = selected[0];
            if (_shuttingDown) return;
            // The analysis models expose path-backed file APIs, so only files with a local
            // filesystem path can be opened.
            string path = file.TryGetLocalPath()
                ?? throw new NotSupportedException(Properties.Strings.Main_AnalysisLocalFilesOnly);
            // Both open methods get the shared cancellation token, so shutdown cancellation can
            // stop an analysis that is still running.
            Task<WorkspaceDocumentVM> read = binary
                ? _shell.OpenBinaryFileAsync(path, _fileCancellation.Token)
                : _shell.OpenMapFileAsync(path, _fileCancellation.Token);
            // The task is held in _fileReads only while it runs. The finally removes it whether
            // the read completes, faults or is cancelled, and any exception still reaches the
            // outer catch.
            _fileReads.Add(read);
            try { await read; }
            finally { _fileReads.Remove(read); }
        }
        catch (Exception ex)
        {
            await ReportDialogFailureAsync(Properties.Strings.Main_FileAnalysisErrorTitle, ex);
        }
    }

    /// <summary>
    /// Because this handler is async void, it has no caller that could observe failures, so the
    /// outer catch reports every exception from the preview read or from opening the document.
    /// </summary>
    private async void OpenLogRequested(string path)
    {
        try
        {
            if (_shuttingDown) return;
            Task<string> read = NativeFileAccess.ReadTextPreviewAsync(path, _fileCancellation.Token);
            _fileReads.Add(read);
            try
            {
                string text = await read;
                // Shutdown may begin while the preview is being read. In that case the text is
                // dropped and no document is opened.
                if (!_shuttingDown) _shell.OpenTextFile(path, text);
            }
            finally { _fileReads.Remove(read); }
        }
        catch (Exception ex)
        {
            await ReportDialogFailureAsync(Properties.Strings.Main_LogOpenErrorTitle, ex);
        }
    }

    private async void OpenBinaryDiffClick(object? sender, RoutedEventArgs e)
    {
        // A second accelerator/menu activation must not display another picker waiting on base.
        if (_shuttingDown || _openingBinaryDiff) return;
        // The flag is set before the first await, so a second activation that arrives while the
        // selector is showing sees it. The finally clears it on every path, including cancellation
        // and errors.
        _openingBinaryDiff = true;
        try
        {
            BinaryDiffFileSelection? selection = await _binaryDiffSelector.ShowAsync(
                _dialogs, _fileCancellation.Token);
            // A null selection means the selector was dismissed without choosing both files.
            if (_shuttingDown || selection is null) return;
            Task<WorkspaceDocumentVM> read = _shell.OpenBinaryDiffAsync(
                selection.LeftPath, selection.RightPath, _fileCancellation.Token);
            _fileReads.Add(read);
            try { await read; }
            finally { _fileReads.Remove(read); }
        }
        catch (Exception ex)
        {
            await ReportDialogFailureAsync(Properties.Strings.Main_FileCompareErrorTitle, ex);
        }
        finally
        {
            _openingBinaryDiff = false;
        }
    }

    /// <summary>
    /// Enables both collaboration menu items only when the shell exposes a live chat model. It then
    /// builds a hidden collaboration tool window around that model and subscribes to
    /// session-started messages. With no live chat, the menus stay disabled and nothing else is
    /// created or registered.
    /// </summary>
    private void InitializeCoTraceCollaboration()
    {
        bool available = _shell.LiveChat is not null;
        this.FindControl<MenuItem>("CoTraceCollaborationMenu")!.IsEnabled = available;
        this.FindControl<MenuItem>("CoTraceJoinMenu")!.IsEnabled = available;
        if (_shell.LiveChat is not { } liveChat) return;
        var view = new CoTraceCollaborationView(liveChat, _shell);
        _collaborationTool = new ToolWindow
        {
            Title = Properties.Strings.Main_CoTraceCollaborationTitle,
            SerializationId = "cotrace-collaboration",
            DefaultDockSide = Dock.Right,
            DataContext = liveChat,
            Content = view,
            IsOpen = false
        };
        DockSite.ToolWindows.Add(_collaborationTool);
        // The handler is static and casts the recipient back to MainWindow, so the lambda captures
        // no instance and the messenger hands the window in on each call.
        MessageHandler<object, ShareSessionStartedMessage> sessionStartedHandler =
            static (recipient, message) => ((MainWindow)recipient).CoTraceSessionStarted(message);
        WeakReferenceMessenger.Default.Register(this, sessionStartedHandler);
        void UnregisterSessionStartedHandler(object? sender, EventArgs args) =>
            WeakReferenceMessenger.Default.Unregister<ShareSessionStartedMessage>(this);
        void DisposePendingCollaborationView(object? sender, EventArgs args)
        {
            view.Dispose();
        }
        // Both the messenger registration and the collaboration view are released when the window
        // closes, even if the tool window was never opened.
        Closed += UnregisterSessionStartedHandler;
        Closed += DisposePendingCollaborationView;
    }

    /// <summary>
    /// Opens and focuses the collaboration tool. When the sender is the Join menu item, it also
    /// switches the view to its join form.
    /// </summary>
    private void ShowCoTraceCollaborationClick(object? sender, RoutedEventArgs args)
    {
        if (_shuttingDown || _collaborationTool is null) return;
        _collaborationTool.Open();
        _collaborationTool.Activate(true);
        if (sender is MenuItem { Name: "CoTraceJoinMenu" }
            && _collaborationTool.Content is CoTraceCollaborationView view)
        {
            // The join form is shown from a Loaded-priority post, after the freshly opened tool
            // has been processed. The callback rechecks shutdown, visibility, open state and that
            // the tool still hosts the same view, because any of these can change before it runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_shuttingDown && IsVisible
                    && _collaborationTool is { IsOpen: true } tool
                    && ReferenceEquals(tool.Content, view))
                {
                    view.ShowJoin();
                }
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Open and Activate run inside a UI-thread Post. The shutdown check therefore happens when the
    /// callback executes, not when the message arrives.
    /// </summary>
    private void CoTraceSessionStarted(ShareSessionStartedMessage message)
        => Dispatcher.UIThread.Post(() =>
        {
            if (!_shuttingDown && _collaborationTool is { } tool)
            {
                tool.Open();
                tool.Activate(true);
            }
        });

    /// <summary>
    /// Stores the injected services and enables the account, credit and Probe menu items according
    /// to which services exist. These steps run before the early return, so a missing assistant
    /// still leaves every menu in a matching state. Only when an assistant is given does it build
    /// the hidden Probe Copilot tool, its drag handlers and its keyboard shortcut.
    /// </summary>
    private void InitializeOnlineWorkspaces(
        AIAssistantVM? assistant,
        NativeAccountWorkspaceFactory? accountWorkspaces,
        AvaloniaPowerShellBridge? powerShellBridge,
        Func<AIAssistantVM, bool, ProbeWebTranscriptView>? probeTranscriptFactory)
    {
        // The assistant is injected by the app-owned composition root.
        _assistant = assistant;
        _powerShellBridge = powerShellBridge;
        _accountWorkspaces = accountWorkspaces;
        this.FindControl<MenuItem>("AccountLoginMenu")!.IsEnabled = _shell.Account is not null;
        // All three credit menu items depend only on the account workspace factory, not on the
        // shell's account session.
        foreach (string name in new[] {
            "CreditStoreMenu", "CreditHistoryMenu", "PendingReceiptsMenu"
        })
        {
            this.FindControl<MenuItem>(name)!.IsEnabled = accountWorkspaces is not null;
        }
        InitializeAccountMark(accountWorkspaces);
        var probeMenuItem = this.FindControl<MenuItem>("ProbeCopilotMenu")!;
        probeMenuItem.IsEnabled = assistant is not null;
        // The gesture text is shown on the menu item even when the item is disabled. The key
        // binding itself is added only when an assistant exists.
        CommandKeys.ShowGesture(probeMenuItem, ProbeCopilotGesture);
        if (assistant is null) return;
        // With no factory the transcript is null, and the view is built with a null transcript.
        ProbeWebTranscriptView? transcript = probeTranscriptFactory?.Invoke(
            assistant, _shell.IsPowerShellSupported);
        var view = new ProbeCopilotView(assistant, _shell.IsPowerShellSupported, transcript);
        view.LoginRequested += ProbeLoginRequested;
        view.LogsRequested += ProbeLogsRequested;
        _probeTool = new ToolWindow
        {
            Title = "Probe Copilot",
            SerializationId = "probe-copilot",
            DefaultDockSide = Dock.Right,
            DataContext = assistant,
            Content = view,
            ContainerDockedSize = new Size(ProbeDockedWidth, 200),
            IsOpen = false
        };
        DockSite.ToolWindows.Add(_probeTool);
        // Moving the tool between docking hosts rebuilds the control templates. Detach only the
        // browser transcript while the windows are dragged.
        IDisposable? browserReparenting = null;
        // The ??= begins only one reparenting scope, even if dragging fires more than once before
        // the drag finishes. The finished handler disposes that scope and resets it to null, so
        // the next drag starts a fresh one.
        void DockingDragStarted(object? sender, DockingWindowsEventArgs args)
            => browserReparenting ??= view.Transcript.BeginReparenting();
        void DockingDragFinished(object? sender, DockingWindowsEventArgs args)
        {
            browserReparenting?.Dispose();
            browserReparenting = null;
        }
        DockSite.WindowsDragging += DockingDragStarted;
        DockSite.WindowsDragged += DockingDragFinished;
        // The shortcut calls the same handler as the menu item, so the shutdown and null-tool
        // checks apply to it as well.
        KeyBindings.Add(new KeyBinding
        {
            Gesture = ProbeCopilotGesture,
            Command = new RelayCommand(() => ShowProbeCopilotClick(
                this, new RoutedEventArgs()))
        });
        // On close, detaches the view's events and disposes any reparenting scope left by a drag
        // that never finished, then disposes the transcript.
        void Close(object? sender, EventArgs args)
        {
            view.LoginRequested -= ProbeLoginRequested;
            view.LogsRequested -= ProbeLogsRequested;
            browserReparenting?.Dispose();
            view.Transcript.Dispose();
        }
        Closed += Close;
    }

    /// <summary>
    /// Puts an account indicator in the title bar's right content only when the shell has an
    /// account session. Balance refresh and the click-to-history action are passed only when the
    /// account workspace factory exists; otherwise null is passed for each.
    /// </summary>
    private void InitializeAccountMark(NativeAccountWorkspaceFactory? accountWorkspaces)
    {
        OnlineAccountVM? session = _shell.Account;
        if (session is null) return;
        var window = this.FindControl<ActiproSoftware.UI.Avalonia.Controls.WindowTitleBar>(
            "WorkspaceTitleBar")!;
        var model = new TitleBarAccountVM(
            session,
            _configuration,
            accountWorkspaces is null
                ? null
                : accountWorkspaces.RefreshBalanceAsync);
        // The click callback discards the task. OpenAccountWorkspaceAsync catches and reports its
        // own exceptions.
        var mark = new TitleBarAccountMark(
            model,
            accountWorkspaces is null
                ? null
                : () => _ = OpenAccountWorkspaceAsync(NativeAccountTab.History),
            this.FindControl<Menu>("WorkspaceMenu")!);
        window.RightContent = mark;
        // The mark is disposed before the model it was built from.
        void Close(object? sender, EventArgs args)
        {
            mark.Dispose();
            model.Dispose();
        }
        Closed += Close;
    }

    /// <summary>
    /// Reads the indicator back from the title bar. It is null whenever the right content is not an
    /// account mark, as when no session existed at startup.
    /// </summary>
    internal TitleBarAccountMark? AccountMark
        => (this.FindControl<ActiproSoftware.UI.Avalonia.Controls.WindowTitleBar>("WorkspaceTitleBar")
            ?.RightContent) as TitleBarAccountMark;

    private void ShowProbeCopilotClick(object? sender, RoutedEventArgs args)
    {
        if (_shuttingDown || _probeTool is null) return;
        _probeTool.Open();
        _probeTool.Activate(true);
    }

    /// <summary>
    /// A login request that names a provider runs that provider's command directly. Any other
    /// request reveals the account menu or falls back to the sign-in dialog.
    /// </summary>
    private async void ProbeLoginRequested(object? sender, EventArgs args)
    {
        if (_shuttingDown) return;
        // A provider-specific request runs that provider's login command directly.
        if (args is ProbeWebLoginRequestedEventArgs login
            && _shell.Account is { } session)
        {
            try
            {
                // Only the exact string "Google" selects the Google command; every other provider
                // value runs the Facebook command.
                var command = login.Provider == "Google"
                    ? session.GoogleLoginCommand : session.FacebookLoginCommand;
                if (command.CanExecute(null)) await command.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                await ReportDialogFailureAsync(PELRELOR.ViewModel.AI.ProbeChatLocalization.LoginErrorTitle, ex);
            }
            return;
        }

        // Reveal the account menu; when its top-level item is cut off the title bar, fall back
        // to the sign-in dialog.
        MenuItem accountMenu = this.FindControl<MenuItem>("OnlineAccountMenu")!;
        // Collects the account menu's MenuItem ancestors and reverses them, so index 0 is the
        // top-level item. Submenus are then opened from the outside in.
        MenuItem[] ancestors = accountMenu.GetLogicalAncestors().OfType<MenuItem>()
            .Reverse().ToArray();
        // The workspace menu is closed first, so the ancestor chain is opened from a closed state.
        this.FindControl<Menu>("WorkspaceMenu")!.Close();
        // When the account menu has no MenuItem ancestors, the cut-off check is skipped and only
        // the account menu itself is opened.
        if (ancestors.Length > 0 && TitleBarSlot.GetIsCutOff(ancestors[0]))
        {
            await OpenAccountLoginAsync();
            return;
        }
        foreach (MenuItem item in ancestors) item.IsSubMenuOpen = true;
        accountMenu.IsSubMenuOpen = true;
    }

    /// <summary>
    /// Shows the log tool and sets the AI category before running the refresh command, so the
    /// refresh uses that category.
    /// </summary>
    private async void ProbeLogsRequested(object? sender, EventArgs args)
    {
        if (_shuttingDown) return;
        ShowToolWindow("log-files");
        _shell.Logs.SelectedCategory = LocalLogCategory.AI;
        await _shell.Logs.RefreshCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The three credit handlers differ only in the tab they pass. The awaited method catches and
    /// reports its own exceptions.
    /// </summary>
    private async void OpenCreditStoreClick(object? sender, RoutedEventArgs args)
    {
        await OpenAccountWorkspaceAsync(NativeAccountTab.Store);
    }

    private async void OpenCreditHistoryClick(object? sender, RoutedEventArgs args)
    {
        await OpenAccountWorkspaceAsync(NativeAccountTab.History);
    }

    private async void OpenPendingReceiptsClick(object? sender, RoutedEventArgs args)
    {
        await OpenAccountWorkspaceAsync(NativeAccountTab.PendingReceipts);
    }

    private async void OpenAccountLoginClick(object? sender, RoutedEventArgs args)
    {
        await OpenAccountLoginAsync();
    }

    /// <summary>
    /// Returns silently when there is no account session or when a sign-in dialog is already
    /// pending. The flag is cleared in finally once the dialog closes or fails.
    /// </summary>
    private async Task OpenAccountLoginAsync()
    {
        if (_shuttingDown || _openingAccountLogin || _shell.Account is not { } session) return;
        _openingAccountLogin = true;
        try
        {
            var view = new NativeLoginView(session);
            await NativeWorkspaceDialog.ShowAsync(
                _dialogs, view, Properties.Strings.Main_SignInWindowTitle,
                440, 560);
        }
        catch (Exception ex)
        {
            await ReportDialogFailureAsync(PELRELOR.ViewModel.AI.ProbeChatLocalization.LoginErrorTitle, ex);
        }
        finally
        {
            _openingAccountLogin = false;
        }
    }

    /// <summary>
    /// Builds a fresh account view for the requested tab on each call and shows it modally. The
    /// flag and the null-factory check run before any view is created.
    /// </summary>
    private async Task OpenAccountWorkspaceAsync(NativeAccountTab tab)
    {
        // Ignore repeated menu activations that occur before the first modal has closed.
        if (_shuttingDown || _openingAccountWorkspace || _accountWorkspaces is null) return;
        _openingAccountWorkspace = true;
        try
        {
            var accountView = _accountWorkspaces.Create(tab);
            await NativeWorkspaceDialog.ShowAsync(
                _dialogs, accountView, Properties.Strings.Main_AccountCreditsWindowTitle, 960, 700);
        }
        catch (Exception ex)
        {
            await ReportDialogFailureAsync(Properties.Strings.Main_AccountCreditsErrorTitle, ex);
        }
        finally
        {
            _openingAccountWorkspace = false;
        }
    }

    /// <summary>
    /// Seeds _senderTools with the two built-in senders mapped to their XAML tool windows, then
    /// registers a window for each sender already in the collection. Because RegisterSenderWindow
    /// skips senders already mapped, built-in senders that also appear in Senders get no second
    /// window.
    /// </summary>
    private void InitializeSenderWindows()
    {
        // The existing live session and default script keep their built-in XAML positions.
        _senderTools.Add(_shell.Sender, this.FindControl<ToolWindow>("SenderTool")!);
        _senderTools.Add(_shell.HexSender, this.FindControl<ToolWindow>("HexSenderTool")!);
        foreach (KeyValuePair<LocalDataSenderVM, ToolWindow> item in _senderTools)
        {
            AttachSenderWindow(item.Key, item.Value);
        }

        foreach (LocalDataSenderVM sender in _shell.Senders) RegisterSenderWindow(sender);
        // Collection and open-request handlers are attached only after the initial pass, so
        // existing senders are handled exactly once.
        _shell.Senders.CollectionChanged += SendersChanged;
        _shell.SenderOpenRequested += SenderOpenRequested;
        // Detaches every mapped pair, the built-in ones included, which mirrors what
        // AttachSenderWindow subscribed.
        void Close(object? closedSender, EventArgs args)
        {
            _shell.Senders.CollectionChanged -= SendersChanged;
            _shell.SenderOpenRequested -= SenderOpenRequested;
            foreach (KeyValuePair<LocalDataSenderVM, ToolWindow> item in _senderTools)
            {
                item.Value.PropertyChanged -= SenderWindowChanged;
                item.Key.Common.PropertyChanged -= SenderTitleChanged;
                if (item.Value.Content is NativeDataSenderView view)
                    view.ScriptEditorRequested -= SenderScriptEditorRequested;
            }
        }
        Closed += Close;
        // The saved sender menu is built once here. Later collection changes and title changes
        // rebuild it.
        RebuildSavedSenderMenu();
    }

    /// <summary>
    /// Only added items get tool windows. Removed senders stay in _senderTools, and the menu is
    /// rebuilt for every kind of change.
    /// </summary>
    private void SendersChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (args.NewItems is not null)
        {
            foreach (LocalDataSenderVM item in args.NewItems) RegisterSenderWindow(item);
        }
        RebuildSavedSenderMenu();
    }

    /// <summary>
    /// Creates a hidden, bottom-docked tool window per sender, using the shell's dock id as its
    /// serialization id. The title is bound to the sender's Common.Title, so renames show on the
    /// tab. A second call for the same sender does nothing.
    /// </summary>
    private void RegisterSenderWindow(LocalDataSenderVM sender)
    {
        if (_senderTools.ContainsKey(sender)) return;
        var tool = new ToolWindow
        {
            SerializationId = _shell.GetSenderDockId(sender),
            DefaultDockSide = Dock.Bottom,
            DataContext = sender,
            Content = new NativeDataSenderView(),
            IsOpen = false
        };
        tool.Bind(DockingWindow.TitleProperty, new global::Avalonia.Data.Binding("Common.Title") { Source = sender });
        _senderTools.Add(sender, tool);
        DockSite.ToolWindows.Add(tool);
        AttachSenderWindow(sender, tool);
    }

    /// <summary>
    /// Subscribes to open-state changes, sender property changes and script editor requests. The
    /// close handler in InitializeSenderWindows undoes the same three subscriptions.
    /// </summary>
    private void AttachSenderWindow(LocalDataSenderVM sender, ToolWindow tool)
    {
        tool.PropertyChanged += SenderWindowChanged;
        sender.Common.PropertyChanged += SenderTitleChanged;
        if (tool.Content is NativeDataSenderView view)
            view.ScriptEditorRequested += SenderScriptEditorRequested;
    }

    /// <summary>
    /// Opens the owner's script in an editor document, ignoring owners no longer in Senders.
    /// Cancellation during shutdown is swallowed. Other errors are shown only when the window is
    /// not shutting down.
    /// </summary>
    private async void SenderScriptEditorRequested(object? sender, LocalDataSenderVM? owner)
    {
        if (_shuttingDown || owner is null || !_shell.Senders.Contains(owner)) return;
        try { await _scriptDocuments.OpenSenderAsync(owner, _fileCancellation.Token); }
        catch (OperationCanceledException) when (_shuttingDown || _fileCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (!_shuttingDown)
                await _dialogs.ErrorAsync(Properties.Strings.Main_SenderScriptEditorErrorTitle, DiagnosticMessage(ex));
        }
    }

    /// <summary>
    /// Only a change to the Title property rebuilds the saved sender menu.
    /// </summary>
    private void SenderTitleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(DockingItemViewModelBase.Title)) RebuildSavedSenderMenu();
    }

    /// <summary>
    /// Ignores changes while the layout is restoring, and any property other than IsOpen. The
    /// sender is found by reference to the tool that raised the event.
    /// </summary>
    private void SenderWindowChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (_shuttingDown || _restoringToolLayout
            || args.Property != DockingWindow.IsOpenProperty
            || sender is not ToolWindow tool) return;
        // Read the observed tool rather than the mutable CurrentToolWindow property, which can
        // already name a different sender while this handler is still running.
        LocalDataSenderVM openedSender = _senderTools.First(p => ReferenceEquals(p.Value, tool)).Key;
        // Mirror the tool window's open state onto the sender.
        openedSender.Common.IsOpen = tool.IsOpen;
        // Until the workspace is initialized, only the in-memory IsOpen flag is updated and
        // SetSenderOpenAsync is not called.
        if (!_workspaceInitialized) return;
        // The task is discarded because the helper catches and logs every exception itself.
        _ = ObserveSenderWindowChangeAsync(openedSender, tool.IsOpen);
    }

    /// <summary>
    /// A failed save is logged as a current-culture formatted message, unless shutdown has begun.
    /// </summary>
    private async Task ObserveSenderWindowChangeAsync(LocalDataSenderVM sender, bool open)
    {
        try { await _shell.SetSenderOpenAsync(sender, open); }
        catch (Exception ex)
        {
            if (!_shuttingDown)
                _shell.Log(string.Format(CultureInfo.CurrentCulture,
                    Properties.Strings.Main_SenderStateSaveFailed, DiagnosticMessage(ex)));
        }
    }

    /// <summary>
    /// Registers the sender first if it has no window yet, so the indexer lookup that follows
    /// always finds an entry. Then it opens and focuses that window.
    /// </summary>
    private void SenderOpenRequested(object? sender, LocalDataSenderVM owner)
    {
        if (_shuttingDown) return;
        RegisterSenderWindow(owner);
        DockingWindow window = _senderTools[owner];
        window.Open();
        window.Activate(true);
    }

    /// <summary>
    /// Both handlers call CreateSenderWindowAsync; false creates a text sender and true creates a
    /// hex sender.
    /// </summary>
    private async void NewTextSenderClick(object? sender, RoutedEventArgs e)
        => await CreateSenderWindowAsync(false);

    private async void NewHexSenderClick(object? sender, RoutedEventArgs e)
        => await CreateSenderWindowAsync(true);
}
