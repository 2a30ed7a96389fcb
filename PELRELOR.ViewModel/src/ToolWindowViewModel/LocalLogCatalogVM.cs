/*
 * Scans four configured log folders on a background task, keeps the sorted result as a snapshot,
 * and shows a category- and name-filtered view of it in Entries. RefreshAsync lets concurrent
 * callers share one in-flight refresh through a task guarded by a lock. RefreshCoreAsync runs the
 * scan on the thread pool and publishes every state change through the UI dispatcher. ApplyFilter
 * rebuilds Entries whenever the snapshot, filter text or category changes. DisposeAsync sets a
 * flag, cancels the lifetime token, waits for any running refresh, then detaches OpenRequested
 * before disposing the token source.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Common.Collections;
using PELRELOR.Contracts;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

public sealed partial class LocalLogCatalogVM : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Cap on files counted across all folders in one scan. The count includes files whose metadata
    /// later fails to load, and IsTruncated is set as soon as the count reaches this value.
    /// </summary>
    public const int MaximumEntries = 10_000;

    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Scanned in this order: System, Serial, Terminal, AI. Once the cap is reached, later folders
    /// are not scanned.
    /// </summary>
    private readonly (string Directory, LocalLogCategory Category)[] _directories;
    /// <summary>
    /// Cancelled by DisposeAsync and linked into every refresh, so disposal stops a running scan.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _refresh and _dispose, so a refresh cannot start once disposal has begun.
    /// </summary>
    private readonly object _operations = new();
    /// <summary>
    /// Task of the current or last refresh. A new one replaces it only after it has completed.
    /// </summary>
    private Task? _refresh;
    private Task? _dispose;
    /// <summary>
    /// Holds 0 or 1. It is written under the lock with Interlocked and read elsewhere with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Full sorted scan result. Entries is always a filtered copy of it.
    /// </summary>
    private IReadOnlyList<LocalLogEntry> _snapshot = Array.Empty<LocalLogEntry>();

    [ObservableProperty] private string _filterText = string.Empty;
    [ObservableProperty] private LocalLogEntry? _selectedEntry;
    [ObservableProperty] private LocalLogCategory _selectedCategory = LocalLogCategory.All;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private bool _isTruncated;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public LocalLogCatalogVM(
        AppConfiguration configuration,
        IUiDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _directories =
        [
            (configuration.SystemLogDir, LocalLogCategory.System),
            (configuration.COMPortLogDir, LocalLogCategory.Serial),
            (configuration.TerminalLogDir, LocalLogCategory.Terminal),
            (configuration.AILogDir, LocalLogCategory.AI)
        ];
        // The command is enabled through CanRefresh, which OnIsRefreshingChanged re-queries, so it
        // stays disabled while a scan runs.
        RefreshCommand = new AsyncRelayCommand(
            async () =>
            {
                try
                {
                    await RefreshAsync();
                }
                catch (Exception)
                {
                    // LastError is published to the UI thread.
                    // Avoid an unobserved broken task on the command convenience path.
                }
            },
            () => CanRefresh);
        // OnSelectedEntryChanged and DisposeCoreAsync re-query this predicate.
        OpenCommand = new RelayCommand(
            OpenSelected,
            () => SelectedEntry is not null && Volatile.Read(ref _disposed) == 0);
    }

    public event Action<string>? OpenRequested;

    public DeferrableObservableCollection<LocalLogEntry> Entries { get; } = [];

    public IReadOnlyList<LocalLogCategory> Categories { get; } = Enum.GetValues<LocalLogCategory>();

    public bool CanRefresh => !IsRefreshing && Volatile.Read(ref _disposed) == 0;

    public int TotalCount => _snapshot.Count;

    /// <summary>
    /// Shows the visible and total counts. For example, 120 scanned files filtered down to 15
    /// formats with 15 and 120.
    /// </summary>
    public string StatusText => IsRefreshing
        ? Resource.Tool_LogsChecking
        : string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            IsTruncated ? Resource.Tool_LogsCountTruncated : Resource.Tool_LogsCount,
            Entries.Count,
            TotalCount);

    public Exception? LastError { get; private set; }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand OpenCommand { get; }

    /// <summary>
    /// A call made while a refresh is running joins it instead of scanning again. Only the caller
    /// that starts a scan links its token into that scan. Later callers' tokens only end their own
    /// wait.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        Task refresh;
        TaskCompletionSource? withdrawUnstarted = null;
        lock (_operations)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // The completion task is created inside the lock so two racing callers cannot both
            // start a scan. The scan itself is launched outside the lock.
            if (_refresh is null || _refresh.IsCompleted)
            {
                // RunContinuationsAsynchronously keeps awaiting code from running inline on the
                // thread that completes this source.
                withdrawUnstarted = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _refresh = withdrawUnstarted.Task;
            }

            refresh = _refresh;
        }

        if (withdrawUnstarted is not null)
        {
            // The outcome reaches callers through withdrawUnstarted, so the task returned by
            // RefreshCoreAsync is discarded.
            _ = RefreshCoreAsync(cancellationToken, withdrawUnstarted);
        }

        // A token that cannot cancel needs no WaitAsync wrapper, so the shared task is returned as
        // is.
        return cancellationToken.CanBeCanceled
            ? refresh.WaitAsync(cancellationToken)
            : refresh;
    }

    private async Task RefreshCoreAsync(
        CancellationToken cancellationToken,
        TaskCompletionSource completion)
    {
        // Cancels on either the caller's token or disposal.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        Exception? failure = null;
        var canceled = false;
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            // Re-checking the token on the UI thread keeps a disposed model from flipping
            // IsRefreshing back on.
            await _dispatcher.InvokeAsync(() =>
            {
                linked.Token.ThrowIfCancellationRequested();
                IsRefreshing = true;
                ErrorMessage = string.Empty;
                LastError = null;
                return Task.CompletedTask;
            }).ConfigureAwait(false);
            // File I/O runs off the UI thread. ScanFiles throws only on cancellation or
            // non-file-system errors.
            var scanned = await Task.Run(
                () => ScanFiles(linked.Token),
                linked.Token).ConfigureAwait(false);
            // Publication happens on the UI dispatcher, so a dispose after this await
            // cancels it and the scan result is discarded.
            await _dispatcher.InvokeAsync(() =>
            {
                linked.Token.ThrowIfCancellationRequested();
                _snapshot = scanned.Entries;
                IsTruncated = scanned.Truncated;
                LastError = scanned.Error;
                ErrorMessage = scanned.Error?.Message ?? string.Empty;
                // Passing true lets this commit update Entries even if the disposed flag was set
                // after the token check above.
                ApplyFilter(publishCommittedSnapshot: true);
                // TotalCount is computed from _snapshot, so its change is raised by hand.
                OnPropertyChanged(nameof(TotalCount));
                OnPropertyChanged(nameof(StatusText));
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // Only cancellation from the linked token counts as cancelled. Any other
            // OperationCanceledException falls through as a failure.
            canceled = true;
        }
        catch (Exception exception)
        {
            failure = exception;
            try
            {
                await _dispatcher.InvokeAsync(() =>
                {
                    // After disposal the error is kept only in the completed task, not in bound
                    // properties.
                    if (Volatile.Read(ref _disposed) == 0)
                    {
                        LastError = exception;
                        ErrorMessage = exception.Message;
                    }

                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (Exception dispatchFailure)
            {
                // Both the scan failure and the dispatcher failure are kept.
                failure = new AggregateException(exception, dispatchFailure);
            }
        }
        finally
        {
            try
            {
                // Runs on success, cancellation and failure alike, so the refresh command is
                // always re-enabled.
                await _dispatcher.InvokeAsync(() =>
                {
                    IsRefreshing = false;
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (Exception dispatchFailure)
            {
                failure = failure is null
                    ? dispatchFailure
                    : new AggregateException(failure, dispatchFailure);
            }

            // Failure wins over cancellation, which wins over success. The completion is set only
            // after the dispatcher call for IsRefreshing has been awaited.
            if (failure is not null)
            {
                completion.TrySetException(failure);
            }
            else if (canceled)
            {
                completion.TrySetCanceled(linked.Token);
            }
            else
            {
                completion.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Lists *.log files in each folder without recursing and matches names case-insensitively.
    /// Per-file and per-folder file-system errors are collected instead of thrown. Cancellation and
    /// other exception types still propagate.
    /// </summary>
    private ScanSnapshot ScanFiles(CancellationToken cancellationToken)
    {
        var scanned = new List<LocalLogEntry>();
        var errors = new List<Exception>();
        var errorCount = 0;

        // Counts every error but keeps only the first 8. For example, 20 unreadable files give a
        // message built from 20 that carries 8 inner exceptions.
        void RecordError(string path, Exception exception)
        {
            errorCount++;
            if (errors.Count < 8)
            {
                errors.Add(new IOException($"{path}: {exception.Message}", exception));
            }
        }

        var count = 0;
        var truncated = false;
        var enumeration = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            MatchCasing = MatchCasing.CaseInsensitive,
            AttributesToSkip = FileAttributes.None
        };
        foreach (var (directory, category) in _directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Catches a cap reached in the previous folder before this folder is opened.
            if (count == MaximumEntries) { truncated = true; break; }
            try
            {
                // A path that names a file gets its own error message instead of the enumeration's
                // exception.
                if (File.Exists(directory))
                {
                    RecordError(directory, new IOException(Resource.Tool_LogsFolderPathIsFile));
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(directory, "*.log", enumeration))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Counted before the metadata read, so a file that vanishes still uses up one
                    // slot toward the cap.
                    count++;
                    try
                    {
                        var info = new FileInfo(file);
                        // Metadata is loaded here, inside the per-file try, so a file removed
                        // since enumeration is caught with the handlers below.
                        info.Refresh();
                        // LastWriteTimeUtc is tagged as UTC, then shown in local time.
                        scanned.Add(new LocalLogEntry(
                            info.Name,
                            info.FullName,
                            info.Length,
                            new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToLocalTime(),
                            category));
                    }
                    catch (FileNotFoundException)
                    {
                        // The file was removed before its metadata was read.
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // The whole directory disappeared after enumeration started.
                    }
                    catch (Exception exception) when (IsFileSystemError(exception))
                    {
                        RecordError(file, exception);
                    }

                    if (count == MaximumEntries)
                    {
                        truncated = true;
                        break;
                    }
                }
            }
            catch (DirectoryNotFoundException exception)
            {
                // A missing folder is skipped silently. It is recorded only if a file now sits at
                // that path.
                if (File.Exists(directory))
                {
                    RecordError(directory, exception);
                }
            }
            catch (Exception exception) when (IsFileSystemError(exception))
            {
                RecordError(directory, exception);
            }
        }

        // Newest first, then by name ignoring case, then by exact full path, so files with the
        // same name in different folders get a stable order.
        var entries = scanned
            .OrderByDescending(entry => entry.Modified)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.FullPath, StringComparer.Ordinal)
            .ToArray();
        // Null when nothing failed. The message reports the full count, not just the kept
        // exceptions.
        var aggregate = errorCount == 0
            ? null
            : new AggregateException(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource.Tool_LogsSomeUnreadable,
                    errorCount),
                errors);
        return new ScanSnapshot(entries, truncated, aggregate);
    }

    /// <summary>
    /// Only these exception types are swallowed per file or per folder. Anything else aborts the
    /// scan and faults the refresh.
    /// </summary>
    private static bool IsFileSystemError(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or System.Security.SecurityException;

    private sealed record ScanSnapshot(
        IReadOnlyList<LocalLogEntry> Entries,
        bool Truncated,
        Exception? Error);

    /// <summary>
    /// Re-filters the existing snapshot without rescanning the disk.
    /// </summary>
    partial void OnFilterTextChanged(string value) => ApplyFilter();

    partial void OnSelectedCategoryChanged(LocalLogCategory value) => ApplyFilter();

    partial void OnSelectedEntryChanged(LocalLogEntry? value) => OpenCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// CanRefresh and StatusText both depend on IsRefreshing, so their changes are raised here.
    /// </summary>
    partial void OnIsRefreshingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRefresh));
        OnPropertyChanged(nameof(StatusText));
        RefreshCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsTruncatedChanged(bool value) => OnPropertyChanged(nameof(StatusText));

    /// <summary>
    /// Does nothing after disposal unless it is called to publish a scan that had already passed
    /// its cancellation check.
    /// </summary>
    private void ApplyFilter(bool publishCommittedSnapshot = false)
    {
        // After disposal only a committed scan result may still update the observable list.
        if (!publishCommittedSnapshot && Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Entries gets new instances on each rescan, so the selection is kept by path and looked
        // up again after the rebuild.
        var selectedPath = SelectedEntry?.FullPath;
        // Surrounding spaces are ignored, and an empty filter matches every name.
        var filter = FilterText?.Trim() ?? string.Empty;
        var filtered = _snapshot
            .Where(entry =>
                (SelectedCategory == LocalLogCategory.All || entry.Category == SelectedCategory) &&
                (filter.Length == 0 ||
                 entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        using (Entries.DeferNotifications())
        {
            Entries.Clear();
            Entries.AddRange(filtered);
        }

        // Paths compare ignoring case on Windows and exactly elsewhere, matching how those file
        // systems usually treat names.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // If the selected file no longer passes the filter or no longer exists, the selection
        // becomes null.
        SelectedEntry = selectedPath is null
            ? null
            : Entries.FirstOrDefault(entry =>
                entry.FullPath.Equals(selectedPath, comparison));
        OnPropertyChanged(nameof(StatusText));
    }

    private void OpenSelected()
    {
        // Guards direct calls that bypass the command's CanExecute check.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var entry = SelectedEntry;
        if (entry is not null)
        {
            OpenRequested?.Invoke(entry.FullPath);
        }
    }

    /// <summary>
    /// The first call starts disposal. Every later call returns the same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? initiatedThisCall = null;
        Task disposal;
        lock (_operations)
        {
            if (_dispose is null)
            {
                // The flag is set under the same lock RefreshAsync checks, so no refresh can start
                // after this point.
                Interlocked.Exchange(ref _disposed, 1);
                initiatedThisCall = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _dispose = initiatedThisCall.Task;
            }

            disposal = _dispose;
        }

        if (initiatedThisCall is not null)
        {
            // Cancelling outside the lock stops a running refresh through its linked token.
            _lifetime.Cancel();
            _ = DisposeCoreAsync(initiatedThisCall);
        }

        return new ValueTask(disposal);
    }

    /// <summary>
    /// Runs once per instance and reports its outcome to every DisposeAsync caller through
    /// completion.
    /// </summary>
    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            Task? refresh;
            lock (_operations)
            {
                // No new refresh can replace this task now that the flag is set.
                refresh = _refresh;
            }

            // Wait for the running refresh before disposing the lifetime source.
            // Its outcome is observed, never orphaned.
            if (refresh is not null)
            {
                try { await refresh.ConfigureAwait(false); }
                catch (Exception) { }
            }

            await _dispatcher.InvokeAsync(() =>
            {
                // Handlers are detached and commands re-queried on the UI thread, so bound
                // controls become disabled.
                OpenRequested = null;
                RefreshCommand.NotifyCanExecuteChanged();
                OpenCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanRefresh));
                return Task.CompletedTask;
            }).ConfigureAwait(false);
            // Disposed only after the refresh has ended, because that refresh's linked source
            // depends on this token.
            _lifetime.Dispose();
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            // A dispatcher failure faults the shared disposal task.
            completion.TrySetException(exception);
        }
    }
}
