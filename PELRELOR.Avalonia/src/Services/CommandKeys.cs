using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using PELRELOR.Avalonia.Properties;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Shortcuts built on the platform's command modifier (Command on macOS, Ctrl elsewhere) and the
/// texts that name keys the way the platform labels them.
/// </summary>
public static class CommandKeys
{
    /// <summary>Meta (Command) on macOS, Control elsewhere.</summary>
    public static KeyModifiers Command => DesktopPlatform.IsMacOS ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>Shift+Command+Z on macOS, Ctrl+Y elsewhere.</summary>
    public static KeyGesture RedoGesture => DesktopPlatform.IsMacOS
        ? new KeyGesture(Key.Z, KeyModifiers.Meta | KeyModifiers.Shift)
        : new KeyGesture(Key.Y, KeyModifiers.Control);

    /// <summary>The key that deletes a selection: the Mac's delete key is the one Avalonia calls Back.</summary>
    public static string DeleteSelectionKey => KeyText(DesktopPlatform.IsMacOS ? Key.Back : Key.Delete);

    /// <summary>The name of the Enter key, "Return" on macOS.</summary>
    public static string EnterWithRo => KeyText(Key.Enter);

    /// <summary>The command modifier plus <paramref name="extra"/> on <paramref name="key"/>.</summary>
    public static KeyGesture Gesture(Key key, KeyModifiers extra) => new(key, Command | extra);

    /// <summary>The text of <see cref="Gesture"/>, for menus and tips.</summary>
    public static string Text(Key key, KeyModifiers extra = KeyModifiers.None) => Text(Gesture(key, extra));

    public static string Text(KeyGesture gesture) =>
        ReturnKeyNames(gesture.ToString("p", null).Replace("Return", "Enter", StringComparison.Ordinal));

    /// <summary>The text of a key with exactly the given modifiers, without the command modifier.</summary>
    public static string KeyText(Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        Text(new KeyGesture(key, modifiers));

    /// <summary>"Shift+Arrow keys" style text: the modifiers as the platform writes them, then the keys.</summary>
    public static string WithModifiers(KeyModifiers modifiers, string keys) =>
        $"{new KeyGesture(Key.None, modifiers).ToString("p", null)}+{keys}";

    /// <summary>On macOS the key called Enter elsewhere is labelled Return, so hints name it so.</summary>
    public static string ReturnKeyNames(string text) =>
        DesktopPlatform.IsMacOS ? Regex.Replace(text, @"\bEnter\b", "Return") : text;

    /// <summary>
    /// The ways to open a context menu: the given mouse button, plus the Menu key, or Control-click
    /// on macOS (see <see cref="MacControlClick"/>).
    /// </summary>
    public static string ContextMenuWays(string mouseButton) => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        DesktopPlatform.IsMacOS ? Strings.Shell_ContextMenuWaysMac : Strings.Shell_ContextMenuWays,
        mouseButton);

    /// <summary>Shows the gesture as the menu item's shortcut hint.</summary>
    public static void ShowGesture(MenuItem item, KeyGesture gesture) => item.InputGesture = gesture;

    /// <summary>
    /// Avalonia's Mac hotkeys move to the document start and end only with Command+Home/End; on
    /// macOS this adds the usual Command+Up/Down (with Shift to select).
    /// </summary>
    public static void AddMacDocumentNavigation(PlatformHotkeyConfiguration hotkeys, bool isMacOS)
    {
        if (!isMacOS) return;
        Add(hotkeys.MoveCursorToTheStartOfDocument, new KeyGesture(Key.Up, KeyModifiers.Meta));
        Add(hotkeys.MoveCursorToTheEndOfDocument, new KeyGesture(Key.Down, KeyModifiers.Meta));
        Add(hotkeys.MoveCursorToTheStartOfDocumentWithSelection, new KeyGesture(Key.Up, KeyModifiers.Meta | KeyModifiers.Shift));
        Add(hotkeys.MoveCursorToTheEndOfDocumentWithSelection, new KeyGesture(Key.Down, KeyModifiers.Meta | KeyModifiers.Shift));

        static void Add(List<KeyGesture> gestures, KeyGesture gesture)
        {
            if (!gestures.Contains(gesture)) gestures.Add(gesture);
        }
    }
}
