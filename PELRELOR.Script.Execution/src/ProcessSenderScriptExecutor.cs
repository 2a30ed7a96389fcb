/*
 * Runs compiled script stages in a separate worker process, one run at a time for each executor
 * instance. Each request joins a lock-guarded chain of tasks and, when its turn comes, starts the
 * worker with a cleared environment and a fresh working folder. It hands the worker a random
 * secret over standard input and waits for it to connect on a named pipe, echoing that secret and
 * its process id. After this handshake the stage and input go over the pipe and the result comes
 * back, while both console streams are captured under one shared byte budget. Teardown kills a
 * failed worker, drains its readers, disposes handles and deletes the folder, and disposal later
 * reports any cleanup failures.
 */
using PELRELOR.Script.Execution.TcpTests;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace PELRELOR.Script.Execution;

public sealed partial class ProcessSenderScriptExecutor : ISenderScriptExecutor, IAsyncDisposable
{
    /// <summary>
    /// Supplies validation, the worker executable path and the working root for every run.
    /// </summary>
    private readonly ScriptWorkerDeployment _deployment;
    private readonly ScriptExecutionOptions _options;
    /// <summary>
    /// Fixes the one contract kind this executor accepts: ReserveAsync rejects stages of the other
    /// kind, and CreateStartInfo adds the contract arguments only when this is set.
    /// </summary>
    private readonly bool _tcpRun;
    /// <summary>
    /// Shared by the preflight walk and the deletion walk. The owned folder is depth 0, so a folder
    /// nested 129 levels below it fails the walk.
    /// </summary>
    internal const int MaximumCleanupDepth = 128;
    /// <summary>
    /// Counts every file and folder visited across the whole tree, not per folder.
    /// </summary>
    internal const int MaximumCleanupEntries = 10000;
    /// <summary>
    /// The public constructor always builds an executor for the non-TCP contract.
    /// </summary>
    public ProcessSenderScriptExecutor(ScriptWorkerDeployment deployment,
        ScriptExecutionOptions? options = null) : this(deployment, options,
        false)
    {
    }

    /// <summary>
    /// Guards _tail, _disposed, _disposal and _cleanupFailures, which queued runs and DisposeAsync
    /// touch from different threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Linked into every run's token, so cancelling it during disposal skips queued runs and aborts
    /// the running one.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Cleanup failures from every run are kept here as well as thrown to the caller, so
    /// DisposeAsync can still report them if a caller ignored its task.
    /// </summary>
    private readonly List<ScriptExecutionCleanupException> _cleanupFailures =
        [];
    /// <summary>
    /// Completes when the most recently queued run finishes. Each new run awaits the old value and
    /// replaces it, which forms a first-in, first-out chain; the initial completed task lets the
    /// first run start at once.
    /// </summary>
    private Task _tail = Task.CompletedTask;
    /// <summary>
    /// Non-null once DisposeAsync has been called; repeated calls return this same task.
    /// </summary>
    private Task? _disposal;
    private bool _disposed;

    internal ProcessSenderScriptExecutor(ScriptWorkerDeployment deployment,
        ScriptExecutionOptions? options, bool tcpRun)
    {
        _deployment = deployment ?? throw new ArgumentNullException(nameof(deployment));
        _tcpRun = tcpRun;
        // The record copy keeps later changes by the caller out of the options validated here.
        _options = options is null
            ? new ScriptExecutionOptions()
            : options with { };
        // Validation takes the contract mode, so the same options may pass for one mode and fail
        // for the other.
        _options.Validate(tcpRun);
    }

    /// <summary>
    /// Public entry point without progress reporting; the work is queued and the returned task
    /// completes when this run's turn is over.
    /// </summary>
    public Task<ScriptPacketResult> ExecuteAsync(ScriptExecutableStage stage,
        ReadOnlyMemory<byte> input,
        CancellationToken cancellationToken = default) =>
        ReserveAsync(stage, input, null, cancellationToken);

    internal Task<ScriptPacketResult> ExecuteTcpAsync(
        ScriptExecutableStage stage, ReadOnlyMemory<byte> input,
        Action<TcpTestLogEntry>? progress, CancellationToken cancellationToken) =>
        ReserveAsync(stage, input, progress, cancellationToken);

    /// <summary>
    /// Argument checks run synchronously, so bad input throws to the caller at once instead of
    /// faulting the returned task.
    /// </summary>
    private Task<ScriptPacketResult> ReserveAsync(
        ScriptExecutableStage stage,
        ReadOnlyMemory<byte> input,
        Action<TcpTestLogEntry>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stage);
        if (_tcpRun != (stage.Contract == ScriptContractKind.TcpTest))
        {
            throw new ArgumentException(
                "The worker executor and compiled script contract differ.",
                nameof(stage));
        }
        // Exactly 1,048,576 bytes is still accepted; one byte more is rejected.
        if (input.Length > 1048576)
        {
            throw new ArgumentException(
                "Script input exceeds 1 MiB.",
                nameof(input));
        }

        // The input is copied because the run may wait in the queue after this method returns, and
        // the caller's memory may change in that time.
        var snapshot = input.ToArray();
        var completion =
            new TaskCompletionSource<ScriptPacketResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes when this run is over, whatever its outcome. The next run awaits this task
        // rather than completion, so a failed or cancelled run never faults the chain.
        var joined = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        CancellationTokenSource cancellation;
        // Taking the old tail and installing the new one under the lock gives each run exactly one
        // predecessor. The disposed check inside the same lock stops any run from joining after
        // DisposeAsync has captured the tail.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            previous = _tail;
            // The linked source cancels when the caller cancels or when disposal cancels
            // _lifetime.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _lifetime.Token);
            _tail = joined.Task;
        }

        // The local function reports every outcome through completion, so the task it returns is
        // not awaited here.
        _ = RunAfterPriorAsync();
        return completion.Task;

        async Task RunAfterPriorAsync()
        {
            try
            {
                await previous.ConfigureAwait(false);
                // A run cancelled while it waited is skipped without starting a worker.
                cancellation.Token.ThrowIfCancellationRequested();
                // Task.Run moves the synchronous parts of RunCoreAsync, such as starting the
                // process, off the caller's context.
                var result = await Task.Run(
                    () => RunCoreAsync(stage, snapshot, progress,
                        cancellation.Token)).ConfigureAwait(false);
                completion.TrySetResult(result);
            }
            catch (OperationCanceledException exception)
            {
                // When the caller's own token caused the cancellation, the task is cancelled with
                // that token so the caller can recognise it; otherwise it carries the token from
                // the exception, as when disposal cancelled the run.
                completion.TrySetCanceled(cancellationToken.IsCancellationRequested
                    ? cancellationToken
                    : exception.CancellationToken);
            }
            catch (Exception exception)
            {
                // Cleanup failures are recorded for DisposeAsync and also returned to this caller.
                if (exception is ScriptExecutionCleanupException cleanup)
                {
                    lock (_gate)
                        _cleanupFailures.Add(cleanup);
                }
                completion.TrySetException(exception);
            }
            finally
            {
                // The linked source is disposed before the next run is released, which keeps it
                // from outliving this run.
                cancellation.Dispose();
                joined.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Any exception in the main block is classified into failure, and the finally block uses
    /// failure to decide whether to kill the worker and what to throw. The result is built only
    /// when no failure and no cleanup error occurred.
    /// </summary>
    private async Task<ScriptPacketResult> RunCoreAsync(
        ScriptExecutableStage stage,
        byte[] input,
        Action<TcpTestLogEntry>? progress,
        CancellationToken token)
    {
        Process? process = null;
        NamedPipeServerStream? pipe = null;
        CancellationTokenSource? deadline = null;
        // readers is cancelled only when draining the console readers times out. consoleAbort is
        // cancelled by the budget on overflow, which also ends the pipe waits through the deadline
        // tokens.
        using var readers = new CancellationTokenSource();
        using var consoleAbort = new CancellationTokenSource();
        // One budget counts both streams together: with a limit of 1000, stdout writing 600 bytes
        // and stderr 500 bytes overflows on the second chunk.
        var budget = new ConsoleBudget(_options.MaximumConsoleBytes,
            consoleAbort);
        Task<string>? stdout = null;
        Task<string>? stderr = null;
        string? working = null;
        string? workingParent = null;
        Exception? failure = null;
        var cleanup = new List<Exception>();
        // started means the process must be waited on during teardown. approved means the
        // handshake passed, which changes how timeouts and I/O errors are classified.
        var started = false;
        var approved = false;
        var processId = 0;
        byte[]? output = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // Any deployment problem is reported as RunnerDamaged with zero seconds.
            try
            {
                _deployment.Validate();
                _deployment.ValidateSupport(stage);
            }
            catch (Exception exception)
            {
                throw new ScriptWorkerException(
                    ScriptFailureKind.RunnerDamaged, exception.Message,
                    0L, exception);
            }
            try
            {
                workingParent = _deployment.GetCanonicalWorkingRoot();
                // The prefix is required by DeleteOwnedDirectory, which refuses to delete folders
                // without it.
                working = Path.Combine(workingParent,
                    "pelrelor-script-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(working);
            }
            catch (Exception exception)
            {
                throw new ScriptWorkerException(
                    ScriptFailureKind.WorkFolderUnusable,
                    exception.Message, 0L, exception,
                    _deployment.WorkingRoot);
            }
            // A fresh pipe name and a 32-byte secret are made for each run.
            var endpoint = "pelrelor-" + Guid.NewGuid().ToString("N");
            var secret = RandomNumberGenerator.GetBytes(32);
            // The pipe exists before the worker starts, so the worker can connect at once; it
            // allows one server instance and only the current user.
            pipe = new NamedPipeServerStream(endpoint,
                PipeDirection.InOut, maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            process = new Process { StartInfo = CreateStartInfo(endpoint, working) };
            token.ThrowIfCancellationRequested();
            if (!process.Start())
                throw new IOException("The script worker did not start.");
            started = true;
            processId = process.Id;
            // Both redirected streams are read from the start so the worker does not stall on a
            // full console buffer, and every chunk is charged to the budget.
            stdout = ReadConsoleAsync(process.StandardOutput.BaseStream,
                budget, readers.Token);
            stderr = ReadConsoleAsync(process.StandardError.BaseStream,
                budget, readers.Token);

            // The startup deadline also fires when the console budget overflows, because the
            // budget cancels consoleAbort.
            deadline = CancellationTokenSource.CreateLinkedTokenSource(
                token, consoleAbort.Token);
            deadline.CancelAfter(_options.StartupTimeout);
            // The secret travels over standard input rather than on the command line, and closing
            // the input afterwards ends that stream for the worker.
            await process.StandardInput.BaseStream.WriteAsync(secret,
                deadline.Token).ConfigureAwait(false);
            await process.StandardInput.BaseStream.FlushAsync(
                deadline.Token).ConfigureAwait(false);
            process.StandardInput.Close();
            await pipe.WaitForConnectionAsync(deadline.Token)
                .ConfigureAwait(false);
            // The hello payload must be exactly 36 bytes: the 32-byte secret, then the worker's
            // process id as a little-endian Int32. The secret is compared in fixed time, and the
            // id must match the process started here, so a connection from any other process is
            // rejected.
            var hello = await ScriptWorkerProtocol.ReadAsync(pipe,
                deadline.Token).ConfigureAwait(false);
            if (hello.Kind != WorkerFrame.Hello ||
                hello.Payload.Length != 32 + sizeof(int) ||
                !CryptographicOperations.FixedTimeEquals(secret,
                    hello.Payload.AsSpan(0, 32)) ||
                BinaryPrimitives.ReadInt32LittleEndian(
                    hello.Payload.AsSpan(32)) !=
                    processId)
            {
                throw new InvalidDataException(
                    "The script worker handshake did not match the owned process.");
            }
            approved = true;

            // The execution deadline replaces the startup deadline and is measured from the end of
            // the handshake.
            deadline.Dispose();
            deadline = CancellationTokenSource.CreateLinkedTokenSource(
                token, consoleAbort.Token);
            deadline.CancelAfter(_options.ExecutionTimeout);
            await ScriptWorkerProtocol.SendRequestAsync(pipe, stage, input,
                deadline.Token).ConfigureAwait(false);
            output = await ScriptWorkerProtocol.ReceiveResultAsync(pipe,
                deadline.Token, progress).ConfigureAwait(false);
            // Waiting for exit uses the execution deadline too. A non-zero exit code fails the run
            // even when a result was received.
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                throw new ScriptWorkerException(ScriptFailureKind.RunnerFailed,
                    "The script worker exited unsuccessfully.");
            }
            // Late checks catch a caller cancellation, or a console overflow that happened while
            // the result was still read successfully.
            token.ThrowIfCancellationRequested();
            budget.ThrowIfExceeded();
        }
        catch (Exception exception)
        {
            // A console overflow takes precedence over the cancellation or error it set off.
            var failureKind = budget.Failure;
            if (failureKind is null)
            {
                // A cancellation not caused by the caller's token is a deadline: TimedOut after
                // the handshake, StartTimedOut before it, with the timeout rounded up to whole
                // seconds. After the handshake, I/O or data errors become RunnerFailed unless the
                // exception is already a ScriptWorkerException. Everything else, including caller
                // cancellation, passes through unchanged.
                failureKind = exception switch
                {
                    OperationCanceledException when !token.IsCancellationRequested => approved
                        ? new ScriptWorkerException(ScriptFailureKind.TimedOut,
                            "Script execution exceeded its deadline.",
                            WholeSeconds(_options.ExecutionTimeout), exception)
                        : new ScriptWorkerException(
                            ScriptFailureKind.StartTimedOut,
                            "Script worker startup timed out.",
                            WholeSeconds(_options.StartupTimeout),
                            exception),
                    (IOException or InvalidDataException) and
                        not ScriptWorkerException
                        when approved => new ScriptWorkerException(
                            ScriptFailureKind.RunnerFailed,
                            "The script worker did not return a valid result.",
                            0L, exception),
                    _ => exception
                };
            }
            failure = failureKind;
        }
        finally
        {
            // The worker is killed only on failure; on success it has already exited.
            if (process is not null && started)
            {
                if (failure is not null)
                {
                    try
                    {
                        if (!process.HasExited)
                            process.Kill();
                    }
                    catch (InvalidOperationException)
                        when (HasExited(process))
                    {
                    }
                    catch (Exception exception)
                    {
                        cleanup.Add(exception);
                    }
                }
                try
                {
                    // The worker is always waited for before its handles, pipe and folder are
                    // released. On Windows a second, synchronous wait follows.
                    await process.WaitForExitAsync().ConfigureAwait(false);
                    if (OperatingSystem.IsWindows())
                        process.WaitForExit();
                }
                catch (Exception exception)
                {
                    cleanup.Add(exception);
                }
            }
            if (pipe is not null)
            {
                try
                {
                    // The pipe is disposed only after the worker has exited.
                    await pipe.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    cleanup.Add(exception);
                }
            }
            // The readers are joined after the worker has exited, so their streams normally end;
            // JoinReaderAsync limits the wait to DrainTimeout.
            if (stdout is not null && process is not null)
            {
                await JoinReaderAsync(stdout, process.StandardOutput.BaseStream,
                    readers, budget, cleanup).ConfigureAwait(false);
            }
            if (stderr is not null && process is not null)
            {
                await JoinReaderAsync(stderr, process.StandardError.BaseStream,
                    readers, budget, cleanup).ConfigureAwait(false);
            }
            // An overflow found while draining also overrides any earlier failure.
            failure = budget.Failure ?? failure;
            if (deadline is not null)
            {
                try
                {
                    deadline.Dispose();
                }
                catch (Exception exception)
                {
                    cleanup.Add(exception);
                }
            }
            if (process is not null)
            {
                try
                {
                    process.Dispose();
                }
                catch (Exception exception)
                {
                    cleanup.Add(exception);
                }
            }
            // The folder is deleted last, once the worker has exited and every handle is closed.
            if (working is not null)
            {
                try
                {
                    DeleteOwnedDirectory(working, workingParent!);
                }
                catch (Exception exception)
                {
                    cleanup.Add(exception);
                }
            }
            // The run's own failure goes first, followed by each cleanup error, all in one
            // ScriptExecutionCleanupException that ReserveAsync also records for disposal.
            if (cleanup.Count > 0)
            {
                if (failure is not null)
                    cleanup.Insert(0, failure);
                throw new ScriptExecutionCleanupException(cleanup);
            }
            // Capturing the exception rethrows it with its original stack trace.
            if (failure is not null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // Only reached without any failure, so the process has started and both reader tasks have
        // completed.
        return new ScriptPacketResult(output!, stdout!.Result,
            stderr!.Result, processId);
    }

    /// <summary>
    /// The worker gets the pipe name and protocol "1", plus the contract arguments when the
    /// executor is in TCP mode.
    /// </summary>
    private ProcessStartInfo CreateStartInfo(string pipe, string working)
    {
        var start = new ProcessStartInfo(_deployment.ExecutablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = working,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each value as a separate argument without manual quoting.
        foreach (var argument in new[] { "--pipe", pipe, "--protocol", "1" })
            start.ArgumentList.Add(argument);
        if (_tcpRun)
        {
            start.ArgumentList.Add("--contract");
            start.ArgumentList.Add("tcp-test");
        }
        // The inherited environment is removed; only the listed system and runtime variables are
        // copied, and only when they are set and not empty.
        start.Environment.Clear();
        foreach (var name in new[] { "SystemRoot", "WINDIR", "DOTNET_ROOT",
                     "DOTNET_ROOT_X64", "DOTNET_ROOT_ARM64" })
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(value))
                start.Environment[name] = value;
        }
        // TEMP and TMP point into the per-run folder, so temporary files there are removed with
        // it; TMPDIR is set to this process's temp path.
        start.Environment["TEMP"] = working;
        start.Environment["TMP"] = working;
        start.Environment["TMPDIR"] = Path.GetTempPath();
        return start;
    }

    /// <summary>
    /// Returns false when the query itself throws, so such a Kill error is recorded instead of
    /// ignored.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try { return process.HasExited; } catch { return false; }
    }

    /// <summary>
    /// Rounds up: 2.1 seconds becomes 3, and 30 seconds stays 30.
    /// </summary>
    private static long WholeSeconds(TimeSpan deadline) =>
        (long)Math.Ceiling(deadline.TotalSeconds);

    /// <summary>
    /// Reads until the end of the stream. Each chunk is charged to the budget before it is stored,
    /// so an overflow throws from Add and faults this task.
    /// </summary>
    private static async Task<string> ReadConsoleAsync(Stream stream,
        ConsoleBudget budget, CancellationToken token)
    {
        using var captured = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            budget.Add(count);
            captured.Write(buffer, 0, count);
        }
        // GetBuffer avoids a copy, and Length limits the decode to the bytes actually written; the
        // checked cast throws if that length overflows an Int32.
        return Encoding.UTF8.GetString(captured.GetBuffer(), 0,
            checked((int)captured.Length));
    }

    /// <summary>
    /// Waits up to DrainTimeout for one reader. The budget's own exception is not recorded as a
    /// cleanup error because it is already the run's failure.
    /// </summary>
    private async Task JoinReaderAsync(Task<string> task, Stream stream,
        CancellationTokenSource readers, ConsoleBudget budget,
        List<Exception> cleanup)
    {
        try
        {
            await task.WaitAsync(_options.DrainTimeout).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            if (!ReferenceEquals(exception, budget.Failure))
                cleanup.Add(exception);
            // A reader that is still running is stopped by cancelling the token and disposing its
            // stream. readers is shared, so this also stops the other reader. Errors caused by
            // that stop are ignored; any other error is recorded.
            if (!task.IsCompleted)
            {
                try
                {
                    await readers.CancelAsync().ConfigureAwait(false);
                }
                catch (Exception cancelFailure)
                {
                    cleanup.Add(cancelFailure);
                }
                try
                {
                    stream.Dispose();
                }
                catch (Exception disposeFailure)
                {
                    cleanup.Add(disposeFailure);
                }
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (readers.IsCancellationRequested)
                {
                }
                catch (ObjectDisposedException)
                    when (readers.IsCancellationRequested)
                {
                }
                catch (Exception waitFailure)
                {
                    cleanup.Add(waitFailure);
                }
            }
        }
    }

    /// <summary>
    /// Both reader tasks add to the count at the same time, so it is kept with Interlocked.
    /// </summary>
    private sealed class ConsoleBudget(int limit,
        CancellationTokenSource cancellation)
    {
        private long _bytes;
        private Exception? _failure;
        public Exception? Failure => Volatile.Read(ref _failure);

        public void Add(int count)
        {
            if (Interlocked.Add(ref _bytes, count) <= limit)
                return;
            // Only the first overflow stores an exception. Later callers rethrow that same
            // instance, which JoinReaderAsync recognises by reference.
            Interlocked.CompareExchange(ref _failure,
                new ScriptWorkerException(
                    ScriptFailureKind.ConsoleOutputTooLarge,
                    $"Script console output exceeded the {limit}-byte limit.",
                    limit), null);
            // Cancelling here ends the startup or execution deadline token in RunCoreAsync.
            cancellation.Cancel();
            ExceptionDispatchInfo.Capture(Failure!).Throw();
        }

        public void ThrowIfExceeded()
        {
            if (Failure is { } failure)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Calling DisposeAsync more than once returns the same task. Setting _disposed under the lock
    /// makes ReserveAsync refuse any new run from then on.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        Task previous;
        lock (_gate)
        {
            if (_disposal is not null)
                return new ValueTask(_disposal);
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _disposal = completion.Task;
            _disposed = true;
            previous = _tail;
        }
        _ = DisposeAfterPriorAsync();
        return new ValueTask(completion.Task);

        // Cancels the lifetime first, so queued runs skip and a running one aborts, then waits for
        // the tail. The tail is the last run's joined task, which ends without a fault. The
        // lifetime source is disposed only after every run has released its linked source. All
        // errors, including recorded cleanup failures, fault the disposal task together.
        async Task DisposeAfterPriorAsync()
        {
            var errors = new List<Exception>();
            try { await _lifetime.CancelAsync().ConfigureAwait(false); }
            catch (Exception exception) { errors.Add(exception); }
            try { await previous.ConfigureAwait(false); }
            catch (Exception exception) { errors.Add(exception); }
            lock (_gate) errors.AddRange(_cleanupFailures);
            try { _lifetime.Dispose(); }
            catch (Exception exception) { errors.Add(exception); }
            if (errors.Count == 0)
                completion.TrySetResult();
            else
                completion.TrySetException(new AggregateException(
                    "Script executor disposal failed.", errors));
        }
    }

    /// <summary>
    /// The containment check needs the path to sit under the parent plus a separator, so with
    /// parent "/w" the path "/w2/pelrelor-script-x" is rejected. It also needs the folder name
    /// prefix. Paths compare case-insensitively on Windows.
    /// </summary>
    private static void DeleteOwnedDirectory(string root, string parent)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullParent = Path.GetFullPath(parent)
            .TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        if (!fullRoot.StartsWith(fullParent,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal) ||
            !Path.GetFileName(fullRoot).StartsWith("pelrelor-script-",
                StringComparison.Ordinal))
        {
            throw new IOException("Worker cleanup containment failed.");
        }
        ScriptWorkerFileSystem.RequireUnlinkedDirectoryPath(parent);
        // A folder that is already gone counts as deleted.
        try { _ = File.GetAttributes(fullRoot); }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        // The preflight walk checks the whole tree before anything is deleted, so a link or a
        // limit breach leaves the folder untouched.
        PreflightCleanupTree(fullRoot);
        // Depth-first deletion with an explicit stack, one open enumerator per folder. A folder is
        // deleted once its enumerator is exhausted, by which point all its contents are gone.
        var frames = new Stack<CleanupFrame>();

        void Enter(string directory, int depth)
        {
            if (depth > MaximumCleanupDepth)
                throw new IOException(
                    "Worker cleanup exceeded its depth limit; " +
                    "the owned directory remains partially cleaned.");
            ScriptWorkerFileSystem.RequireUnlinkedDirectoryPath(directory);
            frames.Push(new CleanupFrame(directory,
                Directory.EnumerateFileSystemEntries(directory)
                    .GetEnumerator(), depth));
        }

        Exception? traversal = null;
        var disposalFailures = new List<Exception>();
        var entriesDeleted = 0;
        try
        {
            Enter(fullRoot, 0);
            while (frames.TryPeek(out var frame))
            {
                // The folder is checked for links again on every step, not only when it is
                // entered.
                ScriptWorkerFileSystem.RequireUnlinkedDirectoryPath(
                    frame.Directory);
                if (!frame.Entries.MoveNext())
                {
                    frames.Pop();
                    frame.Entries.Dispose();
                    Directory.Delete(frame.Directory);
                    continue;
                }
                if (++entriesDeleted > MaximumCleanupEntries)
                    throw new IOException(
                        "Worker cleanup exceeded its entry limit; " +
                        "the owned directory remains partially cleaned.");
                var entry = frame.Entries.Current;
                var attributes = File.GetAttributes(entry);
                // A linked entry stops the walk instead of being followed or deleted.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(
                        "Worker cleanup encountered a linked file.");
                if ((attributes & FileAttributes.Directory) != 0)
                    Enter(entry, frame.Depth + 1);
                else
                    File.Delete(entry);
            }
        }
        catch (Exception exception)
        {
            traversal = exception;
        }
        finally
        {
            // Enumerators still open after an error are disposed, and their failures are combined
            // with the traversal error, which comes first.
            while (frames.TryPop(out var frame))
            {
                try { frame.Entries.Dispose(); }
                catch (Exception exception)
                {
                    disposalFailures.Add(exception);
                }
            }
        }
        if (disposalFailures.Count > 0)
        {
            if (traversal is not null)
                disposalFailures.Insert(0, traversal);
            throw new AggregateException(
                "Worker directory enumeration cleanup failed.",
                disposalFailures);
        }
        if (traversal is not null)
            ExceptionDispatchInfo.Capture(traversal).Throw();
    }

    private sealed record CleanupFrame(string Directory,
        IEnumerator<string> Entries, int Depth);

    /// <summary>
    /// Holds FileSystemInfo entries so the attributes come from the enumeration itself.
    /// </summary>
    private sealed record PreflightFrame(string Directory,
        IEnumerator<FileSystemInfo> Entries, int Depth);

    /// <summary>
    /// The same walk and limits as the deletion, but nothing is deleted. A link or a breach of the
    /// depth or entry limit throws before any removal begins.
    /// </summary>
    private static void PreflightCleanupTree(string root)
    {
        var frames = new Stack<PreflightFrame>();

        void Enter(string directory, int depth)
        {
            if (depth > MaximumCleanupDepth)
                throw new IOException(
                    "Worker cleanup exceeded its depth limit before " +
                    "deletion; the owned directory remains.");
            ScriptWorkerFileSystem.RequireUnlinkedDirectoryPath(directory);
            frames.Push(new PreflightFrame(
                directory, new DirectoryInfo(directory)
                    .EnumerateFileSystemInfos().GetEnumerator(), depth));
        }

        var entries = 0;
        Exception? traversal = null;
        var disposalFailures = new List<Exception>();
        try
        {
            Enter(root, 0);
            while (frames.TryPeek(out var frame))
            {
                if (!frame.Entries.MoveNext())
                {
                    frames.Pop();
                    frame.Entries.Dispose();
                    continue;
                }
                if (++entries > MaximumCleanupEntries)
                    throw new IOException(
                        "Worker cleanup exceeded its entry limit before " +
                        "deletion; the owned directory remains.");
                var entry = frame.Entries.Current;
                var attributes = entry.Attributes;
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(
                        "Worker cleanup encountered a linked file.");
                if ((attributes & FileAttributes.Directory) != 0)
                    Enter(entry.FullName, frame.Depth + 1);
            }
        }
        catch (Exception exception)
        {
            traversal = exception;
        }
        finally
        {
            // Frames left after an error still hold open enumerators, and each of them is disposed
            // here.
            foreach (var frame in frames)
            {
                try { frame.Entries.Dispose(); }
                catch (Exception exception)
                {
                    disposalFailures.Add(exception);
                }
            }
        }
        if (disposalFailures.Count > 0)
        {
            if (traversal is not null)
                disposalFailures.Insert(0, traversal);
            throw new AggregateException(
                "Worker directory preflight enumeration cleanup failed.",
                disposalFailures);
        }
        if (traversal is not null)
            ExceptionDispatchInfo.Capture(traversal).Throw();
    }
}
