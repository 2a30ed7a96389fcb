namespace Lantevel.Integrity.CRC;

/// <summary>
/// Table-driven CRC of width 8 to 64 bits, described by the parameters of the CRC catalogue
/// (poly, init, refin = refout, xorout).
/// </summary>
internal sealed class CrcAlgorithm
{
    private readonly int _width;
    private readonly ulong _mask;
    private readonly ulong _init;
    private readonly ulong _xorOut;
    private readonly bool _reflected;
    private readonly ulong[] _table = new ulong[256];

    public CrcAlgorithm(int width, ulong poly, ulong init, bool reflected, ulong xorOut)
    {
        _width = width;
        _mask = width == 64 ? ulong.MaxValue : (1UL << width) - 1;
        _reflected = reflected;
        _init = reflected ? Reflect(init, width) : init;
        _xorOut = xorOut;

        // Reflected algorithms shift right through the mirrored polynomial; the others shift left
        // through the top bit.
        ulong reflectedPoly = Reflect(poly, width);
        ulong topBit = 1UL << (width - 1);
        for (int i = 0; i < 256; i++)
        {
            ulong c = reflected ? (ulong)i : (ulong)i << (width - 8);
            for (int bit = 0; bit < 8; bit++)
            {
                c = reflected
                    ? ((c & 1) != 0 ? (c >> 1) ^ reflectedPoly : c >> 1)
                    : ((c & topBit) != 0 ? (c << 1) ^ poly : c << 1);
            }
            _table[i] = c & _mask;
        }
    }

    /// <summary>
    /// The CRC of <paramref name="data"/>, in the low <c>width</c> bits.
    /// </summary>
    public ulong Compute(ReadOnlySpan<byte> data)
    {
        ulong crc = _init;
        foreach (byte b in data)
        {
            crc = _reflected
                ? _table[(byte)(crc ^ b)] ^ (crc >> 8)
                : (_table[(byte)((crc >> (_width - 8)) ^ b)] ^ (crc << 8)) & _mask;
        }
        return (crc ^ _xorOut) & _mask;
    }

    private static ulong Reflect(ulong value, int width)
    {
        ulong result = 0;
        for (int i = 0; i < width; i++, value >>= 1)
        {
            result = (result << 1) | (value & 1);
        }
        return result;
    }
}
