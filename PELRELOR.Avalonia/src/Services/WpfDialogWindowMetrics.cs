using Avalonia;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The Windows 10/11 frame of a resizable dialog window, so the outer sizes the dialogs were laid
/// out with (WPF sizes include the frame) can be turned into Avalonia client sizes. Frame parts are
/// whole physical pixels, so their size in device-independent units depends on the scaling.
/// </summary>
internal static class WpfDialogWindowMetrics
{
    // GetSystemMetrics at 96 DPI: SM_CXSIZEFRAME/SM_CYSIZEFRAME, SM_CXPADDEDBORDER, SM_CYCAPTION.
    private const double SizeFrame = 4, PaddedBorder = 4, Caption = 23;

    /// <summary>Left plus right border as the width, caption plus top and bottom border as the height.</summary>
    internal static Size FrameSize(double scaling)
    {
        var border = Math.Round(SizeFrame * scaling) + Math.Round(PaddedBorder * scaling);
        return new Size(2 * border / scaling, (Math.Round(Caption * scaling) + 2 * border) / scaling);
    }

    /// <summary>The client area left inside an outer size; never negative.</summary>
    internal static Size ClientSize(double width, double height, double scaling)
    {
        var frame = FrameSize(scaling);
        return new Size(Math.Max(0, width - frame.Width), Math.Max(0, height - frame.Height));
    }
}
