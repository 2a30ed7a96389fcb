using System.Text;

namespace Lantevel;

/// <summary>
/// Conversions between text and bytes.
/// </summary>
public static class TextExtensions
{
    /// <summary>
    /// UTF-8 bytes of <paramref name="text"/>, without a byte order mark.
    /// </summary>
    public static byte[] ToUTF8Array(this string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Bytes of <paramref name="text"/> in <paramref name="encoding"/>.
    /// </summary>
    public static byte[] ToEncodingArray(this string text, Encoding encoding) => encoding.GetBytes(text);

    /// <summary>
    /// Decodes the bytes as UTF-8; invalid sequences become U+FFFD.
    /// </summary>
    public static string ToUTF8String(this IEnumerable<byte> bytes) => Encoding.UTF8.GetString(bytes.AsOrToArray());
}
