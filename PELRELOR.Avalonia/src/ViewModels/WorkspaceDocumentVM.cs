/*
 * Shows the traffic of a source document (a serial connection, a co-trace host or guest, or a
 * PowerShell terminal) as bounded text and hex transcripts, and exposes co-trace sharing,
 * monitor-session and timestamp controls for it. Messenger handlers and SourceChanged can run on
 * any thread. They decode or filter data under _outputGate and queue packets, and Enqueue posts
 * one Drain at a time to the dispatcher. Drain appends up to 256 packets per pass to TextBuffer
 * and HexBuffer, and commits per-batch monitor metadata only when both buffers moved exactly as
 * expected. ClearTranscript bumps _outputGeneration so that a drain already in flight gives up.
 * DisposeAsync runs its teardown once: it marks the document disposed under the gate, cancels and
 * awaits exports, unsubscribes, and disposes or closes the source.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.IO;
using PELRELOR.Common.Text;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Message.PowerShellMessages;
using PELRELOR.ViewModel.Properties;
using Lantevel.Client.PELRELOR.Dtos;
using System.Globalization;
using System.Text;
using PELRELOR.Avalonia.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.Control;
using System.Runtime.CompilerServices;

namespace PELRELOR.Avalonia.ViewModels;

public sealed partial class WorkspaceDocumentVM : DocumentVM, IAsyncDisposable, IPelrelorMonitorSession
{
    /// <summary>
    /// Cap on each transcript buffer and on every single text or hex string that is queued. Longer
    /// input keeps only its last 200,000 characters.
    /// </summary>
    private const int MaximumCharacters = 200_000;
    /// <summary>
    /// Cap on the combined Text and Hex length of all queued packets that have not yet drained. A
    /// packet that would push the total past this limit is dropped and counted instead of queued.
    /// </summary>
    private const int MaximumPendingCharacters = 500_000;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Packets waiting for Drain, each flagged with whether its span should become an input marker.
    /// Only touched under _outputGate.
    /// </summary>
    private readonly Queue<(SerialMonitorChunk Packet, bool InputMarker)> _pending = new();
    private readonly SerialMonitorDecoder _monitorDecoder = new();
    private readonly TerminalTextFilter _terminalText = new();
    /// <summary>
    /// Guards the queue and its counters, the receive decoder, the terminal filter, the export set
    /// and the writes to _disposed. Message handlers lock it, and they can run off the UI thread.
    /// </summary>
    private readonly object _outputGate = new();
    /// <summary>
    /// Set only while Drain appends its own batch. The buffer Changed handlers use it to tell that
    /// append apart from outside edits.
    /// </summary>
    private bool _committingMonitorBatch;
    /// <summary>
    /// Set by a Changed handler when a buffer is reset during a batch append. Drain then skips the
    /// metadata commit.
    /// </summary>
    private bool _monitorBatchInvalidated;
    /// <summary>
    /// Set when a packet is dropped for overflow, so the next accepted packet is marked as
    /// following a gap.
    /// </summary>
    private bool _metadataGapPending;
    /// <summary>
    /// Incremented by ClearTranscript. Drain captures it under the lock and abandons the batch if
    /// it changes before the append finishes.
    /// </summary>
    private long _outputGeneration;
    /// <summary>
    /// 1 while a Drain is posted or about to be reposted. This keeps at most one drain in the
    /// dispatcher queue.
    /// </summary>
    private int _scheduled;
    private int _pendingCharacters;
    private long _droppedChunks;
    /// <summary>
    /// Kept as an int so IsDisposed can read it with Volatile.Read. It is set to 1 once, under
    /// _outputGate, in DisposeCoreAsync.
    /// </summary>
    private int _disposed;
    private readonly object _disposeGate = new();
    /// <summary>
    /// Shared task of the single disposal run. Every DisposeAsync call returns this same task.
    /// </summary>
    private Task? _disposeTask;
    private readonly CancellationTokenSource _exportCancellation = new();
    private readonly HashSet<Task> _exports = [];
    /// <summary>
    /// Cleanup failures reported by exports, compared by reference. DisposeCoreAsync folds them
    /// into its AggregateException without duplicating instances it already collected.
    /// </summary>
    private readonly HashSet<PhysicalFileCleanupException> _exportCleanupFailures = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Task of the most recently requested export. Each new export waits for it first, so writes
    /// happen one at a time in call order.
    /// </summary>
    private Task _exportTail = Task.CompletedTask;

    [ObservableProperty] private string input = string.Empty;
    [ObservableProperty] private bool sendAsHex;
    [ObservableProperty] private bool appendNewLine = true;
    [ObservableProperty] private bool showHex;
    [ObservableProperty] private bool followOutput;
    [ObservableProperty] private bool echoSentData = true;
    [ObservableProperty] private uint? monitorForegroundArgb;
    [ObservableProperty] private uint? monitorSelectionArgb;
    /// <summary>
    /// Fallback values used when Source is not a TextDocumentVM or a SerialDataDocumentVM, which
    /// otherwise own these settings.
    /// </summary>
    private bool _monitorWordHighlight = true;
    private bool _createInputMarker = true;
    [ObservableProperty] private double transcriptFontSize = 12;
    [ObservableProperty] private string errorMessage = string.Empty;
   [ObservableProperty] private long droppedDisplayChunks;
    /// <summary>
    /// Held weakly so the attached view can be collected without an explicit detach.
    /// MonitorPresentation resolves it on each use.
    /// </summary>
    private WeakReference<IWorkspaceMonitorPresentation>? _monitorPresentation;
    [ObservableProperty]
    private bool _hasHorizontalSplit;
    [ObservableProperty] private bool _secondaryFollowOutput;
    [ObservableProperty]
    private bool coTraceSharing;
    [ObservableProperty]
    private string coTraceShareUrl = string.Empty;
    [ObservableProperty]
    private string coTraceMessage = string.Empty;
    [ObservableProperty] private bool coTraceDutchPay;
    [ObservableProperty] private bool coTraceAllowGuest = true;
    [ObservableProperty] private bool coTraceMemberCommand = true;
    [ObservableProperty] private bool coTraceGuestCommand = true;
    [ObservableProperty] private bool coTraceMemberChat = true;
    [ObservableProperty] private bool coTraceGuestChat = true;
    [ObservableProperty] private int coTraceMaxParticipants = 10;
    [ObservableProperty] private bool coTraceInfoVisible;
    /// <summary>
    /// Remembers, for each draft created while a host session existed, which session object and
    /// session id it was built against. Entries disappear when the draft is collected.
    /// </summary>
    private readonly ConditionalWeakTable<ShareOptionsDlgVM, CoTraceDraftOrigin> _coTraceDrafts = new();
    private string? _coTraceInfoSid;
    private string? _coTraceInfoPhase;
    /// <summary>
    /// The last settlement receipt handed out by TakeCoTraceSettlementNotice. It stops the same
    /// settlement from being reported twice.
    /// </summary>
    private (string Sid, DateTime SettledAt, decimal Credits, decimal Remaining, uint Duration)? _shownCoTraceReceipt;

    private sealed record CoTraceDraftOrigin(object Session, string? Sid);

    public bool CoTraceAvailable
    {
        get
        {
            var source = Source as LocalConnectionVM;
            return source?.CoTrace is not null;
        }
    }

    /// <summary>
    /// True whenever no host session id exists. This includes sources that are not a
    /// LocalConnectionVM at all, because the null-propagating chain then yields null.
    /// </summary>
    public bool CoTraceSettlementEditable
    {
        get
        {
            var source = Source as LocalConnectionVM;
            return source?.CoTrace?.State?.SessionId is null;
        }
    }

    /// <summary>
    /// Available once a session id exists, either on the host's CoTrace state or on the guest
    /// session's state.
    /// </summary>
    public bool CoTraceInfoAvailable => Source is LocalConnectionVM { CoTrace.State.SessionId: not null } or LocalCoTraceGuestVM { GuestSession.State.SessionId: not null };

    public bool CoTraceIsHost => Source is LocalConnectionVM;

    /// <summary>
    /// True while the host has an active session id, or while a guest is still connected. Always
    /// false after disposal.
    /// </summary>
    public bool CoTraceCanLeave => !IsDisposed
        && (CanStopCoTrace() || (Source is LocalCoTraceGuestVM guest && guest.Connected));

    public string? CoTraceSessionId => Source switch
    {
        LocalConnectionVM connection => connection.CoTrace?.State.SessionId,
        LocalCoTraceGuestVM guest => guest.GuestSession.State.SessionId,
        _ => null
    };

    /// <summary>
    /// Warns when a host's session is not sharing or a guest is disconnected. Other sources never
    /// warn.
    /// </summary>
    public bool CoTraceInfoWarning => Source switch
    {
        LocalConnectionVM { CoTrace: { } host } => !host.State.IsSharing,
        LocalCoTraceGuestVM guest => !guest.Connected,
        _ => false
    };

    public string CoTraceSettlementMessage => Source is LocalCoTraceGuestVM
    {
        GuestSession.State.Settlement: { HasSettlement: true } settlement
    }
        ? CoTracePresentation.DescribeGuestSettlement(settlement)
        : string.Empty;

    /// <summary>
    /// Returns the guest settlement text only the first time a given receipt is seen. Later calls
    /// with an identical receipt return null.
    /// </summary>
    internal string? TakeCoTraceSettlementNotice()
    {
        if (IsDisposed
            || Source is not LocalCoTraceGuestVM { GuestSession.State.Settlement: { HasSettlement: true } settlement })
        {
            return null;
        }

        // Value tuple equality compares all five fields. A settlement that differs in any field,
        // such as the remaining credits, counts as a new receipt.
        var receipt = (settlement.Sid, settlement.SettledAt, settlement.CreditUsed, settlement.RemainedCredits, settlement.TotalDurationSec);
        if (_shownCoTraceReceipt == receipt)
        {
            return null;
        }

        _shownCoTraceReceipt = receipt;
        return CoTracePresentation.DescribeGuestSettlement(settlement);
    }

    /// <summary>
    /// A host shows a live share status while it is sharing and has a start time; otherwise it
    /// shows its phase. A guest in the "joining" phase shows a negotiating message.
    /// </summary>
    public string CoTraceStatusText(DateTimeOffset now)
    {
        if (Source is LocalConnectionVM { CoTrace: { } host })
        {
            return host.State.IsSharing && host.State.StartedAt is { } startedAt
                ? CoTracePresentation.ShareStatus(host.State.ShareUrl, startedAt, now)
                : CoTracePresentation.DescribePhase(host.State.Phase);
        }

        if (Source is LocalCoTraceGuestVM guest)
        {
            if (guest.GuestSession.State.Phase == "joining")
            {
                return Resource.OverlayMessageNegotiatingConnection;
            }

            // When a guest is not connected or has no start time, the settlement message wins.
            // Without one, the guest's exception message is used, and without that the generic
            // terminated text with the guest sid.
            return guest.Connected && guest.ShareStartTime is { } startTime
                ? CoTracePresentation.ShareStatus(string.Format(Resource.SharingDataWithSid, guest.Sid),
                    new DateTimeOffset(startTime), now, guest.SettlementSummary)
                : string.IsNullOrEmpty(CoTraceSettlementMessage)
                    ? !string.IsNullOrEmpty(guest.ExceptionMessage)
                        ? guest.ExceptionMessage!
                        : string.Format(Resource.TerminatedSession, guest.Sid)
                    : CoTraceSettlementMessage;
        }

        return string.Empty;
    }

    [RelayCommand]
    private void ToggleCoTraceInfo()
    {
        if (!IsDisposed && CoTraceInfoAvailable)
        {
            CoTraceInfoVisible = !CoTraceInfoVisible;
        }
    }

    /// <summary>
    /// Seeds the draft from the host's current options, or from this view model's toggles when
    /// there is no host or no options yet. The settlement mode is editable only before a session id
    /// exists.
    /// </summary>
    public ShareOptionsDlgVM CreateCoTraceOptionsDraft()
    {
        var draft = new ShareOptionsDlgVM();
        var host = (Source as LocalConnectionVM)?.CoTrace;
        var options = host?.State.Options ?? CurrentCoTraceOptions();
        draft.LoadFrom(CoTracePresentation.ToSettings(options));
        draft.CanEditSettlementMode = host?.State.SessionId is null;
        // Only drafts tied to a host are registered. ApplyCoTraceOptionsAsync silently ignores
        // drafts that were built without one.
        if (host is not null)
        {
            _coTraceDrafts.Add(draft, new CoTraceDraftOrigin(host, host.State.SessionId));
        }
        return draft;
    }

    /// <summary>
    /// With an active session, refetches server state first so the draft reflects the live options.
    /// Returns null if the document is disposed or the session id changes during the await.
    /// </summary>
    public async Task<ShareOptionsDlgVM?> PrepareCoTraceOptionsAsync()
    {
        if (IsDisposed || Source is not LocalConnectionVM { CoTrace: { } session })
        {
            return null;
        }

        var sid = session.State.SessionId;
        if (sid is not null)
        {
            try
            {
                var result = await session.GetAsync();
                if (IsDisposed || session.State.SessionId != sid)
                {
                    return null;
                }

                // Any result other than "ok" with a sharing state that carries options means the
                // options cannot be edited. The reason is shown and the state refreshed instead of
                // opening a draft.
                if (result.Status != "ok" || result.State is not { IsSharing: true, Options: not null })
                {
                    CoTraceMessage = CoTracePresentation.DescribeSettings(result);
                    RefreshCoTrace();
                    return null;
                }
            }
            catch (Exception)
            {
                if (!IsDisposed)
                {
                    CoTraceMessage = Resource.CoTraceSettingsReadFailed;
                }

                return null;
            }
        }

        if (IsDisposed)
        {
            return null;
        }

        return CreateCoTraceOptionsDraft();
    }

    /// <summary>
    /// Applies a confirmed draft either as a fresh start or as a settings patch, depending on
    /// whether a session id existed when the draft was created.
    /// </summary>
    public async Task ApplyCoTraceOptionsAsync(ShareOptionsDlgVM draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Removing the entry makes each draft apply at most once. A second call with the same
        // draft returns at the lookup.
        if (!_coTraceDrafts.TryGetValue(draft, out var origin))
        {
            return;
        }
        _coTraceDrafts.Remove(draft);
        // Besides confirmation, the host session object must still be the one the draft was built
        // against. A replaced session makes the draft stale.
        if (draft.IsConfirmed != true
            || IsDisposed
            || Source is not LocalConnectionVM { CoTrace: { } session }
            || !ReferenceEquals(origin.Session, session))
        {
            return;
        }

        // The session id must match the one captured on the draft. For example, a draft built with
        // no session is rejected once a session has started, and the reverse also holds.
        if (session.State.SessionId != origin.Sid
            || (origin.Sid is null ? !CanStartCoTrace() : !CanConfigureCoTrace()))
        {
            CoTraceMessage = Resource.CoTraceSettingsNotSharing;
            return;
        }

        var settings = draft.ToSessionSettingsDto();
        try
        {
            // No captured sid means start sharing with the full options. Otherwise the captured
            // session is patched.
            var result = origin.Sid is null
                ? await session.StartAsync(CoTracePresentation.ToOptions(settings))
                : await session.ConfigureAsync(CoTracePresentation.ToPatch(settings));
            if (IsDisposed)
            {
                return;
            }

            // "already_sharing" is treated as success here, like "ok". Any other status is
            // described with the start wording or the settings wording, matching the branch taken.
            CoTraceMessage = result.Status is "ok" or "already_sharing" ? string.Empty
                : origin.Sid is null ? CoTracePresentation.DescribeStart(result) : CoTracePresentation.DescribeSettings(result);
            RefreshCoTrace();
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                // An exception leaves the outcome unknown, so the message says the start failed or
                // the settings state is unknown.
                CoTraceMessage = origin.Sid is null ? Resource.CoTraceStartFailed : Resource.CoTraceSettingsUnknown;
            }
        }
    }

    /// <summary>
    /// Maps the Dutch-pay toggle to "DUTCH_PAY", and otherwise to "HOST_PAY". This is the inverse
    /// of the comparison RefreshCoTrace uses when reading options back.
    /// </summary>
    private CoTraceOptions CurrentCoTraceOptions() => new(
        CoTraceDutchPay ? "DUTCH_PAY" : "HOST_PAY",
        CoTraceAllowGuest,
        CoTraceMemberCommand,
        CoTraceGuestCommand,
        CoTraceMemberChat,
        CoTraceGuestChat,
        CoTraceMaxParticipants);

    /// <summary>
    /// Copies host or guest session state into the bindable properties and command states. It must
    /// run on the UI thread, which is why SourceChanged posts it.
    /// </summary>
    private void RefreshCoTrace()
    {
        if (IsDisposed)
        {
            return;
        }

        if (Source is LocalConnectionVM { CoTrace: { } host })
        {
        var state = host.State;
        CoTraceSharing = state.IsSharing;
        CoTraceShareUrl = state.ShareUrl ?? string.Empty;
        // The info bar defaults to visible while sharing or while any session id exists.
        RefreshCoTraceVisibility(state.SessionId, state.Phase, state.IsSharing || state.SessionId is not null);
        var options = state.Options;
        // When the state has no options, the current toggles are kept as they are.
        if (options is not null)
        {
            // Ordinal comparison. Any settlement mode other than exactly "DUTCH_PAY" turns the
            // toggle off.
            CoTraceDutchPay = string.Equals(options.SettlementMode, "DUTCH_PAY", StringComparison.Ordinal);
            CoTraceAllowGuest = options.AllowGuest;
            CoTraceMemberCommand = options.AllowMemberCommand;
            CoTraceGuestCommand = options.AllowGuestCommand;
            CoTraceMemberChat = options.AllowMemberChat;
            CoTraceGuestChat = options.AllowGuestChat;
            CoTraceMaxParticipants = options.MaxParticipants;
        }
            OnPropertyChanged(nameof(CoTraceSettlementEditable));
            StartCoTraceCommand.NotifyCanExecuteChanged();
            ConfigureCoTraceCommand.NotifyCanExecuteChanged();
            StopCoTraceCommand.NotifyCanExecuteChanged();
        }
        else if (Source is LocalCoTraceGuestVM guest)
        {
            // For a guest, the info bar defaults to visible when a session id exists or when the
            // guest asks to show its share info bar.
            RefreshCoTraceVisibility(guest.GuestSession.State.SessionId, guest.GuestSession.State.Phase,
                guest.GuestSession.State.SessionId is not null || guest.ShowShareInfoBar);
        }

        NotifyCoTracePresentation();
    }

    /// <summary>
    /// Only a change of session id or phase resets visibility. Repeated refreshes for the same sid
    /// and phase keep whatever the user set with ToggleCoTraceInfo.
    /// </summary>
    private void RefreshCoTraceVisibility(string? sid, string? phase, bool visible)
    {
        if (!string.Equals(_coTraceInfoSid, sid, StringComparison.Ordinal)
            || !string.Equals(_coTraceInfoPhase, phase, StringComparison.Ordinal))
        {
            CoTraceInfoVisible = visible;
        }
        _coTraceInfoSid = sid;
        _coTraceInfoPhase = phase;
    }

    private void NotifyCoTracePresentation()
    {
        OnPropertyChanged(nameof(CoTraceInfoAvailable));
        OnPropertyChanged(nameof(CoTraceInfoWarning));
        OnPropertyChanged(nameof(CoTraceCanLeave));
        OnPropertyChanged(nameof(CoTraceSessionId));
        OnPropertyChanged(nameof(CoTraceSettlementMessage));
    }

    /// <summary>
    /// Starting requires a host with no session id and no reserved shutdown, not already sharing,
    /// and a source that can currently send.
    /// </summary>
    private bool CanStartCoTrace() => !IsDisposed
        && Source is LocalConnectionVM { IsCoTraceShutdownReserved: false, CoTrace.State.SessionId: null } && CoTraceAvailable
        && !CoTraceSharing && CanSend;
    /// <summary>
    /// Configuring only requires a CoTrace host that is sharing. Stopping requires a session id,
    /// even if sharing has already ended.
    /// </summary>
    private bool CanConfigureCoTrace() => !IsDisposed && CoTraceAvailable && CoTraceSharing;
    private bool CanStopCoTrace() => !IsDisposed && Source is LocalConnectionVM { CoTrace.State.SessionId: not null };

    [RelayCommand(CanExecute = nameof(CanStartCoTrace))]
    private async Task StartCoTraceAsync()
    {
        if (Source is not LocalConnectionVM { CoTrace: { } session } || IsDisposed)
        {
            return;
        }
        try
        {
            // Starts with the options built from the current toggles, rather than from a draft.
            var result = await session.StartAsync(CurrentCoTraceOptions());
            if (!IsDisposed)
            {
                CoTraceMessage = result.Status is "ok" or "already_sharing" ? string.Empty : CoTracePresentation.DescribeStart(result);
                RefreshCoTrace();
            }
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                CoTraceMessage = Resource.CoTraceStartFailed;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfigureCoTrace))]
    private async Task ConfigureCoTraceAsync()
    {
        if (Source is not LocalConnectionVM { CoTrace: { } session } || IsDisposed)
        {
            return;
        }
        try
        {
            // The first patch field is left null. The remaining six carry the current permission
            // toggles and the participant limit.
            var result = await session.ConfigureAsync(new CoTraceOptionsPatch(
                null,
                CoTraceAllowGuest,
                CoTraceMemberCommand,
                CoTraceGuestCommand,
                CoTraceMemberChat,
                CoTraceGuestChat,
                CoTraceMaxParticipants));
            if (!IsDisposed)
            {
                // Unlike starting, only "ok" counts as success here.
                CoTraceMessage = result.Status == "ok" ? string.Empty : CoTracePresentation.DescribeSettings(result);
                RefreshCoTrace();
            }
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                CoTraceMessage = Resource.CoTraceSettingsUnknown;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanStopCoTrace))]
    private async Task StopCoTraceAsync() => await EndCoTraceAsync();

    /// <summary>
    /// Stops hosting or leaves as a guest, sets CoTraceMessage to the outcome and returns it. After
    /// disposal it returns an empty string instead.
    /// </summary>
    public async Task<string> EndCoTraceAsync()
    {
        if (IsDisposed)
        {
            return string.Empty;
        }
        try
        {
            if (Source is LocalConnectionVM { CoTrace: { } host })
            {
                var result = await host.StopAsync();
                if (IsDisposed)
                {
                    return string.Empty;
                }
                // A "stopped" result that carries a settlement shows the settlement. Every other
                // result is described as a stop.
                CoTraceMessage = result is { Status: "stopped", Settlement: { HasSettlement: true } settlement }
                    ? CoTracePresentation.DescribeSettlement(result.Settlement)
                    : CoTracePresentation.DescribeStop(result);
            }
            else if (Source is LocalCoTraceGuestVM guest)
            {
                // The exit summary is built from the state before LeaveAsync is awaited. It is
                // used only when no settlement is present afterward.
                var summary = guest.ShareStartTime is { } startedAt
                    ? CoTracePresentation.DescribeGuestExit(guest.GuestSession.State, new DateTimeOffset(startedAt), DateTimeOffset.Now)
                    : string.Format(Resource.TerminatedSession, guest.Sid);
                var result = await guest.LeaveAsync();
                if (IsDisposed)
                {
                    return string.Empty;
                }
                CoTraceMessage = result.Status == "left"
                    ? guest.GuestSession.State.Settlement is { HasSettlement: true } settlement
                        ? CoTracePresentation.DescribeGuestSettlement(settlement)
                        : summary
                    : CoTracePresentation.DescribeGuest(result.Status);
                // Consumes the receipt so that a later TakeCoTraceSettlementNotice does not report
                // the same settlement again.
                if (result.Status == "left")
                {
                    TakeCoTraceSettlementNotice();
                }
            }
            RefreshCoTrace();
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                // A thrown stop or leave means the end was not confirmed, and the message says so.
                CoTraceMessage = Resource.CoTraceStopUnconfirmed;
            }
        }
        return IsDisposed ? string.Empty : CoTraceMessage;
    }

    public DocumentVM Source { get; }
    public WorkspaceDocumentKind Kind { get; }
    public bool IsConnection => Kind == WorkspaceDocumentKind.Connection;
    public bool IsPowerShell => Kind == WorkspaceDocumentKind.PowerShell;
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;
    /// <summary>
    /// Serial-capable sources report Connected, and PowerShell terminals report IsInitialized. Any
    /// other source falls back to whether the document kind is Connection or PowerShell.
    /// </summary>
    public bool CanSend => _disposed == 0 && ((Source as IConnectedSerialDocument)?.Connected
        ?? ((Source as PowerShellTerminalVM)?.IsInitialized ?? (IsConnection || IsPowerShell)));

    /// <summary>
    /// Pattern order matters: a connection that is still connecting shows "connecting" even before
    /// its Connected check is reached.
    /// </summary>
    public string ConnectionStatus => Source switch
    {
        LocalConnectionVM { IsConnecting: true } => Avalonia.Properties.Strings.Shell_DocStatusConnecting,
        LocalConnectionVM { Connected: true } => Avalonia.Properties.Strings.Shell_DocStatusConnected,
        LocalConnectionVM => Avalonia.Properties.Strings.Shell_DocStatusDisconnected,
        LocalCoTraceGuestVM { Connected: true } => Avalonia.Properties.Strings.Shell_DocStatusCoTraceConnected,
        LocalCoTraceGuestVM => Avalonia.Properties.Strings.Shell_DocStatusCoTraceDisconnected,
        PowerShellTerminalVM { IsInitialized: false } => Avalonia.Properties.Strings.Shell_DocStatusConsoleStopped,
        PowerShellTerminalVM => Avalonia.Properties.Strings.Shell_DocStatusConsoleRunning,
        _ => string.Empty
    };

    public bool IsWelcome => Kind == WorkspaceDocumentKind.Welcome;
    public bool HasOutput => !IsWelcome;
    /// <summary>
    /// Both buffers hold at most MaximumCharacters. The Changed handlers wired in the constructor
    /// keep MonitorMetadata in step with them.
    /// </summary>
    public IncrementalTextBuffer TextBuffer { get; } = new(MaximumCharacters);
    public IncrementalTextBuffer HexBuffer { get; } = new(MaximumCharacters);
    /// <summary>
    /// Setting the transcript replaces the buffer. That is a change outside Drain, so the metadata
    /// is reset.
    /// </summary>
    public string Transcript { get => TextBuffer.Snapshot; set => TextBuffer.Replace(value); }
    public string HexTranscript { get => HexBuffer.Snapshot; set => HexBuffer.Replace(value); }
    public SerialTranscriptMetadata MonitorMetadata { get; } = new();

    /// <summary>
    /// Delegates to the source when it is a TextDocumentVM. The local field is still updated, so
    /// the value survives if there is no such source.
    /// </summary>
    public bool MonitorWordHighlight
    {
        get => Source is TextDocumentVM source ? source.WordHighlight : _monitorWordHighlight;
        set
        {
            // Compares against the effective value, which may come from the source. A value the
            // source already holds raises no notification.
            if (MonitorWordHighlight == value)
            {
                return;
            }

            _monitorWordHighlight = value;
            if (Source is TextDocumentVM source)
            {
                source.WordHighlight = value;
            }
            OnPropertyChanged();
        }
    }

    public bool CreateInputMarker
    {
        get => Source is SerialDataDocumentVM source ? source.CreateInputMarker : _createInputMarker;
        set
        {
            if (CreateInputMarker == value)
            {
                return;
            }

            _createInputMarker = value;
            if (Source is SerialDataDocumentVM source)
            {
                source.CreateInputMarker = value;
            }
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Connection documents show the dropped-chunk count once any chunk was dropped, and a
    /// recent-data notice otherwise.
    /// </summary>
    public string DisplayNotice => IsConnection
        ? DroppedDisplayChunks is not 0
            ? string.Format(CultureInfo.CurrentCulture, Avalonia.Properties.Strings.Shell_DocNoticeDroppedOutput, DroppedDisplayChunks)
            : Avalonia.Properties.Strings.Shell_DocNoticeRecentData
        : IsPowerShell ? Avalonia.Properties.Strings.Shell_DocNoticeConsole : string.Empty;

    /// <summary>
    /// DisplayNotice is derived from DroppedDisplayChunks, so it must be re-announced whenever that
    /// count changes.
    /// </summary>
    partial void OnDroppedDisplayChunksChanged(long value) => OnPropertyChanged(nameof(DisplayNotice));

    public WorkspaceDocumentVM(string title, WorkspaceDocumentKind kind, IUiDispatcher dispatcher, DocumentVM? source = null)
        : base(title, title, Guid.NewGuid().ToString("N"))
    {
        Kind = kind;
        // Following output is on by default only for connection and PowerShell documents.
        FollowOutput = IsConnection || IsPowerShell;
        Source = source;
        _dispatcher = dispatcher;
        // Runs after Kind and Source are assigned, because it checks IsConnection and subscribes
        // to the source.
        InitializeTimestampPresentation();
        // Edits made outside a drain reset the metadata. A reset during a drain also flags the
        // batch as invalidated, so Drain returns without committing metadata for text that was
        // just wiped.
        TextBuffer.Changed += (_, change) =>
        {
            if (!_committingMonitorBatch || change.IsReset)
            {
                if (_committingMonitorBatch)
                {
                    _monitorBatchInvalidated = true;
                }
                ResetMonitorMetadata();
            }
            OnPropertyChanged(nameof(Transcript));
        };
        HexBuffer.Changed += (_, change) =>
        {
            if (!_committingMonitorBatch || change.IsReset)
            {
                if (_committingMonitorBatch)
                {
                    _monitorBatchInvalidated = true;
                }
                ResetMonitorMetadata();
            }
            OnPropertyChanged(nameof(HexTranscript));
        };
        IsOpen = true;
        IsActive = true;

        // A document without a source receives no messenger traffic. It only gets text through
        // AppendText.
        if (source is not null)
        {
            source.PropertyChanged += SourceChanged;
            RefreshCoTrace();
            // Binary data from any document arrives here and is filtered to this document's source
            // by reference. Decoding happens under the gate because the decoder is stateful and
            // the handler can run on any thread.
            WeakReferenceMessenger.Default.Register<DocumentBinaryMessage>(this, (_, m) =>
            {
                if (!ReferenceEquals(m.Messenger, Source))
                {
                    return;
                }
                lock (_outputGate)
                {
                    if (_disposed != 0)
                    {
                        return;
                    }
                    // With echo off, sent and macro data never reach the decoder. Received data is
                    // always shown.
                    if ((m.DataProp is DataProperty.ToSend or DataProperty.Macro) && !EchoSentData)
                    {
                        return;
                    }
                    var direction = m.DataProp switch
                    {
                        DataProperty.Received => SerialMonitorDataSource.Received,
                        DataProperty.ToSend => SerialMonitorDataSource.Sent,
                        DataProperty.Macro => SerialMonitorDataSource.Macro,
                        _ => SerialMonitorDataSource.Other
                    };
                    // The decoder stamps the packet with the current UTC time. It also attaches
                    // the sending participant, if one is known, for sent or macro data.
                    var packet = _monitorDecoder.Prepare(m.Data.AsSpan(), direction, DateTimeOffset.UtcNow, MaximumCharacters, CaptureMonitorSender(m));
                    // Only typed sends (not macros) on a connection document become input markers,
                    // and only while the source's CreateInputMarker setting is on.
                    var inputMarker = IsConnection && m.DataProp == DataProperty.ToSend && Source is SerialDataDocumentVM { CreateInputMarker: true };
                    Enqueue(packet, inputMarker);
                }
            });
            // Text messages either ask for the transcript or deliver text to show.
            WeakReferenceMessenger.Default.Register<DocumentMessage>(this, (_, m) =>
            {
                if (!ReferenceEquals(m.Messenger, Source))
                {
                    return;
                }
                // GetText is answered synchronously by writing the current transcript back into
                // the message.
                if (m.MessageType == DocumentMessageType.GetText)
                {
                    m.Data = Transcript;
                }
                else
                {
                    if (EchoSentData || (m.DataProp != DataProperty.ToSend && m.DataProp != DataProperty.Macro))
                    {
                        var inputMarker = IsConnection && m.DataProp == DataProperty.ToSend && Source is SerialDataDocumentVM { CreateInputMarker: true };
                        // Received text is also placed in the hex column, while sent text gets an
                        // empty hex string.
                        Enqueue(m.Data, m.DataProp == DataProperty.Received ? m.Data : string.Empty, inputMarker);
                    }
                }
            });

            if (source is PowerShellTerminalVM terminal)
            {
                // PowerShell output is matched by terminal title rather than by messenger
                // reference.
                WeakReferenceMessenger.Default.Register<PowerShellOutputMessage>(this, (_, m) =>
                {
                    if (m.Title != terminal.Title) return;
                    lock (_outputGate)
                    {
                        if (_disposed == 0)
                        {
                            // The terminal filter keeps state across chunks, so it runs under the
                            // same gate that ClearTranscript and SourceChanged use to reset it.
                            Enqueue(_terminalText.Filter(m.Output), string.Empty);
                        }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Appends plain text with no hex counterpart. It passes through the same bounded queue as
    /// messenger data.
    /// </summary>
    public void AppendText(string text) => Enqueue(text, string.Empty);

    /// <summary>
    /// Returns null for received data, and for sent data with no participant id, role or prefix.
    /// Otherwise it pairs the participant with the session id of the current source kind.
    /// </summary>
    private SerialMonitorSender? CaptureMonitorSender(DocumentBinaryMessage message)
    {
        if (message.DataProp is not (DataProperty.ToSend or DataProperty.Macro)
            || (string.IsNullOrWhiteSpace(message.ParticipantId)
                && string.IsNullOrWhiteSpace(message.ParticipantRole)
                && string.IsNullOrWhiteSpace(message.Prefix)))
        {
            return null;
        }
        var sid = Source switch
        {
            LocalConnectionVM connection => connection.CoTraceState.SessionId,
            LocalCoTraceGuestVM guest => guest.Sid,
            SerialLiveShareVM share => share.Sid,
            _ => null
        };
        return new SerialMonitorSender(
            message.ParticipantId ?? string.Empty,
            message.ParticipantRole ?? string.Empty,
            message.Prefix,
            sid ?? string.Empty);
    }

    /// <summary>
    /// Queues a write of the visible transcript to a file behind any earlier exports. The returned
    /// task reflects this export's own outcome.
    /// </summary>
    public Task ExportTranscriptAsync(string path, CancellationToken cancellationToken = default, IProgress<long>? progress = null)
    {
        // The snapshot reads the buffers, which Drain mutates on the UI thread. Capturing it
        // anywhere else could race with an append.
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("화면 내보내기 snapshot은 UI 스레드에서 캡처해야 합니다.");
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Whichever view is active when export is requested, hex or text, is the one written.
        var snapshot = ShowHex ? HexTranscript : Transcript;
        Task previous;
        // The tail swap and the registration in _exports happen under the gate. Disposal then sees
        // either the full registration or throws ObjectDisposedException here.
        lock (_outputGate)
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            previous = _exportTail;
            _exportTail = completion.Task;
            _exports.Add(completion.Task);
        }
        // Not awaited. The caller observes the outcome through the completion task, which
        // CompleteExportAsync always settles.
        _ = CompleteExportAsync(previous, path, snapshot, cancellationToken, progress, completion);
        return completion.Task;
    }

    /// <summary>
    /// Waits for the previous export, then writes the snapshot on the thread pool. It records the
    /// outcome in the completion and removes the export from the active set.
    /// </summary>
    private async Task CompleteExportAsync(
        Task previous,
        string path,
        string snapshot,
        CancellationToken cancellationToken,
        IProgress<long>? progress,
        TaskCompletionSource completion)
    {
        Exception? failure = null;
        try
        {
            // Cancellation comes from either disposal or the caller's token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_exportCancellation.Token, cancellationToken);
            // The previous export's failure is ignored. It is awaited only so that files are
            // written in order.
            try { await previous.ConfigureAwait(false); }
            catch (Exception) { }
            // An export cancelled while waiting in line never starts writing.
            linked.Token.ThrowIfCancellationRequested();
            await Task.Run(() => TextSnapshotExport.WriteAsync(path, snapshot, linked.Token, progress)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        lock (_outputGate)
        {
            // Cleanup failures are kept so that DisposeCoreAsync can report them, even if nobody
            // observes this export's task.
            if (failure is PhysicalFileCleanupException cleanupFailure)
            {
                _exportCleanupFailures.Add(cleanupFailure);
            }
            _exports.Remove(completion.Task);
        }
        if (failure is OperationCanceledException canceled)
        {
            // Cancellation settles the task as cancelled, with the token carried by the exception.
            completion.TrySetCanceled(canceled.CancellationToken);
        }
        else if (failure is not null)
        {
            completion.TrySetException(failure);
        }
        else
        {
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Reacts to source property changes, which may be raised on any thread. UI-bound updates are
    /// posted to the dispatcher; decoder and filter resets happen under the gate.
    /// </summary>
    private void SourceChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(Title)
            && Source is LocalConnectionVM connection)
        {
            // Title is updated inline when already on the UI thread, so no stale title is posted
            // behind newer work.
            if (_dispatcher.CheckAccess())
            {
                if (_disposed == 0) Title = connection.Title;
            }
            else _dispatcher.Post(() =>
            {
                if (_disposed == 0) Title = connection.Title;
            });
        }
        else if (args.PropertyName == nameof(LocalConnectionVM.WordHighlight))
        {
            _dispatcher.Post(() =>
            {
                if (_disposed == 0)
                {
                    OnPropertyChanged(nameof(MonitorWordHighlight));
                }
            });
        }
        else if (args.PropertyName == nameof(LocalCoTraceGuestVM.ConnectionGeneration) && Source is LocalCoTraceGuestVM)
        {
            // A new guest connection generation starts a fresh receive stream. The decoder is
            // reset with a discontinuity.
            lock (_outputGate)
            {
                if (_disposed == 0)
                {
                    _monitorDecoder.ResetReceive(true);
                }
            }
        }
        else if (args.PropertyName == nameof(SerialDataDocumentVM.CreateInputMarker))
        {
            _dispatcher.Post(() =>
            {
                if (_disposed == 0)
                {
                    OnPropertyChanged(nameof(CreateInputMarker));
                }
            });
        }
        else if (args.PropertyName == nameof(LocalConnectionVM.CoTraceState)
            || (Source is LocalCoTraceGuestVM
                && args.PropertyName is nameof(LocalCoTraceGuestVM.GuestState)
                    or nameof(LocalCoTraceGuestVM.ShareInfoMessage)
                    or nameof(LocalCoTraceGuestVM.ShowShareInfoBar)
                    or nameof(LocalCoTraceGuestVM.ShareStartTime)
                    or nameof(LocalCoTraceGuestVM.SettlementSummary)))
        {
            // Any co-trace state change on a host, or a guest state or info change on a guest,
            // triggers a full refresh on the UI thread.
            _dispatcher.Post(RefreshCoTrace);
        }
        else if (args.PropertyName is nameof(IConnectedSerialDocument.Connected) or nameof(LocalConnectionVM.IsConnecting)
                 or nameof(LocalCoTraceGuestVM.ExceptionMessage) or nameof(PowerShellTerminalVM.IsInitialized))
        {
            lock (_outputGate)
            {
                if (_disposed != 0)
                {
                    return;
                }
                // A reconnect marks a receive discontinuity. Decoding therefore does not continue
                // from partial data left by the earlier connection.
                if (args.PropertyName == nameof(IConnectedSerialDocument.Connected)
                    && Source is LocalConnectionVM { Connected: true })
                {
                    _monitorDecoder.ResetReceive(discontinuity: true);
                }
                // A stopped PowerShell console resets the terminal filter, so a later session does
                // not inherit its state.
                if (args.PropertyName == nameof(PowerShellTerminalVM.IsInitialized)
                    && Source is PowerShellTerminalVM { IsInitialized: false })
                {
                    _terminalText.Reset();
                }
            }
            // Send-related state is refreshed after any connection state change. Guests also
            // refresh the co-trace info, because their status text depends on Connected.
            _dispatcher.Post(() =>
            {
                if (_disposed != 0)
                {
                    return;
                }
                if (Source is LocalConnectionVM connection)
                {
                    ErrorMessage = connection.ExceptionMessage;
                }
                else if (Source is LocalCoTraceGuestVM guestConnection)
                {
                    ErrorMessage = guestConnection.ExceptionMessage;
                }
                OnPropertyChanged(nameof(CanSend));
                OnPropertyChanged(nameof(ConnectionStatus));
                SendCommand.NotifyCanExecuteChanged();
                StartCoTraceCommand.NotifyCanExecuteChanged();
                if (Source is LocalCoTraceGuestVM)
                {
                    RefreshCoTrace();
                }
            });
        }
    }

    /// <summary>
    /// Truncates each string to its suffix before queuing. For example, a 250,000-character text
    /// keeps only its final 200,000 characters.
    /// </summary>
    private void Enqueue(string text, string hex, bool inputMarker = false)
        => Enqueue(SerialMonitorChunk.Opaque(BoundedText.Suffix(text, MaximumCharacters), BoundedText.Suffix(hex, MaximumCharacters)), inputMarker);

    /// <summary>
    /// Queues a packet, or drops it when the pending budget is exhausted. It posts a drain only if
    /// none is already scheduled.
    /// </summary>
    private void Enqueue(SerialMonitorChunk packet, bool inputMarker = false)
    {
        var shouldSchedule = false;
        lock (_outputGate)
        {
            if (_disposed != 0) return;
            // Empty packets are ignored without touching counters or scheduling.
            if (packet.Text.Length is 0 && packet.Hex.Length is 0) return;
            // For example, with 450,000 characters pending, a packet of 30,000 text plus 30,000
            // hex characters would reach 510,000. It is dropped and counted.
            if (_pendingCharacters + packet.Text.Length + packet.Hex.Length > MaximumPendingCharacters)
            {
                _droppedChunks++;
                _metadataGapPending = true;
                // Dropping received bytes breaks the decoder's stream continuity, so its receive
                // state is reset.
                if (packet.Source == SerialMonitorDataSource.Received)
                {
                    _monitorDecoder.ResetReceive(true);
                }
                return;
            }
            if (_metadataGapPending)
            {
                // The first packet accepted after a drop carries the discontinuity flag, so the
                // metadata can mark the gap.
                packet = packet.WithDiscontinuity();
                _metadataGapPending = false;
            }
            _pendingCharacters += packet.Text.Length + packet.Hex.Length;
            _pending.Enqueue((packet, inputMarker));
            if (_scheduled == 0)
            {
                _scheduled = 1;
                shouldSchedule = true;
            }
        }
        if (shouldSchedule)
        {
            // Posted outside the lock so the dispatcher call never runs while _outputGate is held.
            ScheduleDrain();
        }
    }

    private void ScheduleDrain()
    {
        // Prefers a dedicated transcript queue when the dispatcher provides one.
        if (_dispatcher is ITranscriptDispatcher transcriptDispatcher)
        {
            transcriptDispatcher.PostTranscript(Drain);
        }
        else
        {
            _dispatcher.Post(Drain);
        }
    }

    /// <summary>
    /// Runs on the dispatcher. It takes one batch under the lock, then appends text and hex outside
    /// it and commits metadata only if nothing interfered.
    /// </summary>
    private void Drain()
    {
        var text = new StringBuilder();
        var hex = new StringBuilder();
        List<IncrementalTextRange>? inputTextRanges = null;
        List<IncrementalTextRange>? inputHexRanges = null;
        var packets = new List<SerialMonitorChunk>();
        bool continueDrain;
        long drainGeneration;
        long droppedAtBatchStart;
        lock (_outputGate)
        {
            if (_disposed != 0) return;
            var drained = 0;
            // The post-increment check lets at most 256 packets through per pass. A large backlog
            // is spread over several dispatcher turns instead of blocking one.
            while (drained++ < 256 && _pending.TryDequeue(out var item))
            {
                var packet = item.Packet;
                packets.Add(packet);
                _pendingCharacters -= packet.Text.Length + packet.Hex.Length;
                if (item.InputMarker)
                {
                    // Input marker ranges are offsets into this batch's combined text or hex,
                    // taken before the packet is appended. Empty sides get no range.
                    if (packet.Text.Length is not 0)
                    {
                        (inputTextRanges ??= []).Add(new IncrementalTextRange(text.Length, packet.Text.Length));
                    }
                    if (packet.Hex.Length is not 0)
                    {
                        (inputHexRanges ??= []).Add(new IncrementalTextRange(hex.Length, packet.Hex.Length));
                    }
                }
                text.Append(packet.Text);
                hex.Append(packet.Hex);
            }
            drainGeneration = _outputGeneration;
            // While items remain, _scheduled stays 1 so Enqueue posts nothing. The finally block
            // reposts Drain instead.
            continueDrain = _pending.Count is not 0;
            _scheduled = continueDrain ? 1 : 0;
            // The dropped count is sampled with the batch, so the displayed number matches the
            // data actually committed.
            droppedAtBatchStart = _droppedChunks;
        }
        try
        {
            // A clear or disposal between the lock and here makes the dequeued batch stale. It is
            // discarded.
            if (_disposed != 0 || drainGeneration != _outputGeneration)
            {
                return;
            }
            // Metadata is invalidated before touching the buffers, so readers do not pair the old
            // metadata with new text.
            MonitorMetadata.Invalidate();
            _committingMonitorBatch = true;
            _monitorBatchInvalidated = false;
            // Versions are captured so that changes caused by anything other than this batch's own
            // appends can be detected.
            var expectedTextVersion = TextBuffer.Version;
            var expectedHexVersion = HexBuffer.Version;
            // Appending raises Changed. The handler can reset or clear the buffer, so all guards
            // are rechecked afterward.
            TextBuffer.Append(text.ToString(), inputTextRanges);
            if (_disposed != 0 || drainGeneration != _outputGeneration || _monitorBatchInvalidated)
            {
                return;
            }
            // A non-empty append raises the text version by exactly one, and the hex version must
            // not change yet. For example, text version 10 must become 11. Any other value means
            // another edit happened, so the metadata is reset instead of committed.
            if (TextBuffer.Version != expectedTextVersion + (text.Length is not 0 ? 1 : 0) || HexBuffer.Version != expectedHexVersion)
            {
                ResetMonitorMetadata();
                return;
            }
            HexBuffer.Append(hex.ToString(), inputHexRanges);
            if (_disposed != 0 || drainGeneration != _outputGeneration || _monitorBatchInvalidated)
            {
                return;
            }
            // After the hex append, both versions must equal their start values plus one for each
            // non-empty side.
            if (TextBuffer.Version != expectedTextVersion + (text.Length is not 0 ? 1 : 0) || HexBuffer.Version != expectedHexVersion + (hex.Length is not 0 ? 1 : 0))
            {
                ResetMonitorMetadata();
                return;
            }
            // Commits the packets' metadata against the buffer lengths and versions it was built
            // for.
            MonitorMetadata.CommitBatch(packets, TextBuffer.Length, HexBuffer.Length, TextBuffer.Version, HexBuffer.Version);
            DroppedDisplayChunks = droppedAtBatchStart;
        }
        finally
        {
            // Cleared even when a guard returned early, so later outside edits are again treated
            // as resets.
            _committingMonitorBatch = false;
            if (continueDrain && _disposed == 0)
            {
                // Reposts a pass for the remaining packets, unless the document was disposed
                // meanwhile.
                ScheduleDrain();
            }
        }
    }

    private void ResetMonitorMetadata()
        => MonitorMetadata.Reset(TextBuffer.Length, HexBuffer.Length, TextBuffer.Version, HexBuffer.Version);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Clears the previous error so only this attempt's failure is shown.
        ErrorMessage = string.Empty;
        try
        {
            if (Source is IConnectedSerialDocument serial)
            {
                byte[] payload;
                if (SendAsHex)
                {
                    // Whitespace is stripped before validation. For example, "0A 1b" becomes
                    // "0A1b" and sends the bytes 0x0A and 0x1B.
                    var hex = string.Concat(Input.Where(c => !char.IsWhiteSpace(c)));
                    if (!hex.All(char.IsAsciiHexDigit))
                    {
                        ErrorMessage = Resource.Mgr_HexInvalidCharacter;
                        return;
                    }
                    // An odd digit count cannot form whole bytes, so it is rejected before the
                    // conversion would throw.
                    if (hex.Length % 2 != 0)
                    {
                        ErrorMessage = Resource.Mgr_HexPairRequired;
                        return;
                    }
                    payload = Convert.FromHexString(hex);
                }
                else
                {
                    // Text is sent as UTF-8, with CR LF appended when AppendNewLine is on.
                    payload = Encoding.UTF8.GetBytes(Input + (AppendNewLine ? "\r\n" : string.Empty));
                }
                await serial.InputDataToPortAsync(payload);
            }
            else if (Source is PowerShellTerminalVM terminal)
            {
                // The terminal can refuse a command. Its reason is shown, or a generic failure
                // message when it gives none.
                if (!terminal.TryExecuteCommand(Input, out var rejectionReason))
                {
                    ErrorMessage = rejectionReason ?? Avalonia.Properties.Strings.Shell_PowerShellInputSendFailed;
                }
            }
        }
        catch (Exception ex)
        {
            // Any send failure is shown in the document instead of propagating out of the command.
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void ClearTranscript()
    {
        // Drops queued output and resets the decoder, the filter and the counters together under
        // the gate. The generation bump makes any drain that already dequeued a batch discard it.
        lock (_outputGate)
        {
            _pending.Clear();
            _pendingCharacters = 0;
            _droppedChunks = 0;
            _monitorDecoder.ResetReceive(false);
            _metadataGapPending = false;
            _terminalText.Reset();
            _outputGeneration++;
        }
        // Read after the lock, then compared again after TextBuffer.Clear. Its Changed handler may
        // cause disposal or another clear, in which case the rest is skipped.
        var clearedGeneration = _outputGeneration;
        TextBuffer.Clear();
        if (_disposed != 0 || clearedGeneration != _outputGeneration)
        {
            return;
        }
        HexBuffer.Clear();
        DroppedDisplayChunks = 0;
        if (Source is SerialDataDocumentVM source)
        {
            // A serial source's received-byte total is reset to zero along with the display.
            source.TotalReceivedBytes = "0";
        }
        (Source as LocalConnectionVM)?.ShowSerialSummary();
    }

    /// <summary>
    /// Does nothing. Subscriptions, exports and the source are released in DisposeAsync.
    /// </summary>
    protected override void Close()
    {
    }

    /// <summary>
    /// Only the first call creates the completion and starts teardown. Every call, concurrent or
    /// later, returns the same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task completion;
        TaskCompletionSource? owned = null;
        lock (_disposeGate)
        {
            if (_disposeTask is null)
            {
                owned = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = owned.Task;
            }
            completion = _disposeTask;
        }
        if (owned is not null)
        {
            _ = CompleteDisposalAsync(owned);
        }
        return new ValueTask(completion);
    }

    /// <summary>
    /// Moves the teardown outcome, success or failure, into the shared completion.
    /// </summary>
    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Stops intake first, then releases the source and waits for exports. All failures are
    /// collected and thrown together at the end.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        Task[] activeExports;
        var failures = new List<Exception>();

        // 구독 중지, 지연 이벤트 무효화, 출력 큐 소유권 반환, export 취소는 하나의 규칙이다.
        lock (_outputGate)
        {
            // Once _disposed is set under the gate, every handler and Enqueue sees it on its next
            // locked check, and no new export can register.
            _disposed = 1;
            _pending.Clear(); _pendingCharacters = 0;
            // The export set is copied under the gate because finishing exports remove themselves
            // from it concurrently.
            activeExports = [.. _exports];
        }
        // Cancelling makes queued exports stop before writing and running ones observe the linked
        // token.
        try { _exportCancellation.Cancel(); } catch (Exception ex) { failures.Add(ex); }
        WeakReferenceMessenger.Default.UnregisterAll(this);
        DisposeTimestampPresentation();
        if (Source is not null) Source.PropertyChanged -= SourceChanged;

        // hidden document를 닫지 않으면 실행 중 PowerShell console이 중단을 넘어 계속 실행된다.
        try
        {
            // The source is disposed when it supports async disposal, and otherwise closed through
            // its command. This ends a hidden source's work along with this document.
            if (Source is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else Source?.CloseCommand.Execute(null);
        }
        catch (Exception ex)
        {
            failures.Add(ex);
        }

        // Exports are awaited to completion. Cancellations caused by this disposal are expected
        // and not counted as failures.
        foreach (var export in activeExports)
        {
            try
            {
                await export.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_exportCancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }
        // Cleanup failures recorded by exports are added unless the same exception instance was
        // already collected from awaiting that export.
        lock (_outputGate)
        {
            foreach (var failure in _exportCleanupFailures)
            {
                if (!failures.Contains(failure, ReferenceEqualityComparer.Instance)) failures.Add(failure);
            }
        }
        _exportCancellation.Dispose();
        if (failures.Count is not 0)
        {
            throw new AggregateException(Avalonia.Properties.Strings.Shell_DocumentCleanupFailed, failures);
        }
    }

    /// <summary>
    /// Must run on the UI thread of a live connection document. A later attach replaces any earlier
    /// one.
    /// </summary>
    internal void AttachMonitorPresentation(IWorkspaceMonitorPresentation presentation)
    {
        VerifyMonitorAccess();
        _monitorPresentation = new WeakReference<IWorkspaceMonitorPresentation>(presentation);
    }

    /// <summary>
    /// Detaches only if the given presentation is the one currently attached. An outdated view
    /// therefore cannot clear a newer attachment.
    /// </summary>
    internal void DetachMonitorPresentation(IWorkspaceMonitorPresentation presentation)
    {
        if (_monitorPresentation?.TryGetTarget(out var attached) == true && ReferenceEquals(attached, presentation))
        {
            _monitorPresentation = null;
        }
    }

    /// <summary>
    /// Null when the view was collected, or when it reports that it is no longer showing this
    /// document.
    /// </summary>
    private IWorkspaceMonitorPresentation? MonitorPresentation =>
        _monitorPresentation?.TryGetTarget(out var target) == true && target.IsAvailable(this)
            ? target
            : null;

    /// <summary>
    /// Range selection, bookmarks and input markers are advertised only while a presentation is
    /// attached and available. Clearing, auto-scroll and echo are always available.
    /// </summary>
    SerialMonitorState IPelrelorMonitorSession.GetState()
    {
        VerifyMonitorAccess();
        var presentationAvailable = MonitorPresentation is not null;
        return new SerialMonitorState(
            new SerialMonitorCapabilities(
                Clear: true,
                AutoScroll: true,
                ShowSentData: true,
                RangeSelection: presentationAvailable,
                Bookmarks: presentationAvailable,
                InputMarkers: presentationAvailable),
            FollowOutput, EchoSentData, ShowHex);
    }

    void IPelrelorMonitorSession.Configure(bool? autoScroll, bool? showSentData)
    {
        VerifyMonitorAccess();
        // Access is checked again after each set, because property change notifications may run
        // code that disposes the document.
        if (autoScroll is { } follow) { FollowOutput = follow; VerifyMonitorAccess(); }
        if (showSentData is { } echo) { EchoSentData = echo; VerifyMonitorAccess(); }
    }

    Task IPelrelorMonitorSession.ClearAsync()
    {
        VerifyMonitorAccess();
        // Clearing runs synchronously on the UI thread, so the task is already complete.
        ClearTranscriptCommand.Execute(null);
        return Task.CompletedTask;
    }

    SerialMonitorSelection? IPelrelorMonitorSession.Select(bool hex, int offset, int length, string expectedSnapshot)
    {
        VerifyMonitorAccess();
        ArgumentNullException.ThrowIfNull(expectedSnapshot);
        // For example, with a 10-character snapshot, offset 8 and length 3 is rejected because
        // only 2 characters remain after the offset.
        if (offset is < 0 || length is < 0 || offset > expectedSnapshot.Length || length > expectedSnapshot.Length - offset)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "Selection is outside the displayed snapshot.");
        }
        // The caller's snapshot must still equal the displayed transcript exactly. If output
        // arrived in the meantime, the selection is refused with null rather than applied to
        // shifted text.
        if (!string.Equals(hex ? HexTranscript : Transcript, expectedSnapshot, StringComparison.Ordinal)
            || MonitorPresentation is not { } presentation
            || !presentation.TrySelect(this, hex, offset, length, expectedSnapshot))
        {
            return null;
        }
        // The line and column are computed from the caller's snapshot, which at this point equals
        // the displayed text.
        var coordinates = PelrelorMonitorCoordinates.GetPosition(expectedSnapshot, offset);
        return new SerialMonitorSelection(hex, offset, length, coordinates.line, coordinates.column);
    }

    SerialMonitorSelection? IPelrelorMonitorSession.Annotate(string kind, string action, bool hex, int? offset, int? length)
    {
        VerifyMonitorAccess();
        // Unlike Select, annotating without an available view throws instead of returning null.
        if (MonitorPresentation is not { } presentation)
        {
            throw new InvalidOperationException("The communication view is no longer attached.");
        }
        return presentation.Annotate(this, kind, action, hex, offset, length);
    }

    /// <summary>
    /// Monitor operations require a live document, the UI thread, and the Connection kind. Each
    /// check throws its own exception type.
    /// </summary>
    private void VerifyMonitorAccess()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("Monitor operations belong to the UI thread.");
        }
        if (!IsConnection)
        {
            throw new NotSupportedException("Only communication documents expose serial monitor controls.");
        }
    }

    private CustomizingVM? _timestampSettings;
    /// <summary>
    /// Incremented whenever the settings source changes or the presentation is torn down. Posted
    /// updates captured with an older value are ignored.
    /// </summary>
    private long _timestampPreferencesGeneration;
    private bool _timestampSourceSubscribed;
    private bool _timestampPresentationDisposed;
    private bool _displayTimestamps = true;
    private string _monitorTimeFormat = "HH:mm:ss.fff";
    private string _timestampFormatError = "";

    public bool DisplayTimestamps
    {
        // Mirrors the source's DisplayTime when the source is a TextDocumentVM. The local field is
        // only the fallback.
        get => Source is TextDocumentVM source ? source.DisplayTime : _displayTimestamps;
        set
        {
            VerifyTimestampAccess();
            if (DisplayTimestamps == value) return;
            _displayTimestamps = value;
            if (Source is TextDocumentVM source) source.DisplayTime = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// An invalid format leaves the current format unchanged and only publishes the validation
    /// error. A valid one clears the error and then updates the format.
    /// </summary>
    public string MonitorTimeFormat
    {
        get => _monitorTimeFormat;
        set
        {
            VerifyTimestampAccess();
            if (!PELRELOR.Common.Text.MonitorTimestampFormat.TryValidate(value, out var normalizedError))
            {
                SetProperty(ref _timestampFormatError, normalizedError, nameof(TimestampFormatError));
                return;
            }
            SetProperty(ref _timestampFormatError, "", nameof(TimestampFormatError));
            SetProperty(ref _monitorTimeFormat, value);
        }
    }

    public string TimestampFormatError => _timestampFormatError;

    /// <summary>
    /// Only connection documents with a text source track timestamps. Others keep the default
    /// values.
    /// </summary>
    private void InitializeTimestampPresentation()
    {
        if (!IsConnection) return;
        if (Source is TextDocumentVM source)
        {
            source.PropertyChanged += TimestampSourceChanged;
            _timestampSourceSubscribed = true;
            AttachTimestampSettings(source.CustomizingVM);
        }
    }

    /// <summary>
    /// Binds to a settings object and applies its values right away. Switching to a different
    /// object moves the subscription and advances the generation.
    /// </summary>
    public void AttachTimestampSettings(CustomizingVM settings)
    {
        VerifyTimestampAccess();
        ArgumentNullException.ThrowIfNull(settings);
        if (!IsConnection) throw new NotSupportedException("Only communication documents display receive timestamps.");
        if (!ReferenceEquals(_timestampSettings, settings))
        {
            if (_timestampSettings is not null) _timestampSettings.ViewerConfigChanged -= TimestampPreferencesApplied;
            _timestampSettings = settings;
            _timestampPreferencesGeneration++;
            settings.ViewerConfigChanged += TimestampPreferencesApplied;
        }
        ApplyTimestampPreferences(settings);
    }

    // This is the presentation UI-thread boundary, not (in general) the execution thread that raised the settings notification.
    private void TimestampPreferencesApplied(object? sender, EventArgs args)
    {
        // The generation and settings are captured at notification time. A post that runs after a
        // rebind or teardown then does nothing.
        var generation = _timestampPreferencesGeneration;
        if (_timestampSettings is not { } settings) return;
        void Apply()
        {
            if (_timestampPresentationDisposed || IsDisposed || generation != _timestampPreferencesGeneration || !ReferenceEquals(settings, _timestampSettings)) return;
            ApplyTimestampPreferences(settings);
        }
        if (_dispatcher.CheckAccess()) Apply(); else _dispatcher.Post(Apply);
    }

    private void ApplyTimestampPreferences(CustomizingVM settings)
    {
        // Setting DisplayTimestamps raises notifications that may tear things down, so disposal is
        // checked before the format is applied.
        DisplayTimestamps = settings.DisplayTimeInfo;
        if (_timestampPresentationDisposed || IsDisposed) return;
        MonitorTimeFormat = PELRELOR.Common.Text.MonitorTimestampFormat.Normalize(settings.TimeFormat);
    }

    /// <summary>
    /// Only DisplayTime changes matter. The cached fallback is refreshed from the source on the UI
    /// thread before the property is re-announced.
    /// </summary>
    private void TimestampSourceChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TextDocumentVM.DisplayTime)) return;
        void Notify()
        {
            if (_timestampPresentationDisposed || IsDisposed) return;
            _displayTimestamps = Source is TextDocumentVM source ? source.DisplayTime : _displayTimestamps;
            OnPropertyChanged(nameof(DisplayTimestamps));
        }

        if (_dispatcher.CheckAccess()) Notify(); else _dispatcher.Post(Notify);
    }

    /// <summary>
    /// Timestamp state is owned by the UI dispatcher. Use after disposal or teardown throws.
    /// </summary>
    private void VerifyTimestampAccess()
    {
        ObjectDisposedException.ThrowIf(_timestampPresentationDisposed || IsDisposed, this);
        if (!_dispatcher.CheckAccess()) throw new InvalidOperationException("Timestamp display options belong to the UI dispatcher.");
    }

    /// <summary>
    /// Runs once. It detaches from the settings and the source and advances the generation, so any
    /// posted update is discarded.
    /// </summary>
    private void DisposeTimestampPresentation()
    {
        if (_timestampPresentationDisposed) return;
        _timestampPresentationDisposed = true;
        _timestampPreferencesGeneration++;
        if (_timestampSettings is not null) _timestampSettings.ViewerConfigChanged -= TimestampPreferencesApplied;
        _timestampSettings = null;
        if (_timestampSourceSubscribed && Source is TextDocumentVM source) source.PropertyChanged -= TimestampSourceChanged;
        _timestampSourceSubscribed = false;
    }
}
