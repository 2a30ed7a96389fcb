/*
 * Holds the editor state for a local TCP test: a configuration, a script source, saved copies,
 * build diagnostics, a capped run log and attempt counters. Every build, run, save, load, delete
 * and initial listing goes through BeginOwned. BeginOwned snapshots the inputs into an Operation,
 * makes it the single active owner and releases ownership in one finally block. Each await is
 * followed by RequireCurrent, so a cancelled or disposed operation stops touching state. Log
 * entries from the executor callback are queued under a lock, posted once to the dispatcher and
 * drained there into LogBuffer together with live counters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Common.Text;
using PELRELOR.Contracts;
using PELRELOR.Contracts.UI;
using PELRELOR.Script;
using PELRELOR.Script.Execution;
using PELRELOR.Script.Execution.TcpTests;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.TcpTests;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>
/// 하나의 UI dispatcher에 바인딩된 로컬 TCP 시험 workspace입니다.
/// 컴파일, 실행, 저장 작업은 상호 배타적이며 취소는 cooperative 방식입니다.
/// </summary>
public sealed partial class LocalTcpTestWorkspaceVM :
    ObservableObject, IAsyncDisposable
{
    /// <summary>누적 로그는 이 UTF-16 문자 수까지만 유지합니다.</summary>
    public const int MaximumLogCharacters = 200_000;

    private readonly IUiDispatcher _dispatcher;
    private readonly ITcpScriptCompiler _compiler;
    private readonly Func<ITcpTestExecutor> _createExecutor;
    private readonly TcpTestConfigurationStore _store;
    /// <summary>
    /// Guards the pending queue, the failed-pair set, the drop and character counts and the posted
    /// flag. QueueLog runs from the executor's log callback, which this class does not confine to
    /// the dispatcher.
    /// </summary>
    private readonly object _logGate = new();
    private readonly Queue<TcpTestLogEntry> _pendingLogs = new();
    /// <summary>
    /// Holds (client, iteration) pairs whose Error entry already counted one completion, so a later
    /// Completed entry for the same pair does not count it again.
    /// </summary>
    private readonly HashSet<(Int32 ClientId, Int32 Iteration)> _failedCompletions = [];

    /// <summary>
    /// Created on the first run and reused by later runs; only DisposeClaimedAsync disposes it.
    /// </summary>
    private ITcpTestExecutor? _executor;
    /// <summary>
    /// Null means idle. Continuations compare against this reference to learn whether they still
    /// own the workspace.
    /// </summary>
    private Operation? _active;
    /// <summary>
    /// Cached so that repeated DisposeAsync calls all return the same task.
    /// </summary>
    private Task? _disposeTask;
    private Boolean _disposed;
    /// <summary>
    /// Set once the older-output marker has been written, and reset only when a Build or Run
    /// starts.
    /// </summary>
    private Boolean _logTrimmed;
    private Int32 _pendingCharacters;
    private Int32 _droppedLogs;
    /// <summary>
    /// True while a DrainLogs post is outstanding, so a burst of entries causes one dispatcher post
    /// instead of one per entry.
    /// </summary>
    private Boolean _logPosted;
    /// <summary>
    /// Live counts updated with Interlocked by QueueLog and read on the dispatcher. A normal run
    /// ends by replacing them with the executor's own result.
    /// </summary>
    private Int64 _observedCompleted;
    private Int64 _observedFailed;

    /// <summary>
    /// The CommunityToolkit generator turns these fields into properties whose setters call the
    /// partial OnXChanging and OnXChanged hooks below.
    /// </summary>
    [ObservableProperty] private CommTestConfigData config = NewConfiguration();
    [ObservableProperty] private String source = PortableTcpScriptCompiler.DefaultSource;
    [ObservableProperty] private String selectedSavedName = String.Empty;
    [ObservableProperty] private String diagnostics = String.Empty;
    [ObservableProperty] private String status = Resource.Mgr_TcpTestIntro;
    [ObservableProperty] private String errorText = String.Empty;
    [ObservableProperty] private Boolean isBuilding;
    [ObservableProperty] private Boolean isRunning;
    [ObservableProperty] private Int64 completedAttempts;
    [ObservableProperty] private Int64 failedAttempts;

    /// <summary>저장 목록을 변경할 수 있도록 소유 작업 컬렉션입니다.</summary>
    public ObservableCollection<String> SavedNames { get; } = [];

    /// <summary>렌더 스냅샷을 재사용하는 증분 로그 buffer입니다.</summary>
    public IncrementalTextBuffer LogBuffer { get; } = new(MaximumLogCharacters);

    /// <summary>현재 렌더 가능한 로그 스냅샷입니다.</summary>
    public String LogText => LogBuffer.Snapshot;

    /// <summary>컴파일 또는 실행이 진행 중인지 나타냅니다.</summary>
    public Boolean IsBusy => _active is not null;

    /// <summary>작업, 상태 변경, 자원 정리가 없고 dispose되지 않았는지 나타냅니다.</summary>
    public Boolean CanStart => !_disposed && _active is null;

    /// <summary>실행 또는 저장 작업을 취소할 수 있는지 나타냅니다.</summary>
    public Boolean CanStop => !_disposed && _active is not null;

    /// <summary>유효한 저장본을 불러오거나 삭제할 수 있는지 나타냅니다.</summary>
    public Boolean CanLoad => CanStart && !String.IsNullOrWhiteSpace(SelectedSavedName);

    /// <summary>Raises the state of every command and of the properties they depend on.</summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(CanLoad));
        // The generated commands read CanStart, CanStop and CanLoad, so they must be re-queried
        // whenever _active or _disposed changes.
        BuildCommand.NotifyCanExecuteChanged();
        RunCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        LoadCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// 로컬 저장소를 준비하는 실제 workspace를 만듭니다.
    /// dispatcher와 configuration은 충돌하는 경로로 대체할 수 없는 필수 자원이고,
    /// compiler 또는 executor factory는 같은 모듈의 단위 테스트를 위한 seam입니다.
    /// </summary>
    public LocalTcpTestWorkspaceVM(
        IUiDispatcher dispatcher,
        AppConfiguration configuration,
        ITcpScriptCompiler? compiler = null,
        Func<ITcpTestExecutor>? executorFactory = null,
        TcpTestConfigurationStore? store = null)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        ArgumentNullException.ThrowIfNull(configuration);
        _compiler = compiler ?? new PortableTcpScriptCompiler();
        // Without an injected store, saved tests live in the configured TCP script directory.
        _store = store ?? new TcpTestConfigurationStore(configuration.TCPScriptDir);
        // The default factory runs only when the first run needs an executor. It points at a
        // worker executable in a script-worker folder beside the application, with an .exe suffix
        // on Windows, and at a worker scratch folder under the temp directory.
        _createExecutor = executorFactory ?? (() => new ProcessTcpTestExecutor(new ScriptWorkerDeployment(
            Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory,
                "script-worker",
                OperatingSystem.IsWindows() ? "PELRELOR.Script.Worker.exe" : "PELRELOR.Script.Worker")),
            Path.GetFullPath(Path.Combine(
                configuration.TempFilesDir,
                "tcp-test-workers")))));
    }

    /// <summary>dispatcher를 바인딩한 뒤 저장 근거를 확인하고 목록을 갱신합니다.</summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        BeginOwned(WorkKind.Storage, async operation =>
        {
            // If the workspace is busy or disposed, BeginOwned returns a completed task and the
            // saved-name list is not refreshed.
            await RefreshNamesAsync(operation).ConfigureAwait(true);
        }, cancellationToken);

    partial void OnConfigChanging(CommTestConfigData value)
    {
        // Rejecting null here keeps ToSettings and CloneConfiguration from ever receiving a null
        // configuration.
        ArgumentNullException.ThrowIfNull(value);
    }

    partial void OnSourceChanging(String value)
    {
        VerifyAccess();
        // The script is capped at the same 200,000 UTF-16 characters as the log. A null or longer
        // value throws before the field changes, so Source keeps its old text.
        if (value is null || value.Length > MaximumLogCharacters)
        {
            throw new ArgumentException(Resource.Mgr_TcpScriptTooLong, nameof(value));
        }
    }

    partial void OnSelectedSavedNameChanged(String value)
    {
        // CanLoad depends on the selected name, so Load and Delete must re-check their
        // availability when it changes.
        LoadCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task BuildAsync() => BeginOwned(WorkKind.Build, operation => CompileAsync(operation, run: false));

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task RunAsync() => BeginOwned(WorkKind.Build, operation => CompileAsync(operation, run: true));

    private async Task CompileAsync(Operation operation, Boolean run)
    {
        // Only a run needs settings. Any exception from validation reaches BeginOwned's failure
        // path before compilation begins.
        var settings = run ? ToSettings(operation.Configuration) : null;
        if (settings is not null)
        {
            TcpTestConfigurationStore.ValidateSettings(settings);
        }

        Status = run ? Resource.Mgr_TcpTestPreparing : Resource.Mgr_TcpCompiling;
        operation.Token.ThrowIfCancellationRequested();
        // Compiles the snapshot taken at start, not the live editor text.
        var compiled = await _compiler.CompileAsync(operation.Source, operation.Token)
            .ConfigureAwait(true);
        RequireCurrent(operation);
        // The user may have edited the script during compilation. Diagnostics are shown only if
        // they still describe the text on screen; otherwise they are cleared and the error text
        // says the errors belong to the text at run start.
        var current = Source == operation.Source;
        Diagnostics = current ? String.Join(Environment.NewLine, compiled.Diagnostics) : String.Empty;
        RequireCurrent(operation);
        if (!compiled.IsSuccess)
        {
            ErrorText = current ? Resource.Mgr_TcpFixCompileErrors : Resource.Mgr_TcpCompileErrorsAtRunStart;
            Status = Resource.Mgr_TcpCompileFailedNotConnected;
            return;
        }

        // The stage is built even for a build-only request, so a bad image is reported as a
        // failure by plain Build too.
        var stage = ScriptExecutableStage.CreateTcp(compiled.PeImage.Span);
        RequireCurrent(operation);
        if (!run)
        {
            Status = Resource.Mgr_TcpCompileSucceeded;
            return;
        }

        // 실행 중에는 build 진행 상태를 숨기고 실행 자원만 하나로 관리합니다.
        IsBuilding = false;
        RequireCurrent(operation);
        IsRunning = true;
        RequireCurrent(operation);
        // One executor serves all runs of this workspace.
        _executor ??= _createExecutor();
        Status = Resource.Mgr_TcpTestRunning;
        RequireCurrent(operation);
        // The callback is bound to this operation, so entries that arrive after it loses ownership
        // or is cancelled are ignored by QueueLog.
        var result = await _executor.ExecuteAsync(
            stage,
            settings!,
            entry => QueueLog(operation, entry),
            operation.Token).ConfigureAwait(true);
        RequireCurrent(operation);

        // Pending entries are flushed before the final counts, so the log is complete when the
        // summary appears. The executor's totals then replace the live counters.
        DrainLogs(operation);
        RequireCurrent(operation);
        CompletedAttempts = result.CompletedAttempts;
        RequireCurrent(operation);
        FailedAttempts = result.FailedAttempts;
        RequireCurrent(operation);
        // For example, a cancelled run with 7 completed and 2 failed attempts shows the stopped
        // summary with 7 and 2; otherwise the finished summary shows them.
        Status = result.Cancelled
            ? string.Format(
                CultureInfo.CurrentCulture,
                Resource.Mgr_TcpTestStoppedSummary,
                CompletedAttempts,
                FailedAttempts)
            : string.Format(
                CultureInfo.CurrentCulture,
                Resource.Mgr_TcpTestFinishedSummary,
                CompletedAttempts,
                FailedAttempts);
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
    {
        VerifyAccess();
        var operation = _active;
        // Cancels the operation's linked source. Its Completion is set only in BeginOwned's
        // finally, so awaiting it returns after ownership and busy flags are released. It never
        // faults.
        operation?.Cancellation.Cancel();
        if (operation is not null)
        {
            await operation.Completion.Task.ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task SaveAsync() => BeginOwned(WorkKind.Storage, async operation =>
    {
        // Saves the snapshot taken at start, so edits made during the save are not written.
        await _store.SaveAsync(operation.Configuration, operation.Source, operation.Token)
            .ConfigureAwait(true);
        RequireCurrent(operation);
        await RefreshNamesAsync(operation).ConfigureAwait(true);
        RequireCurrent(operation);
        Status = Resource.Mgr_TcpSaved;
    });

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private Task LoadAsync() => BeginOwned(WorkKind.Storage, async operation =>
    {
        // Uses the name selected when the command started, even if the selection has since
        // changed.
        var saved = await _store.LoadAsync(operation.SavedName, operation.Token).ConfigureAwait(true);
        RequireCurrent(operation);
        Config = saved.Configuration;
        RequireCurrent(operation);
        // Assigning Source goes through OnSourceChanging, so a saved script over the length cap
        // throws here and is reported through ReportFailure.
        Source = saved.Source;
        RequireCurrent(operation);
        Diagnostics = String.Empty;
        Status = Resource.Mgr_TcpLoaded;
    });

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private Task DeleteAsync() => BeginOwned(WorkKind.Storage, async operation =>
    {
        await _store.DeleteAsync(operation.SavedName, operation.Token).ConfigureAwait(true);
        RequireCurrent(operation);
        await RefreshNamesAsync(operation).ConfigureAwait(true);
        RequireCurrent(operation);
        // The selection is cleared only after the list has been refreshed without the deleted
        // name.
        SelectedSavedName = String.Empty;
        Status = Resource.Mgr_TcpDeleted;
    });

    [RelayCommand(CanExecute = nameof(CanStart))]
    private void New()
    {
        VerifyAccess();
        if (!CanStart) return;
        Config = NewConfiguration();
        // Property-change handlers run synchronously and could dispose the workspace, so disposal
        // is re-checked after each assignment that raises events.
        if (_disposed) return;
        Source = PortableTcpScriptCompiler.DefaultSource;
        if (_disposed) return;
        SelectedSavedName = String.Empty;
        Diagnostics = String.Empty;
        ErrorText = String.Empty;
        Status = Resource.Mgr_TcpNewTest;
    }

    private async Task RefreshNamesAsync(Operation operation)
    {
        var names = await _store.ListAsync(operation.Token).ConfigureAwait(true);
        RequireCurrent(operation);
        // The list is rebuilt from scratch. RequireCurrent before each Add stops a partly filled
        // list as soon as the operation is cancelled or disposed.
        SavedNames.Clear();
        foreach (var name in names)
        {
            RequireCurrent(operation);
            SavedNames.Add(name);
        }
    }

    private Task BeginOwned(
        WorkKind kind,
        Func<Operation, Task> action,
        CancellationToken cancellationToken = default)
    {
        VerifyAccess();
        // While busy or disposed, a request is ignored and reports completion at once instead of
        // queueing.
        if (!CanStart) return Task.CompletedTask;

        // The configuration is cloned and the strings are captured, so the work uses the values
        // present at start even if the user edits them.
        var operation = new Operation(
            kind,
            CloneConfiguration(Config),
            Source,
            SelectedSavedName,
            cancellationToken);
        // Ownership is taken before RunOwnedAsync starts. Its synchronous part, up to the first
        // real await, then already sees this operation as active.
        _active = operation;
        // RunOwnedAsync handles its own failures; callers observe the end only through
        // operation.Completion.
        _ = RunOwnedAsync();
        return operation.Completion.Task;

        async Task RunOwnedAsync()
        {
            try
            {
                ErrorText = String.Empty;
                RequireCurrent(operation);
                // Build and Run reset every per-run value. New entries can then only come from
                // this operation, because QueueLog ignores any caller that is not _active.
                if (kind == WorkKind.Build)
                {
                    Diagnostics = String.Empty;
                    RequireCurrent(operation);
                    LogBuffer.Clear();
                    _logTrimmed = false;
                    RequireCurrent(operation);
                    OnPropertyChanged(nameof(LogText));
                    RequireCurrent(operation);
                    CompletedAttempts = 0;
                    RequireCurrent(operation);
                    FailedAttempts = 0;
                    RequireCurrent(operation);
                    // Interlocked matches the increments made by QueueLog.
                    Interlocked.Exchange(ref _observedCompleted, 0);
                    Interlocked.Exchange(ref _observedFailed, 0);
                    lock (_logGate)
                    {
                        _pendingLogs.Clear();
                        _failedCompletions.Clear();
                        _droppedLogs = _pendingCharacters = 0;
                        _logPosted = false;
                    }
                    IsBuilding = true;
                }
                RequireCurrent(operation);
                NotifyCommands();
                RequireCurrent(operation);
                await action(operation).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (
                operation.Token.IsCancellationRequested || _disposed)
            {
                try
                {
                    // On a stop there is no executor result, so the observed counters are
                    // published instead. CanPublish is checked between steps because each property
                    // change can run handlers that dispose the workspace.
                    if (CanPublish(operation))
                    {
                        DrainLogs(operation);
                        if (!CanPublish(operation)) return;
                        CompletedAttempts = Interlocked.Read(ref _observedCompleted);
                        if (!CanPublish(operation)) return;
                        FailedAttempts = Interlocked.Read(ref _observedFailed);
                        if (!CanPublish(operation)) return;
                        Status = string.Format(
                            CultureInfo.CurrentCulture,
                            Resource.Mgr_TcpTestStoppedSummary,
                            CompletedAttempts,
                            FailedAttempts);
                    }
                }
                catch (Exception failure)
                {
                    ReportFailure(failure);
                }
            }
            catch (Exception failure)
            {
                ReportFailure(failure);
            }
            finally
            {
                // 소유권과 busy 상태는 정상/취소/실패 어느 경우에도 반드시 해제합니다.
                Exception? cleanupFailure = null;
                try
                {
                    // Only the owner resets state. The busy flags are cleared before _active
                    // becomes null, so nothing can see an idle workspace that still looks busy.
                    if (ReferenceEquals(_active, operation))
                    {
                        void Guarded(Action action)
                        {
                            try
                            {
                                action();
                            }
                            catch (Exception failure)
                            {
                                cleanupFailure ??= failure;
                            }
                        }

                        Guarded(() => IsBuilding = false);
                        Guarded(() => IsRunning = false);
                        if (cleanupFailure is not null) ReportFailure(cleanupFailure);
                        _active = null;
                        // Queued entries of the finished operation are discarded. A DrainLogs
                        // already posted for it finds _active changed and returns.
                        // _failedCompletions is kept until the next Build or Run.
                        lock (_logGate)
                        {
                            _pendingLogs.Clear();
                            _droppedLogs = _pendingCharacters = 0;
                            _logPosted = false;
                        }
                        // Guarded keeps the first failure through ??=. A NotifyCommands failure
                        // therefore changes cleanupFailure only if nothing failed earlier, and it
                        // is reported only if no handler has started a new operation in the
                        // meantime.
                        var commandFailure = cleanupFailure;
                        Guarded(NotifyCommands);
                        if (!ReferenceEquals(cleanupFailure, commandFailure) && _active is null)
                        {
                            ReportFailure(cleanupFailure!);
                        }
                    }
                }
                finally
                {
                    // Runs even when ownership was already gone. Completion always ends with a
                    // result, never an exception, so awaiting StopAsync or DisposeAsync cannot
                    // fail here.
                    operation.Cancellation.Dispose();
                    operation.Completion.TrySetResult();
                }
            }
        }
    }

    private void QueueLog(Operation operation, TcpTestLogEntry entry)
    {
        lock (_logGate)
        {
            // Entries for a stale, cancelled or disposed operation are dropped without being
            // counted.
            if (_disposed || !ReferenceEquals(_active, operation) || operation.Token.IsCancellationRequested)
            {
                return;
            }
            // 동시 완료 성공/실패는 한 짝만 집계하며 overflow fallback은 즉시 반영합니다.
            var completion = (entry.ClientId, entry.Iteration);
            // For example, two Error entries for client 3, iteration 5 add 2 failures but only 1
            // completion, because the second Add finds the pair already present.
            if (entry.Kind == TcpTestLogKind.Error)
            {
                Interlocked.Increment(ref _observedFailed);
                if (_failedCompletions.Add(completion))
                {
                    Interlocked.Increment(ref _observedCompleted);
                }
            }
            // Completed counts as a completion only when no failure for the same pair already
            // counted it, so one failed attempt adds 1 to completed and 1 to failed, never 2 to
            // completed.
            if (entry.Kind == TcpTestLogKind.Completed && !_failedCompletions.Remove(completion))
            {
                Interlocked.Increment(ref _observedCompleted);
            }
            _pendingLogs.Enqueue(entry);
            _pendingCharacters += entry.Message.Length;
            // UI 대상이 지연돼도 작업량과 메모리 모두 시간순 최근 구간만 유지합니다.
            while (_pendingLogs.Count > 4096 ||
                   _pendingCharacters > MaximumLogCharacters)
            {
                _pendingCharacters -= _pendingLogs.Dequeue().Message.Length;
                _droppedLogs++;
            }
            // Only the first entry after a drain posts. Later entries are picked up by that same
            // pending drain.
            if (_logPosted) return;
            _logPosted = true;
        }
        // Posted outside the lock so the dispatcher call never runs while _logGate is held.
        _dispatcher.Post(() => DrainLogs(operation));
    }

    private void DrainLogs(Operation operation)
    {
        VerifyAccess();
        TcpTestLogEntry[] entries;
        Int32 dropped;
        lock (_logGate)
        {
            if (_disposed || !ReferenceEquals(_active, operation)) return;
            // The queue is swapped out under the lock and formatted outside it, so QueueLog is
            // blocked only for the copy.
            entries = _pendingLogs.ToArray();
            _pendingLogs.Clear();
            dropped = _droppedLogs;
            _droppedLogs = _pendingCharacters = 0;
            _logPosted = false;
        }

        var builder = new StringBuilder();
        if (dropped > 0)
        {
            builder.AppendLine(string.Format(
                CultureInfo.CurrentCulture,
                Resource.Mgr_TcpLogPendingDropped,
                dropped));
        }
        // Messages are rendered from the operation's snapshot configuration, so host, port and
        // delay match the run even if the editor has changed.
        var settings = ToSettings(operation.Configuration);
        foreach (var entry in entries)
        {
            // Each line has the form [client][iteration][local time with milliseconds] message.
            builder.Append('[').Append(entry.ClientId).Append("][")
                .Append(entry.Iteration).Append("][")
                .Append(entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append("] ").AppendLine(LogMessage(entry, settings));
        }

        // LogBuffer was created with the same 200,000-character limit. Once this batch would take
        // it past that limit, the marker is added a single time per Build or Run.
        if (!_logTrimmed && LogBuffer.Length + builder.Length > MaximumLogCharacters)
        {
            // 더 오래된 출력 중 하나라도 생략됐다는 표시를 한 번만 최신 구간 앞에 둡니다.
            builder.AppendLine(Resource.Mgr_TcpLogOlderOmitted);
            _logTrimmed = true;
        }
        LogBuffer.Append(builder.ToString());
        // Appending to LogBuffer raises no events; later steps re-check ownership because property
        // changes can run handlers that dispose the workspace.
        if (!CanPublish(operation)) return;
        OnPropertyChanged(nameof(LogText));
        if (!CanPublish(operation)) return;
        CompletedAttempts = Interlocked.Read(ref _observedCompleted);
        if (!CanPublish(operation)) return;
        FailedAttempts = Interlocked.Read(ref _observedFailed);
    }

    /// <summary>
    /// Known kinds are rendered from localized resources with the trimmed host, the port or the
    /// delay. Any other kind, such as Error, shows the executor's message text unchanged.
    /// </summary>
    private static String LogMessage(TcpTestLogEntry entry, TcpTestSettings settings) => entry.Kind switch
    {
        TcpTestLogKind.Connecting => string.Format(
            CultureInfo.CurrentCulture,
            Resource.TcpRun_Connecting,
            settings.Host.Trim(),
            settings.Port),
        TcpTestLogKind.Connected => string.Format(
            CultureInfo.CurrentCulture,
            Resource.ConnectedToServer,
            settings.Host.Trim(),
            settings.Port),
        TcpTestLogKind.Completed => Resource.ConnectionClosed,
        TcpTestLogKind.Waiting => string.Format(
            CultureInfo.CurrentCulture,
            Resource.WaitingBeforeNextProcess,
            settings.DelayMilliseconds),
        TcpTestLogKind.OutputOmitted => Resource.TcpRun_OutputOmitted,
        _ => entry.Message,
    };

    /// <summary>
    /// A variant of RequireCurrent that does not throw and ignores the token, for use on the cancel
    /// path where the token is already cancelled.
    /// </summary>
    private Boolean CanPublish(Operation operation) => !_disposed && ReferenceEquals(_active, operation);

    private void ReportFailure(Exception error)
    {
        // Each update is skipped after disposal and guarded separately, so a failing ErrorText
        // setter still lets Status be set.
        if (_disposed) return;
        try
        {
            ErrorText = ScriptFailureText.Describe(error);
        }
        catch
        {
            // dispose 경합으로 binding target이 사라진 뒤의 부수적 갱신은 작업 정리를 막지 않습니다.
        }
        if (_disposed) return;
        try
        {
            Status = Resource.Mgr_TcpOperationFailed;
        }
        catch
        {
            // dispose 경합으로 binding target이 사라진 뒤의 부수적 갱신은 작업 정리를 막지 않습니다.
        }
    }

    private void RequireCurrent(Operation operation)
    {
        // Cancellation throws first. Loss of ownership or disposal throws an exception tied to the
        // same token, which BeginOwned's filter accepts through _disposed.
        operation.Token.ThrowIfCancellationRequested();
        if (_disposed || !ReferenceEquals(_active, operation)) throw new OperationCanceledException(operation.Token);
    }

    /// <summary>dispatcher에서 실행과 저장 작업을 협조 취소하고 executor 자원을 정리합니다.</summary>
    public ValueTask DisposeAsync()
    {
        VerifyAccess();
        // Repeated calls share the first dispose task.
        if (_disposeTask is not null) return new ValueTask(_disposeTask);
        // Set synchronously, so CanStart and CanStop turn false and log queuing and draining stop
        // before any await.
        _disposed = true;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _ = DisposeClaimedAsync(completion);
        return new ValueTask(_disposeTask);
    }

    private async Task DisposeClaimedAsync(TaskCompletionSource completion)
    {
        try
        {
            var operation = _active;
            operation?.Cancellation.Cancel();
            var workTask = operation?.Completion.Task ?? Task.CompletedTask;
            var executorTask = _executor?.DisposeAsync().AsTask() ?? Task.CompletedTask;
            // Waits for the active work and for executor disposal together. A failure from the
            // executor faults the dispose task, while the work's Completion never faults.
            await Task.WhenAll(workTask, executorTask).ConfigureAwait(true);
            completion.TrySetResult();
        }
        catch (Exception failure)
        {
            completion.TrySetException(failure);
        }
    }

    private void VerifyAccess()
    {
        // All state changes must happen on the dispatcher thread; any other thread gets an
        // InvalidOperationException.
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException("TCP 시험 상태는 UI 스레드에서 변경해야 합니다.");
    }

    /// <summary>편집 중인 설정 값을 실행 설정으로 변환합니다.</summary>
    public static TcpTestSettings ToSettings(CommTestConfigData config) => new(
        config.IsDomainSelected ? config.Domain : config.ServerIp,
        (int)config.ServerPort,
        (int)config.ClientCount,
        config.RepeatCount,
        (int)config.DelayForProcessms);

    private static CommTestConfigData NewConfiguration() => new() { FileName = "tcp-test" };

    /// <summary>저장 직후 반복 수정해도 시작한 실행 근거가 변하지 않도록 설정을 복사합니다.</summary>
    public static CommTestConfigData CloneConfiguration(CommTestConfigData config) => new()
    {
        FileName = config.FileName,
        ServerIp = config.ServerIp,
        ServerPort = config.ServerPort,
        Domain = config.Domain,
        IsDomainSelected = config.IsDomainSelected,
        ClientCount = config.ClientCount,
        RepeatCount = config.RepeatCount,
        DelayForProcessms = config.DelayForProcessms,
    };

    /// <summary>
    /// Build clears diagnostics, log and counters and shows the building state; Storage leaves them
    /// as they are.
    /// </summary>
    private enum WorkKind { Build, Storage }

    /// <summary>
    /// A snapshot of the inputs for one piece of work, plus its own cancellation source and
    /// completion signal.
    /// </summary>
    private sealed class Operation
    {
        public Operation(
            WorkKind kind,
            CommTestConfigData configuration,
            String source,
            String savedName,
            CancellationToken token)
        {
            Kind = kind;
            Configuration = configuration;
            Source = source;
            SavedName = savedName;
            // Linked so that either the caller's token, as passed by InitializeAsync, or Stop and
            // Dispose can cancel the work.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Continuations run asynchronously, so code awaiting completion does not run inline
            // inside BeginOwned's finally block.
            Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public WorkKind Kind { get; }
        public CommTestConfigData Configuration { get; }
        public String Source { get; }
        public String SavedName { get; }
        public CancellationTokenSource Cancellation { get; }
        public CancellationToken Token => Cancellation.Token;
        public TaskCompletionSource Completion { get; }
    }
}
