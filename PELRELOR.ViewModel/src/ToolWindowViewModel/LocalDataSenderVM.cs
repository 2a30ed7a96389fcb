/*
 * Sends a text or hex payload to one of the connected serial documents, once or repeatedly, with
 * an optional integrity code and an optional compiled script that transforms the packet before it
 * goes out. SetConnections copies the connected documents into Common's port list and picks a
 * target. A selection revision counter keeps a port the user picked from being overwritten by an
 * update that started earlier. A send builds the packet and captures the script on the UI thread,
 * then RunAsync transforms it once and writes it the requested number of times. Script builds and
 * file loads share a revision counter, and while either is pending sending is blocked. State is
 * changed on the UI thread, which VerifyUiThread checks, and DisposeAsync runs cleanup there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts;
using PELRELOR.Contracts.UI;
using PELRELOR.Script;
using PELRELOR.Script.Execution;
using PELRELOR.Shared.Messages;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Properties;
using Lantevel.Integrity;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

public sealed partial class LocalDataSenderVM : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// 1,048,576 bytes; caps the encoded body, the framed packet and the script output passed to
    /// TransformAsync.
    /// </summary>
    public const int MaximumPayloadBytes = 1024 * 1024;
    /// <summary>
    /// Checked only for repeated sends; a single send always uses a count of 1.
    /// </summary>
    public const int MaximumRepeatCount = 10000;
    public const int MinimumIntervalMilliseconds = 10;
    /// <summary>
    /// 3,600,000 ms is one hour; like the minimum, it is enforced only when repeating.
    /// </summary>
    public const int MaximumIntervalMilliseconds = 3600000;
    private readonly IUiDispatcher _dispatcher;
    private readonly List<IConnectedSerialDocument> _connections = [];
    private CancellationTokenSource? _operationCancellation;
    private IConnectedSerialDocument? _operationTarget;
    private Task? _operationTask;
    private Task? _disposeTask;
    private readonly object _disposeGate = new();
    /// <summary>
    /// 0 while alive, 1 once disposal starts; set with Interlocked and read with Volatile because
    /// DisposeAsync may run on any thread.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Reentrancy guard for SetConnections: a nested call made while the loop runs only stores its
    /// snapshot in _pendingConnections and returns.
    /// </summary>
    private bool _updatingConnections;
    /// <summary>
    /// Newest unprocessed connection snapshot; each call overwrites the previous one, so only the
    /// latest is applied. Revision is _targetSelectionRevision at the time of capture.
    /// </summary>
    private (
        IConnectedSerialDocument[] Connections,
        IConnectedSerialDocument? Active,
        bool SelectActive,
        long Revision)? _pendingConnections;
    /// <summary>
    /// Document that should become the target once it appears among the connections; it survives
    /// calls that report the same active document.
    /// </summary>
    private IConnectedSerialDocument? _pendingFocusTarget;
    /// <summary>
    /// Incremented whenever SelectedPort changes for any reason other than SetConnections
    /// publishing its own choice, so a snapshot whose Revision differs knows the user picked a port
    /// meanwhile.
    /// </summary>
    private long _targetSelectionRevision;
    /// <summary>
    /// These two let CommonChanged recognise the SelectedPort change that SetConnections raises
    /// itself.
    /// </summary>
    private bool _publishingConnectionSelection;
    private PortVM? _expectedConnectionSelection;
    /// <summary>
    /// Completes when a SetConnections loop exits; DisposeCoreAsync awaits it.
    /// </summary>
    private Task? _connectionUpdateTask;
    /// <summary>
    /// Both are assigned by InitializeScriptSupport during construction.
    /// </summary>
    private ISenderScriptCompiler _scriptCompiler = null!;
    private Func<ISenderScriptExecutor> _scriptExecutorFactory = null!;
    /// <summary>
    /// Created on the first script execution and shared by later sends; disposed in
    /// DisposeScriptSupportAsync.
    /// </summary>
    private ISenderScriptExecutor? _scriptExecutor;
    /// <summary>
    /// Compiled script; non-null only after a build that was still current when it finished.
    /// </summary>
    private ScriptExecutableStage? _scriptStage;
    /// <summary>
    /// The single in-flight build; ApplyScriptAsync refuses to start another while this is set.
    /// </summary>
    private ScriptBuildOperation? _scriptBuild;
    /// <summary>
    /// Bumped by every apply, load, disable and detected edit; a build or load whose captured
    /// revision no longer matches drops its result.
    /// </summary>
    private long _scriptRevision;
    /// <summary>
    /// Number of LoadScriptAsync reads still running; while nonzero, sending is blocked.
    /// </summary>
    private int _scriptLoadCount;
    /// <summary>
    /// Source and name of the last successful build, compared against the live values by
    /// IsScriptEnabled and InvalidateChangedScript.
    /// </summary>
    private string? _appliedScriptSource;
    private string? _appliedScriptName;

    public DataSenderVM Common { get; }
    public long TargetSelectionRevision => _targetSelectionRevision;
    /// <summary>
    /// Repeats the busy checks from BeginOperationAsync and also requires that the selected target
    /// is connected, so the commands grey out exactly when a send would be refused.
    /// </summary>
    public bool CanSend =>
        Volatile.Read(ref _disposed) == 0 &&
        !_isPreparing &&
        !IsSending &&
        !IsScriptBuilding &&
        _scriptBuild == null &&
        _scriptLoadCount == 0 &&
        SelectedConnection is { Connected: true };
    /// <summary>
    /// Matches by reference on PortVM; null when Common.SelectedPort belongs to none of the current
    /// connections.
    /// </summary>
    private IConnectedSerialDocument? SelectedConnection =>
        _connections.FirstOrDefault(connection => ReferenceEquals(connection.PortVM, Common.SelectedPort));
    public IReadOnlyList<IntegrityOption> IntegrityOptions { get; } = Enum.GetValues<IntegrityOption>();
    [ObservableProperty] public partial bool IsSending { get; set; }
    [ObservableProperty] public partial bool AppendIntegrity { get; set; }
    [ObservableProperty] public partial bool ReverseIntegrityBytes { get; set; }
    [ObservableProperty] public partial int RepeatCount { get; set; } = 10;
    [ObservableProperty] public partial int IntervalMilliseconds { get; set; } = 1000;
    [ObservableProperty] public partial int CompletedCount { get; set; }
    [ObservableProperty] public partial string ErrorText { get; set; } = string.Empty;
    [ObservableProperty] public partial string IntegrityHex { get; set; } = string.Empty;
    [ObservableProperty] public partial string StatusText { get; set; } = Resource.Tool_SenderSelectConnection;

    /// <summary>
    /// Must be called on the UI thread; the check runs right after _dispatcher is stored, because
    /// VerifyUiThread depends on it.
    /// </summary>
    public LocalDataSenderVM(
        IUiDispatcher dispatcher,
        IDialogService dialogs,
        AppConfiguration configuration,
        ISenderScriptCompiler? scriptCompiler = null,
        Func<ISenderScriptExecutor>? scriptExecutorFactory = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(configuration);
        _dispatcher = dispatcher;
        VerifyUiThread();
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(configuration.SendDataToSerialScriptDir);
        Common = new DataSenderVM(dialogs, configuration);
        // Clears any registrations Common holds on the shared messenger before Init;
        // DisposeCoreAsync clears them again.
        WeakReferenceMessenger.Default.UnregisterAll(Common);
        Common.Init();
        // Unsubscribed in DisposeCoreAsync after pending work has finished.
        Common.PropertyChanged += CommonChanged;
        InitializeScriptSupport(configuration, scriptCompiler, scriptExecutorFactory);
    }

    /// <summary>
    /// Replaces the target list with the connected, reference-distinct documents. followActive
    /// selects active right away. preservePendingFocus keeps a remembered focus target so a
    /// document that is not yet connected is selected once a later call reports it.
    /// </summary>
    public void SetConnections(
        IEnumerable<IConnectedSerialDocument> connections,
        IConnectedSerialDocument? active = null,
        bool followActive = false,
        bool preservePendingFocus = true)
    {
        ArgumentNullException.ThrowIfNull(connections);
        VerifyUiThread();
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        // ReferenceEqualityComparer collapses repeated instances even if the documents override
        // Equals.
        var connected = connections.Where(connection => connection.Connected).Distinct<IConnectedSerialDocument>(ReferenceEqualityComparer.Instance).ToArray();
        // With followActive and preservation, active is remembered; otherwise the memory is
        // cleared when preservation is off or a different active document is reported.
        if (followActive && preservePendingFocus)
        {
            _pendingFocusTarget = active;
        }
        else if (!preservePendingFocus || !ReferenceEquals(_pendingFocusTarget, active))
        {
            _pendingFocusTarget = null;
        }
        // Example: a call with followActive remembers document D; a later call with active D and
        // followActive false still gets selectActive true, so D is chosen when it appears
        // connected.
        bool selectActive = (followActive || (active is not null && ReferenceEquals(_pendingFocusTarget, active)));
        _pendingConnections = (
            connected,
            active,
            selectActive,
            _targetSelectionRevision);
        // Nested call: the running loop picks up the snapshot just stored.
        if (_updatingConnections)
        {
            return;
        }
        // RunContinuationsAsynchronously keeps an awaiting DisposeCoreAsync from resuming inline
        // inside the finally block below.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _connectionUpdateTask = completion.Task;
        _updatingConnections = true;
        try
        {
            // Loops until no snapshot is pending; changing the port list or SelectedPort can
            // reenter SetConnections and queue another pass.
            while (true)
            {
                if (Volatile.Read(ref _disposed) != 0)
                {
                    break;
                }
                var update = _pendingConnections;
                if (update is null)
                {
                    break;
                }
                _pendingConnections = null;
                var selected = SelectedConnection;
                // Filtered again because a document may have disconnected since its snapshot was
                // taken.
                var retained = update.Value.Connections.Where(connection => connection.Connected).ToArray();
                // Handlers are removed before the list is cleared so dropped documents stop
                // raising ConnectionChanged, and are then added to the retained ones.
                foreach (var connection in _connections)
                {
                    connection.PropertyChanged -= ConnectionChanged;
                }
                _connections.Clear();
                _connections.AddRange(retained);
                foreach (var connection in _connections)
                {
                    connection.PropertyChanged += ConnectionChanged;
                }
                // Follows the active document when asked, when nothing is selected, or when the
                // current selection is no longer among the connections.
                var candidate = SenderTargetSelection.Select(
                    retained,
                    selected,
                    update.Value.Active,
                    update.Value.SelectActive || selected is null || !retained.Contains(selected));
                using (Common.ConnectedPortList.DeferNotifications())
                {
                    Common.ConnectedPortList.Clear();
                    Common.ConnectedPortList.AddRange(retained.Select(connection => connection.PortVM));
                }
                // Handlers of the list change may have started disposal.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    break;
                }
                // A newer snapshot queued during the list change is applied first; selection is
                // published only after the last pass.
                if (_pendingConnections is null)
                {
                    // The revision moved, so the user picked a port during this pass; the choice
                    // is recomputed around the current selection without following the active
                    // document.
                    if (_targetSelectionRevision != update.Value.Revision)
                    {
                        candidate = SenderTargetSelection.Select(retained, SelectedConnection, active: null, followActive: false);
                    }
                    // Marks the value being published so CommonChanged does not count it as a user
                    // choice.
                    _publishingConnectionSelection = true;
                    _expectedConnectionSelection = candidate?.PortVM;
                    try
                    {
                        Common.SelectedPort = candidate?.PortVM;
                    }
                    finally
                    {
                        _publishingConnectionSelection = false;
                        _expectedConnectionSelection = null;
                    }
                    // The remembered focus target is dropped only once it was actually selected
                    // and no user choice happened meanwhile.
                    if (update.Value.SelectActive && retained.Any(connection => ReferenceEquals(connection, update.Value.Active)) && ReferenceEquals(_pendingFocusTarget, update.Value.Active) && _targetSelectionRevision == update.Value.Revision)
                    {
                        _pendingFocusTarget = null;
                    }
                }
            }
        }
        finally
        {
            // Runs even if a handler throws, so the guard flag cannot stay set and block later
            // updates.
            _pendingConnections = null;
            _updatingConnections = false;
            completion.TrySetResult();
        }
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        // A send whose target disconnected or left the list is cancelled; RunAsync reports it as
        // stopped.
        if (_operationTarget is { } running && (!running.Connected || !_connections.Contains(running)))
        {
            _operationCancellation?.Cancel();
        }
        NotifyCommands();
    }
    /// <summary>
    /// Reacts to changes on the embedded DataSenderVM; ignored after disposal starts.
    /// </summary>
    private void CommonChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        VerifyUiThread();
        if (args.PropertyName == nameof(DataSenderVM.SelectedScript))
        {
            InvalidateChangedScript();
        }
        if (args.PropertyName == nameof(DataSenderVM.IsBuildScript))
        {
            OnPropertyChanged(nameof(IsScriptEnabled));
        }
        if (args.PropertyName == nameof(DataSenderVM.HexMode))
        {
            // Computed before OriginalTitle changes: true when there is no user title and the
            // title is still the default one.
            bool unknown = string.IsNullOrEmpty(Common.UserTitle) && Common.Title == Common.OriginalTitle;
            string title = Common.HexMode ? Resource.HexSender : Resource.StringSender;
            Common.OriginalTitle = title;
            // Example: in hex mode with user title "A" the title becomes "{HexSender} - [A]"; with
            // no user title and a default title it is just the mode name; otherwise the Unknown
            // tag is appended.
            Common.Title = !string.IsNullOrEmpty(Common.UserTitle) ? $"{title} - [{Common.UserTitle}]" : unknown ? title : $"{title} - [{Resource.Unknown}]";
        }
        if (args.PropertyName == nameof(DataSenderVM.SelectedPort))
        {
            // Any SelectedPort change other than the value SetConnections is publishing counts as
            // a user choice.
            if (!_publishingConnectionSelection || !ReferenceEquals(Common.SelectedPort, _expectedConnectionSelection))
            {
                // While an update runs, only a choice of a port among the current connections
                // counts; a null or foreign value caused by list churn does not.
                if (!_updatingConnections || (Common.SelectedPort is not null && _connections.Any(connection => ReferenceEquals(connection.PortVM, Common.SelectedPort))))
                {
                    _targetSelectionRevision++;
                    _pendingFocusTarget = null;
                }
            }
            // During an update SetConnections calls NotifyCommands itself after its loop.
            if (!_updatingConnections)
            {
                NotifyCommands();
            }
        }
    }
    /// <summary>
    /// Connected changes may come from another thread, so the work is posted to the UI thread when
    /// needed.
    /// </summary>
    private void ConnectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(IConnectedSerialDocument.Connected))
        {
            return;
        }
        if (_dispatcher.CheckAccess())
        {
            Update();
        }
        else
        {
            _dispatcher.Post(Update);
        }

        void Update()
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }
            // Only a disconnect of the running send's own target cancels it.
            if (ReferenceEquals(sender, _operationTarget) && _operationTarget is { Connected: false })
            {
                _operationCancellation?.Cancel();
            }
            NotifyCommands();
        }
    }
    /// <summary>
    /// Refreshes CanSend and the three send commands together because they depend on the same
    /// state.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanSend));
        SendCommand.NotifyCanExecuteChanged();
        RepeatCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }
    partial void OnIsSendingChanged(bool value) => NotifyCommands();
    /// <summary>
    /// Edits to the script text or name may make the compiled stage stale.
    /// </summary>
    partial void OnScriptNameChanged(string value) => InvalidateChangedScript();
    partial void OnScriptSourceChanged(string value) => InvalidateChangedScript();
    partial void OnIsScriptBuildingChanged(bool value) => NotifyCommands();
    [RelayCommand]
    private void CalculateIntegrity()
    {
        VerifyUiThread();
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        ErrorText = string.Empty;
        try
        {
            var body = CreateBody();
            IntegrityHex = Convert.ToHexString(DataIntegrity.Compute(body, Common.IntegrityOption, ReverseIntegrityBytes));
        }
        catch (Exception exception) { IntegrityHex = string.Empty; ErrorText = exception.Message; }
    }
    /// <summary>
    /// Text longer than 3,145,728 characters is rejected before encoding; the encoded bytes are
    /// then held to MaximumPayloadBytes.
    /// </summary>
    private byte[] CreateBody(string? textOverride = null)
    {
        string text = textOverride ?? Common.Data;
        if (text.Length > 3 * 1024 * 1024)
        {
            throw new ArgumentException(Resource.Tool_SenderPayloadTooLarge);
        }
        // Terminators are left out here so CreatePacket can add them after the integrity bytes.
        byte[] data = Common.CreatePayload(text, includeTerminators: false);
        if (data.Length > MaximumPayloadBytes)
        {
            throw new ArgumentException(Resource.Tool_SenderPayloadTooLarge);
        }
        return data;
    }
    /// <summary>
    /// Frames the body with the optional integrity code and CR/LF; Frame gets int.MaxValue as its
    /// limit, and the size is checked here instead.
    /// </summary>
    private byte[] CreatePacket(string? textOverride = null)
    {
        byte[] body = CreateBody(textOverride);
        byte[] packet = SenderPacketPipeline.Frame(
            body,
            AppendIntegrity ? Common.IntegrityOption : null,
            ReverseIntegrityBytes,
            Common.SendWithCR,
            Common.SendWithLF,
            int.MaxValue,
            allowEmpty: false);
        // For example, empty data with neither CR nor LF selected yields an empty packet and is
        // refused with a hint to enter data.
        if (packet.Length == 0)
        {
            throw new ArgumentException(Resource.Tool_SenderEnterDataOrCrLf);
        }
        if (packet.Length > MaximumPayloadBytes)
        {
            throw new ArgumentException(Resource.Tool_SenderPayloadTooLarge);
        }
        return packet;
    }
    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task SendAsync() => BeginOperationAsync(repeat: false);
    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task RepeatAsync() => BeginOperationAsync(repeat: true);
    /// <summary>
    /// True during the synchronous preparation in BeginOperationAsync, so calls reentering from
    /// property handlers are ignored.
    /// </summary>
    private bool _isPreparing;
    /// <summary>
    /// Sends the given text once in place of Common.Data, with the same framing, integrity and
    /// script.
    /// </summary>
    public Task SendTextAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return BeginOperationAsync(repeat: false, text);
    }
    /// <summary>
    /// Returns a completed task when busy, disposed or when validation fails (the message goes to
    /// ErrorText); otherwise returns a task that completes when RunAsync ends.
    /// </summary>
    private Task BeginOperationAsync(bool repeat, string? textOverride = null)
    {
        VerifyUiThread();
        if (Volatile.Read(ref _disposed) != 0 || _isPreparing || IsSending || IsScriptBuilding || _scriptBuild != null || _scriptLoadCount != 0)
        {
            return Task.CompletedTask;
        }
        _isPreparing = true;
        try
        {
            ErrorText = string.Empty;
            CompletedCount = 0;
            if (Volatile.Read(ref _disposed) != 0)
            {
                return Task.CompletedTask;
            }
            var selected = SelectedConnection;
            if (selected is null || !selected.Connected)
            {
                throw new InvalidOperationException(Resource.Tool_SenderSelectConnectedTarget);
            }
            // A single send uses count 1 and no delay, so the repeat settings are not validated.
            int count = repeat ? RepeatCount : 1;
            if (count < 1 || count > MaximumRepeatCount)
            {
                throw new ArgumentOutOfRangeException(nameof(RepeatCount), Resource.Tool_SenderRepeatCountRange);
            }
            int interval = repeat ? IntervalMilliseconds : 0;
            if (repeat && (interval < MinimumIntervalMilliseconds || interval > MaximumIntervalMilliseconds))
            {
                throw new ArgumentOutOfRangeException(nameof(IntervalMilliseconds), Resource.Tool_SenderRepeatIntervalRange);
            }

            byte[] packet = CreatePacket(textOverride);
            // Throws when the script checkbox is on but the build is stale; the catch below
            // reports it like any other validation error.
            var script = CaptureScriptTransform();
            var cancellation = new CancellationTokenSource();
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _operationCancellation = cancellation;
            _operationTarget = selected;
            _operationTask = completion.Task;
            // Cleared before RunAsync starts, because RunAsync sets IsSending synchronously and
            // the resulting CanSend refresh must not see the preparation flag.
            _isPreparing = false;
            // Not awaited; the outcome reaches callers through completion.
            _ = CompleteOperationAsync(selected, packet, script, count, interval, cancellation, completion);
            return completion.Task;
        }
        catch (Exception exception)
        {
            ErrorText = exception.Message;
            StatusText = Resource.Tool_SenderSendFailed;
            return Task.CompletedTask;
        }
        finally
        {
            _isPreparing = false;
        }
    }
    /// <summary>
    /// Connects RunAsync to the task handed out by BeginOperationAsync; RunAsync reports its own
    /// failures, so an exception reaches here only from its finally block.
    /// </summary>
    private async Task CompleteOperationAsync(
        IConnectedSerialDocument target,
        byte[] packet,
        Func<byte[], CancellationToken, Task<byte[]>>? script,
        int count,
        int interval,
        CancellationTokenSource cancellation,
        TaskCompletionSource completion)
    {
        try
        {
            await RunAsync(target, packet, script, count, interval, cancellation);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }
    private async Task RunAsync(
        IConnectedSerialDocument target,
        byte[] packet,
        Func<byte[], CancellationToken, Task<byte[]>>? script,
        int count,
        int interval,
        CancellationTokenSource cancellation)
    {
        // Before its first await this runs synchronously inside BeginOperationAsync, so IsSending
        // is already true when that method returns.
        try
        {
            IsSending = true;
            if (Volatile.Read(ref _disposed) != 0)
            {
                cancellation.Cancel();
            }
            // The script runs once per operation; every repetition sends the same transformed
            // bytes, whose length is capped at MaximumPayloadBytes.
            packet = await SenderPacketPipeline.TransformAsync(packet, script, cancellation.Token, MaximumPayloadBytes);
            for (int index = 0; index < count; index++)
            {
                // Disposal is turned into cancellation so the loop ends through the stopped
                // branch.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    cancellation.Cancel();
                }
                cancellation.Token.ThrowIfCancellationRequested();
                if (!target.Connected)
                {
                    throw new InvalidOperationException(Resource.Tool_SenderConnectionClosed);
                }
                await target.InputDataToPortAsync(packet);
                CompletedCount++;
                // Example: the third of five sends of a 12-byte packet formats the progress text
                // with 3, 5 and 12.
                StatusText = string.Format(CultureInfo.CurrentCulture, Resource.Tool_SenderProgress, CompletedCount, count, packet.Length);
                // No delay after the last send, so five sends with a 1000 ms interval wait four
                // times.
                if (index + 1 < count)
                {
                    await Task.Delay(interval, cancellation.Token);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Shows how many sends finished before cancellation.
            StatusText = string.Format(CultureInfo.CurrentCulture, Resource.Tool_SenderStopped, CompletedCount);
        }
        catch (Exception exception)
        {
            // ScriptFailureText builds the message, so script failures and send failures share
            // this path.
            ErrorText = ScriptFailureText.Describe(exception);
            StatusText = Resource.Tool_SenderSendError;
        }
        finally
        {
            // Shared fields are cleared only if they still belong to this operation.
            bool current = ReferenceEquals(_operationCancellation, cancellation);
            if (current)
            {
                _operationCancellation = null;
                _operationTarget = null;
            }
            // This method owns the token source and disposes it on every path.
            cancellation.Dispose();
            if (current)
            {
                IsSending = false;
            }
        }
    }
    /// <summary>
    /// Enabled only while sending; requests cancellation and waits until the run has finished and
    /// cleaned up.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSending))]
    private async Task StopAsync()
    {
        VerifyUiThread();
        _operationCancellation?.Cancel();
        Task? running = _operationTask;
        if (running is not null)
        {
            await running;
        }
    }
    /// <summary>
    /// Can be called from any thread and more than once: the first call sets the flag and starts
    /// cleanup, and every call returns the same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task completion;
        TaskCompletionSource? start = null;
        lock (_disposeGate)
        {
            if (_disposeTask is null)
            {
                // Set at once so methods on the UI thread refuse new work before cleanup gets
                // there.
                _ = Interlocked.Exchange(ref _disposed, 1);
                start = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = start.Task;
            }
            completion = _disposeTask;
        }
        if (start is not null)
        {
            _ = CompleteDisposalAsync(start);
        }
        return new ValueTask(completion);
    }

    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            // Cleanup touches UI-thread state, so it runs through the dispatcher.
            await _dispatcher.InvokeAsync(DisposeCoreAsync);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Cancels the send and script work, waits for the script tasks, the connection update and the
    /// send, and only then unhooks events and clears lists; failures are collected and thrown
    /// together at the end.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        _ = Interlocked.Exchange(ref _disposed, 1);
        _operationCancellation?.Cancel();
        var failures = new List<Exception>();
        try
        {
            await DisposeScriptSupportAsync();
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
        var connectionUpdate = _connectionUpdateTask;
        if (connectionUpdate is not null)
        {
            try { await connectionUpdate; } catch (Exception exception) { failures.Add(exception); }
        }
        var running = _operationTask;
        if (running is not null)
        {
            try { await running; } catch (Exception exception) { failures.Add(exception); }
        }
        Common.PropertyChanged -= CommonChanged;
        foreach (var connection in _connections)
        {
            connection.PropertyChanged -= ConnectionChanged;
        }
        _connections.Clear();
        _pendingFocusTarget = null;
        WeakReferenceMessenger.Default.UnregisterAll(Common);
        Common.ConnectedPortList.Clear();
        // CommonChanged is already unsubscribed, so clearing the selection no longer changes the
        // selection revision.
        Common.SelectedPort = null;
        NotifyCommands();
        if (failures.Count != 0)
        {
            throw new AggregateException(Resource.Tool_SenderCleanupFailed, failures);
        }
    }
    /// <summary>
    /// Throws InvalidOperationException when called off the dispatcher thread.
    /// </summary>
    private void VerifyUiThread()
    {
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("데이터 전송 도구의 상태는 UI 스레드에서 변경해야 합니다.");
        }
    }
    /// <summary>
    /// Only acts when a compiled stage exists and the live source, name or selected script differs
    /// from what was built; bumping the revision makes an in-flight build or load stale.
    /// </summary>
    private void InvalidateChangedScript()
    {
        if (_scriptStage is not null &&
            (ScriptSource != _appliedScriptSource || ScriptName != _appliedScriptName || Common.SelectedScript?.Name != _appliedScriptName))
        {
            _scriptRevision++;
            _scriptStage = null;
            Common.IsBuildScript = false;
            ScriptStatus = Resource.Tool_ScriptChangedRecompile;
            OnPropertyChanged(nameof(IsScriptEnabled));
        }
    }
    /// <summary>
    /// Cancelled on disposal; linked into every script file read.
    /// </summary>
    private readonly CancellationTokenSource _scriptLifetime = new();
    /// <summary>
    /// Tasks returned by ApplyScriptAsync and LoadScriptAsync that have not finished; disposal
    /// waits for a snapshot of them.
    /// </summary>
    private readonly HashSet<Task> _acceptedScriptTasks = [];
    /// <summary>
    /// Token sources of running file reads, so cancel and disable can reach them.
    /// </summary>
    private readonly HashSet<CancellationTokenSource> _scriptReads = [];
    /// <summary>
    /// One build: the revision it claimed, a token source linked to the caller's token, and the
    /// task that yields whether the script was applied.
    /// </summary>
    private sealed class ScriptBuildOperation(long revision, CancellationToken cancellationToken)
    {
        public long Revision { get; } = revision;
        public CancellationTokenSource Cancellation { get; } = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        public TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    [ObservableProperty] public partial string ScriptName { get; set; } = string.Empty;
    [ObservableProperty] public partial string ScriptSource { get; set; } = string.Empty;
    [ObservableProperty] public partial string ScriptStatus { get; set; } = Resource.Tool_ScriptNotUsed;
    [ObservableProperty] public partial string ScriptDiagnostics { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsScriptBuilding { get; set; }
    /// <summary>
    /// True only when the checkbox is on, a stage exists, and the source, name and selected script
    /// still match the last successful build.
    /// </summary>
    public bool IsScriptEnabled =>
        Common.IsBuildScript &&
        _scriptStage is not null &&
        ScriptSource == _appliedScriptSource &&
        ScriptName == _appliedScriptName &&
        Common.SelectedScript?.Name == _appliedScriptName;
    /// <summary>
    /// Defaults: the portable compiler and a process executor whose worker lives under the app's
    /// script-worker folder, with the .exe name on Windows, and whose working files go under the
    /// temp directory.
    /// </summary>
    private void InitializeScriptSupport(AppConfiguration configuration, ISenderScriptCompiler? compiler, Func<ISenderScriptExecutor>? executorFactory)
        => (_scriptCompiler, _scriptExecutorFactory) = (
            compiler ?? new PortableSenderScriptCompiler(),
            executorFactory ?? (() => new ProcessSenderScriptExecutor(new ScriptWorkerDeployment(
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "script-worker", OperatingSystem.IsWindows() ? "PELRELOR.Script.Worker.exe" : "PELRELOR.Script.Worker")),
                Path.GetFullPath(Path.Combine(configuration.TempFilesDir, "sender-script-workers")))))
        );
    /// <summary>
    /// Returns false at once when a build is already running; otherwise the task yields true only
    /// if the build finished while current and left the script enabled.
    /// </summary>
    public Task<bool> ApplyScriptAsync(string displayName, string source, CancellationToken cancellationToken = default)
    {
        VerifyUiThread();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(displayName);
        ArgumentNullException.ThrowIfNull(source);
        if (_scriptBuild is not null)
        {
            return Task.FromResult(false);
        }
        // Claiming a new revision makes any older build or load stale.
        var operation = new ScriptBuildOperation(++_scriptRevision, cancellationToken);
        _scriptBuild = operation;
        _acceptedScriptTasks.Add(operation.Completion.Task);
        _ = CompleteScriptBuildAsync(operation, displayName, source);
        return operation.Completion.Task;
    }
    public Task<bool> LoadScriptAsync(string path, CancellationToken cancellationToken = default)
    {
        VerifyUiThread();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Linked to both the caller's token and _scriptLifetime, so disposal also stops the read.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _scriptLifetime.Token);
        // A later apply, load or disable bumps the revision, and this read then discards its text.
        long revision = ++_scriptRevision;
        _acceptedScriptTasks.Add(completion.Task);
        _scriptReads.Add(cancellation);
        _scriptLoadCount++;
        _ = ReadAsync();
        return completion.Task;
        async Task ReadAsync()
        {
            bool applied = false;
            try
            {
                // The buffer holds one character beyond the limit; if the loop fills all 200,001,
                // the file is too long, without reading the rest of it.
                const int maxChars = 200_000 + 1;
                IsScriptBuilding = true;
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
                // Reads as UTF-8 unless a byte order mark says otherwise.
                using var reader = new StreamReader(input, Encoding.UTF8, true);
                var buffer = new char[maxChars];
                int count = 0;
                while (count < buffer.Length)
                {
                    int read = await reader.ReadAsync(buffer.AsMemory(count), cancellation.Token);
                    if (read == 0)
                    {
                        break;
                    }
                    count += read;
                }
                cancellation.Token.ThrowIfCancellationRequested();
                // A stale or disposed read ends without touching script state.
                if (Volatile.Read(ref _disposed) == 0 && revision == _scriptRevision)
                {
                    if (count > 200_000)
                    {
                        throw new InvalidDataException(Resource.Tool_ScriptTooLong);
                    }
                    // An earlier compile that is still running is already stale, so it is cancelled
                    // and awaited before this script is applied.
                    while (_scriptBuild is { } pending && Volatile.Read(ref _disposed) == 0 && revision == _scriptRevision)
                    {
                        pending.Cancellation.Cancel();
                        await pending.Completion.Task;
                    }
                    if (Volatile.Read(ref _disposed) == 0 && revision == _scriptRevision)
                    {
                        // ApplyScriptAsync bumps the revision again, so afterwards this read is no
                        // longer current; its result reaches the caller through applied.
                        applied = await ApplyScriptAsync(Path.GetFileName(path), new string(buffer, 0, count), cancellation.Token);
                    }
                }
            }
            catch (Exception exception)
            {
                if (Volatile.Read(ref _disposed) == 0 && revision == _scriptRevision)
                {
                    DisableScript();
                    ScriptDiagnostics = exception is OperationCanceledException ? string.Empty : exception.Message;
                    ScriptStatus = exception is OperationCanceledException ? Resource.Tool_ScriptReadCanceled : Resource.Tool_ScriptReadFailed;
                }
            }
            finally
            {
                // IsScriptBuilding stays true while a build or another read is still running.
                _scriptLoadCount--;
                if (_scriptBuild is null && _scriptLoadCount == 0)
                {
                    IsScriptBuilding = false;
                }
                cancellation.Dispose();
                _scriptReads.Remove(cancellation);
                completion.TrySetResult(applied);
                _acceptedScriptTasks.Remove(completion.Task);
            }
        }
    }
    /// <summary>
    /// Each property assignment can trigger handlers that start new work, disable the script or
    /// dispose, so IsCurrent is rechecked after every step and a stale build stops without
    /// overwriting newer state.
    /// </summary>
    private async Task CompleteScriptBuildAsync(ScriptBuildOperation operation, string name, string source)
    {
        bool applied = false;
        try
        {
            // The old stage is dropped first so no send uses it while the new one builds.
            Common.IsBuildScript = false;
            _scriptStage = null;
            if (!IsCurrent())
            {
                return;
            }
            // Names are limited to 260 characters and sources to 200,000, as in
            // RestoreScriptDraft.
            if (name.Length > 260)
            {
                throw new ArgumentException(Resource.Tool_ScriptNameTooLong);
            }
            ScriptName = name;
            if (!IsCurrent())
            {
                return;
            }
            if (source.Length > 200_000)
            {
                throw new ArgumentException(Resource.Tool_ScriptTooLong);
            }
            ScriptSource = source;
            if (!IsCurrent())
            {
                return;
            }
            ScriptDiagnostics = string.Empty;
            if (!IsCurrent())
            {
                return;
            }
            ScriptStatus = Resource.Tool_ScriptCompiling;
            if (!IsCurrent())
            {
                return;
            }
            IsScriptBuilding = true;
            if (!IsCurrent())
            {
                return;
            }
            var compiled = await _scriptCompiler.CompileAsync(source, operation.Cancellation.Token);
            if (!IsCurrent())
            {
                return;
            }
            if (!compiled.IsSuccess)
            {
                // Compiler diagnostics are shown one per line.
                ScriptDiagnostics = string.Join(Environment.NewLine, compiled.Diagnostics);
                if (IsCurrent())
                {
                    ScriptStatus = Resource.Tool_ScriptCompileFailed;
                }
                return;
            }
            var stage = ScriptExecutableStage.Create(compiled.PeImage.Span);
            if (!IsCurrent())
            {
                return;
            }
            // Stage, applied source and name are stored together before the selected script is
            // set, so IsScriptEnabled compares against this build.
            _scriptStage = stage;
            _appliedScriptSource = source;
            _appliedScriptName = name;
            Common.SelectedScript = new ScriptItem(name, BuildState.Success);
            if (!IsCurrent())
            {
                _scriptStage = null;
                return;
            }
            // If the checkbox change made this build stale, both it and the stage are rolled back.
            Common.IsBuildScript = true;
            if (!IsCurrent())
            {
                Common.IsBuildScript = false;
                _scriptStage = null;
                return;
            }
            ScriptStatus = Resource.Tool_ScriptApplied;
            // True only if the build is still current and every IsScriptEnabled condition holds.
            applied = IsCurrent() && IsScriptEnabled;
        }
        catch (Exception exception)
        {
            // Errors are reported only while this build is still the current one.
            if (Volatile.Read(ref _disposed) == 0 && ReferenceEquals(_scriptBuild, operation))
            {
                _scriptStage = null;
                Common.IsBuildScript = false;
                ScriptDiagnostics = exception is OperationCanceledException ? string.Empty : exception.Message;
                ScriptStatus = exception is OperationCanceledException ? Resource.Tool_ScriptCompileCanceled : Resource.Tool_ScriptApplyFailed;
            }
        }
        finally
        {
            try
            {
                // The field is cleared only if this build still owns it.
                if (ReferenceEquals(_scriptBuild, operation))
                {
                    _scriptBuild = null;
                    if (_scriptLoadCount == 0)
                    {
                        IsScriptBuilding = false;
                    }
                }
            }
            finally
            {
                // The token source is disposed and the caller's task completed on every path, even
                // if the lines above throw.
                operation.Cancellation.Dispose();
                operation.Completion.TrySetResult(applied);
                _acceptedScriptTasks.Remove(operation.Completion.Task);
            }
        }

        // Current means not disposed, still the registered build, no newer revision and not
        // cancelled.
        bool IsCurrent() =>
            Volatile.Read(ref _disposed) == 0 &&
            ReferenceEquals(_scriptBuild, operation) &&
            operation.Revision == _scriptRevision &&
            !operation.Cancellation.IsCancellationRequested;
    }
    [RelayCommand]
    private void DisableScript()
    {
        VerifyUiThread();
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _scriptRevision++;
        _scriptBuild?.Cancellation.Cancel();
        foreach (var read in _scriptReads.ToArray())
        {
            read.Cancel();
        }
        _scriptStage = null;
        Common.IsBuildScript = false;
        ScriptStatus = Resource.Tool_ScriptDisabled;
        OnPropertyChanged(nameof(IsScriptEnabled));
    }
    [RelayCommand]
    private void CancelScriptBuild()
    {
        VerifyUiThread();
        foreach (var read in _scriptReads.ToArray())
        {
            read.Cancel();
        }
        if (_scriptBuild is { } operation)
        {
            operation.Cancellation.Cancel();
            ScriptStatus = Resource.Tool_ScriptCompileCanceled;
        }
        else if (_scriptReads.Count != 0)
        {
            ScriptStatus = Resource.Tool_ScriptReadCanceled;
        }
    }
    /// <summary>
    /// Returns null when the script checkbox is off, throws when it is on but the build is stale,
    /// and otherwise returns a transform bound to the stage captured now, so a later rebuild does
    /// not change a running send.
    /// </summary>
    private Func<byte[], CancellationToken, Task<byte[]>>? CaptureScriptTransform()
    {
        if (!Common.IsBuildScript)
        {
            return null;
        }
        if (!IsScriptEnabled)
        {
            throw new InvalidOperationException(Resource.Tool_ScriptChangedReapply);
        }
        var stage = _scriptStage ?? throw new InvalidOperationException(Resource.Tool_ScriptCompileFirst);
        return async (input, cancellation) =>
        {
            cancellation.ThrowIfCancellationRequested();
            _scriptExecutor ??= _scriptExecutorFactory();
            // Returns a copy of the executor's output.
            return (await _scriptExecutor.ExecuteAsync(stage, input, cancellation)).GetOutputCopy();
        };
    }
    /// <summary>
    /// The set is copied before cancelling because each task removes itself when it finishes; those
    /// tasks are awaited even if disposing the executor throws.
    /// </summary>
    private async Task DisposeScriptSupportAsync()
    {
        Task[] accepted;
        accepted = [.. _acceptedScriptTasks];
        _scriptLifetime.Cancel();
        _scriptBuild?.Cancellation.Cancel();
        try
        {
            if (_scriptExecutor is not null)
            {
                await _scriptExecutor.DisposeAsync();
            }
        }
        finally
        {
            await Task.WhenAll(accepted);
            _scriptStage = null;
            _scriptLifetime.Dispose();
        }
    }
    /// <summary>
    /// Puts back a script's text without compiling it; nulls become empty and both lengths are
    /// checked before anything changes.
    /// </summary>
    public void RestoreScriptDraft(string name, string source)
    {
        VerifyUiThread();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if ((name?.Length ?? 0) > 260 || (source?.Length ?? 0) > 200_000)
        {
            throw new ArgumentException(Resource.Tool_ScriptDraftTooLarge);
        }
        DisableScript();
        ScriptName = name ?? string.Empty;
        ScriptSource = source ?? string.Empty;
        // An empty source shows the not-used status; otherwise the draft is marked as restored.
        ScriptStatus = ScriptSource.Length == 0
            ? Resource.Tool_ScriptNotUsed
            : Resource.Tool_ScriptDraftRestored;
    }
}
