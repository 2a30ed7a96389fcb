using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Terminal;
using PELRELOR.Contracts.UI;
using PELRELOR.Script;
using PELRELOR.Script.Execution;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PELRELOR.Avalonia.ViewModels
{
    public sealed partial class AvaloniaShellVM : ObservableObject, IAsyncDisposable
    {
        /// <summary>
        /// Port names compare case-insensitively on Windows, so "COM3" and "com3" are the same key,
        /// and ordinally elsewhere. Every dictionary, set and lookup over port names in this class
        /// uses this comparer, so they all agree on what counts as the same port.
        /// </summary>
        private static readonly StringComparer SerialPortNameComparer =
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        /// <summary>
        /// Cancelled by PrepareCollaborationShutdownAsync and linked into every join's startup
        /// token, so a shutdown aborts a join that is still in flight. DisposeCollaboration
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource _collaborationShutdown = new();
        /// <summary>
        /// Keyed by reference identity. It remembers the LeaveAsync task started for each guest, so
        /// a repeated shutdown preparation awaits the same leave instead of starting a second one.
        /// It is cleared when a preparation throws, so a later attempt starts fresh leaves.
        /// </summary>
        private readonly Dictionary<LocalCoTraceGuestVM, Task> _guestShutdowns =
            new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// A change to the share URL re-evaluates CanJoinCoTrace, because a blank or
        /// whitespace-only URL disables the join command.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(JoinCoTraceCommand))]
        private string joinShareUrl = string.Empty;
        [ObservableProperty] private string joinStatus = string.Empty;
        /// <summary>
        /// Builds a guest view model from a session id. While it is null, IsCoTraceJoinAvailable is
        /// false and joining throws.
        /// </summary>
        private Func<string, LocalCoTraceGuestVM>? _coTraceGuests;
        /// <summary>
        /// Task of the latest join. While it is not completed, CanJoinCoTrace is false and
        /// JoinCoTraceAsync throws, so at most one join runs at a time; shutdown preparation awaits
        /// it.
        /// </summary>
        private Task<WorkspaceDocumentVM>? _collaborationJoinTask;
        /// <summary>
        /// Set to true only by the first PrepareCollaborationShutdownAsync call and never reset in
        /// this class, so once shutdown begins no new join can start.
        /// </summary>
        private bool _collaborationStopping;
        /// <summary>
        /// Absolute UTC deadline fixed on the first shutdown preparation, so repeated
        /// PrepareShutdownAsync calls and the later guest closes in disposal share one time budget
        /// instead of restarting it. It is reset to null if a preparation throws.
        /// </summary>
        private DateTime? _coTraceShutdownDeadline;
        /// <summary>
        /// A change re-evaluates the join command; the join sets this flag at start and clears it
        /// in its finally block.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(JoinCoTraceCommand))]
        private bool isJoiningCoTrace;

        private readonly LocalPortMonitor _ports;
        private readonly AppConfiguration _configuration;
        private readonly IUiDispatcher _dispatcher;
        private readonly ILoggerService _logs;
        private readonly CustomizingVM _customizing;
        private readonly MacroDlgVM _macros;
        private readonly ITerminalSessionFactory _terminalSessions;
        private readonly ILogger _logger;
        private readonly IDialogService _dialogs;
        /// <summary>
        /// Optional. When null, new connections are not attached to a CoTrace factory,
        /// ConnectSerialPortAsync skips the shutdown-reservation check, and GetOwnedCoTraceSessions
        /// reports only sessions held by connection documents.
        /// </summary>
        private readonly Services.NativeCoTraceSessionFactory? _coTraceFactory;
        private bool _disposed;
        /// <summary>
        /// Last applied value of AutoSelectFocusedDocument. SettingsApplied compares against it so
        /// senders are told to follow the selected document only when the setting turns from off to
        /// on, not on every settings apply.
        /// </summary>
        private bool _lastFollowActiveSenderSetting;
        /// <summary>
        /// Assigned once under _disposeGate and read with Volatile.Read in IsCollaborationStopping,
        /// so a disposal started from another thread is seen by the join checks before
        /// DisposeCoreAsync sets _disposed.
        /// </summary>
        private Task? _disposeTask;
        /// <summary>
        /// Numbers default PowerShell titles. It increments only when no title is requested, and
        /// numbers are not reused after a terminal closes.
        /// </summary>
        private int _consoleNumber;
        /// <summary>
        /// True while ApplyClosedInventorySettings writes settings into an inventory port. During
        /// that time SelectedPortChanged does not copy the port's baud rate back into BaudRate,
        /// targets are not refreshed from the inventory, and CompleteInventorySynchronization keeps
        /// the name independent.
        /// </summary>
        private bool _committingSerialSettings;
        /// <summary>
        /// Incremented on each edit of the connection inputs: port selection, manual name, baud
        /// rate, host, TCP port, profile name and profile selection. Asynchronous work captures it
        /// and compares later; a different value means the user edited inputs meanwhile, so the
        /// result must not overwrite them.
        /// </summary>
        private long _connectionInputRevision;
        /// <summary>
        /// Id of a profile whose selection was cleared because it vanished from Sessions.Profiles.
        /// RestoreProfileSelectionAfterRefresh reselects it if it is back in the list and nothing
        /// else was selected.
        /// </summary>
        private Guid? _profileSelectionToRestore;
        [ObservableProperty] private COMPortVM? selectedPort;
        [ObservableProperty] private WorkspaceDocumentVM? selectedDocument;
        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private LocalConnectionProfile? selectedProfile;
        /// <summary>
        /// Assigned in InitializeSenders, which the constructor calls, so it is non-null once
        /// construction finishes.
        /// </summary>
        private ISenderWorkspaceStore _senderStore;
        /// <summary>
        /// One-shot restore task. EnsureSendersLoadedAsync hands out the same task on every call,
        /// and CreateSender and ScheduleSenderSave require it to be completed.
        /// </summary>
        private Task? _senderLoadTask;
        /// <summary>
        /// True while RestoreSendersCoreAsync runs, so changes made by the restore neither autosave
        /// nor write a half-restored workspace.
        /// </summary>
        private bool _restoringSenders;
        /// <summary>
        /// Set after the final save during disposal; from then on SaveSendersAsync and
        /// ScheduleSenderSave do nothing.
        /// </summary>
        private bool _senderPersistenceStopped;
        /// <summary>
        /// Becomes true only when a restore pass reaches its end without disposal or an exception.
        /// SaveSendersAsync and the final save in disposal require it, so an aborted restore never
        /// writes the in-memory defaults over the stored workspace.
        /// </summary>
        private bool _sendersLoaded;
        /// <summary>
        /// Describes a change the shell itself is making to a sender. SenderStateChanged compares
        /// each notification against it to tell programmatic writes from user edits; it is null
        /// when no such write is in progress.
        /// </summary>
        private ExpectedSenderStateChange? _expectedSenderStateChange;
        /// <summary>
        /// Token for the pending autosave delay. Cancelling it restarts the debounce;
        /// AutoSaveSendersAsync clears the field only if it still holds its own token.
        /// </summary>
        private CancellationTokenSource? _senderSaveDelay;

        /// <summary>
        /// Both parts come from optional constructor parameters, so either can be missing and then
        /// joining is unavailable.
        /// </summary>
        public bool IsCoTraceJoinAvailable =>
            _coTraceGuests is not null && LiveChat is not null;

        /// <summary>
        /// Counts a disposal that has only been requested, through the dispose task, as stopping,
        /// as well as a finished disposal or a started collaboration shutdown.
        /// </summary>
        private bool IsCollaborationStopping =>
            _disposed || _collaborationStopping || Volatile.Read(ref _disposeTask) is not null;

        /// <summary>
        /// Example: with the factory and LiveChat present, no shutdown and no join running, a URL
        /// of "   " still disables the command, while any non-blank text enables it; a completed
        /// previous join task does not block a new one.
        /// </summary>
        private bool CanJoinCoTrace() =>
            IsCoTraceJoinAvailable &&
            !IsCollaborationStopping &&
            _collaborationJoinTask is not { IsCompleted: false } &&
            !string.IsNullOrWhiteSpace(JoinShareUrl);

        private void InitializeCollaboration(Func<string, LocalCoTraceGuestVM>? factory)
        {
            _coTraceGuests = factory;
        }

        /// <summary>
        /// IncludeCancelCommand has the toolkit generate a cancel command that cancels this token,
        /// and the join links it with the shutdown token, so cancelling from the UI ends the join
        /// at its next check.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanJoinCoTrace), IncludeCancelCommand = true)]
        private async Task JoinCoTrace(CancellationToken cancellationToken) =>
            await JoinCoTraceAsync(JoinShareUrl, cancellationToken);

        /// <summary>
        /// Off the UI thread it re-enters itself through the dispatcher. On the UI thread it
        /// validates, records the join task and starts the join without awaiting it. The returned
        /// task completes with the joined or already open document, or with null when the join is
        /// cancelled, fails or finds the session already connected through LiveChat; those outcomes
        /// are reported through JoinStatus.
        /// </summary>
        public Task<WorkspaceDocumentVM> JoinCoTraceAsync(
            string shareUrl,
            CancellationToken cancellationToken = default)
        {
            if (!_dispatcher.CheckAccess())
            {
                return JoinOnUiThreadAsync();
            }
            // These checks run synchronously because this method is not async, so a caller on the
            // UI thread gets the exception directly rather than a faulted task.
            ObjectDisposedException.ThrowIf(IsCollaborationStopping, this);
            if (!IsCoTraceJoinAvailable)
            {
                throw new InvalidOperationException(
                    "CoTrace 참가 서비스가 준비되지 않았습니다.");
            }
            if (_collaborationJoinTask is { IsCompleted: false })
            {
                throw new InvalidOperationException(
                    "현재 CoTrace 세션에 참가하는 중입니다.");
            }
            // RunContinuationsAsynchronously keeps a caller's continuation from running inline
            // inside TrySetResult, that is, inside the watcher before its finally block refreshes
            // the command state.
            var completion = new TaskCompletionSource<WorkspaceDocumentVM>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The task is recorded before the watcher starts, so any CanJoinCoTrace check
            // triggered while the join runs its first synchronous steps already sees a join in
            // progress.
            _collaborationJoinTask = completion.Task;
            // Deliberately not awaited: the watcher catches everything and reports through the
            // completion source, so nothing escapes unobserved.
            _ = WatchCoTraceJoinAsync();
            return completion.Task;

            async Task WatchCoTraceJoinAsync()
            {
                try
                {
                    completion.TrySetResult(
                        await JoinCoTraceCoreAsync(shareUrl, cancellationToken));
                }
                catch (Exception failure)
                {
                    completion.TrySetException(failure);
                }
                finally
                {
                    // Runs after the completion is set, so CanJoinCoTrace sees a completed task
                    // and enables the command again.
                    JoinCoTraceCommand.NotifyCanExecuteChanged();
                }
            }

            // Awaits the UI-thread call inside the dispatcher delegate and copies its result out;
            // result stays null only when the join itself produced null.
            async Task<WorkspaceDocumentVM> JoinOnUiThreadAsync()
            {
                WorkspaceDocumentVM? result = null;
                await _dispatcher.InvokeAsync(async () =>
                    result = await JoinCoTraceAsync(shareUrl, cancellationToken));
                return result!;
            }
        }

        /// <summary>
        /// Runs the join steps in order: reuse a session hosted here, reuse a connected guest
        /// document, skip a session LiveChat already has connected, otherwise create a guest and
        /// document and join. It calls ThrowIfJoinStopping after each step that awaits or raises
        /// property notifications, so a cancel or shutdown that starts meanwhile ends the join at
        /// the next step. It returns a document or null and leaves no half-created guest or
        /// document behind.
        /// </summary>
        private async Task<WorkspaceDocumentVM> JoinCoTraceCoreAsync(
            string shareUrl,
            CancellationToken cancellationToken)
        {
            LocalCoTraceGuestVM? guest = null;
            WorkspaceDocumentVM? document = null;
            // Either the caller's token or the shutdown token cancels the join; the using
            // statement disposes the linked source on every exit path.
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _collaborationShutdown.Token);
            try
            {
                IsJoiningCoTrace = true;
                ThrowIfJoinStopping(startup.Token);
                JoinStatus = Strings.Desk_CoTraceConnecting;
                ThrowIfJoinStopping(startup.Token);
                // An exception from parsing the URL lands in the general catch below and becomes a
                // failure status with a null result.
                var sid = CoTraceGuestSession.ParseSessionId(shareUrl);
                // A connection in this workspace that is already sharing a session with the same
                // id, compared case-insensitively, means the user is joining their own hosted
                // session, so that document is activated and returned instead.
                var ownedDocument = Documents.FirstOrDefault(item =>
                    item.Source is LocalConnectionVM connection &&
                    connection.CoTrace is { State.IsSharing: true } hostedSession &&
                    string.Equals(
                        connection.CoTrace.State.SessionId,
                        sid,
                        StringComparison.OrdinalIgnoreCase));
                if (ownedDocument is not null)
                {
                    Activate(ownedDocument);
                    ThrowIfJoinStopping(startup.Token);
                    JoinStatus = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Strings.Desk_CoTraceAlreadyHostedHere,
                        DesktopPlatform.ThisComputer);
                    return ownedDocument;
                }
                // A guest document for the same id that is still connected is simply activated and
                // returned; a disconnected one is closed first so the join starts from a fresh
                // guest.
                var existingDocument = Documents.FirstOrDefault(item =>
                    item.Source is LocalCoTraceGuestVM existing &&
                    string.Equals(existing.Sid, sid, StringComparison.OrdinalIgnoreCase));
                var existingGuest = existingDocument?.Source as LocalCoTraceGuestVM;
                if (existingGuest is { Connected: true })
                {
                    Activate(existingDocument!);
                    ThrowIfJoinStopping(startup.Token);
                    JoinStatus = Strings.Desk_CoTraceAlreadyOpen;
                    return existingDocument!;
                }
                if (existingDocument is not null)
                    await CloseDocumentAsync(existingDocument);
                ThrowIfJoinStopping(startup.Token);
                // If LiveChat already has a session with this id whose realtime link is connected,
                // only the status is set and null is returned, without creating a guest.
                if (LiveChat!.Sessions.Any(session =>
                        string.Equals(session.Sid, sid, StringComparison.OrdinalIgnoreCase) &&
                        (session.Realtime?.IsConnected ?? false)))
                {
                    JoinStatus = Strings.Desk_CoTraceAlreadyConnected;
                    return null!;
                }
                ThrowIfJoinStopping(startup.Token);
                // Until document is assigned, a failure path disposes this guest directly; after
                // that, the failure paths close the document instead.
                guest = _coTraceGuests!(sid);
                ThrowIfJoinStopping(startup.Token);
                document = new WorkspaceDocumentVM(
                    guest.Title, WorkspaceDocumentKind.Connection, _dispatcher, guest);
                // The document is added before JoinAsync, so it is visible and active while the
                // connection is made.
                AddDocument(document);
                ThrowIfJoinStopping(startup.Token);
                var joined = await guest.JoinAsync(startup.Token);
                // Only "ok" and "already_joined" count as success. Any other status, or a guest
                // that does not report Connected, becomes an exception whose message comes from
                // Describe, which the general catch turns into a failure status.
                var succeeded = joined.Status is "ok" or "already_joined";
                if (!succeeded || !guest.Connected)
                {
                    throw new InvalidOperationException(
                        LocalCoTraceGuestVM.Describe(joined.Status));
                }
                // While JoinAsync awaited, shutdown may have begun or the document may have been
                // closed; the join then closes it and returns null instead of reporting success.
                if (IsCollaborationStopping || !Documents.Contains(document))
                {
                    await CloseDocumentAsync(document);
                    document = null;
                    return null!;
                }
                JoinStatus = Strings.Desk_CoTraceJoined;
                StatusText = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Desk_CoTraceConnectedStatus, guest.Title);
                // The input is cleared only if it still holds the joined URL after trimming, so a
                // different URL typed during the join is kept.
                if (string.Equals(
                    JoinShareUrl.Trim(), shareUrl.Trim(), StringComparison.Ordinal))
                {
                    JoinShareUrl = string.Empty;
                }
                return document;
            }
            catch (OperationCanceledException)
                when (startup.IsCancellationRequested || IsCollaborationStopping)
            {
                // Only a cancellation caused by the linked token or by shutdown lands here; an
                // OperationCanceledException from anywhere else reaches the general catch and
                // shows as a failure.
                JoinStatus = Strings.Desk_CoTraceJoinCanceled;
                if (document is not null)
                    await CloseDocumentAsync(document);
                else if (guest is not null)
                    await guest.DisposeAsync();
                return null!;
            }
            catch (Exception failure)
            {
                // The failure text is built from the exception's Message; whatever was created so
                // far is cleaned up and null is returned rather than rethrowing.
                JoinStatus = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Desk_CoTraceJoinFailedWithReason, failure.Message);
                if (document is not null)
                    await CloseDocumentAsync(document);
                else if (guest is not null)
                    await guest.DisposeAsync();
                return null!;
            }
            finally
            {
                // Reset on every exit, including the early returns for reused documents.
                IsJoiningCoTrace = false;
            }
        }

        /// <summary>
        /// Both cases throw OperationCanceledException, and in both the catch filter in
        /// JoinCoTraceCoreAsync holds, because either the token is cancelled or
        /// IsCollaborationStopping is true, so they are reported as cancellations.
        /// </summary>
        private void ThrowIfJoinStopping(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsCollaborationStopping)
            {
                throw new OperationCanceledException(
                    "CoTrace 참가가 종료 중 취소되었습니다.", cancellationToken);
            }
        }

        /// <summary>
        /// The first call marks collaboration as stopping, disables the join command, cancels the
        /// shutdown token and waits for both the cancellation callbacks and the current join. A
        /// later call only awaits the join still recorded, so repeated shutdown preparations never
        /// cancel twice.
        /// </summary>
        private async Task PrepareCollaborationShutdownAsync()
        {
            if (_collaborationStopping)
            {
                if (_collaborationJoinTask is { } current)
                    await current;
                return;
            }
            _collaborationStopping = true;
            JoinCoTraceCommand.NotifyCanExecuteChanged();
            var cancel = _collaborationShutdown.CancelAsync();
            await Task.WhenAll(cancel, _collaborationJoinTask ?? Task.CompletedTask);
        }

        /// <summary>
        /// Joins check IsCollaborationStopping before linking to this source, and that is already
        /// true when disposal reaches this call.
        /// </summary>
        private void DisposeCollaboration()
        {
            _collaborationShutdown.Dispose();
        }

        /// <summary>
        /// Public entry for connecting a given port object. It must run on the UI thread and
        /// refuses once the CoTrace factory has reserved shutdown. A document whose serial
        /// connection uses the same port name, compared like SerialPortNameComparer and skipping
        /// disposed documents, is reused and reconnected instead of opening a second connection.
        /// </summary>
        public async Task<WorkspaceDocumentVM> ConnectSerialPortAsync(
            COMPortVM port,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(port);
            if (!_dispatcher.CheckAccess())
            {
                throw new InvalidOperationException(
                    "Connect serial devices on the UI thread.");
            }
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_coTraceFactory?.IsShutdownReserved ?? false)
            {
                throw new InvalidOperationException(
                    "The workspace is preparing to close.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            var existing = Documents.FirstOrDefault(document =>
                !document.IsDisposed &&
                document.Source is LocalConnectionVM connection &&
                connection.ConnectionKind == LocalConnectionKind.Serial &&
                string.Equals(connection.PortVM.PortName, port.PortName, comparison));
            if (existing?.Source is LocalConnectionVM current)
            {
                // A disconnected existing connection that holds a different COMPortVM object takes
                // the caller's settings first, so the reconnect uses them; a connected one keeps
                // its current settings.
                if (!current.Connected &&
                    current.PortVM is COMPortVM live &&
                    !ReferenceEquals(live, port))
                {
                    live.SetCOMPortProperty(port.GetCOMPortProperty());
                }
                await ReconnectDocumentAsync(existing, current, cancellationToken);
                return existing;
            }
            // The new connection wraps the caller's port object itself, unlike ConnectSerialAsync,
            // which builds a new COMPortVM from the resolved settings.
            return await OpenConnectionAsync(
                new LocalConnectionVM(
                    port, _configuration, _logs, _customizing, _macros, _dispatcher),
                cancellationToken);
        }

        /// <summary>
        /// Combines the CoTrace sessions held by connection documents with those the factory
        /// reports, removing duplicates by reference since one session can appear in both lists.
        /// </summary>
        public IReadOnlyList<IPelrelorCoTraceSession> GetOwnedCoTraceSessions() =>
            Documents
                .Select(document => document.Source)
                .OfType<LocalConnectionVM>()
                .Select(connection => connection.CoTrace)
                .OfType<IPelrelorCoTraceSession>()
                .Concat(_coTraceFactory?.GetOwnedSessions() ??
                    Array.Empty<CoTraceHostSession>())
                .Distinct<IPelrelorCoTraceSession>(ReferenceEqualityComparer.Instance)
                .ToArray();

        public COMPortExplorerVM PortExplorer { get; }
        public EncoderVM Encoder { get; }
        public OutputVM Output { get; }
        public LiveChatVM LiveChat { get; }
        public LocalDataSenderVM Sender { get; }
        public LocalDataSenderVM HexSender { get; }
        public CustomizingVM Customizing => _customizing;
        public MacroDlgVM Macros => _macros;
        public LocalSessionManagerVM Sessions { get; }
        public LocalLogCatalogVM Logs { get; }
        public OnlineAccountVM Account { get; }
        public bool IsPowerShellSupported => _terminalSessions.IsSupported;
        public string DataDirectory => _configuration.AppDataRoot;
        public string PlatformDescription => RuntimeInformation.OSDescription;

        /// <summary>
        /// Hands every sender the current connection-capable document sources and the selected one.
        /// Each sender's TargetSelectionRevision is read before the loop, and followSelection
        /// applies to a sender only if that revision is unchanged when its turn comes, so a target
        /// picked during the loop is not overridden by following the selection.
        /// </summary>
        private void UpdateSenderConnections(bool followSelection = false)
        {
            if (_disposed) return;
            foreach (var (sender, revision) in Senders
                .Select(item => (item, item.TargetSelectionRevision))
                .ToArray())
            {
                sender.SetConnections(
                    Documents.Select(d => d.Source).OfType<IConnectedSerialDocument>(),
                    SelectedDocument?.Source as IConnectedSerialDocument,
                    followSelection &&
                        _customizing.AutoSelectFocusedDocument &&
                        sender.TargetSelectionRevision == revision,
                    _customizing.AutoSelectFocusedDocument);
            }
        }

        /// <summary>
        /// Only changes of Connected matter. The event can arrive off the UI thread, so the refresh
        /// is posted to the dispatcher in that case.
        /// </summary>
        private void ConnectionChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(LocalConnectionVM.Connected)) return;
            if (_dispatcher.CheckAccess())
            {
                UpdateSenderConnections();
                return;
            }
            _dispatcher.Post(() => UpdateSenderConnections());
        }

        /// <summary>
        /// A lost connection logs its exception message, or the shared ConnectionClosed text when
        /// the message is empty; an ordinary disconnect logs only the port name. Nothing is logged
        /// after disposal.
        /// </summary>
        private void ConnectionEnded(object? sender, bool lost)
        {
            if (_disposed || sender is not LocalConnectionVM connection) return;
            var name = connection.PortVM.PortName;
            Log(lost
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Shell_LogConnectionLost,
                    name,
                    string.IsNullOrEmpty(connection.ExceptionMessage)
                        ? PELRELOR.ViewModel.Properties.Resource.ConnectionClosed
                        : connection.ExceptionMessage)
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Shell_LogDisconnected,
                    name));
        }

        /// <summary>
        /// Applies changed settings on the UI thread: follow-selection for senders, display
        /// settings on documents and presentation preferences on senders. Apply checks _disposed on
        /// each iteration so a disposal that starts mid-loop stops it, and works on snapshots,
        /// skipping documents that were disposed or removed meanwhile.
        /// </summary>
        private void SettingsApplied(object? sender, EventArgs args)
        {
            if (_dispatcher.CheckAccess())
            {
                Apply();
                return;
            }
            _dispatcher.Post(Apply);

            void Apply()
            {
                if (_disposed) return;
                // The previous and current values decide: off to on gives true; on to on, on to
                // off and off to off give false, so senders are told to follow the selection only
                // when the option is switched on.
                var followEnabled =
                    !_lastFollowActiveSenderSetting && _customizing.AutoSelectFocusedDocument;
                _lastFollowActiveSenderSetting = _customizing.AutoSelectFocusedDocument;
                UpdateSenderConnections(followEnabled);
                foreach (var document in Documents.ToArray())
                {
                    if (_disposed) return;
                    if (!document.IsDisposed && Documents.Contains(document))
                        ApplyPresentation(document, defaults: false);
                }
                foreach (var item in Senders.ToArray())
                {
                    if (_disposed) return;
                    item.Common.ApplyPresentationPreferences(
                        _customizing.SmokeEffect, _customizing.DataSenderWordHighlight);
                }
            }
        }

        /// <summary>
        /// Display settings are always reapplied. The per-document starting choices below are set
        /// only when defaults is true, on add and at initialization, so a later settings change
        /// does not undo choices the user made on an open document.
        /// </summary>
        private void ApplyPresentation(WorkspaceDocumentVM document, bool defaults)
        {
            document.EchoSentData = _customizing.EchoSentData;
            document.TranscriptFontSize =
                _customizing.GetTranscriptFontSize(document.IsPowerShell);
            document.MonitorWordHighlight = _customizing.ComHistoryWordHighlight;
            document.MonitorForegroundArgb = _customizing.GetEditorForegroundArgb();
            document.MonitorSelectionArgb = _customizing.GetEditorSelectionArgb();
            if (!defaults) return;
            document.CreateInputMarker = _customizing.MarkingInputData;
            document.AppendNewLine = _customizing.DefaultAppendNewLine;
            // Output following defaults on only for connection and PowerShell documents, and only
            // when the setting asks for it.
            document.FollowOutput =
                (document.IsConnection || document.IsPowerShell) &&
                _customizing.DefaultFollowOutput;
        }

        /// <summary>
        /// Reacts only to BaudRate changes of the selected port. The value is copied into the
        /// shell's BaudRate only while that port is still the effective target, no commit is
        /// writing into it, and it is not live. Example: with ManualPortName "COM5" and COM3
        /// selected, a baud change on COM3 is ignored.
        /// </summary>
        private void SelectedPortChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(COMPortVM.BaudRate)) return;
            if (_dispatcher.CheckAccess())
            {
                SyncBaudRate();
                return;
            }
            _dispatcher.Post(SyncBaudRate);

            void SyncBaudRate()
            {
                if (!_disposed &&
                    !_committingSerialSettings &&
                    SelectedPort is { } selected &&
                    ReferenceEquals(sender, selected) &&
                    SerialPortNameComparer.Equals(
                        GetEffectiveSerialPortName(), selected.PortName) &&
                    !IsLiveSerialTarget(selected))
                {
                    BaudRate = selected.BaudRate;
                }
            }
        }

        /// <summary>
        /// Close tasks started from document events, which cannot await; DisposeCoreAsync awaits
        /// what remains.
        /// </summary>
        private readonly HashSet<Task> _closing = new();
        private readonly object _disposeGate = new();
        /// <summary>
        /// Per port name, a detached COMPortVM holding the settings the shell will connect with.
        /// Entries are created on demand, updated by commits and profiles, and closed during
        /// disposal.
        /// </summary>
        private readonly Dictionary<string, COMPortVM> _serialSettingsTargets =
            new(SerialPortNameComparer);
        /// <summary>
        /// Names whose target settings must win over the inventory port's own values because the
        /// user, a profile or a live connection set them. Names not in the set have their target
        /// refreshed from the closed inventory port; a name is removed when the inventory port is
        /// synced to match the target.
        /// </summary>
        private readonly HashSet<string> _independentSerialSettings =
            new(SerialPortNameComparer);

        public ObservableCollection<WorkspaceDocumentVM> Documents { get; } = new();
        [ObservableProperty] private string statusText = Strings.Shell_StatusReady;
        [ObservableProperty] private string manualPortName = string.Empty;
        [ObservableProperty] private int baudRate = 115200;
        [ObservableProperty] private string tcpHost = "127.0.0.1";
        [ObservableProperty] private int tcpPort = 9000;
        [ObservableProperty] private string profileName = string.Empty;
        /// <summary>
        /// Turned off when the store says it cannot save or a restore throws; all sender saving
        /// then stops for the rest of the session.
        /// </summary>
        private bool _canSaveSenders = true;
        /// <summary>
        /// Count of user edits per registered sender. Restore leaves senders with a nonzero count
        /// alone, and ApplySenderEntry stops as soon as the count moves.
        /// </summary>
        private readonly Dictionary<LocalDataSenderVM, long> _senderEditRevisions = new();
        /// <summary>
        /// The most recent autosave; disposal awaits it before the final save.
        /// </summary>
        private Task _senderAutoSave = Task.CompletedTask;
        public ObservableCollection<LocalDataSenderVM> Senders { get; } = new();

        /// <summary>
        /// The order matters: the follow-selection baseline is taken before any settings event can
        /// arrive, HexSender is configured before InitializeSenders attaches its change handlers so
        /// those values do not count as edits, and the start page is added last so it becomes the
        /// selected document.
        /// </summary>
        public AvaloniaShellVM(
            LocalPortMonitor ports,
            COMPortExplorerVM explorer,
            EncoderVM encoder,
            OutputVM output,
            AppConfiguration configuration,
            IUiDispatcher dispatcher,
            ILoggerService logs,
            CustomizingVM customizing,
            MacroDlgVM macros,
            ITerminalSessionFactory terminalSessions,
            LocalDataSenderVM sender,
            LocalSessionManagerVM sessions,
            LocalLogCatalogVM logCatalog,
            IDialogService dialogs,
            Services.NativeCoTraceSessionFactory? coTraceFactory = null,
            OnlineAccountVM? account = null,
            ISenderWorkspaceStore? senderStore = null,
            LiveChatVM? liveChat = null,
            Func<string, LocalCoTraceGuestVM>? coTraceGuests = null)
        {
            _ports = ports;
            PortExplorer = explorer;
            Encoder = encoder;
            Output = output;
            _configuration = configuration;
            _dispatcher = dispatcher;
            _logs = logs;
            _customizing = customizing;
            _macros = macros;
            _terminalSessions = terminalSessions;
            _lastFollowActiveSenderSetting = customizing.AutoSelectFocusedDocument;
            Sender = sender;
            Sessions = sessions;
            Logs = logCatalog;
            _dialogs = dialogs;
            _coTraceFactory = coTraceFactory;
            // Account and LiveChat come from optional parameters with the null-forgiving operator,
            // so they hold null when not supplied; the join path guards LiveChat through
            // IsCoTraceJoinAvailable.
            Account = account!;
            LiveChat = liveChat!;
            InitializeCollaboration(coTraceGuests);
            _customizing.Applied += SettingsApplied;
            _logger = logs.CreateSystemLogger<AvaloniaShellVM>();

            HexSender = new LocalDataSenderVM(
                dispatcher,
                dialogs,
                configuration);
            HexSender.Common.HexMode = true;
            HexSender.Common.SendWithCR = false;
            HexSender.Common.SendWithLF = false;
            HexSender.Common.Title = PELRELOR.ViewModel.Properties.Resource.HexSender;
            HexSender.Common.OriginalTitle = HexSender.Common.Title;
            InitializeSenders(senderStore);

            PortExplorer.PortOpened += PortOpened;
            PortExplorer.PortErrorFired += PortError;
            _ports.ErrorOccurred += PortError;
            // The start page has no source and is added before customizing settings are loaded;
            // InitializeAsync reapplies its defaults once they are.
            AddDocument(new WorkspaceDocumentVM(
                PELRELOR.ViewModel.Properties.Resource.App_StartPageTitle,
                WorkspaceDocumentKind.Welcome,
                dispatcher,
                null));
        }

        /// <summary>
        /// A non-blank manual name wins after trimming, otherwise the selected port's name,
        /// otherwise null. Example: ManualPortName " COM7 " gives "COM7" even when COM3 is
        /// selected.
        /// </summary>
        private string? GetEffectiveSerialPortName() =>
            string.IsNullOrWhiteSpace(ManualPortName)
                ? SelectedPort?.PortName
                : ManualPortName.Trim();

        /// <summary>
        /// A port is live when its own object is open or any connected document uses a port of the
        /// same name. Settings of live ports are neither pushed into the shell inputs nor
        /// overwritten by them.
        /// </summary>
        private bool IsLiveSerialTarget(COMPortVM port) =>
            port.IsPortOpen ||
            Documents.Any(document =>
                document.Source is LocalConnectionVM { Connected: true } connection &&
                connection.PortVM is COMPortVM livePort &&
                SerialPortNameComparer.Equals(livePort.PortName, port.PortName));

        /// <summary>
        /// Prefers the SelectedPort object when names match, so the instance bound in the UI is
        /// used rather than another inventory object with the same name.
        /// </summary>
        private COMPortVM? FindInventorySerialPort(string name) =>
            SelectedPort is { } selected &&
            SerialPortNameComparer.Equals(selected.PortName, name)
                ? selected
                : PortExplorer.AllPorts.FirstOrDefault(port =>
                    SerialPortNameComparer.Equals(port.PortName, name));

        /// <summary>
        /// Validates the inputs and returns the settings target for the effective port name. On
        /// first use of a name it seeds a target from an open connection's settings, else the
        /// inventory port's, else defaults carrying the name; a known target is refreshed from a
        /// closed inventory port unless the name is independent. The current BaudRate is then
        /// written in. Example: inventory COM3 at 9600 and BaudRate 115200 give a target at 115200
        /// and mark COM3 independent.
        /// </summary>
        private COMPortVM ResolveSerialSettingsTarget()
        {
            var name = GetEffectiveSerialPortName();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException(
                    Strings.Shell_SelectOrEnterSerialPort);
            }
            if (BaudRate <= 0)
            {
                throw new InvalidOperationException(
                    Strings.Shell_BaudRateMustBePositive);
            }

            var inventory = FindInventorySerialPort(name);
            if (!_serialSettingsTargets.TryGetValue(name, out var target))
            {
                var connection = Documents
                    .Select(document => document.Source)
                    .OfType<LocalConnectionVM>()
                    .FirstOrDefault(connection =>
                        connection.PortVM is COMPortVM &&
                        SerialPortNameComparer.Equals(
                            connection.PortVM.PortName, name));
                // An existing connection's settings come first, so reconnecting matches what that
                // document used before.
                var settings = connection?.PortVM is COMPortVM selected
                    ? selected.GetCOMPortProperty()
                    : inventory?.GetCOMPortProperty() ??
                        new COMPortProperty { PortName = name };
                target = CreateSerialSettingsTarget(name, settings);
                _serialSettingsTargets.Add(name, target);
                // Without an inventory port, or with a live one, there is nothing to sync from, so
                // the target starts out independent.
                if (inventory is null || IsLiveSerialTarget(inventory))
                    _independentSerialSettings.Add(name);
            }
            else if (inventory is { } closedInventory &&
                        !IsLiveSerialTarget(closedInventory) &&
                        !_independentSerialSettings.Contains(name) &&
                        !_committingSerialSettings)
            {
                target.SetCOMPortProperty(closedInventory.GetCOMPortProperty());
            }

            target.BaudRate = BaudRate;
            if (inventory is null ||
                IsLiveSerialTarget(inventory) ||
                inventory.BaudRate != BaudRate)
            {
                _independentSerialSettings.Add(name);
            }
            return target;
        }

        /// <summary>
        /// Creates a detached COMPortVM for the name; if applying the settings throws, the object
        /// is closed before the exception propagates.
        /// </summary>
        private static COMPortVM CreateSerialSettingsTarget(
            string name,
            COMPortProperty settings)
        {
            var target = new COMPortVM(name);
            try
            {
                target.SetCOMPortProperty(settings);
                return target;
            }
            catch
            {
                target.Close();
                throw;
            }
        }

        /// <summary>
        /// Field-by-field copy taken before the commit is posted to the dispatcher, so later
        /// changes to the source object do not change what is committed.
        /// </summary>
        private static COMPortProperty CopySerialSettings(COMPortProperty settings) =>
            new()
            {
                PortName = settings.PortName,
                BaudRate = settings.BaudRate,
                DataBits = settings.DataBits,
                Parity = settings.Parity,
                StopBits = settings.StopBits,
                Handshake = settings.Handshake,
            };

        /// <summary>
        /// Marks a commit in progress around the write, so the port's resulting BaudRate event is
        /// ignored by SelectedPortChanged. The previous flag value is restored rather than cleared,
        /// so nested calls keep the outer commit marked.
        /// </summary>
        private void ApplyClosedInventorySettings(
            COMPortVM port,
            COMPortProperty settings)
        {
            var wasCommitting = _committingSerialSettings;
            _committingSerialSettings = true;
            try { port.SetCOMPortProperty(settings); }
            finally { _committingSerialSettings = wasCommitting; }
        }

        /// <summary>
        /// Called after a closed inventory port was synced to the target. If no input changed since
        /// revision was captured and no outer commit is running, target and inventory agree and the
        /// name stops being independent; otherwise it stays independent. Example: revision 12
        /// captured and still 12 removes the name; 13 keeps it.
        /// </summary>
        private void CompleteInventorySynchronization(string name, long revision)
        {
            if (_disposed) return;
            if (!_committingSerialSettings && revision == _connectionInputRevision)
                _independentSerialSettings.Remove(name);
            else
                _independentSerialSettings.Add(name);
        }

        /// <summary>
        /// Writes the backing field directly, skipping OnBaudRateChanged, so neither the revision
        /// nor the target changes; the caller raises the notification when this returns true.
        /// </summary>
        private bool CommitSerialBaud(int value)
        {
            var changed = BaudRate != value;
            baudRate = value;
            return changed;
        }

        /// <summary>
        /// Writes backing fields directly so the generated change handlers do not run; ApplyProfile
        /// bumps the revision, moves the SelectedPortChanged subscription and raises the
        /// notifications itself.
        /// </summary>
        private void CommitSerialProfileInputs(COMPortVM selected, LocalConnectionProfile profile)
        {
            selectedPort = selected;
            profileName = profile.Name;
            manualPortName = profile.PortName;
            baudRate = profile.BaudRate;
        }

        private void CommitTcpProfileInputs(LocalConnectionProfile profile)
        {
            profileName = profile.Name;
            tcpHost = profile.Host;
            tcpPort = profile.Port;
        }

        /// <summary>
        /// Consumes the pending id, then reselects the profile only if nothing else is selected and
        /// it is back in the list. It writes the backing field to skip OnSelectedProfileChanged,
        /// which would reapply the profile's inputs, and raises the notification by hand.
        /// </summary>
        private void RestoreProfileSelectionAfterRefresh()
        {
            var id = _profileSelectionToRestore;
            _profileSelectionToRestore = null;
            if (_disposed || SelectedProfile is not null || id is null) return;
            var profile = Sessions.Profiles.FirstOrDefault(p => p.Id == id.Value);
            if (profile is null) return;
            selectedProfile = profile;
            OnPropertyChanged(nameof(SelectedProfile));
        }

        /// <summary>
        /// Takes settings applied in the port editor. CommitSnapshot ignores ports that are neither
        /// the effective port nor already known, validates, bumps the revision, stores the settings
        /// in the target and marks the name independent. It updates BaudRate without side effects
        /// when the port is the effective one, syncs a closed SelectedPort of that name, and raises
        /// the BaudRate notification last. Failures are reported, not thrown.
        /// </summary>
        private void SerialSettingsCommitted(
            COMPortProperty settings)
        {
            var snapshot = CopySerialSettings(settings);
            if (_dispatcher.CheckAccess())
            {
                CommitSnapshot();
                return;
            }
            _dispatcher.Post(CommitSnapshot);

            void CommitSnapshot()
            {
                if (_disposed) return;
                var name = snapshot.PortName;
                if (string.IsNullOrWhiteSpace(name)) return;
                var selected = SerialPortNameComparer.Equals(
                    GetEffectiveSerialPortName(), name);
                if (!selected && !_serialSettingsTargets.ContainsKey(name)) return;

                try
                {
                    // Data bits outside 5 to 8 or an undefined parity, stop-bits or handshake
                    // value rejects the commit before anything changes. Example: DataBits 9
                    // reports the invalid-settings message and leaves the target as it was.
                    if (snapshot.BaudRate <= 0 ||
                        snapshot.DataBits is < 5 or > 8 ||
                        !Enum.IsDefined(snapshot.Parity) ||
                        !Enum.IsDefined(snapshot.StopBits) ||
                        !Enum.IsDefined(snapshot.Handshake))
                    {
                        throw new InvalidDataException(
                            Strings.Shell_InvalidSerialSettings);
                    }
                    // The revision is bumped before the writes and captured afterwards, so
                    // CompleteInventorySynchronization only sees edits made after this commit.
                    _connectionInputRevision++;
                    if (_serialSettingsTargets.TryGetValue(name, out var target))
                        target.SetCOMPortProperty(snapshot);
                    else
                        _serialSettingsTargets.Add(name,
                            CreateSerialSettingsTarget(name, snapshot));
                    _independentSerialSettings.Add(name);
                    var baududChanged =
                        selected && CommitSerialBaud(snapshot.BaudRate);
                    var revision = _connectionInputRevision;
                    var port = SelectedPort;
                    if (port is not null &&
                        SerialPortNameComparer.Equals(port.PortName, name) &&
                        !IsLiveSerialTarget(port))
                    {
                        ApplyClosedInventorySettings(port, snapshot);
                        CompleteInventorySynchronization(name, revision);
                    }
                    if (!_disposed && baududChanged)
                        OnPropertyChanged(nameof(BaudRate));
                }
                catch (Exception failure)
                {
                    Report(failure);
                }
            }
        }

        /// <summary>
        /// Opens the port editor on the resolved target. The Applied handler removes itself on its
        /// first call, so only the first apply from this editor is committed, and it is also
        /// removed if showing the dialog throws. Nothing happens while busy or after disposal.
        /// </summary>
        public void ConfigureSerialTarget()
        {
            if (_disposed || IsBusy) return;
            try
            {
                var target = ResolveSerialSettingsTarget();
                var editor = new ConfigureComportVM(target);
                EventHandler? applied = null;
                applied = (_, _) =>
                {
                    editor.Applied -= applied;
                    if (!_disposed)
                    {
                        SerialSettingsCommitted(target.GetCOMPortProperty());
                    }
                };
                editor.Applied += applied;
                try { _dialogs.ShowDialog(editor, 400, 420, ""); }
                catch
                {
                    editor.Applied -= applied;
                    throw;
                }
            }
            catch (Exception failure)
            {
                Report(failure);
            }
        }

        /// <summary>
        /// Loads state in order: sender restore, customizing settings, default presentation for
        /// documents created before the settings were available, macros, profiles, then the port
        /// monitor with a refresh, then the log catalog. It checks _disposed after each await and
        /// stops there.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_disposed) return;
            await EnsureSendersLoadedAsync();
            if (_disposed) return;
            await _customizing.EnsureLoadedAsync();
            if (_disposed) return;
            foreach (var document in Documents)
                ApplyPresentation(document, defaults: true);
            await _macros.EnsureLoadedAsync();
            if (_disposed) return;
            await Sessions.EnsureLoadedAsync();
            if (_disposed) return;
            _ports.Start();
            await RefreshPortsAsync();
            if (_disposed) return;
            await Logs.RefreshAsync();
            if (_disposed) return;
            Log(Strings.Shell_LogWorkspaceReady);
        }

        /// <summary>
        /// Refreshes the port inventory and shows the port count. Failures are reported while the
        /// shell is alive; after disposal they are swallowed.
        /// </summary>
        [RelayCommand]
        private async Task RefreshPortsAsync()
        {
            if (_disposed) return;
            try
            {
                await _ports.RefreshAsync();
                StatusText = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Shell_StatusSerialPortCount, PortExplorer.AllPorts.Count);
            }
            catch (Exception failure) when (!_disposed)
            {
                Report(failure);
            }
            catch (Exception) when (_disposed) { }
        }

        /// <summary>
        /// Connects the effective serial port. IsBusy blocks re-entry until the attempt ends. A
        /// document already using that port name is reused, taking the resolved settings if it is
        /// disconnected; otherwise a new COMPortVM is built from the settings, separate from both
        /// the target and the inventory port, and given the inventory's caption, device id and USB
        /// flag.
        /// </summary>
        [RelayCommand]
        private async Task ConnectSerialAsync()
        {
            if (_disposed || IsBusy) return;
            IsBusy = true;
            LocalConnectionVM? connection = null;
            try
            {
                var settings = ResolveSerialSettingsTarget().GetCOMPortProperty();
                var name = settings.PortName;
                var existing = Documents.FirstOrDefault(d =>
                    d.Source is LocalConnectionVM c &&
                    SerialPortNameComparer.Equals(c.PortVM.PortName, name));
                if (existing is not null)
                {
                    connection = (LocalConnectionVM)existing.Source;
                    if (!connection.Connected &&
                        connection.PortVM is COMPortVM live)
                    {
                        live.SetCOMPortProperty(settings);
                    }
                    await ReconnectDocumentAsync(existing, connection);
                    return;
                }
                var target = CreateSerialSettingsTarget(name, settings);
                var inventory = FindInventorySerialPort(name);
                if (inventory is not null)
                {
                    target.Caption = inventory.Caption;
                    target.DeviceId = inventory.DeviceId;
                    target.IsUsb = inventory.IsUsb;
                }
                connection = new LocalConnectionVM(
                    target, _configuration, _logs, _customizing, _macros, _dispatcher);
                await OpenConnectionAsync(connection);
            }
            catch (Exception failure)
            {
                // Passing the connection lets Report describe the failure with its port name.
                Report(failure, connection);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task ConnectTcpAsync()
        {
            if (_disposed || IsBusy) return;
            IsBusy = true;
            LocalConnectionVM? connection = null;
            try
            {
                var host = TcpHost.Trim();
                var hostName = host.Contains(':') ? $"[{host}]" : host;
                var identity = $"tcp://{hostName}:{TcpPort}";
                var existing = Documents.FirstOrDefault(d =>
                    d.Source is LocalConnectionVM c && c.PortVM.PortName == identity);
                if (existing is not null)
                {
                    connection = (LocalConnectionVM)existing.Source;
                    await ReconnectDocumentAsync(existing, connection);
                    return;
                }
                connection = new LocalConnectionVM(
                    host, TcpPort, _configuration, _logs, _customizing, _macros, _dispatcher);
                await OpenConnectionAsync(connection);
            }
            catch (Exception failure)
            {
                Report(failure, connection);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Takes ownership of the connection: it is disposed if the shell is already disposed or
        /// attaching to the CoTrace factory throws, and its document is closed if connecting fails.
        /// ExceptionDispatchInfo rethrows the original exception with its stack trace intact.
        /// </summary>
        private async Task<WorkspaceDocumentVM> OpenConnectionAsync(
            LocalConnectionVM connection,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                await connection.DisposeAsync();
                throw new ObjectDisposedException(nameof(AvaloniaShellVM));
            }
            try
            {
                _coTraceFactory?.Attach(connection);
            }
            catch (Exception failure)
            {
                await connection.DisposeAsync();
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            var document = new WorkspaceDocumentVM(
                connection.Title, WorkspaceDocumentKind.Connection, _dispatcher, connection);
            AddDocument(document);
            try
            {
                await ConnectDocumentAsync(document, connection, cancellationToken);
                return document;
            }
            catch (Exception failure)
            {
                await CloseDocumentAsync(document);
                ExceptionDispatchInfo.Capture(failure).Throw();
                throw;
            }
        }

        /// <summary>
        /// Activates the document first, so the user sees it even when it is already connected, and
        /// connects only if it is not.
        /// </summary>
        private async Task ReconnectDocumentAsync(
            WorkspaceDocumentVM document,
            LocalConnectionVM connection,
            CancellationToken cancellationToken = default)
        {
            Activate(document);
            if (!connection.Connected)
                await ConnectDocumentAsync(document, connection, cancellationToken);
        }

        /// <summary>
        /// If the shell was disposed or the document closed while connecting, no status or log line
        /// is written.
        /// </summary>
        private async Task ConnectDocumentAsync(
            WorkspaceDocumentVM document,
            LocalConnectionVM connection,
            CancellationToken cancellationToken = default)
        {
            await connection.ConnectAsync(cancellationToken);
            if (_disposed || !Documents.Contains(document)) return;
            StatusText = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Shell_StatusConnected, connection.PortVM.PortName);
            Log(StatusText);
        }

        /// <summary>
        /// An async void event handler, so every failure must be caught here or it would escape to
        /// the synchronization context. After disposal, the port that was handed over is closed
        /// because no document will own it. Existing documents are matched by ordinal port name.
        /// </summary>
        private async void PortOpened(object? sender, COMPortVM port)
        {
            LocalConnectionVM? connection = null;
            try
            {
                if (_disposed)
                {
                    port.Close();
                    return;
                }
                var existing = Documents.FirstOrDefault(d =>
                    d.Source is LocalConnectionVM c && c.PortVM.PortName == port.PortName);
                if (existing is not null)
                {
                    connection = (LocalConnectionVM)existing.Source;
                    await ReconnectDocumentAsync(existing, connection);
                    return;
                }
                connection = new LocalConnectionVM(
                    port, _configuration, _logs, _customizing, _macros, _dispatcher);
                await OpenConnectionAsync(connection);
            }
            catch (Exception failure)
            {
                Report(failure, connection);
            }
        }

        /// <summary>
        /// Always posts, even on the UI thread, and checks _disposed when the post runs rather than
        /// when the error arrives.
        /// </summary>
        private void PortError(object? sender, Exception exception) =>
            _dispatcher.Post(() =>
            {
                if (!_disposed)
                {
                    Report(exception);
                }
            });

        /// <summary>
        /// Clears the selection and name through backing fields, so OnSelectedProfileChanged
        /// neither applies nor records a restore. It bumps the revision once and drops any pending
        /// restore, so a save still in flight will not reselect its profile, and raises
        /// notifications only for values that changed.
        /// </summary>
        [RelayCommand]
        private void NewProfile()
        {
            if (_disposed) return;
            var profileChanged = SelectedProfile is not null;
            var nameChanged = !string.IsNullOrEmpty(ProfileName);
            _connectionInputRevision++;
            _profileSelectionToRestore = null;
            selectedProfile = null;
            profileName = string.Empty;
            if (profileChanged) OnPropertyChanged(nameof(SelectedProfile));
            if (!_disposed && nameChanged) OnPropertyChanged(nameof(ProfileName));
        }

        /// <summary>
        /// Saving reuses the selected profile's id only when that profile is serial, so saving
        /// serial settings while a TCP profile is selected creates a new profile. The revision
        /// passed on is captured before the save awaits.
        /// </summary>
        [RelayCommand]
        private async Task SaveSerialProfileAsync()
        {
            if (_disposed) return;
            try
            {
                var settings = ResolveSerialSettingsTarget().GetCOMPortProperty();
                var profile = new LocalConnectionProfile
                {
                    Id = SelectedProfile?.Kind == LocalConnectionKind.Serial
                        ? SelectedProfile.Id : Guid.NewGuid(),
                    Name = ProfileName,
                    Kind = LocalConnectionKind.Serial,
                    PortName = settings.PortName,
                    BaudRate = settings.BaudRate,
                    DataBits = settings.DataBits,
                    Parity = settings.Parity,
                    StopBits = settings.StopBits,
                    Handshake = settings.Handshake
                };
                await SaveProfileAsync(profile, _connectionInputRevision);
            }
            catch (Exception failure)
            {
                Report(failure);
            }
        }

        /// <summary>
        /// Same id rule as the serial save: the selected id is kept only for a TCP profile,
        /// otherwise a new id is created.
        /// </summary>
        [RelayCommand]
        private async Task SaveTcpProfileAsync()
        {
            if (_disposed) return;
            try
            {
                var profile = new LocalConnectionProfile
                {
                    Id = SelectedProfile?.Kind == LocalConnectionKind.Tcp
                        ? SelectedProfile.Id : Guid.NewGuid(),
                    Name = ProfileName,
                    Kind = LocalConnectionKind.Tcp,
                    Host = TcpHost,
                    Port = TcpPort
                };
                await SaveProfileAsync(profile, _connectionInputRevision);
            }
            catch (Exception failure)
            {
                Report(failure);
            }
        }

        /// <summary>
        /// After the store saves, the saved profile is looked up by id; First throws if it is
        /// missing, and the caller reports that. If the inputs are unchanged since the save began,
        /// the saved profile is selected, which reapplies its values; otherwise only a selection
        /// lost while the list refreshed is restored.
        /// </summary>
        private async Task SaveProfileAsync(LocalConnectionProfile profile, long inputRevision)
        {
            await Sessions.SaveAsync(profile);
            if (_disposed) return;
            var saved = Sessions.Profiles.First(p => p.Id == profile.Id);
            if (inputRevision == _connectionInputRevision) SelectedProfile = saved;
            else RestoreProfileSelectionAfterRefresh();
            if (_disposed) return;
            StatusText = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Shell_StatusProfileSaved, saved.Name);
        }

        /// <summary>
        /// After deleting, the inputs are reset through NewProfile only if the deleted profile is
        /// still selected; NewProfile also drops any pending restore of it.
        /// </summary>
        [RelayCommand]
        private async Task DeleteProfileAsync()
        {
            if (_disposed || SelectedProfile is not { } profile) return;
            try
            {
                await Sessions.DeleteAsync(profile.Id);
                if (!_disposed && SelectedProfile?.Id == profile.Id)
                    NewProfile();
            }
            catch (Exception failure)
            {
                Report(failure);
            }
        }

        /// <summary>
        /// Writes the profile into the inputs, then reuses the ordinary connect commands, which
        /// read those inputs. The inputs are applied even if a connect is already busy and the
        /// command then returns at once.
        /// </summary>
        [RelayCommand]
        private async Task ConnectProfileAsync()
        {
            if (_disposed || SelectedProfile is not { } profile) return;
            ApplyProfile(profile);
            if (profile.Kind == LocalConnectionKind.Serial)
            {
                await ConnectSerialAsync();
            }
            else
            {
                await ConnectTcpAsync();
            }
        }

        /// <summary>
        /// TCP profiles write name, host and port. Serial profiles store their settings in the
        /// port's target and mark it independent so the profile's values win, select the inventory
        /// port of that name or null, move the SelectedPortChanged subscription by hand because the
        /// backing field skips OnSelectedPortChanged, sync a closed inventory port, and raise
        /// notifications only for changed values once the shell is still alive.
        /// </summary>
        private void ApplyProfile(LocalConnectionProfile profile)
        {
            if (profile.Kind == LocalConnectionKind.Tcp)
            {
                var nameChanged =
                    !string.Equals(ProfileName, profile.Name, StringComparison.Ordinal);
                var hostChanged =
                    !string.Equals(TcpHost, profile.Host, StringComparison.Ordinal);
                var portChanged = TcpPort != profile.Port;
                CommitTcpProfileInputs(profile);
                _connectionInputRevision++;
                if (nameChanged) OnPropertyChanged(nameof(ProfileName));
                if (!_disposed && hostChanged) OnPropertyChanged(nameof(TcpHost));
                if (!_disposed && portChanged) OnPropertyChanged(nameof(TcpPort));
                return;
            }
            var settings = new COMPortProperty
            {
                PortName = profile.PortName,
                BaudRate = profile.BaudRate,
                DataBits = profile.DataBits,
                Parity = profile.Parity,
                StopBits = profile.StopBits,
                Handshake = profile.Handshake
            };
            if (_serialSettingsTargets.TryGetValue(profile.PortName, out var target))
                target.SetCOMPortProperty(settings);
            else
                _serialSettingsTargets.Add(profile.PortName,
                    CreateSerialSettingsTarget(profile.PortName, settings));
            _independentSerialSettings.Add(profile.PortName);
            var explorerPort = PortExplorer.AllPorts.FirstOrDefault(p =>
                SerialPortNameComparer.Equals(p.PortName, profile.PortName));
            var selectionChanged = !ReferenceEquals(SelectedPort, explorerPort);
            var nameChanged2 = !string.Equals(ProfileName, profile.Name, StringComparison.Ordinal);
            var manualChanged = !string.Equals(
                ManualPortName, profile.PortName, StringComparison.Ordinal);
            var baudChanged = BaudRate != profile.BaudRate;
            // Detaching from the old selection and attaching to the new one here mirrors what
            // OnSelectedPortChanged does for ordinary selection changes.
            if (selectionChanged && SelectedPort is not null)
                SelectedPort.PropertyChanged -= SelectedPortChanged;
            CommitSerialProfileInputs(explorerPort, profile);
            _connectionInputRevision++;
            if (selectionChanged && explorerPort is not null)
                explorerPort.PropertyChanged += SelectedPortChanged;
            var revision = _connectionInputRevision;
            if (explorerPort is not null && !IsLiveSerialTarget(explorerPort))
            {
                ApplyClosedInventorySettings(explorerPort, settings);
                CompleteInventorySynchronization(profile.PortName, revision);
            }
            if (_disposed) return;
            if (nameChanged2) OnPropertyChanged(nameof(ProfileName));
            if (selectionChanged) OnPropertyChanged(nameof(SelectedPort));
            if (manualChanged) OnPropertyChanged(nameof(ManualPortName));
            if (baudChanged) OnPropertyChanged(nameof(BaudRate));
        }

        [RelayCommand(CanExecute = nameof(IsPowerShellSupported))]
        private void OpenPowerShell()
        {
            OpenPowerShellDocument();
        }

        /// <summary>
        /// Opens a terminal document titled "PowerShell 1", "PowerShell 2" and so on, or with the
        /// trimmed requested title. The counter moves even if that title is already open and the
        /// method throws. A terminal that is not initialized after its restart command is reported,
        /// but its document stays open.
        /// </summary>
        public WorkspaceDocumentVM OpenPowerShellDocument(string? requestedTitle = null)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!IsPowerShellSupported)
                throw new PlatformNotSupportedException(
                    "이 플랫폼의 PowerShell 실행 백엔드는 아직 지원하지 않습니다.");
            var title = string.IsNullOrWhiteSpace(requestedTitle)
                ? $"PowerShell {++_consoleNumber}"
                : requestedTitle.Trim();
            if (Documents.Any(document =>
                    document.Source is PowerShellTerminalVM &&
                    document.Title == title))
                throw new InvalidOperationException(
                    $"'{title}' 터미널이 이미 열려 있습니다.");
            var terminal = new PowerShellTerminalVM(
                title, _terminalSessions, _logs.CreateTerminalLogger(title));
            var document = new WorkspaceDocumentVM(
                title, WorkspaceDocumentKind.PowerShell, _dispatcher, terminal);
            AddDocument(document);
            terminal.RestartCommand.Execute(null);
            if (!terminal.IsInitialized)
                Report(new InvalidOperationException(
                    Strings.Shell_PowerShellStartFailed));
            return document;
        }

        /// <summary>
        /// The contents are appended before the document is added and the document is read-only;
        /// its title is the file name and FileName keeps the full path.
        /// </summary>
        public WorkspaceDocumentVM OpenTextFile(string path, string contents)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var document = new WorkspaceDocumentVM(
                Path.GetFileName(path), WorkspaceDocumentKind.TextFile, _dispatcher, null)
            { FileName = path, IsReadOnly = true };
            document.AppendText(contents);
            AddDocument(document);
            return document;
        }

        /// <summary>
        /// If the shell is disposed while the file opens, the file is disposed and null returned
        /// instead of a document.
        /// </summary>
        public async Task<WorkspaceDocumentVM> OpenBinaryFileAsync(
            string path, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var file = await PagedBinaryFileVM.OpenAsync(
                path, _dispatcher, 1024, cancellationToken);
            if (_disposed)
            {
                await file.DisposeAsync();
                return null!;
            }
            var document = new WorkspaceDocumentVM(
                file.Title, WorkspaceDocumentKind.BinaryFile, _dispatcher, file)
            { FileName = file.SourcePath };
            AddDocument(document);
            return document;
        }

        /// <summary>
        /// Returns null without adding a document if the shell was disposed while the map loaded.
        /// </summary>
        public async Task<WorkspaceDocumentVM> OpenMapFileAsync(
            string path, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var map = await MapAnalysisVM.OpenAsync(path, cancellationToken);
            if (_disposed) return null!;
            var document = new WorkspaceDocumentVM(
                map.Title, WorkspaceDocumentKind.MapFile, _dispatcher, map)
            { FileName = map.SourcePath, IsReadOnly = true };
            AddDocument(document);
            return document;
        }

        /// <summary>
        /// The title combines the two file names through the resource format. As with binary files,
        /// a comparison that finishes after disposal is disposed and null is returned.
        /// </summary>
        public async Task<WorkspaceDocumentVM> OpenBinaryDiffAsync(
            string leftPath,
            string rightPath,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var compare = await PagedBinaryDiffVM.OpenAsync(
                leftPath, rightPath, _dispatcher, 1024, cancellationToken);
            if (_disposed)
            {
                await compare.DisposeAsync();
                return null!;
            }
            var title = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                PELRELOR.ViewModel.Properties.Resource.BinaryDiff_Title,
                Path.GetFileName(compare.LeftPath),
                Path.GetFileName(compare.RightPath));
            var document = new WorkspaceDocumentVM(
                title, WorkspaceDocumentKind.BinaryDiff, _dispatcher, compare)
            { IsReadOnly = true };
            AddDocument(document);
            return document;
        }

        /// <summary>
        /// Default presentation is applied before the document is shown. Every handler attached
        /// here is detached in CloseDocumentAsync, and activation makes the new document the
        /// selected one.
        /// </summary>
        private void AddDocument(WorkspaceDocumentVM document)
        {
            ApplyPresentation(document, defaults: true);
            if (document.Source is IConnectedSerialDocument connectedSource)
            {
                connectedSource.PropertyChanged += ConnectionChanged;
            }
            if (document.Source is LocalConnectionVM connection)
            {
                connection.ConnectionClosed += ConnectionEnded;
            }
            document.PropertyChanged += DocumentChanged;
            document.CloseRequest += DocumentCloseRequested;
            Documents.Add(document);
            Activate(document);
        }

        /// <summary>
        /// Leaves exactly one document active. Setting SelectedDocument runs
        /// OnSelectedDocumentChanged, which lets senders follow the selection.
        /// </summary>
        private void Activate(WorkspaceDocumentVM document)
        {
            foreach (var item in Documents)
            {
                item.IsActive = ReferenceEquals(item, document);
            }
            document.IsOpen = true;
            document.IsActive = document.IsSelected = true;
            SelectedDocument = document;
        }

        /// <summary>
        /// IsActive turning true, for example from a tab click, updates SelectedDocument; IsOpen
        /// turning false starts a tracked close.
        /// </summary>
        private void DocumentChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (sender is not WorkspaceDocumentVM document)
            {
                return;
            }
            if (args.PropertyName == nameof(document.IsActive) && document.IsActive)
                SelectedDocument = document;
            if (args.PropertyName == nameof(document.IsOpen) && !document.IsOpen)
                TrackClose(document);
        }

        private void DocumentCloseRequested(object? sender, EventArgs args)
        {
            if (sender is WorkspaceDocumentVM document) TrackClose(document);
        }

        /// <summary>
        /// Event handlers cannot await, so the close task is kept in _closing for disposal to
        /// await, and its failure is reported by the observer, which removes it when done.
        /// </summary>
        private void TrackClose(WorkspaceDocumentVM document)
        {
            var task = CloseDocumentAsync(document);
            _closing.Add(task);
            _ = ObserveCloseAsync(task);
        }

        private async Task ObserveCloseAsync(Task task)
        {
            try { await task; }
            catch (Exception failure) { Report(failure); }
            finally { _closing.Remove(task); }
        }

        /// <summary>
        /// Connection documents first get their CoTrace shutdown prepared; a failure there is
        /// reported and the close continues. Then handlers are detached, the document is removed,
        /// the last remaining document becomes selected if needed, and senders are refreshed so
        /// none keeps targeting it before the document is disposed. ConnectionClosed is detached
        /// only after disposal, so a disconnect raised while disposing is still logged.
        /// </summary>
        public async Task CloseDocumentAsync(WorkspaceDocumentVM document)
        {
            if (document.Source is LocalConnectionVM guestConnection)
            {
                try { await guestConnection.PrepareCoTraceShutdownAsync(); }
                catch (Exception failure) { Report(failure); }
            }
            document.PropertyChanged -= DocumentChanged;
            document.CloseRequest -= DocumentCloseRequested;
            if (document.Source is IConnectedSerialDocument connectedSource)
            {
                connectedSource.PropertyChanged -= ConnectionChanged;
            }
            Documents.Remove(document);
            if (ReferenceEquals(SelectedDocument, document))
            {
                SelectedDocument = Documents.LastOrDefault();
            }
            UpdateSenderConnections();
            await document.DisposeAsync();
            if (document.Source is LocalConnectionVM connection)
            {
                connection.ConnectionClosed -= ConnectionEnded;
            }
        }

        /// <summary>
        /// Runs the shutdown preparation on the UI thread whatever thread calls it.
        /// </summary>
        public Task PrepareShutdownAsync() =>
            _dispatcher.InvokeAsync(PrepareCoTraceShutdownCoreAsync);

        /// <summary>
        /// Reserves factory shutdown so ConnectSerialPortAsync refuses new connections, fixes the
        /// deadline once, and gathers every connection's CoTrace stop, the factory's own
        /// preparation, the join cancellation and one memoized leave per guest. All are awaited
        /// together within the remaining time. If anything throws, the deadline, the leave memos
        /// and the reservation are rolled back before rethrowing, so a later attempt starts fresh.
        /// </summary>
        private async Task PrepareCoTraceShutdownCoreAsync()
        {
            try
            {
                _coTraceFactory?.ReserveShutdown();
                var deadline = _coTraceShutdownDeadline ??=
                    DateTime.UtcNow + Services.NativeCoTraceSessionFactory.ShutdownLimit;
                var sources = Documents
                    .Select(document => document.Source)
                    .ToArray();
                var shutdowns = sources.OfType<LocalConnectionVM>()
                    .Select(connection => connection.PrepareCoTraceShutdownAsync(
                        CoTraceStopTimeouts.Shutdown))
                    .ToList();
                if (_coTraceFactory is not null)
                    shutdowns.Add(_coTraceFactory.PrepareShutdownAsync());
                shutdowns.Add(PrepareCollaborationShutdownAsync());
                foreach (var guest in sources.OfType<LocalCoTraceGuestVM>())
                {
                    if (!_guestShutdowns.TryGetValue(guest, out var shutdown))
                        _guestShutdowns[guest] = shutdown = guest.LeaveAsync();
                    shutdowns.Add(shutdown);
                }
                await Services.NativeCoTraceSessionFactory.WithinShutdownLimitAsync(
                    shutdowns, RemainingCoTraceShutdownTime());
            }
            catch
            {
                _coTraceShutdownDeadline = null;
                _guestShutdowns.Clear();
                _coTraceFactory?.ReleaseShutdown();
                throw;
            }
        }

        /// <summary>
        /// With no deadline yet, the full limit is returned; a deadline already passed clamps to
        /// zero. Example: a deadline 2 s in the past yields TimeSpan.Zero.
        /// </summary>
        private TimeSpan RemainingCoTraceShutdownTime()
        {
            var remaining = (_coTraceShutdownDeadline ??
                DateTime.UtcNow + Services.NativeCoTraceSessionFactory.ShutdownLimit)
                - DateTime.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        /// <summary>
        /// Appends a timestamped line to the output pane and keeps only the last 50000 characters.
        /// Example: text that grows to 50030 characters loses its first 30. The message also goes
        /// to the system logger.
        /// </summary>
        public void Log(string message)
        {
            Output.OutputText =
                Output.OutputText + Environment.NewLine + $"[{DateTime.Now:HH:mm:ss}] {message}";
            if (Output.OutputText.Length > 50000)
            {
                Output.OutputText = Output.OutputText[^50000..];
            }
            _logger.LogInformation("{Message}", message);
        }

        /// <summary>
        /// Does nothing after disposal. With a connection the message is built by DescribeFailure
        /// for its port name; it becomes the status text and a log line.
        /// </summary>
        private void Report(Exception exception, LocalConnectionVM? connection = null)
        {
            if (_disposed) return;
            var message = connection is null
                ? exception.Message
                : LocalConnectionVM.DescribeFailure(
                    exception, connection.PortVM.PortName, true);
            StatusText = message;
            Log(message);
        }

        /// <summary>
        /// Only the first call creates the dispose task, under the lock; every caller gets that
        /// same task. The work starts outside the lock, and _disposeTask is set before it starts,
        /// so IsCollaborationStopping is already true for concurrent joins.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Task disposing;
            TaskCompletionSource? completion = null;
            lock (_disposeGate)
            {
                if (_disposeTask is null)
                {
                    completion = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    _disposeTask = completion.Task;
                }
                disposing = _disposeTask;
            }
            if (completion is not null)
                _ = CompleteDisposalAsync(completion);
            return new ValueTask(disposing);
        }

        private async Task CompleteDisposalAsync(TaskCompletionSource completion)
        {
            try
            {
                // A failed collaboration shutdown still lets core disposal release ports, documents
                // and sessions; its failure is rethrown once that has run.
                Exception? shutdownFailure = null;
                try { await PrepareShutdownAsync().ConfigureAwait(false); }
                catch (Exception failure) { shutdownFailure = failure; }
                // ConfigureAwait(false) is fine here because PrepareShutdownAsync and
                // DisposeOnUiThreadAsync both marshal onto the dispatcher themselves.
                await DisposeOnUiThreadAsync().ConfigureAwait(false);
                if (shutdownFailure is not null)
                    ExceptionDispatchInfo.Capture(shutdownFailure).Throw();
                completion.TrySetResult();
            }
            catch (Exception failure)
            {
                completion.TrySetException(failure);
            }
        }

        private Task DisposeOnUiThreadAsync() =>
            _dispatcher.InvokeAsync(DisposeCoreAsync);

        /// <summary>
        /// Sets _disposed first so handlers and pending continuations stop, detaches events, and
        /// starts sender disposal, final sender persistence and guest closes together before
        /// closing the other documents one by one. Every later step runs even if earlier ones fail;
        /// each failure is collected and thrown together as one AggregateException at the end.
        /// </summary>
        private async Task DisposeCoreAsync()
        {
            _disposed = true;
            DisposeCollaboration();
            _customizing.Applied -= SettingsApplied;
            if (SelectedPort is not null) SelectedPort.PropertyChanged -= SelectedPortChanged;
            PortExplorer.PortOpened -= PortOpened;
            PortExplorer.PortErrorFired -= PortError;
            _ports.ErrorOccurred -= PortError;
            var failures = new List<Exception>();
            var senderCleanup = Senders.Select(sender => sender.DisposeAsync().AsTask()).ToArray();
            var senderPersistence = SaveAndDetachSendersAsync();
            // A guest document's close removes it from Documents before its first await, since
            // only connection documents await before removal, so the loop below no longer sees the
            // guests.
            var guestCloses = Documents
                .Where(document => document.Source is LocalCoTraceGuestVM)
                .ToArray()
                .Select(CloseDocumentAsync)
                .ToArray();
            foreach (var document in Documents.ToArray())
            {
                try { await CloseDocumentAsync(document); }
                catch (Exception failure) { failures.Add(failure); }
            }
            // Guest closes get only what remains of the shared shutdown deadline.
            await Services.NativeCoTraceSessionFactory.WithinShutdownLimitAsync(
                guestCloses, RemainingCoTraceShutdownTime());
            // Exception is non-null only for faulted tasks, so a close still running after the
            // limit adds no failure here; a single inner exception is unwrapped.
            foreach (var task in guestCloses)
            {
                if (task.Exception is { } failure)
                {
                    failures.Add(failure.InnerExceptions.Count == 1
                        ? failure.InnerException!
                        : failure);
                }
            }
            try { await Task.WhenAll(_closing.ToArray()); }
            catch (Exception failure) { failures.Add(failure); }
            try { await Task.WhenAll(senderCleanup); }
            catch (Exception failure) { failures.Add(failure); }
            try { await senderPersistence; }
            catch (Exception failure) { failures.Add(failure); }
            try { await _ports.DisposeAsync(); }
            catch (Exception failure) { failures.Add(failure); }
            try { PortExplorer.Dispose(); }
            catch (Exception failure) { failures.Add(failure); }
            foreach (var target in _serialSettingsTargets.Values)
            {
                try { target.Close(); }
                catch (Exception failure) { failures.Add(failure); }
            }
            // Cleared after every target has been closed, so nothing afterwards resolves a closed
            // target.
            _serialSettingsTargets.Clear();
            _independentSerialSettings.Clear();
            try { await _customizing.WaitForPendingOperationsAsync(); }
            catch (Exception failure) { failures.Add(failure); }
            try { await _macros.WaitForPendingOperationsAsync(); }
            catch (Exception failure) { failures.Add(failure); }
            try { await Sessions.DisposeAsync(); }
            catch (Exception failure) { failures.Add(failure); }
            try { await Logs.DisposeAsync(); }
            catch (Exception failure) { failures.Add(failure); }
            if (failures.Count != 0)
            {
                throw new AggregateException(
                    Strings.Shell_WorkspaceCleanupFailed, failures);
            }
        }

        /// <summary>
        /// Raised when a sender is created or reopened, so the host can show its panel.
        /// </summary>
        public event EventHandler<LocalDataSenderVM>? SenderOpenRequested;

        /// <summary>
        /// The default store keeps the workspace file under the app data root. Both built-in
        /// senders get presentation preferences and are opened before registration attaches their
        /// change handlers, so these writes do not count as edits.
        /// </summary>
        private void InitializeSenders(
            ISenderWorkspaceStore? store)
        {
            _senderStore = store ?? new SenderWorkspaceStore(
                Path.Combine(_configuration.AppDataRoot, "sender-workspace.json"),
                _configuration.DataSenderDir);
            ApplyNewSenderPreferences(Sender);
            ApplyNewSenderPreferences(HexSender);
            Sender.Common.IsOpen = HexSender.Common.IsOpen = true;
            RegisterSender(Sender);
            RegisterSender(HexSender);
        }

        private void ApplyNewSenderPreferences(LocalDataSenderVM sender)
        {
            sender.Common.ApplyPresentationPreferences(
                _customizing.SmokeEffect, _customizing.DataSenderWordHighlight);
        }

        /// <summary>
        /// Dictionary.Add throws if the same sender is registered twice. Handlers go on both the
        /// sender and its Common object because persisted properties live on both.
        /// </summary>
        private void RegisterSender(
            LocalDataSenderVM sender)
        {
            Senders.Add(sender);
            _senderEditRevisions.Add(sender, 0);
            sender.Common.PropertyChanged += SenderStateChanged;
            sender.PropertyChanged += SenderStateChanged;
        }

        /// <summary>
        /// Single-flight and UI-thread only: the first call starts the restore and later calls get
        /// the same task. The core catches its own failures and reports them, so the task still
        /// completes; a restore that stopped early leaves _sendersLoaded false and saving off.
        /// </summary>
        public Task EnsureSendersLoadedAsync()
        {
            VerifySenderUiThread();
            if (_senderLoadTask is not null) return _senderLoadTask;
            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _senderLoadTask = completion.Task;
            _ = RestoreAsync();
            return completion.Task;

            async Task RestoreAsync()
            {
                try
                {
                    await RestoreSendersCoreAsync();
                    completion.TrySetResult();
                }
                catch (Exception failure)
                {
                    completion.TrySetException(failure);
                }
            }
        }

        /// <summary>
        /// First applies current presentation preferences to untouched senders as expected changes,
        /// so they are not counted as edits. Then it loads the store and fills the built-in senders
        /// from matching entries, creating new senders for the rest. An edited built-in sender, or
        /// one edited while being filled, gets its entry in a new sender instead. A new sender that
        /// fails to apply means the shell was disposed, so it is disposed and the restore stops.
        /// </summary>
        private async Task RestoreSendersCoreAsync()
        {
            _restoringSenders = true;
            try
            {
                await _customizing.EnsureLoadedAsync();
                if (_disposed) return;
                _lastFollowActiveSenderSetting =
                    _customizing.AutoSelectFocusedDocument;
                foreach (var sender in Senders.ToArray())
                {
                    if (_disposed) return;
                    // A nonzero count means the user touched this sender before the restore, so
                    // their values stay.
                    if (_senderEditRevisions[sender] != 0) continue;
                    var smoke = _customizing.SmokeEffect;
                    var highlight = _customizing.DataSenderWordHighlight;
                    PublishExpectedSenderState(sender.Common,
                        [
                            (nameof(DataSenderVM.SmokeEffect),
                                () => sender.Common.SmokeEffect == smoke),
                            (nameof(DataSenderVM.WordHighlight),
                                () => sender.Common.WordHighlight == highlight)
                        ],
                        () => sender.Common.ApplyPresentationPreferences(
                            smoke, highlight));
                }

                var load = await _senderStore.LoadAsync();
                if (_disposed) return;
                // When the store reports it cannot save, persistence stays off for this session
                // and the status says so below.
                _canSaveSenders = load.CanSave;
                var restoredDefaultText = false;
                var restoredDefaultHex = false;
                // Sorting descending on "has a slot" puts slotted entries first, so they claim the
                // built-in senders before slotless ones. Example: A with no slot in text mode,
                // then B with slot "text": B fills Sender, and A becomes a new sender.
                foreach (var entry in load.Entries.OrderByDescending(entry =>
                    entry.DefaultSlot is not null))
                {
                    if (_disposed) return;
                    LocalDataSenderVM owner;
                    if (!restoredDefaultText &&
                        (entry.DefaultSlot == "text" ||
                            (entry.DefaultSlot == null && !entry.HexMode)))
                    {
                        owner = Sender;
                        restoredDefaultText = true;
                    }
                    else if (!restoredDefaultHex &&
                        (entry.DefaultSlot == "hex" ||
                            (entry.DefaultSlot == null && entry.HexMode)))
                    {
                        owner = HexSender;
                        restoredDefaultHex = true;
                    }
                    else
                    {
                        owner = new LocalDataSenderVM(
                            _dispatcher, _dialogs, _configuration);
                        // This sender is not registered yet, so its apply can only fail through
                        // disposal.
                        if (!ApplySenderEntry(owner, entry))
                        {
                            await owner.DisposeAsync();
                            return;
                        }
                        RegisterSender(owner);
                        continue;
                    }
                    if (_senderEditRevisions[owner] != 0)
                    {
                        var replacement = new LocalDataSenderVM(
                            _dispatcher, _dialogs, _configuration);
                        if (!ApplySenderEntry(replacement, entry))
                        {
                            await replacement.DisposeAsync();
                            return;
                        }
                        RegisterSender(replacement);
                        continue;
                    }
                    if (!ApplySenderEntry(owner, entry))
                    {
                        if (_disposed) return;
                        var replacement = new LocalDataSenderVM(
                            _dispatcher, _dialogs, _configuration);
                        if (!ApplySenderEntry(replacement, entry))
                        {
                            await replacement.DisposeAsync();
                            return;
                        }
                        RegisterSender(replacement);
                    }
                }
                UpdateSenderConnections();
                _sendersLoaded = true;
                foreach (var warning in load.Warnings)
                {
                    Log(string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Strings.Shell_LogSenderRestoreWarning, warning));
                }
                if (!_canSaveSenders)
                    StatusText = Strings.Shell_SenderStoreReadFailed;
            }
            catch (Exception failure)
            {
                _canSaveSenders = false;
                Report(failure);
            }
            finally
            {
                _restoringSenders = false;
            }
        }

        /// <summary>
        /// Requires the restore task to have finished. Text senders default to CR and LF on, hex
        /// senders to both off. The sender is registered before its target is chosen, then a save
        /// is scheduled and the host is asked to show it.
        /// </summary>
        public LocalDataSenderVM CreateSender(bool hex)
        {
            VerifySenderUiThread();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_senderLoadTask is not { IsCompleted: true })
            {
                throw new InvalidOperationException(
                    Strings.Shell_SenderCreateBeforeRestore);
            }
            var sender = new LocalDataSenderVM(_dispatcher, _dialogs, _configuration);
            ApplyNewSenderPreferences(sender);
            sender.Common.HexMode = hex;
            sender.Common.SendWithCR = sender.Common.SendWithLF = !hex;
            sender.Common.IsOpen = true;
            RegisterSender(sender);
            UpdateSenderConnections();
            ScheduleSenderSave();
            SenderOpenRequested?.Invoke(this, sender);
            return sender;
        }

        public void OpenSender(LocalDataSenderVM sender)
        {
            VerifySenderUiThread();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!Senders.Contains(sender))
            {
                throw new ArgumentException(
                    "이 작업 공간의 송신기가 아닙니다.", nameof(sender));
            }
            sender.Common.IsOpen = true;
            UpdateSenderConnections();
            SenderOpenRequested?.Invoke(this, sender);
        }

        /// <summary>
        /// Closing also stops any running send first. The save runs at once rather than through the
        /// debounce.
        /// </summary>
        public async Task SetSenderOpenAsync(
            LocalDataSenderVM sender, bool isOpen)
        {
            VerifySenderUiThread();
            if (_disposed || !Senders.Contains(sender)) return;
            sender.Common.IsOpen = isOpen;
            if (!isOpen) await sender.StopCommand.ExecuteAsync(null);
            await SaveSendersAsync();
        }

        /// <summary>
        /// The save runs only after a completed restore, outside a restore, before disposal's final
        /// save and while the store allows it. Entries are captured synchronously on the UI thread
        /// when it is called.
        /// </summary>
        public Task SaveSendersAsync()
        {
            VerifySenderUiThread();
            return _sendersLoaded && !_restoringSenders && !_senderPersistenceStopped &&
                _canSaveSenders
                ? _senderStore.SaveAsync(Senders.Select(CaptureSenderEntry).ToArray())
                : Task.CompletedTask;
        }

        /// <summary>
        /// One programmatic write: the object being changed and, for each expected property, a
        /// check that its current value is the intended one.
        /// </summary>
        private sealed record ExpectedSenderStateChange(
            object Source,
            (string Property, Func<bool> Current)[] Changes);

        /// <summary>
        /// Only persisted properties matter. A notification counts as expected only when an
        /// expected change is active for the same object and one of its listed properties confirms
        /// the intended value; anything else is a user edit and bumps the owning sender's count,
        /// found directly or through its Common. A save is scheduled in both cases.
        /// </summary>
        private void SenderStateChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName is
                nameof(DataSenderVM.Data) or
                nameof(DataSenderVM.UserTitle) or
                nameof(DataSenderVM.HexMode) or
                nameof(DataSenderVM.ShowTip) or
                nameof(DataSenderVM.SendWithCR) or
                nameof(DataSenderVM.SendWithLF) or
                nameof(LocalDataSenderVM.ScriptName) or
                nameof(DataSenderVM.IntegrityOption) or
                nameof(LocalDataSenderVM.AppendIntegrity) or
                nameof(DataSenderVM.IsUppercase) or
                nameof(DataSenderVM.SmokeEffect) or
                nameof(LocalDataSenderVM.RepeatCount) or
                nameof(DataSenderVM.WordHighlight) or
                nameof(DataSenderVM.IsOpen) or
                nameof(LocalDataSenderVM.ReverseIntegrityBytes) or
                nameof(LocalDataSenderVM.IntervalMilliseconds) or
                nameof(LocalDataSenderVM.ScriptSource))
            {
                var expected = _expectedSenderStateChange;
                if (expected is null ||
                    expected.Source != sender ||
                    !expected.Changes.Any(change =>
                        change.Property == args.PropertyName &&
                        change.Current()))
                {
                    var owner = sender as LocalDataSenderVM ??
                        Senders.FirstOrDefault(item => item.Common == sender);
                    if (owner is not null)
                        _senderEditRevisions[owner]++;
                }
                ScheduleSenderSave();
            }
        }

        /// <summary>
        /// Skipped while restoring, before the restore finishes, after persistence stops or when
        /// saving is off. Cancelling the previous delay makes this a debounce. Example: three edits
        /// 100 ms apart produce one save 400 ms after the last.
        /// </summary>
        private void ScheduleSenderSave()
        {
            if (_disposed || _restoringSenders || _senderPersistenceStopped ||
                !_canSaveSenders || _senderLoadTask is not { IsCompleted: true })
            {
                return;
            }
            _senderSaveDelay?.Cancel();
            var delay = new CancellationTokenSource();
            _senderSaveDelay = delay;
            _senderAutoSave = AutoSaveSendersAsync(delay);
        }

        /// <summary>
        /// Cancellation is swallowed only if this delay's own token was cancelled; other failures
        /// are reported while the shell is alive. The field is cleared only if it still refers to
        /// this delay, then the token source is disposed.
        /// </summary>
        private async Task AutoSaveSendersAsync(CancellationTokenSource delay)
        {
            try
            {
                await Task.Delay(400, delay.Token);
                await SaveSendersAsync();
            }
            catch (OperationCanceledException) when (delay.IsCancellationRequested) { }
            catch (Exception failure)
            {
                if (!_disposed) Report(failure);
            }
            finally
            {
                if (ReferenceEquals(_senderSaveDelay, delay))
                    _senderSaveDelay = null;
                delay.Dispose();
            }
        }

        /// <summary>
        /// Stops a pending delay, waits for the restore and the last autosave, then writes one
        /// final save if the restore finished and saving is allowed. The finally block stops
        /// persistence and detaches handlers even if that save throws.
        /// </summary>
        private async Task SaveAndDetachSendersAsync()
        {
            try
            {
                _senderSaveDelay?.Cancel();
                if (_senderLoadTask is { } load) await load;
                await _senderAutoSave;
                if (_sendersLoaded && _canSaveSenders)
                {
                    await _senderStore.SaveAsync(
                        Senders.Select(CaptureSenderEntry).ToArray());
                }
            }
            finally
            {
                _senderPersistenceStopped = true;
                foreach (var sender in Senders)
                {
                    sender.Common.PropertyChanged -= SenderStateChanged;
                    sender.PropertyChanged -= SenderStateChanged;
                }
            }
        }

        /// <summary>
        /// The two built-in senders have fixed dock ids; others are derived from SerializationId,
        /// so an id stays the same as long as SerializationId does.
        /// </summary>
        public string GetSenderDockId(LocalDataSenderVM sender) =>
            ReferenceEquals(sender, Sender)
                ? "data-sender"
                : ReferenceEquals(sender, HexSender)
                    ? "hex-data-sender"
                    : "sender-" + sender.Common.SerializationId;

        /// <summary>
        /// DefaultSlot marks the built-in senders by reference; restore reads it back to route
        /// entries to the same senders.
        /// </summary>
        private SenderWorkspaceEntry CaptureSenderEntry(
            LocalDataSenderVM sender) => new()
            {
                SerializationId = sender.Common.SerializationId,
                DefaultSlot = ReferenceEquals(sender, Sender)
                    ? "text" : ReferenceEquals(sender, HexSender) ? "hex" : null,
                CreatedAt = sender.Common.CreatedAt,
                OriginalTitle = sender.Common.OriginalTitle,
                UserTitle = sender.Common.UserTitle,
                Data = sender.Common.Data,
                HexMode = sender.Common.HexMode,
                SendWithCR = sender.Common.SendWithCR,
                SendWithLF = sender.Common.SendWithLF,
                IsUppercase = sender.Common.IsUppercase,
                IntegrityOption = sender.Common.IntegrityOption,
                ShowTip = sender.Common.ShowTip,
                SmokeEffect = sender.Common.SmokeEffect,
                WordHighlight = sender.Common.WordHighlight,
                IsOpen = sender.Common.IsOpen,
                AppendIntegrity = sender.AppendIntegrity,
                ReverseIntegrityBytes = sender.ReverseIntegrityBytes,
                RepeatCount = sender.RepeatCount,
                IntervalMilliseconds = sender.IntervalMilliseconds,
                ScriptName = sender.ScriptName,
                ScriptSource = sender.ScriptSource
            };

        /// <summary>
        /// Applies a stored entry one property at a time. Each write is published as an expected
        /// change and followed by a check that the shell is alive and the sender's edit count has
        /// not moved; otherwise it returns false at once. Senders not yet registered are not
        /// tracked, so only disposal stops them. Script selection is cleared and the script kept as
        /// a draft, and SerializationId is written last and rolled back unless every step
        /// succeeded.
        /// </summary>
        private bool ApplySenderEntry(
            LocalDataSenderVM sender,
            SenderWorkspaceEntry entry)
        {
            var tracked = _senderEditRevisions.TryGetValue(sender, out var revision);
            bool Current() => !_disposed && (!tracked || _senderEditRevisions[sender] == revision);
            // Publishes the write as expected, so SenderStateChanged sees it as programmatic, then
            // reports whether the sender is still untouched.
            bool Write<T>(object source, string property, Func<T> read, T value, Action<T> write)
            {
                if (!Current()) return false;
                PublishExpectedSenderState(
                    source,
                    [(property, () => EqualityComparer<T>.Default.Equals(read(), value))],
                    () => write(value));
                return Current();
            }
            var common = sender.Common;
            if (!Write(common, nameof(DataSenderVM.CreatedAt),
                () => common.CreatedAt, entry.CreatedAt,
                value => common.CreatedAt = value)) return false;
            if (!Write(common, nameof(DataSenderVM.HexMode),
                () => common.HexMode, entry.HexMode, value => common.HexMode = value)) return false;
            if (!Write(common, nameof(DataSenderVM.UserTitle),
                () => common.UserTitle, entry.UserTitle,
                value => common.UserTitle = value)) return false;
            // Example: OriginalTitle "Sender 2" with UserTitle "Boot" gives "Sender 2 - [Boot]";
            // an empty UserTitle leaves OriginalTitle unchanged.
            var title = string.IsNullOrEmpty(entry.UserTitle)
                ? common.OriginalTitle
                : common.OriginalTitle + " - [" + entry.UserTitle + "]";
            if (!Write(common, nameof(DataSenderVM.Title),
                () => common.Title, title, value => common.Title = value)) return false;
            if (!Write(common, nameof(DataSenderVM.Data),
                () => common.Data, entry.Data, value => common.Data = value)) return false;
            if (!Write(common, nameof(DataSenderVM.SendWithCR),
                () => common.SendWithCR, entry.SendWithCR,
                value => common.SendWithCR = value)) return false;
            if (!Write(common, nameof(DataSenderVM.SendWithLF),
                () => common.SendWithLF, entry.SendWithLF,
                value => common.SendWithLF = value)) return false;
            if (!Write(common, nameof(DataSenderVM.IsUppercase),
                () => common.IsUppercase, entry.IsUppercase,
                value => common.IsUppercase = value)) return false;
            if (!Write(common, nameof(DataSenderVM.IntegrityOption),
                () => common.IntegrityOption, entry.IntegrityOption,
                value => common.IntegrityOption = value)) return false;
            if (!Write(common, nameof(DataSenderVM.ShowTip),
                () => common.ShowTip, entry.ShowTip, value => common.ShowTip = value)) return false;
            if (!Write(common, nameof(DataSenderVM.SmokeEffect),
                () => common.SmokeEffect, entry.SmokeEffect,
                value => common.SmokeEffect = value)) return false;
            if (!Write(common, nameof(DataSenderVM.WordHighlight),
                () => common.WordHighlight, entry.WordHighlight,
                value => common.WordHighlight = value)) return false;
            if (!Write(common, nameof(DataSenderVM.IsOpen),
                () => common.IsOpen, entry.IsOpen, value => common.IsOpen = value)) return false;
            // A restored sender starts with no build script, selected script or port; the script
            // text comes back only as a draft below.
            if (!Write(common, nameof(DataSenderVM.IsBuildScript),
                () => common.IsBuildScript, false,
                value => common.IsBuildScript = value)) return false;
            if (!Write(common, nameof(DataSenderVM.SelectedScript),
                () => common.SelectedScript, null,
                value => common.SelectedScript = value)) return false;
            if (!Write(common, nameof(DataSenderVM.SelectedPort),
                () => common.SelectedPort, null,
                value => common.SelectedPort = value)) return false;
            if (!Current()) return false;
            sender.DisableScriptCommand.Execute(null);

            if (!Current()) return false;
            if (!Write(sender, nameof(LocalDataSenderVM.ScriptName),
                () => sender.ScriptName, entry.ScriptName,
                value => sender.ScriptName = value)) return false;
            if (!Write(sender, nameof(LocalDataSenderVM.ScriptSource),
                () => sender.ScriptSource, entry.ScriptSource,
                value => sender.ScriptSource = value)) return false;
            // ScriptStatus is not a tracked property, so this write is neither guarded nor counted
            // as an edit.
            sender.ScriptStatus = sender.ScriptSource.Length == 0
                ? PELRELOR.ViewModel.Properties.Resource.Tool_ScriptNotUsed
                : PELRELOR.ViewModel.Properties.Resource.Tool_ScriptDraftRestored;
            if (!Current()) return false;
            if (!Write(sender, nameof(LocalDataSenderVM.AppendIntegrity),
                () => sender.AppendIntegrity, entry.AppendIntegrity,
                value => sender.AppendIntegrity = value)) return false;
            if (!Write(sender, nameof(LocalDataSenderVM.ReverseIntegrityBytes),
                () => sender.ReverseIntegrityBytes, entry.ReverseIntegrityBytes,
                value => sender.ReverseIntegrityBytes = value)) return false;
            if (!Write(sender, nameof(LocalDataSenderVM.RepeatCount),
                () => sender.RepeatCount, entry.RepeatCount,
                value => sender.RepeatCount = value)) return false;
            if (!Write(sender, nameof(LocalDataSenderVM.IntervalMilliseconds),
                () => sender.IntervalMilliseconds, entry.IntervalMilliseconds,
                value => sender.IntervalMilliseconds = value)) return false;
            // The previous id is kept so that, if this final step fails or throws, the sender
            // returns to its own id instead of carrying a stored one.
            var currentId = common.SerializationId;
            var completed = false;
            try
            {
                completed = Write(common, nameof(DataSenderVM.SerializationId),
                    () => common.SerializationId, entry.SerializationId,
                    value => common.SerializationId = value);
                return completed;
            }
            finally
            {
                if (!completed) common.SerializationId = currentId;
            }
        }

        /// <summary>
        /// Expected changes can nest; the outer one is restored in finally, even when publish
        /// throws.
        /// </summary>
        private void PublishExpectedSenderState(
            object source,
            (string Property, Func<bool> Current)[] changes,
            Action publish)
        {
            var outer = _expectedSenderStateChange;
            _expectedSenderStateChange = new(source, changes);
            try { publish(); }
            finally { _expectedSenderStateChange = outer; }
        }

        private void VerifySenderUiThread()
        {
            if (!_dispatcher.CheckAccess())
            {
                throw new InvalidOperationException(
                    "송신기는 UI 스레드에서 관리해야 합니다.");
            }
        }

        /// <summary>
        /// Moves the SelectedPortChanged subscription and bumps the revision. When the new port is
        /// the effective target and has a settings target and is closed, an independent target
        /// pushes its settings into the port, while otherwise the port's settings refresh the
        /// target; BaudRate then follows the target. Without a target BaudRate follows the port.
        /// Example: with ManualPortName "COM9", selecting COM3 only moves the subscription and
        /// bumps the revision.
        /// </summary>
        partial void OnSelectedPortChanged(COMPortVM? oldValue, COMPortVM? newValue)
        {
            if (oldValue is not null) oldValue.PropertyChanged -= SelectedPortChanged;
            if (!_disposed) _connectionInputRevision++;
            if (_disposed || newValue is null) return;
            newValue.PropertyChanged += SelectedPortChanged;
            if (!SerialPortNameComparer.Equals(GetEffectiveSerialPortName(), newValue.PortName))
                return;
            if (_serialSettingsTargets.TryGetValue(newValue.PortName, out var target))
            {
                if (!IsLiveSerialTarget(newValue))
                {
                    if (_independentSerialSettings.Contains(newValue.PortName))
                    {
                        var baudChanged = CommitSerialBaud(target.BaudRate);
                        var revision = _connectionInputRevision;
                        ApplyClosedInventorySettings(newValue, target.GetCOMPortProperty());
                        CompleteInventorySynchronization(newValue.PortName, revision);
                        if (!_disposed && baudChanged) OnPropertyChanged(nameof(BaudRate));
                        return;
                    }
                    if (!_committingSerialSettings)
                        target.SetCOMPortProperty(newValue.GetCOMPortProperty());
                }
                // Setting BaudRate runs OnBaudRateChanged, which writes the same value back into
                // the target and may mark the name independent.
                if (SerialPortNameComparer.Equals(GetEffectiveSerialPortName(), newValue.PortName))
                    BaudRate = target.BaudRate;
            }
            else
            {
                BaudRate = newValue.BaudRate;
            }
        }

        /// <summary>
        /// Bumps the revision and follows the new effective name. A known target is first refreshed
        /// from a closed, non-independent inventory port and then supplies BaudRate; otherwise the
        /// inventory port supplies it, and an unknown name leaves BaudRate as it is.
        /// </summary>
        partial void OnManualPortNameChanged(string value)
        {
            if (_disposed) return;
            _connectionInputRevision++;
            var name = GetEffectiveSerialPortName();
            if (name is null) return;
            var inventory = FindInventorySerialPort(name);
            if (_serialSettingsTargets.TryGetValue(name, out var target))
            {
                if (inventory is not null &&
                    !IsLiveSerialTarget(inventory) &&
                    !_independentSerialSettings.Contains(name) &&
                    !_committingSerialSettings)
                {
                    target.SetCOMPortProperty(inventory.GetCOMPortProperty());
                }
                BaudRate = target.BaudRate;
                return;
            }
            if (inventory is not null) BaudRate = inventory.BaudRate;
        }

        /// <summary>
        /// Bumps the revision and writes a positive value only into an existing target, never
        /// creating one. The name becomes independent when the inventory port is missing, live or
        /// at a different rate. Example: inventory at 9600 and a new value of 19200 mark it; a new
        /// value of 9600 leaves the set unchanged.
        /// </summary>
        partial void OnBaudRateChanged(int value)
        {
            if (!_disposed) _connectionInputRevision++;
            var name = GetEffectiveSerialPortName();
            if (!_disposed && value > 0 && name is not null &&
                _serialSettingsTargets.TryGetValue(name, out var target))
            {
                target.BaudRate = value;
                var inventory = FindInventorySerialPort(name);
                if (inventory is null ||
                    IsLiveSerialTarget(inventory) ||
                    inventory.BaudRate != value)
                {
                    _independentSerialSettings.Add(name);
                }
            }
        }

        /// <summary>
        /// Host, TCP port and profile name edits only bump the revision, so in-flight profile saves
        /// notice them.
        /// </summary>
        partial void OnTcpHostChanged(string value)
        {
            if (!_disposed) _connectionInputRevision++;
        }

        partial void OnTcpPortChanged(int value)
        {
            if (!_disposed) _connectionInputRevision++;
        }

        /// <summary>
        /// Passing true lets senders that follow the focused document retarget to the new
        /// selection.
        /// </summary>
        partial void OnSelectedDocumentChanged(WorkspaceDocumentVM? value)
        {
            UpdateSenderConnections(true);
        }

        partial void OnProfileNameChanged(string value)
        {
            if (!_disposed) _connectionInputRevision++;
        }

        /// <summary>
        /// A selection cleared because its profile vanished from the list records the id for
        /// restoring and does not count as an edit. Any other change drops a pending restore, bumps
        /// the revision and applies the newly selected profile's values.
        /// </summary>
        partial void OnSelectedProfileChanged(
            LocalConnectionProfile? oldValue,
            LocalConnectionProfile? newValue)
        {
            if (_disposed) return;
            if (newValue is null && oldValue is not null &&
                !Sessions.Profiles.Any(p => p.Id == oldValue.Id))
            {
                _profileSelectionToRestore = oldValue.Id;
                return;
            }
            _profileSelectionToRestore = null;
            _connectionInputRevision++;
            if (newValue is not null) ApplyProfile(newValue);
        }
    }
}
