/*
 * A view model for a local MCP server that starts, stops and restores the server, and that checks,
 * registers and unregisters client links. Every public operation goes through BeginAsync, which
 * allows one operation at a time and is entered only on the UI thread. RunAsync runs the work on
 * the thread pool and then applies any returned links and errors on the UI thread through the
 * dispatcher. Its final step releases the reservation and refreshes the server state. DisposeAsync
 * cancels the shared lifetime token, waits for the in-flight operation and then stops the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel;
public sealed partial class LocalMcpManagerVM : ObservableObject, IAsyncDisposable {
    private readonly IMcpServerControl _server;
    private readonly IMcpClientRegistry _clients;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Cancelled by DisposeCoreAsync. RunAsync links it into every operation's token, so disposal
    /// also cancels the running work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _settingsPath;
    /// <summary>
    /// Guards _reserved, _operation and _dispose, so that reserving an operation and starting
    /// disposal cannot overlap.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The completion task of the operation that holds the reservation, or null when idle.
    /// DisposeAsync waits for it.
    /// </summary>
    private Task _operation;
    /// <summary>
    /// Created once by the first DisposeAsync call. Later calls return this same task.
    /// </summary>
    private Task _dispose;
    private bool _reserved;
    /// <summary>
    /// An int, so that it can be read with Volatile.Read outside the lock. A value of 1 means
    /// disposal has begun.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Replaced as a whole when an operation returns links, and never changed in place.
    /// </summary>
    private IReadOnlyList<McpClientLink> _clientLinks = Array.Empty<McpClientLink>();

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private string serverUrl;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string clientStatusText = Resource.Mgr_McpClientStatusNotChecked;

    /// <summary>
    /// False from the start of disposal onward, and while any operation holds the reservation. The
    /// command predicates build on it.
    /// </summary>
    public bool CanOperate => Volatile.Read(ref _disposed) == 0 && !_reserved;
    public string StatusText => IsRunning ? Resource.Mgr_McpRunningLocalOnly : Resource.Mgr_McpStopped;

    public IReadOnlyList<McpClientLink> ClientLinks => _clientLinks;
    public IAsyncRelayCommand StartCommand { get; }
    public IAsyncRelayCommand StopCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand RegisterCommand { get; }
    public IAsyncRelayCommand UnregisterCommand { get; }

    /// <summary>Raises the state of every command and of the properties they depend on.</summary>
    private void NotifyCommands() {
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(StatusText));
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        RegisterCommand.NotifyCanExecuteChanged();
        UnregisterCommand.NotifyCanExecuteChanged();
    }

    public LocalMcpManagerVM(
        IMcpServerControl server,
        IMcpClientRegistry clients,
        IUiDispatcher dispatcher,
        AppConfiguration configuration) {
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _settingsPath = (configuration ?? throw new ArgumentNullException(nameof(configuration)))
            .McpConfigFilePath;
        // Assigned to the backing fields directly, so no change notifications are raised during
        // construction.
        serverUrl = server.Url;
        isRunning = server.IsRunning;
        StartCommand = Command(() => StartAsync(), () => CanOperate && !IsRunning);
        StopCommand = Command(() => StopAsync(), () => CanOperate && IsRunning);
        RefreshCommand = Command(() => RefreshAsync(), () => CanOperate);
        RegisterCommand = Command(() => RegisterClientsAsync(), () => CanOperate && IsRunning);
        UnregisterCommand = Command(() => UnregisterClientsAsync(), () => CanOperate);
    }

    /// <summary>
    /// Wraps an action so that its exceptions never leave the command. This includes the
    /// InvalidOperationException that BeginAsync throws before returning. Failures that reach
    /// RunAsync are shown through ErrorMessage instead.
    /// </summary>
    private static IAsyncRelayCommand Command(Func<Task> action, Func<bool> canExecute) {
        return new AsyncRelayCommand(async () => {
                try {
                    await action();
                }
                catch (Exception) {
                }
            },
            canExecute);
    }

    public Task StartAsync(CancellationToken cancellationToken = default) {
        return BeginAsync(token => SwitchAsync(true, token), cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken = default) {
        return BeginAsync(token => SwitchAsync(false, token), cancellationToken);
    }
    
    /// <summary>
    /// Starts the server only when the saved setting is on. Unlike SwitchAsync, it does not write
    /// the setting back. The lambda returns null, so ClientLinks stays as it is.
    /// </summary>
    public Task RestoreAsync() {
        return McpEnabledSetting.Load(_settingsPath)
            ? BeginAsync(async token =>
            {
                await _server.StartAsync(token).ConfigureAwait(false);
                return null;
            }, CancellationToken.None)
            : Task.CompletedTask;
    }
    /// <summary>
    /// Returns null, so RunAsync skips the client-link update. Only the server state is refreshed
    /// in its final step.
    /// </summary>
    private async Task<IReadOnlyList<McpClientLink>> SwitchAsync(bool on, CancellationToken token) {
        try
        {
            await (on ? _server.StartAsync(token) : _server.StopAsync(token))
                .ConfigureAwait(false);
        }
        finally
        {
            // The setting is saved after every stop attempt, and after a start that was not
            // cancelled. A cancelled start leaves the saved value unchanged. Either way, the saved
            // value is the server's actual IsRunning, not the requested state.
            if (!on || !token.IsCancellationRequested)
            {
                await McpEnabledSetting.SaveAsync(_settingsPath, _server.IsRunning)
                    .ConfigureAwait(false);
            }
        }
        return null;
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default) {
        return BeginAsync(token => Task.Run<IReadOnlyList<McpClientLink>>(() => {
                token.ThrowIfCancellationRequested();
                // Materialised with ToArray inside the pool task, so the registry is read off the
                // UI thread.
                return _clients.GetStatus(_server.Url).ToArray();
            }, token),
            cancellationToken);
    }

    public Task RegisterClientsAsync(CancellationToken cancellationToken = default) {
        return BeginAsync(async token => {
                // Checked again here, because the command predicate may be stale. The message
                // reaches ErrorMessage through RunAsync.
                if (!_server.IsRunning) {
                    throw new InvalidOperationException(Resource.Mgr_McpStartServerFirst);
                }

                return await _clients.RegisterAsync(_server.Url, token)
                    .ConfigureAwait(false);
            },
            cancellationToken);
    }

    public Task UnregisterClientsAsync(CancellationToken cancellationToken = default) {
        return BeginAsync(async token => await _clients.UnregisterAsync(_server.Url, token)
                .ConfigureAwait(false),
            cancellationToken);
    }

    /// <summary>
    /// Must be called on the UI thread. RunAsync sets ErrorMessage, IsBusy and the command states
    /// before its first await, so those steps run on the caller's thread.
    /// </summary>
    private Task BeginAsync(
        Func<CancellationToken, Task<IReadOnlyList<McpClientLink>>> action,
        CancellationToken token) {
        if (!_dispatcher.CheckAccess()) {
            throw new InvalidOperationException("MCP actions must start on the UI thread.");
        }

        TaskCompletionSource completion;

        lock (_gate) {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // Only one operation may hold the reservation. A second call fails at once rather than
            // queueing.
            if (_reserved) {
                throw new InvalidOperationException(Resource.Mgr_McpOperationInProgress);
            }

            // RunContinuationsAsynchronously stops code awaiting the returned task from running
            // inline inside RunAsync's finally block.
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _reserved = true;
            _operation = completion.Task;
        }

        // RunAsync reports every outcome through completion, so its own task is not observed.
        _ = RunAsync(action, token, completion);
        return completion.Task;
    }

    private async Task RunAsync(
        Func<CancellationToken, Task<IReadOnlyList<McpClientLink>>> action,
        CancellationToken token,
        TaskCompletionSource completion) {
        // Cancels on either the caller's token or disposal.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        Exception failure = null;
        bool canceled = false;
        try {
            try {
                linked.Token.ThrowIfCancellationRequested();

                ErrorMessage = string.Empty;
                linked.Token.ThrowIfCancellationRequested();

                IsBusy = true;
                NotifyCommands();
                linked.Token.ThrowIfCancellationRequested();

                // Task.Run keeps synchronous work in the action off the UI thread. After
                // ConfigureAwait(false), the code continues on the pool, so UI-bound state is
                // changed only through the dispatcher.
                var links = await Task.Run(() => action(linked.Token), linked.Token)
                    .ConfigureAwait(false);

                linked.Token.ThrowIfCancellationRequested();
                // A null result means the operation does not report links. An empty list still
                // replaces ClientLinks and clears the summary.
                var values = links is null
                    ? null
                    : Array.AsReadOnly(links.ToArray());

                await _dispatcher.InvokeAsync(() =>
                {
                    linked.Token.ThrowIfCancellationRequested();

                    if (values is not null)
                    {
                        // One line per client, for example "name: <state text> · detail". The " ·
                        // detail" part is left out when Detail is blank.
                        var summary = string.Join(Environment.NewLine,
                            values.Select(link =>
                                $"{link.ClientName}: {Describe(link.State)}" +
                                (string.IsNullOrWhiteSpace(link.Detail) ? "" : $" · {link.Detail}")));

                        RunAll(() => SetProperty(ref _clientLinks, values, nameof(ClientLinks)),
                               () => ClientStatusText = summary);
                    }

                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) {
                canceled = true;
            }
            catch (Exception ex) {
                failure = ex;
                try {
                    await _dispatcher.InvokeAsync(() =>
                    {
                        // No error is shown after disposal has begun.
                        if (Volatile.Read(ref _disposed) == 0)
                        {
                            ErrorMessage = ex.Message;
                        }

                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
                }
                catch (Exception reportFailure)
                {
                    // Both the operation's error and the error from reporting it are kept.
                    failure = new AggregateException(ex, reportFailure);
                }
            }
        }
        finally {
            try {
                await _dispatcher.InvokeAsync(() =>
                {
                    RunAll(
                        () =>
                        {
                            // The inner try/finally clears the reservation even if reading the
                            // server state throws. The outer RunAll still resets IsBusy and the
                            // command states after any such failure.
                            try
                            {
                                RunAll(() => IsRunning = _server.IsRunning,
                                       () => ServerUrl = _server.Url);
                            }
                            finally
                            {
                                lock (_gate)
                                {
                                    _reserved = false;
                                    _operation = null;
                                }
                            }
                        },
                        () => IsBusy = false,
                        NotifyCommands);
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (Exception releaseFailure)
            {
                failure = failure is null ? releaseFailure : new AggregateException(failure, releaseFailure);
            }

            // The task is completed only after the reservation is released. A caller that awaits
            // it can therefore start the next operation at once. A failure takes priority over
            // cancellation.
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
    /// Any state not listed, including future values, is shown with the failed text.
    /// </summary>
    private static string Describe(McpClientLinkState state) {
        return state switch {
            McpClientLinkState.NotInstalled => Resource.Mgr_McpClientNotInstalled,
            McpClientLinkState.NotConnected => Resource.Mgr_McpClientNotRegistered,
            McpClientLinkState.Connected => Resource.Mgr_McpClientRegistered,
            _ => Resource.Mgr_McpClientFailed
        };
    }

    /// <summary>
    /// Runs every action, even after an earlier one throws. All failures are then raised together
    /// in one AggregateException.
    /// </summary>
    private static void RunAll(params Action[] actions) {
        List<Exception> failures = null;
        foreach (var action in actions) {
            try {
                action();
            }
            catch (Exception ex) {
                (failures ??= []).Add(ex);
            }
        }

        if (failures is not null) {
            throw new AggregateException(failures);
        }
    }

    /// <summary>
    /// StatusText is derived from IsRunning, so it has no notification of its own.
    /// </summary>
    partial void OnIsRunningChanged(bool value) => OnPropertyChanged(nameof(StatusText));

    private void NotifyCanOperateChanged() => OnPropertyChanged(nameof(CanOperate));

    public ValueTask DisposeAsync() {
        TaskCompletionSource completion = null;
        Task operation;
        Task dispose;

        // _disposed is set under the same lock that BeginAsync checks, so no operation can reserve
        // itself once disposal has started.
        lock (_gate) {
            if (_dispose is null) {
                Volatile.Write(ref _disposed, 1);
                completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _dispose = completion.Task;
            }

            // Snapshotted under the lock. This is the only operation that can still be running.
            operation = _operation ?? Task.CompletedTask;
            dispose = _dispose;
        }

        if (completion is not null) {
            _ = DisposeCoreAsync(operation, completion);
        }

        return new ValueTask(dispose);
    }

    private async Task DisposeCoreAsync(Task operation,
        TaskCompletionSource completion) {
        // Each step runs even if an earlier step failed. All errors are collected and reported
        // together at the end.
        var failures = new List<Exception>();

        try {
            _lifetime.Cancel();
        }
        catch (Exception ex) {
            failures.Add(ex);
        }

        // Waits for the in-flight operation to release its reservation. Cancellation caused by
        // disposal is expected. Any other failure of that operation becomes part of the disposal
        // result.
        try {
            await operation.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
        }
        catch (Exception ex) {
            failures.Add(ex);
        }

        try {
            // Called without a token, so shutdown cannot be cancelled.
            await _server.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex) {
            failures.Add(ex);
        }

        try {
            await _dispatcher.InvokeAsync(() => {
                    RunAll(() => IsRunning = _server.IsRunning,
                        () => ServerUrl = _server.Url,
                        NotifyCommands);
                    return Task.CompletedTask;
                })
                .ConfigureAwait(false);
        }
        catch (Exception ex) {
            failures.Add(ex);
        }

        // Disposed only after the operation that used its token has completed.
        _lifetime.Dispose();
        if (failures.Count > 0) {
            completion.TrySetException(new AggregateException(failures));
        }
        else {
            completion.TrySetResult();
        }
    }
}
