/*
 * Lists two popup shadow frame variants, Help and Font.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;

namespace PELRELOR.Avalonia.Views;

internal enum WpfPopupShadowFrame
{
    Help,
    Font
}
