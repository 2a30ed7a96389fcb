// Stand-in for ActiproSoftware's Avalonia controls: the theme resource names, written from
// PELRELOR's calls, not the vendor's code.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ActiproSoftware.UI.Avalonia.Themes;

/// <summary>Theme resources (brushes, sizes) that <see cref="ModernTheme"/> supplies.</summary>
public enum ThemeResourceKind
{
    DefaultForegroundBrush,
    BorderThickness, ThinBorderThickness, DefaultCornerRadius, ThinCornerRadius,
    GlobalPadding, ContentControlPadding, MediumLeftMarginThickness, GridSplitterPreviewOpacity,
    SettingsCardHeaderIconSize, SettingsCardPadding, SettingsCardBorderThickness, SettingsCardCornerRadius,
    DataGridForegroundNormal, DataGridForegroundDisabled, DataGridForegroundSelectedDisabled,
    ScrollBarThumbBackgroundPointerOverVertical, ScrollBarThumbBackgroundPointerOverHorizontal,
    ScrollBarThumbBackgroundPressedVertical, ScrollBarThumbBackgroundPressedHorizontal,
    ScrollBarLineArrowBackgroundPointerOver, ScrollBarLineArrowBackgroundPressed,
    ScrollBarLineArrowBackgroundDisabled,
}

/// <summary>Control themes that <see cref="ModernTheme"/> supplies besides the default ones.</summary>
public enum ControlThemeKind
{
    /// <summary>A small borderless button holding an icon.</summary>
    IconButtonSmallCompact,
    /// <summary>A borderless button that looks like text until pointed at.</summary>
    ButtonText,
}

/// <summary>Glyph data templates that <see cref="ModernTheme"/> supplies.</summary>
public enum GlyphTemplateKind
{
    LockClosed, LockOpen, PinItem, UnpinItem,
}

/// <summary>Turns a theme enum value into the key its resource is stored under.</summary>
public static class ThemeResourceKeys
{
    /// <summary>The resource key of a theme resource.</summary>
    public static string ToResourceKey(this ThemeResourceKind kind) => "Theme" + kind;

    /// <summary>The resource key of a control theme.</summary>
    public static string ToResourceKey(this ControlThemeKind kind) => "ControlTheme" + kind;

    /// <summary>The resource key of a glyph data template.</summary>
    public static string ToResourceKey(this GlyphTemplateKind kind) => "GlyphTemplate" + kind;
}

/// <summary>Attached theme options for standard controls.</summary>
public static class ThemeProperties
{
    /// <summary>Whether a toggle switch sits at the far (trailing) edge of its space.</summary>
    public static readonly AttachedProperty<bool> ToggleSwitchHasFarAffinityProperty =
        AvaloniaProperty.RegisterAttached<ToggleSwitch, bool>("ToggleSwitchHasFarAffinity", typeof(ThemeProperties));

    static ThemeProperties()
    {
        ToggleSwitchHasFarAffinityProperty.Changed.AddClassHandler<ToggleSwitch>((toggle, change) =>
            toggle.HorizontalAlignment = change.GetNewValue<bool>() ? HorizontalAlignment.Right : HorizontalAlignment.Stretch);
    }

    /// <summary>Puts the switch at the far edge (true) or back to stretching (false).</summary>
    public static void SetToggleSwitchHasFarAffinity(ToggleSwitch toggle, bool value) =>
        toggle.SetValue(ToggleSwitchHasFarAffinityProperty, value);
}
