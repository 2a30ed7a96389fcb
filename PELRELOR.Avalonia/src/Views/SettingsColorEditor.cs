/*
 * Edits one color preference on a bound CustomizingSettings draft: the selected-text background
 * when the selection flag is set, otherwise the foreground. A palette flyout of preset swatches
 * writes hex text into the text box. Text changes are parsed, stored on the draft and shown in the
 * swatch. The checkbox toggles the draft's matching use-default flag. Until BindDraft supplies a
 * draft, and after Dispose, the edit handlers return early. RefreshControls raises _updating while
 * it writes to the controls, so the change handlers ignore those writes, and each accepted user
 * change ends by calling the changed callback.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PELRELOR.Common.Text;
using PELRELOR.ViewModel.DialogViewModel;
using System;

namespace PELRELOR.Avalonia.Views
{
    internal sealed class SettingsColorEditor : UserControl, IDisposable
    {
        private readonly bool _selection;
        private readonly Func<bool> _canEdit;
        private readonly Action _changed;
        private readonly TextBox _input;
        private readonly CheckBox _useDefault;
        private readonly Button _palette;
        private readonly Border _swatch;
        private readonly TextBlock _error;
        private CustomizingSettings? _draft;
        /// <summary>
        /// True only while RefreshControls writes to the checkbox and text box, so DefaultChanged
        /// and InputChanged do not echo those programmatic changes back into the draft.
        /// </summary>
        private bool _updating;
        private bool _disposed;

        /// <summary>
        /// Holds the last parse error for the text box, or empty when the text parsed;
        /// ValidateForApply reads it.
        /// </summary>
        internal string InputError { get; private set; } = string.Empty;

        internal SettingsColorEditor(string prefix, string label, bool selection, Func<bool> canEdit, Action changed)
        {
            // The prefix gives each child control a per-instance name, e.g. prefix "Fore" yields
            // ForeColorEditor, ForePalette, ForeColorInput and ForePresetFFFFFF.
            Name = prefix + "ColorEditor";
            _selection = selection;
            _canEdit = canEdit;
            _changed = changed;

            var root = new StackPanel { Width = 210, Spacing = 5 };
            var row = new Grid { ColumnSpacing = 6, ColumnDefinitions = ColumnDefinitions.Parse("Auto,*") };
            _swatch = new Border { Width = 22, Height = 20, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1) };
            WorkspaceDesign.UseResource(_swatch, Border.BorderBrushProperty, "PelrelorBorderBrush");
            _palette = new Button { Name = prefix + "Palette", Content = _swatch, Padding = new Thickness(4), MinHeight = 28 };
            string paletteName = string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Strings.Script_ColorPaletteName, label);
            AutomationProperties.SetName(_palette, paletteName);
            ToolTip.SetTip(_palette, paletteName);

            var flyout = new WrapPanel { Width = 192, Margin = new Thickness(4), Orientation = Orientation.Horizontal };
            string[] presets = ["#E5E5E5", "#FFFFFF", "#1C1C1C", "#000000", "#264F78", "#ADD6FF", "#5F9EA0",
                "#00BFFF", "#27AE60", "#FFD700", "#FF8C00", "#E74C3C", "#FF69B4", "#BA55D3", "#800078D4", "#00000000"];
            for (int index = 0; index < presets.Length; index++)
            {
                string hex = presets[index];
                // Each preset is parsed with ParseArgb and unpacked by ColorFromArgb into the
                // swatch color.
                Color color = ColorFromArgb(EditorPreferenceColor.ParseArgb(hex)!.Value);
                // hex[1..] drops the leading '#' from the control name, so "#264F78" becomes
                // prefix + "Preset264F78".
                var button = new Button { Name = prefix + "Preset" + hex[1..], Width = 28, Height = 28, MinHeight = 0, Padding = new Thickness(3), Margin = new Thickness(2), Content = new Border { Width = 20, Height = 20, Background = new SolidColorBrush(color), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray } };
                AutomationProperties.SetName(button, label + " " + hex);
                ToolTip.SetTip(button, hex);
                // hex is declared inside the loop body, so each button's handler captures its own
                // preset string.
                button.Click += (_, _) => SelectPreset(hex);
                flyout.Children.Add(button);
            }
            _palette.Flyout = new Flyout { Content = flyout };
            row.Children.Add(_palette);

            _input = new TextBox { Name = prefix + "ColorInput", MinHeight = 28, Padding = new Thickness(5, 3), FontSize = 12, MaxLength = 96, PlaceholderText = "#RRGGBB / R, G, B" };
            AutomationProperties.SetName(_input, string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Strings.Script_ColorInputName, label));
            ToolTip.SetTip(_input, "#RRGGBB · #AARRGGBB · R, G, B · A, R, G, B (0–255)");
            // PropertyChanged fires for every property, so InputChanged filters on TextProperty.
            _input.PropertyChanged += InputChanged;
            Grid.SetColumn(_input, 1);
            row.Children.Add(_input);
            root.Children.Add(row);

            _useDefault = new CheckBox { Name = prefix + "UseDefault", Content = Properties.Strings.Script_UseDefaultValue, MinHeight = 20, FontSize = 12 };
            AutomationProperties.SetName(_useDefault, string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Strings.Script_UseDefaultValueName, label));
            _useDefault.PropertyChanged += DefaultChanged;
            root.Children.Add(_useDefault);

            _error = new TextBlock { Name = prefix + "ColorError", FontSize = 11, MaxWidth = 210, TextWrapping = TextWrapping.Wrap, IsVisible = false };
            _error.Classes.Add("error");
            root.Children.Add(_error);
            Content = root;
            ActualThemeVariantChanged += EditorThemeChanged;
        }

        /// <summary>
        /// A missing draft counts as default, which keeps input and palette disabled before
        /// BindDraft.
        /// </summary>
        private bool IsDefault => _draft is null || (_selection ? _draft.IsBackgroundUseDefault : _draft.IsForegroundUseDefault);

        private void SelectPreset(string hex)
        {
            // The preset is written only as text, so InputChanged does the parsing, storing and
            // callback exactly as for typed input.
            if (_disposed || !_canEdit() || IsDefault || _draft is null)
                return;
            _input.Text = hex;
            // Setting Text runs InputChanged and the changed callback synchronously, so disposal
            // is checked again before touching the flyout.
            if (!_disposed)
                _palette.Flyout?.Hide();
        }

        private string? StoredColor
        {
            get => _draft is null ? null : _selection ? _draft.SelectedTextBackground : _draft.Foreground;
            set
            {
                // Writes made while no draft is bound are dropped.
                if (_draft is null)
                    return;
                if (_selection)
                    _draft.SelectedTextBackground = value;
                else
                    _draft.Foreground = value;
            }
        }

        /// <summary>
        /// The stored color is used only when not in default mode and it parses. Otherwise the
        /// theme default is used. For example, stored 0x80FF0000 gives a half-transparent red.
        /// </summary>
        internal Color EffectiveColor => !IsDefault && EditorPreferenceColor.TryParseArgb(StoredColor, out uint? value) && value is not null
            ? ColorFromArgb(value.Value) : DefaultColor;

        private Color DefaultColor
        {
            get
            {
                // A solid-color theme brush wins. Otherwise the fallback hex is picked by whether
                // the actual theme variant is Light.
                string resource = _selection ? "PelrelorHexSelectionBrush" : "PelrelorTextBrush";
                string fallback = _selection ? ActualThemeVariant == ThemeVariant.Light ? "#ADD6FF" : "#264F78"
                    : ActualThemeVariant == ThemeVariant.Light ? "#1C1C1C" : "#E5E5E5";
                return this.TryFindResource(resource, out object? value) && value is ISolidColorBrush brush ? brush.Color : Color.Parse(fallback);
            }
        }

        internal void BindDraft(CustomizingSettings draft)
        {
            if (_disposed)
                return;
            _draft = draft;
            // Binding always rewrites the text box from the new draft and clears any error.
            RefreshControls(resetInput: true);
        }

        internal void UseDefault()
        {
            if (_disposed || !_canEdit() || _draft is null)
                return;
            if (_selection)
                _draft.IsBackgroundUseDefault = true;
            else
                _draft.IsForegroundUseDefault = true;
            // An unparsable stored value is cleared. A valid one is kept, so unchecking default
            // later restores it.
            if (!EditorPreferenceColor.TryParseArgb(StoredColor, out _))
                StoredColor = null;
            RefreshControls(resetInput: true);
            if (!_disposed)
                _changed();
        }

        internal void RefreshTheme()
        {
            if (_disposed)
                return;
            // Text is only rewritten in default mode, where it shows the theme color that just
            // changed. A custom color stays as typed.
            RefreshControls(resetInput: IsDefault);
        }

        private void EditorThemeChanged(object? sender, EventArgs args)
        {
            if (_disposed)
                return;
            // A new theme can change DefaultColor and so the effective color, so listeners are
            // told.
            RefreshTheme();
            if (!_disposed)
                _changed();
        }

        private void RefreshControls(bool resetInput)
        {
            if (_disposed)
                return;
            // The finally block clears _updating even when a disposal check returns early.
            _updating = true;
            try
            {
                _useDefault.IsChecked = IsDefault;
                // Writing IsChecked can raise other subscribers' handlers, so disposal is checked
                // again before more writes.
                if (_disposed)
                    return;
                _input.IsEnabled = !IsDefault;
                _palette.IsEnabled = !IsDefault;
                if (_disposed)
                    return;
                _swatch.Background = new SolidColorBrush(EffectiveColor);
                if (resetInput)
                {
                    // Unlike EffectiveColor, this ignores default mode. In default mode with a
                    // parsable stored color, the disabled box shows that color while the swatch
                    // shows the default.
                    Color color = EditorPreferenceColor.TryParseArgb(StoredColor, out uint? value) && value is not null
                        ? ColorFromArgb(value.Value) : DefaultColor;
                    // FormatHex omits alpha when opaque: A=255 gives "#264F78", while A=0x80 gives
                    // "#800078D4".
                    _input.Text = FormatHex(color);
                    SetError(string.Empty);
                }
            }
            finally
            {
                _updating = false;
            }
        }

        private void DefaultChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property != ToggleButton.IsCheckedProperty || _updating || _disposed || !_canEdit() || _draft is null)
                return;
            bool value = _useDefault.IsChecked == true;
            if (_selection)
                _draft.IsBackgroundUseDefault = value;
            else
                _draft.IsForegroundUseDefault = value;
            if (value && !EditorPreferenceColor.TryParseArgb(StoredColor, out _))
                StoredColor = null;
            // Leaving default mode without a valid stored color seeds it with the default color
            // currently shown, so editing starts from what the user sees.
            if (!value && (!EditorPreferenceColor.TryParseArgb(StoredColor, out uint? stored) || stored is null))
                StoredColor = EditorPreferenceColor.Format(ToArgb(DefaultColor));
            RefreshControls(resetInput: true);
            if (!_disposed)
                _changed();
        }

        private void InputChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property != TextBox.TextProperty || _updating || _disposed || !_canEdit() || IsDefault || _draft is null)
                return;
            // Invalid text only shows the error. The draft and swatch keep the last valid color.
            if (!EditorPreferenceColor.TryParseArgb(_input.Text, out uint? value) || value is null)
            {
                SetError(Properties.Strings.Script_ColorFormatError);
                return;
            }
            // The draft receives the value re-formatted through EditorPreferenceColor.Format, not
            // the raw typed text.
            StoredColor = EditorPreferenceColor.Format(value.Value);
            _swatch.Background = new SolidColorBrush(ColorFromArgb(value.Value));
            SetError(string.Empty);
            if (!_disposed)
                _changed();
        }

        internal void ValidateForApply()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SettingsColorEditor));
            // Pending input errors matter only for a custom color, since default mode disables the
            // box.
            if (!IsDefault && InputError.Length > 0)
                throw new FormatException(InputError);
            // The stored value is run through ParseArgb with its result discarded, so any
            // exception it raises reaches the caller.
            EditorPreferenceColor.ParseArgb(StoredColor);
        }

        private void SetError(string message)
        {
            InputError = message;
            _error.Text = message;
            // The error line is shown only for a non-empty message. The text box tooltip switches
            // between the format hint and the message.
            _error.IsVisible = message.Length > 0;
            ToolTip.SetTip(_input, message.Length == 0 ? "#RRGGBB · #AARRGGBB · R, G, B · A, R, G, B (0–255)" : message);
        }

        /// <summary>
        /// Unpacks 32-bit ARGB by shifting, e.g. 0x800078D4 gives A=0x80, R=0x00, G=0x78 and
        /// B=0xD4.
        /// </summary>
        private static Color ColorFromArgb(uint value) => Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        /// <summary>
        /// Inverse of ColorFromArgb, used to store DefaultColor when seeding a custom color.
        /// </summary>
        private static uint ToArgb(Color value) => ((uint)value.A << 24) | ((uint)value.R << 16) | ((uint)value.G << 8) | value.B;
        private static string FormatHex(Color value) => value.A == byte.MaxValue ? $"#{value.R:X2}{value.G:X2}{value.B:X2}" : $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}";

        public void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set first, so any handler reached during teardown returns early.
            _disposed = true;
            _input.PropertyChanged -= InputChanged;
            _useDefault.PropertyChanged -= DefaultChanged;
            ActualThemeVariantChanged -= EditorThemeChanged;
            _palette.Flyout?.Hide();
            // Releasing the draft makes IsDefault true and StoredColor null for any later reads.
            _draft = null;
        }
    }
}
