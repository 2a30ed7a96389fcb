/*
 * Shows, read-only, the traffic of a remote serial session joined as a guest, driving a document
 * view from a guest session. The constructor wires the session's Changed and DataReceived events.
 * OperateAsync joins under a connecting overlay. Each state change recomputes connection, info-bar
 * and settlement state, and any outgoing bytes are relayed to the host as commands. A lock-guarded
 * closed flag and a single shared disposal task make teardown happen once and silence handlers
 * that run after closing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.Infrastructure.Services;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Microsoft.Extensions.DependencyInjection;
using Lantevel.Client;
using Lantevel.Client.PELRELOR.Dtos;
using SessionSettlementDto = PELRELOR.Contracts.Services.SessionSettlementDto;
namespace PELRELOR.ViewModel.DocumentViewModel;
/// <summary>
/// Read-only live-share viewer backed by a guest session.
/// </summary>
public partial class SerialLiveShareVM : SerialDataDocumentVM, ICollaborativeGuest
{
    private readonly Shared.Services.IDialogService _dialogs;
    private readonly IServiceProvider _services;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Lock object guarding the join task, the disposal task and the switch of _closed to true.
    /// </summary>
    private readonly object _lifetime = new();
    private readonly CoTraceGuestChatAttachment _chatAttachment;
    /// <summary>
    /// Join currently in progress; reused by concurrent OperateAsync callers while it is
    /// incomplete.
    /// </summary>
    private Task? _operateTask;
    /// <summary>
    /// The one disposal task handed back to every DisposeAsync caller.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Last settlement shown, kept so repeated Changed events do not reopen the same settlement
    /// dialog.
    /// </summary>
    private (string Sid, DateTime SettledAt, decimal CreditUsed)? _shownSettlement;
    /// <summary>
    /// Set only inside DisposeAsync; handlers and queued UI callbacks check it so nothing is shown
    /// after closing.
    /// </summary>
    private bool _closed;

    [ObservableProperty]
    private bool connected;

    [ObservableProperty]
    private bool showShareActionButtons;

    [ObservableProperty]
    private string sid = string.Empty;

    [ObservableProperty]
    private string shareUrl = string.Empty;

    /// <summary>
    /// Guest session for a shared collaboration.
    /// </summary>
    public CoTraceGuestSession GuestSession { get; }

    /// <inheritdoc />
    public override bool IsPortConnected => !_closed && Connected && GuestSession.State.IsConnected;

    /// <summary>
    /// Initializes a new collaboration viewer document.
    /// </summary>
    /// <param name="api"><see cref="IApiService"/> implementation.</param>
    /// <param name="sid">A collaboration-session id.</param>
    /// <param name="appData">Application data.</param>
    /// <param name="apiService">Backend service interface.</param>
    /// <param name="dialogService">An <see cref="Shared.Services.IDialogService"/> instance.</param>
    /// <param name="serviceProvider">Service provider used for late bindings.</param>
    public SerialLiveShareVM(
        IApiService api,
        string sid,
        AppData appData,
        IApiService apiService,
        Shared.Services.IDialogService dialogService,
        IServiceProvider serviceProvider)
        : this(api, sid, appData, apiService, dialogService, serviceProvider, null)
    {
    }

    /// <summary>
    /// Accepts a prebuilt guest session, or builds one when null; the base port's Host is the
    /// parsed session id.
    /// </summary>
    public SerialLiveShareVM(
        IApiService api,
        string sid,
        AppData appData,
        IApiService apiService,
        Shared.Services.IDialogService dialogService,
        IServiceProvider serviceProvider,
        CoTraceGuestSession? guestSession) : base(new NetworkPortVM { Host = CoTraceGuestSession.ParseSessionId(sid) })
    {
        // Writes the generated backing field directly, so no property-change notification is
        // raised during construction.
        this.sid = CoTraceGuestSession.ParseSessionId(sid);
        _dialogs = dialogService;
        _services = serviceProvider;
        // Falls back to UiContextProvider.Current when no IUiDispatcher is registered.
        _dispatcher = serviceProvider.GetService<IUiDispatcher>() ?? UiContextProvider.Current;
        // The login check is a delegate, so appData.LoginUser is read each time the session calls
        // it, not captured now.
        GuestSession = guestSession ?? new CoTraceGuestSession(
            api,
            value => new SerialRealtime(value),
            _dispatcher,
            () => appData.LoginUser != null);
        // Needs GuestSession, so it must follow its assignment.
        _chatAttachment = new CoTraceGuestChatAttachment(GuestSession, Sid, Title);
        GuestSession.Changed += OnStateChanged;
        GuestSession.DataReceived += OnDataReceived;
        // Starts read-only; OnStateChanged lifts this only while connected.
        IsReadOnly = true;
    }

    /// <summary>
    /// Starts the background join operation.
    /// </summary>
    public Task OperateAsync()
    {
        lock (_lifetime)
        {
            // After disposal no join is started.
            if (_closed)
            {
                return Task.CompletedTask;
            }
            // A completed task is not reused, so calling again after a finished join starts a new
            // attempt.
            if (_operateTask is { IsCompleted: false })
            {
                return _operateTask;
            }
            return _operateTask = OperateCoreAsync();
        }
    }

    private async Task OperateCoreAsync()
    {
        // The overlay is raised on the UI thread before the join begins.
        await _dispatcher.InvokeAsync(() =>
        {
            StartOverlay(Resource.OverlayTitleConnecting, Resource.OverlayMessageNegotiatingConnection);
            return Task.CompletedTask;
        });
        try
        {
            // The resolved instance is discarded; only the act of resolving it happens here.
            _ = _services.GetService<LiveChatVM>();
            // ConfigureAwait(false) lets the continuation leave the UI thread, so every UI update
            // below goes through the dispatcher.
            var result = await GuestSession.JoinAsync(Sid).ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() =>
            {
                // The document may have closed while the join was awaited; then nothing is shown.
                if (_closed)
                {
                    return Task.CompletedTask;
                }
                // Any status other than "ok" or "already_joined" is reported as an error;
                // "already_joined" shows nothing, and only "ok" prints settings, the connected
                // notice and opens the chat window.
                if (result.Status is not ("ok" or "already_joined"))
                {
                    _dialogs.ShowError(LocalCoTraceGuestVM.Describe(result.Status));
                }
                else if (result.Status == "ok")
                {
                    var serial = GuestSession.State.SerialSettings;
                    if (serial != null)
                    {
                        ShowSerialMonitorStatus(serial);
                    }
                    DisplayMessage(string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Resource.App_CoTraceViewerConnected,
                        Sid) + Environment.NewLine,
                        DataProperty.InitMessage);
                    if (_services.GetService<LiveChatVM>() is { } chat)
                    {
                        WeakReferenceMessenger.Default.Send(new ShowToolWindowMessage(chat));
                    }
                }
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if JoinAsync throws, so the overlay never stays up.
            await _dispatcher.InvokeAsync(() =>
            {
                ResetOverlay();
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
    }

    private void OnStateChanged()
    {
        var state = GuestSession.State;
        // The realtime channel is exposed only while connected and not closed; otherwise share is
        // null.
        var share = !_closed && state.IsConnected ? GuestSession.Realtime : null;
        this.share = share;
        Connected = share != null;
        // Read-only whenever disconnected, which RelayAsync relies on to drop input.
        IsReadOnly = !Connected;
        ShowShareActionButtons = Connected;
        // && binds tighter than ||, so the bar also shows for an error code, or for a stopped
        // phase with a known session id.
        ShowShareInfoBar = Connected || state.ErrorCode != null || state.Phase == "stopped" && state.SessionId != null;
        ShareInfoBarSeverity = Connected ? "Success" : "Warning";
        ShareUrl = Connected ? string.Format(Resource.SharingDataWithSid, Sid) : string.Format(Resource.TerminatedSession, Sid);
        ShareInfoMessage = ShareUrl;
        // The start time is stamped on the first connected change and kept through later ones; any
        // disconnected change clears it.
        if (Connected && ShareStartTime == null)
        {
            ShareStartTime = DateTime.Now;
        }
        if (!Connected)
        {
            ShareStartTime = null;
        }
        SettlementSummary = CoTracePresentation.DescribeGuestPayment(state);
        // IsPortConnected is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(IsPortConnected));
        // Example: two Changed events carrying the same sid, SettledAt and CreditUsed show one
        // dialog; a different CreditUsed shows another.
        if (!_closed && state.Settlement is { HasSettlement: true } settlement)
        {
            var next = (settlement.Sid, settlement.SettledAt, settlement.CreditUsed);
            if (_shownSettlement is not { } shown
                || shown.Sid != next.Sid || shown.SettledAt != next.SettledAt || shown.CreditUsed != next.CreditUsed)
            {
                _shownSettlement = next;
                // Queued with Post rather than shown inline; _closed is checked again when it runs
                // because the document may close meanwhile.
                _dispatcher.Post(() =>
                {
                    if (!_closed)
                    {
                        ShowSettlement(settlement);
                    }
                });
            }
        }
    }

    private void OnDataReceived(CoTraceGuestData data)
    {
        // Empty chunks are ignored before any counting or display.
        if (_closed || data.Data.Length == 0)
        {
            return;
        }
        // Only serial (COM) traffic counts as received data. Every other source is treated as input,
        // shown only when DisplayInputData is on, and never added to the received-byte total.
        var property = data.Source == DataSource.COM ? DataProperty.Received : DataProperty.ToSend;
        if (property == DataProperty.ToSend && !DisplayInputData)
        {
            return;
        }
        if (property == DataProperty.Received)
        {
            IncrementTotalReceivedBytes(data.Data.Length);
        }
        // Only input traffic is labelled with a participant name, falling back to the id; COM data
        // gets an empty name.
        var participantName = property == DataProperty.ToSend
            ? ResolveParticipantDisplayName(Sid, data.Id, data.Role, fallbackToId: true)
            : string.Empty;
        // ToArray copies the bytes into a new array before they are handed on.
        SendBinaryMessage(data.Data.ToArray(), property, participantName, data.Id, data.Role);
    }

    /// <inheritdoc />
    public override Task WriteToPortAsync(ReadOnlyMemory<byte> data) => RelayAsync(data);

    /// <inheritdoc />
    public override Task InputDataToPortAsync(ReadOnlyMemory<byte> data) => RelayAsync(data);

    /// <summary>
    /// Both write paths end here, so typing and sending behave the same.
    /// </summary>
    private async Task RelayAsync(ReadOnlyMemory<byte> data)
    {
        // Input is dropped without feedback while disconnected or read-only.
        if (!IsPortConnected || IsReadOnly)
        {
            return;
        }
        var result = await GuestSession.SendCommandAsync(data).ConfigureAwait(false);
        // A non-"ok" reply is shown as an error on the UI thread, unless the document has closed.
        if (result.Status != "ok")
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (!_closed)
                {
                    _dialogs.ShowError(LocalCoTraceGuestVM.Describe(result.Status));
                }
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the host serial settings when the session is first attached.
    /// </summary>
    public void ShowSerialMonitorStatus(SerialSettingsRequest settings)
    {
        // Null settings produce no output.
        if (settings == null)
        {
            return;
        }
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Builds a header and six indented lines (port, baud, data bits, parity, stop bits,
        // handshake), ending with a blank line; enum-like values go through SerialSettingText
        // tokens.
        var status = Resource.App_CoTraceHostSerialSettings + Environment.NewLine
            + "  " + string.Format(culture, Resource.App_PortSummaryPortName, settings.PortName) + Environment.NewLine
            + "  " + string.Format(culture, Resource.Vm_PortSummaryBaudRate, settings.Baudrate) + Environment.NewLine
            + "  " + string.Format(culture, Resource.Vm_PortSummaryDataBits, settings.Databits) + Environment.NewLine
            + "  " + string.Format(culture, Resource.Vm_PortSummaryParity, SerialSettingText.ParityToken(settings.Parity)) + Environment.NewLine
            + "  " + string.Format(culture, Resource.Vm_PortSummaryStopBits, SerialSettingText.StopBitsToken(settings.Stopbits)) + Environment.NewLine
            + "  " + string.Format(culture, Resource.Vm_PortSummaryHandshake, SerialSettingText.HandshakeToken(settings.Handshake)) + Environment.NewLine
            + Environment.NewLine;
        DisplayMessage(status, DataProperty.InitMessage);
    }

    private void DisplayMessage(string text, DataProperty property)
    {
        // Text reaches the view as a DocumentMessage over the weak messenger, not by writing Text
        // directly.
        WeakReferenceMessenger.Default.Send(new DocumentMessage(this, text, property));
    }

    [RelayCommand]
    private Task ExecuteClear()
    {
        // Nothing is cleared unless the user confirms; the byte counter resets to "0" and a
        // cleared notice is written.
        if (_dialogs.ShowQuesion(Resource.QuestionClear))
        {
            Clear?.Invoke();
            Text = string.Empty;
            TotalReceivedBytes = "0";
            DisplayMessage(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resource.App_CoTraceViewerCleared,
                Sid) + Environment.NewLine,
                DataProperty.InitMessage);
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    public Task ExecuteShare()
    {
        // Toggles the bar regardless of connection; the next state change overwrites it.
        ShowShareInfoBar = !ShowShareInfoBar;
        return Task.CompletedTask;
    }

    [RelayCommand]
    public async Task ExitShare()
    {
        if (!_dialogs.ShowQuesion(Resource.QuestionExitSharing))
        {
            return;
        }
        // Shown before LeaveAsync, because a disconnected state change clears ShareStartTime and
        // the summary would then be skipped.
        ShowExitShareSummary();
        await GuestSession.LeaveAsync().ConfigureAwait(false);
    }

    private void ShowExitShareSummary()
    {
        // No summary if the session never connected.
        if (ShareStartTime is not { } startedAt)
        {
            return;
        }
        _dialogs.ShowInformation(
            Resource.ExitShareSummaryTitle,
            CoTracePresentation.DescribeGuestExit(
                GuestSession.State,
                new DateTimeOffset(startedAt),
                DateTimeOffset.Now));
    }

    private void ShowSettlement(SessionSettlementDto settlement)
    {
        _dialogs.ShowInformation(
            Resource.SessionSettlementDialogTitle,
            CoTracePresentation.DescribeGuestSettlement(settlement));
    }

    /// <summary>
    /// Cleans up a collaboration viewer.
    /// </summary>
    protected override void Close()
    {
        // Teardown runs in the background, then Clear is invoked without waiting for it.
        _ = DisposeAsync();
        Clear?.Invoke();
    }

    /// <summary>
    /// Leaves the server session then disposes local collaboration state.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (_lifetime)
        {
            // Repeated calls share the first disposal task.
            if (_disposeTask != null)
            {
                return new ValueTask(_disposeTask);
            }
            // Set under the lock before any teardown, so OperateAsync and the handlers stop acting
            // at once.
            _closed = true;
            // RunContinuationsAsynchronously keeps awaiters from running inline inside
            // CompleteDisposalAsync.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
        }
        // Not awaited here; CompleteDisposalAsync reports the outcome through completion.
        _ = CompleteDisposalAsync(completion);
        return new ValueTask(completion.Task);
    }

    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            // A teardown failure surfaces to whoever awaits DisposeAsync.
            completion.TrySetException(ex);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Data is unsubscribed first so no chunk arrives while the session is disposed.
        GuestSession.DataReceived -= OnDataReceived;
        await GuestSession.DisposeAsync().ConfigureAwait(false);
        await _dispatcher.InvokeAsync(() =>
        {
            // A last recompute with _closed true clears share, Connected and ShareStartTime before
            // Changed is unsubscribed.
            OnStateChanged();
            _chatAttachment.Dispose();
            GuestSession.Changed -= OnStateChanged;
            // Drops every messenger registration held for this instance.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            return Task.CompletedTask;
        }).ConfigureAwait(false);
    }
}
