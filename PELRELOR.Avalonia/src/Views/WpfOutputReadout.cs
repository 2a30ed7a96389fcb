using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Keeps the output text box on the metrics-normalized copy of its font (see
/// <see cref="OutputFontCollection"/>), so its lines have the fixed WPF height, and follows later
/// font changes made from outside. Dispose only detaches.
/// </summary>
internal sealed class WpfOutputReadout : IDisposable
{
    private readonly TextBox _editor;
    private FontFamily _originalFamily;
    private bool _updatingFont;
    private bool _disposed;

    internal WpfOutputReadout(TextBox editor)
    {
        _editor = editor;
        _originalFamily = editor.FontFamily;
        editor.PropertyChanged += FontChanged;
        UpdateFont();
    }

    private void FontChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (_disposed || _updatingFont) return;
        // Only outside changes get here, so the family recorded is never the substituted one.
        if (change.Property == TemplatedControl.FontFamilyProperty) _originalFamily = _editor.FontFamily;
        if (change.Property == TemplatedControl.FontFamilyProperty ||
            change.Property == TemplatedControl.FontStyleProperty ||
            change.Property == TemplatedControl.FontWeightProperty ||
            change.Property == TemplatedControl.FontStretchProperty) UpdateFont();
    }

    /// <summary>A family that cannot be normalized is kept as set.</summary>
    private void UpdateFont()
    {
        var family = OutputFontCollection.GetFamily(new Typeface(_originalFamily, _editor.FontStyle,
            _editor.FontWeight, _editor.FontStretch));
        _updatingFont = true;
        try { _editor.SetCurrentValue(TemplatedControl.FontFamilyProperty, family ?? _originalFamily); }
        finally { _updatingFont = false; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _editor.PropertyChanged -= FontChanged;
    }

    /// <summary>
    /// Text presenter that, at the standard font size and with no line height set on its text box,
    /// spaces lines at the fixed height WPF gives that size; at other sizes the font decides.
    /// </summary>
    internal sealed class OutputTextPresenter : TextPresenter
    {
        private readonly TextBox _owner;
        private readonly double _standardFontSize;
        private readonly double _standardLineHeight;

        internal OutputTextPresenter(TextBox owner, double standardFontSize, double standardLineHeight)
        {
            _owner = owner;
            _standardFontSize = standardFontSize;
            _standardLineHeight = standardLineHeight;
        }

        /// <inheritdoc />
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != TextElement.FontSizeProperty && change.Property != LineHeightProperty) return;
            var fixedHeight = double.IsNaN(_owner.LineHeight) && Math.Abs(FontSize - _standardFontSize) < .001;
            var lineHeight = fixedHeight ? _standardLineHeight : _owner.LineHeight;
            // Comparing first keeps the write from coming back here as a change.
            if (!LineHeight.Equals(lineHeight)) SetCurrentValue(LineHeightProperty, lineHeight);
        }
    }
}
