/*
 * Highlights, in the editor's background layer, the matches of the token under the caret that fall
 * inside the visible text. While active, it listens to caret, selection and document changes. Each
 * of these marks the cached token dirty and asks for a redraw. RefreshWord rebuilds the token
 * lazily from the caret offset, and DocumentChanged shifts or resizes the cached range so it
 * follows edits without a rescan. Draw gets the on-screen matches from GetVisibleSpans and paints
 * a rounded rectangle for each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using ISegment = AvaloniaEdit.Document.ISegment;

namespace PELRELOR.Avalonia.Views;

internal sealed class EditorWordHighlights : IBackgroundRenderer, IDisposable
{
    private static readonly IBrush Fill = new ImmutableSolidColorBrush(Color.Parse("#40C0C0C0"));
    private static readonly IPen Border = new ImmutablePen(0xFFC0C0C0);

    private readonly PelrelorTextEditor _editor;
    /// <summary>
    /// _dirty starts true so that the first query computes the token.
    /// </summary>
    private bool _active, _disposed, _dirty = true;
    private PELRELOR.Common.Text.WordHighlightRange? _word;
    private TextDocument? _document;
    /// <summary>
    /// Holds the document Version at which _word was last known to be valid. It is compared by
    /// reference, not by value.
    /// </summary>
    private object? _wordVersion;

    public KnownLayer Layer => KnownLayer.Background;
    /// <summary>
    /// Reset at the start of each GetVisibleSpans call. It counts every ReadCharacter call,
    /// including those made by RefreshWord during that pass.
    /// </summary>
    internal long CharactersReadLastPass { get; private set; }
    internal string CurrentWord { get { RefreshWord(); return SupportedWord() is { } range ? _editor.Document.GetText(range.Offset, range.Length) : string.Empty; } }
    internal PELRELOR.Common.Text.WordHighlightRange? CurrentRange { get { RefreshWord(); return SupportedWord(); } }
    /// <summary>
    /// Unlike CurrentRange, this returns the token even when its first character fails
    /// IsInitialCharacter.
    /// </summary>
    internal PELRELOR.Common.Text.WordHighlightRange? CurrentTokenRange { get { RefreshWord(); return _word; } }
    public EditorWordHighlights(PelrelorTextEditor editor)
    {
        _editor = editor;
        // Registered at construction, but it draws nothing until SetActive(true), because
        // GetVisibleSpans returns no spans while inactive.
        editor.TextArea.TextView.BackgroundRenderers.Add(this);
    }
    public void SetActive(bool active)
    {
        // Returning early on an unchanged state keeps the handlers from being subscribed twice.
        if (_disposed || _active == active) return;
        _active = active;
        if (active)
        {
            _editor.TextArea.Caret.PositionChanged += CaretChanged;
            _editor.TextArea.SelectionChanged += CaretChanged;
            BindDocument();
        }
        else
        {
            _editor.TextArea.Caret.PositionChanged -= CaretChanged;
            _editor.TextArea.SelectionChanged -= CaretChanged;
            // Clearing the document and the cache makes the next activation rebind and rescan from
            // scratch.
            if (_document is not null) _document.Changed -= DocumentChanged;
            _document = null;
            _word = null;
            _wordVersion = null;
        }
        Invalidate();
    }
    private void CaretChanged(object? sender, EventArgs e) => Invalidate();
    public void Invalidate()
    {
        if (_disposed) return;
        // Rebinding here means a swapped editor Document is noticed on the next caret or selection
        // change.
        if (_active) BindDocument();
        _dirty = true;
        if (_active) _editor.TextArea.TextView.InvalidateVisual();
    }
    private void RefreshWord()
    {
        if (!_active || _disposed || !_editor.WordHighlight) { _word = null; return; }
        if (!_dirty) return;
        _dirty = false;

        var document = _editor.Document;
        if (document is null) { _word = null; return; }
        // A version mismatch means edits happened that DocumentChanged did not track, so the
        // cached range is dropped.
        if (!ReferenceEquals(_wordVersion, document.Version)) _word = null;

        var offset = Math.Clamp(_editor.CaretOffset, 0, document.TextLength);
        var existing = _word;
        // The cached range is reused while the caret lies within it, end inclusive, and it is
        // still bounded by non-word characters. For example, with a word at offset 4 and length 3,
        // caret offsets 4 to 7 reuse it if the characters at 3 and 7 are not word characters.
        if (existing is { } existingWord && existingWord.EndOffset <= document.TextLength && offset >= existingWord.Offset && offset <= existingWord.EndOffset)
        {
            var start = existingWord.Offset > 0 && PELRELOR.Common.Text.WordHighlightMatcher.IsWordCharacter(ReadCharacter(document, existingWord.Offset - 1));
            // This is evaluated only when start is false, which saves one character read.
            var end = !start && existingWord.EndOffset < document.TextLength && PELRELOR.Common.Text.WordHighlightMatcher.IsWordCharacter(ReadCharacter(document, existingWord.EndOffset));
            if (!start && !end) return;
        }

        // Otherwise the token is rescanned through the counting reader, and the version is
        // recorded.
        _word = PELRELOR.Common.Text.WordHighlightMatcher.GetTokenRange(document.TextLength, offset, i => ReadCharacter(document, i));
        _wordVersion = document.Version;
    }
    private PELRELOR.Common.Text.WordHighlightRange? SupportedWord()
    {
        // Tokens whose first character fails IsInitialCharacter are held but not highlighted.
        if (_word is not { } range || !PELRELOR.Common.Text.WordHighlightMatcher.IsInitialCharacter(_editor.Document.GetCharAt(range.Offset)))
            return null;
        return range;
    }

    private void BindDocument()
    {
        if (ReferenceEquals(_document, _editor.Document)) return;
        if (_document is not null) _document.Changed -= DocumentChanged;
        _document = _editor.Document;
        if (_document is not null) _document.Changed += DocumentChanged;
        _word = null;
        _wordVersion = null;
        _dirty = true;
    }

    private void DocumentChanged(object? sender, DocumentChangeEventArgs change)
    {
        // Events from a document other than the bound one are ignored.
        if (_disposed || !_active || !ReferenceEquals(sender, _document)) return;
        _dirty = true;
        // If the stored version already matches, the range needs no further adjustment. Otherwise
        // the version is stored so that RefreshWord keeps the adjusted range.
        if (ReferenceEquals(_wordVersion, _document?.Version)) return;
        _wordVersion = _document?.Version;
        if (_word is not { } word) return;

        var changedEnd = change.Offset + change.RemovalLength;
        // An edit that starts after the word's end leaves the range unchanged.
        if (change.Offset > word.EndOffset) return;
        if (changedEnd < word.Offset)
        {
            // An edit ending strictly before the word shifts only its offset. For example, a word
            // at 10 with length 4, and a deletion of 2 characters at 3 (changedEnd 5), moves the
            // word to offset 8.
            _word = word with { Offset = word.Offset + change.InsertionLength - change.RemovalLength };
        }
        else if (change.Offset == word.EndOffset && change.RemovalLength == 0)
        {
            // Typing right at the word's end extends it by the leading word characters of the
            // inserted text. For example, "foo" followed by an inserted "bar baz" grows by 3 to
            // cover "foobar".
            var suffix = 0;
            while (suffix < change.InsertionLength && PELRELOR.Common.Text.WordHighlightMatcher.IsWordCharacter(change.InsertedText.GetCharAt(suffix))) suffix++;
            _word = word with { Length = word.Length + suffix };
        }
        else if (change.Offset >= word.Offset && changedEnd <= word.EndOffset)
        {
            // An edit inside the word keeps it only if the new length is positive and every
            // inserted character is a word character. Otherwise the range is cleared and
            // RefreshWord rescans.
            var newLength = word.Length + change.InsertionLength - change.RemovalLength;
            var replacementIsWordOnly = newLength > 0;
            for (var i = 0; replacementIsWordOnly && i < change.InsertionLength; i++)
                replacementIsWordOnly = PELRELOR.Common.Text.WordHighlightMatcher.IsWordCharacter(change.InsertedText.GetCharAt(i));
            if (replacementIsWordOnly) _word = word with { Length = newLength };
            else _word = null;
        }
        else _word = null;
    }

     internal IReadOnlyList<PELRELOR.Common.Text.WordHighlightRange> GetVisibleSpans(TextView textView)
     {
        CharactersReadLastPass = 0;
        RefreshWord();
        if (!_active || _disposed || SupportedWord() is not { } range ||
            !textView.VisualLinesValid || textView.Document is not { } document ||
            textView.Bounds.Width <= 0 || textView.Bounds.Height <= 0)
            return Array.Empty<PELRELOR.Common.Text.WordHighlightRange>();

        // The set drops matches found more than once across overlapping columns or elements.
        var unique = new HashSet<PELRELOR.Common.Text.WordHighlightRange>();
         foreach (var line in textView.VisualLines)
         {
             var top = line.VisualTop;
             foreach (var textLine in line.TextLines)
             {
                 var lineTop = top;
                 // Rows advance by the larger of the default and actual heights, but visibility is
                 // tested with the smaller one. Rows below the viewport end the scan, and rows
                 // above it are skipped.
                 top += Math.Max(textView.DefaultLineHeight, textLine.Height);
                 var displayedHeight = Math.Min(textView.DefaultLineHeight, textLine.Height);
                 if (lineTop >= textView.ScrollOffset.Y + textView.Bounds.Height) break;
                 if (lineTop + displayedHeight <= textView.ScrollOffset.Y) continue;
                 foreach (var visible in VisibleColumns(textLine, textView.ScrollOffset.X, textView.Bounds.Width))
                {
                    // Converts the visual column range to document offsets, capping the end at the
                    // document length.
                    var start = line.FirstDocumentLine.Offset + line.GetRelativeOffset(visible.Offset);
                    var end = Math.Min(document.TextLength, line.FirstDocumentLine.Offset + line.GetRelativeOffset(visible.EndOffset));
                    if (end <= start) continue;
                    foreach (var element in line.Elements.OfType<VisualLineText>())
                    {
                        // Intersecting with each VisualLineText element limits the search to text
                        // that maps onto document characters.
                        var elementStart = Math.Max(start, line.FirstDocumentLine.Offset + element.RelativeTextOffset);
                        var elementEnd = Math.Min(end, line.FirstDocumentLine.Offset + element.RelativeTextOffset + element.DocumentLength);
                        if (elementEnd <= elementStart) continue;
                        foreach (var match in PELRELOR.Common.Text.WordHighlightMatcher.FindMatches(document.TextLength, i => ReadCharacter(document, i), range, elementStart, elementEnd - elementStart))
                            unique.Add(match);
                    }
                }
            }
        }

        // Matches are returned sorted by offset.
        return unique.OrderBy(static item => item.Offset).ToArray();
    }

    /// <summary>
    /// Walks the runs left to right, adding each drawable run's width to the x position. For shaped
    /// runs that overlap the span from left to right, it hit-tests the visible edges to find the
    /// covered character range. Other drawable runs only advance x.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<PELRELOR.Common.Text.WordHighlightRange> VisibleColumns(global::Avalonia.Media.TextFormatting.TextLine line, double left, double width)
    {
        var right = left + width;
        var visualX = line.Start;
        foreach (var run in line.TextRuns)
        {
            if (visualX >= right) yield break;
            if (run is global::Avalonia.Media.TextFormatting.DrawableTextRun drawable)
            {
                var runStart = visualX;
                visualX += drawable.Size.Width;
                if (visualX <= left) continue;
                if (run is global::Avalonia.Media.TextFormatting.ShapedTextRun shaped && visualX > runStart)
                {
                    var visibleStart = Math.Max(left, runStart) - runStart;
                    var visibleEnd = Math.Min(right, visualX) - runStart;
                    var visibleX = (visibleStart + visibleEnd) / 2;
                    var glyphs = shaped.GlyphRun;
                    var lineHit = line.GetCharacterHitFromDistance(runStart + visibleX);
                    var glyphHit = glyphs.GetCharacterHitFromDistance(visibleX, out _);
                    // Hit-testing the midpoint against both the line and the glyph run gives the
                    // offset that turns glyph-run indexes into line text-source indexes.
                    var relativeToLine = lineHit.FirstCharacterIndex - glyphHit.FirstCharacterIndex;
                    var startHit = glyphs.GetCharacterHitFromDistance(visibleStart, out _);
                    var endHit = glyphs.GetCharacterHitFromDistance(visibleEnd, out _);
                    int startOffset = relativeToLine + Math.Min(startHit.FirstCharacterIndex, endHit.FirstCharacterIndex);
                    // Taking at least one character per hit makes the range cover the glyph at
                    // each edge.
                    int endOffset = relativeToLine + Math.Max(startHit.FirstCharacterIndex + Math.Max(1, startHit.TrailingLength), endHit.FirstCharacterIndex + Math.Max(1, endHit.TrailingLength));
                    startOffset = Math.Clamp(startOffset, line.FirstTextSourceIndex, line.FirstTextSourceIndex + line.Length);
                    endOffset = Math.Clamp(endOffset, startOffset, line.FirstTextSourceIndex + line.Length);
                    if (endOffset > startOffset) yield return new(startOffset, endOffset - startOffset);
                }
            }
        }
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        foreach (var range in GetVisibleSpans(textView))
        {
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, new Segment(range.Offset, range.Length)))
            {
                var visual = textView.GetVisualLineFromVisualTop(rect.Y + textView.ScrollOffset.Y);
                // When a MonitorRawDetails transformer reports the line as expanded at its start
                // offset, the rectangle height is capped at the default line height.
                var drawRect = visual is not null && textView.LineTransformers.OfType<MonitorRawDetails>().Any(details => details.IsExpandedAtOffset(visual.FirstDocumentLine.Offset))
                    ? new Rect(rect.X, rect.Y, rect.Width, Math.Min(rect.Height, textView.DefaultLineHeight))
                    : rect;
                drawingContext.DrawRectangle(Fill, Border, drawRect, 2, 2);
            }
        }
    }

    /// <summary>
    /// Adapts a range to ISegment for GetRectsForSegment.
    /// </summary>
    private sealed record Segment(int Offset, int Length) : ISegment { public int EndOffset => Offset + Length; }

    public void Dispose()
    {
        if (_disposed) return;
        // SetActive(false) must run before _disposed is set, since SetActive returns early once
        // disposed.
        SetActive(false);
        _disposed = true;
        _word = null;
        _editor.TextArea.TextView.BackgroundRenderers.Remove(this);
        _editor.TextArea.TextView.InvalidateVisual();
    }

    private char ReadCharacter(TextDocument document, int offset)
    {
        CharactersReadLastPass++;
        return document.GetCharAt(offset);
    }
}
