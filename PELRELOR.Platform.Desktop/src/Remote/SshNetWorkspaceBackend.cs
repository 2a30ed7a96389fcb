/*
 * Runs SSH commands, SFTP directory listings, SFTP downloads and host-key probes one at a time
 * through a queue. Each public method checks its arguments before anything is queued. Enqueue then
 * chains the work behind the previous operation and runs it on the thread pool with a token linked
 * to both the caller and the backend lifetime. WithClientAsync builds a fresh
 * password-authenticated client for each operation, trusts the host only when the key matches the
 * approved pin, and always disconnects and disposes it. Each operation gets an OperationContext
 * that forwards cancellation to the library and must be stopped before cleanup counts as finished.
 * Cleanup failures are collected, thrown as an aggregate, and reported again by DisposeAsync,
 * which cancels the lifetime and waits for the queue to drain.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using PELRELOR.Contracts.Remote;
using PELRELOR.Common.Properties;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace PELRELOR.Platform.Desktop.Remote;

/// <summary>
/// Uses one exact pinned SSH-NET connection at a time. Every operation uses a separate
/// connection so command output and long SFTP transfers cannot surface stale results.
/// </summary>
public sealed class SshNetWorkspaceBackend : ISshWorkspaceBackend, IAsyncDisposable
{
    private readonly SshWorkspaceOptions _options;
    /// <summary>
    /// Guards _tail, _disposed, _disposeTask and _cleanupFailures, which Enqueue and DisposeAsync
    /// read and write from different threads.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Linked into every queued operation's token, so cancelling it in DisposeAsync cancels both
    /// running and waiting operations.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds SshCleanupException and SftpDownloadCleanupException failures from finished operations
    /// so DisposeAsync can report them even if callers never observed them.
    /// </summary>
    private readonly List<Exception> _cleanupFailures = [];
    /// <summary>
    /// Assigned once by the first DisposeAsync call; later calls return the same task.
    /// </summary>
    private Task _disposeTask;
    /// <summary>
    /// Completion task of the most recently queued operation; each new operation awaits it, forming
    /// a first-in-first-out chain. It starts completed so the first operation runs at once.
    /// </summary>
    private Task _tail = Task.CompletedTask;
    private bool _disposed;

    /// <summary>
    /// Initializes an explicit-only SSH backend.
    /// </summary>
    public SshNetWorkspaceBackend(SshWorkspaceOptions options = null)
    {
        // The `with { }` copy means later edits to the caller's options record cannot bypass the
        // validation done next; a null argument yields default options.
        _options = options is null ? new() : options with { };
        _options.Validate();
    }

    /// <summary>
    /// Observes the peer key from an offline session without authentication and always disconnects.
    /// </summary>
    public Task<SshHostKeyPin> ProbeHostKeyAsync(SshEndpoint endpoint, CancellationToken cancellationToken)
    {
        // Checked before queuing so a bad endpoint throws synchronously rather than as a faulted
        // task.
        ValidateEndpoint(endpoint);
        return Enqueue(async context =>
        {
            SshHostKeyPin candidate = null;
            // The none method is not expected to authenticate; the key is captured during the key
            // exchange, before authentication fails.
            using var authenticationMethod = new NoneAuthenticationMethod(endpoint.UserName);
            using var client = new SshClient(NewConnectionInfo(
                endpoint,
                authenticationMethod));
            Exception captureFailure = null;
            // Trust is always refused, so the session never goes past the key exchange with trust.
            // A failure while building the pin is stored instead of being thrown inside the
            // library callback.
            EventHandler<Renci.SshNet.Common.HostKeyEventArgs> hostKeyHandler = (_, args) =>
            {
                args.CanTrust = false;
                try
                {
                    candidate = new SshHostKeyPin(endpoint, args.HostKeyName, args.HostKey);
                }
                catch (Exception exception)
                {
                    captureFailure = exception;
                }
            };
            client.HostKeyReceived += hostKeyHandler;
            Exception failure = null;
            List<Exception> failures = [];
            try
            {
                await client.ConnectAsync(context.Token).ConfigureAwait(false);
                context.Token.ThrowIfCancellationRequested();
                // Rethrows the stored capture failure with its original stack trace.
                if (captureFailure is not null)
                {
                    ExceptionDispatchInfo.Capture(captureFailure).Throw();
                }
                // A connect that completes without any key captured counts as a failed probe.
                return candidate ?? throw new InvalidOperationException(CommonStrings.Com_SshHostKeyPinFailed);
            }
            catch (Renci.SshNet.Common.SshException) when (candidate is not null)
            {
                // Refusing trust makes the connect fail with an SshException; once a key was
                // captured, that failure is the expected outcome and the key is returned.
                return candidate;
            }
            catch (Exception exception)
            {
                failure = InUiLanguage(exception);
                // Stops the context early so pending library cancellation is awaited before the
                // failure is reported; later StopAsync calls return this same task.
                await TryAsync(context.StopAsync, failures).ConfigureAwait(false);
                Try(() => client.HostKeyReceived -= hostKeyHandler, failures);
            }
            ThrowFailures(failure, failures);
            throw new InvalidOperationException(CommonStrings.Com_SshHostKeyPinFailed);
        }, cancellationToken);
    }

    /// <summary>
    /// Opens an exact pinned SSH connection, rejects output beyond the workspace limit, and disconnects.
    /// </summary>
    public Task<SshCommandSnapshot> ExecuteCommandAsync(
        SshHostKeyPin approvedPin,
        SshExplicitAuthentication authentication,
        string commandText,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commandText);
        // Commands are capped at 8192 characters, and NUL characters are rejected.
        if (commandText.Length > 8192 || commandText.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("SSH command text is too large or contains NUL.", nameof(commandText));
        }

        ValidateRequest(approvedPin, authentication);
        return Enqueue(context => WithClientAsync(
            approvedPin,
            authentication,
            sftp: false,
            context,
            async client =>
        {
            // One budget is shared by stdout and stderr, so the limit applies to their combined
            // size. For example, with a limit of 1000, 600 bytes of output plus 500 bytes of
            // errors exceed it.
            var budget = new OutputBudget(_options.MaximumCommandOutputBytes, context);
            using var command = ((SshClient)client).CreateCommand(commandText);
            command.CommandTimeout = TimeSpan.FromMilliseconds(SystemTimeout.Milliseconds(_options.CommandTimeout));
            // Execution starts first so the readers below drain both streams while the command
            // runs.
            var execution = command.ExecuteAsync(context.Token);

            // Readers run as blocking loops on pool threads and are started with
            // CancellationToken.None, so they always start and can always be joined. They stop
            // through the context token instead.
            var output = Task.Run(() => ReadOutput(command.OutputStream, budget, context), CancellationToken.None);
            var error = Task.Run(() => ReadOutput(command.ExtendedOutputStream, budget, context), CancellationToken.None);
            Exception operationFailure = null;
            try
            {
                // Both readers are awaited before the execution task, so no output is dropped; a
                // reader failure skips awaiting the execution.
                await Task.WhenAll(output, error).ConfigureAwait(false);
                await execution.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A budget failure takes priority over the cancellation it caused in the other reader.
                operationFailure = budget.Failure ?? exception;
            }

            // Each reader is joined again to sort out its leftover exception: expected
            // cancellation, the operation failure itself, or the budget failure are ignored, and
            // anything else becomes a cleanup failure.
            List<Exception> cleanup = [];
            foreach (var reader in new[] { output, error })
            {
                await JoinOutputReaderAsync(
                    reader,
                    () => context.IsCancellationRequested,
                    () => budget.Failure,
                    operationFailure,
                    cleanup).ConfigureAwait(false);
            }

            ThrowFailures(operationFailure, cleanup);
            // Checks the budget again so an exceeded limit never produces a snapshot.
            budget.ThrowIfExceeded();
            // Cancellation from the caller or from disposal that arrived during a run that
            // otherwise finished is still reported as cancellation.
            context.OriginalToken.ThrowIfCancellationRequested();
            // Both reader tasks completed successfully by this point, so Result does not block.
            return new SshCommandSnapshot(
                output.Result,
                error.Result,
                command.ExitStatus,
                command.ExitSignal);
        }),
            cancellationToken);
    }

    /// <summary>
    /// Opens an exact pinned SFTP connection and reads one bounded remote directory.
    /// </summary>
    public Task<SftpDirectorySnapshot> ListDirectoryAsync(
        SshHostKeyPin approvedPin,
        SshExplicitAuthentication authentication,
        string remotePath,
        CancellationToken cancellationToken)
    {
        ValidateRemotePath(remotePath);
        ValidateRequest(approvedPin, authentication);
        return Enqueue(context => WithClientAsync(
            approvedPin,
            authentication,
            sftp: true,
            context,
            async client =>
        {
            var entries = new List<SftpEntrySnapshot>();
            var truncated = false;
            // The library gets the context token; the caller's linked token is also checked for
            // each entry.
            await foreach (var file in ((SftpClient)client).ListDirectoryAsync(remotePath, context.Token).ConfigureAwait(false))
            {
                context.OriginalToken.ThrowIfCancellationRequested();
                if (file.Name is "." or "..")
                {
                    continue;
                }

                // The limit is checked before adding, so at most MaximumDirectoryEntries entries
                // are kept, and truncated is set only when one more entry exists. With a limit of
                // 2, a listing of a, b, c keeps a and b and sets truncated; a listing of a and b
                // does not set it.
                if (entries.Count == _options.MaximumDirectoryEntries)
                {
                    truncated = true;
                    break;
                }

                entries.Add(
                    new SftpEntrySnapshot(
                        file.Name,
                        file.FullName,
                        file.IsDirectory,
                        file.IsSymbolicLink,
                        file.Length,
                        file.LastWriteTimeUtc));
            }

            context.OriginalToken.ThrowIfCancellationRequested();
            return new SftpDirectorySnapshot(remotePath, entries.AsReadOnly(), truncated);
        }),
            cancellationToken);
    }

    /// <summary>
    /// Downloads a bounded remote file to a local path outside the remote workspace.
    /// </summary>
    public Task<SftpDownloadSnapshot> DownloadFileAsync(
        SshHostKeyPin approvedPin,
        SshExplicitAuthentication authentication,
        string remotePath,
        string localDestination,
        CancellationToken cancellationToken)
    {
        ValidateRemotePath(remotePath);
        ValidateRequest(approvedPin, authentication);
        ArgumentException.ThrowIfNullOrWhiteSpace(localDestination);
        // A relative path is resolved against the process's current directory.
        var destination = Path.GetFullPath(localDestination);
        // A root path such as a bare drive root has no parent directory and is rejected.
        if (Path.GetDirectoryName(destination) is null)
        {
            throw new ArgumentException("A local destination directory is required.", nameof(localDestination));
        }
        // A path ending in a separator has an empty file name and is rejected.
        if (string.IsNullOrEmpty(Path.GetFileName(destination)))
        {
            throw new ArgumentException("A local destination file is required.", nameof(localDestination));
        }

        return Enqueue(async context =>
        {
            // SaveAsync receives the destination, the byte limit and a callback that opens a fresh
            // SFTP connection and streams the remote file into the stream it is given.
            var snapshot = await SftpAtomicDownloadFile.SaveAsync(
                destination,
                _options.MaximumDownloadBytes,
                (output, token) => WithClientAsync(
                    approvedPin,
                    authentication,
                    sftp: true,
                    context,
                    async client =>
                {
                    await ((SftpClient)client).DownloadFileAsync(remotePath, output, context.Token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // Returning true lets WithClientAsync return the result instead of rethrowing
                    // a lone SshException.
                    return true;
                }),
                context.OriginalToken).ConfigureAwait(false);
            // Once the save returns, the operation is committed, so Enqueue no longer turns a late
            // cancellation into OperationCanceledException and the snapshot is delivered.
            context.MarkCommitted();
            return snapshot;
        }, cancellationToken);
    }

    /// <summary>
    /// Chains the action behind _tail and returns a task that completes with the action's result,
    /// cancellation or failure. The action runs only after every earlier operation has finished,
    /// including its cleanup.
    /// </summary>
    private Task<T> Enqueue<T>(Func<OperationContext, Task<T>> action, CancellationToken callerToken)
    {
        // Asynchronous continuations keep caller code from running inline on the worker thread
        // that completes the operation.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completed in the finally block whatever the outcome, so the chain moves on after
        // failures and cancellations too.
        var joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task predecessor;
        CancellationTokenSource cancellation;
        lock (_sync)
        {
            // The disposal check and the update to _tail happen under one lock, so DisposeAsync
            // never misses an operation that was accepted.
            ObjectDisposedException.ThrowIf(_disposed, this);
            predecessor = _tail;
            // Cancels when either the caller or the backend lifetime cancels; it is disposed when
            // the operation ends.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(callerToken, _lifetime.Token);
            _tail = joined.Task;
        }

        // RunAsync catches every exception and moves it into completion, so the discarded task
        // never faults unobserved.
        _ = RunAsync();
        return completion.Task;

        async Task RunAsync()
        {
            try
            {
                // Predecessor tasks come from joined, which only ever completes successfully, so
                // this wait does not throw.
                await predecessor.ConfigureAwait(false);
                // An operation cancelled while it was still queued never starts.
                cancellation.Token.ThrowIfCancellationRequested();
                var value = await Task.Run(async () =>
                {
                    var context = new OperationContext(cancellation.Token);
                    Exception failure = null;
                    T value = default;
                    try
                    {
                        value = await action(context).ConfigureAwait(false);
                        // Uncommitted results are thrown away if cancellation arrived while the
                        // action ran.
                        if (!context.IsCommitted)
                        {
                            context.OriginalToken.ThrowIfCancellationRequested();
                        }
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }

                    List<Exception> cleanup = [];
                    // The context is always stopped after the action, even when the action failed.
                    await TryAsync(context.StopAsync, cleanup).ConfigureAwait(false);
                    // Cancellation replaces an ordinary failure only when nothing was committed,
                    // cleanup succeeded and the failure is not a cleanup aggregate. Cleanup
                    // failures are never hidden behind cancellation.
                    if (!context.IsCommitted &&
                        cancellation.IsCancellationRequested &&
                        cleanup.Count == 0 &&
                        failure is not SshCleanupException and not SftpDownloadCleanupException)
                    {
                        throw new OperationCanceledException(
                            callerToken.IsCancellationRequested ? callerToken : cancellation.Token);
                    }
                    ThrowFailures(failure, cleanup);
                    return value;
                }).ConfigureAwait(false);
                completion.TrySetResult(value);
            }
            catch (OperationCanceledException exception)
            {
                completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception) when (exception is not SshCleanupException and not SftpDownloadCleanupException)
            {
                completion.TrySetException(exception);
            }
            catch (Exception exception)
            {
                lock (_sync)
                {
                    _cleanupFailures.Add(exception);
                }
                completion.TrySetException(exception);
            }
            finally
            {
                // The linked source is disposed before the next operation is released, so at most
                // one linked source is alive at a time.
                cancellation.Dispose();
                joined.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Creates a new SSH or SFTP client for one operation, connects it with pinned host-key trust,
    /// runs the action, and always unsubscribes, disconnects, stops the context and disposes the
    /// client.
    /// </summary>
    private async Task<T> WithClientAsync<T>(
        SshHostKeyPin pin,
        SshExplicitAuthentication authentication,
        bool sftp,
        OperationContext context,
        Func<BaseClient, Task<T>> action)
    {
        var changedKey = false;
        List<Exception> cleanup = [];

        // Trusts the host only when pin.Matches accepts the received key name and key. A rejection
        // is remembered so the resulting connect failure is wrapped as SshHostKeyChangedException.
        void TrustHost(object sender, Renci.SshNet.Common.HostKeyEventArgs eventArgs)
        {
            eventArgs.CanTrust = pin.Matches(pin.Endpoint, eventArgs.HostKeyName, eventArgs.HostKey);
            if (!eventArgs.CanTrust)
            {
                changedKey = true;
            }
        }

        // The lease owns the password method and disposes it when this method returns, after the
        // client has been disposed in the finally block.
        using var lease = AuthenticationLease.Create(pin.Endpoint, authentication, NewConnectionInfo, context.Token);
        BaseClient client = sftp ? new SftpClient(lease.Information) : new SshClient(lease.Information);
        Exception failure = null;
        T result = default;
        client.HostKeyReceived += TrustHost;
        try
        {
            context.Token.ThrowIfCancellationRequested();
            await client.ConnectAsync(context.Token).ConfigureAwait(false);

            context.Token.ThrowIfCancellationRequested();
            result = await action(client).ConfigureAwait(false);
            if (!context.IsCommitted)
            {
                context.OriginalToken.ThrowIfCancellationRequested();
            }
        }
        catch (Exception exception)
        {
            failure = InUiLanguage(exception);
            if (changedKey)
            {
                failure = new SshHostKeyChangedException(failure);
            }
        }
        finally
        {
            // Each cleanup step runs through Try so that one failure does not skip the rest. The
            // context is stopped, waiting for any pending library cancellation, before the client
            // is disposed.
            Try(() => client.HostKeyReceived -= TrustHost, cleanup);
            Try(client.Disconnect, cleanup);
            await TryAsync(context.StopAsync, cleanup).ConfigureAwait(false);
            Try(client.Dispose, cleanup);
        }

        try
        {
            ThrowFailures(failure, cleanup);
        }
        catch (Renci.SshNet.Common.SshException) when (Equals(result, true))
        {
            return result;
        }
        return result;
    }

    /// <summary>
    /// Builds the connection settings from the options timeouts, with a single retry attempt and
    /// UTF-8 text encoding.
    /// </summary>
    private ConnectionInfo NewConnectionInfo(SshEndpoint endpoint, AuthenticationMethod authentication)
    {
        return new(
            endpoint.Host,
            endpoint.Port,
            endpoint.UserName,
            authentication)
        {
            Timeout = _options.ConnectTimeout,
            ChannelCloseTimeout = _options.ChannelCloseTimeout,
            RetryAttempts = 1,
            Encoding = Encoding.UTF8,
        };
    }

    /// <summary>
    /// Replaces authentication, timeout, refused-connection and host-lookup failures with
    /// exceptions carrying localized messages, keeping the original as the inner exception. Any
    /// other exception is returned unchanged.
    /// </summary>
    private static Exception InUiLanguage(Exception exception)
    {
        return exception switch
        {
            Renci.SshNet.Common.SshAuthenticationException =>
                new Renci.SshNet.Common.SshAuthenticationException(CommonStrings.Com_SshAuthenticationFailed, exception),
            Renci.SshNet.Common.SshOperationTimeoutException =>
                new Renci.SshNet.Common.SshOperationTimeoutException(CommonStrings.Com_SshTimedOut, exception),
            SocketException { SocketErrorCode: SocketError.ConnectionRefused } =>
                new IOException(CommonStrings.Com_SshConnectionRefused, exception),
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData } =>
                new IOException(CommonStrings.Com_SshHostNotFound, exception),
            _ => exception,
        };
    }

    /// <summary>
    /// Reads the stream in 8192-byte chunks until end of stream. Each chunk is charged to the
    /// shared budget before it is stored, and Add throws once the total passes the limit, so bytes
    /// past the limit are never stored. The whole buffer is decoded at once, so multibyte UTF-8
    /// characters split across chunks decode correctly.
    /// </summary>
    private static string ReadOutput(Stream input, OutputBudget budget, OperationContext context)
    {
        using var buffer = new MemoryStream();
        var data = new byte[8192];
        while (true)
        {
            context.Token.ThrowIfCancellationRequested();
            var bytes = input.Read(data, 0, data.Length);
            if (bytes == 0)
            {
                break;
            }
            budget.Add(bytes);
            buffer.Write(data, 0, bytes);
        }
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
    }

    /// <summary>
    /// Awaits a reader that already ran and ignores its exception when it is expected cancellation
    /// or is the same object as the operation or budget failure. Any other exception is added to
    /// cleanupFailures. The failures are compared by reference because both readers can throw the
    /// one shared budget exception.
    /// </summary>
    internal static async Task JoinOutputReaderAsync(
        Task<string> reader,
        Func<bool> cancellationRequested,
        Func<Exception> currentBudgetFailure,
        Exception operationFailure,
        List<Exception> cleanupFailures)
    {
        try
        {
            await reader.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationRequested())
        {
        }
        catch (Exception exception) when (
            ReferenceEquals(exception, operationFailure) ||
            ReferenceEquals(exception, currentBudgetFailure()))
        {
        }
        catch (Exception exception)
        {
            cleanupFailures.Add(exception);
        }
    }

    /// <summary>
    /// Requests lower-level cancellation and waits for every accepted worker to finish.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        Task tail;
        lock (_sync)
        {
            // Repeated calls share the first call's drain task.
            if (_disposeTask is not null)
            {
                return new ValueTask(_disposeTask);
            }
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
            // Set under the lock that Enqueue checks, so the tail captured here is the last
            // accepted operation. Because operations run in sequence, awaiting it waits for all of
            // them.
            _disposed = true;
            tail = _tail;
        }

        _ = DrainAsync();
        return new ValueTask(completion.Task);

        async Task DrainAsync()
        {
            List<Exception> failures = [];
            // The lifetime is cancelled before waiting, so queued operations are cancelled instead
            // of run, and running ones are asked to stop.
            await TryAsync(_lifetime.CancelAsync, failures).ConfigureAwait(false);
            await TryAsync(() => tail, failures).ConfigureAwait(false);
            lock (_sync)
            {
                // Read after the tail has finished, so every recorded cleanup failure is included.
                failures.AddRange(_cleanupFailures);
            }
            // Disposed only after all linked sources that depend on it have been disposed by their
            // operations.
            Try(_lifetime.Dispose, failures);
            if (failures.Count == 0)
            {
                completion.TrySetResult();
            }
            else
            {
                completion.TrySetException(new AggregateException(
                    CommonStrings.Com_SshWorkspaceCleanupFailed,
                    failures));
            }
        }
    }

    private static void ValidateRequest(SshHostKeyPin pin, SshExplicitAuthentication authentication)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(authentication);
        ValidateEndpoint(pin.Endpoint);
    }

    /// <summary>
    /// Accepts hosts up to 255 characters, ports from 1 to 65535 and user names up to 256
    /// characters. It rejects blank values and values containing NUL, CR or LF.
    /// </summary>
    private static void ValidateEndpoint(SshEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (string.IsNullOrWhiteSpace(endpoint.Host) ||
            endpoint.Host.Length > 255 ||
            endpoint.Host.IndexOfAny(['\0', '\r', '\n']) >= 0)
        {
            throw new ArgumentException("An explicit SSH host is required.", nameof(endpoint));
        }
        if (endpoint.Port is < 1 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(endpoint));
        }
        if (string.IsNullOrWhiteSpace(endpoint.UserName) ||
            endpoint.UserName.Length > 256 ||
            endpoint.UserName.IndexOfAny(['\0', '\r', '\n']) >= 0)
        {
            throw new ArgumentException("An explicit SSH username is required.", nameof(endpoint));
        }
    }

    private static void ValidateRemotePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Remote paths are capped at 4096 characters, and NUL characters are rejected.
        if (path.Length > 4096 || path.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("The remote SFTP path is invalid.", nameof(path));
        }
    }

    /// <summary>
    /// Collects the exception instead of throwing, so later cleanup steps still run.
    /// </summary>
    private static void Try(Action action, List<Exception> failures)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
    }

    private static async Task TryAsync(Func<Task> action, List<Exception> failures)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
    }

    /// <summary>
    /// Turns the linked operation token into a private library token. Cancellation of the library
    /// token always runs on a pool thread, not inline in whatever triggered it, such as a token
    /// callback or a budget overflow. StopAsync must finish before the library source is considered
    /// released.
    /// </summary>
    private sealed class OperationContext
    {
        private readonly object _sync = new();
        private readonly CancellationTokenRegistration _registration;
        private readonly CancellationTokenSource _library = new();
        private Task _abortTask;
        private Task _stopTask;
        private bool _stopped;

        public CancellationToken OriginalToken { get; }

        public CancellationToken Token { get; }

        public bool IsCommitted { get; private set; }

        /// <summary>
        /// True if either the library token or the linked operation token has been cancelled.
        /// </summary>
        public bool IsCancellationRequested => Token.IsCancellationRequested || OriginalToken.IsCancellationRequested;

        public OperationContext(CancellationToken originalToken)
        {
            OriginalToken = originalToken;
            Token = _library.Token;
            // If the original token is already cancelled, Register runs the callback at once, so
            // an operation that begins cancelled also cancels the library token.
            _registration = originalToken.Register(
                static state => ((OperationContext)state).RequestCancellation(),
                this);
        }

        public void MarkCommitted()
        {
            IsCommitted = true;
        }

        public void RequestCancellation()
        {
            TaskCompletionSource completion;
            lock (_sync)
            {
                // Cancellation starts at most once, and never after StopAsync has begun, so the
                // library source is not cancelled after it is released.
                if (_stopped || _abortTask is not null)
                {
                    return;
                }
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _abortTask = completion.Task;
            }

            _ = CancelLibraryAsync();

            async Task CancelLibraryAsync()
            {
                try
                {
                    await Task.Run(async () =>
                    {
                        await _library.CancelAsync().ConfigureAwait(false);
                    }).ConfigureAwait(false);
                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            }
        }

        /// <summary>
        /// Idempotent: every caller gets the same task, which completes once cleanup has finished.
        /// </summary>
        public Task StopAsync()
        {
            TaskCompletionSource completion;
            lock (_sync)
            {
                if (_stopTask is not null)
                {
                    return _stopTask;
                }
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _stopTask = completion.Task;
                _stopped = true;
            }

            _ = ReleaseAsync();
            return completion.Task;

            async Task ReleaseAsync()
            {
                Task abort;
                List<Exception> failures = [];
                // Disposing the registration first waits for a callback that is already running,
                // so no further cancellation can start from the original token.
                await TryAsync(() => _registration.DisposeAsync().AsTask(), failures).ConfigureAwait(false);
                lock (_sync)
                {
                    abort = _abortTask;
                }
                // A cancellation already in flight is awaited before the library source is
                // disposed beneath it.
                if (abort is not null)
                {
                    await TryAsync(() => abort, failures).ConfigureAwait(false);
                }
                Try(_library.Dispose, failures);
                if (failures.Count == 0)
                {
                    completion.TrySetResult();
                }
                else
                {
                    completion.TrySetException(new AggregateException("SSH cancellation cleanup failed.", failures));
                }
            }
        }
    }

    /// <summary>
    /// Counts output bytes from both reader threads with interlocked operations. For example, with
    /// a limit of 10000, reads of 8192 and then 8192 bring the total to 16384, and the second Add
    /// fails.
    /// </summary>
    private sealed class OutputBudget
    {
        private readonly int _limit;
        private readonly OperationContext _context;
        private long _received;
        private Exception _failure;

        public OutputBudget(int limit, OperationContext context)
        {
            _limit = limit;
            _context = context;
        }

        public Exception Failure => Volatile.Read(ref _failure);

        public void Add(int bytes)
        {
            if (Interlocked.Add(ref _received, bytes) <= _limit)
            {
                return;
            }
            var failure = new IOException(string.Format(
                CultureInfo.CurrentCulture,
                CommonStrings.Com_SshCommandOutputLimit,
                _limit));
            // Only the first failure is stored, so both readers throw the same exception object.
            Interlocked.CompareExchange(ref _failure, failure, null);
            // Cancels the other reader and the remote command as well.
            _context.RequestCancellation();
            ExceptionDispatchInfo.Capture(Failure).Throw();
        }

        public void ThrowIfExceeded()
        {
            var failure = Failure;
            if (failure is not null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }

    /// <summary>
    /// Owns the password authentication method for one connection and disposes it with the lease.
    /// </summary>
    private sealed class AuthenticationLease : IDisposable
    {
        private readonly Renci.SshNet.AuthenticationMethod _method;

        private AuthenticationLease(
            ConnectionInfo information,
            Renci.SshNet.AuthenticationMethod method)
        {
            Information = information;
            _method = method;
        }

        public ConnectionInfo Information { get; }

        public static AuthenticationLease Create(
            SshEndpoint endpoint,
            SshExplicitAuthentication authentication,
            Func<SshEndpoint, AuthenticationMethod, ConnectionInfo> createInformation,
            CancellationToken cancellationToken)
        {
            Renci.SshNet.AuthenticationMethod method = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var password = authentication.Password;
                // Passwords over 4096 characters are rejected before any authentication object is
                // created.
                if (password.Length > 4096)
                {
                    throw new ArgumentException("The password exceeds the input limit.", nameof(authentication));
                }

                method = new PasswordAuthenticationMethod(endpoint.UserName, password);
                return new AuthenticationLease(createInformation(endpoint, method), method);
            }
            catch (Exception exception)
            {
                List<Exception> failures = [];
                // If creating the connection information fails, the method already created is
                // disposed so it does not leak.
                if (method is not null)
                {
                    Try(method.Dispose, failures);
                }
                ThrowFailures(exception, failures);
                throw;
            }
        }

        public void Dispose() => _method.Dispose();
    }

    /// <summary>
    /// Aggregates the main failure, when there is one, followed by cleanup failures; Enqueue
    /// recognizes this type to record it and to keep it from being replaced by cancellation.
    /// </summary>
    private sealed class SshCleanupException(IEnumerable<Exception> failures)
        : AggregateException(CommonStrings.Com_SshOperationCleanupFailed, failures);

    /// <summary>
    /// With any cleanup failures, throws SshCleanupException with the main failure inserted first
    /// into the list it was given. Otherwise it rethrows the main failure with its original stack,
    /// or returns if there is none.
    /// </summary>
    private static void ThrowFailures(Exception failure, List<Exception> cleanup)
    {
        if (cleanup.Count > 0)
        {
            if (failure is not null)
            {
                cleanup.Insert(0, failure);
            }
            throw new SshCleanupException(cleanup);
        }
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
