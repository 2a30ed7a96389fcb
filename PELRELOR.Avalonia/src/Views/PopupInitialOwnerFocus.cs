/*
 * Tracks the focusable control inside a popup's content that last had focus on the owner window.
 * On the owner's first activation, it posts a callback that moves keyboard focus back to that
 * control and restores a text box's caret and selection. GotFocus and LosingFocus keep the target
 * and selection current, and Activated captures them and queues CompleteActivation. Every exit
 * path (Dispose, owner hidden or closed, content detached, or completion itself) goes through
 * DisposeCore, which runs once and detaches all handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Owns the one transfer of topmost-owner keyboard ownership from an opening modal
/// to its content. Every path removes every owner subscription.
/// </summary>
internal sealed class PopupInitialOwnerFocus : IDisposable
{
    /// <summary>
    /// Holds the reason passed to the first DisposeCore call only, since later calls return early.
    /// </summary>
    internal enum DisposalReason { None, Cancelled, OwnerHidden, OwnerClosed, ContentDetached, Completion }
    /// <summary>
    /// Names the CompleteActivation check that stopped the restore; it stays None if completion
    /// never ran or reached the end.
    /// </summary>
    internal enum CompletionGuard { None, CancelledBeforeCallback, Context, Owner, Membership, Preferred, Focus, ChangedAfterFocus }

    /// <summary>
    /// Preferred-control and owner flags are read live when the snapshot is built, not frozen at
    /// completion.
    /// </summary>
    internal readonly record struct DiagnosticSnapshot(
        bool Disposed,
        DisposalReason Disposal,
        bool ActivationSeen,
        bool CompletionEntered,
        CompletionGuard Guard,
        bool FocusAttempted,
        bool Restored,
        int RememberedChildren,
        int LogicalContentDepth,
        bool SelectionCaptured,
        string PreferredType,
        bool PreferredFocused,
        bool PreferredVisible,
        bool PreferredEnabled,
        bool OwnerVisible,
        bool OwnerActive);

    private readonly WindowBase _owner;
    private readonly Control _content;
    private readonly Func<bool> _canRestore;
    private Control _preferred;
    /// <summary>
    /// Captured only while the preferred text box is focused; null until the first capture.
    /// </summary>
    private (TextBox box, int caret, int start, int end)? _selection;
    private bool _activationSeen, _disposed, _completionEntered, _focusAttempted, _restored;
    /// <summary>
    /// Number of accepted Remember calls, capped at 128.
    /// </summary>
    private int _rememberedChildren;
    private DisposalReason _disposalReason;
    private CompletionGuard _completionGuard;

    internal DiagnosticSnapshot Diagnostic => new(
        _disposed, _disposalReason, _activationSeen, _completionEntered, _completionGuard,
        _focusAttempted, _restored, _rememberedChildren, LogicalContentDepth(_preferred),
        _selection.HasValue, _preferred.GetType().Name, _preferred.IsFocused,
        _preferred.IsEffectivelyVisible, _preferred.IsEffectivelyEnabled,
        _owner.IsVisible, _owner.IsActive);

    /// <summary>
    /// Counts logical-parent steps from control up to _content, so the content itself gives 0 and a
    /// grandchild gives 2. A walk reaching the root or 128 steps gives -1.
    /// </summary>
    private int LogicalContentDepth(Control control)
    {
        int depth = 0;
        for (ILogical? node = control; node is not null && depth < 128; node = node.LogicalParent, depth++)
        {
            if (ReferenceEquals(node, _content))
                return depth;
        }
        return -1;
    }

    /// <summary>
    /// canRestore is checked both before and after focusing, so it can veto the restore at callback
    /// time.
    /// </summary>
    internal PopupInitialOwnerFocus(WindowBase owner, Control content, Control preferred, Func<bool> canRestore)
    {
        _owner = owner; _content = content; _preferred = preferred; _canRestore = canRestore;
        // These subscriptions must match the ones DisposeCore removes.
        owner.Activated += Activated; owner.GotFocus += GotFocus; owner.LosingFocus += LosingFocus;
        owner.PropertyChanged += OwnerChanged; owner.Closed += OwnerClosed;
        content.DetachedFromVisualTree += ContentDetached;
    }

    /// <summary>
    /// This walk has no step limit, unlike LogicalContentDepth; null gives false.
    /// </summary>
    private bool BelongsToPopup(Control? control)
    {
        for (ILogical? node = control; node is not null; node = node.LogicalParent)
        {
            if (ReferenceEquals(node, _content)) return true;
        }
        return false;
    }

    /// <summary>
    /// Focus landing outside the content, or on a non-focusable control, leaves the previous target
    /// in place.
    /// </summary>
    private void Remember(Control? control)
    {
        if (control is not null && control.Focusable && BelongsToPopup(control))
        {
            _preferred = control;
            _rememberedChildren = Math.Min(_rememberedChildren + 1, 128);
        }
    }

    private void CaptureSelection()
    {
        if (_preferred is TextBox box && box.IsFocused)
            _selection = (box, box.CaretIndex, box.SelectionStart, box.SelectionEnd);
    }

    private void Activated(object? sender, EventArgs args)
    {
        // Only the first activation counts; the handler also unsubscribes itself below.
        if (_disposed || _activationSeen) return;
        _activationSeen = true;
        Remember(_owner.FocusManager?.GetFocusedElement() as Control);
        CaptureSelection();
        _owner.Activated -= Activated;
        // Input priority defers the restore until after the activation's own focus handling has
        // run.
        Dispatcher.UIThread.Post(CompleteActivation, DispatcherPriority.Input);
    }

    private void CompleteActivation()
    {
        _completionEntered = true;
        // Disposal between posting and this callback cancels the restore.
        if (_disposed) { _completionGuard = CompletionGuard.CancelledBeforeCallback; return; }
        var preferred = _preferred;
        var selection = _selection;
        // Handlers go before any focus change, so the Focus call below cannot re-enter Remember or
        // CaptureSelection and replace the target.
        DisposeCore(DisposalReason.Completion);
        if (!_canRestore()) { _completionGuard = CompletionGuard.Context; return; }
        if (!_owner.IsVisible || !_owner.IsActive) { _completionGuard = CompletionGuard.Owner; return; }
        if (!BelongsToPopup(preferred)) { _completionGuard = CompletionGuard.Membership; return; }
        if (!preferred.Focusable || !preferred.IsEffectivelyEnabled || !preferred.IsEffectivelyVisible)
        { _completionGuard = CompletionGuard.Preferred; return; }
        if (!preferred.IsFocused)
        {
            _focusAttempted = true;
            if (!preferred.Focus(NavigationMethod.Tab)) { _completionGuard = CompletionGuard.Focus; return; }
        }
        // Focusing can run handlers that change context or move focus, so both conditions are
        // checked again.
        if (!_canRestore() || !preferred.IsFocused) { _completionGuard = CompletionGuard.ChangedAfterFocus; return; }
        if (selection is (var box, var caret, var start, var end) && ReferenceEquals(preferred, box))
        {
            // Clamping keeps the stored indices within the current text; a caret of 10 with text
            // of length 4 becomes 4.
            int length = box.Text?.Length ?? 0;
            box.CaretIndex = Math.Clamp(caret, 0, length);
            box.SelectionStart = Math.Clamp(start, 0, length);
            box.SelectionEnd = Math.Clamp(end, 0, length);
        }
        _restored = true;
    }

    private void GotFocus(object? sender, FocusChangedEventArgs args) => Remember(args.NewFocusedElement as Control);
    private void LosingFocus(object? sender, FocusChangingEventArgs args)
    { if (ReferenceEquals(args.OldFocusedElement, _preferred)) CaptureSelection(); }
    private void OwnerChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Only a change to hidden disposes; becoming visible is ignored.
        if (args.Property == Visual.IsVisibleProperty && !_owner.IsVisible)
            DisposeCore(DisposalReason.OwnerHidden);
    }
    private void OwnerClosed(object? sender, EventArgs args) => DisposeCore(DisposalReason.OwnerClosed);
    private void ContentDetached(object? sender, VisualTreeAttachmentEventArgs args) => DisposeCore(DisposalReason.ContentDetached);
    public void Dispose() => DisposeCore(DisposalReason.Cancelled);

    private void DisposeCore(DisposalReason reason)
    {
        // The first reason wins, and handlers are removed once.
        if (_disposed) return;
        _disposed = true;
        _disposalReason = reason;
        _owner.Activated -= Activated; _owner.GotFocus -= GotFocus; _owner.LosingFocus -= LosingFocus;
        _owner.PropertyChanged -= OwnerChanged; _owner.Closed -= OwnerClosed;
        _content.DetachedFromVisualTree -= ContentDetached;
    }
}
