/*
 * Receives PowerShell request messages from a messenger, runs each one as a tracked background
 * task, and answers it through SetResponse or SetError. Every read or write of document and
 * terminal view-model state goes through OnUiAsync onto the UI dispatcher. Waiting happens off the
 * UI thread: 40 ms polling loops and semaphore waits. Commands aimed at one terminal are
 * serialized by a per-terminal semaphore, and a script holds it across all of its lines. Disposal
 * unregisters the handlers, cancels the shared lifetime token, waits for requests still in flight,
 * then disposes the semaphores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message.PowerShellMessages;
using PELRELOR.ViewModel.Messaging;

namespace PELRELOR.Avalonia.Services;

/// <summary>Bridges PowerShell messages to Avalonia documents without blocking UI.</summary>
public sealed class AvaloniaPowerShellBridge : IAsyncDisposable
{
    /// <summary>
    /// Bounds both creating a terminal and initializing one, while waiting for the session marker
    /// to appear.
    /// </summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(12);
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Called only inside OnUiAsync, directly or through Find and IsLive, so the document list is
    /// read on the UI thread.
    /// </summary>
    private readonly Func<IReadOnlyList<WorkspaceDocumentVM>> _documents;
    private readonly Func<string, WorkspaceDocumentVM?> _create;
    private readonly Func<bool> _supported;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Its token is handed to every request action, and DisposeAsync cancels it so pending waits
    /// end with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _disposed, _disposeTask, _requests and the semaphore lookup.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds one completion task per in-flight request; disposal waits on a snapshot of this set.
    /// </summary>
    private readonly HashSet<Task> _requests = new();
    /// <summary>
    /// Keyed by terminal reference, so each terminal instance gets its own semaphore and the table
    /// does not keep a terminal alive.
    /// </summary>
    private readonly ConditionalWeakTable<PowerShellTerminalVM, SemaphoreSlim> _terminals = new();
    private Task? _disposeTask;
    private bool _disposed;

    /// <summary>
    /// Documents is copied with ToArray on every call, so later enumeration never sees the live
    /// collection change underneath it.
    /// </summary>
    public AvaloniaPowerShellBridge(IUiDispatcher dispatcher, AvaloniaShellVM shell)
        : this(dispatcher, () => shell.Documents.ToArray(), shell.OpenPowerShellDocument,
            () => shell.IsPowerShellSupported, WeakReferenceMessenger.Default)
    {
    }

    internal AvaloniaPowerShellBridge(
        IUiDispatcher dispatcher,
        Func<IReadOnlyList<WorkspaceDocumentVM>> documents,
        Func<string, WorkspaceDocumentVM?> create,
        Func<bool> supported,
        IMessenger messenger)
    {
        _dispatcher = dispatcher;
        _documents = documents;
        _create = create;
        _supported = supported;
        _messenger = messenger;
        // Each handler returns as soon as the work is started; the request gets its answer later,
        // from CompleteAsync.
        messenger.Register<GetPowerShellListRequest>(this, (_, request) =>
            Handle(request, ListAsync));
        messenger.Register<CreatePowerShellTerminalRequest>(this, (_, request) =>
            Handle(request, token => CreateAsync(request.Title, token)));
        messenger.Register<InitializePowerShellRequest>(this, (_, request) =>
            Handle(request, token => InitializeAsync(request.TerminalTitle, token)));
        messenger.Register<ExecutePowerShellCommandRequest>(this, (_, request) =>
            Handle(request, token => ExecuteAsync(request.TerminalTitle, request.Command, request.TimeoutMs, token)));
        messenger.Register<ExecutePowerShellScriptRequest>(this, (_, request) =>
            Handle(request, token => ScriptAsync(request, token)));
        messenger.Register<GetTerminalLastLineRequest>(this, (_, request) =>
            Handle(request, token => LastLineAsync(request.TerminalTitle, token)));
    }

    /// <summary>
    /// The disposed check and the registration share one lock with DisposeAsync, so any request
    /// accepted here is in the snapshot that DisposeCoreAsync waits on.
    /// </summary>
    private void Handle<T>(AsyncRequestBase<T> request, Func<CancellationToken, Task<T>> action) where T : class, new()
    {
        TaskCompletionSource completion;
        lock (_gate)
        {
            if (_disposed)
            {
                request.SetError("PowerShell workspace is closing.");
                return;
            }
            // Asynchronous continuations keep disposal's Task.WhenAll from resuming inline inside
            // CompleteAsync's finally block.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _requests.Add(completion.Task);
        }
        _ = CompleteAsync(request, action, completion);
    }

    private async Task CompleteAsync<T>(AsyncRequestBase<T> request, Func<CancellationToken, Task<T>> action,
        TaskCompletionSource completion) where T : class, new()
    {
        // Cancellation is reported with a fixed message; any other exception, including the
        // TimeoutException thrown by the actions, is reported by its message.
        try { request.SetResponse(await action(_lifetime.Token).ConfigureAwait(false)); }
        catch (OperationCanceledException)
        { request.SetError("PowerShell request was cancelled or the workspace is closing."); }
        catch (Exception error) { request.SetError(error.Message); }
        finally
        {
            // The task is removed from the set before it completes, so a snapshot taken later
            // never contains it.
            lock (_gate) { _requests.Remove(completion.Task); }
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// First snapshots the terminal documents in one UI call, then queries them concurrently, each
    /// in its own UI call. Each query re-checks IsLive because the document may close in between;
    /// closed ones yield null and are dropped. IsReadyAsync is consulted only when both
    /// initialization flags are true.
    /// </summary>
    private async Task<PowerShellListResult> ListAsync(CancellationToken token)
    {
        var terminals = await OnUiAsync(() => _documents().Where(IsTerminal).ToArray(), token).ConfigureAwait(false);
        var result = new PowerShellListResult();
        foreach (var item in await Task.WhenAll(terminals.Select(document =>
        {
            var terminal = (PowerShellTerminalVM)document.Source;
            return OnUiAsync(async () =>
            {
                if (!IsLive(document))
                    return null;
                var ready = terminal is { IsInitialized: true, IsMarkerInitialized: true } && await terminal.IsReadyAsync();
                return new PowerShellTerminalInfo
                {
                    Title = terminal.Title,
                    Marker = terminal.SessionMarker,
                    IsReady = ready,
                    IsMarkerInitialized = terminal.IsMarkerInitialized
                };
            }, token);
        })).ConfigureAwait(false))
            if (item != null) result.Terminals.Add(item);
        return result;
    }

    /// <summary>
    /// Support check and creation happen in one UI call, then the marker is polled, all under a
    /// single 12 second budget. The exception filter turns cancellation that did not come from the
    /// lifetime token into a TimeoutException. Shutdown cancellation propagates unchanged.
    /// </summary>
    private async Task<CreatePowerShellTerminalResult> CreateAsync(string title, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(StartupTimeout);
        try
        {
            var document = await OnUiAsync(() =>
            {
                if (!_supported()) throw new PlatformNotSupportedException("PowerShell terminals are not supported on this platform.");
                return _create(title) ?? throw new InvalidOperationException("Could not create the PowerShell terminal.");
            }, timeout.Token).ConfigureAwait(false);
            await WaitForMarkerAsync(document, timeout.Token).ConfigureAwait(false);
            return await OnUiAsync(() =>
            {
                var terminal = RequireLive(document);
                return new CreatePowerShellTerminalResult
                {
                    Title = terminal.Title,
                    IsInitialized = terminal.IsInitialized,
                    IsMarkerInitialized = terminal.IsMarkerInitialized,
                    Marker = terminal.SessionMarker
                };
            }, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new TimeoutException("Terminal marker initialization timeout."); }
    }

    private async Task<InitializePowerShellResult> InitializeAsync(string title, CancellationToken token)
    {
        // The lookup runs before the 12 second budget starts and is bounded only by the lifetime
        // token.
        var document = await FindAsync(title, token).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(StartupTimeout);
        try
        {
            await WaitForMarkerAsync(document, timeout.Token).ConfigureAwait(false);
            return await OnUiAsync(() => new InitializePowerShellResult
            {
                Marker = RequireLive(document).SessionMarker
            }, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new TimeoutException("Terminal marker initialization timeout."); }
    }

    /// <summary>
    /// RequireLive throws as soon as the document closes or is no longer initialized, so the loop
    /// fails immediately rather than waiting out the timeout.
    /// </summary>
    private async Task WaitForMarkerAsync(WorkspaceDocumentVM document, CancellationToken token)
    {
        while (!await OnUiAsync(() => RequireLive(document).IsMarkerInitialized, token).ConfigureAwait(false))
            await Task.Delay(40, token).ConfigureAwait(false);
    }

    /// <summary>
    /// ScriptAsync passes gateAlreadyHeld and expectedDocument because it already holds this
    /// terminal's semaphore and has resolved the document. One budget covers queueing, readiness,
    /// submission and output. For example, with timeoutMs 5000 and 3 s spent waiting on the
    /// semaphore, only 2 s remain.
    /// </summary>
    private async Task<PowerShellCommandResult> ExecuteAsync(
        string title,
        string command,
        int timeoutMs,
        CancellationToken token,
        bool gateAlreadyHeld = false,
        WorkspaceDocumentVM? expectedDocument = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs), "Command timeout must be positive.");
        var document = expectedDocument ?? await FindAsync(title, token).ConfigureAwait(false);
        var terminal = (PowerShellTerminalVM)document.Source;
        var semaphore = GetTerminalGate(terminal);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(timeoutMs);
        var entered = false;
        var submitted = false;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Wait without a lock on Avalonia's UI thread. The semaphore also
            // queues scripts targeting the same terminal instance.
            if (!gateAlreadyHeld)
            {
                await semaphore.WaitAsync(timeout.Token).ConfigureAwait(false);
                entered = true;
            }
            // The first wait keeps the command from being sent to a busy terminal; the second
            // wait, after submission, waits for that command to finish before its output is read.
            await WaitReadyAsync(document, timeout.Token).ConfigureAwait(false);
            await OnUiAsync(() =>
            {
                if (!RequireLive(document).TryExecuteCommand(command, out var error))
                    throw new InvalidOperationException(error);
                // Set inside the UI call that submits, so the catch block knows whether a command
                // may still be running.
                submitted = true;
                return true;
            }, timeout.Token).ConfigureAwait(false);
            await WaitReadyAsync(document, timeout.Token).ConfigureAwait(false);
            var output = await OnUiAsync(() => RequireLive(document).GetLastCommandOutput(), timeout.Token)
                .ConfigureAwait(false);
            return new PowerShellCommandResult { Output = output, ExecutionTimeMs = clock.Elapsed.TotalMilliseconds };
        }
        catch (OperationCanceledException)
        {
            // An interrupt is sent only if a command was actually submitted. Cancellation from the
            // caller is rethrown as is; otherwise the timeout is reported, with a message that
            // depends on whether anything was sent.
            if (submitted) await InterruptAsync(document).ConfigureAwait(false);
            if (token.IsCancellationRequested) throw;
            throw new TimeoutException(submitted
                ? "Command execution timeout. The terminal must become ready before another command can run."
                : "Terminal remained busy; no command was sent.");
        }
        finally { if (entered) semaphore.Release(); }
    }

    /// <summary>
    /// Unlike WaitForMarkerAsync, a missing marker here is an error rather than something to wait
    /// for.
    /// </summary>
    private async Task WaitReadyAsync(WorkspaceDocumentVM document, CancellationToken token)
    {
        while (!await OnUiAsync(async () =>
        {
            var terminal = RequireLive(document);
            if (!terminal.IsMarkerInitialized)
                throw new InvalidOperationException("Terminal not initialized. Please initialize first.");
            return await terminal.IsReadyAsync();
        }, token).ConfigureAwait(false))
            await Task.Delay(40, token).ConfigureAwait(false);
    }

    private async Task<PowerShellScriptResult> ScriptAsync(ExecutePowerShellScriptRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request.Script);
        // Links workspace shutdown with the caller's own token for the request.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, request.CancellationToken);
        var result = new PowerShellScriptResult();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Splitting on newline and trimming also strips carriage returns. For example,
        // "a\r\n\r\nb" splits into "a\r", "\r" and "b", trims to "a", "" and "b", and runs "a"
        // then "b".
        var commands = request.Script.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.Length != 0).ToArray();
        SemaphoreSlim? semaphore = null;
        var entered = false;
        try
        {
            // Validation sits inside the try, so a bad timeout is reported in the result instead
            // of as a request error.
            if (request.TimeoutPerCommand <= 0) throw new ArgumentOutOfRangeException(nameof(request.TimeoutPerCommand));
            var document = await FindAsync(request.TerminalTitle, cancellation.Token).ConfigureAwait(false);
            semaphore = GetTerminalGate((PowerShellTerminalVM)document.Source);
            // This timeout bounds only the wait for the semaphore; each command then gets its own
            // full TimeoutPerCommand inside ExecuteAsync.
            using (var queued = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token))
            {
                queued.CancelAfter(request.TimeoutPerCommand);
                await semaphore.WaitAsync(queued.Token).ConfigureAwait(false);
                entered = true;
            }
            // The semaphore stays held for the whole loop, so no other command or script can
            // interleave with this one. The first failure records an entry and stops the remaining
            // lines.
            foreach (var command in commands)
            {
                try
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    var commandResult = await ExecuteAsync(
                        request.TerminalTitle, command, request.TimeoutPerCommand, cancellation.Token, true, document)
                        .ConfigureAwait(false);
                    result.Results.Add(new CommandExecutionResult
                    {
                        Command = command,
                        Output = commandResult.Output,
                        Success = true,
                        ExecutionTimeMs = commandResult.ExecutionTimeMs
                    });
                }
                catch (Exception error)
                {
                    Fail(error, command);
                    break;
                }
            }
        }
        catch (Exception error) { Fail(error, commands.FirstOrDefault() ?? string.Empty); }
        finally { if (entered) semaphore!.Release(); }
        // Total time includes the time spent waiting for the semaphore.
        result.TotalExecutionTimeMs = clock.Elapsed.TotalMilliseconds;
        return result;

        // ExecuteAsync turns its own timeouts into TimeoutException, so an
        // OperationCanceledException with no linked cancellation can only come from the queued
        // semaphore wait.
        void Fail(Exception error, string command)
        {
            result.Success = false;
            result.ErrorMessage = error is OperationCanceledException
                ? cancellation.IsCancellationRequested ? "Cancelled by user or workspace shutdown." : "Terminal remained busy; no command was sent."
                : error.Message;
            result.Results.Add(new CommandExecutionResult { Command = command, Output = result.ErrorMessage, Success = false });
        }
    }

    /// <summary>
    /// Writes the Ctrl+C control character to the terminal's PTY through the default messenger, not
    /// _messenger. It takes no token, so it still runs after cancellation. Exceptions are swallowed
    /// so that the caller's original exception is the one reported.
    /// </summary>
    private async Task InterruptAsync(WorkspaceDocumentVM document)
    {
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (IsLive(document) && document.Source is PowerShellTerminalVM terminal && terminal.IsInitialized)
                    WeakReferenceMessenger.Default.Send(new PtyInputMessage(terminal.Title, "\u0003"));
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// First trims trailing line breaks, then scans back to the previous line break. For example,
    /// "a\r\nb\r\n" has length 6: end drops to 4, start stops at 3, and the result is "b". An empty
    /// transcript gives an empty string.
    /// </summary>
    private async Task<TerminalLastLineResult> LastLineAsync(string title, CancellationToken token)
    {
        return await OnUiAsync(() =>
        {
            var transcript = Find(title).Transcript;
            var end = transcript.Length;
            while (end > 0 && transcript[end - 1] is '\n' or '\r') end--;
            var start = end;
            while (start > 0 && transcript[start - 1] is not ('\r' or '\n')) start--;
            return new TerminalLastLineResult
            {
                LastLine = transcript[start..end]
            };
        }, token).ConfigureAwait(false);
    }

    private Task<WorkspaceDocumentVM> FindAsync(string title, CancellationToken token)
        => OnUiAsync(() => Find(title), token);

    /// <summary>
    /// Exactly one match is required; duplicate titles are an error rather than a pick.
    /// </summary>
    private WorkspaceDocumentVM Find(string title)
    {
        var matches = _documents().Where(document => IsTerminal(document) &&
            ((PowerShellTerminalVM)document.Source).Title == title).ToArray();
        if (matches.Length != 1)
            throw new InvalidOperationException(matches.Length == 0
                ? $"Terminal '{title}' not found."
                : $"Terminal '{title}' is ambiguous.");
        return matches[0];
    }

    private static bool IsTerminal(WorkspaceDocumentVM document) =>
        !document.IsDisposed && document.Source is PowerShellTerminalVM;

    /// <summary>
    /// Besides the disposed check, the document must still be in the current list by reference, so
    /// removed documents fail.
    /// </summary>
    private bool IsLive(WorkspaceDocumentVM document) =>
        IsTerminal(document) && _documents().Any(candidate => ReferenceEquals(candidate, document));

    private PowerShellTerminalVM RequireLive(WorkspaceDocumentVM document)
    {
        // Also requires IsInitialized, so a closed terminal and a stopped process raise the same
        // error.
        if (!IsLive(document) || document.Source is not PowerShellTerminalVM { IsInitialized: true } terminal)
            throw new InvalidOperationException("PowerShell terminal was closed or its process is not running.");
        return terminal;
    }

    private SemaphoreSlim GetTerminalGate(PowerShellTerminalVM terminal)
    {
        lock (_gate)
            return _terminals.GetValue(terminal, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// The token is checked only when the delegate starts on the UI thread; cancellation during the
    /// action itself is not observed.
    /// </summary>
    private async Task<T> OnUiAsync<T>(Func<T> action, CancellationToken token)
    {
        T result = default!;
        await _dispatcher.InvokeAsync(() => { token.ThrowIfCancellationRequested(); result = action(); return Task.CompletedTask; })
            .ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Used where the UI-side work itself awaits, as with terminal.IsReadyAsync.
    /// </summary>
    private async Task<T> OnUiAsync<T>(Func<Task<T>> action, CancellationToken token)
    {
        T result = default!;
        await _dispatcher.InvokeAsync(async () => { token.ThrowIfCancellationRequested(); result = await action(); }).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Can be called repeatedly: the first call creates the completion, and every call returns that
    /// same task. Unregistering and cancelling happen outside the lock.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? first = null;
        Task completion;
        lock (_gate)
        {
            if (_disposeTask == null)
            {
                _disposed = true;
                first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = first.Task;
            }
            completion = _disposeTask;
        }
        if (first != null)
        {
            _messenger.UnregisterAll(this);
            _lifetime.Cancel();
            _ = DisposeCoreAsync(first);
        }
        return new ValueTask(completion);
    }

    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            Task[] requests;
            // No request can be added after _disposed was set, so this snapshot is complete.
            lock (_gate) requests = _requests.ToArray();
            await Task.WhenAll(requests).ConfigureAwait(false);
            // Semaphores are disposed only after every request has finished, so no Release can
            // reach a disposed semaphore.
            foreach (var item in _terminals) item.Value.Dispose();
            _terminals.Clear();
            _lifetime.Dispose();
            completion.TrySetResult();
        }
        catch (Exception error)
        {
            completion.TrySetException(error);
        }
    }
}
