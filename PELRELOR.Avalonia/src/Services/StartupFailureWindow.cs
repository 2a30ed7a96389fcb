/*
 * A window whose close waits for an injected cleanup routine. Opening the window starts the
 * cleanup, and any close request is cancelled until that cleanup finishes; FinishCloseAsync then
 * closes the window again. If the cleanup failed, the requiresRetryAfterFailure callback decides
 * whether the next close starts the cleanup again or lets the window close anyway. Errors from the
 * cleanup, the closing handlers and the callbacks go to reportError, each exception instance at
 * most once.
 */
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

// 시작 실패를 보여 주는 창이다. 하나의 정리 Task를 창 열기와 창 닫기 양쪽에서 함께 사용하며,
// 정리가 끝날 때까지 닫기를 미룬다.
public sealed class StartupFailureWindow : Window
{
    private readonly Func<ValueTask> _cleanup;
    private readonly Func<bool> _requiresRetryAfterFailure;
    private readonly Action<Exception> _reportError;
    /// <summary>
    /// Uses reference equality, so exceptions that compare equal are still reported separately,
    /// while the same instance is reported only once.
    /// </summary>
    private readonly HashSet<Exception> _reportedErrors =
        new HashSet<Exception>(ReferenceEqualityComparer.Instance);
    private Task? _cleanupTask;
    private bool _closeRequested;
    private bool _canClose;

    /// <summary>
    /// Already completed when the cleanup has never started.
    /// </summary>
    public Task CleanupCompletion => _cleanupTask ?? Task.CompletedTask;

    public StartupFailureWindow(
        Func<ValueTask> cleanup,
        Func<bool> requiresRetryAfterFailure,
        Action<Exception> reportError)
    {
        _cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
        _requiresRetryAfterFailure = requiresRetryAfterFailure ??
            throw new ArgumentNullException(nameof(requiresRetryAfterFailure));
        _reportError = reportError ?? throw new ArgumentNullException(nameof(reportError));
        ClosingBehavior = WindowClosingBehavior.OwnerWindowOnly;
    }

    protected override void OnOpened(EventArgs args)
    {
        base.OnOpened(args);
        // Errors are already reported inside CompleteCleanupAsync, so this only observes the task.
        _ = ObserveInitialCleanupAsync(GetCleanupTask(retryFailure: false));
    }

    protected override void OnClosing(WindowClosingEventArgs args)
    {
        // After the cleanup has succeeded, or once FinishCloseAsync allows it, closing proceeds
        // normally.
        if (_canClose || _cleanupTask?.IsCompletedSuccessfully == true)
        {
            base.OnClosing(args);
            return;
        }
        try
        {
            // The base closing still runs so Closing handlers fire, but the close is cancelled
            // whatever they set or throw.
            base.OnClosing(args);
        }
        catch (Exception error)
        {
            Report(error);
        }
        finally
        {
            args.Cancel = true;
        }
        // While a close is already in progress, further requests are cancelled and ignored.
        if (_closeRequested)
        {
            return;
        }
        _closeRequested = true;
        // Only a cleanup that has finished and failed can be retried. One that is still running is
        // awaited instead.
        var retryFailure = _cleanupTask?.IsCompleted == true && RequiresRetry();
        _ = FinishCloseAsync(GetCleanupTask(retryFailure));
    }

    /// <summary>
    /// Reuses the existing task unless a retry is asked for and that task finished unsuccessfully.
    /// After a failed cleanup with a retry required, the next close starts a new run. With no retry
    /// required, the same faulted task is awaited and the window closes.
    /// </summary>
    private Task GetCleanupTask(bool retryFailure)
    {
        if (_cleanupTask != null &&
            (!retryFailure || !_cleanupTask.IsCompleted || _cleanupTask.IsCompletedSuccessfully))
        {
            return _cleanupTask;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _cleanupTask = completion.Task;
        _ = CompleteCleanupAsync(completion);
        return completion.Task;
    }

    private async Task CompleteCleanupAsync(TaskCompletionSource completion)
    {
        try
        {
            await _cleanup();
            completion.TrySetResult();
        }
        catch (Exception error)
        {
            Report(error);
            completion.TrySetException(error);
        }
    }

    private static async Task ObserveInitialCleanupAsync(Task cleanup)
    {
        try
        {
            await cleanup;
        }
        catch (Exception)
        {
        }
    }

    private async Task FinishCloseAsync(Task cleanup)
    {
        try
        {
            try
            {
                await cleanup;
            }
            catch (Exception) when (RequiresRetry())
            {
                // 재시도가 필요하면 같은 창을 유지해 사용자가 다시 닫게 한다.
                return;
            }
            catch (Exception)
            {
                // 재시도가 필요 없는 실패는 창을 닫는다.
            }
            _canClose = true;
            // Close is called only while the window still has a platform implementation.
            if (PlatformImpl != null)
            {
                Close();
            }
        }
        catch (Exception error)
        {
            Report(error);
        }
        finally
        {
            // Clearing the flag lets a later close request start another attempt after a failure
            // that requires a retry.
            _closeRequested = false;
        }
    }

    private bool RequiresRetry()
    {
        try
        {
            return _requiresRetryAfterFailure();
        }
        catch (Exception error)
        {
            Report(error);
            // 판단할 수 없으면 재시도가 필요한 것으로 본다.
            return true;
        }
    }

    private void Report(Exception error)
    {
        if (!_reportedErrors.Add(error))
        {
            return;
        }
        try
        {
            _reportError(error);
        }
        catch (Exception)
        {
        }
    }
}
