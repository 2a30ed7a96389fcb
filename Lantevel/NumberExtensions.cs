using System.Buffers.Binary;

namespace Lantevel;

/// <summary>
/// Formatting and byte conversion of numbers.
/// </summary>
public static class NumberExtensions
{
    /// <summary>
    /// "0x" and the value in upper-case hex, two digits wide unless <paramref name="padding"/> is false.
    /// </summary>
    public static string ToPrefixedHexString(this byte value, bool padding = true) => "0x" + value.ToString(padding ? "X2" : "X");

    /// <summary>
    /// "0x" and the value in upper-case hex, eight digits wide unless <paramref name="padding"/> is false
    /// (e.g. 4352 gives "0x00001100", or "0x1100" without padding).
    /// </summary>
    public static string ToPrefixedHexString(this int value, bool padding = true) => "0x" + value.ToString(padding ? "X8" : "X");

    /// <summary>
    /// "0x" and the value in upper-case hex, eight digits wide unless <paramref name="padding"/> is false.
    /// </summary>
    public static string ToPrefixedHexString(this uint value, bool padding = true) => "0x" + value.ToString(padding ? "X8" : "X");

    /// <summary>
    /// "0x" and the value in upper-case hex, sixteen digits wide unless <paramref name="padding"/> is false.
    /// </summary>
    public static string ToPrefixedHexString(this long value, bool padding = true) => "0x" + value.ToString(padding ? "X16" : "X");

    /// <summary>
    /// The four bytes of <paramref name="value"/>, least significant first (the order device
    /// protocols such as Nordic DFU expect and BitConverter reads back).
    /// </summary>
    public static byte[] ToByteArray(this int value)
    {
        var bytes = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// True when <paramref name="value"/> lies between <paramref name="min"/> and <paramref name="max"/>, both included.
    /// </summary>
    public static bool IsInRange<T>(this T value, T min, T max) where T : IComparable<T>
        => value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
}
