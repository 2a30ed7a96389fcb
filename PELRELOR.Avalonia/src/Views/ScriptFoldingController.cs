/*
 * Keeps the editor's code folds in step with its text by asking a folding service for ranges and
 * applying them only if nothing changed in the meantime. A text change requests a delayed update.
 * Attaching to the visual tree requests an immediate update when the applied version is stale, and
 * detaching cancels the pending request. Each request captures an epoch, the document and later
 * its version; a newer request, a detach or disposal bumps the epoch and cancels the token, so
 * stale results are dropped. Disposal unhooks events, uninstalls the folding manager and then
 * waits for running updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using PELRELOR.Script;

namespace PELRELOR.Avalonia.Views;

internal sealed class ScriptFoldingController : IAsyncDisposable
{
    private readonly CSharpScriptEditor _editor;
    private readonly IScriptFoldingService _service;
    /// <summary>
    /// Completion tasks of updates still running; DisposeAsync waits on a snapshot of this set.
    /// </summary>
    private readonly HashSet<Task> _operations = [];
    /// <summary>
    /// Token source of the newest request only; it is cleared when that request finishes or is
    /// cancelled.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Document version last applied successfully, compared by reference on attach to skip
    /// redundant analysis.
    /// </summary>
    private object? _appliedVersion;
    /// <summary>
    /// Every cancellation increments this, so an older request sees a different epoch and abandons
    /// its result.
    /// </summary>
    private long _epoch;
    private bool _disposed;
    private Task? _disposeTask;

    internal FoldingManager Manager { get; }
    /// <summary>
    /// Task of the latest started request; it completes without faulting whether the folds were
    /// applied, dropped or failed.
    /// </summary>
    internal Task PendingUpdate { get; private set; } = Task.CompletedTask;
    internal string Status { get; private set; } = string.Empty;

    internal ScriptFoldingController(
        CSharpScriptEditor editor,
        IScriptFoldingService service)
    {
        _editor = editor;
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Manager = FoldingManager.Install(editor.TextArea);
        editor.TextChanged += SourceChanged;
        editor.AttachedToVisualTree += Attached;
        editor.DetachedFromVisualTree += Detached;
    }

    internal Task RequestUpdateAsync(bool immediate = true)
    {
        // Must run on the UI thread because it reads the editor and changes unsynchronized fields.
        Dispatcher.UIThread.VerifyAccess();
        // Cancelling first means an early return below still invalidates any older request.
        CancelPending();
        if (_disposed || !_editor.IsAttachedToVisualTree())
        {
            return Task.CompletedTask;
        }

        var cancellation = new CancellationTokenSource();
        _request = cancellation;
        var epoch = _epoch;
        var document = _editor.Document;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PendingUpdate = completion.Task;
        _ = _operations.Add(completion.Task);
        _ = Execute();
        return completion.Task;

        async Task Execute()
        {
            object? version = null;

            // Holds only while this request is still the newest, the editor is attached, the same
            // document is shown and, once captured, its version is unchanged. It is rechecked
            // after each await because any of these can change meanwhile.
            bool Current()
            {
                return !_disposed
                    && !cancellation.IsCancellationRequested
                    && epoch == _epoch
                    && _editor.IsAttachedToVisualTree()
                    && ReferenceEquals(_editor.Document, document)
                    && (version is null || ReferenceEquals(document.Version, version));
            }

            try
            {
                // A text change waits 180 ms, so a burst of keystrokes cancels earlier requests
                // and only the last one reaches the service.
                await Task.Delay(immediate ? 1 : 180, cancellation.Token);

                if (!Current())
                {
                    return;
                }

                // The version is captured together with the text, so folds computed from this
                // snapshot are applied only to an unchanged document.
                version = document.Version;
                var text = document.Text;
                var result = await _service.GetFoldingsAsync(text, cancellation.Token);
                if (!Current())
                {
                    return;
                }

                var foldings = Validate(result, document);
                if (!Current())
                {
                    return;
                }

                // -1 tells the folding manager there is no first error offset.
                Manager.UpdateFoldings(foldings, -1);
                if (Current())
                {
                    _appliedVersion = version;
                    Status = string.Empty;
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Failures, including the ArgumentException from Validate, are reported only for a
                // still-current request; stale failures are dropped.
                if (Current())
                {
                    Status = $"코드 접기 분석 실패: {exception.Message}";
                }
            }
            finally
            {
                // A newer request may already own _request, so it is cleared only while it still
                // points at this request's source.
                if (ReferenceEquals(_request, cancellation))
                {
                    _request = null;
                }

                cancellation.Dispose();
                _ = _operations.Remove(completion.Task);
                _ = completion.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Rejects the whole result if any range starts below zero, does not start after the previous
    /// start, is empty or reversed, ends past the text, or has an edge that IsBoundary refuses. For
    /// example, starts 10 then 10 throw because starts must strictly increase.
    /// </summary>
    private static NewFolding[] Validate(ScriptFoldingResult result, TextDocument document)
    {
        ArgumentNullException.ThrowIfNull(result);
        var ranges = result.Ranges;
        var foldings = new NewFolding[ranges.Count];
        var previousStart = -1;
        for (var index = 0; index < ranges.Count; index++)
        {
            var range = ranges[index];
            if (range.StartOffset < 0
                || range.StartOffset <= previousStart
                || range.EndOffset <= range.StartOffset
                || range.EndOffset > document.TextLength
                || !CSharpScriptEditor.IsBoundary(document, range.StartOffset)
                || !CSharpScriptEditor.IsBoundary(document, range.EndOffset))
            {
                throw new ArgumentException("코드 접기 범위가 현재 소스와 일치하지 않습니다.");
            }

            previousStart = range.StartOffset;
            foldings[index] = new NewFolding(range.StartOffset, range.EndOffset) { Name = range.Title };
        }

        return foldings;
    }

    /// <summary>
    /// Unfolds each fold that strictly contains either end of the range. With offset 20 and length
    /// 40, a fold from 5 to 50 opens because 20 lies inside it, while a fold starting exactly at 20
    /// stays closed.
    /// </summary>
    internal void RevealRange(int offset, int length)
    {
        if (_disposed)
        {
            return;
        }

        var document = _editor.Document;
        var version = document.Version;
        foreach (var folding in Manager
                     .GetFoldingsContaining(offset)
                     .Concat(Manager.GetFoldingsContaining(offset + length))
                     .Distinct()
                     .ToArray())
        {
            // Toggling a fold may change the document, so the loop stops once the document or its
            // version differs.
            if (_disposed || !ReferenceEquals(_editor.Document, document) || !ReferenceEquals(document.Version, version))
            {
                return;
            }

            if ((folding.StartOffset < offset && offset < folding.EndOffset)
                || (folding.StartOffset < offset + length && offset + length < folding.EndOffset))
            {
                folding.IsFolded = false;
            }
        }
    }

    private void SourceChanged(object? sender, EventArgs args)
    {
        _ = RequestUpdateAsync(immediate: false);
    }

    private void Attached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        // Skips reanalysis when the folds already match the current document version.
        if (!_disposed && !ReferenceEquals(_appliedVersion, _editor.Document.Version))
        {
            _ = RequestUpdateAsync();
        }
    }

    private void Detached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        CancelPending();
    }

    private void CancelPending()
    {
        // Bumping the epoch also invalidates requests whose token source was already cleared.
        _epoch++;
        var request = _request;
        _request = null;
        request?.Cancel();
    }

    public ValueTask DisposeAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Repeated calls share the first disposal task instead of repeating the cleanup.
        if (_disposeTask is not null)
        {
            return new ValueTask(_disposeTask);
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _disposed = true;
        _editor.TextChanged -= SourceChanged;
        _editor.AttachedToVisualTree -= Attached;
        _editor.DetachedFromVisualTree -= Detached;

        // Errors are collected so that uninstalling still runs if cancelling throws. They surface
        // through the disposal task only after pending updates finish.
        Exception? cleanupError = null;
        try
        {
            CancelPending();
        }
        catch (Exception exception)
        {
            cleanupError = exception;
        }

        try
        {
            FoldingManager.Uninstall(Manager);
        }
        catch (Exception exception)
        {
            cleanupError = cleanupError is null ? exception : new AggregateException(cleanupError, exception);
        }

        var operations = _operations.ToArray();
        _ = CompleteAsync(operations);
        return new ValueTask(_disposeTask);

        async Task CompleteAsync(Task[] operations)
        {
            try
            {
                await Task.WhenAll(operations);
                if (cleanupError is not null)
                {
                    _ = completion.TrySetException(cleanupError);
                }
                else
                {
                    _ = completion.TrySetResult();
                }
            }
            catch (Exception exception)
            {
                _ = completion.TrySetException(exception);
            }
        }
    }
}
