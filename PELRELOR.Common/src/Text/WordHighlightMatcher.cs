using System.Globalization;

namespace PELRELOR.Common.Text;

/// <summary>
/// Provides Common searching and validation behavior for the PELRELOR caret-highlight feature.
/// A word starts with an ASCII letter, an ASCII digit, or an underscore and contains Unicode letters,
/// decimal digits, connector punctuation, and nonspacing marks.
/// </summary>
public static class WordHighlightMatcher
{
    /// <summary>
    /// Validates a normalized highlighted word.
    /// </summary>
    public static bool IsValidWord(System.ReadOnlySpan<char> word)
    {
        // The first character must pass the narrower ASCII initial test, while later characters
        // may be any Unicode word character, so "_é1" is valid but "é1" is not.
        if (word.IsEmpty || !IsInitialCharacter(word[0]))
        {
            return false;
        }

        foreach (var character in word)
        {
            if (!IsWordCharacter(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Trims a configured word and replaces unsupported configuration with an empty persisted value.
    /// </summary>
    public static string NormalizeWord(string? candidate)
    {
        var trimmed = candidate?.Trim() ?? string.Empty;
        // Invalid input collapses to the empty string rather than throwing, so a bad persisted
        // value becomes no highlight.
        return IsValidWord(trimmed.AsSpan()) ? trimmed : string.Empty;
    }

    /// <summary>
    /// Gets the word at or immediately before the caret. A caret immediately after a word therefore
    /// selects that word, which matches editor caret-highlight behavior. A token whose first
    /// character is not a supported initial character is rejected.
    /// </summary>
    public static WordHighlightRange? GetWordRange(
        int textLength,
        int caretOffset,
        System.Func<int, char> characterAt,
        CancellationToken cancellationToken = default)
    {
        return GetTokenRange(
            textLength,
            caretOffset,
            characterAt,
            requireSupportedInitial: true,
            cancellationToken);
    }

    /// <summary>
    /// Gets the token at or immediately before the caret without applying word initial
    /// validation. This lets external patterns match the same token grammar
    /// while find-by-caret uses <see cref="GetWordRange"/>.
    /// </summary>
    public static WordHighlightRange? GetTokenRange(
        int textLength,
        int caretOffset,
        System.Func<int, char> characterAt,
        CancellationToken cancellationToken = default)
    {
        return GetTokenRange(
            textLength,
            caretOffset,
            characterAt,
            requireSupportedInitial: false,
            cancellationToken);
    }

    private static WordHighlightRange? GetTokenRange(
        int textLength,
        int caretOffset,
        System.Func<int, char> characterAt,
        bool requireSupportedInitial,
        CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(characterAt);
        System.ArgumentOutOfRangeException.ThrowIfNegative(textLength);
        // The unsigned cast rejects negative offsets and offsets past the end in one test;
        // caretOffset == textLength is allowed and means the caret sits after the last character.
        if ((uint)caretOffset > (uint)textLength)
        {
            throw new System.ArgumentOutOfRangeException(nameof(caretOffset));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var anchor = caretOffset;
        // When the caret is not on a word character (or is at the end), fall back to the character
        // before it, so "abc|" with the caret at 3 still yields "abc" at offset 0, length 3.
        if (anchor == textLength || !IsWordCharacter(characterAt(anchor)))
        {
            if (anchor == 0 || !IsWordCharacter(characterAt(anchor - 1)))
            {
                return null;
            }

            anchor--;
        }

        var start = anchor;
        while (start > 0 && IsWordCharacter(characterAt(start - 1)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            start--;
        }
        // The initial check runs on the token's true first character, after scanning left, so a
        // caret inside "éab" rejects the whole token rather than returning "ab".
        if (requireSupportedInitial && !IsInitialCharacter(characterAt(start)))
        {
            return null;
        }

        // The anchor is already known to be a word character, so the forward scan starts one past
        // it.
        var end = anchor + 1;
        while (end < textLength && IsWordCharacter(characterAt(end)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            end++;
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new WordHighlightRange(start, end - start);
    }

    /// <summary>
    /// Finds complete word matches in a bounded range using ordinal comparison.
    /// Boundaries exclude Unicode letters, decimal digits, connector punctuation, nonspacing marks,
    /// and zero-width non-joiners and joiners.
    /// </summary>
    public static IReadOnlyList<WordHighlightRange> FindMatches(
        System.ReadOnlySpan<char> text,
        string? word,
        int rangeOffset,
        int rangeLength,
        CancellationToken cancellationToken = default)
    {
        if (rangeOffset < 0 || rangeOffset > text.Length
            || rangeLength < 0 || rangeLength > text.Length - rangeOffset)
        {
            throw new System.ArgumentOutOfRangeException(nameof(rangeOffset));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // An invalid or null word returns no matches instead of throwing; the null-forgiving
        // dereference relies on IsValidWord failing for a null span.
        if (rangeLength == 0 || !IsValidWord(word.AsSpan()) || word!.Length > text.Length)
        {
            return System.Array.Empty<WordHighlightRange>();
        }

        var matches = new List<WordHighlightRange>();
        var searchEnd = rangeOffset + rangeLength;
        // Starting up to word.Length - 1 characters before rangeOffset finds occurrences that
        // begin before the range but overlap it; for word "abc" and rangeOffset 10, scanning
        // starts at 8.
        for (var start = System.Math.Max(0, rangeOffset - word.Length + 1);
            start <= text.Length - word.Length && start < searchEnd;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The slice may extend word.Length - 1 past searchEnd so an occurrence starting inside
            // the range can finish outside it; the long arithmetic keeps the sum from overflowing
            // int.
            var candidateEnd = (int)System.Math.Min((long)text.Length, (long)searchEnd + word.Length - 1);
            var relativeIndex = text[start..candidateEnd]
                .IndexOf(word.AsSpan(), System.StringComparison.Ordinal);
            if (relativeIndex < 0)
            {
                break;
            }

            var index = start + relativeIndex;
            var end = index + word.Length;
            // Boundary checks look at the neighbouring characters of the whole text, not the
            // range, so a match at the range edge is still rejected if the adjacent text continues
            // the word.
            if ((index == 0 || !IsBoundaryWordCharacter(text[index - 1])) &&
                (end == text.Length || !IsBoundaryWordCharacter(text[end])))
            {
                matches.Add(new WordHighlightRange(index, word.Length));
            }

            // Jumping past the whole occurrence means overlapping occurrences are never reported;
            // in "aaa" searching "aa" only offset 0 is tried.
            start = end;
        }

        cancellationToken.ThrowIfCancellationRequested();
        return matches;
    }

    /// <summary>
    /// Finds complete word matches across the complete text.
    /// </summary>
    public static IReadOnlyList<WordHighlightRange> FindMatches(
        System.ReadOnlySpan<char> text,
        string? word,
        CancellationToken cancellationToken = default)
    {
        return FindMatches(text, word, rangeOffset: 0, text.Length, cancellationToken);
    }

    /// <summary>
    /// Finds complete matches using the token grammar. Literal occurrences adjacent to a complete
    /// token become one complete match instead of their longer token partitions.
    /// </summary>
    public static IReadOnlyList<WordHighlightRange> FindMatches(
        int textLength,
        System.Func<int, char> characterAt,
        WordHighlightRange word,
        int rangeOffset,
        int rangeLength,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(characterAt);
        if (rangeOffset < 0 || rangeOffset > textLength
            || rangeLength < 0 || rangeLength > textLength - rangeOffset
            || word.Offset < 0 || word.Length <= 0
            || word.Offset > textLength || word.Length > textLength - word.Offset)
        {
            throw new System.ArgumentOutOfRangeException(nameof(rangeOffset));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Only the initial character of the reference token is validated; its remaining characters
        // are compared, not classified.
        if (rangeLength == 0 || !IsInitialCharacter(characterAt(word.Offset)))
        {
            return System.Array.Empty<WordHighlightRange>();
        }

        var matches = new List<WordHighlightRange>();
        var searchEnd = rangeOffset + rangeLength;
        bool HasBoundaries(WordHighlightRange token)
        {
            return (token.Offset == 0 || !IsBoundaryWordCharacter(characterAt(token.Offset - 1)))
                && (token.EndOffset == textLength
                    || !IsBoundaryWordCharacter(characterAt(token.EndOffset)));
        }

        // Each complete-run partition is either the whole literal or a different token. The
        // later partitions and complete matches inside the literal prefix are covered by the
        // expanded complete run, so completing the literal run avoids overlap double-counting.
        for (var scanOffset = rangeOffset; scanOffset < searchEnd;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any scan position inside the reference token itself reports that token once, if
            // bounded, and skips to its end so it is not partitioned again.
            if (scanOffset >= word.Offset && scanOffset < word.EndOffset)
            {
                if (HasBoundaries(word))
                {
                    matches.Add(word);
                }

                scanOffset = word.EndOffset;
                continue;
            }

            if (!IsWordCharacter(characterAt(scanOffset)))
            {
                scanOffset++;
                continue;
            }

            var runStart = scanOffset;
            var exceeded = false;
            for (; runStart > 0 && IsWordCharacter(characterAt(runStart - 1)); runStart--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The left scan stops once the run already reaches word.Length characters before
                // scanOffset, because such a run can never be an equal-length token.
                if (scanOffset - runStart >= word.Length - 1)
                {
                    exceeded = true;
                    break;
                }
            }

            var runEnd = scanOffset + 1;
            // A run that is already too long, or starts with an unsupported initial character, is
            // never compared and is skipped whole below.
            if (!exceeded && IsInitialCharacter(characterAt(runStart)))
            {
                for (; runEnd < textLength && IsWordCharacter(characterAt(runEnd)); runEnd++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The same length cap applies to the right scan; a run longer than the word is
                    // marked exceeded without reading the rest of it.
                    if (runEnd - runStart >= word.Length)
                    {
                        exceeded = true;
                        break;
                    }
                }

                var token = new WordHighlightRange(runStart, runEnd - runStart);
                // A candidate must equal the word in length, be bounded on both sides, and match
                // character by character ordinally.
                if (!exceeded && token.Length == word.Length && HasBoundaries(token))
                {
                    var ordinalMatch = true;
                    for (var i = 0; i < word.Length; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (characterAt(token.Offset + i) != characterAt(word.Offset + i))
                        {
                            ordinalMatch = false;
                            break;
                        }
                    }

                    if (ordinalMatch)
                    {
                        matches.Add(token);
                    }
                }
            }
            else
            {
                exceeded = true;
            }

            scanOffset = runEnd;
            if (exceeded)
            {
                // Skipping the rest of an oversized run prevents each of its later positions from
                // rescanning the same run, which would be quadratic; the skip stops at searchEnd.
                while (scanOffset < searchEnd && IsWordCharacter(characterAt(scanOffset)))
                {
                    scanOffset++;
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return matches;
    }

    /// <summary>
    /// Gets whether a character may start a word for find-by-caret and persisted highlight
    /// validation.
    /// </summary>
    public static bool IsInitialCharacter(char character)
    {
        // Only ASCII letters, digits and underscore may start a word, which is narrower than
        // IsWordCharacter.
        return character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_';
    }

    /// <summary>
    /// Gets whether a character may be part of a Unicode word.
    /// </summary>
    public static bool IsWordCharacter(char character)
    {
        var category = char.GetUnicodeCategory(character);
        return category is UnicodeCategory.UppercaseLetter
            or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter
            or UnicodeCategory.NonSpacingMark
            or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.ConnectorPunctuation;
    }

    // Treat ZWNJ and ZWJ as word characters when checking complete word boundaries.
    private static bool IsBoundaryWordCharacter(char character)
    {
        // Counting ZWNJ and ZWJ as word characters here means an occurrence next to a joiner is
        // treated as part of a longer word and is not a complete match; IsWordCharacter alone does
        // not accept them.
        return IsWordCharacter(character)
            || character is '\u200C' or '\u200D';
    }
}
