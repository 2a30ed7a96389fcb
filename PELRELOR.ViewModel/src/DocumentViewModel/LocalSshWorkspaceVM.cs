/*
 * Runs a temporary SSH workspace view model: it validates host, port, user name and password, then
 * runs a remote command, lists remote directories or downloads one file through a backend. Every
 * operation goes through BeginAsync, which reserves a single slot under a lock and links the
 * caller's token with a shutdown token. CompleteOperationAsync then captures the request on the UI
 * thread, runs the work off it, and marshals results back through the dispatcher. The host key is
 * probed and approved on first use, then cached as a pin for that endpoint; changing host, port or
 * user clears the pin and the listing. Disposal cancels everything, waits for running operations
 * and clears the password.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Contracts.Remote;
using PELRELOR.Contracts.UI;

namespace PELRELOR.ViewModel.DocumentViewModel;

public sealed partial class LocalSshWorkspaceVM : DocumentVM, IAsyncDisposable
{
    /// <summary>
    /// Compared against the combined character count of standard output and standard error, so at
    /// most 2,097,152 characters across both.
    /// </summary>
    public const int MaximumOutputBytes = 2 * 1024 * 1024;
    public const int MaximumCommandCharacters = 8 * 1024;
    /// <summary>
    /// Also serves as the length cap for remote paths in listing and download requests, not only
    /// for the password.
    /// </summary>
    public const int MaximumAuthenticationCharacters = 4 * 1024;
    /// <summary>
    /// A listing with more entries than this fails as a whole; it is not cut down to fit.
    /// </summary>
    public const int MaximumDirectoryEntries = 10_000;
    /// <summary>
    /// Only the preview properties are shortened; StandardOutput and StandardError keep the full
    /// text.
    /// </summary>
    public const int MaximumVisibleOutputCharacters = 200_000;
    private readonly IUiDispatcher _dispatcher;
    private readonly ISshWorkspaceBackend _backend;
    private readonly ISshHostKeyApproval _approval;

    public LocalSshWorkspaceVM(ISshWorkspaceBackend backend, ISshHostKeyApproval approval, IUiDispatcher dispatcher)
        : base(PELRELOR.ViewModel.Properties.Resource.Conn_SshWorkspaceTitle,
            PELRELOR.ViewModel.Properties.Resource.Vm_SshTemporaryWorkspace)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _approval = approval ?? throw new ArgumentNullException(nameof(approval));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // The view model must be built on the UI dispatcher thread, because every setter checks
        // the same thread.
        RequireUi();
        // Each command goes through ObserveUiAsync, so a failure becomes ErrorText instead of an
        // unobserved exception. CanOperate is false while an operation holds the reservation or
        // after disposal.
        ExecuteCommand = new AsyncRelayCommand(() => ObserveUiAsync(() => ExecuteCommandAsync()), () => CanOperate);
        RefreshCommand = new AsyncRelayCommand(() => ObserveUiAsync(() => ListDirectoryAsync()), () => CanOperate);
        OpenDirectoryCommand = new AsyncRelayCommand(() => ObserveUiAsync(OpenSelectedDirectoryAsync),
            () => CanOperate && SelectedEntry is { IsDirectory: true });
        // The parent path is computed from RemoteDirectory when the command runs; the command is
        // disabled only for the literal "/".
        ParentDirectoryCommand = new AsyncRelayCommand(() => ObserveUiAsync(() => ListDirectoryAtAsync(ParentRemotePath(RemoteDirectory), default)),
            () => CanOperate && RemoteDirectory != "/");
        CancelCommand = new AsyncRelayCommand(() => ObserveUiAsync(CancelAsync), () => IsBusy);
    }

    /// <summary>
    /// Linked into every operation's token, so cancelling it in disposal cancels all running work.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards _reserved, _disposed, _operationCancellation, _operation, _operations and
    /// _disposeTask, which are read from background continuations as well as the UI thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds every unfinished completion task so disposal can wait for all of them; _operation is
    /// only the latest one, which CancelAsync joins.
    /// </summary>
    private readonly HashSet<Task> _operations = new();
    private Task _operation = Task.CompletedTask;
    private CancellationTokenSource? _operationCancellation;
    private Task? _disposeTask;
    /// <summary>
    /// True from BeginAsync until CompleteOperationAsync releases it; while it is set, new requests
    /// return a completed task and are dropped, not queued.
    /// </summary>
    private bool _reserved;
    private bool _disposed;
    /// <summary>
    /// Reused only when its endpoint equals the request's endpoint exactly.
    /// </summary>
    private SshHostKeyPin? _pin;
    /// <summary>
    /// The endpoint the current Entries were listed from. Download and open-directory require it to
    /// still match the current field values.
    /// </summary>
    private SshEndpoint? _entriesEndpoint;
    private string _host = string.Empty;
    private int _port = 22;
    private string _userName = string.Empty;
    private string _password = string.Empty;
    private string _commandText = string.Empty;
    private string _remoteDirectory = ".";
    private bool _isBusy;
    private string _errorText = string.Empty;
    private string _standardOutput = string.Empty;
    private string _standardError = string.Empty;
    private string _exitText = string.Empty;
    private string _lastDownloadText = string.Empty;
    private string _trustedHostText = string.Empty;
    private bool _listingWasTruncated;
    private IReadOnlyList<SftpEntrySnapshot> _entries = [];
    private SftpEntrySnapshot? _selectedEntry;

    /// <summary>
    /// Host, Port and UserName together identify the endpoint, so changing any of them drops the
    /// pin and the listing. Password changes do not, because the password is read fresh for each
    /// request.
    /// </summary>
    public string Host { get => _host; set { RequireUi(); if (SetProperty(ref _host, value ?? string.Empty)) InvalidatePin(); } }
    public int Port { get => _port; set { RequireUi(); if (SetProperty(ref _port, value)) InvalidatePin(); } }
    public string UserName { get => _userName; set { RequireUi(); if (SetProperty(ref _userName, value ?? string.Empty)) InvalidatePin(); } }
    public string Password { get => _password; set { RequireUi(); SetProperty(ref _password, value ?? string.Empty); } }
    public string CommandText { get => _commandText; set { RequireUi(); SetProperty(ref _commandText, value ?? string.Empty); } }
    public string RemoteDirectory
    {
        get => _remoteDirectory;
        // ParentDirectoryCommand's CanExecute depends on this value being "/", so it has to be
        // re-queried whenever the value changes.
        set { RequireUi(); if (SetProperty(ref _remoteDirectory, value ?? string.Empty)) ParentDirectoryCommand.NotifyCanExecuteChanged(); }
    }
    public string ErrorText { get => _errorText; private set => SetProperty(ref _errorText, value); }
    public string StandardOutput { get => _standardOutput; private set { if (SetProperty(ref _standardOutput, value)) OnPropertyChanged(nameof(StandardOutputPreview)); } }
    public string StandardError { get => _standardError; private set { if (SetProperty(ref _standardError, value)) OnPropertyChanged(nameof(StandardErrorPreview)); } }
    public string StandardOutputPreview => VisiblePreview(StandardOutput);
    public string StandardErrorPreview => VisiblePreview(StandardError);
    public string ExitText { get => _exitText; private set => SetProperty(ref _exitText, value); }
    public string LastDownloadText { get => _lastDownloadText; private set => SetProperty(ref _lastDownloadText, value); }
    public string TrustedHostText { get => _trustedHostText; private set => SetProperty(ref _trustedHostText, value); }
    public bool ListingWasTruncated { get => _listingWasTruncated; private set => SetProperty(ref _listingWasTruncated, value); }
    public IReadOnlyList<SftpEntrySnapshot> Entries { get => _entries; private set => SetProperty(ref _entries, value); }
    public SftpEntrySnapshot? SelectedEntry
    {
        get => _selectedEntry;
        set { RequireUi(); if (SetProperty(ref _selectedEntry, value)) NotifyCommands(); }
    }
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    /// <summary>
    /// Both flags are read under the lock because operation and dispose continuations change them
    /// off the UI thread.
    /// </summary>
    public bool IsDisposed { get { lock (_gate) return _disposed; } }
    public bool CanOperate { get { lock (_gate) return !_disposed && !_reserved; } }
    /// <summary>
    /// Requires a selected file, not a directory, and a listing whose endpoint still matches the
    /// current host, port and user.
    /// </summary>
    public bool CanDownload => CanOperate && SelectedEntry is { IsDirectory: false } && _entriesEndpoint is { } endpoint && IsCurrentEndpoint(endpoint);

    public IAsyncRelayCommand ExecuteCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand OpenDirectoryCommand { get; }
    public IAsyncRelayCommand ParentDirectoryCommand { get; }
    public IAsyncRelayCommand CancelCommand { get; }

    /// <summary>Raises the state of every command and of the Can* properties.</summary>
    private void NotifyCommands()
    {
        // CanOperate and CanDownload are computed properties, so their change has to be raised by
        // hand.
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanDownload));
        ExecuteCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        OpenDirectoryCommand.NotifyCanExecuteChanged();
        ParentDirectoryCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The capture step validates CommandText on the UI thread (non-blank, at most 8,192
    /// characters, no NUL) before the busy state is set. The work step clears the old output,
    /// obtains a pin, runs the command and publishes the result.
    /// </summary>
    public Task ExecuteCommandAsync(CancellationToken cancellationToken = default) =>
        BeginAsync(_ => RequireText(CommandText, MaximumCommandCharacters, PELRELOR.ViewModel.Properties.Resource.Conn_SshEnterCommand),
            async (request, command, token) =>
            {
                // Clears the previous run's output and exit text before the remote call, so old
                // output is not shown during the new run.
                await PublishAsync(token, () =>
                {
                    PublishAll(() => StandardOutput = string.Empty,
                        () => StandardError = string.Empty,
                        () => ExitText = string.Empty);
                });
                var pin = await GetApprovedPinAsync(request.Endpoint, token);
                var result = await _backend.ExecuteCommandAsync(pin, request.Authentication, command, token);
                // Widening to long before adding keeps the sum from overflowing int when both
                // lengths are large.
                if ((long)result.StandardOutput.Length + result.StandardError.Length > MaximumOutputBytes)
                    throw new InvalidDataException(PELRELOR.ViewModel.Properties.Resource.Conn_SshCommandOutputTooLarge);
                await PublishAsync(token, () =>
                {
                    // The exit text uses the exit status if there is one, else a non-empty signal
                    // name, else a fixed message. For status 0, the number is written as "0" in
                    // invariant culture and placed into the current-culture template.
                    PublishAll(() => StandardOutput = result.StandardOutput,
                        () => StandardError = result.StandardError,
                        () => ExitText = result.ExitStatus is { } status
                            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, PELRELOR.ViewModel.Properties.Resource.Conn_SshExitCode, status.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            : result.ExitSignal is { Length: > 0 } signal
                                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, PELRELOR.ViewModel.Properties.Resource.Conn_SshExitSignal, signal)
                                : PELRELOR.ViewModel.Properties.Resource.Conn_SshNoExitStatus);
                });
            }, cancellationToken);

    public Task ListDirectoryAsync(CancellationToken cancellationToken = default) =>
        ListDirectoryAtAsync(RemoteDirectory, cancellationToken);

    /// <summary>
    /// Validates the path with the 4,096-character cap; capturedPath is that validated string.
    /// </summary>
    private Task ListDirectoryAtAsync(string path, CancellationToken cancellationToken) =>
        BeginAsync(_ => RequireText(path, MaximumAuthenticationCharacters, PELRELOR.ViewModel.Properties.Resource.Conn_SshEnterRemotePath),
            async (request, capturedPath, token) =>
            {
                var pin = await GetApprovedPinAsync(request.Endpoint, token);
                var listing = await _backend.ListDirectoryAsync(pin, request.Authentication, capturedPath, token);
                // The count is checked before any copy or publishing, so an oversized listing
                // changes nothing on screen.
                if (listing.Entries.Count > MaximumDirectoryEntries)
                    throw new InvalidDataException(PELRELOR.ViewModel.Properties.Resource.Conn_SshDirectoryListingTooLarge);
                // The snapshot array is what Entries will hold.
                var rows = listing.Entries.ToArray();
                await PublishAsync(token, () =>
                {
                    // If host, port or user changed while the listing ran, the result is dropped,
                    // so it never shows under a different endpoint.
                    if (!IsCurrentEndpoint(request.Endpoint)) return;
                    _entriesEndpoint = request.Endpoint;
                    // RemoteDirectory takes the path the backend reports, not the requested one.
                    // The selection is cleared because it refers to the old rows.
                    PublishAll(() => RemoteDirectory = listing.Path,
                        () => { if (IsCurrentEndpoint(request.Endpoint)) Entries = rows; },
                        () => SelectedEntry = null,
                        () => { if (IsCurrentEndpoint(request.Endpoint)) ListingWasTruncated = listing.WasTruncated; });
                });
            }, cancellationToken);

    /// <summary>
    /// The capture checks that the selection is a file still present in Entries and that the
    /// listing endpoint equals the request endpoint. It also requires the local destination to be
    /// at most 32,768 characters and fully qualified, then normalizes it with GetFullPath. Item1 is
    /// the remote path and Item2 the local path.
    /// </summary>
    public Task DownloadSelectedAsync(string localDestination, CancellationToken cancellationToken = default) =>
        BeginAsync(request =>
        {
            var selected = SelectedEntry;
            if (selected is null || selected.IsDirectory || !Entries.Contains(selected)
                || !Equals(_entriesEndpoint, request.Endpoint))
                throw new InvalidOperationException(PELRELOR.ViewModel.Properties.Resource.Conn_SshSelectFileToDownload);
            RequireText(localDestination, 32_768, PELRELOR.ViewModel.Properties.Resource.Conn_SshSelectLocalSavePath);
            if (!Path.IsPathFullyQualified(localDestination))
                throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Conn_SshLocalPathMustBeAbsolute, nameof(localDestination));
            return (RequireText(selected.FullPath, MaximumAuthenticationCharacters, PELRELOR.ViewModel.Properties.Resource.Conn_SshInvalidRemoteFilePath),
                Path.GetFullPath(localDestination));
        }, async (request, paths, token) =>
            {
                var pin = await GetApprovedPinAsync(request.Endpoint, token);
                var result = await _backend.DownloadFileAsync(pin, request.Authentication, paths.Item1, paths.Item2, token);
                // This calls the dispatcher directly rather than PublishAsync, so the message is
                // shown even if cancellation was requested after the download returned, as long as
                // the view model is not disposed.
                await _dispatcher.InvokeAsync(() =>
                {
                    if (!IsDisposed)
                        LastDownloadText = string.Format(System.Globalization.CultureInfo.CurrentCulture, PELRELOR.ViewModel.Properties.Resource.Conn_SshDownloadSaved, result.LocalPath, result.BytesWritten);
                    return Task.CompletedTask;
                });
            }, cancellationToken);

    public Task OpenSelectedDirectoryAsync()
    {
        RequireUi();
        var selected = SelectedEntry;
        // Returns a completed task without any message if it cannot operate, the listing is stale,
        // the selection is not a directory, or the entry is no longer in Entries.
        if (!CanOperate || _entriesEndpoint is not { } endpoint || !IsCurrentEndpoint(endpoint) || selected is not { IsDirectory: true }
            || !Entries.Contains(selected))
            return Task.CompletedTask;
        // No caller token is passed, so only CancelAsync or shutdown can cancel this listing.
        return ListDirectoryAtAsync(selected.FullPath, CancellationToken.None);
    }

    public Task CancelAsync()
    {
        RequireUi();
        Task operation;
        CancellationTokenSource? cancellation;
        // Snapshots the source and task under the lock, then cancels outside it. If nothing is
        // running, the source is null and only the last finished task is awaited.
        lock (_gate)
        {
            cancellation = _operationCancellation;
            operation = _operation;
        }
        cancellation?.Cancel();
        return JoinForCancelAsync(operation);
    }

    /// <summary>
    /// Swallows only cancellation; other failures of the joined operation reach the caller.
    /// </summary>
    private static async Task JoinForCancelAsync(Task operation)
    {
        try { await operation; }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Shows an error that arose outside this view model, unless it is already disposed.
    /// </summary>
    public void ReportLocalSelectionError(string message)
    {
        RequireUi();
        if (!IsDisposed) ErrorText = message;
    }

    /// <summary>
    /// Inside the lock the order matters: disposal throws, an existing reservation silently drops
    /// the request, and a token that is already cancelled throws synchronously before anything is
    /// reserved.
    /// </summary>
    private Task BeginAsync<T>(Func<PreparedRequest, T> capture, Func<PreparedRequest, T, CancellationToken, Task> work,
        CancellationToken cancellationToken)
    {
        RequireUi();
        CancellationTokenSource gate;
        TaskCompletionSource completion;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_reserved) return Task.CompletedTask;
            cancellationToken.ThrowIfCancellationRequested();
            gate = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
            // RunContinuationsAsynchronously keeps awaiters of the returned task from running
            // inline inside CompleteOperationAsync while it still holds its own state.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _reserved = true;
            _operationCancellation = gate;
            _operation = completion.Task;
            _operations.Add(completion.Task);
        }
        // Not awaited here; the caller observes the outcome through completion. The method runs
        // synchronously on the UI thread up to its first pending await, so the capture steps read
        // properties on the UI thread.
        _ = CompleteOperationAsync(capture, work, gate, completion);
        return completion.Task;
    }

    private async Task CompleteOperationAsync<T>(
        Func<PreparedRequest, T> capture,
        Func<PreparedRequest, T, CancellationToken, Task> work,
        CancellationTokenSource cancellation,
        TaskCompletionSource completion)
    {
        Exception? error = null;
        try
        {
            try
            {
                // Validation failures throw here and end up in ErrorText without any backend call.
                // The previous error is cleared only after validation succeeds.
                var request = CaptureRequest();
                var captured = capture(request);
                // Busy state and command refresh happen only after validation succeeds; the
                // commands become disabled because _reserved is already true.
                PublishAll(() => ErrorText = string.Empty, () => IsBusy = true, NotifyCommands);
                cancellation.Token.ThrowIfCancellationRequested();
                await work(request, captured, cancellation.Token);
            }
            catch (Exception ex)
            {
                error = ex;
                try
                {
                    await _dispatcher.InvokeAsync(() =>
                    {
                        if (!IsDisposed)
                            ErrorText = ex is OperationCanceledException
                                ? PELRELOR.ViewModel.Properties.Resource.Conn_SshLocalOperationCanceled
                                : ex.Message;
                        return Task.CompletedTask;
                    });
                }
                catch (Exception publishError)
                {
                    // If showing the error fails too, both exceptions are kept.
                    error = new AggregateException(ex, publishError);
                }
            }
        }
        finally
        {
            try
            {
                // Releases the reservation on the dispatcher. The ReferenceEquals check makes sure
                // only the operation that owns the current source clears it.
                await _dispatcher.InvokeAsync(() =>
                {
                    lock (_gate)
                        if (ReferenceEquals(_operationCancellation, cancellation))
                        {
                            _operationCancellation = null;
                            _reserved = false;
                        }
                    if (!IsDisposed) PublishAll(() => IsBusy = false, NotifyCommands);
                    return Task.CompletedTask;
                });
            }
            catch (Exception ex)
            {
                error = error is null ? ex : new AggregateException(error, ex);
            }
            cancellation.Dispose();
        }
        // A bare OperationCanceledException marks the task canceled; an AggregateException that
        // wraps one marks it faulted.
        if (error is OperationCanceledException) completion.TrySetCanceled();
        else if (error is not null) completion.TrySetException(error);
        else completion.TrySetResult();
        // Removed only after the outcome is set, so disposal's wait covers the whole operation.
        lock (_gate) _operations.Remove(completion.Task);
    }

    private PreparedRequest CaptureRequest()
    {
        // The host is trimmed and limited to 255 characters, the user name to 256; neither may
        // contain CR or LF. Port 0 or 70000 throws. The password may be empty; only its length is
        // checked.
        var host = RequireText(Host.Trim(), 255, PELRELOR.ViewModel.Properties.Resource.Conn_SshEnterHost);
        var userName = RequireText(UserName, 256, PELRELOR.ViewModel.Properties.Resource.Conn_SshEnterUserName);
        if (host.IndexOfAny(['\r', '\n']) >= 0 || userName.IndexOfAny(['\r', '\n']) >= 0)
            throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Conn_SshHostUserSingleLine);
        if (Port is < 1 or > 65535) throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Conn_SshPortOutOfRange);
        var endpoint = new SshEndpoint(host, Port, userName);
        if (Password.Length > MaximumAuthenticationCharacters)
            throw new ArgumentException(PELRELOR.ViewModel.Properties.Resource.Conn_SshAuthenticationTooLong);
        var authentication = SshExplicitAuthentication.WithPassword(Password);
        return new PreparedRequest(endpoint, authentication);
    }

    /// <summary>
    /// Reads the cache on the dispatcher. On a miss it probes off the UI thread, rejects a probe
    /// that reports a different endpoint, asks for approval on the dispatcher, and caches the key
    /// only if the fields still match. The approved key is returned even when it is not cached.
    /// </summary>
    private async Task<SshHostKeyPin> GetApprovedPinAsync(SshEndpoint endpoint, CancellationToken token)
    {
        SshHostKeyPin? existing = null;
        await _dispatcher.InvokeAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (_pin is { } cached && Equals(cached.Endpoint, endpoint)) existing = cached;
            return Task.CompletedTask;
        });
        if (existing is not null) return existing;

        var candidate = await _backend.ProbeHostKeyAsync(endpoint, token);
        if (!Equals(candidate.Endpoint, endpoint)) throw new InvalidDataException(PELRELOR.ViewModel.Properties.Resource.Conn_SshHostKeyEndpointMismatch);
        token.ThrowIfCancellationRequested();
        var accepted = false;
        // The approval prompt is awaited inside the dispatcher callback, so it runs on the UI
        // thread with the same token.
        await _dispatcher.InvokeAsync(async () =>
        {
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            accepted = await _approval.ApproveFirstUseAsync(candidate, token);
        });
        token.ThrowIfCancellationRequested();
        // A rejected key fails the operation, and the rejection message becomes ErrorText.
        if (!accepted) throw new InvalidOperationException(PELRELOR.ViewModel.Properties.Resource.Conn_SshHostKeyNotTrusted);
        await PublishAsync(token, () =>
        {
            if (!IsCurrentEndpoint(endpoint)) return;
            _pin = candidate;
            // Shows host:port, the key algorithm and its SHA-256 fingerprint, separated by middle
            // dots.
            TrustedHostText = $"{endpoint.Host}:{endpoint.Port} · {candidate.Algorithm} · {candidate.Sha256Fingerprint}";
        });
        return candidate;
    }

    /// <summary>
    /// Throws OperationCanceledException or ObjectDisposedException on the UI thread instead of
    /// writing results, so the caller's work stops.
    /// </summary>
    private Task PublishAsync(CancellationToken token, Action publish) =>
        _dispatcher.InvokeAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            publish();
            return Task.CompletedTask;
        });

    /// <summary>
    /// Catches exceptions thrown by BeginAsync itself, such as a disposed or wrong-thread error. A
    /// failed operation has already set ErrorText, and this sets the same message again.
    /// </summary>
    private async Task ObserveUiAsync(Func<Task> operation)
    {
        try { await operation(); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (!IsDisposed) ErrorText = ex.Message;
                return Task.CompletedTask;
            });
        }
    }

    /// <summary>
    /// Trims the host just as CaptureRequest does, so surrounding spaces in the field do not count
    /// as a different endpoint.
    /// </summary>
    private bool IsCurrentEndpoint(SshEndpoint endpoint) =>
        Host.Trim() == endpoint.Host && Port == endpoint.Port && UserName == endpoint.UserName;

    /// <summary>
    /// Clears the cached trust, listing, selection and download message, so nothing from the old
    /// endpoint stays visible or usable.
    /// </summary>
    private void InvalidatePin()
    {
        _pin = null;
        _entriesEndpoint = null;
        PublishAll(() => TrustedHostText = string.Empty, () => Entries = [], () => SelectedEntry = null,
            () => ListingWasTruncated = false, () => LastDownloadText = string.Empty, NotifyCommands);
    }

    private void RequireUi()
    {
        // The exception message is a fixed English string, not a resource.
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException("SSH workspace state belongs to the UI dispatcher.");
    }

    /// <summary>
    /// Returns the value unchanged when it is valid. A string of only spaces, one longer than the
    /// limit, or one containing NUL throws with the given message.
    /// </summary>
    private static string RequireText(string value, int maximumLength, string error)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength || value.Contains('\0'))
            throw new ArgumentException(error);
        return value;
    }

    private static string VisiblePreview(string output)
    {
        if (output.Length <= MaximumVisibleOutputCharacters) return output;
        var end = MaximumVisibleOutputCharacters;
        // If character 199,999 is a high surrogate, the cut moves to 199,999 characters so a
        // surrogate pair is not split.
        if (char.IsHighSurrogate(output[end - 1])) end--;
        return output[..end] + "\n" + PELRELOR.ViewModel.Properties.Resource.Conn_SshPreviewTruncated;
    }

    /// <summary>
    /// Examples: "/home/user/" becomes "/home", "/home" becomes "/", "/" becomes "/", "docs"
    /// becomes ".", "." becomes "..", and ".." becomes "../..".
    /// </summary>
    private static string ParentRemotePath(string path)
    {
        var value = path.TrimEnd('/');
        if (value.Length == 0) return "/";
        if (value is "." or "..") return value == "." ? ".." : "../..";
        var separator = value.LastIndexOf('/');
        return separator == 0 ? "/" : separator > 0 ? value[..separator] : ".";
    }

    /// <summary>
    /// Runs every action even after failures and after disposal; the dispose cleanup uses it
    /// because _disposed is already true at that point.
    /// </summary>
    private static void RunAll(params Action[] actions)
    {
        List<Exception>? errors = null;
        foreach (var action in actions)
            try { action(); }
            catch (Exception ex) { (errors ??= []).Add(ex); }
        if (errors is not null) throw new AggregateException(errors);
    }

    /// <summary>
    /// Stops before the next action once the view model is disposed, then rethrows any collected
    /// failures together.
    /// </summary>
    private void PublishAll(params Action[] actions)
    {
        List<Exception>? errors = null;
        foreach (var action in actions)
        {
            if (IsDisposed) break;
            try { action(); }
            catch (Exception ex) { (errors ??= []).Add(ex); }
        }
        if (errors is not null) throw new AggregateException(errors);
    }

    /// <summary>
    /// Closing starts disposal without waiting for it.
    /// </summary>
    protected override void Close() => _ = DisposeAsync();

    /// <summary>
    /// Calling it again returns the same task. Setting _disposed first makes new BeginAsync calls
    /// throw, and the drain covers only the operations running at that moment.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? completion = null;
        Task work, drain;
        lock (_gate)
        {
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            _disposed = true;
            drain = Task.WhenAll(_operations.ToArray());
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            work = _disposeTask = completion.Task;
        }
        _ = CompleteDisposeAsync(drain, completion);
        return new ValueTask(work);
    }

    /// <summary>
    /// Cancels the shutdown token first, so running work stops, and disposes the backend while
    /// those operations drain. Operation failures are ignored here, because they were already
    /// reported to their callers. Last, the password, pin, listing and busy flag are cleared on the
    /// dispatcher, and cleanup errors are collected into one exception.
    /// </summary>
    private async Task CompleteDisposeAsync(Task operation, TaskCompletionSource completion)
    {
        var errors = new List<Exception>();
        try { _shutdown.Cancel(); } catch (Exception ex) { errors.Add(ex); }
        Task backendCleanup;
        try { backendCleanup = _backend.DisposeAsync().AsTask(); }
        catch (Exception ex) { errors.Add(ex); backendCleanup = Task.CompletedTask; }
        try { await operation; } catch { }
        try { await backendCleanup; } catch (Exception ex) { errors.Add(ex); }
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                _pin = null;
                _entriesEndpoint = null;
                RunAll(() => Password = string.Empty, () => TrustedHostText = string.Empty,
                    () => Entries = [], () => SelectedEntry = null, () => IsBusy = false, NotifyCommands);
                return Task.CompletedTask;
            });
        }
        catch (Exception ex) { errors.Add(ex); }
        if (errors.Count == 0) completion.TrySetResult();
        else completion.TrySetException(new AggregateException(PELRELOR.ViewModel.Properties.Resource.Conn_SshCleanupFailed, errors));
    }

    /// <summary>
    /// Pairs the endpoint and password authentication captured for one operation.
    /// </summary>
    private sealed class PreparedRequest
    {
        public PreparedRequest(SshEndpoint endpoint, SshExplicitAuthentication authentication)
        {
            Endpoint = endpoint;
            Authentication = authentication;
        }

        public SshEndpoint Endpoint { get; }

        public SshExplicitAuthentication Authentication { get; }

        /// <summary>
        /// Returns fixed text, so formatting the object shows neither endpoint nor password.
        /// </summary>
        public override string ToString() => "Ephemeral SSH request";
    }
}
