// Stand-in for ActiproSoftware's Avalonia controls: primitive chrome parts, written from
// PELRELOR's calls (Services/AvaloniaDialogService, Views/BinaryFileView.5, WpfFileMenuWidth),
// not the vendor's code.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;

namespace ActiproSoftware.UI.Avalonia.Controls.Primitives;

/// <summary>Presents an icon (a status icon of a prompt).</summary>
public class IconPresenter : ContentPresenter;

/// <summary>
/// A popup drawn inside chrome. <see cref="ChromeChild"/> names the element inside the chrome
/// that holds the popup's content; the stand-in draws no shadow of its own.
/// </summary>
public class ChromedPopup : Popup
{
    public static readonly StyledProperty<double> ShadowOpacityProperty =
        AvaloniaProperty.Register<ChromedPopup, double>(nameof(ShadowOpacity));
    public static readonly StyledProperty<Control?> ChromeChildProperty =
        AvaloniaProperty.Register<ChromedPopup, Control?>(nameof(ChromeChild));

    /// <summary>The opacity of the popup's shadow.</summary>
    public double ShadowOpacity { get => GetValue(ShadowOpacityProperty); set => SetValue(ShadowOpacityProperty, value); }
    /// <summary>The element inside the chrome holding the content.</summary>
    public Control? ChromeChild { get => GetValue(ChromeChildProperty); set => SetValue(ChromeChildProperty, value); }
}

/// <summary>The chrome decorator of a popup; the stand-in neither animates nor shadows it.</summary>
public class ShadowChrome : Decorator
{
    public static readonly StyledProperty<bool> IsAnimationEnabledProperty =
        AvaloniaProperty.Register<ShadowChrome, bool>(nameof(IsAnimationEnabled));

    /// <summary>Whether the chrome animates when shown.</summary>
    public bool IsAnimationEnabled { get => GetValue(IsAnimationEnabledProperty); set => SetValue(IsAnimationEnabledProperty, value); }
}
