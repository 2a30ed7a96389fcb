/*
 * Coordinates the stopping of CoTrace sessions across application shutdown, account changes and
 * document retirement. Live sessions sit in a reference-identity set guarded by one lock, and
 * disposed host sessions are pruned on each Register, GetOwnedSessions and RetireAsync. Each
 * registered host session gets a start guard that calls CheckStart, so a shutdown flag or a
 * pending account change refuses new sessions. A one-slot semaphore serializes account changes,
 * and each change stops all owned sessions within ShutdownLimit before it runs. Retirement keeps
 * one shared task per document, which is replaced only after it faults.
 */
using PELRELOR.Contracts.Control;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.ViewModel;

/// <summary>
/// Owns serialized CoTrace settlement between application shutdown, account changes
/// and document retirement.
/// </summary>
public sealed class CoTraceOwnerRegistry
{
    /// <summary>
    /// One lock guards the shutdown flag, the account-change count, the owner set and the
    /// retirement map.
    /// </summary>
    readonly object _lifetime = new();
    readonly HashSet<IPelrelorCoTraceSession> _owners = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Entries are pruned only once the task has finished and the document's session is gone or
    /// disposed.
    /// </summary>
    readonly Dictionary<SerialPortCommDocumentVM, Task> _retirements = new(ReferenceEqualityComparer.Instance);
    readonly SemaphoreSlim _accountChangeGate = new(1, 1);
    bool _shutdownRequested;
    /// <summary>
    /// Counts account changes that have been entered but not finished, including ones still queued
    /// on the gate.
    /// </summary>
    int _accountChanges;

    public TimeSpan ShutdownLimit { get; set; } = TimeSpan.FromSeconds(5);
    public CoTraceStopTimeouts ShutdownTimeouts { get; set; } = CoTraceStopTimeouts.Shutdown;
    public bool IsShutdownRequested
    {
        get { lock (_lifetime) return _shutdownRequested; }
    }

    public void SetShutdownRequested(bool requested)
    {
        lock (_lifetime) _shutdownRequested = requested;
    }

    /// <summary>Returns a terminal result when a new CoTrace must not be created.</summary>
    public CoTraceResult? CheckStart(CoTraceHostSession requesting)
    {
        lock (_lifetime)
        {
            // Shutdown is checked first, so when both conditions apply the code is
            // application_closing.
            if (_shutdownRequested)
            {
                return new CoTraceResult(
                    "application_closing",
                    requesting.State.PortName,
                    "Application shutdown is preparing CoTrace closure. No new session was created.",
                    requesting.State);
            }

            if (_accountChanges > 0)
            {
                return new CoTraceResult(
                    "account_changing",
                    requesting.State.PortName,
                    "An account change is closing existing CoTrace sessions. No new session was created.",
                    requesting.State);
            }
        }

        // Null means the start is allowed.
        return null;
    }

    public void Register(IPelrelorCoTraceSession owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        lock (_lifetime)
        {
            TrimCompleted();
            if (owner is CoTraceHostSession engine && engine.IsDisposed) return;
            _owners.Add(owner);
            if (owner is CoTraceHostSession cotraceSession)
            {
                // The guard closes over this registry, so state is re-checked at each start
                // attempt rather than fixed at registration.
                cotraceSession.StartGuard = () => CheckStart(cotraceSession);
            }
        }
    }

    public IReadOnlyList<IPelrelorCoTraceSession> GetOwnedSessions()
    {
        lock (_lifetime)
        {
            TrimCompleted();
            // The copy is taken under the lock, so callers can enumerate it while other threads
            // register.
            return _owners.ToArray();
        }
    }

    public async Task StopOwnedSessionsAsync()
    {
        // Every owner is stopped in parallel, and a session registered after this snapshot is not
        // stopped.
        var tasks = GetOwnedSessions().Select(StopOwnerAsync).ToArray();
        try
        {
            // Only the wait is bounded, and on timeout the stop tasks keep running unobserved.
            // With the default 5 seconds and one stuck session, this returns after 5 seconds.
            await Task.WhenAll(tasks).WaitAsync(ShutdownLimit);
        }
        catch (TimeoutException)
        {
            // Shutdown still completes so a wedged device cannot keep the application open.
        }
    }

    async Task StopOwnerAsync(IPelrelorCoTraceSession owner)
    {
        try
        {
            if (owner is CoTraceHostSession engine)
                await engine.StopAsync(ShutdownTimeouts);
            else
                await owner.StopAsync();
        }
        catch (Exception)
        {
            // Never propagate a stop exception while the registry is closing.
        }
    }

    /// <summary>
    /// Shows the ending modal before stopping CoTrace, runs the account change,
    /// then releases the account-change serialization. New CoTrace sessions are
    /// refused while an account change is pending.
    /// </summary>
    public async Task RunAccountChangeAsync(Func<Task> changeAccount, Func<IDisposable?>? showEnding = null)
    {
        ArgumentNullException.ThrowIfNull(changeAccount);

        lock (_lifetime)
        {
            // The count rises before the gate is awaited, so starts are refused even while a
            // second change queues behind the first.
            _accountChanges++;
        }

        await _accountChangeGate.WaitAsync();
        try
        {
            IDisposable? ending = null;
            try { ending = showEnding?.Invoke(); }
            catch (Exception) { /* A blocked handler must not trap the auth change. */ }
            try
            {
                await StopOwnedSessionsAsync();
            }
            finally
            {
                // The modal closes even if stopping throws, and always before changeAccount runs.
                try { ending?.Dispose(); }
                catch (Exception) { /* The transition still owns account recovery. */ }
            }
            // If this throws, the finally still releases the gate and decrements the count, and
            // the exception reaches the caller.
            await changeAccount();
        }
        finally
        {
            _accountChangeGate.Release();
            lock (_lifetime)
            {
                _accountChanges--;
            }
        }
    }

    /// <summary>Starts exactly one detached retirement for the exact document.</summary>
    public Task RetireAsync(SerialPortCommDocumentVM document)
    {
        ArgumentNullException.ThrowIfNull(document);
        TaskCompletionSource? completion = null;
        Task task;
        lock (_lifetime)
        {
            TrimCompleted();
            // Tracking the document's live session lets a concurrent shutdown stop also cover it.
            if (document.ExistingCoTraceSession is { } session and not CoTraceHostSession { IsDisposed: true })
                _owners.Add(session);
            // A pending, succeeded or canceled task is reused, and only a faulted one is retried
            // with a fresh completion.
            if (!_retirements.TryGetValue(document, out task!) || task.IsFaulted)
            {
                // Awaiting callers' continuations do not run inline inside CompleteRetirementAsync
                // when the result is set.
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                task = completion.Task;
                _retirements[document] = task;
            }
        }

        if (completion is not null)
            _ = CompleteRetirementAsync(document, completion);
        return task;
    }

    static async Task CompleteRetirementAsync(SerialPortCommDocumentVM document, TaskCompletionSource completion)
    {
        try
        {
            await document.DisposeCoTraceAsync();
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }

    void TrimCompleted()
    {
        // Only disposed host sessions are pruned, and other owner types are never removed here.
        _owners.RemoveWhere(owner => owner is CoTraceHostSession { IsDisposed: true });
        foreach (var done in _retirements.Where(item => item.Value.IsCompleted
                     && item.Key.ExistingCoTraceSession is null or CoTraceHostSession { IsDisposed: true })
                     .Select(item => item.Key).ToArray())
            _retirements.Remove(done);
    }

    /// <summary>
    /// A document matches if its port is the same instance or has the same name ignoring case, so
    /// "com3" matches "COM3".
    /// </summary>
    public static IReadOnlyList<SerialDataDocumentVM> FindSerialDocuments(
        IEnumerable<DocumentVM> documents, ToolWindowViewModel.COMPortVM port)
        => documents.OfType<SerialDataDocumentVM>()
            .Where(document => document.PortVM is ToolWindowViewModel.COMPortVM owner
                && (ReferenceEquals(owner, port)
                    || StringComparer.OrdinalIgnoreCase.Equals(owner.PortName, port.PortName)))
            .ToArray();
}
