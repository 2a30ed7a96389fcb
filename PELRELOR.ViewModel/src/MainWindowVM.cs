/*
 * Acts as the main window's view model. It owns the tool-window and document collections the shell
 * binds to, hooks port-explorer, authentication and messenger events to them, and runs the menu
 * commands. Open serial documents feed _coTraceOwners: their sessions are registered when the
 * documents are scanned, retired when the documents leave the collection, and stopped during
 * shutdown, logout or a server-ended login. A user's change to the MCP toggle goes through
 * OnIsMcpServerRunningChanged, then a start/stop loop in ApplyMcpServerStateAsync, then
 * ReconcileMcpClientsAsync, which runs behind a one-slot gate. The constructor attaches the
 * document CollectionChanged handler before it adds the start page, so every document, the first
 * one included, gets its close handlers.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.Collections;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Terminal;
using PELRELOR.Contracts.UI;
using PELRELOR.Model.ToolWindowStatus;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.Auth;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PowerShellMessages = PELRELOR.ViewModel.Message.PowerShellMessages;
using PELRELOR.ViewModel.Messages;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Metalama.Framework.Aspects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PELRELOR.ViewModel;

public partial class MainWindowVM : ObservableObject, IDisposable
{
    /// <summary>
    /// Registry of CoTrace sessions tied to open serial documents. It holds the shutdown-requested
    /// flag, stops owned sessions, retires a closed document's session and runs account changes.
    /// </summary>
    private readonly CoTraceOwnerRegistry _coTraceOwners = new();
    /// <summary>
    /// Lock object for _coTraceShutdownTask, so concurrent PrepareCoTraceShutdownAsync callers
    /// agree on one shared task instead of each starting its own shutdown.
    /// </summary>
    private readonly object _coTraceShutdownLifetime = new();
    /// <summary>
    /// Resolved from the container on the first owner registration and then kept for this view
    /// model's lifetime; ??= stops later registrations from resolving it again.
    /// </summary>
    private IPelrelorControlSurface _coTraceControlLifetime;
    /// <summary>
    /// Task shared by every caller of PrepareCoTraceShutdownAsync. It is null until a shutdown is
    /// prepared, and null again only after CancelCoTraceShutdown clears a completed one.
    /// </summary>
    private Task _coTraceShutdownTask;

    /// <summary>
    /// Set true by PrepareCoTraceShutdownAsync and set false only by CancelCoTraceShutdown once no
    /// shutdown is still running.
    /// </summary>
    public bool IsCoTraceShutdownRequested => _coTraceOwners.IsShutdownRequested;

    public void RegisterCoTraceOwner(IPelrelorCoTraceSession owner)
    {
        // Adds the session to the shared registry that shutdown and account changes later stop.
        _coTraceOwners.Register(owner);

        _coTraceControlLifetime ??= Ioc.Default.GetService<IPelrelorControlSurface>();
    }

    /// <summary>
    /// Registers every session that open serial documents already hold, so sessions that were never
    /// explicitly registered are still stopped. The registry's full owned list is then returned.
    /// ExistingCoTraceSession is only read, so documents without a session are skipped.
    /// </summary>
    public IReadOnlyList<IPelrelorCoTraceSession> GetCoTraceSessionsForShutdown()
    {
        foreach (SerialPortCommDocumentVM document in DocumentItems
                     .OfType<SerialPortCommDocumentVM>())
        {
            IPelrelorCoTraceSession session = document.ExistingCoTraceSession;
            if (session != null)
            {
                _coTraceOwners.Register(session);
            }
        }

        return _coTraceOwners.GetOwnedSessions();
    }

    /// <summary>
    /// Idempotent entry point for shutdown. The first caller creates the completion source, sets
    /// the shutdown flag and starts the work, and every later caller gets the same task.
    /// RunContinuationsAsynchronously keeps awaiters from running inline inside TrySetResult in the
    /// finally block.
    /// </summary>
    public Task PrepareCoTraceShutdownAsync()
    {
        TaskCompletionSource completion = null;
        Task shutdown;

        lock (_coTraceShutdownLifetime)
        {
            if (_coTraceShutdownTask == null)
            {
                completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _coTraceShutdownTask = completion.Task;
                _coTraceOwners.SetShutdownRequested(true);
            }

            shutdown = _coTraceShutdownTask;
        }

        // Only the caller that created the completion source starts the stop work, and it does so
        // outside the lock so the lock is never held across async code.
        if (completion != null)
        {
            _ = CompleteCoTraceShutdownAsync(completion);
        }

        return shutdown;
    }

    /// <summary>
    /// Rescans the documents, shows the ending overlay and stops all owned sessions. Any failure is
    /// logged as a warning and swallowed. The finally block always removes the overlay and
    /// completes the task successfully, so callers waiting to close are released even when stopping
    /// fails.
    /// </summary>
    private async Task CompleteCoTraceShutdownAsync(
        TaskCompletionSource completion)
    {
        IDisposable overlay = null;
        try
        {
            // Re-scan before choosing the owning tab target for the notice.
            GetCoTraceSessionsForShutdown();
            // The overlay is shown only after the rescan, so documents whose sessions were just
            // registered are covered by it.
            overlay = SerialPortCommDocumentVM.ShowCoTraceEndingOverlay(
                DocumentItems);

            await _coTraceOwners.StopOwnedSessionsAsync();
        }
        catch (Exception ex)
        {
            // logger may be null because the lazy resolution can return null, which is why
            // logger?. is used here.
            try
            {
                logger?.LogWarning(
                    ex,
                    "{Message}",
                    Properties.Resource.CoTraceLog_EndBeforeCloseFailed);
            }
            catch (Exception)
            {
                // Logging must never block shutdown.
            }
        }
        finally
        {
            overlay?.Dispose();
            // Completes with success rather than a fault, so shutdown continues whatever
            // StopOwnedSessionsAsync did.
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Clears the shutdown state only when no shutdown is pending. Example: Prepare returns a
    /// running task, so Cancel returns early and the flag stays true. After that task finishes,
    /// Cancel resets the field to null and the flag to false, and the next Prepare builds a fresh
    /// task.
    /// </summary>
    public void CancelCoTraceShutdown()
    {
        lock (_coTraceShutdownLifetime)
        {
            Task shutdown = _coTraceShutdownTask;
            if (shutdown != null && !shutdown.IsCompleted)
            {
                // Never erase an active shutdown's Quit latch; after shutdown
                // actually completes, a second cancel may clear the stale
                // completed task.
                return;
            }

            _coTraceShutdownTask = null;
            _coTraceOwners.SetShutdownRequested(false);
        }
    }

    #region Properties

    /// <summary>
    /// Exposes the backing collection itself, so bound controls and DataSenderContainer see the
    /// same list that ShowToolWindow and ToggleToolWindow change.
    /// </summary>
    public IList<ToolWindowVM> ToolItems => _toolItems;

    public IList<DocumentVM> DocumentItems => _documentItems;
    public EncoderVM Encoder { get; }

    public AIAssistantVM AIAssistantVM { get; }

    public NewConnectionDlgVM ConnectionDlgVM { get; }

    /// <summary>
    /// Public fields rather than properties, so they raise no change notification. The constructor
    /// assigns them once.
    /// </summary>
    public COMPortExplorerVM COMPortExplorer;

    public SessionManagerVM TcpConnectionManager;

    public COMPortStealVM StealModeVM;

    public CustomizingVM Customizing;

    public MacroDlgVM MacroVM;

    /// <summary>
    /// Built in the constructor over ToolItems, after the default tool windows have been added.
    /// </summary>
    public DataSenderContainer DataSenderContainer;

    #endregion

    #region ViewModels

    private readonly Lantevel.Client.Auth.IAuthenticationService _authService;
    private readonly LoginSessionKeeper _loginSession;
    private readonly PELRELOR.Shared.Services.IDialogService dialogService;
    private readonly Lantevel.Client.AppData appData;
    private readonly PELRELOR.Contracts.AppConfiguration _appConfiguration;
    private readonly Contracts.Services.IApiService apiService;

    private readonly IServiceProvider _serviceProvider;
    private readonly PELRELOR.Contracts.UI.IAppAssets _appAssets;
    private readonly ITerminalSessionFactory _terminalSessions;

    private readonly DeferrableObservableCollection<ToolWindowVM> _toolItems = new();
    /// <summary>
    /// Its CollectionChanged event drives Documents_CollectionChanged, which attaches or detaches
    /// close handlers and retires CoTrace sessions for removed documents.
    /// </summary>
    private readonly DeferrableObservableCollection<DocumentVM> _documentItems = new();

    // Ioc.Default.GetService<ILoggerService>() 는 사용 시점(지연)에 resolve. 생성자에서 resolve하면
    // UI 스레드 생성 순서에 따라 DI 등록 전 호출되어 null → logger 필드가 null로 고정됨.
    private Lazy<ILogger> loggerLazy;

    /// <summary>
    /// Lazy&lt;T&gt; caches its first result, null included, so whatever the first access returns
    /// is the logger for the rest of this instance's life.
    /// </summary>
    private ILogger logger => loggerLazy.Value;

    #endregion

    #region ViewModels

    /// <summary>
    /// Changing this value refreshes ShowStoreCommand's CanExecute through OnIsLoginChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isLogin;

    [ObservableProperty]
    private bool _isShowAds = true;

    [ObservableProperty]
    private bool _isMenuEnabled;

    /// <summary>
    /// Filled from the user profile. It falls back to the default image URI when the profile has no
    /// picture.
    /// </summary>
    [ObservableProperty] private string _photoUri = string.Empty;

    [ObservableProperty] private string _fullName = string.Empty;

    [ObservableProperty] private string _emailAddress = string.Empty;

    /// <summary>
    /// Any non-empty value turns IsMenuEnabled on; an empty string turns it off.
    /// </summary>
    [ObservableProperty]
    private string _saveAsString = string.Empty;

    /// <summary>
    /// SaveAs uses this to pick the document to save: it must be selected, carry this title and
    /// implement ISaveAsable.
    /// </summary>
    public string LastActivationWindowTitle = string.Empty;

    /// <summary>
    /// Each change rewrites CashText through OnCashChanged using the current culture's default
    /// decimal format.
    /// </summary>
    [ObservableProperty] private decimal _cash;

    [ObservableProperty]
    private string _cashText = string.Empty;

    // Refresh-button latch: a rapid double click must not fire two
    // concurrent refreshes, so re-entry is ignored while one is in flight.
    private bool _isCashRefreshing;

    // 최신 잔액 응답 순서 — 늦게 도착한 옛 응답이 새 잔액을 덮지 않게 한다.
    private long _creditStatusSequence;

    // MCP 서버 토글. 사용자 변경은 OnIsMcpServerRunningChanged → ApplyMcpServerStateAsync 를 거친다.
    [ObservableProperty]
    private bool _isMcpServerRunning;

    /// <summary>
    /// Mirrors the server's Url after SyncMcpState and after each pass of the apply loop. It is
    /// empty when no server control is registered.
    /// </summary>
    [ObservableProperty]
    private string _mcpServerUrl = string.Empty;

    // 연결된 MCP 클라이언트 목록. 최초 바인딩 null 방지로 빈 배열로 초기화.
    [ObservableProperty]
    private IReadOnlyList<McpClientLink> _mcpClientLinks = Array.Empty<McpClientLink>();

    // 목록 reconcile 을 직렬화하는 게이트 — 늦게 끝난 옛 판정이 최신 목록을 덮지 않게 한다.
    private readonly SemaphoreSlim _mcpClientsGate = new(1, 1);

    // Apply 진행 중 재진입 방지 래치.
    private bool _mcpBusy;

    // 토글을 코드에서 맞추는 동안 Apply 재진입 방지.
    private bool _mcpSyncing;

    /// <summary>
    /// Resolved from the container on every access and may be null, so callers copy it into a local
    /// once and test that copy.
    /// </summary>
    private static IMcpServerControl McpServer => Ioc.Default.GetService<IMcpServerControl>();

    /// <summary>
    /// Same lookup pattern as McpServer. ReconcileMcpClientsAsync returns early when either one is
    /// missing.
    /// </summary>
    private static IMcpClientRegistry McpClients => Ioc.Default.GetService<IMcpClientRegistry>();

    partial void OnIsLoginChanged(bool value)
    {
        ShowStoreCommand.NotifyCanExecuteChanged();
    }

    partial void OnSaveAsStringChanged(string value)
    {
        // Example: SaveAsString "" gives false and disables the menu; any title text gives true.
        IsMenuEnabled = !string.IsNullOrEmpty(value);
    }

    partial void OnCashChanged(decimal value)
    {
        // Uses the parameterless ToString, so the text follows the current culture's number
        // format.
        CashText = value.ToString();
    }

    /// <summary>
    /// Called only by the generated IsMcpServerRunning setter, that is, a change made through
    /// binding. Code that writes _isMcpServerRunning directly never reaches this hook.
    /// </summary>
    partial void OnIsMcpServerRunningChanged(bool value)
    {
        if (_mcpSyncing)
        {
            return;
        }

        // Fire-and-forget with persist = true: a user change is saved as the new stored intent.
        _ = ApplyMcpServerStateAsync(value, true);
    }

    /// <summary>
    /// 서버 URL·토글을 실제 MCP 서버 상태에 맞추고 클라이언트 목록을 reconcile 한다.
    /// </summary>
    public void SyncMcpState()
    {
        PELRELOR.Contracts.Control.IMcpServerControl server = McpServer;
        // With no server control the URL becomes empty and the toggle below becomes false.
        McpServerUrl = server?.Url ?? string.Empty;

        // Apply 진행 중(_mcpBusy)엔 Apply 가 토글을 소유한다. (_mcpSyncing: 토글 재진입 방지)
        if (!_mcpBusy)
        {
            // Writes the backing field and raises PropertyChanged by hand. This skips the
            // generated setter, so syncing the toggle to the real state never starts or stops the
            // server.
            _mcpSyncing = true;
            _isMcpServerRunning = server?.IsRunning == true;
            OnPropertyChanged(nameof(IsMcpServerRunning));
            _mcpSyncing = false;
        }

        // Runs whether or not the toggle was touched, so the client list follows the server state
        // read above.
        _ = ReconcileMcpClientsAsync();
    }

    /// <summary>
    /// 저장된 McpEnabled 의도에 따라 시작 시 MCP 서버를 복원한다.
    /// 의도가 꺼짐이면 서버는 건드리지 않고 클라이언트 목록만 reconcile 한다.
    /// </summary>
    public async Task LoadAndApplyMcpSettingsAsync()
    {
        // LoadMcpEnabled returns false when configuration is missing or cannot be read, so the
        // server stays as it is.
        if (LoadMcpEnabled())
        {
            // After the restore, SyncMcpState copies the server's actual URL and running state
            // back into the bound properties.
            await ApplyMcpServerStateAsync(true, false);  // 복원 — McpEnabled 는 이미 true (재저장 불필요)
            SyncMcpState();
        }
        else
        {
            // The stored intent is off, so only the client list is refreshed. The result is not
            // awaited.
            _ = ReconcileMcpClientsAsync();
        }
    }

    /// <summary>
    /// 요청된 실행 상태로 MCP 서버를 시작/중지하고, persist 이면 McpEnabled 를 저장한다.
    /// 작업 중 토글이 바뀌면 최신 토글에 맞을 때까지 반복한다.
    /// </summary>
    private async Task ApplyMcpServerStateAsync(bool shouldRun, bool persist = true)
    {
        // _mcpBusy — 진행 중이면 새 요청은 무시되고, 아래 루프가 최종 토글 상태를 맞춘다.
        if (_mcpBusy)
        {
            // The running call's loop compares the toggle against the server after each step, so
            // this request is picked up there.
            return;
        }

        // Set before the first await, so a call that arrives while this one awaits returns at the
        // check above.
        _mcpBusy = true;
        try
        {
            var server = McpServer;
            if (server == null)
            {
                // With no server control the toggle is forced off without re-entering Apply, and
                // no reconcile runs because the method returns here.
                SetMcpToggleSilently(false);
                return;
            }

            // Makes the toggle show the requested state at once. Example: the startup restore
            // passes true while the toggle is still false, and the toggle flips to true.
            if (IsMcpServerRunning != shouldRun)
            {
                SetMcpToggleSilently(shouldRun);
            }

            // Example: the user turns the toggle on and StartAsync is awaited. Meanwhile the user
            // turns it off, and that Apply call returns at the busy check. Once the start
            // finishes, IsRunning is true but the toggle is false, so shouldRun becomes false and
            // the next pass stops the server. Then they match and the loop ends.
            while (true)
            {
                try
                {
                    if (shouldRun && !server.IsRunning)
                    {
                        await server.StartAsync();
                    }
                    else if (!shouldRun && server.IsRunning)
                    {
                        await server.StopAsync();
                    }
                }
                catch (Exception)
                {
                    // On a failed start or stop, the toggle is reset to the server's real state.
                    // The check below then matches and the loop ends instead of retrying forever.
                    SetMcpToggleSilently(server.IsRunning);
                }

                // Refreshed after each pass, so the URL follows whichever server state the pass
                // left behind.
                McpServerUrl = server.Url;
                if (persist)
                {
                    // Saves the server's actual state, not the requested one, so a failed start is
                    // stored as disabled.
                    await SaveMcpEnabledAsync(server.IsRunning);
                }

                // 작업 중 반대 요청이 들어오면 그 요청을 따른다(저장 포함).
                if (IsMcpServerRunning == server.IsRunning)
                {
                    break;
                }

                // Follows the latest toggle. A later user change is treated as user intent, so it
                // is persisted even when the first call was the non-persisting startup restore.
                shouldRun = IsMcpServerRunning;
                persist = true;
            }
        }
        finally
        {
            // Released in finally, so a throw from the loop cannot block every later toggle.
            _mcpBusy = false;
        }

        // Runs after the latch is cleared and is not awaited. It catches its own errors.
        _ = ReconcileMcpClientsAsync();
    }

    /// <summary>
    /// Writes the backing field and raises the notification directly. The generated setter, and
    /// with it OnIsMcpServerRunningChanged, is bypassed, so the UI updates without starting another
    /// apply.
    /// </summary>
    private void SetMcpToggleSilently(bool value)
    {
        _isMcpServerRunning = value;
        OnPropertyChanged(nameof(IsMcpServerRunning));
    }

    /// <summary>
    /// 서버 URL/실행 상태와 클라이언트 상태를 게이트 안에서 읽어, 서버 실행 중이면 등록하고
    /// 꺼져 있으면 해제한다. GetStatus 는 UI 스레드에서 돌리지 않는다.
    /// </summary>
    private async Task ReconcileMcpClientsAsync()
    {
        var server = McpServer;
        var clients = McpClients;
        if (server == null || clients == null)
        {
            return;
        }

        // One reconcile at a time, so the read, decide and assign steps of two calls never
        // interleave. A waiting call reads server state only after the earlier one has released
        // the gate.
        await _mcpClientsGate.WaitAsync();
        try
        {
            // Read inside the gate, so the decision uses the server state at the moment this
            // reconcile runs, not at the moment it was queued.
            var url = server.Url;
            var shouldRegister = server.IsRunning;
            var links = await Task.Run(() => clients.GetStatus(url));
            // Decision: if the server is running and any client is Connected or NotConnected,
            // register. If it is stopped, a client is Connected and nothing answers on the URL,
            // unregister. Otherwise keep the status as read. Example: the server is stopped but
            // another process answers on the same URL, so the registration stays.
            if (shouldRegister)
            {
                // Registers when any client is installed, whether or not it already points at this URL.
                if (links.Any(l => l.State == McpClientLinkState.Connected || l.State == McpClientLinkState.NotConnected))
                {
                    links = await clients.RegisterAsync(url);
                }
            }
            else if (links.Any(l => l.State == McpClientLinkState.Connected)
                     && !await IsMcpUrlServedAsync(url))
            {
                // 서버가 꺼져 있고 해당 URL 에 응답하는 서버도 없으면 등록을 해제한다.
                links = await clients.UnregisterAsync(url);
            }

            // Assigned only on success. The catch below leaves the previous list in place.
            McpClientLinks = links;
        }
        catch (Exception)
        {
            // 레지스트리 일시 오류 — 이전 목록을 유지한다. fire-and-forget 경로라 예외를 올리지 않는다.
        }
        finally
        {
            // Released in finally so a failed reconcile does not block later ones.
            _mcpClientsGate.Release();
        }
    }

    /// <summary>
    /// 설정 파일의 McpEnabled 의도를 읽는다. 설정 서비스가 없거나 읽기에 실패하면 false.
    /// </summary>
    private static bool LoadMcpEnabled()
    {
        try
        {
            var config = Ioc.Default.GetService<PELRELOR.Contracts.AppConfiguration>();
            // A missing configuration service gives false without touching the file system.
            return config != null && McpEnabledSetting.Load(config.McpConfigFilePath);
        }
        catch
        {
            // config 미초기화/실패 — 꺼진 상태로 시작.
            return false;
        }
    }

    /// <summary>
    /// Writes the enabled flag to the MCP configuration file. It does nothing when no configuration
    /// service is registered, and it swallows every failure, so a failed save never breaks the
    /// toggle loop.
    /// </summary>
    private static async Task SaveMcpEnabledAsync(bool enabled)
    {
        try
        {
            var config = Ioc.Default.GetService<PELRELOR.Contracts.AppConfiguration>();
            if (config != null)
            {
                await McpEnabledSetting.SaveAsync(config.McpConfigFilePath, enabled);
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// 주어진 URL 에 TCP 접속이 되는 서버가 있는지 확인한다(500ms 타임아웃). 없으면 false.
    /// </summary>
    private static async Task<bool> IsMcpUrlServedAsync(string url)
    {
        // A URL that does not parse counts as not served. Example: an empty Url fails TryCreate
        // and returns false, which lets the caller unregister.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        try
        {
            using var tcp = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            // A refused or unreachable endpoint throws, and passing the timeout cancels the
            // connect attempt. Both land in the catch as false. A successful connection is closed
            // at once by the using declarations.
            await tcp.ConnectAsync(uri.Host, uri.Port, timeout.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    #endregion

    [UIThread]
    private async void UpdateUIWithUserProfile(PELRELOR.ViewModel.Messages.UpdateUserStatus updateInfo)
    {
        // 늦게 도착한 이전 계정의 잔액 응답이 현재 계정의 잔액을 덮지 않도록
        // IsFor(신원) → TryAccept(전달 순서) 를 먼저 확인한다.
        try
        {
            // && short-circuits, so TryAccept, which takes the sequence counter by ref, runs only
            // for a logged-in user the message belongs to. A message for another account never
            // advances the counter.
            if (_appConfiguration.IsLogin && updateInfo.IsFor(_appConfiguration.User)
                && updateInfo.TryAccept(ref _creditStatusSequence))
            {
                // The balance is stored on the user object first and then mirrored into Cash,
                // which refreshes CashText.
                _appConfiguration.User.Cash = updateInfo.Cash;
                Cash = _appConfiguration.User.Cash;
            }
        }
        catch (Exception ex)
        {
            // On failure the shown balance is left unchanged and only a warning is written.
            logger.LogWarning("{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.AppLog_CreditUpdateFailed, ex.Message));
        }
    }

    /// <summary>
    /// Latched refresh of the balance display. The loading text appears first, then the history
    /// call runs, and then the balance is read from _appConfiguration.Cash. The history call's
    /// return value is not used here.
    /// </summary>
    [RelayCommand]
    private async Task RefreshCashAsync()
    {
        // Latch: ignore re-entry while a refresh is already in flight (see
        // _isCashRefreshing). A thrown refresh must not strand the latch, so
        // it resets in the finally below.
        if (_isCashRefreshing)
        {
            return;
        }

        _isCashRefreshing = true;
        try
        {
            // 클릭 피드백: 인라인 "크레딧 이력 조회 중". 한 건만 조회한다.
            CashText = Properties.Resource.CreditHistory_Loading;
            try
            {
                await apiService.GetMyCreditHistoryAsync(1, 1);
            }
            catch
            {
                // 조회 실패는 잔액 표시를 막지 않는다 — 캐시된 잔액으로 표시.
            }

            // Read after the call, so anything that updated the configuration's balance during the
            // call is shown.
            Cash = _appConfiguration.Cash;
            // Set explicitly because the generated Cash setter ignores an equal value. Example:
            // the balance stays at 12.5, OnCashChanged does not fire, and without this line the
            // loading text would stay visible.
            CashText = Cash.ToString();
        }
        finally
        {
            _isCashRefreshing = false;
        }
    }


    #region Register Messages

    /// <summary>
    /// Registers this instance with the weak messenger, so the registrations do not keep the view
    /// model alive by themselves.
    /// </summary>
    private void RegisterBasicMessages()
    {
        // Goes to the async-void overload that checks identity and order before it applies a
        // balance.
        WeakReferenceMessenger.Default.Register<UpdateUserStatus>(this, (r, m) =>
        {
            UpdateUIWithUserProfile(m);
        });

        WeakReferenceMessenger.Default.Register<ShowToolWindowMessage>(this, (r, m) =>
        {
            ShowToolWindow(m.Target as ToolWindowVM);
        });

        // The async lambda handles both opening a document, with an optional follow-up function,
        // and closing it.
        WeakReferenceMessenger.Default.Register<DocumentStateChangedMessage>(
            this, async (r, m) => { await HandleDocumentStateChangedAsync(m); });
    }

    /// <summary>
    /// PowerShell 터미널 관련 요청 메시지 핸들러 등록
    /// </summary>
    private void RegisterPowerShellToolkitMessages()
    {
        // GetPowerShellListRequest is wrapped in a lambda around the awaitable handler. The other
        // four register async-void methods that already have the (recipient, message) handler
        // shape. Every handler answers through SetResponse or SetError.
        WeakReferenceMessenger.Default.Register<PowerShellMessages.GetPowerShellListRequest>(this, 
            async (r, m) => await OnGetPowerShellListRequestAsync(m));
        
        WeakReferenceMessenger.Default.Register<PowerShellMessages.ExecutePowerShellCommandRequest>(this, 
            OnExecutePowerShellCommand);
        
        WeakReferenceMessenger.Default.Register<PowerShellMessages.InitializePowerShellRequest>(this, 
            OnInitializePowerShell);
        
        WeakReferenceMessenger.Default.Register<PowerShellMessages.ExecutePowerShellScriptRequest>(this, 
            OnExecutePowerShellScript);
        
        WeakReferenceMessenger.Default.Register<PowerShellMessages.CreatePowerShellTerminalRequest>(this, 
            OnCreatePowerShellTerminal);
    }

    #endregion

    #region ToolItems

    /// <summary>
    /// Adds the window only if this exact instance is not listed yet, then opens and activates it
    /// in the given state. Calling it again for a listed window re-shows it without adding a
    /// duplicate.
    /// </summary>
    private void ShowToolWindow(ToolWindowVM vm, ToolItemState itemState = ToolItemState.Idle)
    {
        if (_toolItems.FirstOrDefault(s => s == vm) == null)
        {
            _toolItems.Add(vm);
        }

        vm.IsOpen = true;
        vm.State = itemState;
        vm.IsActive = true;
    }

    /// <summary>
    /// Three cases: an unlisted window is added and shown; a Hidden window becomes Idle and active;
    /// any other state becomes Hidden and inactive while IsOpen stays true. Example: the
    /// constructor adds Encoder as Hidden, so the first ShowEncoder shows it and the second hides
    /// it.
    /// </summary>
    private void ToggleToolWindow(ToolWindowVM vm)
    {
        var toolWindow = _toolItems.FirstOrDefault(s => s == vm);
        if (toolWindow == null)
        {
            _toolItems.Add(vm);
            vm.IsOpen = true;
            vm.State = ToolItemState.Idle;
            vm.IsActive = true;
        }
        else
        {
            if (toolWindow.State == ToolItemState.Hidden)
            {
                toolWindow.State = ToolItemState.Idle;
                toolWindow.IsOpen = true;
                toolWindow.IsActive = true;
            }
            else
            {
                toolWindow.State = ToolItemState.Hidden;
                toolWindow.IsOpen = true;
                toolWindow.IsActive = false;
            }
        }
    }

    #endregion

    #region DocumentItems

    /// <summary>
    /// Added first, so CollectionChanged attaches the close handlers before selection. With
    /// isActive false the tab is selected but does not take activation.
    /// </summary>
    private void AddDocument(DocumentVM document, bool isActive = true)
    {
        DocumentItems.Add(document);
        document.IsSelected = true;
        document.IsActive = isActive;
    }

    private async Task HandleDocumentStateChangedAsync(DocumentStateChangedMessage message)
    {
        if (message.IsOpen)
        {
            // The optional follow-up runs only after the document is in the collection and
            // selected.
            AddDocument(message.Document);

            if (message.Func != null)
                await message.Func.Invoke();
        }
        else
        {
            // Removal raises CollectionChanged, which detaches the close handlers and retires a
            // serial document's CoTrace session.
            _documentItems.Remove(message.Document);
        }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// All collaborators arrive through dependency injection. The toolkit PowerShell parameter is
    /// accepted but not stored.
    /// </summary>
    public MainWindowVM(Lantevel.Client.Auth.IAuthenticationService authService,
        PELRELOR.Shared.Services.IDialogService dialogService,
        Lantevel.Client.AppData appData,
        PELRELOR.Contracts.AppConfiguration appConfiguration,
        Contracts.Services.IApiService apiService,
        PortMonitor portMonitor,
        Toolkit.ToolKitPowerShell toolKitPowerShell,  // Keep for DI, but don't use directly
        COMPortExplorerVM comPortExplorerVM,
        SessionManagerVM tcpConnectionManager,
        EncoderVM encoderVM,
        AIAssistantVM aIAssistantVM,
        COMPortStealVM stealModeVM,
        CustomizingVM customizingVM,
        MacroDlgVM macroVM,
        NewConnectionDlgVM connectionDlgVM,
        IServiceProvider serviceProvider,
        PELRELOR.Contracts.UI.IAppAssets appAssets,
        ITerminalSessionFactory terminalSessions,
        LoginSessionKeeper loginSession)
    {
        // Only builds the factory. ILoggerService is looked up on the first logger access.
        loggerLazy = new(() => Ioc.Default.GetService<ILoggerService>()?.CreateSystemLogger<MainWindowVM>());
        _authService = authService;
        _loginSession = loginSession;
        this.dialogService = dialogService;
        this.appData = appData;
        _appConfiguration = appConfiguration;
        this.apiService = apiService;
        _serviceProvider = serviceProvider;
        _appAssets = appAssets;
        _terminalSessions = terminalSessions;

        // Store the references
        COMPortExplorer = comPortExplorerVM;
        TcpConnectionManager = tcpConnectionManager;
        Encoder = encoderVM;
        AIAssistantVM = aIAssistantVM;
        StealModeVM = stealModeVM;
        Customizing = customizingVM;
        MacroVM = macroVM;
        ConnectionDlgVM = connectionDlgVM;
        
        // Both are initialized before any dialog that shows them can be opened.
        MacroVM.Initialize();
        Customizing.Initialize();

        // Login and Logout, eg: google connect and logout
        _authService.LoginCompleted += OnLoginCompletedRaised;
        _authService.LogoutCompleted += OnLogoutCompleted;
        // Server-ended logins go through OnLoginEndedByServer, which checks whether a user has
        // signed in again before signing out.
        _loginSession.LoginEndedByServer += OnLoginEndedByServer;
        // Open and Close COM Port events
        COMPortExplorer.PortOpened += SerialPortSelector_PortOpened;
        COMPortExplorer.PortClosed += SerialPortSelector_PortClosed;
        COMPortExplorer.PortErrorFired += SerialPortSelector_PortErrorFired;

        // Show defalut tool window - can migrate to layout manager
        ShowToolWindow(COMPortExplorer, ToolItemState.Idle);
        // Default windows: the port explorer and the connection manager Idle, the encoder Hidden,
        // and the AI assistant Idle.
        ShowToolWindow(TcpConnectionManager, ToolItemState.Idle);
        ShowToolWindow(Encoder, ToolItemState.Hidden);
        ShowToolWindow(aIAssistantVM, ToolItemState.Idle);
        

        // Attached before the start page is added at the end, so the start page also gets its
        // close handlers.
        _documentItems.CollectionChanged += Documents_CollectionChanged;
        // Built after the default tool windows, over the same list.
        DataSenderContainer = new DataSenderContainer(ToolItems);

        // The monitor receives the live document collection, not a copy.
        portMonitor.StartProcessPortMonitor(DocumentItems);

        // Register Messages
        RegisterBasicMessages();
        // Messenger handlers are registered only after the collections exist, since every handler
        // reads DocumentItems.
        RegisterPowerShellToolkitMessages();  // PowerShell terminal message handlers

        // Add default start vm
        AddDocument(new StartVM(Properties.Resource.App_StartPageTitle));

        // This is the last step, so a restored profile updates properties that are already bound.
        // Any failure is only logged.
        CheckExistingAuthentication();

    }

    #endregion



    #region Login and Logout 

    /// <summary>
    /// 이미 인증된 상태면 사용자 프로필을 화면에 복원한다.
    /// </summary>
    private async void CheckExistingAuthentication()
    {
        try
        {
            // When no user is authenticated nothing changes, and the defaults stay: logged out,
            // ads shown.
            if (_authService.IsAuthenticated)
            {
                var user = _authService.CurrentUser;
                UpdateUIWithUserProfile(user);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.LoginLog_SignInStateNotRestored, ex.Message));
        }
    }

    // 이미 지난 로그인 시도의 실패 이벤트는 무시한다.
    private void OnLoginCompletedRaised(object sender, Lantevel.Client.Auth.AuthenticationEventArgs e)
    {
        // Successful logins always pass. A failure is dropped only when the login session marks it
        // as belonging to an earlier attempt.
        if (!e.Success && _loginSession.IsStaleLoginFailure(e))
        {
            return;
        }

        OnLoginCompleted(sender, e);
    }

    [UIThread]
    private void OnLoginCompleted(object sender, Lantevel.Client.Auth.AuthenticationEventArgs e)
    {
        // A failure, or a success without a user, resets the profile UI and broadcasts a null
        // login status.
        if (e.Success && e.User != null)
        {
            LoginCompletedProcess(e.User);
        }
        else
        {
            ResetAuthenticationUI();

            WeakReferenceMessenger.Default.Send(new PELRELOR.ViewModel.Messages.LoginStatusChangedMessage(null));
        }
    }

    [UIThread]
    private void OnLogoutCompleted(object sender, EventArgs e)
    {
        LogoutProcess();
    }

    public void LoginCompletedProcess()
    {
        // Re-applies the last stored login user; a null value makes this a no-op.
        var lastData = appData.LoginUser;

        if (lastData != null)
        {
            LoginCompletedProcess(lastData);
        }
    }

    public void LoginCompletedProcess(UserDto user)
    {
        // The profile is applied before the broadcast, so receivers see IsLogin and the balance
        // already updated.
        UpdateUIWithUserProfile(user);

        WeakReferenceMessenger.Default.Send(new PELRELOR.ViewModel.Messages.LoginStatusChangedMessage(user));
    }

    public void LogoutProcess()
    {
        // Resets the UI, broadcasts a null status and then shows the logout notice. It is shared
        // by the LogoutCompleted event and SignOutThisPcAsync.
        ResetAuthenticationUI();

        WeakReferenceMessenger.Default.Send(new PELRELOR.ViewModel.Messages.LoginStatusChangedMessage(null));

        dialogService.ShowInformation(Properties.Resource.Vm_LogoutTitle, Properties.Resource.Logout);
    }

    private void UpdateUIWithUserProfile(UserDto user)
    {
        // IsLogin is read back from the configuration after the user is stored, so the flag comes
        // from the configuration, not from this method. user must not be null, since it is
        // dereferenced below.
        _appConfiguration.User = user;
        IsLogin = _appConfiguration.IsLogin;
        IsShowAds = false;

        FullName = user.UserName;
        EmailAddress = user.Email;
        PhotoUri = user.PictureUrl;
        Cash = user.Cash;

        // Example: an empty or null PictureUrl leaves PhotoUri empty, which is replaced here with
        // the default image URI.
        if (string.IsNullOrEmpty(PhotoUri))
        {
            PhotoUri = _appAssets.DefaultUserImageUri;
        }
    }

    void ResetAuthenticationUI()
    {
        // Clearing the user first means IsLogin and Cash below show the configuration's signed-out
        // values.
        _appConfiguration.User = null;
        IsLogin = _appConfiguration.IsLogin;
        IsShowAds = true;

        PhotoUri = string.Empty;
        EmailAddress = string.Empty;
        FullName = string.Empty;
        Cash = _appConfiguration.Cash;
    }

    #endregion

    #region PowerShell Toolkit Command Handlers

    private async Task OnGetPowerShellListRequestAsync(PowerShellMessages.GetPowerShellListRequest request)
    {
        try
        {
            // Takes a snapshot with ToList before any await, so documents opened or closed while
            // readiness is checked do not disturb the enumeration.
            var terminals = DocumentItems.OfType<PowerShellTerminalVM>().ToList();
            // Readiness is checked for all terminals at once with WhenAll. With no terminals the
            // reply is a success with an empty list.
            var infos = await Task.WhenAll(terminals.Select(async t =>
            {
                var isReady = await t.IsReadyAsync();
                return new PowerShellMessages.PowerShellTerminalInfo
                {
                    Title = t.Title,
                    IsReady = isReady,
                    IsMarkerInitialized = t.IsMarkerInitialized,
                    Marker = t.SessionMarker
                };
            }));

            request.SetResponse(new PowerShellMessages.PowerShellListResult
            {
                Success = true,
                Terminals = infos.ToList()
            });
        }
        catch (Exception ex)
        {
            request.SetError(ex.Message);
        }
    }

    /// <summary>
    /// Finds the first terminal whose title matches exactly and requires an initialized marker.
    /// Both waits share one deadline measured from startTime. Example: with TimeoutMs 5000, waiting
    /// 3 s for the previous command leaves about 2 s for this one. The final readiness check
    /// decides between a result and a timeout error.
    /// </summary>
    private async void OnExecutePowerShellCommand(object recipient, PowerShellMessages.ExecutePowerShellCommandRequest request)
    {
        try
        {
            var terminal = DocumentItems.OfType<PowerShellTerminalVM>()
                .FirstOrDefault(t => t.Title == request.TerminalTitle);
            if (terminal == null)
            {
                request.SetError($"Terminal '{request.TerminalTitle}' not found");
                return;
            }

            if (!terminal.IsMarkerInitialized)
            {
                request.SetError("Terminal not initialized. Please initialize first.");
                return;
            }

            var startTime = DateTime.Now;

            // 이전 명령이 끝날 때까지 대기
            while (!await terminal.IsReadyAsync()
                   && (DateTime.Now - startTime).TotalMilliseconds < request.TimeoutMs)
            {
                await Task.Delay(100);
            }

            // This is reached whether or not the first wait ended with the terminal ready.
            terminal.ExecuteCommand(request.Command);

            // 명령 완료 대기
            while (!await terminal.IsReadyAsync()
                   && (DateTime.Now - startTime).TotalMilliseconds < request.TimeoutMs)
            {
                await Task.Delay(100);
            }

            if (!await terminal.IsReadyAsync())
            {
                request.SetError("Command execution timeout");
                return;
            }

            var output = terminal.GetLastCommandOutput();
            // The elapsed time includes any wait for the previous command, not just this command's
            // run.
            var elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;

            request.SetResponse(new PowerShellMessages.PowerShellCommandResult
            {
                Success = true,
                Output = output,
                ExecutionTimeMs = elapsedMs
            });
        }
        catch (Exception ex)
        {
            request.SetError(ex.Message);
        }
    }

    private async void OnInitializePowerShell(object recipient, PowerShellMessages.InitializePowerShellRequest request)
    {
        try
        {
            var terminal = DocumentItems.OfType<PowerShellTerminalVM>()
                .FirstOrDefault(t => t.Title == request.TerminalTitle);
            if (terminal == null)
            {
                request.SetError($"Terminal '{request.TerminalTitle}' not found");
                return;
            }

            // An already-initialized terminal answers with its existing marker without running
            // initialization again.
            if (terminal.IsMarkerInitialized)
            {
                request.SetResponse(new PowerShellMessages.InitializePowerShellResult
                {
                    Success = true,
                    Marker = terminal.SessionMarker
                });
                return;
            }

            // Runs with no cancellation. A false result becomes an unsuccessful reply carrying an
            // error message, not a thrown error.
            var initialized = await terminal.InitializeMarkerAsync(CancellationToken.None);

            request.SetResponse(new PowerShellMessages.InitializePowerShellResult
            {
                Success = initialized,
                Marker = terminal.SessionMarker,
                ErrorMessage = initialized ? null : "Failed to initialize marker"
            });
        }
        catch (Exception ex)
        {
            request.SetError(ex.Message);
        }
    }

    private async void OnExecutePowerShellScript(object recipient, PowerShellMessages.ExecutePowerShellScriptRequest request)
    {
        try
        {
            var terminal = DocumentItems.OfType<PowerShellTerminalVM>()
                .FirstOrDefault(t => t.Title == request.TerminalTitle);
            if (terminal == null)
            {
                request.SetError($"Terminal '{request.TerminalTitle}' not found");
                return;
            }

            if (!terminal.IsMarkerInitialized)
            {
                request.SetError("Terminal not initialized. Please initialize first.");
                return;
            }

            // Splits on '\n' and trims each piece, so CRLF scripts work and blank lines are
            // dropped. Example: "a\r\n\r\nb" splits into "a\r", "\r" and "b", trims to "a", "" and
            // "b", and filters to "a" and "b".
            var commands = request.Script
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(cmd => cmd.Trim())
                .Where(cmd => !string.IsNullOrEmpty(cmd))
                .ToList();

            var results = new List<PowerShellMessages.CommandExecutionResult>();
            var totalStartTime = DateTime.Now;
            var cancelled = false;

            foreach (var cmd in commands)
            {
                // Checked before each command. The command that has not been sent is recorded as
                // cancelled and the rest of the script is skipped.
                if (request.CancellationToken.IsCancellationRequested)
                {
                    // Ctrl+C 로 실행 중인 명령 중단
                    terminal.ExecuteCommand("\u0003");
                    await Task.Delay(200);
                    results.Add(new PowerShellMessages.CommandExecutionResult
                    {
                        Command = cmd,
                        Success = false,
                        Output = "Cancelled by user"
                    });
                    break;
                }

                // Waits a single 100 ms for a busy terminal and then sends the command anyway.
                if (!await terminal.IsReadyAsync())
                {
                    await Task.Delay(100);
                }

                var commandStart = DateTime.Now;
                terminal.ExecuteCommand(cmd);

                // The loop ends in one of three ways: the terminal becomes ready, cancellation is
                // requested (stop the script), or the per-command timeout passes (record the
                // output captured so far and go on to the next command). Example: with
                // TimeoutPerCommand 2000, a command still running after 2.1 s gets a failed entry
                // and the next command is sent.
                while (!await terminal.IsReadyAsync())
                {
                    if (request.CancellationToken.IsCancellationRequested)
                    {
                        terminal.ExecuteCommand("\u0003");
                        await Task.Delay(200);
                        results.Add(new PowerShellMessages.CommandExecutionResult
                        {
                            Command = cmd,
                            Success = false,
                            Output = "Cancelled by user"
                        });
                        cancelled = true;
                        break;
                    }

                    if ((DateTime.Now - commandStart).TotalMilliseconds > request.TimeoutPerCommand)
                    {
                        results.Add(new PowerShellMessages.CommandExecutionResult
                        {
                            Command = cmd,
                            Success = false,
                            Output = terminal.GetCapturedOutput()
                        });
                        break;
                    }

                    await Task.Delay(100);
                }

                // Set only by the inner cancellation branch. A per-command timeout breaks only the
                // inner loop, so the script continues.
                if (cancelled)
                {
                    break;
                }

                // A success entry is added only when the terminal reports ready after the wait,
                // with that command's output and timing.
                if (await terminal.IsReadyAsync())
                {
                    results.Add(new PowerShellMessages.CommandExecutionResult
                    {
                        Command = cmd,
                        Success = true,
                        Output = terminal.GetLastCommandOutput(),
                        ExecutionTimeMs = (DateTime.Now - commandStart).TotalMilliseconds
                    });
                }
            }

            // Overall success depends only on cancellation, checked at this moment. Per-command
            // timeouts leave it true, while a token cancelled after the last command makes it
            // false.
            request.SetResponse(new PowerShellMessages.PowerShellScriptResult
            {
                Success = !request.CancellationToken.IsCancellationRequested,
                Results = results,
                TotalExecutionTimeMs = (DateTime.Now - totalStartTime).TotalMilliseconds
            });
        }
        catch (Exception ex)
        {
            request.SetError(ex.Message);
        }
    }

    private async void OnCreatePowerShellTerminal(object recipient, PowerShellMessages.CreatePowerShellTerminalRequest request)
    {
        try
        {
            var terminal = CreatePowerShellTerminal(request.Title);
            // The helper returns null only when the requested title is already taken.
            if (terminal == null)
            {
                request.SetError($"Terminal '{request.Title}' already exists");
                return;
            }

            // 마커 초기화 대기 (최대 약 10초)
            const int maxRetries = 100;
            // Polls every 100 ms and stops as soon as the marker reports initialized. Example: a
            // terminal ready after 300 ms is answered after about three passes.
            for (var retryCount = 0; !terminal.IsMarkerInitialized && retryCount < maxRetries; retryCount++)
            {
                await Task.Delay(100);
            }

            if (!terminal.IsMarkerInitialized)
            {
                request.SetError("Terminal marker initialization timeout");
                return;
            }

            request.SetResponse(new PowerShellMessages.CreatePowerShellTerminalResult
            {
                Success = true,
                Title = terminal.Title,
                IsInitialized = terminal.IsInitialized,
                IsMarkerInitialized = terminal.IsMarkerInitialized,
                Marker = terminal.SessionMarker
            });
        }
        catch (Exception ex)
        {
            request.SetError(ex.Message);
        }
    }

    /// <summary>
    /// Process 기반 PowerShell 터미널 생성 헬퍼 함수
    /// </summary>
    private PowerShellTerminalVM CreatePowerShellTerminal(string requestedTitle)
    {
        // With no title requested, titles are generated at random until one is unused. Example: 42
        // formats with D4 to "PS-0042". A requested title is compared by exact string equality,
        // and a clash returns null instead of renaming.
        string title;

        if (string.IsNullOrEmpty(requestedTitle))
        {
            // 자동 타이틀 생성
            var random = new Random();
            var randomNumber = random.Next(0, 10000);
            var formattedNumber = randomNumber.ToString("D4");
            title = $"PS-{formattedNumber}";

            // 기존 Terminal과 충돌 방지
            while (DocumentItems.OfType<PowerShellTerminalVM>().Any(t => t.Title == title))
            {
                randomNumber = random.Next(0, 10000);
                formattedNumber = randomNumber.ToString("D4");
                title = $"PS-{formattedNumber}";
            }
        }
        else
        {
            title = requestedTitle;
            
            // 지정된 타이틀이 이미 존재하면 null 반환
            if (DocumentItems.OfType<PowerShellTerminalVM>().FirstOrDefault(t => t.Title == title) != null)
            {
                return null;
            }
        }

        // The terminal goes into the documents through AddDocument, so it is selected and active
        // and gets close handlers like any other document.
        var terminal = new PowerShellTerminalVM(title, _terminalSessions);
        
        // Terminal을 Document로 추가 (자동으로 초기화됨)
        AddDocument(terminal);
        return terminal;
    }
    

    #endregion

    #region Implement Event handlers

    /// <summary>
    /// A document that already uses this port is reactivated and reconnected instead of duplicated.
    /// Otherwise a ComHistoryVM is built from the service provider with the port passed explicitly
    /// and added before OperateAsync, so the tab is visible while it starts.
    /// </summary>
    [LoggingOnExceptionAspect]
    private async void SerialPortSelector_PortOpened(object sender, COMPortVM e)
    {
        // 같은 포트를 쓰던 기존 문서가 있으면 새 문서를 만들지 않고 재연결한다.
        var reconnect = SerialPortCommDocumentVM.FindReconnectTarget(DocumentItems, e);
        if (reconnect != null)
        {
            reconnect.IsSelected = true;
            reconnect.IsActive = true;
            await reconnect.ReconnectAsync(e);
            return;
        }

        var vm = ActivatorUtilities.CreateInstance<ComHistoryVM>(_serviceProvider, e);
        AddDocument(vm);
        await vm.OperateAsync();
    }

    /// <summary>
    /// Hands the document list and the closed port to the shared serial-document logic.
    /// </summary>
    [LoggingOnExceptionAspect]
    private void SerialPortSelector_PortClosed(object sender, COMPortVM e)
    {
        SerialPortCommDocumentVM.DisconnectDocumentsAsync(DocumentItems, e);
    }

    // Data send method errors
    [LoggingOnExceptionAspect]
    private void SerialPortSelector_PortErrorFired(object sender, Exception e)
    {
        // Port errors reach the user only as an error dialog showing the exception message.
        dialogService.ShowError(e.Message);
    }

    #endregion

    #region Document Handling

    /// <summary>
    /// New documents get close and close-others handlers. Documents listed in OldItems have their
    /// CoTrace session retired before the handlers are detached. This branch sees only documents in
    /// OldItems, so code that calls Clear retires documents itself first.
    /// </summary>
    [LoggingOnExceptionAspect]
    private void Documents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null && e.NewItems.Count > 0)
        {
            foreach (DocumentVM document in e.NewItems)
            {
                document.CloseRequest += Document_RequestClose;
                document.AllCloseExceptThisRequest += Document_AllCloseExceptThisRequest;
            }
        }

        if (e.OldItems != null && e.OldItems.Count > 0)
        {
            foreach (DocumentVM document in e.OldItems)
            {
                RetireCoTraceDocument(document);
                document.CloseRequest -= Document_RequestClose;
                document.AllCloseExceptThisRequest -= Document_AllCloseExceptThisRequest;
            }
        }
    }

    private async void Document_RequestClose(object sender, EventArgs e)
    {
        // Removal raises CollectionChanged, which retires the document's CoTrace session and
        // detaches this handler.
        _documentItems.Remove(sender as DocumentVM);
        if (sender is DataSenderVM)
        {
            await DataSenderActionAsync(async p =>
            {
                
            });
        }
    }

    /// <summary>
    /// Only serial communication documents own CoTrace sessions; other document types return at
    /// once.
    /// </summary>
    private void RetireCoTraceDocument(DocumentVM document)
    {
        if (document is not SerialPortCommDocumentVM comDocument)
        {
            return;
        }

        // Not awaited. The wrapper watches the task so a failed retirement is logged rather than
        // left unobserved.
        ObserveCoTraceRetirementAsync(
            _coTraceOwners.RetireAsync(comDocument));
    }

    /// <summary>
    /// Awaits one retirement and logs any failure as an error. Exceptions from the logger are
    /// swallowed too, so closing a tab never throws.
    /// </summary>
    private async Task ObserveCoTraceRetirementAsync(Task retirement)
    {
        try
        {
            await retirement;
        }
        catch (Exception ex)
        {
            try
            {
                logger?.LogError(
                    ex,
                    "{Message}",
                    Properties.Resource.CoTraceLog_ClosedTabEndFailed);
            }
            catch (Exception)
            {
                // Logging must never surface from a closed tab.
            }
        }
    }

    private void Document_AllCloseExceptThisRequest(object sender, EventArgs e)
    {
        // The other documents are retired first, from a snapshot taken with ToArray, because the
        // Clear below does not hand them to the OldItems branch of CollectionChanged.
        foreach (var document in _documentItems
            .Where(document => !ReferenceEquals(document, sender))
            .ToArray())
        {
            RetireCoTraceDocument(document);
        }

        // After clearing, only the requesting document is put back.
        _documentItems.Clear();
        _documentItems.Add(sender as DocumentVM);
    }

    // 앱 시작 시 초기화
    public void OpenDefaultDataSender()
    {
        // Opens a string sender only if none is open, and the same test below applies to hex, so
        // repeated calls do not stack duplicates.
        if (!this.DataSenderContainer.AnyStringSenderOpened)
        {
            this.DataSenderContainer.OpenNewDataSender(false); // String
        }

        if (!this.DataSenderContainer.AnyHexSenderOpened)
        {
            DataSenderContainer.OpenNewDataSender(true); // Hex
        }

        LogStartupAppDataRootsIfNeeded();
    }

    /// <summary>
    /// AppData 경로는 Constructor 시점에는 logger 가 resolve 전일 수 있어, 기본 DataSender 를 연 시점에 한 번만 남긴다.
    /// </summary>
    private bool _startupAppDataRootsLogged = false;

    /// <summary>
    /// The flag is set before logging, so the data-folder line is tried at most once per instance,
    /// even if this method is called again or the log call throws.
    /// </summary>
    private void LogStartupAppDataRootsIfNeeded()
    {
        if (_startupAppDataRootsLogged)
            return;

        _startupAppDataRootsLogged = true;
        logger.LogInformation("{Message}", string.Format(CultureInfo.CurrentCulture,
            Properties.Resource.AppLog_DataFolders,
            _appConfiguration.AppDataRoot, _appConfiguration.NewAppDataRoot));
    }

    /// <summary>
    /// Load must finish first, because it fills Items. Saved scripts are then restored one sender
    /// at a time, in list order.
    /// </summary>
    [LoggingOnExceptionAspect]
    public async Task InitDataSendersAsync()
    {
        await DataSenderContainer.Load();
        
        // Initialize saved scripts for all DataSenders after loading
        foreach (var dataSender in DataSenderContainer.Items)
        {
            await dataSender.RestoreSavedScriptAsync();
        }
    }

    /// <summary>
    /// Runs the action in turn on each open tool window that is a DataSenderVM, awaiting each
    /// before moving to the next.
    /// </summary>
    private async Task DataSenderActionAsync(
        Func<DataSenderVM, Task> action)
    {
        foreach (var toolItem in this._toolItems)
        {
            if (toolItem.IsOpen && toolItem is DataSenderVM)
            {
                await action?.Invoke(toolItem as DataSenderVM);
            }
        }
    }

    #endregion

    /// <summary>
    /// Picks the *.log file with the latest last-write time and opens it through the shell with its
    /// default application. Example: of two logs, the one written more recently is chosen. A
    /// missing folder or no log files only writes a console message.
    /// </summary>
    public async Task OpenLatestLogFile(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
        {
            Console.WriteLine("Directory does not exist.");
            return;
        }

        DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);
        FileInfo[] files = dirInfo.GetFiles("*.log");
        var mostRecentFile = files.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();

        if (mostRecentFile != null)
        {
            using (mostRecentFile.OpenText())
            {
                // Process.Start runs on the thread pool, so the shell launch does not block the
                // calling context.
                await Task.Run(() =>
                    Process.Start(new ProcessStartInfo(mostRecentFile.FullName) { UseShellExecute = true }));
            }
        }
        else
        {
            Console.WriteLine("No .log files found in the directory.");
        }
    }

    #region Relay Commands
    
    /// <summary>
    /// Sends a LoginMessage naming the provider, and the login is carried out by whichever
    /// recipient handles it. The weak messenger calls handlers synchronously, so exceptions those
    /// handlers throw during Send reach the catches below.
    /// </summary>
    [RelayCommand]
    private async Task GoogleLogin()
    {
        try
        {
            WeakReferenceMessenger.Default.Send(new LoginMessage { Provider = "Google" });
        }
        catch (OperationCanceledException)
        {
            // 사용자가 로그인 창을 닫는 경우는 취소는 정상동작
            logger.LogInformation("Login was canceled by user");
            dialogService.ShowInformation(Properties.Resource.Vm_LoginCanceledTitle, Properties.Resource.Conn_LoginCanceled);
        }
        catch (Exception ex)
        {
            logger.LogError("Login failed: " + ex.Message);
            dialogService.ShowError(string.Format(Properties.Resource.LoginError, ex.Message));
        }
    }

    [RelayCommand]
    private async Task ShareCOMPortData()
    {
        // A null or whitespace answer ends the command without any message.
        string? url = dialogService.ShowInput(Properties.Resource.ConnectWithUrl, Properties.Resource.Conn_EnterShareUrl, "");

        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // 입력값이 CoTrace 공유 링크로 해석되지 않으면 여기서 차단.
        string sid;
        try
        {
            // Input that does not parse as a share link throws ArgumentException and is reported
            // as an invalid link before any document is created.
            sid = CoTraceGuestSession.ParseSessionId(url);
        }
        catch (ArgumentException)
        {
            dialogService.ShowError(Properties.Resource.CoTraceShareLinkInvalid);
            return;
        }

        try
        {
            // 동일 sid 가 이미 수신 중(LiveChat.Sessions 에 연결된 세션이 있음)이면 재연결하지 않고 안내
            var liveChat = _serviceProvider.GetRequiredService<LiveChatVM>();
            var existing = liveChat.Sessions.FirstOrDefault(s => s.Sid == sid);
            // A session with this sid that exists but is not connected does not block a new share
            // document.
            if (existing?.Realtime?.IsConnected == true)
            {
                dialogService.ShowInformation(Properties.Resource.Vm_SessionTitle,
                    string.Format(CultureInfo.CurrentCulture, Properties.Resource.Vm_AttachedToSharedSession, sid));
                return;
            }

            // The sid, app data, dialog service and service provider are passed explicitly. Any
            // other constructor arguments come from the container.
            var dialog = ActivatorUtilities.CreateInstance<SerialLiveShareVM>(
                _serviceProvider, sid, appData, dialogService, _serviceProvider);

            AddDocument(dialog);
            dialog.IsActive = true;

            // Added before OperateAsync, so the tab exists while the session starts. Failures from
            // here surface as an error dialog.
            await dialog.OperateAsync();
        }
        catch (Exception ex)
        {
            dialogService.ShowError(
                string.Format(CultureInfo.CurrentCulture, Properties.Resource.Conn_SharedSessionOpenFailed, ex.Message));
        }
    }

    [RelayCommand]
    private async Task FacebookLogin()
    {
        try
        {
            // Same flow as GoogleLogin, with a different provider name in the message.
            WeakReferenceMessenger.Default.Send(new LoginMessage { Provider = "Facebook" });
        }
        catch (OperationCanceledException)
        {
            // 사용자가 로그인 창을 닫는 경우는 취소는 정상동작
            logger.LogInformation("Login was canceled by user");
            dialogService.ShowInformation(Properties.Resource.Vm_LoginCanceledTitle, Properties.Resource.Conn_LoginCanceled);
        }
        catch (Exception ex)
        {
            logger.LogError("Login failed: " + ex.Message);
            dialogService.ShowError(string.Format(Properties.Resource.LoginError, ex.Message));
        }
    }

    [RelayCommand]
    private async Task Logout()
    {
        try
        {
            // Errors from ending sessions or signing out are logged and shown, and the command
            // itself does not throw.
            await LogoutAfterCoTraceAsync();
        }
        catch (Exception ex)
        {
            logger.LogError("{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.LogoutError, ex.Message));
            dialogService.ShowError(string.Format(Properties.Resource.LogoutError, ex.Message));
        }
    }

    private Task LogoutAfterCoTraceAsync()
    {
        // Registers existing sessions first, so the account change covers every open serial
        // document's session.
        GetCoTraceSessionsForShutdown();

        // The registry gets both the sign-out step and a factory for the ending overlay, so
        // sign-out is coordinated with the owned CoTrace sessions.
        return _coTraceOwners.RunAccountChangeAsync(
            SignOutThisPcAsync,
            () => SerialPortCommDocumentVM.ShowCoTraceEndingOverlay(
                DocumentItems));
    }

    /// <summary>
    /// Ends the server-side session, then applies the same UI reset, broadcast and notice as the
    /// LogoutCompleted event.
    /// </summary>
    private async Task SignOutThisPcAsync()
    {
        await _loginSession.SignOutAsync();
        OnLogoutCompleted(this, EventArgs.Empty);
    }

    [UIThread]
    private void OnLoginEndedByServer(object sender, EventArgs e)
    {
        if (appData.LoginUser != null)
        {
            // The user signed in again while a slow authenticated request was
            // draining. The coordinator then owns a retryable account change;
            // do not replace its prepare with an immediate sign-out.
            return;
        }

        // Not awaited. EndLoginEndedByServerAsync catches and logs its own failures.
        _ = EndLoginEndedByServerAsync();
    }

    /// <summary>
    /// Runs the sign-out as an account change. signedOut becomes true only if the delegate still
    /// finds no login user and resets the UI. The notice is shown after the account change finishes
    /// and only in that case, so it is skipped when a new sign-in won the race.
    /// </summary>
    private async Task EndLoginEndedByServerAsync()
    {
        bool signedOut = false;
        try
        {
            GetCoTraceSessionsForShutdown();

            // Another owner or a new sign-in may have resolved this account
            // event while we waited. Re-read the state on the final turn,
            // then idempotently land the signed-out UI state.
            await _coTraceOwners.RunAccountChangeAsync(
                () =>
                {
                    if (appData.LoginUser == null)
                    {
                        ResetAuthenticationUI();
                        WeakReferenceMessenger.Default.Send(
                            new LoginStatusChangedMessage(null));
                        signedOut = true;
                    }

                    return Task.CompletedTask;
                },
                () => SerialPortCommDocumentVM.ShowCoTraceEndingOverlay(
                    DocumentItems));
        }
        catch (Exception ex)
        {
            try
            {
                logger?.LogWarning(
                    ex,
                    "{Message}",
                    Properties.Resource.LoginLog_SignOutAfterRejectionFailed);
            }
            catch (Exception)
            {
                // Logging failures are ignored.
            }
        }

        if (signedOut)
        {
            ShowLoginEndedByServer();
        }
    }

    /// <summary>
    /// Shows the server-ended login notice. If the dialog cannot be shown, the signed-out state is
    /// kept and only a warning is logged.
    /// </summary>
    [UIThread]
    private void ShowLoginEndedByServer()
    {
        try
        {
            dialogService.ShowInformation(
                Properties.Resource.Login,
                Properties.Resource.LoginEndedByServer);
        }
        catch (Exception ex)
        {
            // UI owner disappeared during app shutdown. Keep the signed-out
            // state; record the missing notice silently.
            try
            {
                logger?.LogWarning(
                    ex,
                    "{Message}",
                    Properties.Resource.LoginLog_ExpiredNoticeNotShown);
            }
            catch (Exception)
            {
                // Logging failures are ignored.
            }
        }
    }

    #endregion


    #region Open File Commands
    [RelayCommand]
    public void Open()
    {
        // The dialog recipient fills FileFullPath during the synchronous Send. An empty or null
        // path opens nothing.
        FileDialogMessage fileDialogMessage = new FileDialogMessage(FileDialogType.Open, Properties.Resource.SelectFile, "");
        WeakReferenceMessenger.Default.Send(fileDialogMessage);
        if (string.IsNullOrEmpty(fileDialogMessage.FileFullPath)) return;

        Open(fileDialogMessage.FileFullPath);
    }
    [RelayCommand]
    public void OpenFileDiffMode()
    {
        // Each call builds a new selector and passes it to a dialog through the messenger.
        var vm = new FileDiffSelectorVM(_appConfiguration, dialogService);
        WeakReferenceMessenger.Default.Send(new OpenDialogMessage(vm, "PELRELOR"));
    }

    public void Open(string fileFullPath)
    {
        // The file name becomes the tab title. The editor also gets the configured temp-files
        // folder.
        string fileName = Path.GetFileName(fileFullPath);
        var vm = new HexaEditorVM(fileName, _appConfiguration.TempFilesDir, fileFullPath, dialogService);
        AddDocument(vm);
    }

    [RelayCommand]
    public void SaveAs()
    {
        // Only the selected document whose title equals LastActivationWindowTitle and that
        // implements ISaveAsable is saved. If none matches, nothing happens.
        DocumentVM document = _documentItems.FirstOrDefault(s => s.IsSelected == true 
                                                                 && s.Title == LastActivationWindowTitle
                                                                 && (s as ISaveAsable) != null);
        if(document == null) return;

        ((ISaveAsable)document).SaveAsAsync();

        if (document.Title != LastActivationWindowTitle)
        {
            LastActivationWindowTitle = document.Title;
            SaveAsString = string.Format(Properties.Resource.SaveAs, document.Title);
        }
    }

    [RelayCommand]
    public void OpenLegacyLogFolder()
    {
        // The folder commands below follow one pattern: log the path, create it (CreateDirectory
        // also creates missing parents and does nothing if it exists), then ask the view to open
        // it. Only OpenUserDataFolder catches errors and reports them in a dialog.
        string legacyLogPath = _appConfiguration.FileLogDir;

        logger.LogInformation("{Message}",
            string.Format(CultureInfo.CurrentCulture, Properties.Resource.AppLog_LegacyLogFolder, legacyLogPath));

        // 폴더가 없으면 생성
        Directory.CreateDirectory(legacyLogPath);

        // 폴더 열기
        WeakReferenceMessenger.Default.Send(new ViewModel.Message.OpenFolderMessage(legacyLogPath));
    }

    [RelayCommand]
    public void OpenCOMPortLogFolder()
    {
        string comPortLogPath = _appConfiguration.COMPortLogDir;

        logger.LogInformation("{Message}",
            string.Format(CultureInfo.CurrentCulture, Properties.Resource.AppLog_ComPortLogFolder, comPortLogPath));

        // 폴더가 없으면 생성
        Directory.CreateDirectory(comPortLogPath);

        // 폴더 열기
        WeakReferenceMessenger.Default.Send(new ViewModel.Message.OpenFolderMessage(comPortLogPath));
    }

    [RelayCommand]
    public void OpenAIConversationLogFolder()
    {
        string aiLogPath = _appConfiguration.AILogDir;

        logger.LogInformation("{Message}",
            string.Format(CultureInfo.CurrentCulture, Properties.Resource.AppLog_AiLogFolder, aiLogPath));

        // 폴더가 없으면 생성
        Directory.CreateDirectory(aiLogPath);

        // 폴더 열기
        WeakReferenceMessenger.Default.Send(new ViewModel.Message.OpenFolderMessage(aiLogPath));
    }

    [RelayCommand]
    public void OpenTerminalLogFolder()
    {
        string terminalLogPath = _appConfiguration.TerminalLogDir;

        logger.LogInformation("{Message}",
            string.Format(CultureInfo.CurrentCulture, Properties.Resource.AppLog_TerminalLogFolder, terminalLogPath));

        // 폴더가 없으면 생성
        Directory.CreateDirectory(terminalLogPath);

        // 폴더 열기
        WeakReferenceMessenger.Default.Send(new ViewModel.Message.OpenFolderMessage(terminalLogPath));
    }

    /// <summary>Opens the per-user persistent data folder.</summary>
    [RelayCommand]
    public void OpenUserDataFolder()
    {
        // Any failure, including an invalid path, is shown as an error dialog instead of escaping
        // the command.
        try
        {
            var userDataPath = _appConfiguration.UserPersistentRoot;
            logger.LogInformation("{Message}",
                string.Format(CultureInfo.CurrentCulture, Properties.Resource.AppLog_UserDataFolder, userDataPath));
            Directory.CreateDirectory(userDataPath);
            WeakReferenceMessenger.Default.Send(new Message.OpenFolderMessage(userDataPath));
        }
        catch (Exception ex)
        {
            dialogService.ShowError(string.Format(CultureInfo.CurrentCulture,
                Properties.Resource.Vm_UserDataFolderFailed, ex.Message));
        }
    }

    /// <summary>Opens the most recent system log file.</summary>
    [RelayCommand]
    private async Task ViewSystemLog()
    {
        // Reuses OpenLatestLogFile on the system log directory, so it opens the newest *.log
        // there.
        await OpenLatestLogFile(_appConfiguration.SystemLogDir);
    }

    [RelayCommand]
    private async Task AnalysisMapFile()
    {
        FileDialogMessage fileDialogMessage = new FileDialogMessage(FileDialogType.Open, Properties.Resource.SelectFile, "");
        WeakReferenceMessenger.Default.Send(fileDialogMessage);
        if (string.IsNullOrEmpty(fileDialogMessage.FileFullPath)) return;

        var document = new MapFileVM(fileDialogMessage.FileFullPath, dialogService);
        // The document is added only when parsing succeeds. A failed parse leaves no tab open.
        if (await document.ParsingAsync())
        {
            AddDocument(document);
        }
    }
    #endregion


    #region Tool Window Commands
    
    [RelayCommand]
    private void ShowCOMPortExplorer()
    {
        // Toggles, so a second use hides the explorer again.
        ToggleToolWindow(COMPortExplorer);
    }

    [RelayCommand]
    private void ShowSSHExplorer()
    {
        // Always shows the window, so this command never hides the connection manager.
        ShowToolWindow(TcpConnectionManager, ToolItemState.Idle);
    }

    [RelayCommand]
    private void ShowEncoder()
    {
        ToggleToolWindow(Encoder);
    }

    [RelayCommand]
    private void ShowAIAssistant()
    {
        ToggleToolWindow(AIAssistantVM);
    }

    [RelayCommand]
    private void ShowLogManager()
    {
        // Looked up from the container on each use. The instance passed in is the one
        // ToggleToolWindow finds or adds.
        ToggleToolWindow(Ioc.Default.GetService<LogManagerVM>());
    }

    [RelayCommand]
    private void ShowProcessExplorer()
    {
        // A new process-list view model is built for each use, with null as its first argument.
        var processListVm = new PELRELOR.ViewModel.DialogViewModel.ProcessListDlgVM(null,
            _serviceProvider.GetRequiredService<PELRELOR.Contracts.Diagnostics.IProcessCatalog>());
        dialogService.ShowDialog(processListVm, 800, 600, "");
    }

    [RelayCommand]
    private void OpenNewStringSender()
    {
        DataSenderContainer.OpenNewDataSender(hexMode: false);
    }

    [RelayCommand]
    private void OpenNewHexSender()
    {
        DataSenderContainer.OpenNewDataSender(hexMode: true);
    }

    [RelayCommand]
    private void OpenExistingStringSender()
    {
        DataSenderContainer.OpenExistingDataSender(hexMode: false);
    }

    [RelayCommand]
    private void OpenExistingHexSender()
    {
        DataSenderContainer.OpenExistingDataSender(hexMode: true);
    }

    [RelayCommand]
    private void ViewPowerShell()
    {
        // Passing null always asks for a generated title, so a terminal is always created.
        CreatePowerShellTerminal(null);
    }
    
    [RelayCommand]
    private async Task OpenSettings()
    {
        dialogService.ShowDialog(Customizing, 0, 0, "PELRELOR");
    }

    [RelayCommand]
    private async Task OpenMacroSettings()
    {
        dialogService.ShowDialog(MacroVM, 1020, 700, "PELRELOR");
    }

    [RelayCommand]
    private async Task OpenInformation()
    {
        dialogService.ShowDialog(MacroVM, 1020, 700, "PELRELOR");
    }

    [RelayCommand]
    private void OpenNordicDFUTest()
    {
        // Nordic DFU 테스트 창
        dialogService.ShowDialog(Ioc.Default.GetService<NordicDFUTestVM>(), 700, 600, "PELRELOR");
    }

    [RelayCommand]
    private void ShowCreditLog()
    {
        // 크레딧 사용 이력 조회 창
        dialogService.ShowDialog(Ioc.Default.GetService<CreditLogDlgVM>(), 1100, 650,
            Properties.Resource.Vm_CreditUsageLogTitle);
    }

    /// <summary>
    /// Enabled only while logged in. OnIsLoginChanged re-evaluates this whenever IsLogin changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowStore))]
    private void ShowStore()
    {
        dialogService.ShowDialog(Ioc.Default.GetService<StoreDlgVM>(), 700, 900);
    }

    private bool CanShowStore()
    {
        return IsLogin;
    }

    [RelayCommand]
    private void ShowNotProceedReceipt()
    {
        // Same log-create-open pattern as the log-folder commands, applied to the receipts folder.
        string receiptPath = _appConfiguration.ReceiptsDir;

        logger.LogInformation("{Message}",
            string.Format(CultureInfo.CurrentCulture, Properties.Resource.AppLog_ReceiptsFolder, receiptPath));

        // 폴더가 없으면 생성
        Directory.CreateDirectory(receiptPath);

        // 폴더 열기
        WeakReferenceMessenger.Default.Send(new ViewModel.Message.OpenFolderMessage(receiptPath));
    }

    [RelayCommand]
    private void SendFeedback()
    {
        // Only sends the request. Whichever recipient handles the feedback message does the work.
        WeakReferenceMessenger.Default.Send(new DefaultMessage(MessageType.SendFeedback));
    }

    [RelayCommand]
    private void SaveLayout()
    {
        // Only broadcasts the request. The layout is saved by whichever recipient handles the
        // message.
        WeakReferenceMessenger.Default.Send(new SaveLayoutMessage());
    }

    #endregion

    #region Community Board

    /// <summary>
    /// 커뮤니티 게시판을 문서 창으로 연다. 이미 열린 게시판 탭이 있으면
    /// 새로 만들지 않고 활성화만 한다.
    /// </summary>
    [RelayCommand]
    private void OpenCommunityBoard()
    {
        // At most one board tab: the first one found is selected and activated, and a new board is
        // created only when none is open.
        foreach (var document in DocumentItems)
        {
            if (document is CommunityBoardVM)
            {
                document.IsSelected = true;
                document.IsActive = true;
                return;
            }
        }

        var vm = new CommunityBoardVM();
        AddDocument(vm, isActive: true);
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // Retires CoTrace sessions for every open document, from a snapshot, before any handler is
        // detached. The document list itself is left as it is.
        foreach (var document in _documentItems.ToArray())
        {
            RetireCoTraceDocument(document);
        }

        if (_authService != null)
        {
            _authService.LoginCompleted -= OnLoginCompletedRaised;
            _authService.LogoutCompleted -= OnLogoutCompleted;
        }
        // Detached without a null check because the constructor already dereferenced the login
        // session.
        _loginSession.LoginEndedByServer -= OnLoginEndedByServer;

        if (COMPortExplorer != null)
        {
            COMPortExplorer.PortOpened -= SerialPortSelector_PortOpened;
            COMPortExplorer.PortClosed -= SerialPortSelector_PortClosed;
            COMPortExplorer.PortErrorFired -= SerialPortSelector_PortErrorFired;
        }

        _documentItems.CollectionChanged -= Documents_CollectionChanged;

        // If IAuthenticationService inherits IDisposable, check and dispose
        if (_authService is IDisposable disposableAuth)
        {
            disposableAuth.Dispose();
        }
    }

    #endregion
}
