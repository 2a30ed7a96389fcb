namespace Lantevel.Integrity.CRC;

/// <summary>
/// CRCs of byte arrays with the standard parameters of each variant.
/// </summary>
public static class CRCExtensions
{
    private static readonly CrcAlgorithm Crc8Classic = new(8, 0x07, 0x00, false, 0x00);
    private static readonly CrcAlgorithm Crc8Maxim = new(8, 0x31, 0x00, true, 0x00);
    private static readonly CrcAlgorithm Crc16Arc = new(16, 0x8005, 0x0000, true, 0x0000);
    private static readonly CrcAlgorithm Crc16Modbus = new(16, 0x8005, 0xFFFF, true, 0x0000);
    private static readonly CrcAlgorithm Crc16XModem = new(16, 0x1021, 0x0000, false, 0x0000);
    private static readonly CrcAlgorithm Crc16Dnp = new(16, 0x3D65, 0x0000, true, 0xFFFF);
    private static readonly CrcAlgorithm Crc16CcittFalse = new(16, 0x1021, 0xFFFF, false, 0x0000);
    private static readonly CrcAlgorithm Crc16X25 = new(16, 0x1021, 0xFFFF, true, 0xFFFF);
    private static readonly CrcAlgorithm Crc32Classic = new(32, 0x04C11DB7, 0xFFFFFFFF, true, 0xFFFFFFFF);
    private static readonly CrcAlgorithm Crc32C = new(32, 0x1EDC6F41, 0xFFFFFFFF, true, 0xFFFFFFFF);
    private static readonly CrcAlgorithm Crc64Nvme = new(64, 0xAD93D23594C93659, ulong.MaxValue, true, ulong.MaxValue);

    /// <summary>CRC-8 of <paramref name="data"/>.</summary>
    public static byte CRC8(this byte[] data, CRC8Type type = CRC8Type.Classic) => (byte)(type switch
    {
        CRC8Type.Classic => Crc8Classic,
        CRC8Type.Maxim => Crc8Maxim,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    }).Compute(data);

    /// <summary>CRC-16 of <paramref name="data"/>.</summary>
    public static ushort CRC16(this byte[] data, CRC16Type type = CRC16Type.Classic) => (ushort)(type switch
    {
        CRC16Type.Classic => Crc16Arc,
        CRC16Type.Modbus => Crc16Modbus,
        CRC16Type.xModem => Crc16XModem,
        CRC16Type.DNP => Crc16Dnp,
        CRC16Type.CCITTFalse => Crc16CcittFalse,
        CRC16Type.X25 => Crc16X25,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    }).Compute(data);

    /// <summary>CRC-32 of <paramref name="data"/>.</summary>
    public static uint CRC32(this byte[] data, CRC32Type type = CRC32Type.Classic) => (uint)(type switch
    {
        CRC32Type.Classic => Crc32Classic,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    }).Compute(data);

    /// <summary>CRC-32C (Castagnoli, iSCSI): poly 0x1EDC6F41, init 0xFFFFFFFF, reflected, xorout 0xFFFFFFFF.</summary>
    public static uint CRC32C(this byte[] data) => (uint)Crc32C.Compute(data);

    /// <summary>CRC-64 of <paramref name="data"/>.</summary>
    public static ulong CRC64(this byte[] data, CRC64Type type = CRC64Type.NVME) => (type switch
    {
        CRC64Type.NVME => Crc64Nvme,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    }).Compute(data);
}
