/*
 * Serial-port document view model that owns one COM port, shows its traffic and can host a shared
 * collaboration session for it. The host session is created lazily under a lock. Its Changed event
 * is copied into bindable share properties, and a chat attachment is bound to it. A closed flag,
 * set once by DisposeCoTraceAsync, is checked before and after each awaited share step, and
 * repeated closes reuse a single close task. A background poll spots a port that has gone away,
 * marks the document disconnected and stops sharing; ReconnectAsync rebinds the same document to a
 * port and restarts only the loops that have ended. Ownership of a port is kept in a static weak
 * table, so a closing document closes the port only if no newer document has claimed it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Infrastructure.EventArgs;
using PELRELOR.Infrastructure.Services;
using PELRELOR.Script;
using PELRELOR.Script.Execution;
using PELRELOR.Shared.Services;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using LiteDB;
using Microsoft.Extensions.Logging;
using Lantevel.Client;
using Lantevel.Client.PELRELOR.Dtos;
using Lantevel.IO;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.Collaboration;

namespace PELRELOR.ViewModel.DocumentViewModel
{
    public abstract partial class SerialPortCommDocumentVM : SerialDataDocumentVM,
        ICollaborativeHost,
        IRecipient<COMPortConfigChangedMessage>,
        IRecipient<DocumentBinaryMessage>
    {
        /// <summary>
        /// Subclasses supply the communication loop. OperateAsync starts it and awaits it, and
        /// ReconnectAsync starts a new one only once the previous loop has completed.
        /// </summary>
        protected abstract Task CommAsync();

        /// <summary>
        /// Shows or hides the overlay that signals a shared session is being closed.
        /// </summary>
        internal void ShowCoTraceShutdownOverlay(bool show)
        {
            // Uses the same title and message as the overlay that ExitShare shows while it stops a
            // session.
            if (show) StartOverlay(Properties.Resource.OverlayTitleExiting, Properties.Resource.OverlayMessageExitingSharedSession);
            else ResetOverlay();
        }

        /// <summary>Overlays every hosting document until the returned handle is disposed.</summary>
        public static IDisposable ShowCoTraceEndingOverlay(IEnumerable<DocumentVM> documents)
        {
            // A null sequence throws at once, before any document is overlaid.
            ArgumentNullException.ThrowIfNull(documents);
            // Reads ExistingCoTraceSession rather than CoTraceSession, so no session is created
            // here. Only documents whose host session has a session id are chosen, and they are
            // copied into an array so that Dispose clears exactly the same set.
            SerialPortCommDocumentVM[] hosts = [.. documents.OfType<SerialPortCommDocumentVM>().Where(document => document.ExistingCoTraceSession is CoTraceHostSession { State.SessionId: not null })];
            // Each call goes through SetCoTraceShutdownOverlay, so one document that fails to show
            // the overlay does not stop the rest.
            foreach (SerialPortCommDocumentVM document in hosts) document.SetCoTraceShutdownOverlay(true);
            return new CoTraceEndingOverlay(hosts);
        }

        /// <summary>
        /// Swallows any exception from showing or hiding the overlay, so a failed UI dispatch
        /// cannot break the shutdown sequence that is using it.
        /// </summary>
        private void SetCoTraceShutdownOverlay(bool show)
        {
            try { ShowCoTraceShutdownOverlay(show); }
            catch (Exception) { /* Collaboration shutdown remains authoritative when UI dispatch is gone. */ }
        }

        /// <summary>
        /// Handle returned by ShowCoTraceEndingOverlay; disposing it hides the overlay on every
        /// document it was given.
        /// </summary>
        private sealed class CoTraceEndingOverlay : IDisposable
        {
            private SerialPortCommDocumentVM[]? documents;
            private int _disposed;
            public CoTraceEndingOverlay(SerialPortCommDocumentVM[] documents) => this.documents = documents;
            public void Dispose()
            {
                // Interlocked.Exchange makes Dispose run once even when called from several
                // threads: the first call turns 0 into 1 and clears the overlays, and every later
                // call sees 1 and returns.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                foreach (SerialPortCommDocumentVM document in documents!) document.SetCoTraceShutdownOverlay(false);
            }
        }

        /// <summary>
        /// Guards the decisions to create the session, start a close and start a disconnect stop,
        /// so these never race each other.
        /// </summary>
        private readonly object _coTraceLifetime = new();
        /// <summary>
        /// Null until CoTraceSession is first read. Later reads that must not create a session go
        /// through ExistingCoTraceSession or read this field directly.
        /// </summary>
        private CoTraceHostSession? _coTraceSession;
        private CoTraceChatAttachment? _coTraceChat;
        /// <summary>
        /// Set once per close attempt and shared by all callers of DisposeCoTraceAsync. It is
        /// replaced only if that attempt faulted.
        /// </summary>
        private Task? _coTraceCloseTask;
        /// <summary>
        /// Stop task shared by overlapping disconnect notifications while it is still running.
        /// </summary>
        private Task? _coTraceDisconnectStop;
        /// <summary>
        /// 0 while the document is live. DisposeCoTraceAsync sets it to 1 and nothing resets it,
        /// and the liveness lambdas given to the session and chat read it.
        /// </summary>
        private int _coTraceClosed;
        /// <summary>
        /// Incremented by every OnCoTraceChanged call, so an older call can tell that a newer one
        /// has started.
        /// </summary>
        private int _coTraceNotification;
        /// <summary>
        /// UI dispatcher captured in the constructor; UI() and the session use it to marshal work
        /// onto the UI thread.
        /// </summary>
        private readonly IUiDispatcher _uiContext;
        /// <summary>The collaboration session, if it has already been created.</summary>
        public Control.IPelrelorCoTraceSession? ExistingCoTraceSession => Volatile.Read(ref _coTraceSession);

        /// <summary>
        /// Reading this property creates the session on first use, under the lifetime lock, and
        /// every later read returns the same instance.
        /// </summary>
        public CoTraceHostSession CoTraceSession
        {
            get
            {
                lock (_coTraceLifetime)
                {
                    if (_coTraceSession is null)
                    {
                        _coTraceSession = CreateCoTraceSession();
                        // The handler is subscribed before the chat and the main-window
                        // registration are set up, so state changes they cause already reach
                        // OnCoTraceChanged.
                        _coTraceSession.Changed += OnCoTraceChanged;
                        _coTraceChat = new CoTraceChatAttachment(
                            _coTraceSession,
                            apiService,
                            _uiContext,
                            Title,
                            Ioc.Default.GetService<ToolWindowViewModel.LiveChatVM>(),
                            () => Volatile.Read(ref _coTraceClosed) == 0);
                        // Registration is skipped when no MainWindowVM is registered with the
                        // container, because GetService then returns null.
                        Ioc.Default.GetService<MainWindowVM>()?.RegisterCoTraceOwner(_coTraceSession);
                    }
                    return _coTraceSession;
                }
            }
        }

        /// <summary>
        /// Virtual so subclasses can supply another host session. It receives delegates for the
        /// login check, the port-connected check, the serial-settings reader and the liveness
        /// check. Commands from remote participants are copied to an array and written to the port
        /// on the UI thread, tagged ToSend and with the participant's id, name and role.
        /// </summary>
        protected virtual CoTraceHostSession CreateCoTraceSession()
        {
            return new CoTraceHostSession(
                apiService,
                static sid => new SerialRealtime(sid),
                _uiContext,
                () => appData.LoginUser is not null,
                () => IsPortConnected,
                ReadCoTraceSerialSettings,
                command => UI(() => InputDataToCOMAsync(command.Data.ToArray(), DataProperty.ToSend,
                    new ParticipantItem { Id = command.Id, Name = command.Name, Role = command.Role })),
                PortVM.PortName,
                Title, () => Volatile.Read(ref _coTraceClosed) == 0);
        }

        /// <summary>Built-in serial document reads the configured port owned by this view.</summary>
        private Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest? ReadCoTraceSerialSettings()
        {
            // Builds a new snapshot from the current port on every call, so later settings updates
            // send the values after a configuration change. Parity, stop bits and handshake are
            // sent as their enum names, and baud rate and data bits are cast to uint and byte.
            return new Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest
            {
                PortName = _mainCOMPort.PortName, Baudrate = (uint)_mainCOMPort.BaudRate, Databits = (byte)_mainCOMPort.DataBits,
                Parity = _mainCOMPort.Parity.ToString(), Stopbits = _mainCOMPort.StopBit.ToString(), Handshake = _mainCOMPort.Handshake.ToString()
            };
        }

        /// <summary>
        /// Copies the session state into the share properties. A setter's change handlers, or
        /// another thread, may start a newer notification while this one runs. After each
        /// assignment, IsCurrent compares the counter and the state reference and stops this call
        /// if either has changed, so stale values never overwrite newer ones. For example, call 5
        /// captures state S; if setting ShareMode triggers call 6, the counter reads 6, call 5
        /// returns, and call 6 has already applied its values.
        /// </summary>
        private void OnCoTraceChanged()
        {
            // The field is read once, so every step below works on the same session instance.
            CoTraceHostSession? engine = _coTraceSession;
            if (engine is null)
            {
                return;
            }
            CoTraceState state = engine.State;
            int notification = Interlocked.Increment(ref _coTraceNotification);
            // Both checks are needed: the counter catches a newer notification, and the reference
            // check catches a state change that has not yet raised its own notification.
            bool IsCurrent() => Volatile.Read(ref _coTraceNotification) == notification && ReferenceEquals(engine.State, state);
            share = engine.Realtime;
            ShareMode = state.IsSharing;
            if (!IsCurrent())
            {
                return;
            }
            ShareUrl = state.ShareUrl ?? string.Empty;
            if (!IsCurrent())
            {
                return;
            }
            ShareStartTime = state.IsSharing ? state.StartedAt?.LocalDateTime : null;
            if (!IsCurrent())
            {
                return;
            }
            // The info bar stays visible while sharing, and also while a session id exists but
            // sharing is not active.
            ShowShareInfoBar = state.IsSharing || state.SessionId is not null;
            if (!IsCurrent())
            {
                return;
            }
            ShareInfoBarSeverity = state.IsSharing ? "Success" : "Warning";
            if (!IsCurrent())
            {
                return;
            }
            // The message shows the share URL while sharing and is empty when there is no session.
            // Otherwise it describes the current phase, so a session that has an id but is not
            // sharing shows its phase.
            ShareInfoMessage = state.IsSharing ? state.ShareUrl ?? string.Empty : state.SessionId is null ? string.Empty : DescribeCoTracePhase(state.Phase);
            if (!IsCurrent())
            {
                return;
            }
            if (state.IsSharing && engine.Self is not null)
            {
                // Uses the logged-in user's picture, or the default user image when the picture
                // URL is null or empty.
                engine.Self.IconUrl = string.IsNullOrEmpty(appData.LoginUser?.PictureUrl) ? appAssets.DefaultUserImageUri : appData.LoginUser.PictureUrl;
            }
        }

        /// <summary>
        /// These helpers only forward to CoTracePresentation, keeping the text and settings
        /// conversions in one place.
        /// </summary>
        internal static string DescribeCoTraceStart(CoTraceResult result) => CoTracePresentation.DescribeStart(result);
        internal static string DescribeCoTraceSettings(CoTraceResult result) => CoTracePresentation.DescribeSettings(result);
        internal static string DescribeCoTraceStop(CoTraceResult result) => CoTracePresentation.DescribeStop(result);
        internal static string DescribeCoTracePhase(string phase) => CoTracePresentation.DescribePhase(phase);
        private static CoTraceOptions ToCoTraceOptions(SessionSettingsDto settings) => CoTracePresentation.ToOptions(settings);
        private static CoTraceOptionsPatch ToCoTracePatch(SessionSettingsDto settings) => CoTracePresentation.ToPatch(settings);
        private static SessionSettingsDto ToSessionSettings(CoTraceOptions options) => CoTracePresentation.ToSettings(options);

        /// <summary>Closes this document's shared session; repeated calls share the same close task.</summary>
        public ValueTask DisposeCoTraceAsync()
        {
            TaskCompletionSource? completion = null;
            CoTraceHostSession? engine = null;
            Task pending;
            lock (_coTraceLifetime)
            {
                // The closed flag is set first, inside the lock, so share commands and disconnect
                // stops already in flight bail out at their next check, even before the close has
                // finished.
                Interlocked.Exchange(ref _coTraceClosed, 1);
                // A new close begins only when none exists or the previous one faulted. A running
                // or successful close is handed to every caller, and a faulted one can be retried.
                if (_coTraceCloseTask is null or { IsFaulted: true })
                {
                    if (_coTraceSession is null)
                    {
                        // Without a session nothing needs disposing, so the shared close task is
                        // already complete.
                        _coTraceCloseTask = Task.CompletedTask;
                    }
                    else
                    {
                        // RunContinuationsAsynchronously keeps awaiting callers' continuations
                        // from running inline inside FinishCoTraceDisposalAsync when it sets the
                        // result.
                        completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        engine = _coTraceSession;
                        _coTraceCloseTask = completion.Task;
                    }
                }
                pending = _coTraceCloseTask;
            }
            if (completion is not null)
            {
                // Disposal starts outside the lock and is not awaited here; callers see its
                // outcome through the shared task.
                _ = FinishCoTraceDisposalAsync(engine!, completion);
            }
            return new ValueTask(pending);
        }

        /// <summary>
        /// The session is disposed first, then unsubscribed, then the chat is disposed. If
        /// DisposeAsync throws, the later steps are skipped and the fault goes into the shared
        /// task, so the next DisposeCoTraceAsync call starts a fresh attempt.
        /// </summary>
        private async Task FinishCoTraceDisposalAsync(CoTraceHostSession engine, TaskCompletionSource completion)
        {
            try
            {
                await engine.DisposeAsync();
                engine.Changed -= OnCoTraceChanged;
                _coTraceChat?.Dispose();
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }

        /// <summary>
        /// Stops sharing after the port is lost. It returns a completed task when there is no
        /// session or the document is closing. Overlapping calls share one running stop, and a new
        /// stop can start once the earlier one has finished.
        /// </summary>
        private Task StopCoTraceForDisconnectAsync()
        {
            TaskCompletionSource? completion = null;
            CoTraceHostSession? engine;
            Task pending;
            lock (_coTraceLifetime)
            {
                engine = _coTraceSession;
                if (engine is null || Volatile.Read(ref _coTraceClosed) != 0)
                {
                    return Task.CompletedTask;
                }
                if (_coTraceDisconnectStop is null or { IsCompleted: true })
                {
                    CoTraceState observed = engine.State;
                    // Only a session that has an id, or is still in the "starting" phase, is
                    // stopped; otherwise the call returns at once.
                    if (observed.SessionId is null && observed.Phase != "starting")
                    {
                        return Task.CompletedTask;
                    }
                    completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The stop task is stored before the lock is released, so a concurrent caller
                    // gets this task instead of starting a second stop.
                    _coTraceDisconnectStop = completion.Task;
                }
                pending = _coTraceDisconnectStop;
            }
            if (completion is not null)
            {
                _ = FinishCoTraceDisconnectStopAsync(engine, completion);
            }
            return pending;
        }

        /// <summary>
        /// A failed stop is shown through ExceptionMessage on the UI thread, and the completion is
        /// always set to success in finally, so disconnect callers never see a fault.
        /// </summary>
        private async Task FinishCoTraceDisconnectStopAsync(CoTraceHostSession engine, TaskCompletionSource completion)
        {
            try
            {
                await engine.StopAsync();
            }
            catch (Exception exception)
            {
                try { await UI(() => { ExceptionMessage = exception.Message; return Task.CompletedTask; }); }
                catch (Exception) { /* Dispatcher teardown has already superseded the UI exception state. */ }
            }
            finally
            {
                completion.TrySetResult();
            }
        }

        /// <summary>
        /// Called from Close without being awaited; a close error is sent to ExceptionMessage
        /// instead of escaping, and any error while dispatching it is swallowed.
        /// </summary>
        private async Task CloseCoTraceFromDocumentAsync()
        {
            try
            {
                await DisposeCoTraceAsync();
            }
            catch (Exception exception)
            {
                try { await UI(() => { ExceptionMessage = exception.Message; return Task.CompletedTask; }); }
                catch (Exception) { /* Close has no surviving view to receive this diagnostic. */ }
            }
        }
        /// <summary>
        /// Uses an "as" cast, so it is null when PortVM is not a COMPortVM; most members below
        /// dereference it without a check.
        /// </summary>
        internal COMPortVM _mainCOMPort => PortVM as COMPortVM;
        /// <summary>
        /// A document counts as retired once Close has cancelled cts or session disposal has begun;
        /// the poll, disconnect handling and reconnect selection all skip retired documents.
        /// </summary>
        bool IsDocumentRetired => cts.IsCancellationRequested || Volatile.Read(ref _coTraceClosed) != 0;
        /// <summary>
        /// Subclasses return true to be picked by FindReconnectTarget and rebound to a reconnected
        /// port.
        /// </summary>
        public virtual bool ReconnectsInPlace => false;
        /// <summary>
        /// Needs both the local Connected flag, which disconnect clears and reconnect sets, and the
        /// base class's own port state.
        /// </summary>
        public override bool IsPortConnected => Connected && base.IsPortConnected;
        protected IDialogService DialogService { get; }
        private readonly ComPortDataFormatList _outline = new();
        private readonly ComPortDataFormatList _comPortDataList = new();
        /// <summary>
        /// Cancelled only by Close; here it is used only through IsDocumentRetired.
        /// </summary>
        private readonly CancellationTokenSource cts = new();
        [ObservableProperty]
        private int defaultFontSize = 12;
        [ObservableProperty]
        private bool isCheckedStateButton = true;
        /// <summary>
        /// Starts true, becomes false in OnPortDisconnectedAsync and becomes true again in
        /// ReconnectAsync; the poll reports a loss only while it is true.
        /// </summary>
        [ObservableProperty]
        private bool connected = true;
        [ObservableProperty]
        private string exceptionMessage = string.Empty;
        [ObservableProperty]
        private string testData = string.Empty;
        [ObservableProperty]
        private string shareUrl = string.Empty;
        /// <summary>Whether action buttons are visible when the port is open (before sharing starts).</summary>
        [ObservableProperty]
        private bool showShareActionButtons = true;
        [ObservableProperty]
        private bool shareMode;
        private readonly AppData appData;
        private readonly IApiService apiService;
        private readonly IAppAssets appAssets;
        private Task? _stateCheckTask;
        private Task? _commTask;
        /// <summary>
        /// Title saved before the disconnect suffix was added, so reconnect can restore it; null
        /// when there is nothing to restore.
        /// </summary>
        private string? _titleBeforeDisconnect;
        /// <summary>
        /// Maps each port to the document that last claimed it. ConditionalWeakTable holds its keys
        /// weakly, so an entry does not keep a port alive. PortOwnership makes the check and
        /// removal in ReleasePort atomic.
        /// </summary>
        private static readonly ConditionalWeakTable<COMPortVM, SerialPortCommDocumentVM> PortOwners = new();
        private static readonly object PortOwnership = new();

        protected SerialPortCommDocumentVM(COMPortVM comPort, AppData appData,
            CustomizingVM customizingVM, IApiService apiService, IDialogService dialogService, IAppAssets appAssets) : base(comPort)
        {
            // The document is constructed in host mode before its other state is set.
            HostMode = true;
            this.appAssets = appAssets;
            this.appData = appData;
            this.apiService = apiService;
            DialogService = dialogService;
            _uiContext = UiContextProvider.Current;
            Init();
            // The port is opened here if needed and then claimed, so this document becomes its
            // owner even when another document opened it earlier.
            if (!_mainCOMPort.IsPortOpen)
            {
                _mainCOMPort.Open();
            }
            ClaimPort(_mainCOMPort);
            SaveCOMPortInfoIntoOutline(comPort);
            // Activated last, once the port, ownership and outline are ready.
            IsActive = true;
        }

        /// <summary>
        /// Reads byte 5 as the message id and bytes 3 and 4 as the two other ids. For message id 32
        /// it also reads three floats at offsets 10, 14 and 18, so it needs at least 6 bytes in
        /// general and 22 for that id, or it throws.
        /// </summary>
        private static string ParseMAVLink(byte[] data)
        {
            byte messageId = data[5];
            string packet = $"메시지 ID: {messageId}\n";
            packet += $"시스템 ID: {data[3]}\n";
            packet += $"컴포넌트 ID: {data[4]}\n\n";

            if (messageId == 32)
            {
                float x = BitConverter.ToSingle(data, 10);
                float y = BitConverter.ToSingle(data, 14);
                float z = BitConverter.ToSingle(data, 18);

                packet += "위치:\n";
                packet += $"  X: {x:F2} m\n";
                packet += $"  Y: {y:F2} m\n";
                packet += $"  Z: {z:F2} m\n";
            }

            return packet;
        }

        /// <summary>
        /// Copies the customization settings for word highlighting and input marking, and enables
        /// macros.
        /// </summary>
        private void Init()
        {
            MacroEnabled = true;
            WordHighlight = CustomizingVM.ComHistoryWordHighlight;
            CreateInputMarker = CustomizingVM.MarkingInputData;
        }

        /// <summary>
        /// Rebuilds the seven-entry header (port, baud rate, parity, stop bits, data bits,
        /// handshake and a blank line) and appends it to the data list without clearing the list,
        /// so each configuration change or reconnect adds a new header block after the existing
        /// data.
        /// </summary>
        protected void SaveCOMPortInfoIntoOutline(COMPortVM comport)
        {
            _outline.Clear();
            _outline.Add(new COMPortDataFormat(string.Format(Properties.Resource.ConnectedToComport, comport.PortName) + Environment.NewLine));
            _outline.Add(new COMPortDataFormat(string.Format(CultureInfo.CurrentCulture, Properties.Resource.Vm_PortSummaryBaudRate, comport.BaudRate) + Environment.NewLine));
            _outline.Add(new COMPortDataFormat(string.Format(CultureInfo.CurrentCulture, Properties.Resource.Vm_PortSummaryParity, SerialSettingText.Parity(comport.Parity)) + Environment.NewLine));
            _outline.Add(new COMPortDataFormat(string.Format(CultureInfo.CurrentCulture, Properties.Resource.Vm_PortSummaryStopBits, SerialSettingText.StopBits(comport.StopBit)) + Environment.NewLine));
            _outline.Add(new COMPortDataFormat(string.Format(CultureInfo.CurrentCulture, Properties.Resource.Vm_PortSummaryDataBits, comport.DataBits) + Environment.NewLine));
            _outline.Add(new COMPortDataFormat(string.Format(CultureInfo.CurrentCulture, Properties.Resource.Vm_PortSummaryHandshake, SerialSettingText.Handshake(comport.Handshake)) + Environment.NewLine));
            _outline.Add(new COMPortDataFormat(Environment.NewLine));
            _comPortDataList.AddRange(_outline);
        }

        /// <summary>
        /// Handles configuration changes only for this document's port, matching the port name
        /// case-insensitively. It prints the new header and, only while sharing, sends the updated
        /// settings to the session.
        /// </summary>
        public async void Receive(COMPortConfigChangedMessage message)
        {
            if (!string.Equals(message.ChangedCOMPortProperty.PortName, _mainCOMPort.PortName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            SaveCOMPortInfoIntoOutline(_mainCOMPort);
            // Takes the data from the list's reading point, so the view receives the header block
            // just appended rather than the whole history.
            var data = _comPortDataList.GetComPortFromAt(_comPortDataList.ReadingPoint);
            await PassMessageToViewAsync(data, DataProperty.InitMessage, []);
            if (_coTraceSession?.State.IsSharing != true)
            {
                return;
            }
            try
            {
                await _coTraceSession.UpdateSerialSettingsAsync();
            }
            catch (Exception exception)
            {
                ExceptionMessage = exception.Message;
            }
        }

        [LoggingOnExceptionAspect]
        public async Task OperateAsync()
        {
            try
            {
                await OperateAsync_Source();
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(OperateAsync), ex.Message));
                }
                catch
                {
                }
            }
        }
        private async Task OperateAsync_Source()
        {
            // Waits 100 ms, then starts the port-state poll on the thread pool, pushes the full
            // stored history to the view, and awaits the communication loop, so OperateAsync
            // finishes only when that loop ends.
            await Task.Delay(100);
            _stateCheckTask = Task.Run(StateCheck);

            var initData = _comPortDataList.GetComPortAllData(CustomizingVM.DisplayTimeInfo);
            await PassMessageToViewAsync(initData, DataProperty.InitMessage, ["\r"]);
            _commTask = CommAsync();
            await _commTask;
        }

        [LoggingOnExceptionAspect]
        public async Task ReconnectAsync(COMPortVM port)
        {
            try
            {
                await ReconnectAsync_Source(port);
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(ReconnectAsync), ex.Message));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Rebinds this document to the given port: opens it if needed, claims ownership, clears
        /// the disconnected state and restores the title saved by OnPortDisconnectedAsync.
        /// </summary>
        private async Task ReconnectAsync_Source(COMPortVM port)
        {
            ArgumentNullException.ThrowIfNull(port);
            if (!port.IsPortOpen)
            {
                port.Open();
            }
            PortVM = port;
            ClaimPort(port);
            Connected = true;
            ExceptionMessage = string.Empty;
            if (_titleBeforeDisconnect is not null)
            {
                Title = _titleBeforeDisconnect;
                _titleBeforeDisconnect = null;
            }

            SaveCOMPortInfoIntoOutline(port);
            var initData = _comPortDataList.GetComPortFromAt(_comPortDataList.ReadingPoint);
            await PassMessageToViewAsync(initData, DataProperty.InitMessage, ["\r"]);

            // The poll keeps running after a disconnect, so it is usually still alive here. Only a
            // poll or loop that has finished is restarted, which avoids two copies running at
            // once.
            if (_stateCheckTask is { IsCompleted: true })
            {
                _stateCheckTask = Task.Run(StateCheck);
            }
            if (_commTask is { IsCompleted: true })
            {
                _commTask = CommAsync();
                await _commTask;
            }
        }

        /// <summary>
        /// Does nothing for a retired document or when the serial port is open again. Otherwise it
        /// marks the document disconnected and returns the stop task for any shared session.
        /// </summary>
        public Task OnPortDisconnectedAsync()
        {
            if (IsDocumentRetired || _mainCOMPort?._serialPort?.IsOpen == true)
            {
                return Task.CompletedTask;
            }
            // The Connected guard makes repeated notifications add the title suffix only once.
            // Even so, the session stop runs on every call and overlapping calls share one task.
            if (Connected)
            {
                Connected = false;
                _titleBeforeDisconnect = Title;
                Title = Title + " (" + Properties.Resource.Disconnect + ")";
            }
            return StopCoTraceForDisconnectAsync();
        }

        /// <summary>Notifies every document attached to the port that it has been disconnected.</summary>
        public static Task DisconnectDocumentsAsync(IEnumerable<DocumentVM> documents, COMPortVM port)
        {
            // Notifies every matching document at once; the returned task completes when all their
            // session stops have completed.
            return Task.WhenAll(CoTraceOwnerRegistry.FindSerialDocuments(documents, port)
                .OfType<SerialPortCommDocumentVM>().Select(document => document.OnPortDisconnectedAsync()));
        }

        /// <summary>
        /// Candidates must reconnect in place, must not be retired, and must be either bound to
        /// this same port instance or bound to a port that is now closed. A document already on
        /// this instance is preferred. For example, with document A on port P and document B on a
        /// closed port Q, reconnecting P returns A; without A it returns B; with neither it returns
        /// null.
        /// </summary>
        public static SerialPortCommDocumentVM? FindReconnectTarget(IEnumerable<DocumentVM> documents, COMPortVM port)
        {
            SerialPortCommDocumentVM[] candidates = [.. CoTraceOwnerRegistry.FindSerialDocuments(documents, port)
                .OfType<SerialPortCommDocumentVM>()
                .Where(document => document.ReconnectsInPlace && !document.IsDocumentRetired
                    && (ReferenceEquals(document.PortVM, port) || !document.PortVM.IsPortOpen))];
            return candidates.FirstOrDefault(document => ReferenceEquals(document.PortVM, port)) ?? candidates.FirstOrDefault();
        }

        private async Task StateCheck()
        {
            // Repeats the check until StateCheckLogic returns false.
            while (await StateCheckLogic())
            {
            }
        }

        /// <summary>
        /// Polls every 10 ms. It returns false, ending the poll, when the document is retired, when
        /// the serial port object is gone (after adding the disconnect suffix) or when any
        /// exception occurs.
        /// </summary>
        private async Task<bool> StateCheckLogic()
        {
            try
            {
                await Task.Delay(10);

                if (IsDocumentRetired)
                {
                    return false;
                }

                if (_mainCOMPort?._serialPort == null)
                {
                    Title = Title + " (" + Properties.Resource.Disconnect + ")";
                    return false;
                }

                // Reports a closed port only while Connected is true, so after a disconnect the
                // poll keeps running without repeating the report until a reconnect sets Connected
                // again.
                if (Connected && !_mainCOMPort._serialPort.IsOpen)
                {
                    await UI(() =>
                    {
                        // The disconnect handler runs on the UI thread, and its returned stop task
                        // is not awaited, so the poll does not wait for the session stop.
                        OnPortDisconnectedAsync();
                        return Task.CompletedTask;
                    });
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [RelayCommand]
        [LoggingOnExceptionAspect]
        private async Task ExecuteClear()
        {
            try
            {
                await ExecuteClear_Source();
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(ExecuteClear), ex.Message));
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Clears only after the user confirms in the question dialog.
        /// </summary>
        private async Task ExecuteClear_Source()
        {
            if (!DialogService.ShowQuesion(Properties.Resource.QuestionClear))
            {
                return;
            }
            await ClearMonitorAsync();
        }

        /// <summary>
        /// Clears the view, keeps only the current header in the data list, resets the
        /// received-byte count and redraws the header as received data.
        /// </summary>
        public async Task ClearMonitorAsync()
        {
            Clear.Invoke();
            _comPortDataList.Clear();
            _comPortDataList.AddRange(_outline);
            TotalReceivedBytes = "0";
            await DisplayMessageAsync(_comPortDataList.GetComPortAllData(CustomizingVM.DisplayTimeInfo), DataProperty.Received);
        }

        /// <summary>
        /// Determines share options and has the user confirm before the share request is sent.
        /// Returns null if the user cancels.
        /// </summary>
        private CollaborationSettingsRequest? PrepareShareOptions()
        {
            // While already sharing, the share command only toggles the info bar and sends no
            // request.
            if (ShareMode)
            {
                // Independent of other panes: just reveal/hide the panel.
                ShowShareInfoBar = !ShowShareInfoBar;
                return null;
            }
            // Asks the user to log in when nobody is logged in, then checks again, so a cancelled
            // or failed login ends here.
            if (appData.LoginUser is null)
            {
                LoginDlgVM loginDlgVM = new();
                DialogService.ShowPseudoModalDialog(loginDlgVM, 400, 0, Properties.Resource.Login);
                if (appData.LoginUser is null)
                {
                    return null;
                }
            }
            ShareOptionsDlgVM shareOptionsVM = new();
            DialogService.ShowDialog(shareOptionsVM, 500, 0, Properties.Resource.ShareOptionsTitle);
            // IsConfirmed is nullable; only an explicit true continues.
            if (shareOptionsVM.IsConfirmed != true)
            {
                return null;
            }
            // The request combines the chosen session settings with a snapshot of the current port
            // settings.
            return new CollaborationSettingsRequest
            {
                Settings = shareOptionsVM.ToSessionSettingsDto(),
                Serial = new Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest
                {
                    PortName = _mainCOMPort.PortName,
                    Baudrate = (uint)_mainCOMPort.BaudRate,
                    Databits = (byte)_mainCOMPort.DataBits,
                    Parity = _mainCOMPort.Parity.ToString(),
                    Stopbits = _mainCOMPort.StopBit.ToString(),
                    Handshake = _mainCOMPort.Handshake.ToString()
                }
            };
        }

        [RelayCommand]
        [LoggingOnExceptionAspect]
        public async Task ExecuteShare()
        {
            try
            {
                await ExecuteShare_Source();
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(ExecuteShare), ex.Message));
                }
                catch
                {
                }
            }
        }
        private async Task ExecuteShare_Source()
        {
            // The closed flag is checked before the dialogs, after them and again after the start
            // call, because a dialog can stay open while the document is being closed.
            if (Volatile.Read(ref _coTraceClosed) != 0)
            {
                return;
            }
            var request = PrepareShareOptions();
            if (request is null)
            {
                return;
            }
            if (Volatile.Read(ref _coTraceClosed) != 0)
            {
                return;
            }
            // Overlay signals "starting sharing" so the user knows not to interact with the collaborative UI.
            StartOverlay(Properties.Resource.OverlayTitleStartingShare, Properties.Resource.OverlayMessageNegotiatingSession);
            try
            {
                // The finally block below resets the overlay on every path, including the early
                // return after a close.
                CoTraceResult result = await CoTraceSession.StartAsync(ToCoTraceOptions(request.Settings));
                if (Volatile.Read(ref _coTraceClosed) != 0)
                {
                    return;
                }
                // Already sharing is handled as success so the link creator sees the existing URL instead of an error.
                if (result.Status is "ok" or "already_sharing" && result.State?.IsSharing == true)
                {
                    DialogService.ShowInformation(Properties.Resource.ShareUrlTitle, result.State.ShareUrl ?? string.Empty);
                }
                else
                {
                    DialogService.ShowError(DescribeCoTraceStart(result));
                }
            }
            finally
            {
                ResetOverlay();
            }
        }

        [RelayCommand]
        [LoggingOnExceptionAspect]
        private async Task OpenShareSettings()
        {
            try
            {
                await OpenShareSettings_Source();
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(OpenShareSettings), ex.Message));
                }
                catch
                {
                }
            }
        }
        private async Task OpenShareSettings_Source()
        {
            if (Volatile.Read(ref _coTraceClosed) != 0)
            {
                return;
            }
            // The current settings are read from the session, so the dialog opens with what the
            // session reports rather than local copies.
            CoTraceResult current = await CoTraceSession.GetAsync();
            if (Volatile.Read(ref _coTraceClosed) != 0)
            {
                return;
            }
            // Settings can be edited only for a session that returned "ok", is sharing and has
            // options; otherwise an error is shown.
            if (current.Status != "ok" || current.State?.IsSharing != true || current.State.Options is null)
            {
                DialogService.ShowError(DescribeCoTraceSettings(current));
                return;
            }
            // The settlement mode is locked here, so it keeps the value chosen when sharing
            // started.
            ShareOptionsDlgVM shareOptionsVM = new() { CanEditSettlementMode = false };
            shareOptionsVM.LoadFrom(ToSessionSettings(current.State.Options));
            DialogService.ShowDialog(shareOptionsVM, 500, 0, Properties.Resource.ShareOptionsTitle);
            if (shareOptionsVM.IsConfirmed != true)
            {
                return;
            }
            if (Volatile.Read(ref _coTraceClosed) != 0)
            {
                return;
            }
            CoTraceResult result = await CoTraceSession.ConfigureAsync(
                ToCoTracePatch(shareOptionsVM.ToSessionSettingsDto()));
            if (result.Status != "ok")
            {
                DialogService.ShowError(DescribeCoTraceSettings(result));
            }
        }

        [LoggingOnExceptionAspect]
        [RelayCommand]
        public async Task ExitShare()
        {
            try
            {
                await ExitShare_Source();
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(ExitShare), ex.Message));
                }
                catch
                {
                }
            }
        }
        private async Task ExitShare_Source()
        {
            // Returns without asking when there is neither share mode nor a session id, reading
            // the field so that no session is created.
            if (!ShareMode && _coTraceSession?.State.SessionId is null)
            {
                return;
            }
            if (!DialogService.ShowQuesion(Properties.Resource.QuestionExitSharing))
            {
                return;
            }
            StartOverlay(Properties.Resource.OverlayTitleExiting, Properties.Resource.OverlayMessageExitingSharedSession);
            try
            {
                CoTraceResult stopped = await CoTraceSession.StopAsync();
                // A stop that reports a settlement shows its summary. Other stopped, pending or
                // unconfirmed results are shown as information, and every other status is shown as
                // an error.
                if (stopped.Status == "stopped" && stopped.Settlement is { HasSettlement: true } settlement)
                {
                    string message = CoTracePresentation.DescribeSettlement(settlement);
                    DialogService.ShowInformation(Properties.Resource.Information, message);
                }
                else if (stopped.Status is "stopped" or "settlement_pending" or "stopped_unconfirmed")
                {
                    DialogService.ShowInformation(Properties.Resource.Information, DescribeCoTraceStop(stopped));
                }
                else
                {
                    DialogService.ShowError(DescribeCoTraceStop(stopped));
                }
            }
            finally
            {
                ResetOverlay();
            }
        }

        /// <summary>
        /// Clears the bindable share fields; nothing here touches the session itself.
        /// </summary>
        protected void ResetShareState()
        {
            ShareMode = false;
            ShareUrl = string.Empty;
            ShowShareInfoBar = false;
            ShareStartTime = null;
        }

        [RelayCommand]
        private void Focused()
        {
            // Announces the focus only when automatic selection of the focused document is
            // enabled.
            if (CustomizingVM.AutoSelectFocusedDocument == true)
            {
                WeakReferenceMessenger.Default.Send(new DocumentFocusedMessage(this));
            }
        }

        [LoggingOnExceptionAspect]
        public override async Task SaveAsAsync()
        {
            try
            {
                await SaveAsAsync_Source();
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(SaveAsAsync), ex.Message));
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// WeakReferenceMessenger.Send runs its handlers synchronously, so the file path and the
        /// document text are filled in by the receivers before the write starts.
        /// </summary>
        private async Task SaveAsAsync_Source()
        {
            FileDialogMessage fileDig = new(FileDialogType.Save, Properties.Resource.App_SaveAsDialogTitle, "");
            WeakReferenceMessenger.Default.Send(fileDig);

            DocumentMessage msg = new(this);
            WeakReferenceMessenger.Default.Send(msg);

            await fileDig.FileFullPath.WriteTextAsync(msg.Data);
        }

        /// <summary>
        /// Publishes displayed data to the shared session, but only while sharing, only for
        /// messages sent by this document and only when data is present.
        /// </summary>
        public async void Receive(DocumentBinaryMessage message)
        {
            if (_coTraceSession?.State.IsSharing != true)
            {
                return;
            }
            if (!ReferenceEquals(message.Messenger, this) || message.Data is null || message.Data.Length == 0)
            {
                return;
            }
            // Header messages are not published.
            if (message.DataProp == DataProperty.InitMessage)
            {
                return;
            }
            // User input and macros are published as user data; everything else as serial (COM)
            // data.
            var source = message.DataProp is DataProperty.ToSend or DataProperty.Macro
                ? DataSource.User
                : DataSource.COM;
            try
            {
                // The participant's role and id from the message are passed along with the data,
                // and any failure is shown in ExceptionMessage because this handler is async void.
                await _coTraceSession.PublishAsync(source, message.Data, message.ParticipantRole, message.ParticipantId);
            }
            catch (Exception exception)
            {
                ExceptionMessage = exception.Message;
            }
        }

        [LoggingOnExceptionAspect]
        protected override void Close()
        {
            try
            {
                // Session close starts first and is not awaited; cancelling cts then makes the
                // document count as retired for the poll and for reconnect selection.
                _ = CloseCoTraceFromDocumentAsync();
                cts.Cancel();
                // The port is closed only if this document still owns it or no owner is recorded.
                if (ReleasePort(_mainCOMPort))
                {
                    _mainCOMPort.Close(); // A replacement pane may own the COM port after this old document closes.
                }
                Clear?.Invoke();
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(Close), ex.Message));
                }
                catch
                {
                }
            }
        }

        private void ClaimPort(COMPortVM port)
        {
            // AddOrUpdate replaces any earlier owner, so the most recent claimant wins.
            lock (PortOwnership) PortOwners.AddOrUpdate(port, this);
        }

        /// <summary>
        /// Returns false, leaving the entry in place, when another document owns the port.
        /// Otherwise it removes the entry and returns true, including when no entry exists. For
        /// example, if A claims P and a reconnected B then claims P, closing A returns false and P
        /// stays open for B.
        /// </summary>
        private bool ReleasePort(COMPortVM port)
        {
            lock (PortOwnership)
            {
                if (PortOwners.TryGetValue(port, out SerialPortCommDocumentVM? owner) && !ReferenceEquals(owner, this))
                {
                    return false;
                }
                PortOwners.Remove(port);
                return true;
            }
        }

        protected Task UI(Func<Task> action)
        {
            // Runs the action through the dispatcher captured at construction, so callers on
            // background threads, such as the poll and remote commands, reach the UI thread.
            return _uiContext.InvokeAsync(action);
        }

        [LoggingOnExceptionAspect]
        protected override async Task OnAfterPassBytesToViewAsync(ParticipantItem user, ReadOnlyMemory<byte> bytes, DataProperty dataProperty)
        {
            try
            {
                await OnAfterPassBytesToViewAsync_Source(user, bytes, dataProperty);
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(OnAfterPassBytesToViewAsync), ex.Message));
                }
                catch
                {
                }
            }
        }
        private async Task OnAfterPassBytesToViewAsync_Source(ParticipantItem user, ReadOnlyMemory<byte> bytes, DataProperty dataProperty)
        {
            if (!ShareMode)
            {
                return;
            }
            await Task.CompletedTask;
        }

        /// <summary>Writes data to the COM port and displays it when input display is enabled.</summary>
        [LoggingOnExceptionAspect]
        public async Task InputDataToCOMAsync(ReadOnlyMemory<byte> data, DataProperty dataProperty, ParticipantItem? user = null)
        {
            try
            {
                await InputDataToCOMAsync_Source(data, dataProperty, user);
            }
            catch (Exception ex)
            {
                try
                {
                    var loggerService = Ioc.Default.GetService<ILoggerService>();
                    loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SerialPortCommDocumentVM), nameof(InputDataToCOMAsync), ex.Message));
                }
                catch
                {
                }
            }
        }
        private async Task InputDataToCOMAsync_Source(ReadOnlyMemory<byte> data, DataProperty dataProperty, ParticipantItem? user = null)
        {
            // The bytes are written to the port before anything is displayed, and they are
            // displayed only when input display is enabled.
            await WriteToPortAsync(data.ToArray());
            if (!DisplayInputData)
            {
                return;
            }
            await DisplayDataAsync(data, DataProperty.ToSend, user);
        }
        public override async Task WriteToPortAsync(ReadOnlyMemory<byte> data)
        {
            // Writes straight to the port's base stream with no cancellation token, so a missing
            // serial port object makes this throw.
            await _mainCOMPort._serialPort.BaseStream.WriteAsync(data, CancellationToken.None);
        }

        /// <summary>Relays the input to the shared session while sharing, then writes it to the local port.</summary>
        public override async Task InputDataToPortAsync(ReadOnlyMemory<byte> data)
        {
            ParticipantItem? user = null;
            // While sharing, the input is relayed first and the participant returned by the relay
            // is used to label the displayed data.
            if (_coTraceSession?.State.IsSharing == true)
            {
                try
                {
                    user = await _coTraceSession.RelayLocalCommandAsync(data);
                }
                catch (Exception exception)
                {
                    // Local input remains usable; relay failure is visible but does not cancel the macro thread.
                    ExceptionMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resource.Vm_AlarmRelayFailed, exception.Message);
                }
            }
            // The local write happens whether or not the relay succeeded; after a failed relay the
            // data is written without a participant.
            await InputDataToCOMAsync(data, DataProperty.ToSend, user);
        }
    }
}
