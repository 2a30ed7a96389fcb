/*
 * Provides a find-and-replace panel, shown in a flyout above a CSharpScriptEditor, for plain or
 * regex search with optional case matching, stepping forwards or backwards, and replacing one hit
 * or all hits. Each operation takes a snapshot of the document text and version through
 * TrySnapshot. It scans that text through Matches, which pages through PelrelorSnapshotSearch
 * under one SearchBudget. Before touching the selection or the text, it uses IsCurrent and the
 * captured field values to confirm that nothing changed meanwhile. The _last and _zeroReplacement
 * pairs remember an empty hit so that a repeated Find or Replace steps past it, and edits to the
 * query or either checkbox clear them through InvalidateSnapshot. The _operating flag turns away
 * nested calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Document;
using PELRELOR.Contracts.Control;
using PELRELOR.ViewModel.Control;
using PELRELOR.ViewModel.Properties;
using ScriptEditor = PELRELOR.Avalonia.Properties.Strings;

namespace PELRELOR.Avalonia.Views;

public sealed class CSharpScriptSearchPanel : UserControl, IDisposable
{
    readonly CSharpScriptEditor _editor;
    readonly Flyout _flyout;
    readonly TextBox _query, _replacement;
    readonly CheckBox _case, _regex;
    readonly StackPanel _replacementRow;
    readonly TextBlock _status;
    /// <summary>
    /// _last holds the range chosen by the last successful Find, or the caret after an empty-match
    /// replacement. _zeroReplacement holds only that caret. Each is valid only together with the
    /// matching version field.
    /// </summary>
    PelrelorEditorSelection? _last, _zeroReplacement;
    /// <summary>
    /// These versions are compared with object ==, so a match means the very same version object,
    /// not an equal one.
    /// </summary>
    object? _lastVersion, _zeroReplacementVersion;
    /// <summary>
    /// While _operating is true, Find, ReplaceCurrent and ReplaceAll return at once with null,
    /// false or 0.
    /// </summary>
    bool _disposed, _operating;

    /// <summary>
    /// This caps one search or replace run at 300 ms. The token also stops PelrelorSnapshotSearch, and
    /// Check covers work between calls. Cancellation surfaces as OperationCanceledException, which
    /// Describe reports as a timeout.
    /// </summary>
    private sealed class SearchBudget : IDisposable
    {
        readonly Stopwatch _watch = Stopwatch.StartNew();

        readonly CancellationTokenSource _cancellation =
            new(TimeSpan.FromMilliseconds(300));

        public CancellationToken Token => _cancellation.Token;

        public void Check()
        {
            Token.ThrowIfCancellationRequested();

            // The stopwatch lets Check fail as soon as 300 ms have elapsed, even before the
            // timer-driven cancellation has been observed on the token.
            if (_watch.ElapsedMilliseconds > 300)
                throw new OperationCanceledException(Token);
        }

        public void Dispose() => _cancellation.Dispose();
    }

    /// <summary>
    /// Reports false after Dispose, whatever state the flyout is in.
    /// </summary>
    public bool IsOpened => !_disposed && _flyout.IsOpen;

    /// <summary>
    /// Open sets the replacement row's visibility, so the mode is read back from it.
    /// </summary>
    public bool IsReplaceMode => _replacementRow.IsVisible;

    public string SearchPattern
    {
        get => _query.Text ?? string.Empty;
        set => _query.Text = value ?? string.Empty;
    }

    public string ReplacementText
    {
        get => _replacement.Text ?? string.Empty;
        set => _replacement.Text = value ?? string.Empty;
    }

    public bool MatchCase
    {
        get => _case.IsChecked == true;
        set => _case.IsChecked = value;
    }

    public bool UseRegex
    {
        get => _regex.IsChecked == true;
        set => _regex.IsChecked = value;
    }

    public string? ErrorMessage { get; private set; }

    public string StatusMessage => _status.Text ?? string.Empty;

    internal CSharpScriptSearchPanel(CSharpScriptEditor editor)
    {
        _editor = editor;
        Name = "ScriptSearchPanel";
        MaxWidth = 460;

        var panel = new StackPanel { Spacing = 7, Margin = new Thickness(2) };

        _query = new TextBox
        {
            Name = "ScriptSearchQuery",
            PlaceholderText = ScriptEditor.Script_SearchPlaceholder,
            MaxLength = 4096,
            Width = 360
        };
        // Editing the query drops the remembered empty hit, so the next FindNext does not skip a
        // position that belonged to the old pattern.
        _query.TextChanged += (_, _) => InvalidateSnapshot();
        // Enter searches forward and Shift+Enter backward, while Escape closes the panel and hands
        // focus back to the editor. Marking the key as handled keeps it from reaching other
        // handlers.
        _query.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) FindPrevious();
                else FindNext();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                _editor.Focus();
                e.Handled = true;
            }
        };
        panel.Children.Add(_query);

        var options = new WrapPanel { Orientation = Orientation.Horizontal };
        _case = new CheckBox { Name = "ScriptSearchCase", Content = ScriptEditor.Script_MatchCase, Margin = new(0, 0, 8, 0) };
        _regex = new CheckBox { Name = "ScriptSearchRegex", Content = ScriptEditor.Script_UseRegex, Margin = new(0, 0, 8, 0) };
        _case.IsCheckedChanged += (_, _) => InvalidateSnapshot();
        _regex.IsCheckedChanged += (_, _) => InvalidateSnapshot();
        options.Children.Add(_case);
        options.Children.Add(_regex);
        options.Children.Add(ActionButton(ScriptEditor.Script_FindPrevious,
            "ScriptSearchPrevious", () => FindPrevious()));
        options.Children.Add(ActionButton(ScriptEditor.Script_FindNext,
            "ScriptSearchNext", () => FindNext()));
        options.Children.Add(ActionButton(Resource.Close,
            "ScriptSearchClose", Close));
        panel.Children.Add(options);

        _replacementRow = new StackPanel { Spacing = 6, IsVisible = false };
        _replacement = new TextBox
        {
            Name = "ScriptReplacement",
            PlaceholderText = ScriptEditor.Script_ReplacementPlaceholder,
            MaxLength = 200_000
        };
        _replacementRow.Children.Add(_replacement);
        var replaceButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        replaceButtons.Children.Add(ActionButton(ScriptEditor.Script_ReplaceCurrent,
            "ScriptReplaceCurrent", () => ReplaceCurrent()));
        replaceButtons.Children.Add(ActionButton(ScriptEditor.Script_ReplaceAll,
            "ScriptReplaceAll", () => ReplaceAll()));
        _replacementRow.Children.Add(replaceButtons);
        panel.Children.Add(_replacementRow);

        _status = new TextBlock
        {
            Name = "ScriptSearchStatus",
            Text = Avalonia.Services.CommandKeys.ReturnKeyNames(ScriptEditor.Script_SearchKeyHint),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            FontSize = 11
        };
        panel.Children.Add(_status);
        Content = panel;

        // The panel itself is the flyout's content. Open anchors it to the editor, and Dispose
        // detaches it again.
        _flyout = new Flyout
        {
            Placement = PlacementMode.TopEdgeAlignedRight,
            Content = this
        };
    }

    public void Open(bool replace = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The mode is applied even when the editor is not attached, so IsReplaceMode reflects the
        // request although nothing is shown.
        _replacementRow.IsVisible = replace;

        if (!_editor.IsAttachedToVisualTree())
            return;

        _editor.QuickInfo.Invalidate("search opened");
        _flyout.ShowAt(_editor);
        // Focusing is posted at Loaded priority so that it runs after pending layout work. The
        // IsOpened check drops it if the flyout was closed or the panel disposed in the meantime.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsOpened)
                return;

            _query.Focus();
            _query.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    public void Close() => _flyout.Hide();

    public void InvalidateSnapshot()
    {
        _last = null;
        _lastVersion = null;
        _zeroReplacement = null;
        _zeroReplacementVersion = null;
    }

    public PelrelorEditorSelection? FindNext() => Find(false);

    public PelrelorEditorSelection? FindPrevious() => Find(true);

    /// <summary>
    /// Searches the snapshot, selects and reveals the hit, records it in _last, and returns the
    /// selected range, or null on no match, on a change, or on an error.
    /// </summary>
    private PelrelorEditorSelection? Find(bool previous)
    {
        if (_disposed || _operating)
            return null;

        if (!TrySnapshot(out var document, out var version, out var text))
            return null;

        // The field values are captured so that Current can later detect the user editing them
        // while the search runs.
        var query = SearchPattern;
        var matchCase = MatchCase;
        var regex = UseRegex;

        _operating = true;

        try
        {
            int selection = _editor.SelectionStart;
            using var budget = new SearchBudget();

            SerialSearchMatch? match;

            // Backward search enumerates every match from offset 0 and keeps the last one starting
            // before the selection start; if there is none, it wraps to the final match in the
            // text. For example, with matches at 5, 20 and 40, a selection at 20 yields 5, and a
            // selection at 3 yields 40.
            if (previous)
            {
                SerialSearchMatch? last = null;

                match = null;

                foreach (var item in Matches(
                    text, query, matchCase, regex, 0, budget))
                {
                    if (item.Offset < selection)
                        match = item;

                    last = item;
                }

                match ??= last;
            }
            else
            {
                // Forward search begins after the current selection, so repeating FindNext on a
                // non-empty hit moves on to the next one.
                int start = selection + _editor.SelectionLength;

                // An empty hit (for example a regex like ^) leaves the selection empty. If the
                // caret still sits on the remembered empty hit in the same version, the search
                // starts one code point later so that it does not return the same spot again. For
                // example, an empty hit at 10 makes the search start at 11.
                if (_editor.SelectionLength == 0 &&
                    _lastVersion == version &&
                    _last == new PelrelorEditorSelection(selection, 0))
                    start = Advance(text, start);

                // Advance can return text.Length + 1 at the end of the text. In that case no
                // forward scan runs and only the wrap-around search below applies.
                match = start <= text.Length
                    ? Matches(text, query, matchCase, regex, start, budget)
                        .FirstOrDefault()
                    : null;
                // Wraps around to the start of the text; this is skipped when the first scan
                // already began at 0.
                if (match is null && start != 0)
                    match = Matches(text, query, matchCase, regex,
                        0, budget).FirstOrDefault();
            }

            if (match is null)
            {
                SetStatus(ScriptEditor.Script_NoMatches);
                return null;
            }

            // Current is true only while the same document object and version are in place and the
            // query and options are unchanged. It is handed to TrySelectRange and checked again
            // after RevealSelection, in case anything changed during either call.
            bool Current() =>
                IsCurrent(document, version) &&
                query == SearchPattern &&
                matchCase == MatchCase &&
                regex == UseRegex;

            if (!Current() ||
                !_editor.TrySelectRange(match.Offset, match.Length, Current))
            {
                ReportError(ScriptEditor.Script_SourceChangedSearchAgain);
                return null;
            }

            _editor.RevealSelection();

            if (!Current())
            {
                ReportError(ScriptEditor.Script_SourceChangedSearchAgain);
                return null;
            }

            // Remembering the hit lets a following FindNext on an empty match step past it.
            _last = new PelrelorEditorSelection(match.Offset, match.Length);
            _lastVersion = version;

            SetStatus(string.Format(CultureInfo.CurrentCulture,
                ScriptEditor.Script_MatchPosition, match.Line,
                match.Column, match.Length));

            return _last;
        }
        catch (Exception error) when (IsSearchError(error))
        {
            ReportError(Describe(error));
            return null;
        }
        finally
        {
            _operating = false;
        }
    }

    /// <summary>
    /// Replaces the hit at the selection. If the selection is not exactly a match, it first calls
    /// FindNext to select the next one and then replaces that hit, so one click both finds and
    /// replaces.
    /// </summary>
    public bool ReplaceCurrent()
    {
        if (_disposed || _operating || _editor.IsReadOnly)
            return false;

        if (!TrySnapshot(out var document, out var version, out var text))
            return false;

        var query = SearchPattern;
        var replacement = ReplacementText;
        var matchCase = MatchCase;
        var regex = UseRegex;

        using var budget = new SearchBudget();

        try
        {
            int start = _editor.SelectionStart;

            // After an empty match was replaced, the caret sits at the remembered position.
            // Advancing one code point keeps the same empty position from being replaced again on
            // every click.
            if (_editor.SelectionLength == 0 &&
                version == _zeroReplacementVersion &&
                _zeroReplacement == new PelrelorEditorSelection(start, 0))
                start = Advance(text, start);

            SerialSearchMatch? match = start <= text.Length
                ? Matches(text, query, matchCase, regex, start, budget)
                    .FirstOrDefault()
                : null;

            if (match is null)
            {
                SetStatus(ScriptEditor.Script_NoMatches);
                return false;
            }

            // This check is skipped when start was advanced, so in that case the first hit after
            // the advanced start is replaced directly without selecting it first.
            if (start == _editor.SelectionStart &&
                (match.Offset != _editor.SelectionStart ||
                 match.Length != _editor.SelectionLength))
            {
                // FindNext runs before _operating is set, because it returns null while that flag
                // is true.
                var selected = FindNext();

                if (selected is null || !IsCurrent(document, version))
                    return false;

                // Line and column are not used for replacing, so they are left as zero.
                match = new SerialSearchMatch(
                    selected.Offset, selected.Length, 0, 0, string.Empty);
            }

            _operating = true;

            // The regex is rebuilt with the same options so that ExpandReplacement can re-run it
            // at the hit and expand its $ tokens.
            var expression = ReplacementExpression(query, matchCase, regex);
            var expanded = ExpandReplacement(
                text, match, replacement, expression, budget);

            budget.Check();

            // If the document or any field changed while the replacement was being expanded,
            // Changed reports the change and returns false.
            if (!IsCurrent(document, version) ||
                query != SearchPattern ||
                replacement != ReplacementText ||
                matchCase != MatchCase ||
                regex != UseRegex)
                return Changed();

            if (!_editor.TryReplaceSourceRange(
                    match.Offset, match.Length, expanded, version))
            {
                // An error message from the editor takes precedence over the generic failure text.
                ReportError(_editor.EditErrorMessage ??
                    ScriptEditor.Script_ReplaceFailed);
                return false;
            }

            // After an empty-match replacement, the caret is stored both as _last and as
            // _zeroReplacement under the new version, so the next Find or Replace steps past it.
            // After a non-empty replacement, _last is cleared because the old range no longer
            // holds a match.
            _last = match.Length == 0
                ? new PelrelorEditorSelection(_editor.CaretOffset, 0)
                : null;
            _lastVersion = document.Version;

            if (match.Length == 0)
            {
                _zeroReplacement = _last;
                _zeroReplacementVersion = document.Version;
            }

            SetStatus(ScriptEditor.Script_ReplacedOne);
            return true;
        }
        catch (Exception error) when (IsSearchError(error))
        {
            ReportError(Describe(error));
            return false;
        }
        finally
        {
            _operating = false;
        }
    }

    /// <summary>
    /// Collects every match from offset 0 in one pass over the snapshot, expands each one, and
    /// applies them as a single batch through TryApplySourceEdits. It returns the number of
    /// replacements, or 0 on no match, on a change, or on an error.
    /// </summary>
    public int ReplaceAll()
    {
        if (_disposed || _operating || _editor.IsReadOnly)
            return 0;

        if (!TrySnapshot(out var document, out var version, out var text))
            return 0;

        var query = SearchPattern;
        var replacement = ReplacementText;
        var matchCase = MatchCase;
        var regex = UseRegex;

        _operating = true;

        try
        {
            var edits = new List<CSharpScriptEditor.SourceEdit>();
            using var budget = new SearchBudget();
            var expression = ReplacementExpression(query, matchCase, regex);
            // Tracks the length the document will have after the edits; it is a long so that the
            // sums cannot overflow. For example, 1000 characters with three 4-character hits
            // replaced by "abcdef" gives 1000 + 3 × 2 = 1006.
            long expandedLength = text.Length;

            foreach (var match in Matches(
                         text, query, matchCase, regex, 0, budget))
            {
                string value = ExpandReplacement(
                    text, match, replacement, expression, budget);

                expandedLength += value.Length - match.Length;

                // The looser in-loop cap only stops runaway growth early, because later shrinking
                // replacements can bring the total back down. The check against 200_000 after the
                // loop is the real limit on the result.
                if (expandedLength > 400_000)
                    throw new ArgumentException(
                        ScriptEditor.Script_ReplacementTooLong);

                edits.Add(new CSharpScriptEditor.SourceEdit(
                    match.Offset, match.Length, value));
            }

            // Applies the time budget once more after enumeration has finished, before anything is
            // edited.
            budget.Check();

            if (edits.Count == 0)
            {
                SetStatus(ScriptEditor.Script_NoMatches);
                return 0;
            }

            if (expandedLength > 200_000)
                throw new ArgumentException(
                    ScriptEditor.Script_ReplacementTooLong);

            if (!IsCurrent(document, version) ||
                query != SearchPattern ||
                replacement != ReplacementText ||
                matchCase != MatchCase ||
                regex != UseRegex)
            {
                Changed();
                return 0;
            }

            if (!_editor.TryApplySourceEdits(edits, version))
            {
                ReportError(_editor.EditErrorMessage ??
                    ScriptEditor.Script_ReplaceFailed);
                return 0;
            }

            SetStatus(string.Format(CultureInfo.CurrentCulture,
                ScriptEditor.Script_ReplacedMany, edits.Count));

            return edits.Count;
        }
        catch (Exception error) when (IsSearchError(error))
        {
            ReportError(Describe(error));
            return 0;
        }
        finally
        {
            _operating = false;
        }
    }

    /// <summary>
    /// Lazily yields matches from start onward, asking PelrelorSnapshotSearch for pages of up to
    /// 200 hits. Matches whose start or end falls inside a surrogate pair are dropped. Because this
    /// is an iterator, the budget checks run as the caller enumerates, and FirstOrDefault stops
    /// after the first page.
    /// </summary>
    IEnumerable<SerialSearchMatch> Matches(
        string text, string query, bool matchCase, bool regex,
        int start, SearchBudget budget)
    {
        for (; start <= text.Length;)
        {
            budget.Check();

            var page = 
                PelrelorSnapshotSearch.Find(
                    text, query, matchCase, regex, start, 200, budget.Token);

            foreach (var match in page.Matches)
            {
                budget.Check();

                if (Boundary(text, match.Offset) &&
                    Boundary(text, match.Offset + match.Length))
                    yield return match;
            }

            // Stops when the search reports no further hits, and also when a page comes back
            // empty, which could otherwise loop without progress.
            if (!page.HasMore ||  page.Matches.Count == 0)
                break;

            var last = page.Matches[^1];

            // The next page starts after the last hit. An empty last hit moves one code point
            // forward instead, so the scan does not ask for the same position again.
            start = last.Length == 0
                ? Advance(text, last.Offset)
                : last.Offset + last.Length;
        }
    }

    /// <summary>
    /// Moves one code point forward, skipping a whole surrogate pair. At or past the end it returns
    /// text.Length + 1, which every start &lt;= text.Length test treats as beyond the text. For
    /// example, in "a😀" (length 3), position 1 advances to 3.
    /// </summary>
    private static int Advance(string text, int position)
    {
        if (position >= text.Length)
            return text.Length + 1;

        return char.IsHighSurrogate(text[position]) &&
               position + 1 < text.Length &&
               char.IsLowSurrogate(text[position + 1])
            ? position + 2
            : position + 1;
    }

    /// <summary>
    /// True unless the offset falls between a high and a low surrogate. Offsets 0 and text.Length
    /// always count as boundaries; in "a😀b", offset 2 is not one.
    /// </summary>
    private static bool Boundary(string text, int offset) =>
        offset <= 0 || offset >= text.Length ||
        !char.IsHighSurrogate(text[offset - 1]) ||
        !char.IsLowSurrogate(text[offset]);

    /// <summary>
    /// Plain search returns null, so the replacement is inserted literally. Invalid patterns throw
    /// ArgumentException from the constructor. Each match gets 150 ms, and exceeding it throws
    /// RegexMatchTimeoutException, which Describe reports as a timeout.
    /// </summary>
    private static Regex? ReplacementExpression(
        string query, bool matchCase, bool regex)
    {
        if (!regex)
            return null;

        return new Regex(query,
            RegexOptions.CultureInvariant |
            (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase),
            TimeSpan.FromMilliseconds(150));
    }

    /// <summary>
    /// Re-runs the regex at the hit and requires exactly the same span; otherwise it throws
    /// MatchChanged. It then copies the replacement literally and passes each recognised $ token to
    /// Match.Result on its own, capping the output at 200_000 characters.
    /// </summary>
    private static string ExpandReplacement(
        string text, SerialSearchMatch found, string replacement,
        Regex? expression, SearchBudget budget)
    {
        if (expression is null)
            return replacement;

        var match = expression.Match(text, found.Offset);

        if (!match.Success || match.Index != found.Offset ||
            match.Length != found.Length)
            throw new InvalidOperationException(
                ScriptEditor.Script_MatchChanged);

        var output = new StringBuilder(
            Math.Min(replacement.Length, 200_000));

        void Write(ReadOnlySpan<char> value)
        {
            if ((long)output.Length + value.Length > 200_000)
                throw new ArgumentException(
                    ScriptEditor.Script_ReplacementTooLong);

            output.Append(value);
        }

        for (int i = 0; i < replacement.Length;)
        {
            budget.Check();

            int marker = replacement.IndexOf('$', i);

            if (marker < 0)
            {
                Write(replacement.AsSpan(i));
                break;
            }

            Write(replacement.AsSpan(i, marker - i));
            i = marker;

            // A lone $ at the very end is written literally.
            if (i + 1 >= replacement.Length)
            {
                Write("$");
                break;
            }

            char kind = replacement[i + 1];
            int next = i + 1;

            // These single-character tokens cover $$, $&, $`, $', $+ and $_.
            if (kind is '$' or '&' or '`' or '\'' or '+' or '_')
                next++;
            else if (kind is >= '0' and <= '9')
            {
                next++;
                while (next < replacement.Length &&
                       replacement[next] is >= '0'
                           and <= '9')
                    next++;
            }
            else if (kind == '{')
            {
                // For ${…}, the scan looks for whichever comes first of } and $. Only a closing }
                // completes a token such as "${year}"; otherwise the $ is written literally.
                int close = replacement.AsSpan(i + 2)
                    .IndexOfAny('}', '$');

                if (close >= 0 &&
                    replacement[i + 2 + close] == '}')
                    next = i + 3 + close;
            }

            // If next did not move, the character after $ is not a token start, so "$x" writes "$"
            // and continues from x.
            if (next == i + 1)
                Write("$");
            else
                Write(match.Result(replacement[i..next]));

            i = next;
        }

        return output.ToString();
    }

    /// <summary>
    /// Must run on the UI thread, because VerifyAccess throws otherwise. An empty query only sets a
    /// prompt, and documents longer than 200_000 characters are refused with an error, so callers
    /// always receive text within the limit.
    /// </summary>
    bool TrySnapshot(
        out TextDocument document, out object version, out string text)
    {
        Dispatcher.UIThread.VerifyAccess();

        document = _editor.Document;
        version = document.Version;
        text = string.Empty;

        if (SearchPattern.Length == 0)
        {
            SetStatus(ScriptEditor.Script_EnterSearchTerm);
            return false;
        }

        if (document.TextLength > 200_000)
        {
            ReportError(
                ScriptEditor.Script_SourceExceedsSearchLimit);
            return false;
        }

        text = document.Text;
        return true;
    }

    /// <summary>
    /// Fails once the editor holds a different document, or when the document's version object is
    /// not the one from the snapshot, and always fails after Dispose.
    /// </summary>
    bool IsCurrent(TextDocument document, object version) =>
        !_disposed && ReferenceEquals(_editor.Document, document) &&
        ReferenceEquals(document.Version, version);

    bool Changed()
    {
        ReportError(
            ScriptEditor.Script_SourceOrSearchChanged);
        return false;
    }

    internal void ReportError(string text) => SetStatus(text, error: true);
    /// <summary>
    /// ErrorMessage is set only by error statuses, and any normal status clears it. Clearing the
    /// foreground restores the styled colour.
    /// </summary>
    void SetStatus(string text, bool error = false)
    {
        ErrorMessage = error ? text : null;
        _status.Text = text;

        if (error)
            _status.Foreground = Brushes.OrangeRed;
        else
            _status.ClearValue(TextBlock.ForegroundProperty);
    }

    static bool IsSearchError(Exception error) => error is
        ArgumentException or
        InvalidOperationException or
        OperationCanceledException or
        RegexMatchTimeoutException;

    /// <summary>
    /// Timeouts and cancellations map to a single timeout message; every other error shows its
    /// exception text inside the generic search error format.
    /// </summary>
    static string Describe(Exception error) => error is
        RegexMatchTimeoutException or OperationCanceledException
            ? ScriptEditor.Script_SearchTimedOut
            : string.Format(CultureInfo.CurrentCulture,
                ScriptEditor.Script_SearchReplaceError, error.Message);

    static Button ActionButton(
        string text, string name, Action action)
    {
        var button = new Button
        {
            Content = text,
            Name = name,
            Padding = new(6, 3),
            Margin = new(0, 0, 4, 0),
            FontSize = 11
        };
        button.Click += (_, _) => action();

        return button;
    }

    /// <summary>
    /// Dispose can be called more than once. After it, Open throws and the search methods return
    /// null, false or 0.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        Close();
        _disposed = true;

        _flyout.Content = null;
    }
}
