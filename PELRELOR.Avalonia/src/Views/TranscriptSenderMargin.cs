/*
 * Draws an AvaloniaEdit left margin with a tinted badge beside each visible transcript line,
 * listing up to three of that line's senders. When it is attached to the visual tree, it
 * subscribes to editor font changes, metadata changes, participant rename messages and text view
 * layout and scroll events. Each of these only invalidates measure or render. Render then samples
 * the visible lines through GetVisibleSenders. Sender identities are turned into names and accent
 * colours by a messenger request and kept in a bounded cache, which is cleared on attach and on
 * detach. Dispose also removes the margin from the editor.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Common.Text;
using PELRELOR.Contracts.Services;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Editor margin that shows, for each visible transcript line, a badge naming its senders.
/// </summary>
public sealed class TranscriptSenderMargin : AbstractMargin, IDisposable, IRecipient<ParticipantRenamedMessage>
{
    private const double Padding = 5;

    /// <summary>
    /// Key holds the upper-cased parts, so lookups ignore case. Fallback carries the display name
    /// only when the id is empty, so senders without an id but with different display names get
    /// separate entries.
    /// </summary>
    private readonly record struct SenderKey(string Sid, string Id, string Role, string Fallback);

    private sealed record ResolvedSender(string Name, Color Accent);

    internal readonly record struct VisibleTranscriptSender(
        int LineNumber,
        int Offset,
        string Text,
        double Top,
        double Height,
        double Baseline,
        Color Accent);

    private readonly PelrelorTextEditor _editor;
    private readonly Func<int, int, IReadOnlyList<SerialMonitorSender>> _senders;
    private readonly Func<bool> _hasSenders;
    private readonly Dictionary<SenderKey, ResolvedSender> _names = new();
    /// <summary>
    /// False once the document is disposed or the editor shows a different buffer; the public
    /// three-argument constructor passes one that always returns true.
    /// </summary>
    private readonly Func<bool> _isCurrent;
    private readonly SerialTranscriptMetadata? _metadata;
    private const int NameCacheLimit = 512;
    private TextView? _view;
    private bool _listening;
    private bool _disposed;
    private bool _hasWidth;
    /// <summary>
    /// Incremented on every attach and detach, so a rename queued to the UI thread can tell that it
    /// belongs to an earlier attachment and drop itself.
    /// </summary>
    private long _attachment;
    /// <summary>
    /// Set to 1 while a metadata refresh is queued on the UI thread, so a burst of changes from
    /// other threads posts only one callback.
    /// </summary>
    private int _postedInvalidation;

    public TranscriptSenderMargin(PelrelorTextEditor editor, WorkspaceDocumentVM document, bool hex)
        : this(
            editor,
            (offset, length) => document.MonitorMetadata.GetLineSenders(hex, offset, length, 4),
            () => document.MonitorMetadata.HasSenders(hex),
            document.MonitorMetadata,
            () => !document.IsDisposed && editor.IsBufferCurrent(hex ? document.HexBuffer : document.TextBuffer))
    {
    }

    /// <summary>
    /// With no metadata object, there is no Changed subscription, and redraws come only from view,
    /// font and rename events.
    /// </summary>
    public TranscriptSenderMargin(
        PelrelorTextEditor editor,
        Func<int, int, IReadOnlyList<SerialMonitorSender>> senders,
        Func<bool> hasSenders)
        : this(editor, senders, hasSenders, null, () => true)
    {
    }

    private TranscriptSenderMargin(
        PelrelorTextEditor editor,
        Func<int, int, IReadOnlyList<SerialMonitorSender>> senders,
        Func<bool> hasSenders,
        SerialTranscriptMetadata? metadata,
        Func<bool> isCurrent)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        _senders = senders ?? throw new ArgumentNullException(nameof(senders));
        _hasSenders = hasSenders ?? throw new ArgumentNullException(nameof(hasSenders));
        _metadata = metadata;
        _isCurrent = isCurrent;
        Name = "TranscriptSenderMargin";
        // The badges are display only: the margin takes no pointer input or focus.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        UseLayoutRounding = false;
        // The margin inserts itself into the editor at construction; Dispose is what takes it out
        // again.
        _editor.TextArea.LeftMargins.Add(this);
    }

    internal bool IsListening => _listening;

    /// <summary>
    /// Returns the transcript rows currently visible, with their sender labels and accent colours.
    /// </summary>
    internal IReadOnlyList<VisibleTranscriptSender> GetVisibleSenders()
    {
        // An empty list is returned while disposed, when there are no senders, when the buffer is
        // not current, or while the visual lines are being rebuilt.
        if (_disposed || !_hasSenders() || !_isCurrent() || TextView is not { VisualLinesValid: true } view)
            return Array.Empty<VisibleTranscriptSender>();
        var document = _editor.Document;
        var rows = new List<VisibleTranscriptSender>();
        foreach (var visual in view.VisualLines)
        {
            var line = visual.FirstDocumentLine;
            if (line.IsDeleted || visual.TextLines.Count == 0 || line.Length == 0)
                continue;
            var text = visual.TextLines[0];
            // VisualTop is in document coordinates; subtracting the vertical scroll offset gives
            // the row's position inside the margin.
            var top = visual.VisualTop - view.ScrollOffset.Y;
            // Rows wholly below the margin or wholly above its top are skipped; the above-check
            // uses the smaller of the first text line's height and the default line height.
            if (top >= Bounds.Height || top + Math.Min(text.Height, view.DefaultLineHeight) <= 0)
                continue;
            var senders = _senders(line.Offset, line.Length);
            // The sender callback is outside code, so state is checked again after it returns; if
            // it was disposed, switched buffer or replaced the document meanwhile, the whole
            // result is dropped instead of mixing stale rows.
            if (_disposed || !_isCurrent() || !ReferenceEquals(document, _editor.Document))
                return Array.Empty<VisibleTranscriptSender>();
            if (senders.Count == 0)
                continue;
            // Only the first three senders are resolved and named, and the first one sets the
            // accent: five senders A to E give "A, B, C …".
            var labels = senders.Take(3).Select(Resolve).ToArray();
            var names = string.Join(", ", labels.Select(static label => label.Name)) + (senders.Count > 3 ? " …" : string.Empty);
            rows.Add(new VisibleTranscriptSender(
                line.LineNumber,
                line.Offset,
                names,
                top,
                text.Height,
                text.Baseline,
                labels[0].Accent));
        }
        return rows;
    }

    private ResolvedSender Resolve(SerialMonitorSender sender)
    {
        var key = Key(sender.SessionId, sender.Id, sender.Role, sender.DisplayName);
        if (_names.TryGetValue(key, out var cached))
            return cached;
        var name = sender.DisplayName;
        string? accent = null;
        // A participant lookup needs all three identity parts; otherwise the display name stands
        // and the accent falls back to the role colour.
        if (sender.SessionId.Length > 0 && sender.Id.Length > 0 && sender.Role.Length > 0)
        {
            try
            {
                var request = new GetParticipant(sender.SessionId, sender.Id, sender.Role);
                // Send runs its handlers before returning, so the response is read straight
                // afterwards; if nobody replies, the display name is kept.
                WeakReferenceMessenger.Default.Send(request);
                if (request.HasReceivedResponse && request.Response is { } participant)
                {
                    name = participant.Name;
                    accent = participant.AccentColor;
                }
            }
            catch (InvalidOperationException)
            {
                // The transcript remains renderable when the tool window is closed or replaced.
            }
        }
        // Fallback results are cached too, so an unresolved sender is not requested again until
        // the cache is cleared or a rename message overwrites its entry.
        var resolved = new ResolvedSender(Label(name, sender.Id, sender.Role), Accent(accent, sender.Role));
        Cache(key, resolved);
        return resolved;
    }

    private void Cache(SenderKey key, ResolvedSender value)
    {
        // Once 512 distinct keys are held, adding a new key drops the whole cache rather than
        // evicting one entry; overwriting an existing key never clears it.
        if (_names.Count >= NameCacheLimit && !_names.ContainsKey(key))
            _names.Clear();
        _names[key] = value;
    }

    private static SenderKey Key(string sid, string id, string role, string fallback)
        => new(sid.ToUpperInvariant(), id.ToUpperInvariant(), role.ToUpperInvariant(), id.Length == 0 ? fallback : string.Empty);

    /// <summary>
    /// The name is used, else the id, else the role; control characters are removed, at most 80
    /// characters kept, then trimmed. A blank name with id "7" gives "7".
    /// </summary>
    private static string Label(string name, string id, string role)
        => new string((string.IsNullOrWhiteSpace(name) ? string.IsNullOrWhiteSpace(id) ? role : id : name)
            .Where(character => !char.IsControl(character))
            .Take(80)
            .ToArray()).Trim();

    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
    {
        // Records whether width was claimed, so Refresh can remeasure only when senders appear or
        // disappear.
        _hasWidth = !_disposed && _hasSenders();
        if (!_hasWidth)
            return default;
        // Width follows font size: 14 gives 14*13+10 = 192, while 5 gives 75, clamped up to 90,
        // and 20 gives 270, clamped down to 260.
        return new global::Avalonia.Size(Math.Ceiling(Math.Clamp(_editor.FontSize * 13 + 10, 90, 260)), 0);
    }

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        // Handlers always come off the old view first; the new view is hooked only while
        // listening, so a view change while detached leaves no subscription behind.
        DisconnectView();
        base.OnTextViewChanged(oldTextView, newTextView);
        if (_listening && !_disposed)
            ConnectView(newTextView);
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        base.OnAttachedToVisualTree(args);
        // A second attach without a detach would subscribe twice, so it is ignored.
        if (_disposed || _listening)
            return;
        _listening = true;
        _attachment++;
        // Cleared so that names are resolved again after re-attachment, as renames were not
        // received while detached.
        _names.Clear();
        _editor.PropertyChanged += EditorChanged;
        if (_metadata is not null)
            _metadata.Changed += MetadataChanged;
        WeakReferenceMessenger.Default.Register(this);
        ConnectView(TextView);
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        Disconnect();
        base.OnDetachedFromVisualTree(args);
    }

    private void ConnectView(TextView? view)
    {
        _view = view;
        if (view is null)
            return;
        view.VisualLinesChanged += ViewChanged;
        view.ScrollOffsetChanged += ViewChanged;
    }

    private void DisconnectView()
    {
        if (_view is not null)
        {
            _view.VisualLinesChanged -= ViewChanged;
            _view.ScrollOffsetChanged -= ViewChanged;
        }
        _view = null;
    }

    private void ViewChanged(object? sender, EventArgs args)
    {
        // Only mark this margin dirty; the next normal render pass samples the stabilized layout.
        InvalidateVisual();
    }

    private void MetadataChanged(object? sender, EventArgs args)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Refresh();
            return;
        }
        // Off the UI thread, only the first change since the last drain posts a callback; the flag
        // is reset before Refresh runs, so a change arriving during it posts again.
        if (Interlocked.Exchange(ref _postedInvalidation, 1) != 0)
            return;
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _postedInvalidation, 0);
            Refresh();
        });
    }

    private void Refresh()
    {
        if (!_listening || _disposed)
            return;
        // Width depends only on whether senders exist, so a remeasure is needed only when that
        // flips.
        if (_hasWidth != _hasSenders())
            InvalidateMeasure();
        InvalidateVisual();
    }

    private void EditorChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property != TemplatedControl.FontFamilyProperty &&
            args.Property != TemplatedControl.FontSizeProperty &&
            args.Property != TemplatedControl.FontWeightProperty &&
            args.Property != TemplatedControl.FontStyleProperty)
        {
            return;
        }
        InvalidateMeasure();
        InvalidateVisual();
    }

    public void Receive(ParticipantRenamedMessage message)
    {
        if (_disposed || !_listening || message.Participant is not { } participant)
            return;
        // An empty fallback matches how Key builds entries for senders with an id, so this
        // replaces the entry Resolve made for the same session, id and role.
        var key = Key(message.Sid, participant.Id, participant.Role, string.Empty);
        var attachment = _attachment;
        var value = new ResolvedSender(Label(participant.Name, participant.Id, participant.Role), Accent(participant.AccentColor, participant.Role));
        // Commit compares the captured attachment, so a rename queued before a detach cannot
        // refill the cache that Disconnect cleared.
        void Commit()
        {
            if (_disposed || !_listening || attachment != _attachment)
                return;
            Cache(key, value);
            InvalidateVisual();
        }
        if (Dispatcher.UIThread.CheckAccess())
            Commit();
        else
            Dispatcher.UIThread.Post(Commit);
    }

    private static Color Accent(string? value, string role)
    {
        // TryParse fails on null or unparsable text, and a fully transparent colour is rejected
        // too; a fixed colour is then picked per role, Host, Guest or any other.
        if (Color.TryParse(value, out var accent) && accent.A > 0)
            return accent;
        return role.Equals("Host", StringComparison.OrdinalIgnoreCase) ? Color.Parse("#4EC9B0")
            : role.Equals("Guest", StringComparison.OrdinalIgnoreCase) ? Color.Parse("#CE9178")
            : Color.Parse("#9CDCFE");
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        foreach (var sender in GetVisibleSenders())
        {
            var brush = new SolidColorBrush(sender.Accent);
            var label = new FormattedText(
                sender.Text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(_editor.FontFamily, _editor.FontStyle, _editor.FontWeight),
                _editor.FontSize,
                brush)
            {
                MaxTextWidth = Math.Max(1, Bounds.Width - Padding * 2 - 8),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            // Align the label's baseline with the baseline of the line's text.
            var textTop = sender.Top + sender.Baseline - label.Baseline;
            var badge = new Rect(
                Padding,
                textTop,
                Math.Max(1, Bounds.Width - Padding * 2),
                Math.Min(sender.Height, label.Height + 2));
            context.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(24, sender.Accent.R, sender.Accent.G, sender.Accent.B)),
                new Pen(new SolidColorBrush(Color.FromArgb(105, sender.Accent.R, sender.Accent.G, sender.Accent.B)), 0.7),
                badge,
                2,
                2);
            context.DrawText(label, new global::Avalonia.Point(Padding + 4, textTop));
        }
    }

    private void Disconnect()
    {
        DisconnectView();
        // The view is always released, but the rest runs only while listening, so repeated calls
        // from detach and Dispose do nothing further.
        if (!_listening)
            return;
        _listening = false;
        _attachment++;
        _editor.PropertyChanged -= EditorChanged;
        if (_metadata is not null)
            _metadata.Changed -= MetadataChanged;
        WeakReferenceMessenger.Default.Unregister<ParticipantRenamedMessage>(this);
        _names.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Disconnect();
        // Removed from the editor's margins only here; detaching keeps the margin registered so it
        // can be attached again.
        _editor.TextArea.LeftMargins.Remove(this);
    }
}
