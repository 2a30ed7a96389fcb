/*
 * Rewrites pointer input on macOS so that a ctrl+left press and its release reach their target as
 * a right press and a right release. Register attaches tunnelling class handlers to every TopLevel
 * for press, move and release, and they see events even when these are already handled. The
 * handlers share static state: the pending conversion that links a converted press to its release,
 * the pointer whose press was last seen, and a flag that lets synthetic events raised by Raise
 * pass through untouched. Moves of a converted pointer are swallowed. Moves with a button held but
 * no press seen are re-raised with no button state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// macOS presents ctrl+left-click as a contextual menu request. PELRELOR handles this at the
/// window-owned Avalonia entry: a ctrl+left press becomes a right press on the same target,
/// and the same pointer's matching left release becomes a right release on that target.
/// All other press/release pairs pass through unchanged.
/// </summary>
internal static class MacControlClick
{
    /// <summary>
    /// Set on the first Register call, so later calls add no duplicate handlers.
    /// </summary>
    private static bool s_registered;
    /// <summary>
    /// The ctrl+left press awaiting its release, or null when there is none.
    /// </summary>
    private static Pending? s_pending;
    /// <summary>
    /// True only while Raise is dispatching a synthetic event, so the handlers ignore their own
    /// output.
    /// </summary>
    private static bool s_raising;
    /// <summary>
    /// The mouse pointer whose press was seen in a TopLevel. It is cleared on release or when a
    /// move shows no buttons held.
    /// </summary>
    private static IPointer? s_pressed;

    internal static void Register()
    {
        if (s_registered)
        {
            return;
        }

        s_registered = true;
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
            OnPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(
            OnMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>(
            OnReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private static void OnPressed(TopLevel root, PointerPressedEventArgs e)
    {
        if (s_raising)
        {
            return;
        }
        // Any new press drops an earlier unfinished conversion.
        s_pending = null;
        if (!DesktopPlatform.IsMacOS || e.Pointer.Type != PointerType.Mouse)
        {
            return;
        }
        s_pressed = e.Pointer;

        // Left + ctrl (without Meta) becomes a right press with ctrl removed.
        if (e.Source is not Interactive target)
        {
            return;
        }
        var rootPoint = e.GetCurrentPoint(root);
        // Only Control and Meta are masked, so Shift or Alt may also be held. Ctrl+Shift gives
        // Control after masking and is converted, while Ctrl+Cmd gives Control|Meta and passes
        // through.
        if (rootPoint.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed ||
            (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != KeyModifiers.Control)
        {
            return;
        }

        // The left press is marked handled, and the right press that replaces it keeps every
        // modifier except Control.
        e.Handled = true;
        s_pending = new Pending(e.Pointer, target, root);
        Raise(target, new PointerPressedEventArgs(
            target,
            e.Pointer,
            root,
            rootPoint.Position,
            e.Timestamp,
            new PointerPointProperties(
                RawInputModifiers.RightMouseButton,
                PointerUpdateKind.RightButtonPressed),
            e.KeyModifiers & ~KeyModifiers.Control,
            e.ClickCount));
        // Capturing to the root keeps the matching release routed into this TopLevel even if the
        // cursor leaves the target.
        e.Pointer.Capture(root);
    }

    private static void OnMoved(TopLevel root, PointerEventArgs e)
    {
        if (s_raising)
        {
            return;
        }
        if (s_pending is { } pending && ReferenceEquals(pending.Pointer, e.Pointer))
        {
            e.Handled = true;
            return;
        }
        if (!DesktopPlatform.IsMacOS || e.Pointer.Type != PointerType.Mouse ||
            e.Source is not Interactive target)
        {
            return;
        }
        var current = e.GetCurrentPoint(root).Properties;
        // With no button held, the pointer's press record is cleared and the move passes
        // unchanged.
        if (!current.IsLeftButtonPressed && !current.IsRightButtonPressed &&
            !current.IsMiddleButtonPressed && !current.IsXButton1Pressed &&
            !current.IsXButton2Pressed)
        {
            if (ReferenceEquals(s_pressed, e.Pointer))
            {
                s_pressed = null;
            }
            return;
        }
        // A move with buttons held but no press seen in this window is re-raised without
        // button state.
        if (ReferenceEquals(s_pressed, e.Pointer))
        {
            return;
        }
        e.Handled = true;
        Raise(target, new PointerEventArgs(
            InputElement.PointerMovedEvent,
            target,
            e.Pointer,
            root,
            e.GetPosition(root),
            e.Timestamp,
            new PointerPointProperties(
                RawInputModifiers.None,
                PointerUpdateKind.Other),
            e.KeyModifiers));
    }

    private static void OnReleased(TopLevel root, PointerReleasedEventArgs e)
    {
        if (s_raising)
        {
            return;
        }

        if (ReferenceEquals(s_pressed, e.Pointer))
        {
            s_pressed = null;
        }

        // Only the left release of the pointer that made the pending press is converted. Other
        // releases pass through.
        if (s_pending is not { } pending ||
            !ReferenceEquals(pending.Pointer, e.Pointer) ||
            e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }
        s_pending = null;
        e.Handled = true;

        // The release belongs to the original press target, provided it is still in the
        // same TopLevel.
        var target = pending.Target;
        // If the target has been detached or now lives in another TopLevel, the left release stays
        // handled and no right release is raised.
        if (target is null || !ReferenceEquals(TopLevel.GetTopLevel(target), pending.Root))
        {
            return;
        }
        Raise(target, new PointerReleasedEventArgs(
            target,
            e.Pointer,
            pending.Root,
            e.GetPosition(pending.Root),
            e.Timestamp,
            new PointerPointProperties(
                RawInputModifiers.None,
                PointerUpdateKind.RightButtonReleased),
            e.KeyModifiers & ~KeyModifiers.Control,
            MouseButton.Right));
    }

    /// <summary>
    /// The finally block resets the flag even when a handler throws, so later real events are not
    /// ignored.
    /// </summary>
    private static void Raise(Interactive target, RoutedEventArgs args)
    {
        s_raising = true;
        try
        {
            target.RaiseEvent(args);
        }
        finally
        {
            s_raising = false;
        }
    }

    /// <summary>
    /// The converted press's pointer, target and root, kept so the release can be rebuilt against
    /// them.
    /// </summary>
    private sealed record Pending(IPointer Pointer, Interactive Target, TopLevel Root);
}
