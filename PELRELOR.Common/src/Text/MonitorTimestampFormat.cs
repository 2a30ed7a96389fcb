/*
 * Checks user-supplied DateTime format strings by rendering a fixed sample instant with the
 * current culture. Normalize and Format fall back to Default whenever a format fails that check.
 */
using System.Globalization;
using PELRELOR.Common.Properties;

namespace PELRELOR.Common.Text;

public static class MonitorTimestampFormat
{
    public const string Default = "HH:mm:ss.fff";
    public const int MaximumLength = 128;
    public static IReadOnlyList<string> Presets { get; } = Array.AsReadOnly(
    [
        "HH:mm:ss", Default, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff",
        "HH:mm:ss.ffffff"
    ]);
    private static readonly DateTime Sample = new(2026, 10, 20, 23, 59, 58, 987, DateTimeKind.Local);

    public static bool TryValidate(string? format, out string error)
    {
        // A blank, over-long or control-bearing format gets the same length message, filled in
        // with the limit.
        if (string.IsNullOrWhiteSpace(format) || format.Length > MaximumLength
            || format.Any(IsLineBreakOrControl))
        {
            error = string.Format(CultureInfo.CurrentCulture, CommonStrings.Com_TimestampFormatLength, MaximumLength);
            return false;
        }
        try
        {
            // A pattern that cannot be rendered throws FormatException, caught below; the rendered
            // output is checked as well as the pattern.
            var rendered = Sample.ToString(format, CultureInfo.CurrentCulture);
            if (rendered.Any(IsLineBreakOrControl))
            {
                error = CommonStrings.Com_TimestampFormatControlChars;
                return false;
            }
            error = "";
            return true;
        }
        catch (FormatException)
        {
            error = CommonStrings.Com_TimestampFormatInvalid;
            return false;
        }
    }

    public static void Validate(string? format)
    {
        if (!TryValidate(format, out var error)) throw new ArgumentException(error);
    }

    /// <summary>
    /// Returns a valid format unchanged and Default otherwise, and Format relies on this.
    /// </summary>
    public static string Normalize(string? format) =>
        TryValidate(format, out _) ? format! : Default;

    /// <summary>
    /// Formats the timestamp in local time using the normalized format.
    /// </summary>
    public static string Format(
        DateTimeOffset timestamp, string? format, CultureInfo? culture = null) =>
        timestamp.LocalDateTime.ToString(Normalize(format), culture ?? CultureInfo.CurrentCulture);

    /// <summary>
    /// char.IsControl does not cover U+2028 and U+2029, the Unicode line and paragraph separators,
    /// so they are added here.
    /// </summary>
    private static bool IsLineBreakOrControl(char character) =>
        char.IsControl(character) || character is '\u2028' or '\u2029';
}
