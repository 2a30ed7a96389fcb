/*
 * Builds undoable edit plans for a C# script editor: caret and line indentation, line commenting,
 * line breaks with automatic indentation, and whole-document formatting. CreatePlan validates the
 * source and selection, splits the text into Line records, and either handles a line command
 * itself or hands off to NewLine or Format. Every path expresses its change as replacements in
 * pre-edit offsets and passes them through Plan, which drops no-op edits, sorts and checks them,
 * and maps the selection and caret into post-edit offsets. Formatting parses the source with
 * Roslyn, normalizes whitespace, and accepts the result only when tokens and comments match one
 * for one, so its edits touch only the whitespace between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PELRELOR.Script.Properties;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PELRELOR.Script;

/// <summary>Provides undoable integrated syntax-tree editing commands.</summary>
public static class ScriptEditorEditService
{
    /// <summary>Maximum number of UTF-16 code units accepted as one source document.</summary>
    /// <remarks>The limit prevents one integrated editing request from allocating an unbounded syntax graph.</remarks>
    public const int MaximumSourceCharacters = 200000;
    /// <summary>
    /// The indentation unit; the literal 4 in the column arithmetic below is the same width, used
    /// as the tab stop.
    /// </summary>
    private const string Indentation = "    ";

    /// <summary>Creates source edits for the specified editing command.</summary>
    public static ScriptEditorEditPlan CreatePlan(
        string source,
        int selectionStart,
        int selectionLength,
        int caretOffset,
        ScriptEditorEditCommand command,
        CancellationToken cancellationToken = default)
    {
        // Runs first so that Lines, the parser and every offset lookup see only in-range,
        // well-formed input.
        Validate(source, selectionStart, selectionLength, caretOffset, cancellationToken);
        var lines = Lines(source);
        if (command == ScriptEditorEditCommand.InsertNewLine)
            return NewLine(source, lines, selectionStart, selectionLength, cancellationToken);
        if (command == ScriptEditorEditCommand.FormatDocument)
            return Format(source, lines, selectionStart, selectionLength, caretOffset, cancellationToken);
        // Rejects any other value, including undefined numeric casts of the enum.
        if (command is not (ScriptEditorEditCommand.Indent or ScriptEditorEditCommand.Unindent or
            ScriptEditorEditCommand.CommentLines or ScriptEditorEditCommand.UncommentLines))
            throw new ArgumentOutOfRangeException(nameof(command));

        var edits = new List<ScriptEditorTextEdit>();
        // Caret-only Indent pads to the next tab stop, with a tab advancing to the next multiple
        // of four. For a line "\tab" with the caret after "b", the tab reaches column 4 and the
        // letters reach 6, so 4 - 6 % 4 = 2 spaces are inserted.
        if (command is ScriptEditorEditCommand.Indent && selectionLength is 0)
        {
            var line = FindLine(lines, caretOffset);
            var visualColumn = 0;
            for (var at = line.Start; at < caretOffset; at++)
                visualColumn += source[at] == '\t' ? 4 - visualColumn % 4 : 1;
            edits.Add(new(caretOffset, 0, new(' ', 4 - visualColumn % 4)));
        }
        else
        {
            var firstIndex = FindLineIndex(lines, selectionStart);
            var lastIndex = FindLineIndex(lines, selectionStart + selectionLength);
            if (selectionLength > 0 && lastIndex > firstIndex && lines[lastIndex].Start == selectionStart + selectionLength)
                --lastIndex;
            for (var index = firstIndex; index <= lastIndex; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = lines[index];
                if (command == ScriptEditorEditCommand.Indent)
                {
                    // Inserted on every line in range, blank or whitespace-only lines included.
                    edits.Add(new(line.Start, 0, Indentation));
                    continue;
                }
                if (command == ScriptEditorEditCommand.Unindent)
                {
                    var remove = 0;
                    // Removes leading spaces and tabs until one tab stop's worth of columns is
                    // reached: "  \tx" loses three characters (1, 2, then the tab jumps to 4),
                    // while "\t  x" loses only the tab.
                    for (var column = 0; column < 4 && line.Start + remove < line.End && IsIndent(source[line.Start + remove]); remove++)
                        column += source[line.Start + remove] == '\t' ? 4 - column % 4 : 1;
                    if (remove != 0) edits.Add(new(line.Start, remove, string.Empty));
                    continue;
                }
                // The marker goes after the existing indentation, so the indentation stays in
                // front of it.
                var first = line.Start;
                while (first < line.End && IsIndent(source[first])) first++;
                if (command == ScriptEditorEditCommand.CommentLines)
                {
                    // Lines holding only spaces and tabs get no marker.
                    if (first < line.End) edits.Add(new(first, 0, "// "));
                }
                else if (first + 1 < line.End && source[first] == '/' && source[first + 1] == '/')
                {
                    // Removes the "//" together with one following space when present, matching
                    // what CommentLines inserts.
                    var length = first + 2 < line.End && source[first + 2] == ' ' ? 3 : 2;
                    edits.Add(new(first, length, string.Empty));
                }
            }
        }

        // Plan maps the selection; a caret insertion at the caret moves the caret past the
        // inserted spaces.
        return Plan(source, edits, selectionStart, selectionLength, caretOffset, cancellationToken);
    }

    private static ScriptEditorEditPlan NewLine(
        string source,
        IReadOnlyList<Line> lines,
        int start,
        int length,
        CancellationToken token)
    {
        // The copied indentation is the line's leading whitespace up to the caret only, so
        // breaking inside the indentation keeps just the part before the caret.
        var current = FindLine(lines, start);
        var code = current.Start;
        while (code < start && IsIndent(source[code])) code++;
        var indent = source[current.Start..code];
        // Uses the same line-break sequence as the nearby lines rather than a fixed one.
        var breakText = NewLineAt(source, lines, start);
        var replacement = breakText + indent;
        // Starts as the selection length, so a selection is replaced by the break.
        var replacementLength = length;
        var root = TrustedScriptCompilationEnvironment.Parse(source, token).GetRoot(token);
        // Inside strings and comments the break keeps plain indentation and no brace or label
        // handling is applied.
        if (!IsLiteralOrComment(root, start))
        {
            // A default token has RawKind 0, which is how the check below detects a caret at
            // offset 0.
            var previous = start > 0 ? root.FindToken(start - 1) : default;
            var nextStart = start + length;
            while (nextStart < current.End && IsIndent(source[nextStart])) nextStart++;
            var next = nextStart < source.Length ? root.FindToken(nextStart) : default;
            // Extra indentation applies only when nothing but spaces or tabs lies between the
            // previous token and the caret.
            var onlyIndentationBeforeCaret = previous.RawKind is not 0 && previous.Span.End <= start &&
                OnlyIndent(source, previous.Span.End, start);
            if (onlyIndentationBeforeCaret && previous.IsKind(SyntaxKind.OpenBraceToken))
            {
                replacement = breakText + indent + Indentation;
                // When the next token is the "}" of the same node, the brace is moved to its own
                // line at the original indentation, and the whitespace before it is also replaced.
                // "{|}" at indent "" becomes "{\n    \n}".
                if (next.IsKind(SyntaxKind.CloseBraceToken) && next.Span.Start == nextStart && previous.Parent == next.Parent)
                {
                    replacement += breakText + indent;
                    replacementLength += nextStart - start - length;
                }
            }
            else if (onlyIndentationBeforeCaret && previous.IsKind(SyntaxKind.ColonToken) && previous.Parent is SwitchLabelSyntax)
                replacement = breakText + indent + Indentation;
        }
        // Plan is used for validation and filtering; its selection is discarded because the caret
        // is recomputed below in post-edit offsets.
        var plan = Plan(source, [new(start, replacementLength, replacement)], start, length, start, token);
        // The caret lands after the break and copied indentation, plus one unit when a level was
        // added, so a moved "}" stays below it.
        var caret = start + breakText.Length + indent.Length;
        if (replacement.StartsWith(breakText + indent + Indentation, StringComparison.Ordinal))
            caret += Indentation.Length;
        return new(plan.Edits, caret, 0, caret);
    }

    private static bool IsLiteralOrComment(SyntaxNode root, int offset)
    {
        if (root.FullSpan.Length == 0) return false;
        // Examines the character before the caret, clamped into the document; a caret just after a
        // closing quote therefore counts as inside the literal.
        var position = Math.Min(Math.Max(0, offset - 1), root.FullSpan.End - 1);
        // Searching inside structured trivia lets doc comments and directives be found; any
        // structured trivia is treated like a comment.
        var trivia = root.FindTrivia(position, true);
        if (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) ||
            trivia.IsKind(SyntaxKind.MultiLineCommentTrivia) ||
            trivia.IsKind(SyntaxKind.DocumentationCommentExteriorTrivia) ||
            trivia.HasStructure)
            return true;
        var token = root.FindToken(position, true);
        if (token.IsKind(SyntaxKind.StringLiteralToken) ||
            token.IsKind(SyntaxKind.CharacterLiteralToken) ||
            token.IsKind(SyntaxKind.InterpolatedStringStartToken) ||
            token.IsKind(SyntaxKind.InterpolatedStringTextToken) ||
            token.IsKind(SyntaxKind.InterpolatedStringEndToken) ||
            token.IsKind(SyntaxKind.InterpolatedVerbatimStringStartToken) ||
            token.IsKind(SyntaxKind.InterpolatedSingleLineRawStringStartToken) ||
            token.IsKind(SyntaxKind.InterpolatedMultiLineRawStringStartToken))
            return true;
        var node = token.Parent;
        // Covers tokens that sit within documentation comment structure rather than in ordinary
        // trivia.
        return node is not null && node.AncestorsAndSelf(true).Any(static node => node is DocumentationCommentTriviaSyntax);
    }

    private static ScriptEditorEditPlan Format(
        string source,
        IReadOnlyList<Line> lines,
        int start,
        int length,
        int caret,
        CancellationToken token)
    {
        var root = TrustedScriptCompilationEnvironment.Parse(source, token).GetRoot(token);
        // Any parse error leaves the document untouched, with an empty plan and the original
        // selection.
        if (root.GetDiagnostics().Any(static diagnostic => diagnostic.Severity == DiagnosticSeverity.Error))
            return new([], start, length, caret);

        var original = Anchors(root, source, lines, token);
        // Also gives up on more than 50000 anchors or any token nested deeper than 256 nodes;
        // Take(257) caps the counting work.
        if (original.Count > 50000 || original.Any(static anchor => anchor.IsToken && anchor.Token.Parent is not null &&
            anchor.Token.Parent.Ancestors(true).Take(257).Count() > 256))
            return new([], start, length, caret);
        token.ThrowIfCancellationRequested();
        // Four-space indentation and the document's own line break near the caret.
        var normalized = root.NormalizeWhitespace(Indentation, NewLineAt(source, lines, caret), false);
        var normalizedText = normalized.ToFullString();
        var normalizedLines = Lines(normalizedText);
        var normalizedAnchors = Anchors(normalized, normalizedText, normalizedLines, token);
        // The normalized text must have the same anchors in the same order, with equal kinds and
        // equal token text; otherwise nothing changes, which keeps every later edit to whitespace
        // only.
        if (original.Count != normalizedAnchors.Count)
            return new([], start, length, caret);
        for (var index = 0; index < original.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            if (original[index].Kind != normalizedAnchors[index].Kind ||
                original[index].IsToken != normalizedAnchors[index].IsToken ||
                original[index].IsToken && original[index].Text != normalizedAnchors[index].Text)
                return new([], start, length, caret);
        }

        var edits = new List<ScriptEditorTextEdit>();
        var originalGap = 0;
        var normalizedGap = 0;
        // Walks the gaps between anchors: gap 0 runs from offset 0 to the first anchor, the last
        // from the final anchor to the document end, giving one more gap than anchors.
        for (var index = 0; index <= original.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var originalEnd = index == original.Count ? source.Length : original[index].Start;
            var normalizedEnd = index == normalizedAnchors.Count ? normalizedText.Length : normalizedAnchors[index].Start;
            var originalText = source[originalGap..originalEnd];
            var normalizedTextGap = normalizedText[normalizedGap..normalizedEnd];
            // A gap holding anything but whitespace in either text means the two do not line up,
            // so formatting is abandoned.
            if (!originalText.All(char.IsWhiteSpace) || !normalizedTextGap.All(char.IsWhiteSpace))
                return new([], start, length, caret);
            if (index < normalizedAnchors.Count)
                normalizedTextGap = IndentCommentInsideClosingBrace(
                    originalText, normalizedTextGap, original[index].IsStandaloneComment,
                    normalizedAnchors[index], normalizedText, normalizedLines);
            // Keeps the original break sequences and count in each gap, taking only the
            // indentation from the normalized text.
            normalizedTextGap = PreserveNewLines(originalText, normalizedTextGap, NewLineAt(source, lines, originalGap));
            AddMinimalEdit(edits, originalGap, originalText, normalizedTextGap);
            if (index < original.Count)
            {
                originalGap = original[index].End;
                normalizedGap = normalizedAnchors[index].End;
            }
        }
        return Plan(source, edits, start, length, caret, token);
    }

    private static List<Anchor> Anchors(
        SyntaxNode root, string source, IReadOnlyList<Line> lines, CancellationToken token)
    {
        var anchors = new List<Anchor>();
        // Caches, per line start, the offset of that line's first non-indent character.
        var commentIndentEnds = new Dictionary<int, int>();
        void AddTrivia(SyntaxTrivia trivia, SyntaxToken owner)
        {
            // Whitespace and line breaks form the gaps, so they and empty trivia are not anchors.
            if (trivia.FullSpan.Length == 0 ||
                trivia.IsKind(SyntaxKind.WhitespaceTrivia) || trivia.IsKind(SyntaxKind.EndOfLineTrivia))
                return;
            var end = trivia.FullSpan.End;
            // For a documentation comment, trailing spaces and tabs after its last line break are
            // left out of the anchor, so that indentation belongs to the following gap and can be
            // reformatted.
            if (trivia.GetStructure() is DocumentationCommentTriviaSyntax)
            {
                var exclusiveEnd = end;
                while (exclusiveEnd > trivia.FullSpan.Start && IsIndent(source[exclusiveEnd - 1])) exclusiveEnd--;
                if (exclusiveEnd > trivia.FullSpan.Start && (source[exclusiveEnd - 1] == '\r' || source[exclusiveEnd - 1] == '\n'))
                    end = exclusiveEnd;
            }
            // A comment is standalone when it starts at the first non-indent character of its
            // line.
            anchors.Add(new() { Start = trivia.FullSpan.Start, End = end, Kind = trivia.RawKind, TriviaOwner = owner,
                IsStandaloneComment = (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) || trivia.IsKind(SyntaxKind.MultiLineCommentTrivia)) &&
                    IsFirstContentOnLine(trivia.FullSpan.Start),
                Text = source[trivia.FullSpan.Start..end] });
        }
        bool IsFirstContentOnLine(int offset)
        {
            var line = FindLine(lines, offset);
            if (!commentIndentEnds.TryGetValue(line.Start, out var codeStart))
            {
                codeStart = line.Start;
                while (codeStart < line.End && IsIndent(source[codeStart])) codeStart++;
                commentIndentEnds.Add(line.Start, codeStart);
            }
            return offset == codeStart;
        }
        foreach (var nodeToken in root.DescendantTokens())
        {
            token.ThrowIfCancellationRequested();
            foreach (var trivia in nodeToken.LeadingTrivia) AddTrivia(trivia, nodeToken);
            // Zero-length tokens, such as the end-of-file token, produce no anchor.
            if (nodeToken.Span.Length > 0)
                anchors.Add(new() { Start = nodeToken.Span.Start, End = nodeToken.Span.End, Kind = nodeToken.RawKind,
                    IsToken = true, Token = nodeToken, Text = nodeToken.Text });
            foreach (var trivia in nodeToken.TrailingTrivia) AddTrivia(trivia, nodeToken);
        }
        return anchors;
    }

    /// <summary>
    /// One token or non-whitespace trivia with its span in its own document; Token is set only for
    /// tokens and TriviaOwner only for trivia, and Text is compared only for tokens.
    /// </summary>
    private sealed class Anchor
    {
        public int Start;
        public int End;
        public int Kind;
        public bool IsToken;
        public SyntaxToken Token;
        public SyntaxToken TriviaOwner;
        public bool IsStandaloneComment;
        public string Text = string.Empty;
    }

    /// <summary>
    /// A standalone comment leading the "}" of a block, type, namespace or accessor list is
    /// indented one level deeper than that brace instead of at the brace's indentation, but only
    /// when the normalized brace is first on its line.
    /// </summary>
    private static string IndentCommentInsideClosingBrace(
        string originalGap, string gap, bool wasStandalone, Anchor anchor,
        string normalizedSource, IReadOnlyList<Line> normalizedLines)
    {
        if (!wasStandalone || anchor.IsToken ||
            anchor.Kind is not ((int)SyntaxKind.SingleLineCommentTrivia or (int)SyntaxKind.MultiLineCommentTrivia) ||
            !anchor.TriviaOwner.IsKind(SyntaxKind.CloseBraceToken) ||
            anchor.TriviaOwner.Parent is not BlockSyntax and not BaseTypeDeclarationSyntax and
                not NamespaceDeclarationSyntax and not AccessorListSyntax)
            return gap;
        var ownerLine = FindLine(normalizedLines, anchor.TriviaOwner.Span.Start);
        if (!OnlyIndent(normalizedSource, ownerLine.Start, anchor.TriviaOwner.Span.Start))
            return gap;
        // Keeps the normalized gap's breaks; with none, falls back to the original gap up to its
        // last break. A brace at column 4 puts the comment at column 8.
        var lineBreak = gap.LastIndexOfAny(['\r', '\n']);
        var prefix = gap[..(lineBreak + 1)];
        if (lineBreak < 0) prefix = originalGap[..(originalGap.LastIndexOfAny(['\r', '\n']) + 1)];
        return prefix + new string(' ', anchor.TriviaOwner.Span.Start - ownerLine.Start + Indentation.Length);
    }

    private static string PreserveNewLines(string original, string normalized, string fallback)
    {
        var originalBreaks = Breaks(original);
        var normalizedBreaks = Breaks(normalized);
        // When the normalizer joined lines that the original kept apart, the original gap is kept
        // as it was.
        if (originalBreaks.Count > 0 && normalizedBreaks.Count == 0) return original;
        if (normalizedBreaks.Count == 0) return normalized;
        var normalizedIndent = normalized[(normalized.LastIndexOfAny(['\r', '\n']) + 1)..];
        var builder = new StringBuilder();
        // Blank lines are never removed: the break count is the larger of the two, original break
        // strings are reused in order and extra ones use the fallback. Original "\r\n\r\n  "
        // against normalized "\n    " yields "\r\n\r\n    ".
        var count = Math.Max(originalBreaks.Count, normalizedBreaks.Count);
        for (var index = 0; index < count; index++)
            builder.Append(index < originalBreaks.Count ? originalBreaks[index] : fallback);
        return builder.Append(normalizedIndent).ToString();
    }

    /// <summary>
    /// Returns each "\r\n", lone "\r" and "\n" in order, ignoring all other characters.
    /// </summary>
    private static List<string> Breaks(string text)
    {
        var result = new List<string>();
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\r')
            {
                if (index + 1 < text.Length && text[index + 1] == '\n')
                {
                    result.Add("\r\n");
                    index++;
                }
                else
                    result.Add("\r");
            }
            else if (text[index] == '\n')
                result.Add("\n");
        }
        return result;
    }

    private static void AddMinimalEdit(
        List<ScriptEditorTextEdit> edits, int offset, string original, string replacement)
    {
        if (original == replacement) return;
        // Trims the common prefix and suffix so the edit covers only the differing middle.
        var prefix = 0;
        while (prefix < original.Length && prefix < replacement.Length && original[prefix] == replacement[prefix])
            prefix++;
        var suffix = 0;
        while (suffix < original.Length - prefix && suffix < replacement.Length - prefix &&
            original[^(suffix + 1)] == replacement[^(suffix + 1)])
            suffix++;
        // Moves a prefix or suffix boundary back by one when it would fall between "\r" and "\n",
        // so no edit splits that pair.
        if (prefix > 0 && prefix < original.Length && original[prefix - 1] == '\r' && original[prefix] == '\n')
            prefix--;
        if (suffix > 0 && suffix < original.Length - prefix && original[original.Length - suffix - 1] == '\r' &&
            original[original.Length - suffix] == '\n')
            suffix--;
        edits.Add(new(offset + prefix, original.Length - prefix - suffix,
            replacement[prefix..(replacement.Length - suffix)]));
    }

    private static ScriptEditorEditPlan Plan(
        string source, IEnumerable<ScriptEditorTextEdit> edits, int start, int length, int caret,
        CancellationToken token)
    {
        // Replacements equal to the text they cover are dropped; the sort is stable, so insertions
        // at one offset keep their creation order.
        var ordered = edits.Where(edit => source.Substring(edit.Offset, edit.Length) != edit.Text)
            .OrderBy(edit => edit.Offset).ToArray();
        long expectedLength = source.Length;
        var previousEnd = -1;
        foreach (var edit in ordered)
        {
            token.ThrowIfCancellationRequested();
            // Edits may touch but not overlap; any overlap, split surrogate pair or ill-formed
            // replacement throws.
            if (edit.Offset < previousEnd || !Boundary(source, edit.Offset) ||
                !Boundary(source, edit.Offset + edit.Length) || !WellFormed(edit.Text))
                throw new ArgumentException(ScriptStrings.Ed_InvalidEditRange);
            previousEnd = edit.Offset + edit.Length;
            // Counted in a long so the summed growth of many edits cannot overflow before the
            // limit check.
            expectedLength += edit.Text.Length - edit.Length;
        }
        if (expectedLength > MaximumSourceCharacters)
            throw new ArgumentException(ScriptStrings.Scr_SourceTooLong);
        if (length == 0)
        {
            // A bare caret moves past text inserted exactly at its position.
            var mappedCaret = Map(ordered, caret, true);
            return new(ordered, mappedCaret, 0, mappedCaret);
        }
        // The start maps before and the end after insertions at their positions, so text inserted
        // at either boundary ends up selected; the caret keeps the side it was on.
        var mappedStart = Map(ordered, start, false);
        var mappedEnd = Map(ordered, start + length, true);
        var mappedActive = caret == start ? mappedStart : caret == start + length ? mappedEnd : Map(ordered, caret, true);
        return new(ordered, mappedStart, mappedEnd - mappedStart, mappedActive);
    }

    /// <summary>
    /// Expects edits sorted by offset and accumulates their size changes. A position inside a
    /// replaced range keeps its relative offset, clamped to the new text: for an edit at 10
    /// replacing 4 characters with "ab", position 13 maps to 12 and position 20 to 18.
    /// </summary>
    private static int Map(IReadOnlyList<ScriptEditorTextEdit> edits, int position, bool afterInsertion)
    {
        var delta = 0;
        foreach (var edit in edits)
        {
            if (position < edit.Offset) break;
            // An insertion exactly at the position lands after it only when afterInsertion is set.
            if (position == edit.Offset && edit.Length == 0 && !afterInsertion) break;
            if (position < edit.Offset + edit.Length)
                return edit.Offset + delta + Math.Min(position - edit.Offset, edit.Text.Length);
            delta += edit.Text.Length - edit.Length;
        }
        return position + delta;
    }

    private static void Validate(
        string source, int start, int length, int caret, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (source.Length > MaximumSourceCharacters)
            throw new ArgumentException(ScriptStrings.Scr_SourceTooLong, nameof(source));
        if (!WellFormed(source)) throw new ArgumentException(ScriptStrings.Ed_SourceIncompleteUnicode, nameof(source));
        // Every range failure is reported against start, including bad length or caret values.
        if (start < 0 || length < 0 || start > source.Length || length > source.Length - start ||
            caret < 0 || caret > source.Length)
            throw new ArgumentOutOfRangeException(nameof(start));
        if (!Boundary(source, start) || !Boundary(source, start + length) || !Boundary(source, caret))
            throw new ArgumentException(ScriptStrings.Ed_SplitUnicodeCharacter);
    }
    /// <summary>
    /// False only when the offset sits between a high and a low surrogate; the ends of the text
    /// always count as boundaries.
    /// </summary>
    private static bool Boundary(string source, int at) =>
        at <= 0 || at >= source.Length || !char.IsHighSurrogate(source[at - 1]) || !char.IsLowSurrogate(source[at]);

    /// <summary>
    /// Requires each high surrogate to be followed immediately by a low surrogate, and rejects any
    /// lone low surrogate.
    /// </summary>
    private static bool WellFormed(string source)
    {
        for (var index = 0; index < source.Length; index++)
        {
            if (char.IsHighSurrogate(source[index]))
            {
                if (++index == source.Length || !char.IsLowSurrogate(source[index])) return false;
                continue;
            }
            if (char.IsLowSurrogate(source[index])) return false;
        }
        return true;
    }

    private static bool IsIndent(char value) => value is ' ' or '\t';
    /// <summary>
    /// An empty range counts as indentation only.
    /// </summary>
    private static bool OnlyIndent(string source, int start, int end)
    {
        for (var at = start; at < end; at++)
            if (!IsIndent(source[at])) return false;
        return true;
    }
    /// <summary>
    /// Start and End bound the line's content without its break; BreakEnd is where the break ends,
    /// equal to End when there is no break.
    /// </summary>
    private sealed class Line
    {
        public int Start;
        public int End;
        public int BreakEnd;

        public Line(
            int start,
            int end,
            int breakEnd)
        {
            Start = start;
            End = end;
            BreakEnd = breakEnd;
        }
    }

    /// <summary>
    /// Recognizes "\r\n", "\r" and "\n", and always adds a final line, possibly empty, so the list
    /// is never empty. "a\r\nb" gives (0,1,3) and (3,4,4).
    /// </summary>
    private static List<Line> Lines(string source)
    {
        var result = new List<Line>();
        var start = 0;
        for (var at = 0; at < source.Length; at++)
        {
            if (source[at] != '\r' && source[at] != '\n') continue;
            var end = at;
            if (source[at] == '\r' && at + 1 < source.Length && source[at + 1] == '\n') at++;
            result.Add(new(start, end, at + 1));
            start = at + 1;
        }
        result.Add(new(start, source.Length, source.Length));
        return result;
    }

    /// <summary>
    /// Finds the last line whose Start is at most the offset; rounding the midpoint up keeps the
    /// loop from stalling when low would not move.
    /// </summary>
    private static int FindLineIndex(IReadOnlyList<Line> lines, int offset)
    {
        var low = 0;
        var high = lines.Count - 1;
        while (low < high)
        {
            var middle = low + (high - low + 1) / 2;
            if (lines[middle].Start <= offset) low = middle;
            else high = middle - 1;
        }
        return low;
    }

    private static Line FindLine(IReadOnlyList<Line> lines, int offset)
    {
        return lines[FindLineIndex(lines, offset)];
    }

    /// <summary>
    /// Takes the break of the offset's own line or the nearest earlier line that has one, then the
    /// nearest later one, and falls back to "\n" for text with no breaks at all.
    /// </summary>
    private static string NewLineAt(string source, IReadOnlyList<Line> lines, int offset)
    {
        var index = FindLineIndex(lines, offset);
        for (var before = index; before >= 0; before--)
            if (lines[before].BreakEnd > lines[before].End)
                return source[lines[before].End..lines[before].BreakEnd];
        for (var after = index + 1; after < lines.Count; after++)
            if (lines[after].BreakEnd > lines[after].End)
                return source[lines[after].End..lines[after].BreakEnd];
        return "\n";
    }
}
