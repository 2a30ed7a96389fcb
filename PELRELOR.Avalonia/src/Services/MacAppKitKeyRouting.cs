using PELRELOR.Contracts.Services;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The macOS side of <see cref="IMacKeyRouting"/>, carried out through AppKit.
/// <br/>
/// It finds which kind of window is key, if any: one of Avalonia's own windows or a native one. It also says whether a native view is first responder inside one of Avalonia's windows.
/// <br/>
/// And it hands keystrokes and actions on to the key window. It can pass on the event in hand, send a command-key keystroke built as a Quartz keyboard event, or send an action to the first responder.
/// </summary>
internal sealed class MacAppKitKeyRouting : IMacKeyRouting
{
    /// <summary>
    /// The type value AppKit gives a key-down NSEvent; IsCommandKeyDown compares the current
    /// event's type with it.
    /// </summary>
    private const nuint KeyDown = 10; // NSEventTypeKeyDown

    // NSEventModifierFlags from <AppKit/NSEvent.h>.
    private const ulong Shift = 1 << 17; // NSEventModifierFlagShift
    private const ulong Command = 1 << 20; // NSEventModifierFlagCommand

    /// <summary>
    /// The keystroke <see cref="SendCurrentKeyToKeyWindow"/> is handing on, while it is in flight, so <see cref="IsHandingOnCurrentKey"/> can say whether an event in hand is that one.
    /// </summary>
    private nint _handingOn;

    /// <summary>
    /// Zero when no window of the application is key, as when another application is active.
    /// </summary>
    private static nint KeyWindowHandle => MacObjC.Send(MacObjC.Application, MacObjC.Selector("keyWindow"));

    public MacKeyWindow KeyWindow
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return MacKeyWindow.None;

            var window = KeyWindowHandle;
            if (window == 0) return MacKeyWindow.None;

            // Any key window that is neither an AvnWindow nor an AvnPanel counts as native.
            return IsAvaloniaWindow(window) ? MacKeyWindow.Pelrelor : MacKeyWindow.Native;
        }
    }

    public bool IsNativeViewFirstResponder
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return false;

            var window = KeyWindowHandle;
            // A native window's first responder is not asked about; only a native view hosted
            // inside one of Avalonia's windows counts.
            if (window == 0 || !IsAvaloniaWindow(window)) return false;

            var responder = MacObjC.Send(window, MacObjC.Selector("firstResponder"));
            if (responder == 0) return false;

            var nsView = MacObjC.Class("NSView");
            var avnView = MacObjC.Class("AvnView"); // Avalonia paints the whole of its window with one of these
            // If either class is not registered, the responder cannot be told apart, so it is not
            // reported as native.
            if (nsView == 0 || avnView == 0) return false;

            // A native view is an NSView; Avalonia's own content is an AvnView.
            return IsKindOf(responder, nsView) && !IsKindOf(responder, avnView);
        }
    }

    private static bool IsAvaloniaWindow(nint window)
    {
        // Avalonia's windows are either AvnWindow or AvnPanel.
        foreach (var type in new[] { "AvnWindow", "AvnPanel" })
        {
            var panel = MacObjC.Class(type);
            if (panel != 0 && IsKindOf(window, panel)) return true;
        }

        return false;
    }

    private static bool IsKindOf(nint instance, nint type)
        => MacObjC.SendForBool(instance, MacObjC.Selector("isKindOfClass:"), type);

    private static nint CurrentEvent => MacObjC.Send(MacObjC.Application, MacObjC.Selector("currentEvent"));

    public bool IsCommandKeyDown
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return false;

            var currentEvent = CurrentEvent;
            // Only a key-down with Command held counts; a key-up, a flags change or a mouse event
            // gives false even with Command down.
            return currentEvent != 0
                && MacObjC.SendForUnsigned(currentEvent, MacObjC.Selector("type")) == KeyDown
                && (MacObjC.SendForUnsigned(currentEvent, MacObjC.Selector("modifierFlags")) & Command) != 0;
        }
    }

    public void SendCurrentKeyToKeyWindow()
    {
        if (!OperatingSystem.IsMacOS()) return;

        var window = KeyWindowHandle;
        var currentEvent = CurrentEvent;
        // With no key window or no event in hand there is nothing to pass on or nowhere to pass
        // it.
        if (window == 0 || currentEvent == 0) return;

        // Remembered while it is sent, so IsHandingOnCurrentKey can recognise the event when it comes back round.
        var previous = _handingOn;
        // The value before is put back afterwards, so a send nested inside another restores the
        // outer event once it returns.
        _handingOn = currentEvent;
        try
        {
            MacObjC.Send(window, MacObjC.Selector("sendEvent:"), currentEvent);
        }
        finally
        {
            _handingOn = previous;
        }
    }

    /// <summary>
    /// True only while SendCurrentKeyToKeyWindow is inside sendEvent: and the event in hand is
    /// still the one it handed on.
    /// </summary>
    public bool IsHandingOnCurrentKey
        => OperatingSystem.IsMacOS() && _handingOn != 0 && _handingOn == CurrentEvent;

    public string Characters(ushort keyCode, bool shift) => MacCarbonKeyboard.Characters(keyCode, shift);

    public void SendKeystrokeToKeyWindow(ushort keyCode, bool shift)
    {
        if (!OperatingSystem.IsMacOS()) return;

        var window = KeyWindowHandle;
        if (window == 0) return;

        // Command is always set, so every keystroke sent here reaches the window as a command-key
        // equivalent.
        var flags = Command | (shift ? Shift : 0);

        // The NSEvents made from the Quartz events are autoreleased; the pool frees them once both
        // have been sent.
        var pool = MacObjC.PushPool();
        try
        {
            // A key-down and then a key-up, each built as a Quartz keyboard event and sent as the NSEvent made from it.
            foreach (var keyDown in new[] { true, false })
            {
                var keyboardEvent = MacObjC.CreateKeyboardEvent(0, keyCode, keyDown);
                // If the key-down cannot be built nothing is sent; if only the key-up fails, the
                // key-down has already gone out alone.
                if (keyboardEvent == 0) return;

                try
                {
                    MacObjC.SetFlags(keyboardEvent, flags);

                    var nsEvent = MacObjC.Send(MacObjC.Class("NSEvent"), MacObjC.Selector("eventWithCGEvent:"), keyboardEvent);
                    if (nsEvent != 0) MacObjC.Send(window, MacObjC.Selector("sendEvent:"), nsEvent);
                }
                finally
                {
                    // The Quartz event is released whether or not the NSEvent was made or sent.
                    MacObjC.Release(keyboardEvent);
                }
            }
        }
        finally
        {
            MacObjC.PopPool(pool);
        }
    }

    public bool SendAction(string action)
    {
        // An empty action would name no selector, so it is refused before the platform check.
        ArgumentException.ThrowIfNullOrEmpty(action);

        if (!OperatingSystem.IsMacOS()) return false;

        // sendAction:to:from: with no target hands the action to the first responder, as the menu bar would.
        return MacObjC.SendForBool(MacObjC.Application, MacObjC.Selector("sendAction:to:from:"), MacObjC.Selector(action), 0, 0);
    }

    internal static MacAppKitKeyRouting Instance { get; } = new();
}
