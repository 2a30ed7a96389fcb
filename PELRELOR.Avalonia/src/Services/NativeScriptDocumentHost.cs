/*
 * Hosts C# editor documents in an Actipro DockSite: one shared editor plus one editor per
 * LocalDataSenderVM at a time, each tracked by an Entry whose Open task every caller awaits.
 * Opening runs on the UI thread. A repeat request activates the live document, or joins an open
 * that is still pending, or else starts CompleteOpenAsync, which builds the view through the
 * injected factory, wraps it in a DocumentWindow and docks it. Close requests, dock-site events,
 * failed opens and disposal all end in Retire, which drops the entry from lookup at once and posts
 * the teardown of window and view. Disposal cancels the shared token, waits for pending opens,
 * then retires every entry.
 */
using System.Diagnostics.CodeAnalysis;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Views;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Services;

internal sealed class NativeScriptDocumentHost : IAsyncDisposable
{
    private readonly DockSite _site;
    private readonly Func<CancellationToken, Task<NativeScriptCompilationView>> _create;
    private readonly Action<Exception> _report;
    /// <summary>
    /// Canceled only by disposal; its token goes to the view factory and view initialization, and
    /// is checked between every opening step.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Every entry not yet forgotten: entries still opening, live ones, and retired ones whose
    /// cleanup failed or whose Open task has not settled.
    /// </summary>
    private readonly List<Entry> _entries = [];
    private readonly Dictionary<LocalDataSenderVM, Entry> _senderEntries = new();
    /// <summary>
    /// Entry for the shared editor that has no sender; null when none is open or it has been
    /// retired.
    /// </summary>
    private Entry? _current;
    /// <summary>
    /// Set before cancellation so any open that starts during or after disposal fails with
    /// ObjectDisposedException.
    /// </summary>
    private bool _disposing;
    private Task? _disposeTask;

    public NativeScriptDocumentHost(
        DockSite site,
        Func<CancellationToken, Task<NativeScriptCompilationView>> create,
        Action<Exception> report)
    {
        _site = site ?? throw new ArgumentNullException(nameof(site));
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        // Both handlers are removed in CompleteDisposeAsync, after every entry has been retired.
        _site.WindowsClosed += OnWindowsClosed;
        _site.WindowUnregistered += OnWindowUnregistered;
    }

    public Task<DocumentWindow> OpenAsync(CancellationToken cancellationToken = default)
    {
        // All entry state is touched only on the UI thread, so calls from other threads are
        // marshalled there.
        return Dispatcher.UIThread.CheckAccess()
            ? OpenOnUiThread(cancellationToken)
            : Dispatcher.UIThread.InvokeAsync(() => OpenOnUiThread(cancellationToken));
    }

    public Task<DocumentWindow> OpenSenderAsync(
        LocalDataSenderVM sender,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sender);
        return Dispatcher.UIThread.CheckAccess()
            ? OpenOnUiThread(cancellationToken, sender)
            : Dispatcher.UIThread.InvokeAsync(() => OpenOnUiThread(cancellationToken, sender));
    }

    private Task<DocumentWindow> OpenOnUiThread(CancellationToken cancellationToken,
        LocalDataSenderVM? sender = null)
    {
        if (_disposing)
        {
            return Task.FromException<DocumentWindow>(new ObjectDisposedException(nameof(NativeScriptDocumentHost)));
        }
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<DocumentWindow>(cancellationToken);
        }

        // A null sender selects the shared editor; otherwise the sender's own entry, if one is
        // registered.
        var entry = sender is null ? _current : _senderEntries.GetValueOrDefault(sender);
        // An entry still opening skips this block, and its pending Open task is handed to this
        // caller as well, so concurrent requests share one open.
        if (entry is not null && entry.Open.Task.IsCompletedSuccessfully)
        {
            var existing = entry.Document;
            // The window was closed or torn down without this host being told yet, so the stale
            // entry is retired and a fresh one is built below.
            if (existing is null || !existing.IsOpen)
            {
                Retire(entry);
                entry = null;
            }
            else
            {
                try
                {
                    existing.Activate();
                    // Activation can raise docking events that retire the entry or begin disposal;
                    // this check turns that into a failure instead of returning a dead document.
                    ThrowIfOpeningEnded(entry);
                }
                catch (Exception error)
                {
                    return Task.FromException<DocumentWindow>(error);
                }
            }
        }
        if (entry is null)
        {
            entry = new Entry(sender);
            _entries.Add(entry);
            if (sender is null)
            {
                _current = entry;
            }
            else
            {
                _senderEntries.Add(sender, entry);
            }
            // Not awaited: CompleteOpenAsync catches every exception and reports the outcome only
            // through entry.Open.
            _ = CompleteOpenAsync(entry);
        }

        // WaitAsync lets this caller stop waiting without aborting the shared open that other
        // callers may be awaiting; only _closing cancels the open itself.
        return cancellationToken.CanBeCanceled
            ? entry.Open.Task.WaitAsync(cancellationToken)
            : entry.Open.Task;
    }

    private async Task CompleteOpenAsync(Entry entry)
    {
        try
        {
            // The factory receives the host's closing token rather than the caller's, because the
            // open outlives any single caller.
            var view = await _create(_closing.Token)
                       ?? throw new InvalidOperationException(Strings.Desk_CSharpEditorFactoryReturnedNoView);
            // Stored before the next check so a retirement that happens during creation still
            // disposes this view.
            entry.View = view;
            ThrowIfOpeningEnded(entry);
            if (entry.Sender is { } sender)
            {
                entry.View.ConfigureSender(sender);
            }
            await entry.View.InitializeAsync(_closing.Token);
            ThrowIfOpeningEnded(entry);

            var document = new DocumentWindow
            {
                Title = entry.Sender is null
                    ? Strings.Desk_CSharpEditorTitle
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Strings.Desk_CSharpPreprocessingTitle,
                        entry.Sender.Common.Title),
                Description = entry.Sender is null
                    ? Strings.Desk_CSharpEditorDescription
                    : Strings.Desk_CSharpPreprocessingDescription,
                SerializationId = "utility-csharp-editor-" + Guid.NewGuid().ToString("N"),
                CanSerialize = false,
                CanFloat = true,
                Content = entry.View
            };
            entry.Document = document;
            // The delegate is kept on the entry so Retire can unsubscribe exactly this handler.
            entry.CloseRequested = (_, _) => RequestClose(entry);
            entry.View.CloseRequested += entry.CloseRequested;
            // Each docking call below can fire WindowsClosed or WindowUnregistered and retire the
            // entry, so the state is checked after every call.
            _site.DocumentWindows.Add(document);
            ThrowIfOpeningEnded(entry);
            document.Open();
            ThrowIfOpeningEnded(entry);
            document.MoveToMdi(_site.PrimaryDockHost);
            ThrowIfOpeningEnded(entry);
            document.Activate();
            ThrowIfOpeningEnded(entry);
            entry.Open.TrySetResult(document);
        }
        catch (Exception error)
        {
            // If cleanup also fails, the caller sees both errors together in one
            // AggregateException.
            Exception failure = error;
            try
            {
                await Retire(entry);
            }
            catch (Exception cleanupError)
            {
                failure = new AggregateException(Strings.Desk_CSharpEditorOpenAndCleanupFailed, error, cleanupError);
            }
            // Only a bare cancellation, which comes from disposal, ends as a canceled Open; a
            // failure combined with a cleanup error always faults it.
            if (failure is OperationCanceledException canceled)
            {
                entry.Open.TrySetCanceled(canceled.CancellationToken);
            }
            else
            {
                entry.Open.TrySetException(failure);
                // Reading Exception marks the fault as observed, so no unobserved-task exception
                // is raised when no caller awaits this Open.
                _ = entry.Open.Task.Exception;
            }
            // Needed here because the call inside CompleteRetirementAsync ran while Open was still
            // pending and so kept the entry.
            ForgetCompletedRetirement(entry);
        }
    }

    /// <summary>
    /// Disposal surfaces as OperationCanceledException and retirement as InvalidOperationException,
    /// which decides how CompleteOpenAsync ends the Open task.
    /// </summary>
    private void ThrowIfOpeningEnded(Entry entry)
    {
        _closing.Token.ThrowIfCancellationRequested();
        if (entry.Retirement is not null)
        {
            throw new InvalidOperationException(Strings.Desk_CSharpEditorClosedWhileOpening);
        }
    }

    /// <summary>
    /// Handler for the view's CloseRequested event; a retired entry has already unsubscribed, and
    /// the check also guards repeat calls.
    /// </summary>
    private void RequestClose(Entry entry)
    {
        if (entry.Retirement is not null)
        {
            return;
        }
        try
        {
            var document = entry.Document;
            // A document that never opened or is already closed is retired directly; if Close
            // returns false the window stays open and the entry is kept.
            if (document is not { IsOpen: true } || document.Close())
            {
                Retire(entry);
            }
        }
        catch (Exception error)
        {
            // Runs as an event handler, so failures are reported rather than thrown.
            Report(error);
        }
    }

    private void OnWindowsClosed(object? sender, DockingWindowsEventArgs args)
    {
        // A snapshot of the list is iterated, so entries can be retired or removed while the loop
        // runs.
        foreach (var entry in _entries.ToArray())
        {
            // Only windows that are both in the closed set and now report IsOpen false are
            // retired.
            if (entry.Document is { IsOpen: false } document && args.Windows.Contains(document))
            {
                Retire(entry);
            }
        }
    }

    private void OnWindowUnregistered(object? sender, DockingWindowEventArgs args)
    {
        foreach (var entry in _entries.ToArray())
        {
            if (ReferenceEquals(entry.Document, args.Window))
            {
                Retire(entry);
            }
        }
    }

    /// <summary>
    /// Idempotent: a second call returns the first retirement's task. Lookups are cleared at once
    /// so the next open builds a fresh entry, while the teardown is posted to run later on the UI
    /// thread instead of inside the caller, which may be a docking event handler.
    /// </summary>
    private Task Retire(Entry entry)
    {
        if (entry.Retirement is not null)
        {
            return entry.Retirement.Task;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        entry.Retirement = completion;
        if (ReferenceEquals(_current, entry))
        {
            _current = null;
        }
        // The sender mapping is removed only if it still points at this entry, so a newer entry
        // for the same sender is left alone.
        if (entry.Sender is { } sender && ReferenceEquals(_senderEntries.GetValueOrDefault(sender), entry))
        {
            _senderEntries.Remove(sender);
        }
        if (entry.View is not null && entry.CloseRequested is not null)
        {
            entry.View.CloseRequested -= entry.CloseRequested;
        }
        entry.CloseRequested = null;

        Dispatcher.UIThread.Post(
            () => _ = CompleteRetirementAsync(entry, completion));
        return completion.Task;
    }

    /// <summary>
    /// Each teardown step has its own try, so one failing step does not skip the rest; all errors
    /// are gathered.
    /// </summary>
    private async Task CompleteRetirementAsync(Entry entry, TaskCompletionSource completion)
    {
        List<Exception> errors = [];
        DocumentWindow? document = entry.Document;
        NativeScriptCompilationView? view = entry.View;
        try
        {
            if (document is not null)
            {
                try { document.Destroy(); }
                catch (Exception error) { errors.Add(error); }
                try
                {
                    if (_site.DocumentWindows.Contains(document))
                    {
                        _site.DocumentWindows.Remove(document);
                    }
                }
                catch (Exception error) { errors.Add(error); }
                try { document.Content = null; }
                catch (Exception error) { errors.Add(error); }
            }
            if (view is not null)
            {
                try { await view.DisposeAsync(); }
                catch (Exception error) { errors.Add(error); }
            }
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        finally
        {
            // Cleared even after failures, so no later path touches a half-destroyed window or
            // view.
            entry.View = null;
            entry.Document = null;
        }

        if (errors.Count == 0)
        {
            completion.TrySetResult();
            ForgetCompletedRetirement(entry);
        }
        else
        {
            var failure = new AggregateException(Strings.Desk_CSharpEditorCleanupFailed, errors);
            Report(failure);
            completion.TrySetException(failure);
            _ = completion.Task.Exception;
        }
    }

    private void ForgetCompletedRetirement(Entry entry)
    {
        // An entry is dropped only when its Open has settled and its retirement succeeded;
        // disposal still clears the rest.
        if (entry.Open.Task.IsCompleted && entry.Retirement?.Task.IsCompletedSuccessfully == true)
        {
            _entries.Remove(entry);
        }
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(Dispatcher.UIThread.CheckAccess()
            ? DisposeOnUiThread()
            : Dispatcher.UIThread.InvokeAsync(DisposeOnUiThread));
    }

    /// <summary>
    /// Repeat calls return the first dispose task.
    /// </summary>
    private Task DisposeOnUiThread()
    {
        if (_disposeTask is not null)
        {
            return _disposeTask;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _disposing = true;
        var errors = new List<Exception>();
        try
        {
            // Cancel runs registered callbacks inline and can throw their exceptions, which are
            // collected and not allowed to stop disposal.
            _closing.Cancel();
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        _ = CompleteDisposeAsync(completion, errors);
        return _disposeTask;
    }

    private async Task CompleteDisposeAsync(TaskCompletionSource completion, List<Exception> errors)
    {
        try
        {
            // Every open is first allowed to settle, so nothing is mid-construction when it is
            // retired; open failures are ignored because they already live in each Open task.
            foreach (var entry in _entries.ToArray())
            {
                try { await entry.Open.Task; }
                catch { }
            }
            foreach (var entry in _entries.ToArray())
            {
                try { await Retire(entry); }
                catch (Exception error) { errors.Add(error); }
            }
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        finally
        {
            // Runs even if retiring failed, so the site never calls back into a disposed host.
            _site.WindowsClosed -= OnWindowsClosed;
            _site.WindowUnregistered -= OnWindowUnregistered;
            _closing.Dispose();
            _current = null;
            _senderEntries.Clear();
            _entries.Clear();
        }

        if (errors.Count == 0)
        {
            completion.TrySetResult();
        }
        else
        {
            completion.TrySetException(new AggregateException("C# 편집기 종료 처리에 실패했습니다.", errors));
            _ = completion.Task.Exception;
        }
    }

    /// <summary>
    /// Failures of the report callback are swallowed, so event handlers and cleanup paths cannot
    /// throw from here.
    /// </summary>
    private void Report(Exception error)
    {
        try { _report(error); }
        catch { }
    }

    /// <summary>
    /// State for one editor document; Open and Retirement both use RunContinuationsAsynchronously,
    /// so awaiters never run inline inside TrySet calls.
    /// </summary>
    private sealed class Entry
    {
        public Entry(LocalDataSenderVM? sender = null)
        {
            Sender = sender;
            Open = new TaskCompletionSource<DocumentWindow>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public LocalDataSenderVM? Sender { get; }
        public TaskCompletionSource<DocumentWindow> Open { get; }
        public NativeScriptCompilationView? View { get; set; }
        public DocumentWindow? Document { get; set; }
        public EventHandler? CloseRequested { get; set; }
        /// <summary>
        /// Non-null means the entry is retired; ThrowIfOpeningEnded and RequestClose rely on this
        /// marker.
        /// </summary>
        public TaskCompletionSource? Retirement { get; set; }
    }
}
