using System.Buffers.Binary;

namespace Lantevel.Integrity;

/// <summary>
/// Bytes of checksum and CRC values, most significant byte first (the order the values are
/// written in, e.g. CRC-16/MODBUS 0x4B37 gives 4B 37).
/// </summary>
public static class IntegrityValueExtensions
{
    /// <summary>The one byte of an 8-bit value.</summary>
    public static byte[] ToByteArray(this byte value) => [value];

    /// <summary>The two bytes of a 16-bit value, most significant first.</summary>
    public static byte[] ToByteArray(this ushort value)
    {
        var bytes = new byte[sizeof(ushort)];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>The four bytes of a 32-bit value, most significant first.</summary>
    public static byte[] ToByteArray(this uint value)
    {
        var bytes = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>The eight bytes of a 64-bit value, most significant first.</summary>
    public static byte[] ToByteArray(this ulong value)
    {
        var bytes = new byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        return bytes;
    }
}
