/*
 * Holds a sender script's source text and hex test input for a UI. It compiles the source on
 * demand and, after a successful compile, runs the compiled image on the parsed input to preview
 * the output bytes and console streams. Each build or run is reserved as an Operation that
 * snapshots source, input and their revision counters. CompleteOperationAsync then drives the core
 * step, frees the active slot and completes the operation's task on the dispatcher. Results are
 * published only while the operation is uncanceled, the workspace is undisposed and the revisions
 * still match; otherwise a stale status is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Contracts.UI;
using PELRELOR.Common;
using PELRELOR.Script;
using PELRELOR.Script.Execution;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>
/// 로컬 sender-script 작성과 테스트를 담당한다. 모든 public 상태와 명령은 UI 스레드에서 사용한다.
/// 백그라운드 컴파일/실행과 결과 승격은 경합하는 수명 시점을 직렬화한다.
/// </summary>
public sealed partial class LocalSenderScriptWorkspaceVM : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The text cap is three times the byte cap, so a full 1 MiB input still fits when each
    /// two-digit pair is followed by one whitespace character. ParseHex enforces both limits.
    /// </summary>
    public const int MaximumInputHexCharacters = 3 * 1024 * 1024;
    public const int MaximumInputBytes = 1024 * 1024;
    public const int MaximumOutputPreviewBytes = 10 * 1024;
    /// <summary>
    /// Default script whose BeforeSendSerialData returns the given bytes unchanged.
    /// </summary>
    public const string DefaultSource = "using System.Threading.Tasks;\n\npublic class SendSerialData\n{\n    public Task<byte[]> BeforeSendSerialData(byte[] dataToSend)\n        => Task.FromResult(dataToSend);\n}\n";

    private readonly ISenderScriptCompiler _compiler;
    private readonly IUiDispatcher _dispatcher;
    private readonly ISenderScriptExecutor? _executor;
    /// <summary>
    /// Holds operations that were accepted but have not completed yet. An operation is removed only
    /// in the last dispatcher step of CompleteOperationAsync, so DisposeAsync can snapshot and
    /// await everything still in flight.
    /// </summary>
    private readonly HashSet<Operation> _operations = new();
    /// <summary>
    /// The one build or run that currently owns the workspace. While it is set, CanBuild and CanRun
    /// are false, and a second command call returns this operation's task instead of starting
    /// another.
    /// </summary>
    private Operation? _active;
    private Task? _disposeTask;
    private bool _disposed;
    /// <summary>
    /// Incremented on every Source change, even after disposal. IsCurrent compares it with an
    /// operation's snapshot to detect results computed from older text.
    /// </summary>
    private long _sourceRevision;
    private long _inputRevision;
    /// <summary>
    /// Incremented by each Reserve; ClearOutput compares it so that a newly reserved operation
    /// stops an older clearing pass.
    /// </summary>
    private long _operationEpoch;

    [ObservableProperty]
    private string source = DefaultSource;

    [ObservableProperty]
    private string inputHex = string.Empty;

    [ObservableProperty]
    private bool isBuilding;

    [ObservableProperty]
    private bool isRunning;

    [ObservableProperty]
    private string diagnostics = string.Empty;

    [ObservableProperty]
    private string status = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptCompileIntro;
    /// <summary>
    /// Set only to a successful compile result or to null; CanRun requires it to be successful.
    /// </summary>
    public CompiledSenderScriptStage? Stage { get; private set; }

    [ObservableProperty]
    private string outputHex = string.Empty;

    [ObservableProperty]
    private string consoleOutput = string.Empty;

    [ObservableProperty]
    private string consoleError = string.Empty;

    [ObservableProperty]
    private string runStatus = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptTestIntro;

    /// <summary>
    /// Latest test result; ResetOutputFields, ClearOutput and disposal set it back to null.
    /// </summary>
    public ScriptPacketResult? OutputResult { get; private set; }
    /// <summary>
    /// Without an executor, CanRun stays false and only compilation is available.
    /// </summary>
    public bool SupportsPreview => _executor is not null;
    /// <summary>컴파일 또는 테스트 작업이 없고 WorkspaceVM이 아직 해제되지 않았을 때만 시작 가능하다.</summary>
    public bool CanBuild => !_disposed && _active is null;
    /// <summary>작업이 없고 실행기가 있으며 마지막 컴파일이 성공했을 때만 테스트를 시작할 수 있다.</summary>
    public bool CanRun => !_disposed && _active is null && _executor is not null && Stage?.IsSuccess == true;

    public LocalSenderScriptWorkspaceVM(ISenderScriptCompiler compiler, IUiDispatcher dispatcher, ISenderScriptExecutor? executor = null)
    {
        _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _executor = executor;
    }

    /// <summary>
    /// Writes backing fields without raising change notifications. Callers raise them afterwards
    /// through PublishInvalidation, so handlers never observe a half-reset state.
    /// </summary>
    private void ResetOutputFields()
    {
        OutputResult = null;
        outputHex = string.Empty;
        consoleOutput = string.Empty;
        consoleError = string.Empty;
    }

    /// <summary>
    /// Raises change notifications for the four output properties plus any extra names. It stops as
    /// soon as a handler has disposed the workspace, then refreshes command state.
    /// </summary>
    private void PublishInvalidation(params string[] additional)
    {
        foreach (var property in new[] { nameof(OutputResult), nameof(OutputHex), nameof(ConsoleOutput), nameof(ConsoleError) }.Concat(additional))
        {
            if (_disposed)
                return;
            OnPropertyChanged(property);
        }

        if (!_disposed)
            NotifyCommands();
    }

    /// <summary>
    /// Starts a compile of the current Source and returns a task that completes after the operation
    /// has released ownership. If any operation is active, including a run, its task is returned
    /// and nothing new starts. IsBuilding is already true when this returns, because BuildCoreAsync
    /// runs synchronously up to its first await.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBuild))]
    private Task BuildAsync()
    {
        VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_active is { } active)
            return active.Completion.Task;
        var operation = Reserve(build: true);
        _ = CompleteOperationAsync(operation);
        return operation.Completion.Task;
    }

    /// <summary>
    /// Starts a test run of the last successful compile against InputHex. Throws
    /// InvalidOperationException when no executor was supplied or Stage is not a successful
    /// compile. The run receives the result of PeImage.ToArray() taken at reservation time.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RunPreviewAsync()
    {
        VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_active is { } active)
            return active.Completion.Task;
        var stage = Stage;
        if (_executor is null || stage is not { IsSuccess: true })
            throw new InvalidOperationException(PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptCompileBeforeTest);

        var operation = Reserve(build: false, pe: stage.PeImage.ToArray());
        _ = CompleteOperationAsync(operation);
        return operation.Completion.Task;
    }

    /// <summary>
    /// Snapshots Source, InputHex and both revisions into a new operation and makes it active. Both
    /// callers start it immediately afterwards.
    /// </summary>
    private Operation Reserve(bool build, byte[]? pe = null)
    {
        var operation = new Operation(build, Source, InputHex, _sourceRevision, _inputRevision, pe);
        _operations.Add(operation);
        _active = operation;
        _operationEpoch++;
        return operation;
    }

    /// <summary>
    /// Drives one operation through three dispatcher-ordered phases: the core step; freeing the
    /// active slot and busy flag; then disposing the cancellation source, dropping the operation
    /// from _operations and completing its task. Errors from each phase are kept, two at a time in
    /// an AggregateException, so the caller's task reports them only after ownership is released.
    /// </summary>
    private async Task CompleteOperationAsync(Operation operation)
    {
        Exception? failure = null;
        try
        {
            if (operation.Build)
                await BuildCoreAsync(operation).ConfigureAwait(true);
            else
                await RunCoreAsync(operation).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            failure = error;
        }

        try
        {
            // Clears the active slot only if no other operation has replaced it. After disposal
            // the busy flag is left alone, because CompleteDisposalAsync resets it.
            await _dispatcher.InvokeAsync(() =>
            {
                if (ReferenceEquals(_active, operation))
                    _active = null;
                if (!_disposed)
                {
                    if (operation.Build)
                        IsBuilding = false;
                    else
                        IsRunning = false;
                    if (!_disposed)
                        NotifyCommands();
                }
                return Task.CompletedTask;
            }).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            failure = failure is null ? error : new AggregateException(failure, error);
        }

        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                // 완료가 소유권 해제와 취소 자원 해제 이후에만 도달하도록 같은 UI 처리 경계에서 수행한다.
                operation.ReleaseCancellation();
                _operations.Remove(operation);
                if (failure is null)
                    operation.Completion.TrySetResult();
                else
                    operation.Completion.TrySetException(failure);
                return Task.CompletedTask;
            }).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            // If the final dispatch itself fails, the task is still completed here so that its
            // awaiters, including disposal, resume.
            operation.Completion.TrySetException(failure is null ? error : new AggregateException(failure, error));
        }
    }

    /// <summary>
    /// Clears the previous Stage and diagnostics, compiles the snapshotted source, then publishes
    /// the new stage, diagnostics and status. Each step that raises notifications is followed by a
    /// check, because a handler may dispose the workspace or cancel. Disposal is turned into
    /// cancellation, so the compile does not start on a disposed workspace.
    /// </summary>
    private async Task BuildCoreAsync(Operation operation)
    {
        try
        {
            IsBuilding = true;
            CheckActive(operation);
            Diagnostics = string.Empty;
            CheckActive(operation);
            Stage = null;
            OnPropertyChanged(nameof(Stage));
            CheckActive(operation);
            var stage = await _compiler.CompileAsync(operation.Source, operation.Cancellation.Token).ConfigureAwait(true);
            await _dispatcher.InvokeAsync(() =>
            {
                if (!CanPublish(operation))
                    return Task.CompletedTask;
                // A failed compile leaves Stage null, so CanRun stays false while its diagnostics
                // are shown.
                Stage = stage.IsSuccess ? stage : null;
                OnPropertyChanged(nameof(Stage));
                if (!CanPublish(operation))
                    return Task.CompletedTask;
                Diagnostics = string.Join(Environment.NewLine, stage.Diagnostics);
                // The success status includes the compiled image length in bytes.
                if (CanPublish(operation))
                    Status = stage.IsSuccess
                        ? string.Format(CultureInfo.CurrentCulture, PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptCompileSucceeded, stage.PeImage.Length)
                        : PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptCompileFailed;
                return Task.CompletedTask;
            }).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await PublishFailureAsync(operation, error).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Clears old output, parses the snapshotted hex, loads the PE image on a pool thread, then
    /// executes it. It publishes the result, preview, console streams and status, each behind
    /// CanPublish. Parse errors, load errors and cancellation all fall through to
    /// PublishFailureAsync.
    /// </summary>
    private async Task RunCoreAsync(Operation operation)
    {
        try
        {
            IsRunning = true;
            CheckActive(operation);
            ClearOutput();
            CheckActive(operation);
            RunStatus = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptTestingInWorker;
            CheckActive(operation);
            var input = ParseHex(operation.InputHex);
            // The token passed to Task.Run only keeps the load from starting once cancellation is
            // requested. The following CheckCancellation covers a cancellation that arrives while
            // the load runs.
            var stage = await Task.Run(() => ScriptExecutableStage.Create(operation.Pe), operation.Cancellation.Token).ConfigureAwait(true);
            CheckCancellation(operation);
            // _executor is non-null here because RunPreviewAsync refuses to reserve a run without
            // one.
            var result = await _executor!.ExecuteAsync(stage, input, operation.Cancellation.Token).ConfigureAwait(true);
            await _dispatcher.InvokeAsync(() =>
            {
                if (!CanPublish(operation))
                    return Task.CompletedTask;
                OutputResult = result;
                OnPropertyChanged(nameof(OutputResult));
                if (!CanPublish(operation))
                    return Task.CompletedTask;
                OutputHex = FormatPreview(result.GetOutputCopy());
                if (!CanPublish(operation))
                    return Task.CompletedTask;
                ConsoleOutput = result.StandardOutput;
                if (!CanPublish(operation))
                    return Task.CompletedTask;
                ConsoleError = result.StandardError;
                if (CanPublish(operation))
                    RunStatus = string.Format(CultureInfo.CurrentCulture, PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptTestCompleted, input.Length, result.OutputLength);
                return Task.CompletedTask;
            }).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await PublishFailureAsync(operation, error).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Reports a failed or canceled operation on the dispatcher. After disposal every error is
    /// dropped except ScriptExecutionCleanupException, which is returned as a faulted task so it
    /// reaches the operation's task and then disposal's failure list. A superseded operation only
    /// sets the stale status.
    /// </summary>
    private Task PublishFailureAsync(Operation operation, Exception error)
        => _dispatcher.InvokeAsync(() =>
        {
            if (_disposed)
                return error is ScriptExecutionCleanupException ? Task.FromException(error) : Task.CompletedTask;
            if (!IsCurrent(operation))
            {
                SetStaleStatus(operation);
                return Task.CompletedTask;
            }
            if (operation.Build)
            {
                Stage = null;
                OnPropertyChanged(nameof(Stage));
                if (_disposed || !IsCurrent(operation))
                    return Task.CompletedTask;
                // Canceled is reported only when this operation's own token was canceled. An
                // OperationCanceledException from any other source is shown as a failure with its
                // message.
                if (error is OperationCanceledException && operation.Cancellation.IsCancellationRequested)
                    Status = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptCompileCanceled;
                else
                {
                    Diagnostics = error.Message;
                    if (!_disposed && IsCurrent(operation))
                        Status = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptCompileFailed;
                }
            }
            else
            {
                ClearOutput();
                if (!_disposed && IsCurrent(operation))
                    RunStatus = error is OperationCanceledException && operation.Cancellation.IsCancellationRequested
                        ? PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptTestCanceled
                        : string.Format(CultureInfo.CurrentCulture, PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptTestFailed, ScriptFailureText.Describe(error));
            }
            return Task.CompletedTask;
        });

    /// <summary>
    /// Turns disposal into cancellation of this operation, then throws OperationCanceledException
    /// if the operation is canceled for any reason.
    /// </summary>
    private void CheckActive(Operation operation)
    {
        if (_disposed)
            operation.Cancellation.Cancel();
        CheckCancellation(operation);
    }

    private static void CheckCancellation(Operation operation)
        => operation.Cancellation.Token.ThrowIfCancellationRequested();

    /// <summary>
    /// A build depends only on the source, so an input edit does not make it stale; a run is stale
    /// if either revision moved. Example: a run reserved at source 3 and input 5 becomes stale once
    /// InputHex changes and the input revision becomes 6.
    /// </summary>
    private bool IsCurrent(Operation operation)
        => operation.SourceRevision == _sourceRevision && (operation.Build || operation.InputRevision == _inputRevision);

    /// <summary>Disposal이 다음 진단 경계를 놓쳐도 이전 모델로 본문을 게시하지 않도록 원자적 UI 처리에서 한 번 더 검사한다.</summary>
    private bool CanPublish(Operation operation)
    {
        // A canceled operation throws here instead of returning false.
        CheckCancellation(operation);
        if (_disposed)
            return false;
        if (IsCurrent(operation))
            return true;
        SetStaleStatus(operation);
        return false;
    }

    private void SetStaleStatus(Operation operation)
    {
        if (_disposed)
            return;
        if (operation.Build)
            Status = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptStaleCompileResult;
        else
            RunStatus = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptStaleTestResult;
    }

    /// <summary>
    /// Clears previous output before a run or after a failed one. State is snapshotted first and
    /// rechecked after each notifying assignment. If a handler edits source or input, starts or
    /// swaps the active operation, or disposes, the remaining fields are left as they are so newer
    /// values are not wiped.
    /// </summary>
    private void ClearOutput()
    {
        var expectedSource = _sourceRevision;
        var expectedInput = _inputRevision;
        var expectedOperation = _active;
        var expectedEpoch = _operationEpoch;
        bool Current() => !_disposed && expectedSource == _sourceRevision && expectedInput == _inputRevision &&
                          ReferenceEquals(expectedOperation, _active) && expectedEpoch == _operationEpoch;

        OutputResult = null;
        OnPropertyChanged(nameof(OutputResult));
        if (!Current())
            return;
        OutputHex = string.Empty;
        if (!Current())
            return;
        ConsoleOutput = string.Empty;
        if (Current())
            ConsoleError = string.Empty;
    }

    /// <summary>
    /// Refreshes the CanBuild and CanRun bindings and the CanExecute of all four commands. It stops
    /// after any notification whose handler disposed the workspace.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanBuild));
        if (_disposed) return;
        OnPropertyChanged(nameof(CanRun));
        if (_disposed) return;
        BuildCommand.NotifyCanExecuteChanged();
        if (_disposed) return;
        RunPreviewCommand.NotifyCanExecuteChanged();
        if (_disposed) return;
        CancelBuildCommand.NotifyCanExecuteChanged();
        if (!_disposed)
            CancelRunCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Enabled by IsBuilding. It cancels the active operation only if that operation is a build, so
    /// this command never cancels a run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBuilding))]
    private void CancelBuild()
    {
        VerifyAccess();
        if (!_disposed && _active is { Build: true } active)
            active.Cancellation.Cancel();
    }

    /// <summary>
    /// Enabled by IsRunning. It cancels only an active run, never a build.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void CancelRun()
    {
        VerifyAccess();
        if (!_disposed && _active is { Build: false } active)
            active.Cancellation.Cancel();
    }

    /// <summary>
    /// Idempotent: later calls return the first disposal task. _disposed is set before anything
    /// awaits, so each in-flight step sees it at its next check. Only the operations accepted so
    /// far are snapshotted, because BuildAsync and RunPreviewAsync throw once disposed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        VerifyAccess();
        if (_disposeTask is not null)
            return new ValueTask(_disposeTask);
        // RunContinuationsAsynchronously keeps disposal's awaiters from resuming inline while
        // CompleteDisposalAsync completes the task.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _disposed = true;
        var accepted = _operations.ToArray();
        _ = CompleteDisposalAsync(accepted, completion);
        return new ValueTask(completion.Task);
    }

    /// <summary>
    /// Cancels and awaits the snapshotted operations, keeping only failures that contain something
    /// other than OperationCanceledException. It then clears Stage and OutputResult and resets both
    /// busy flags. Each reset runs in its own try, so a throwing change handler does not skip the
    /// rest, and all collected errors fault the disposal task together.
    /// </summary>
    private async Task CompleteDisposalAsync(Operation[] accepted, TaskCompletionSource completion)
    {
        var failures = new List<Exception>();
        try
        {
            foreach (var operation in accepted)
                operation.Cancel();
            try
            {
                // With no accepted operations, this completes at once.
                await Task.WhenAll(accepted.Select(operation => operation.Completion.Task)).ConfigureAwait(true);
            }
            catch
            {
                foreach (var operation in accepted)
                {
                    var error = operation.Completion.Task.Exception;
                    if (error?.InnerExceptions.Any(exception => exception is not OperationCanceledException) == true)
                        failures.Add(error);
                }
            }
        }
        catch (Exception error)
        {
            failures.Add(error);
        }

        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                var abort = new Action[]
                {
                    () => { Stage = null; OnPropertyChanged(nameof(Stage)); },
                    () => { OutputResult = null; OnPropertyChanged(nameof(OutputResult)); },
                    () => { IsBuilding = false; },
                    () => { IsRunning = false; },
                };
                foreach (var action in abort)
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception error)
                    {
                        failures.Add(error);
                    }
                }
                return Task.CompletedTask;
            }).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            failures.Add(error);
        }

        if (failures.Count == 0)
            completion.TrySetResult();
        else
            completion.TrySetException(new AggregateException(failures));
    }

    /// <summary>
    /// Each command, disposal and property-change hook calls this first; the workspace state has no
    /// locks and belongs to the dispatcher thread.
    /// </summary>
    private void VerifyAccess()
    {
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException("스크립트 작업 상태는 UI 스레드에서 변경해야 합니다.");
    }

    /// <summary>
    /// Parses hex pairs into bytes, accepting digits of either case and allowing whitespace only
    /// between complete pairs. Example: "0A 1b" gives 0x0A then 0x1B (high 1, low 'b' = 11,
    /// 1&lt;&lt;4|11 = 27), while "0 A" or "0A1" throws the pair-required error. An empty string
    /// yields an empty array, and a 1,048,577th byte throws.
    /// </summary>
    private static byte[] ParseHex(string text)
    {
        if (text is null || text.Length > MaximumInputHexCharacters)
            throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Mgr_HexInputTooLong);
        // Capacity is capped at the byte limit, so oversized text does not preallocate past it.
        var bytes = new List<byte>(Math.Min(text.Length / 2, MaximumInputBytes));
        int high = -1;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                if (high >= 0)
                    throw new FormatException(PELRELOR.ViewModel.Properties.Resource.Mgr_HexPairRequired);
                continue;
            }
            var digit = c is >= '0' and <= '9' ? c - '0' : c is >= 'A' and <= 'F' ? c - 'A' + 10 : c is >= 'a' and <= 'f' ? c - 'a' + 10 : -1;
            if (digit < 0)
                throw new FormatException(PELRELOR.ViewModel.Properties.Resource.Mgr_HexInvalidCharacter);
            if (high < 0)
            {
                high = digit;
                continue;
            }
            if (bytes.Count == MaximumInputBytes)
                throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Mgr_InputDataTooLarge);
            bytes.Add((byte)(high << 4 | digit));
            high = -1;
        }

        if (high >= 0)
            throw new FormatException(PELRELOR.ViewModel.Properties.Resource.Mgr_HexPairRequired);
        return bytes.ToArray();
    }

    /// <summary>
    /// Formats at most 10 KiB of output and, beyond that, appends a note with the hidden and total
    /// counts. Example: 12,000 bytes shows the first 10,240 and reports 1,760 of 12,000 hidden.
    /// </summary>
    private static string FormatPreview(byte[] bytes)
    {
        var visible = Math.Min(bytes.Length, MaximumOutputPreviewBytes);
        var preview = HexByteFormatter.Format(bytes.AsMemory(0, visible));
        return visible == bytes.Length
            ? preview
            : preview + "\n" + string.Format(CultureInfo.CurrentCulture, PELRELOR.ViewModel.Properties.Resource.Mgr_OutputPreviewTruncated, bytes.Length - visible, bytes.Length);
    }

    /// <summary>
    /// Runs before the new text is stored, so a throw here leaves Source unchanged. It rejects
    /// null, text over 200,000 chars and any unpaired surrogate: a high surrogate must be followed
    /// directly by a low one, and a lone low surrogate is refused.
    /// </summary>
    partial void OnSourceChanging(string value)
    {
        VerifyAccess();
        if (value is null || value.Length > 200000)
            throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptTooLong, nameof(value));
        for (var i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]))
            {
                i++;
                if (i == value.Length || !char.IsLowSurrogate(value[i]))
                    throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptIncompleteUnicode, nameof(value));
            }
            else if (char.IsLowSurrogate(value[i]))
            {
                throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptIncompleteUnicode, nameof(value));
            }
        }
    }

    /// <summary>
    /// Bumps the revision even after disposal, so in-flight operations treat their results as
    /// stale. It drops Stage and output and sets both statuses through backing fields, then
    /// publishes every change in one pass once the state is consistent.
    /// </summary>
    partial void OnSourceChanged(string value)
    {
        _sourceRevision++;
        if (_disposed)
            return;
        Stage = null;
        diagnostics = string.Empty;
        ResetOutputFields();
        status = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptChangedRecompile;
        runStatus = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptChangedRecompileAndTest;
        PublishInvalidation(nameof(Stage), nameof(Diagnostics), nameof(Status), nameof(RunStatus));
    }

    partial void OnInputHexChanging(string value)
    {
        VerifyAccess();
    }

    /// <summary>
    /// Input edits leave Stage and diagnostics alone, since a compile does not depend on the input,
    /// but they invalidate the last test output.
    /// </summary>
    partial void OnInputHexChanged(string value)
    {
        _inputRevision++;
        if (_disposed)
            return;
        ResetOutputFields();
        runStatus = PELRELOR.ViewModel.Properties.Resource.Mgr_ScriptInputChangedRetest;
        PublishInvalidation(nameof(RunStatus));
    }

    /// <summary>
    /// CanBuild, CanRun and the cancel commands depend on the busy flags, so each change refreshes
    /// them.
    /// </summary>
    partial void OnIsBuildingChanged(bool value)
    {
        NotifyCommands();
    }

    partial void OnIsRunningChanged(bool value)
    {
        NotifyCommands();
    }

    /// <summary>
    /// A per-request snapshot with its own cancellation source and completion task. The completion
    /// runs continuations asynchronously, so awaiters do not resume inline inside the dispatcher
    /// callback that completes it.
    /// </summary>
    private sealed class Operation
    {
        /// <summary>
        /// Nonzero once the cancellation source has been disposed; it is read and written with
        /// Volatile so Cancel observes the release.
        /// </summary>
        private int _cancellationReleased;

        public Operation(bool build, string source, string inputHex, long sourceRevision, long inputRevision, byte[]? pe)
        {
            Build = build;
            Source = source;
            InputHex = inputHex;
            SourceRevision = sourceRevision;
            InputRevision = inputRevision;
            Pe = pe;
            Cancellation = new CancellationTokenSource();
            Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public bool Build { get; }
        public string Source { get; }
        public string InputHex { get; }
        public long SourceRevision { get; }
        public long InputRevision { get; }
        public byte[]? Pe { get; }
        public CancellationTokenSource Cancellation { get; }
        public TaskCompletionSource Completion { get; }

        /// <summary>취소 자원이 아직 해제되지 않았다면 취소를 요청한다.</summary>
        public void Cancel()
        {
            if (Volatile.Read(ref _cancellationReleased) != 0)
                return;
            // An ObjectDisposedException is swallowed only when the flag shows the source was
            // released between the check above and this call.
            try
            {
                Cancellation.Cancel();
            }
            catch (ObjectDisposedException) when (Volatile.Read(ref _cancellationReleased) != 0)
            {
            }
        }

        /// <summary>해제 표시를 남긴 뒤 CTS를 해제한다.</summary>
        public void ReleaseCancellation()
        {
            // The flag is set before Dispose, so a Cancel that checks it afterwards returns
            // without touching the disposed source.
            Volatile.Write(ref _cancellationReleased, 1);
            Cancellation.Dispose();
        }
    }
}
