/*
 * Keeps at most one live TCP test document in a dock site. It builds the document through the
 * supplied factory on the UI thread and tears it down when it closes or when the host is disposed.
 * Each open attempt is an Entry that stays in _entries until both its open and its retirement have
 * finished, and _current points at the entry that open requests share. Open failures, close
 * requests, dock events and disposal all go through Retire, which detaches the view and posts the
 * teardown. ThrowIfOpeningEnded lets an open that is still running notice a retire or shutdown
 * between steps.
 */
using System.Linq;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia.Controls;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Views;

namespace PELRELOR.Avalonia.Services;

// 소유 문서는 항상 한 개이며, 열기 도중의 닫기와 종료를 포함한 모든 경로가 열기 결과와 정리 결과를 관찰한다.
internal sealed class NativeTcpTestDocumentHost : IAsyncDisposable
{
    /// <summary>
    /// Tracks one open attempt. Open completes once, with the shown document, a cancellation or a
    /// failure. Retirement is set only once, by Retire, so a non-null Retirement marks the entry as
    /// closed or closing.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiters of the open result from running inline
        /// inside the TrySetResult and TrySetException calls.
        /// </summary>
        public TaskCompletionSource<DocumentWindow> Open { get; } =
            new TaskCompletionSource<DocumentWindow>(TaskCreationOptions.RunContinuationsAsynchronously);
        public NativeTcpTestView? View { get; set; }
        public DocumentWindow? Document { get; set; }
        /// <summary>
        /// The handler is stored so Retire can unsubscribe the same delegate instance from the
        /// view.
        /// </summary>
        public EventHandler? CloseRequested { get; set; }
        public TaskCompletionSource? Retirement { get; set; }
    }

    private readonly DockSite _site;
    private readonly Func<CancellationToken, Task<NativeTcpTestView?>> _create;
    private readonly Action<Exception> _report;
    /// <summary>
    /// Cancelled on disposal. Its token flows into view creation and initialization and is checked
    /// by ThrowIfOpeningEnded.
    /// </summary>
    private readonly CancellationTokenSource _closing = new CancellationTokenSource();
    /// <summary>
    /// Entries stay here until ForgetCompleted sees both of their tasks finished. An entry whose
    /// teardown failed stays until disposal, where Retire hands back the same faulted task.
    /// </summary>
    private readonly List<Entry> _entries = new List<Entry>();
    /// <summary>
    /// The entry that overlapping OpenAsync calls share. Retire clears it, so the next request
    /// builds a fresh entry.
    /// </summary>
    private Entry? _current;
    private bool _disposing;
    private Task? _disposeTask;

    public NativeTcpTestDocumentHost(
        DockSite site,
        Func<CancellationToken, Task<NativeTcpTestView?>> create,
        Action<Exception> report)
    {
        _site = site ?? throw new ArgumentNullException(nameof(site));
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        // These dock events let a document that the dock site itself closes or removes retire its
        // entry. They are unsubscribed only at the end of disposal.
        site.WindowsClosed += WindowsClosed;
        site.WindowUnregistered += WindowUnregistered;
    }

    /// <summary>
    /// All state is touched only on the UI thread, so calls from other threads are marshalled there
    /// and get back the shared open result.
    /// </summary>
    public Task<DocumentWindow> OpenAsync(CancellationToken cancellationToken = default)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return Dispatcher.UIThread.InvokeAsync(() => OpenOnUiThread(cancellationToken));
        }
        return OpenOnUiThread(cancellationToken);
    }

    private Task<DocumentWindow> OpenOnUiThread(CancellationToken cancellationToken)
    {
        if (_disposing)
        {
            return Task.FromException<DocumentWindow>(new ObjectDisposedException(nameof(NativeTcpTestDocumentHost)));
        }
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<DocumentWindow>(cancellationToken);
        }
        // A document opened earlier is reused while it is still open, and a closed or missing one
        // is retired and replaced below. An entry whose open is still running is left alone and
        // its task is returned, so overlapping requests share one build.
        if (_current is { Open.Task.IsCompletedSuccessfully: true } existing)
        {
            var document = existing.Document;
            if (document is null || !document.IsOpen)
            {
                Retire(existing);
                _current = null;
            }
            else
            {
                try
                {
                    document.Activate(true);
                    // Activation can raise dock events that retire this entry. The check turns
                    // that into a failed result instead of handing out a document that is going
                    // away.
                    ThrowIfOpeningEnded(existing);
                }
                catch (Exception error)
                {
                    // 표시만 실패했을 때 소유 문서와 View는 다음 열기 요청에 남아 있다.
                    return Task.FromException<DocumentWindow>(error);
                }
            }
        }
        if (_current is null)
        {
            _current = new Entry();
            _entries.Add(_current);
            // Not awaited: CompleteOpenAsync catches everything and reports its outcome only
            // through the Open completion.
            _ = CompleteOpenAsync(_current);
        }
        // On cancellation, WaitAsync only ends this caller's wait. The shared open keeps running
        // for other callers.
        return cancellationToken.CanBeCanceled
            ? _current.Open.Task.WaitAsync(cancellationToken)
            : _current.Open.Task;
    }

    private async Task CompleteOpenAsync(Entry entry)
    {
        try
        {
            // The host token is passed instead of the caller's, so one caller's cancellation
            // cannot abort a document that others are waiting for. Only disposal cancels the
            // build.
            var view = await _create(_closing.Token);
            if (view is null)
            {
                throw new InvalidOperationException(Strings.Desk_TcpTestFactoryReturnedNoView);
            }
            entry.View = view;
            // View is assigned before the check, so a retire from this point on also disposes the
            // view.
            ThrowIfOpeningEnded(entry);
            await entry.View.InitializeAsync(_closing.Token);
            ThrowIfOpeningEnded(entry);
            var document = new DocumentWindow
            {
                Title = Strings.Desk_TcpTestTitle,
                Description = Strings.Desk_TcpTestDescription,
                SerializationId = "utility-tcp-test-" + Guid.NewGuid().ToString("N"),
                CanSerialize = false,
                CanFloat = true,
                Content = entry.View
            };
            entry.Document = document;
            // When the view asks to close, the request goes through RequestClose, which lets the
            // document veto it through Close.
            entry.CloseRequested = (_, _) => RequestClose(entry);
            entry.View.CloseRequested += entry.CloseRequested;
            // The document is added to the site before Open. Each later step is followed by a
            // check because Open, MoveToMdi and Activate can raise dock events that retire the
            // entry partway through.
            _site.DocumentWindows.Add(document);
            ThrowIfOpeningEnded(entry);
            document.Open();
            ThrowIfOpeningEnded(entry);
            document.MoveToMdi(_site.PrimaryDockHost);
            ThrowIfOpeningEnded(entry);
            document.Activate(true);
            ThrowIfOpeningEnded(entry);
            entry.Open.TrySetResult(document);
        }
        catch (Exception error)
        {
            // Any failure retires the entry, including a disposal cancellation or a
            // ThrowIfOpeningEnded error. If the teardown also fails, both errors are wrapped, so a
            // cancellation then shows up as an AggregateException rather than a cancelled task.
            var failure = error;
            try
            {
                // Awaiting here means the view and document are gone before callers see the open
                // fail. If a dock event already retired the entry, this awaits that same teardown.
                await Retire(entry);
            }
            catch (Exception cleanupError)
            {
                failure = new AggregateException(Strings.Desk_TcpTestOpenAndCleanupFailed, error, cleanupError);
            }
            if (failure is OperationCanceledException canceled)
            {
                entry.Open.TrySetCanceled(canceled.CancellationToken);
            }
            else
            {
                entry.Open.TrySetException(failure);
                // Reading Exception marks the fault as observed, so an open that nobody awaits
                // does not raise TaskScheduler.UnobservedTaskException.
                _ = entry.Open.Task.Exception;
            }
            // Retirement has finished by this point, so after a successful teardown the entry
            // leaves _entries here.
            ForgetCompleted(entry);
        }
    }

    /// <summary>
    /// Throws OperationCanceledException once disposal starts and InvalidOperationException once
    /// the entry has been retired.
    /// </summary>
    private void ThrowIfOpeningEnded(Entry entry)
    {
        _closing.Token.ThrowIfCancellationRequested();
        if (entry.Retirement != null)
        {
            throw new InvalidOperationException(Strings.Desk_TcpTestClosedWhileOpening);
        }
    }

    /// <summary>
    /// An entry that is already retired is ignored. If Close returns false, the close was vetoed
    /// and the entry stays open. A missing or already closed document is retired directly.
    /// </summary>
    private void RequestClose(Entry entry)
    {
        if (entry.Retirement != null)
        {
            return;
        }
        try
        {
            var document = entry.Document;
            if (document is null || !document.IsOpen || document.Close())
            {
                Retire(entry);
            }
        }
        catch (Exception error)
        {
            // The error is reported rather than thrown because this runs inside the view's
            // CloseRequested event.
            Report(error);
        }
    }

    private void WindowsClosed(object? _, DockingWindowsEventArgs args)
    {
        foreach (var entry in _entries.ToArray())
        {
            var document = entry.Document;
            // Only entries whose document is in the closed set and is no longer open are retired.
            if (document != null && !document.IsOpen && args.Windows.Contains(document))
            {
                Retire(entry);
            }
        }
    }

    private void WindowUnregistered(object? _, DockingWindowEventArgs args)
    {
        foreach (var entry in _entries.ToArray())
        {
            // Compared by reference, so an entry whose Document is null (still being built, or
            // already torn down) never matches a window.
            if (entry.Document == args.Window)
            {
                Retire(entry);
            }
        }
    }

    /// <summary>
    /// A second call returns the first call's task, so a failed teardown is never retried. Setting
    /// Retirement and unhooking CloseRequested happen at once. Destroy, removal from the site and
    /// view disposal are posted to a later dispatcher turn, so they do not run inside the dock
    /// event or close request that called Retire.
    /// </summary>
    private Task Retire(Entry entry)
    {
        if (entry.Retirement != null)
        {
            return entry.Retirement.Task;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        entry.Retirement = completion;
        if (ReferenceEquals(_current, entry))
        {
            _current = null;
        }
        if (entry.View != null && entry.CloseRequested != null)
        {
            entry.View.CloseRequested -= entry.CloseRequested;
        }
        entry.CloseRequested = null;
        Dispatcher.UIThread.Post(() => _ = CompleteRetirementAsync(entry, completion));
        return completion.Task;
    }

    /// <summary>
    /// Each teardown step has its own try, so one failure does not skip the rest and every failure
    /// is collected. View and Document are cleared in all cases.
    /// </summary>
    private async Task CompleteRetirementAsync(Entry entry, TaskCompletionSource completion)
    {
        var failures = new List<Exception>();
        try
        {
            if (entry.Document is { } document)
            {
                try
                {
                    document.Destroy();
                }
                catch (Exception error)
                {
                    failures.Add(error);
                }
                try
                {
                    if (_site.DocumentWindows.Contains(document))
                    {
                        _site.DocumentWindows.Remove(document);
                    }
                }
                catch (Exception error)
                {
                    failures.Add(error);
                }
                try
                {
                    // Clearing Content detaches the view from the document before the view is
                    // disposed.
                    document.Content = null;
                }
                catch (Exception error)
                {
                    failures.Add(error);
                }
            }
            if (entry.View is { } view)
            {
                try
                {
                    await view.DisposeAsync();
                }
                catch (Exception error)
                {
                    failures.Add(error);
                }
            }
        }
        catch (Exception error)
        {
            failures.Add(error);
        }
        finally
        {
            entry.View = null;
            entry.Document = null;
        }
        // Only a clean teardown lets the entry leave _entries. On failure the error is reported,
        // the retirement task faults, and the entry stays for disposal to collect.
        if (failures.Count == 0)
        {
            completion.TrySetResult();
            ForgetCompleted(entry);
        }
        else
        {
            var aggregate = new AggregateException(
                Strings.Desk_TcpTestCleanupFailed,
                failures);
            Report(aggregate);
            completion.TrySetException(aggregate);
            _ = completion.Task.Exception;
        }
    }

    /// <summary>
    /// Removes an entry only once its open has finished, with any outcome, and its retirement has
    /// succeeded. Both completion paths call this because either one may finish last.
    /// </summary>
    private void ForgetCompleted(Entry entry)
    {
        if (entry.Open.Task.IsCompleted && entry.Retirement?.Task.IsCompletedSuccessfully == true)
        {
            _entries.Remove(entry);
        }
    }

    /// <summary>
    /// Can be called from any thread. Repeated calls get the same task back through _disposeTask.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return new ValueTask(Dispatcher.UIThread.CheckAccess()
            ? DisposeOnUiThread()
            : Dispatcher.UIThread.InvokeAsync(DisposeOnUiThread));
    }

    private Task DisposeOnUiThread()
    {
        if (_disposeTask != null)
        {
            return _disposeTask;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        // Once _disposing is set, new open requests fail with ObjectDisposedException.
        _disposing = true;
        // closing.Token은 진행 중인 문서 생성을 취소한다. 열기가 끝난 항목을 모두 닫은 뒤 이벤트와 CTS를 정리한다.
        var failures = new List<Exception>();
        try { _closing.Cancel(); } catch (Exception error) { failures.Add(error); }
        _ = CompleteDisposeAsync(completion, failures);
        return _disposeTask;
    }

    private async Task CompleteDisposeAsync(
        TaskCompletionSource completion,
        List<Exception> failures)
    {
        try
        {
            // 열기 작업이 끝날 때까지 기다린 뒤에만 항목을 정리한다.
            foreach (var pending in _entries.ToArray())
            {
                // Open failures are ignored here because they were already delivered to the open
                // callers. Waiting first means each entry still being built has retired itself
                // before the sweep below.
                try { await pending.Open.Task; } catch { }
            }
            // Retires whatever is left, such as the shown document. An entry whose earlier
            // teardown failed adds its stored fault to the failures.
            foreach (var entry in _entries.ToArray())
            {
                try
                {
                    await Retire(entry);
                }
                catch (Exception error)
                {
                    failures.Add(error);
                }
            }
        }
        catch (Exception error)
        {
            failures.Add(error);
        }
        finally
        {
            // Runs even if the sweep throws, so the event handlers are removed and the token
            // source is disposed in every case.
            _site.WindowsClosed -= WindowsClosed;
            _site.WindowUnregistered -= WindowUnregistered;
            _closing.Dispose();
            _current = null;
            _entries.Clear();
        }
        if (failures.Count == 0)
        {
            completion.TrySetResult();
        }
        else
        {
            completion.TrySetException(new AggregateException("TCP 시험 종료 처리에 실패했습니다.", failures));
            _ = completion.Task.Exception;
        }
    }

    private void Report(Exception error)
    {
        try
        {
            _report(error);
        }
        catch
        {
        }
    }
}
