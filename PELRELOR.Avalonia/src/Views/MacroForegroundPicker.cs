/*
 * Lets the user set the selected macro's trigger-text foreground color, either from twelve preset
 * swatches in a flyout or by typing a hex value. Edits from the text box or a preset are written
 * to the macro's FoundTextForeground. Macro property changes flow back through Update or
 * UpdatePreview into the hex text, the swatch and the preview. The _updating flag stops each
 * handler from reacting to the changes the other one makes. Select must be called whenever the
 * editor's selection changes, and Dispose detaches both event subscriptions.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.ViewModel.DialogViewModel;

namespace PELRELOR.Avalonia.Views;

internal sealed class MacroForegroundPicker : UserControl, IDisposable
{
    private readonly MacroEditorState _editor;
    private readonly TextBox _hex;
    private readonly Border _swatch;
    private readonly Button _palette;
    private readonly SelectableTextBlock _preview;
    private readonly TextBlock _error;
    private MacroItem? _selected;
    /// <summary>
    /// Set while this control writes to the text box or the macro, so that HexPropertyChanged and
    /// MacroChanged ignore the changes it causes.
    /// </summary>
    private bool _updating;
    private bool _disposed;

    internal MacroForegroundPicker(MacroEditorState editor)
    {
        _editor = editor;

        var root = new StackPanel { Spacing = 6, MinWidth = 150 };
        var inputRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _swatch = new Border
        {
            Width = 24,
            Height = 20,
            CornerRadius = new global::Avalonia.CornerRadius(2),
            BorderThickness = new global::Avalonia.Thickness(1),
        };
        WorkspaceDesign.UseResource(_swatch, Border.BorderBrushProperty, "PelrelorBorderBrush");
        _palette = new Button
        {
            Name = "MacroColorPalette",
            Content = _swatch,
            Padding = new global::Avalonia.Thickness(4),
            MinHeight = 28,
        };
        ToolTip.SetTip(_palette, Strings.Macro_ChooseTextColor);
        AutomationProperties.SetName(_palette, Strings.Macro_ChooseTriggerTextColor);

        var palette = new WrapPanel
        {
            Width = 192,
            Orientation = Orientation.Horizontal,
            Margin = new global::Avalonia.Thickness(4),
        };
        // Each preset button is named after its hex digits, so "#FFD700" gives
        // "MacroColorPresetFFD700".
        foreach (string hex in new[]
                 {
                     "#5F9EA0", "#00BFFF", "#27AE60", "#FFD700", "#FF8C00", "#E74C3C",
                     "#FF69B4", "#BA55D3", "#FFFFFF", "#B0B0B0", "#333333", "#000000",
                 })
        {
            global::Avalonia.Media.Color color = global::Avalonia.Media.Color.Parse(hex);
            var item = new Button
            {
                Name = "MacroColorPreset" + hex[1..],
                Width = 28,
                Height = 28,
                MinHeight = 0,
                Padding = new global::Avalonia.Thickness(3),
                Margin = new global::Avalonia.Thickness(2),
                Content = new Border
                {
                    Width = 20,
                    Height = 20,
                    Background = new SolidColorBrush(color),
                    BorderThickness = new global::Avalonia.Thickness(1),
                    BorderBrush = Brushes.Gray,
                },
            };
            ToolTip.SetTip(item, hex);
            AutomationProperties.SetName(item, hex);
            item.Click += (_, _) =>
            {
                // Presets are ignored when the macro uses the default foreground, which matches
                // the palette button being disabled in that state.
                if (_disposed || !_editor.CanEdit || _selected is not { } selected ||
                    selected.UseDefaultMonitoringFG)
                    return;
                // This write raises MacroChanged without _updating set, so Update rewrites the hex
                // text and preview to match the preset.
                selected.FoundTextForeground = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
                _palette.Flyout?.Hide();
            };
            palette.Children.Add(item);
        }
        _palette.Flyout = new Flyout { Content = palette };
        inputRow.Children.Add(_palette);

        _hex = new TextBox
        {
            Name = "MacroColorHex",
            Width = 112,
            MinHeight = 28,
            Padding = new global::Avalonia.Thickness(5, 3),
            FontSize = 12,
            MaxLength = 9,
            PlaceholderText = "#RRGGBB",
        };
        AutomationProperties.SetName(_hex, Strings.Macro_TriggerTextColorHex);
        ToolTip.SetTip(_hex, Strings.Macro_ColorHexTip);
        _hex.PropertyChanged += HexPropertyChanged;
        inputRow.Children.Add(_hex);
        root.Children.Add(inputRow);

        _preview = new SelectableTextBlock
        {
            Name = "MacroColorPreview",
            Text = Strings.Macro_TriggerTextPreview,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 220,
        };
        root.Children.Add(_preview);

        _error = new TextBlock
        {
            Name = "MacroColorError",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 240,
            IsVisible = false,
        };
        _error.Classes.Add("error");
        root.Children.Add(_error);

        Content = root;
        Select(editor.SelectedMacro);
    }

    /// <summary>
    /// The old macro is unsubscribed before it is replaced, so only the current macro's changes
    /// reach this control; a null macro shows the default color with input disabled.
    /// </summary>
    internal void Select(MacroItem? macro)
    {
        if (_disposed) return;
        if (_selected is not null) _selected.PropertyChanged -= MacroChanged;
        _selected = macro;
        if (_selected is not null) _selected.PropertyChanged += MacroChanged;
        Update();
    }

    private void MacroChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (_updating || _disposed) return;
        // A text change only affects the preview; a color or default-flag change also alters the
        // hex text and the enabled state, so it needs a full Update.
        if (args.PropertyName == nameof(MacroItem.MonitoringText))
            UpdatePreview();
        else if (args.PropertyName is nameof(MacroItem.FoundTextForeground) or nameof(MacroItem.UseDefaultMonitoringFG))
            Update();
    }

    private void HexPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == TextBox.TextProperty)
            ApplyText();
    }

    private void Update()
    {
        _updating = true;
        try
        {
            // With no selection this falls back to CadetBlue. An opaque color gets six digits, for
            // example R=95, G=158, B=160 gives "#5F9EA0". Any other alpha is written first, as in
            // "#805F9EA0".
            System.Drawing.Color color = _selected?.FoundTextForeground ?? System.Drawing.Color.CadetBlue;
            _hex.Text = color.A == 255
                ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
                : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            bool enabled = _selected is { UseDefaultMonitoringFG: false };
            _hex.IsEnabled = enabled;
            _palette.IsEnabled = enabled;
            UpdatePreview();
            // The text now matches the model, so any earlier invalid-input error no longer
            // applies.
            SetError(string.Empty);
        }
        finally { _updating = false; }
    }

    private void UpdatePreview()
    {
        System.Drawing.Color color = _selected?.FoundTextForeground ?? System.Drawing.Color.CadetBlue;
        _swatch.Background = new SolidColorBrush(
            global::Avalonia.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        _preview.Text = string.IsNullOrEmpty(_selected?.MonitoringText)
            ? Strings.Macro_TriggerTextPreview
            : _selected.MonitoringText;
        // The preview uses the chosen color only when the macro overrides the default; otherwise
        // it uses the themed text brush.
        if (_selected is { UseDefaultMonitoringFG: false })
            _preview.Foreground = _swatch.Background;
        else
            WorkspaceDesign.UseResource(_preview, TextBlock.ForegroundProperty, "PelrelorTextBrush");
    }

    private void SetError(string error)
    {
        // The error is stored in the editor state as well as shown here; an empty string hides the
        // label.
        _editor.ColorInputError = error;
        _error.Text = error;
        _error.IsVisible = error.Length > 0;
    }

    private void ApplyText()
    {
        // Text changes are ignored while the control itself is writing, after disposal, when
        // editing is not allowed, and for macros that use the default foreground.
        if (_updating || _disposed || !_editor.CanEdit ||
            _selected is not { UseDefaultMonitoringFG: false } selected)
            return;
        // Invalid text leaves the macro's color unchanged and only shows the error, so the user
        // can keep typing.
        if (!TryParse(_hex.Text, out System.Drawing.Color color))
        {
            SetError(Strings.Macro_ColorHexInvalid);
            return;
        }
        _updating = true;
        try
        {
            // _updating is still set here, so the MacroChanged this raises skips Update and does
            // not overwrite the text box while the user is typing.
            selected.FoundTextForeground = color;
            // Handlers of the property change may have disposed this control or changed its
            // selection; in that case the preview is not touched.
            if (_disposed || _selected != selected) return;
            UpdatePreview();
            SetError(string.Empty);
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Accepts "#RRGGBB" or "#AARRGGBB" after trimming. Six digits are made opaque: "#27AE60"
    /// parses to 0x0027AE60, which becomes 0xFF27AE60. Eight digits are used as given, so
    /// "#00FFFFFF" is fully transparent. The int cast keeps the bit pattern for FromArgb.
    /// </summary>
    internal static bool TryParse(string? value, out System.Drawing.Color color)
    {
        color = default;
        string? hex = value?.Trim();
        if (hex is null || hex.Length is not (7 or 9) ||
            hex[0] != '#' ||
            !uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint argb))
            return false;
        if (hex.Length == 7) argb |= 0xff000000;
        color = System.Drawing.Color.FromArgb((int)argb);
        return true;
    }

    /// <summary>
    /// Repeated calls do nothing. Detaching both handlers stops the macro from calling back into a
    /// discarded control.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _hex.PropertyChanged -= HexPropertyChanged;
        if (_selected is not null) _selected.PropertyChanged -= MacroChanged;
        _selected = null;
        _palette.Flyout?.Hide();
    }
}
