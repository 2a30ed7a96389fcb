using System.Text.RegularExpressions;
using PELRELOR.Avalonia.Properties;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The desktop the app runs on, and the words its texts use for this computer there.
/// </summary>
public static class DesktopPlatform
{
    /// <summary>True on macOS, where shortcuts, menus and wording follow the Mac conventions.</summary>
    public static bool IsMacOS { get; } = OperatingSystem.IsMacOS();

    /// <summary>"this Mac" on macOS, "this PC" elsewhere, for messages that name this computer.</summary>
    public static string ThisComputer => IsMacOS ? Strings.Shell_ThisMac : Strings.Shell_ThisPc;

    /// <summary>
    /// Texts are written for Windows; on macOS each whole word "PC" in them becomes "Mac".
    /// </summary>
    public static string ForThisComputer(string text) =>
        IsMacOS ? Regex.Replace(text, @"\bPC\b", "Mac") : text;
}
