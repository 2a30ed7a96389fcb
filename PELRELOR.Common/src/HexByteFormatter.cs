/*
 * Renders bytes as uppercase two-digit hex pairs separated by single spaces, so n bytes need 3n−1
 * characters: {0x0A, 0xFF} gives "0A FF". Empty input returns before the length calculation.
 */
using System.Buffers;

namespace PELRELOR.Common;

public static class HexByteFormatter
{
    public static string Format(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.IsEmpty) return string.Empty;
        return string.Create(checked((bytes.Length * 3) - 1), bytes, static (characters, value) =>
        {
            var source = value.Span;
            var position = 0;
            const string digits = "0123456789ABCDEF";
            foreach (var current in source)
            {
                if (position > 0) characters[position++] = ' ';
                characters[position++] = digits[current >> 4];
                characters[position++] = digits[current & 0x0F];
            }
        });
    }
}
