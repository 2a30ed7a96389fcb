/*
 * Draws a bracketed timestamp in a left margin beside each visible editor line whose start offset
 * has a timestamp from a lookup delegate. Construction inserts the margin into the text area's
 * left margins. Attaching to the visual tree subscribes to editor font changes, optional metadata
 * changes and the text view's line and scroll events; detaching unsubscribes them, and Dispose
 * also releases bindings and removes the margin. Width is recomputed only when marked dirty, while
 * each render rebuilds the label list through GetVisibleTimestamps.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Common.Text;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Renders timestamps that are stored by offset outside the transcript text.
/// </summary>
public sealed class TranscriptTimestampMargin : AbstractMargin, IDisposable
{
    /// <summary>
    /// When false, MeasureOverride returns a zero size and Render draws nothing.
    /// </summary>
    public static readonly StyledProperty<bool> ShowTimestampsProperty =
        AvaloniaProperty.Register<TranscriptTimestampMargin, bool>(
            nameof(ShowTimestamps),
            true,
            defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// The raw value is normalized into _effectiveFormat on change, and FormatError reports why it
    /// is invalid.
    /// </summary>
    public static readonly StyledProperty<string?> TimeFormatProperty =
        AvaloniaProperty.Register<TranscriptTimestampMargin, string?>(
            nameof(TimeFormat),
            "HH:mm:ss.fff",
            defaultBindingMode: BindingMode.OneWay);

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<TranscriptTimestampMargin, IBrush?>(nameof(Foreground), Brushes.Gray);

    /// <summary>
    /// Filled across the whole bounds only when non-null.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<TranscriptTimestampMargin, IBrush?>(nameof(Background));

    /// <summary>
    /// LeftPadding is the x position of every label; both paddings are added to the measured width.
    /// </summary>
    private const double LeftPadding = 5;
    private const double RightPadding = 9;

    private readonly PelrelorTextEditor _editor;
    /// <summary>
    /// Maps a line's start offset to its timestamp; a null result means that line gets no label.
    /// </summary>
    private readonly Func<int, DateTimeOffset?> _timestampAtOffset;
    /// <summary>
    /// Checked before and again after each lookup so a stale buffer yields no labels.
    /// </summary>
    private readonly Func<bool> _isCurrent;
    /// <summary>
    /// Null for the delegate-only constructor, in which case no Changed subscription is made.
    /// </summary>
    private readonly SerialTranscriptMetadata? _metadata;
    /// <summary>
    /// Binding handles are kept so Dispose can release them.
    /// </summary>
    private readonly List<IDisposable> _bindings = [];
    /// <summary>
    /// The view that actually holds our event handlers, so unsubscribing targets it even after
    /// TextView has changed.
    /// </summary>
    private TextView? _listeningView;
    /// <summary>
    /// Starts equal to the TimeFormat default, so it is consistent before any property change
    /// arrives.
    /// </summary>
    private string _effectiveFormat = "HH:mm:ss.fff";
    private double _desiredWidth;
    /// <summary>
    /// Starts true so the first measure computes the width.
    /// </summary>
    private bool _widthDirty = true;
    private bool _listening;
    private bool _disposed;
    /// <summary>
    /// A 0/1 flag marking that a UI-thread repaint is already queued.
    /// </summary>
    private int _postedInvalidation;

    /// <summary>
    /// The lookup reads the document's monitor metadata for the hex or text side. The margin counts
    /// as current only while the document is not disposed and the editor still shows that side's
    /// buffer.
    /// </summary>
    public TranscriptTimestampMargin(
        PelrelorTextEditor editor,
        WorkspaceDocumentVM document,
        bool hex)
        : this(
            editor,
            offset => document.MonitorMetadata.TryGetTimestamp(hex, offset, out var timestamp) ? timestamp : null,
            document.MonitorMetadata,
            () => !document.IsDisposed && editor.IsBufferCurrent(hex ? document.HexBuffer : document.TextBuffer))
    {
        // Visibility and format follow the document's settings one way.
        _bindings.Add(Bind(ShowTimestampsProperty, new Binding(nameof(WorkspaceDocumentVM.DisplayTimestamps)) { Source = document }));
        _bindings.Add(Bind(TimeFormatProperty, new Binding(nameof(WorkspaceDocumentVM.MonitorTimeFormat)) { Source = document }));
    }

    /// <summary>
    /// No metadata events, no bindings, and the buffer is always treated as current.
    /// </summary>
    public TranscriptTimestampMargin(
        PelrelorTextEditor editor,
        Func<int, DateTimeOffset?> timestampAtOffset)
        : this(editor, timestampAtOffset, null, static () => true)
    {
    }

    private TranscriptTimestampMargin(
        PelrelorTextEditor editor,
        Func<int, DateTimeOffset?> timestampAtOffset,
        SerialTranscriptMetadata? metadata,
        Func<bool> isCurrent)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        _timestampAtOffset = timestampAtOffset ?? throw new ArgumentNullException(nameof(timestampAtOffset));
        _metadata = metadata;
        _isCurrent = isCurrent;
        Name = nameof(TranscriptTimestampMargin);
        // Display only: no pointer input or focus.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        UseLayoutRounding = false;
        WorkspaceDesign.UseResource(this, ForegroundProperty, "PelrelorSecondaryTextBrush");
        // Inserted at index 1, after the first existing margin, or at 0 when there is none.
        _editor.TextArea.LeftMargins.Insert(Math.Min(1, _editor.TextArea.LeftMargins.Count), this);
    }

    public bool ShowTimestamps { get => GetValue(ShowTimestampsProperty); set => SetValue(ShowTimestampsProperty, value); }
    public string? TimeFormat { get => GetValue(TimeFormatProperty); set => SetValue(TimeFormatProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    /// <summary>
    /// Empty when the current format validates.
    /// </summary>
    public string FormatError => MonitorTimestampFormat.TryValidate(TimeFormat, out var error) ? "" : error;
    internal bool IsListening => _listening;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);
        if (args.Property == TimeFormatProperty)
        {
            // A new format changes the label width, so the cached width is marked stale.
            _effectiveFormat = MonitorTimestampFormat.Normalize(TimeFormat);
            _widthDirty = true;
            InvalidateMeasure();
        }
        // Toggling visibility switches the measured width between zero and the cached width.
        if (args.Property == ShowTimestampsProperty)
            InvalidateMeasure();
        if (args.Property == TimeFormatProperty ||
            args.Property == ShowTimestampsProperty ||
            args.Property == ForegroundProperty ||
            args.Property == BackgroundProperty)
            InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (!ShowTimestamps || _disposed)
            return default;
        if (_widthDirty)
        {
            _widthDirty = false;
            double maximumText = 0;
            // Seven consecutive days cover every weekday, so each month name is tried with each
            // day name. The time 23:59:59.9999999 puts the widest hour and fraction digits in
            // place. For the default format every sample gives "[23:59:59.999]".
            for (var month = 1; month <= 12; month++)
                for (var day = 21; day <= 27; day++)
                {
                    var value = new DateTime(2026, month, day, 23, 59, 59, 999, DateTimeKind.Local).AddTicks(9999);
                    maximumText = Math.Max(
                        maximumText,
                        Formatted("[" + value.ToString(_effectiveFormat, CultureInfo.CurrentCulture) + "]").Width);
                }
            // Rounded up to whole units so the label is not clipped; height 0 leaves vertical size
            // to the margin's container.
            _desiredWidth = Math.Ceiling(maximumText + LeftPadding + RightPadding);
        }
        return new Size(_desiredWidth, 0);
    }

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        // The old view is always released; the new one is subscribed only while the margin is
        // attached and not disposed.
        DisconnectView();
        base.OnTextViewChanged(oldTextView, newTextView);
        if (_listening && !_disposed)
            ConnectView(newTextView);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs args)
    {
        base.OnAttachedToVisualTree(args);
        // Guards against a second subscription if attach runs twice without a detach.
        if (_disposed || _listening)
            return;
        _listening = true;
        _editor.PropertyChanged += EditorPropertyChanged;
        if (_metadata is not null)
            _metadata.Changed += MetadataChanged;
        ConnectView(TextView);
        _widthDirty = true;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs args)
    {
        // Not a dispose: a later re-attach subscribes again.
        Disconnect();
        base.OnDetachedFromVisualTree(args);
    }

    private void ConnectView(TextView? view)
    {
        _listeningView = view;
        if (view is not null)
        {
            view.VisualLinesChanged += VisualLinesChanged;
            view.ScrollOffsetChanged += VisualLinesChanged;
        }
    }

    private void DisconnectView()
    {
        if (_listeningView is not null)
        {
            _listeningView.VisualLinesChanged -= VisualLinesChanged;
            _listeningView.ScrollOffsetChanged -= VisualLinesChanged;
        }
        _listeningView = null;
    }

    private void VisualLinesChanged(object? sender, EventArgs args) => InvalidateVisual();

    private void MetadataChanged(object? sender, EventArgs args)
    {
        // On the UI thread the repaint happens at once, without queuing.
        if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            if (_listening && !_disposed)
                InvalidateVisual();
            return;
        }
        // One coalesced UI invocation suffices and prevents Changed handlers on background
        // threads from accumulating queued repaint jobs.
        if (Interlocked.Exchange(ref _postedInvalidation, 1) != 0)
            return;
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before the repaint, so a Changed raised during it queues one
            // more post instead of being lost.
            Interlocked.Exchange(ref _postedInvalidation, 0);
            if (_listening && !_disposed)
                InvalidateVisual();
        });
    }

    private void EditorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Only font properties change the label size, so they alone force a width recompute.
        if (args.Property == TemplatedControl.FontFamilyProperty || args.Property == TemplatedControl.FontSizeProperty ||
            args.Property == TemplatedControl.FontWeightProperty || args.Property == TemplatedControl.FontStyleProperty)
        {
            _widthDirty = true;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Top is relative to the margin's top edge; Height and Baseline come from the line's first
    /// text line.
    /// </summary>
    internal readonly record struct VisibleTranscriptTimestamp(
        int LineNumber,
        int Offset,
        string Text,
        double Top,
        double Height,
        double Baseline);

    internal IReadOnlyList<VisibleTranscriptTimestamp> GetVisibleTimestamps()
    {
        var view = TextView;
        // Returns nothing when hidden, disposed, stale, or while the view's visual lines are being
        // rebuilt.
        if (_disposed || !ShowTimestamps || !_isCurrent() || view is null || !view.VisualLinesValid)
            return Array.Empty<VisibleTranscriptTimestamp>();
        var document = _editor.Document;
        var result = new List<VisibleTranscriptTimestamp>(view.VisualLines.Count);
        foreach (var visual in view.VisualLines)
        {
            var line = visual.FirstDocumentLine;
            // Skips deleted lines, lines without text lines, and the empty final line that sits at
            // the document's end.
            if (line.IsDeleted || visual.TextLines.Count == 0 || (line.Length == 0 && line.Offset == document.TextLength))
                continue;
            var text = visual.TextLines[0];
            var top = visual.VisualTop - view.ScrollOffset.Y;
            // Drops lines wholly below the margin or above its top, using the smaller of text
            // height and default line height.
            if (top >= Bounds.Height || top + Math.Min(text.Height, view.DefaultLineHeight) <= 0)
                continue;
            var timestamp = _timestampAtOffset(line.Offset);
            // The lookup may run other code, so state is checked again; if the buffer or document
            // changed, the whole list is discarded rather than mixing old and new lines.
            if (_disposed || !_isCurrent() || !ReferenceEquals(document, _editor.Document))
                return Array.Empty<VisibleTranscriptTimestamp>();
            if (timestamp is null)
                continue;
            // Shown in local time with the current culture, bracketed to match the width samples.
            var label = "[" + timestamp.Value.LocalDateTime.ToString(_effectiveFormat, CultureInfo.CurrentCulture) + "]";
            result.Add(new VisibleTranscriptTimestamp(line.LineNumber, line.Offset, label, top, text.Height, text.Baseline));
        }
        return result;
    }

    /// <summary>
    /// Uses the editor's font so label sizes match the text and the measured width.
    /// </summary>
    private FormattedText Formatted(string text)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(_editor.FontFamily, _editor.FontStyle, _editor.FontWeight),
            _editor.FontSize, Foreground ?? Brushes.Gray);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_disposed || !ShowTimestamps)
            return;
        if (Background is not null)
            context.FillRectangle(Background, new Rect(Bounds.Size));
        foreach (var visible in GetVisibleTimestamps())
        {
            var formatted = Formatted(visible.Text);
            context.DrawText(formatted,
                new Point(LeftPadding, visible.Top + visible.Baseline - formatted.Baseline));
        }
    }

    private void Disconnect()
    {
        // The view is released even when not listening; the other handlers only while listening.
        DisconnectView();
        if (!_listening)
            return;
        _listening = false;
        _editor.PropertyChanged -= EditorPropertyChanged;
        if (_metadata is not null)
            _metadata.Changed -= MetadataChanged;
    }

    public void Dispose()
    {
        // Safe to call more than once; later calls do nothing.
        if (_disposed)
            return;
        _disposed = true;
        Disconnect();
        foreach (var binding in _bindings)
            binding.Dispose();
        _bindings.Clear();
        // The result of Remove is ignored, since the margin may already be gone.
        _ = _editor.TextArea.LeftMargins.Remove(this);
    }
}
