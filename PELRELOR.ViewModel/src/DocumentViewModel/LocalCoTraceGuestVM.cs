/*
 * Joins a remote shared trace session as a read-only guest, shows the bytes the session delivers,
 * and sends typed input back through the same session. The constructor subscribes to the session's
 * Changed and DataReceived events. JoinAsync shows a connecting overlay, awaits the session join
 * and turns a failed status into a message. OnSessionChanged rebuilds the connection flags, info
 * bar and share timing from the session state on every change. Disposal starts only once, tears
 * down the session and then cleans up on the dispatcher, and every later caller gets the same
 * task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.UI;
using PELRELOR.Infrastructure.Services;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using CollaborationJoinResult = PELRELOR.ViewModel.Collaboration.CoTraceGuestResult;

namespace PELRELOR.ViewModel.DocumentViewModel;

public sealed partial class LocalCoTraceGuestVM : SerialDataDocumentVM, IConnectedSerialDocument
{
    /// <summary>
    /// Property changes go through this dispatcher because code after ConfigureAwait(false) may
    /// resume off the UI thread.
    /// </summary>
    private readonly IUiDispatcher _dispatcher;
    private readonly CoTraceGuestChatAttachment _chatAttachment;
    /// <summary>
    /// Set once under _disposeSync; when it is non-null, disposal has begun and later DisposeAsync
    /// calls return this task.
    /// </summary>
    private Task? _disposeTask;
    private bool _disposed;

    public string Sid { get; }
    public CoTraceGuestSession GuestSession { get; }
    public CoTraceGuestState GuestState => GuestSession.State;
    /// <summary>
    /// Counts connection attempts, so observers can tell bytes from one attempt apart from bytes of
    /// the next.
    /// </summary>
    public long ConnectionGeneration { get; private set; }

    /// <summary>
    /// All three must hold: not disposed, Connected as last computed by OnSessionChanged, and the
    /// live session state reporting connected.
    /// </summary>
    public override bool IsPortConnected => !_disposed && Connected && GuestSession.State.IsConnected;
    public bool IsDisposed => _disposed;

    private readonly object _disposeSync = new();

    [ObservableProperty]
    private bool connected;

    [ObservableProperty]
    private string exceptionMessage = string.Empty;

    public LocalCoTraceGuestVM(
        string sidOrUrl, AppConfiguration config, ILoggerService loggerService,
        CustomizingVM customizingVM, MacroDlgVM macroVM, IUiDispatcher dispatcher,
        CoTraceGuestSession guestSession)
        : base(new NetworkPortVM { Host = CoTraceGuestSession.ParseSessionId(sidOrUrl) },
               config, loggerService, customizingVM, macroVM)
    {
        // The same parse gives the port host above, so Host and Sid always agree.
        Sid = CoTraceGuestSession.ParseSessionId(sidOrUrl);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        GuestSession = guestSession ?? throw new ArgumentNullException(nameof(guestSession));
        Title = $"CoTrace · {Sid}";
        _chatAttachment = new CoTraceGuestChatAttachment(GuestSession, Sid, Title);
        // The document starts read-only; OnSessionChanged later ties IsReadOnly to Connected.
        IsReadOnly = true;
        CreateInputMarker = customizingVM.MarkingInputData;
        // Both handlers are removed again in DisposeCoreAsync.
        GuestSession.Changed += OnSessionChanged;
        GuestSession.DataReceived += OnDataReceived;
    }

    public async Task<CollaborationJoinResult> JoinAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _dispatcher.InvokeAsync(() =>
        {
            IsLoading = true;
            ExceptionMessage = string.Empty;
            OverlayTitle     = Resource.OverlayTitleConnecting;
            OverlayMessage   = Resource.OverlayMessageNegotiatingConnection;
            return Task.CompletedTask;
        }).ConfigureAwait(false);

        try
        {
            var result = await GuestSession.JoinAsync(Sid, cancellationToken).ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() =>
            {
                // Both "ok" and "already_joined" count as success; any other status sets a
                // message, for example "access_denied" gives CoTraceGuestAccessDenied. The result
                // is returned whatever its status.
                if (!_disposed && result.Status is not "ok" and not "already_joined")
                {
                    ExceptionMessage = Describe(result.Status);
                }
                return Task.CompletedTask;
            }).ConfigureAwait(false);
            return result;
        }
        finally
        {
            // Runs even when the join throws or is cancelled, so the overlay never stays on
            // screen.
            await _dispatcher.InvokeAsync(() => { ResetOverlay(); return Task.CompletedTask; })
                             .ConfigureAwait(false);
        }
    }

    public Task<CollaborationJoinResult> LeaveAsync(CancellationToken cancellationToken = default)
        => GuestSession.LeaveAsync(cancellationToken);

    private void OnSessionChanged()
    {
        var state = GuestSession.State;
        // A joining phase with no Self marks a fresh attempt, so the decoders are reset to stop
        // partial data from the old connection leaking into the new one.
        if (state.Phase == "joining" && state.Self is null)
        {
            ResetLocalStreamDecoders();
            ConnectionGeneration++;
            OnPropertyChanged(nameof(ConnectionGeneration));
        }
        // share is non-null only while the session is connected and the document is not disposed;
        // Connected and IsReadOnly both follow from it.
        share            = state.IsConnected && !_disposed ? GuestSession.Realtime : null;
        Connected        = share is not null;
        IsReadOnly       = !Connected;
        // The bar shows success while connected, and a warning only when an error code exists.
        ShowShareInfoBar = Connected || state.ErrorCode is not null;
        ShareInfoBarSeverity = Connected ? "Success" : "Warning";
        ShareInfoMessage = Connected
            ? $"CoTrace · {Sid}"
            : state.ErrorCode is null ? string.Empty : Describe(state.ErrorCode);
        // The start time is stamped on the first connected update, kept through later connected
        // updates, and cleared on disconnect.
        if (Connected && !ShareStartTime.HasValue)
        {
            ShareStartTime = DateTime.Now;
        }

        if (!Connected)
        {
            ShareStartTime = null;
        }

        SettlementSummary = CoTracePresentation.DescribeGuestPayment(state);
        OnPropertyChanged(nameof(IsPortConnected));
        OnPropertyChanged(nameof(GuestState));
    }

    /// <summary>
    /// As an async void event handler, it catches its own exceptions so none escape into the
    /// session's event raise.
    /// </summary>
    private async void OnDataReceived(CoTraceGuestData data)
    {
        if (_disposed || data.Data.Length == 0) return;
        try
        {
            // Bytes from a User source are shown as received; any other source is shown as
            // outgoing, hidden when DisplayInputData is off, and titled with the participant's
            // name.
            var dataProperty = data.Source == DataSource.User
                ? DataProperty.Received
                : DataProperty.ToSend;
            if (dataProperty == DataProperty.ToSend && !DisplayInputData) return;
            if (dataProperty == DataProperty.Received)
            {
                // Only received bytes are added to the total.
                IncrementTotalReceivedBytes(data.Data.Length);
            }
            var title = dataProperty == DataProperty.ToSend
                ? ResolveParticipantDisplayName(Sid, data.Id, data.Role, fallbackToId: true)
                : string.Empty;
            await PassBytesToViewAsync(title, data.Data, dataProperty, data.Id, data.Role);
        }
        catch (Exception)
        {
            if (!_disposed)
            {
                ExceptionMessage = Resource.CoTraceGuestDisplayFailed;
            }
        }
    }

    public override Task WriteToPortAsync(ReadOnlyMemory<byte> data) => RelayAsync(data);
    public override Task InputDataToPortAsync(ReadOnlyMemory<byte> data) => RelayAsync(data);

    private async Task RelayAsync(ReadOnlyMemory<byte> data)
    {
        // Rejects the send before it reaches the session whenever writing is not possible.
        if (_disposed || IsReadOnly || !IsPortConnected)
            throw new InvalidOperationException(Resource.CoTraceGuestConnectionEnded);
        var result = await GuestSession.SendCommandAsync(data).ConfigureAwait(false);
        // On a non-ok status, the message is shown through ExceptionMessage and also thrown to the
        // caller; for example "command_rejected" gives CoTraceGuestCommandFailed.
        if (result.Status is "ok") return;
        var message = Describe(result.Status);
        await _dispatcher.InvokeAsync(() =>
        {
            if (!_disposed) ExceptionMessage = message;
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Any status not listed here, null included, falls to CoTraceGuestJoinFailed.
    /// </summary>
    public static string Describe(string status) => status switch
    {
        "login_required" => Resource.CoTraceGuestLoginRequired,
        "access_denied" => Resource.CoTraceGuestAccessDenied,
        "session_ended" or "not_found" => Resource.CoTraceGuestSessionNotFound,
        "billing_rejected" => Resource.CoTraceGuestBillingRejected,
        "cancelled" => Resource.CoTraceGuestJoinCancelled,
        "not_connected" or "connection_lost" => Resource.CoTraceGuestConnectionEnded,
        "empty_command" => Resource.CoTraceGuestEmptyCommand,
        "command_failed" or "command_rejected" => Resource.CoTraceGuestCommandFailed,
        _ => Resource.CoTraceGuestJoinFailed
    };

    protected override void Close()
    {
        // Disposal is started but not awaited, so Clear runs at once.
        _ = DisposeAsync();
        Clear?.Invoke();
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (_disposeSync)
        {
            // The lock lets only the first caller create the completion, and concurrent callers
            // share its task.
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            _disposed = true;
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // TrySetResult.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
        }
        // Not awaited here, but its outcome, including any exception, reaches callers through the
        // completion.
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
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // DataReceived is detached before the session is disposed, so no data is shown during
        // teardown.
        GuestSession.DataReceived -= OnDataReceived;
        await GuestSession.DisposeAsync().ConfigureAwait(false);
        await _dispatcher.InvokeAsync(() =>
        {
            // This final refresh runs after _disposed is set, which leaves share null, Connected
            // false and the document read-only; Changed is removed only afterwards.
            OnSessionChanged();
            _chatAttachment.Dispose();
            GuestSession.Changed -= OnSessionChanged;
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.UnregisterAll(this);
            return Task.CompletedTask;
        }).ConfigureAwait(false);
    }
}
