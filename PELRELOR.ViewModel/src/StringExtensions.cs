/*
 * Byte-level helpers: SLIP framing of a byte sequence, and parsing of loosely formatted hex text
 * into bytes.
 */
using System.Text.RegularExpressions;

namespace PELRELOR.ViewModel;

public static class StringExtensions
{
    const byte SLIP_BYTE_END = 0xC0;
    const byte SLIP_BYTE_ESC = 0xDB;
    const byte SLIP_BYTE_ESC_END = 0xDC;
    const byte SLIP_BYTE_ESC_ESC = 0xDD;

    /// <summary>
    /// Escapes END as ESC ESC_END and ESC as ESC ESC_ESC, then appends one END, so C0 41 gives DB
    /// DC 41 C0. It runs lazily, only when enumerated.
    /// </summary>
    public static IEnumerable<byte> SlipEncode(this IEnumerable<byte> input)
    {
        foreach (var c in input)
        {
            switch (c)
            {
                case SLIP_BYTE_END:
                    yield return SLIP_BYTE_ESC;
                    yield return SLIP_BYTE_ESC_END;
                    break;
                case SLIP_BYTE_ESC:
                    yield return SLIP_BYTE_ESC;
                    yield return SLIP_BYTE_ESC_ESC;
                    break;
                default:
                    yield return c;
                    break;
            }
        }
        yield return SLIP_BYTE_END;
    }

    public static string FormatHex(this string hexString)
    {
        // Pads single-character space-separated tokens with a leading zero, so "A 1F" becomes "0A
        // 1F".
        return string.Join(" ", hexString.Split(' ').Select(s => s.Length == 1 ? "0" + s : s));
    }

    public static IEnumerable<byte> ConvertHexStringToBytes(this string hexString)
    {
        var formatted = FormatHex(hexString);
        var finalHexString = ExtractHexData(formatted);
        // After padding, all hex digits are joined and other characters are dropped. An odd count
        // gets a leading zero, so "ABC" gives 0A BC.
        if (finalHexString.Length % 2 != 0)
        {
            finalHexString = "0" + finalHexString;
        }
        for (int i = 0; i < finalHexString.Length; i += 2)
        {
            yield return byte.Parse(finalHexString.Substring(i, 2),
                                    System.Globalization.NumberStyles.HexNumber);
        }
    }

    static string ExtractHexData(this string input)
    {
        var matches = Regex.Matches(input, "[0-9A-Fa-f]{1,2}");
        return string.Join("", matches);
    }
}
