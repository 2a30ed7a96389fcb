/*
 * Cuts strings to at most a given number of UTF-16 chars, keeping either the front or the back,
 * without splitting a surrogate pair, so a result may be one char shorter than the limit.
 */
using System.Text;

namespace PELRELOR.Common.Text;

public static class BoundedText
{
    public static string Prefix(string text, int maximumCharacters)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumCharacters);
        if (text.Length <= maximumCharacters) return text;
        var length = maximumCharacters;
        // Backs off by one when the cut would separate a high surrogate from its low half: a limit
        // of 2 on a😀 keeps only a.
        if (length > 0 && char.IsHighSurrogate(text[length - 1]) && char.IsLowSurrogate(text[length]))
            length--;
        return text[..length];
    }

    public static string Suffix(string text, int maximumCharacters)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumCharacters);
        if (text.Length <= maximumCharacters) return text;
        var removed = text.Length - maximumCharacters;
        // Removes one more char when the cut would split a pair: a limit of 2 on a😀b removes three
        // chars and returns b. With a limit of 0, removed equals the length, so the check is
        // skipped.
        if (removed < text.Length && char.IsHighSurrogate(text[removed - 1]) && char.IsLowSurrogate(text[removed]))
            removed++;
        return text[removed..];
    }

    public static void TrimToSuffix(StringBuilder text, int maximumCharacters)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumCharacters);
        if (text.Length <= maximumCharacters) return;
        var removed = text.Length - maximumCharacters;
        if (removed < text.Length && char.IsHighSurrogate(text[removed - 1]) && char.IsLowSurrogate(text[removed]))
            removed++;
        text.Remove(0, removed);
    }
}
