using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

// The menu ConfigureWorkspaceWindow assigned, the floating-window
// controller it created, and the titlebar green button it owns,
// returned as one named value.
internal sealed record MacWorkspaceWindow(
    NativeMenu Menu,
    MacFloatingWindows FloatingWindows,
    MacGreenButton GreenButton);
