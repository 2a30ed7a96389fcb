/*
 * Declares macOS AppKit-facing contracts for menus, the menu bar, window-server operations and key
 * routing, with native objects passed as nint handles, plus an enum that classifies the key
 * window.
 */
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

internal interface IMacMenus
{
    nint MainMenu { get; }
    void SetMainMenu(nint menu);
    int Count(nint menu);
    nint ItemAt(nint menu, int index);
    nint MenuOf(nint item);
    void Remove(nint menu, nint item);
    void Insert(nint menu, nint item, int index);
    nint CreateBar();
    nint CreateEditItem();
}

internal interface IMacMenuBar
{
    void ShowEditBar();
}

internal interface IMacWindowServer
{
    nint WindowOf(TopLevel window);
    /// <summary>
    /// Returns a nullable nuint, the same type that RestoreCollectionBehavior accepts back for a
    /// window handle.
    /// </summary>
    nuint? AllowFullScreenSpace(nint window);
    void RestoreCollectionBehavior(nint window, nuint behavior);
    void Attach(nint parent, nint child);
    void Detach(nint parent, nint child);
    void OrderOut(nint window);
}

internal interface IMacKeyRouting
{
    MacKeyWindow KeyWindow { get; }
    bool IsNativeViewFirstResponder { get; }
    bool IsCommandKeyDown { get; }
    void SendCurrentKeyToKeyWindow();
    bool IsHandingOnCurrentKey { get; }
    string? Characters(ushort keyCode, bool shift);
    void SendKeystrokeToKeyWindow(ushort keyCode, bool shift);
    bool SendAction(string action);
}

/// <summary>
/// This is the type of IMacKeyRouting.KeyWindow.
/// </summary>
internal enum MacKeyWindow
{
    None,
    Pelrelor,
    Native
}
