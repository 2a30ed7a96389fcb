/*
 * Converts between byte arrays and clipboard text in both directions, capping the data at
 * MaximumBytes. ParseHex splits the text on separators, strips an optional 0x prefix from each
 * token and reads each token as consecutive two-digit hex pairs. ParseAscii accepts only 7-bit
 * characters. Format renders bytes as spaced hex, as C# or C array initialisers, as raw ASCII, or
 * as an offset hex dump. Failures throw exceptions carrying localized CommonStrings messages.
 */
using System.Globalization;
using System.Text;
using PELRELOR.Common.Properties;

namespace PELRELOR.Common.IO;

/// <summary>
/// Converts between binary data and clipboard text.
/// </summary>
public static class BinaryClipboard
{
    /// <summary>
    /// Represents the maximum accepted data size in bytes.
    /// </summary>
    public const int MaximumBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Parses byte pairs separated by spaces, tabs, commas, semicolons, or line breaks.
    /// </summary>
    public static byte[] ParseHex(string text)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        // Six characters per byte covers a token like "0xAB, ", so text that is too long is
        // rejected before Split allocates any tokens.
        if (text.Length > MaximumBytes * 6)
        {
            throw new System.ArgumentException(CommonStrings.Com_ClipboardTooLarge);
        }

        var bytes = new List<byte>();
        foreach (var token in text.Split(
            new[] { ' ', '\t', '\r', '\n', ',', ';' },
            System.StringSplitOptions.RemoveEmptyEntries))
        {
            var value = token.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase)
                ? token[2..]
                : token;
            // A bare "0x" leaves an empty value, and an odd length such as "ABC" is rejected
            // rather than padded; "DEADBEEF" yields four bytes.
            if (value.Length == 0 || value.Length % 2 != 0)
            {
                throw new System.FormatException(CommonStrings.Com_HexPairsRequired);
            }

            for (var index = 0; index < value.Length; index += 2)
            {
                if (!byte.TryParse(
                    value.AsSpan(index, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out var element))
                {
                    throw new System.FormatException(CommonStrings.Com_ClipboardInvalidHex);
                }

                // Checked before Add, so the list never grows past MaximumBytes; the next byte
                // after that throws.
                if (bytes.Count == MaximumBytes)
                {
                    throw new System.ArgumentException(CommonStrings.Com_ClipboardTooLarge);
                }

                bytes.Add(element);
            }
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Encodes ASCII text.
    /// </summary>
    public static byte[] ParseAscii(string text)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        // ASCII maps each character to one byte, so the character count equals the output size;
        // rejecting anything above 0x7F leaves GetBytes nothing to substitute.
        if (text.Length > MaximumBytes || text.Any(character => character > 0x7F))
        {
            throw new System.FormatException(CommonStrings.Com_AsciiInputRange);
        }

        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>
    /// Formats binary data using a supported clipboard style.
    /// </summary>
    public static string Format(
        byte[] bytes,
        string format = "HEX",
        long startOffset = 0)
    {
        System.ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > MaximumBytes)
        {
            throw new System.ArgumentException(CommonStrings.Com_ClipboardTooLarge);
        }

        // Format names match case-sensitively, so "hex" throws. In "Formatted", 20 bytes at
        // startOffset 0x100 give rows starting 0000000000000100 and 0000000000000110. Padding to
        // 47 characters (16 pairs plus 15 spaces) keeps the text column aligned on the short last
        // row.
        return format switch
        {
            "HEX" => string.Join(" ", bytes.Select(value => value.ToString("X2"))),
            "C#" => "new byte[] { " + string.Join(", ", bytes.Select(value => $"0x{value:X2}")) + " }",
            "C" => "unsigned char data[] = { " + string.Join(", ", bytes.Select(value => $"0x{value:X2}")) + " };",
            "ASCII" => Encoding.ASCII.GetString(bytes),
            "Formatted" => string.Join(
                System.Environment.NewLine,
                bytes.Chunk(16).Select(
                    (row, index) =>
                        $"{startOffset + (long)index * 16:X16}  " +
                        $"{string.Join(" ", row.Select(value => value.ToString("X2"))).PadRight(47)}  " +
                        new string(row.Select(value => value is >= 0x20 and <= 0x7E ? (char)value : '.').ToArray()))),
            _ => throw new System.ArgumentException(CommonStrings.Com_ClipboardFormatUnsupported, nameof(format))
        };
    }
}
