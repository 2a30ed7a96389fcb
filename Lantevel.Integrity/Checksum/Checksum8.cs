namespace Lantevel.Integrity.Checksum;

/// <summary>8-bit checksum variants.</summary>
public enum Checksum8Type
{
    /// <summary>XOR of all bytes, as in NMEA 0183 sentences.</summary>
    NMEA,
    /// <summary>Sum of all bytes modulo 256.</summary>
    Modulo256,
    /// <summary>Two's complement of the modulo-256 sum, so data plus checksum sums to zero.</summary>
    TwosComplement,
}

/// <summary>
/// 8-bit checksums of byte arrays.
/// </summary>
public static class ChecksumExtensions
{
    /// <summary>The 8-bit checksum of <paramref name="data"/>.</summary>
    public static byte Checksum8(this byte[] data, Checksum8Type type = Checksum8Type.Modulo256)
    {
        byte xor = 0, sum = 0;
        foreach (byte b in data)
        {
            xor ^= b;
            sum += b;
        }

        return type switch
        {
            Checksum8Type.NMEA => xor,
            Checksum8Type.Modulo256 => sum,
            Checksum8Type.TwosComplement => (byte)-sum,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };
    }
}
