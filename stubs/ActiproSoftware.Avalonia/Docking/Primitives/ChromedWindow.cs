// Stand-in for ActiproSoftware's Avalonia controls: the window type of floating docking windows,
// written from PELRELOR's calls (Services/MacFloatingWindows), not the vendor's code.
using Avalonia;
using Avalonia.Controls;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking.Primitives;

/// <summary>A window drawn with its own chrome; the stand-in's dock site creates none.</summary>
public class ChromedWindow : Window
{
    /// <summary>Moves the window to a screen position.</summary>
    public void MoveTo(PixelPoint position) => Position = position;
}
