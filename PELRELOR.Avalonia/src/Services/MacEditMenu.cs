using Avalonia.Controls;
using Avalonia.Input;

namespace PELRELOR.Avalonia.Services;

/// <summary>The responder-chain actions exposed by PELRELOR's native Edit menu.</summary>
/// <param name="Header">The user-visible menu item text.</param>
/// <param name="Key">The logical, platform-neutral key.</param>
/// <param name="Modifiers">The logical modifiers.</param>
/// <param name="Action">The AppKit responder-chain selector name.</param>
internal sealed record MacEditCommand(
    string Header, Key Key, KeyModifiers Modifiers, string Action)
{
    /// <summary>
    /// Each access builds a new gesture from the key and modifiers.
    /// </summary>
    internal KeyGesture Gesture => new(Key, Modifiers);
    internal bool Shift => Modifiers.HasFlag(KeyModifiers.Shift);
}

/// <summary>
/// Builds the native Edit menu. Its items send their actions through AppKit's responder chain
/// or hand the key on to the key window.
/// </summary>
internal static class MacEditMenu
{
    internal static readonly MacEditCommand Undo = new(Avalonia.Properties.Strings.Desk_MacMenuUndo, Key.Z, KeyModifiers.Meta, "undo:");
    internal static readonly MacEditCommand Redo = new(Avalonia.Properties.Strings.Desk_MacMenuRedo, Key.Z, KeyModifiers.Meta | KeyModifiers.Shift, "redo:");
    internal static readonly MacEditCommand Cut = new(Avalonia.Properties.Strings.Desk_MacMenuCut, Key.X, KeyModifiers.Meta, "cut:");
    internal static readonly MacEditCommand Copy = new(Avalonia.Properties.Strings.Desk_MacMenuCopy, Key.C, KeyModifiers.Meta, "copy:");
    internal static readonly MacEditCommand Paste = new(Avalonia.Properties.Strings.Desk_MacMenuPaste, Key.V, KeyModifiers.Meta, "paste:");
    internal static readonly MacEditCommand SelectAll = new(Avalonia.Properties.Strings.Desk_MacMenuSelectAll, Key.A, KeyModifiers.Meta, "selectAll:");

    /// <summary>The positions a <c>null</c> entry holds are the menu's own separators.</summary>
    internal static readonly IReadOnlyList<MacEditCommand?> Commands = [Undo, Redo, null, Cut, Copy, Paste, SelectAll];

    /// <summary>
    /// Per thread; guards against an action sent to the native view coming back here as a menu
    /// click and being sent again.
    /// </summary>
    [ThreadStatic] private static bool t_sendingToNativeView;

    internal static string Header => Avalonia.Properties.Strings.Mac_MenuEdit;

    internal static NativeMenuItem Create(IMacKeyRouting appKit)
    {
        ArgumentNullException.ThrowIfNull(appKit);

        var menu = new NativeMenu();
        foreach (var command in Commands)
        {
            // A null entry adds a separator and no command item.
            if (command is null) { menu.Add(new NativeMenuItemSeparator()); continue; }

            var item = new NativeMenuItem(command.Header) { Gesture = command.Gesture };
            // The click is run as input, so the command acts as if the keyboard had produced it.
            item.Click += (_, _) => MacDesktopIntegration.RunAsInput(() => Run(command, appKit));
            menu.Add(item);
        }
        return new NativeMenuItem(Header) { Menu = menu };
    }

    /// <summary>One command against the window that currently has focus.</summary>
    internal static void Run(MacEditCommand command, IMacKeyRouting appKit)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(appKit);

        // The user means what the keyboard chord would have done.
        var held = appKit.IsCommandKeyDown;
        // When Command is held and the current key is already being handed on, the chord itself
        // does the work, and acting again would repeat it.
        if (held && appKit.IsHandingOnCurrentKey) return;

        if (t_sendingToNativeView) return;
        // In PELRELOR's own key window a native first responder gets the selector; otherwise the key
        // is replayed for the window to handle.
        if (appKit.KeyWindow == MacKeyWindow.Pelrelor)
        {
            if (appKit.IsNativeViewFirstResponder)
            {
                t_sendingToNativeView = true;
                try { appKit.SendAction(command.Action); }
                finally { t_sendingToNativeView = false; }
            }
            else if (held) appKit.SendCurrentKeyToKeyWindow();
            else appKit.SendKeystrokeToKeyWindow(
                MacKeyboardLayout.KeyCodeOf(command.Key, command.Shift, appKit.Characters), command.Shift);
        }
        else if (!appKit.SendAction(command.Action) && held && appKit.KeyWindow != default)
            appKit.SendCurrentKeyToKeyWindow();
    }
}
