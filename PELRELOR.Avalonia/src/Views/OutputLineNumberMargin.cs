/*
 * Draws line numbers in a margin beside a TextBox, kept in step with the editor's text layout and
 * scroll position. Attaching to the visual tree subscribes to the editor's template, layout and
 * property events, and ConnectTemplate finds the template's text presenter, its nearest
 * ScrollViewer and its ScrollContentPresenter. Layout passes refresh the cached line data, text or
 * font changes drop the cached layout, and scrolling only repaints. GetVisibleLines maps the
 * viewport onto the cached line tops to list the numbered lines currently on screen. Detaching or
 * Dispose unhooks everything and clears the caches.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Controls.Presenters;

using Avalonia.Controls.Primitives;

using Avalonia.Layout;

using Avalonia.Media;

using Avalonia.Media.TextFormatting;

using Avalonia.VisualTree;



namespace PELRELOR.Avalonia.Views;



/// <summary>

/// Renders the displayed numbers outside the text editor. Glyphs are drawn from the editor's own text-line

/// layouts using the current viewport and skip every line that is not visible.

/// </summary>

internal sealed partial class OutputLineNumberMargin : Control, IDisposable

{

    public static readonly StyledProperty<IBrush?> ForegroundProperty =

        AvaloniaProperty.Register<OutputLineNumberMargin, IBrush?>(nameof(Foreground));



    public static readonly StyledProperty<IBrush?> BackgroundProperty =

        AvaloniaProperty.Register<OutputLineNumberMargin, IBrush?>(nameof(Background));



    private readonly TextBox _editor;

    private readonly double _minimumWidth;

    private readonly Thickness _numberPadding;

    private TextPresenter? _presenter;

    private ScrollViewer? _scroll;

    private ScrollContentPresenter? _viewport;

    private TextLayout? _layout;

    private double[] _lineTops = Array.Empty<double>();

    private int[] _logicalLineIndexes = Array.Empty<int>();

    private double _desiredWidth;

    private bool _listening;

    private bool _disposed;



    static OutputLineNumberMargin()

    {

        // A change to either brush invalidates the visual, so the next render uses the new colour.
        AffectsRender<OutputLineNumberMargin>(ForegroundProperty, BackgroundProperty);

    }



    public OutputLineNumberMargin(TextBox editor, double minimumWidth, Thickness numberPadding)

    {

        ArgumentNullException.ThrowIfNull(editor);

        // NaN, infinities and negative widths are rejected, since the value becomes both MinWidth
        // and the starting measured width.
        if (!double.IsFinite(minimumWidth) || minimumWidth < 0)

            throw new ArgumentOutOfRangeException(nameof(minimumWidth));



        _editor = editor;

        _minimumWidth = _desiredWidth = minimumWidth;

        _numberPadding = numberPadding;

        MinWidth = minimumWidth;

        Focusable = false;

        // Pointer input passes through the margin to whatever lies beneath it.
        IsHitTestVisible = false;

        ClipToBounds = true;

        // Keeps fractional layout positions unrounded.
        UseLayoutRounding = false;

    }



    public IBrush? Foreground

    {

        get => GetValue(ForegroundProperty);

        set => SetValue(ForegroundProperty, value);

    }



    public IBrush? Background

    {

        get => GetValue(BackgroundProperty);

        set => SetValue(BackgroundProperty, value);

    }



    internal int LogicalLineCount => _logicalLineIndexes.Length;



    internal bool IsListening => _listening;



    /// <summary>
    /// Reports only the cached width and asks for no height of its own.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(_desiredWidth, 0);



    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)

    {

        base.OnAttachedToVisualTree(e);

        // A disposed margin never resubscribes, and the _listening check stops duplicate handlers
        // when it is attached more than once.
        if (_disposed || _listening)

            return;



        // Must be set before ConnectTemplate, which returns at once while _listening is false.
        _listening = true;

        _editor.TemplateApplied += EditorTemplateApplied;

        _editor.LayoutUpdated += EditorLayoutUpdated;

        _editor.PropertyChanged += EditorPropertyChanged;

        ConnectTemplate();

    }



    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)

    {

        // Clears _listening, so a later attach subscribes again unless the margin was disposed.
        Disconnect();

        base.OnDetachedFromVisualTree(e);

    }



    private void EditorTemplateApplied(object? sender, TemplateAppliedEventArgs e) => ConnectTemplate();



    private void EditorLayoutUpdated(object? sender, EventArgs e)

    {

        // The template parts may not exist at attach time, so any missing part triggers another
        // lookup on later layout passes.
        if (_presenter is null || _scroll is null || _viewport is null)

            ConnectTemplate();

        RefreshLayout();

        InvalidateVisual();

    }



    private void EditorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)

    {

        if (e.Property == TextBox.TextProperty ||

            e.Property == TemplatedControl.FontFamilyProperty ||

            e.Property == TemplatedControl.FontSizeProperty ||

            e.Property == TemplatedControl.FontWeightProperty ||

            e.Property == TemplatedControl.FontStyleProperty ||

            e.Property == TextBox.TextWrappingProperty)

        {

            // Drops the cached layout so it is not reused after the text, font or wrapping
            // changes.
            _layout = null;

            InvalidateVisual();

        }

    }



    private void ConnectTemplate()

    {

        if (!_listening)

            return;



        var presenter = _editor.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault(candidate => candidate.Name == "PART_TextPresenter");

        // The ScrollChanged handler is moved only when the ScrollViewer instance changes, so the
        // same viewer never gets a second handler. If no presenter is found, the scroll, presenter
        // and viewport references all become null.
        var scroll = presenter?.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();

        if (!ReferenceEquals(scroll, _scroll))

        {

            if (_scroll is not null) _scroll.ScrollChanged -= SourceScrolled;

            _scroll = scroll;

            if (_scroll is not null) _scroll.ScrollChanged += SourceScrolled;

        }

        _presenter = presenter;

        _viewport = presenter?.GetVisualAncestors().OfType<ScrollContentPresenter>().FirstOrDefault();

        _layout = null;

        RefreshLayout();

        InvalidateVisual();

    }



    /// <summary>
    /// Scrolling only repaints, because GetVisibleLines recomputes positions through TranslatePoint
    /// each time.
    /// </summary>
    private void SourceScrolled(object? sender, ScrollChangedEventArgs e) => InvalidateVisual();



    private FormattedText Number(string value) =>

        new(value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,

            new Typeface(_editor.FontFamily, _editor.FontStyle, _editor.FontWeight), _editor.FontSize,

            Foreground ?? Brushes.Transparent);



    /// <summary>
    /// Number is 1-based, TextSourceIndex is the character index where the text line starts, and
    /// Top is in this margin's coordinates.
    /// </summary>
    internal readonly record struct VisibleOutputLine(int Number, int TextSourceIndex, double Top, double Height, double Baseline);



    internal IReadOnlyList<VisibleOutputLine> GetVisibleLines()

    {

        RefreshLayout();

        // Returns an empty list when there is no layout, the presenter cannot be translated into
        // this margin, or the visible viewport area is empty.
        if (_layout is null || _presenter?.TranslatePoint(default, this) is not { } origin || ViewportRectangle() is not { } viewport)

            return Array.Empty<VisibleOutputLine>();



        var firstLogicalLine = Array.BinarySearch(_lineTops, viewport.Top - origin.Y);

        firstLogicalLine = firstLogicalLine >= 0 ? firstLogicalLine : Math.Max(0, ~firstLogicalLine - 1);

        var logicalLineCursor = Array.BinarySearch(_logicalLineIndexes, firstLogicalLine);

        logicalLineCursor = logicalLineCursor >= 0 ? logicalLineCursor : ~logicalLineCursor;

        var visible = new List<VisibleOutputLine>();

        while (logicalLineCursor < _logicalLineIndexes.Length)

        {

            var logicalLine = _logicalLineIndexes[logicalLineCursor];

            var line = _layout.TextLines[logicalLine];

            var textTop = origin.Y + _lineTops[logicalLine];

            // Both arrays are searched in ascending order, so once a line starts below the
            // viewport no later line can be visible.
            if (textTop >= viewport.Bottom) break;

            // Lines that end at or above the viewport top are skipped without stopping the loop.
            if (textTop + line.Height > viewport.Top)

                visible.Add(new VisibleOutputLine(logicalLineCursor + 1, line.FirstTextSourceIndex, textTop, line.Height, line.Baseline));

            logicalLineCursor++;

        }

        return visible;

    }



    private Rect? ViewportRectangle()

    {

        if (_viewport?.TranslatePoint(default, this) is not { } origin) return null;

        var contained = this.GetVisualAncestors().Contains(_viewport);

        // When the margin lies inside the viewport, the area is clipped horizontally to the
        // viewport. Otherwise it spans the margin's full width, and vertically it is always
        // clamped to the margin's own height.
        var left = contained ? Math.Max(0, origin.X) : 0;

        var right = contained ? Math.Min(Bounds.Width, origin.X + _viewport.Bounds.Width) : Bounds.Width;

        var top = Math.Max(0, origin.Y);

        var bottom = Math.Min(Bounds.Height, origin.Y + _viewport.Bounds.Height);

        return right > left && bottom > top ? new Rect(left, top, right - left, bottom - top) : null;

    }



    private void Disconnect()

    {

        if (_listening)

        {

            _editor.TemplateApplied -= EditorTemplateApplied;

            _editor.LayoutUpdated -= EditorLayoutUpdated;

            _editor.PropertyChanged -= EditorPropertyChanged;

            _listening = false;

        }

        // Runs even when not listening, so repeated Disconnect or Dispose calls leave no stale
        // references.
        if (_scroll is not null) _scroll.ScrollChanged -= SourceScrolled;

        _scroll = null;

        _viewport = null;

        _presenter = null;

        _layout = null;

        _lineTops = Array.Empty<double>();

        _logicalLineIndexes = Array.Empty<int>();

    }



    public void Dispose()

    {

        // Set first so that a later attach to the visual tree cannot reconnect.
        _disposed = true;

        Disconnect();

    }

}
