using System.Text;
using Lantevel.Integrity;
using Lantevel.Integrity.CRC;
using Lantevel.Integrity.Checksum;

namespace PELRELOR.Tests.Integrity;

/// <summary>
/// Each checksum/CRC a sender can append, against the published check value of "123456789"
/// (CRC catalogue), as the bytes DataIntegrity appends: most significant byte first.
/// Keyed by the IntegrityOption names; goes through the algorithms directly until the
/// view-model part (DataIntegrity) builds.
/// </summary>
public sealed class IntegrityCheckValueTests
{
    private static readonly Dictionary<string, Func<byte[], byte[]>> Algorithms = new()
    {
        ["Checksum8_NMEA"] = d => d.Checksum8(Checksum8Type.NMEA).ToByteArray(),
        ["Checksum8_Modulo256"] = d => d.Checksum8(Checksum8Type.Modulo256).ToByteArray(),
        ["Checksum8_TwosComplement"] = d => d.Checksum8(Checksum8Type.TwosComplement).ToByteArray(),
        ["CRC8_Classic"] = d => d.CRC8(CRC8Type.Classic).ToByteArray(),
        ["CRC8_Maxim"] = d => d.CRC8(CRC8Type.Maxim).ToByteArray(),
        ["CRC16_Classic"] = d => d.CRC16(CRC16Type.Classic).ToByteArray(),
        ["CRC16_Modbus"] = d => d.CRC16(CRC16Type.Modbus).ToByteArray(),
        ["CRC16_xModem"] = d => d.CRC16(CRC16Type.xModem).ToByteArray(),
        ["CRC16_DNP"] = d => d.CRC16(CRC16Type.DNP).ToByteArray(),
        ["CRC16_CCITTFalse"] = d => d.CRC16(CRC16Type.CCITTFalse).ToByteArray(),
        ["CRC16_X25"] = d => d.CRC16(CRC16Type.X25).ToByteArray(),
        ["CRC32_Classic"] = d => d.CRC32(CRC32Type.Classic).ToByteArray(),
        ["CRC32C"] = d => d.CRC32C().ToByteArray(),
        ["CRC64_NVME"] = d => d.CRC64(CRC64Type.NVME).ToByteArray(),
    };

    [Theory]
    [InlineData("Checksum8_NMEA", "31")]            // XOR of the bytes
    [InlineData("Checksum8_Modulo256", "DD")]       // 477 mod 256
    [InlineData("Checksum8_TwosComplement", "23")]  // -477 mod 256
    [InlineData("CRC8_Classic", "F4")]
    [InlineData("CRC8_Maxim", "A1")]
    [InlineData("CRC16_Classic", "BB3D")]           // CRC-16/ARC
    [InlineData("CRC16_Modbus", "4B37")]
    [InlineData("CRC16_xModem", "31C3")]
    [InlineData("CRC16_DNP", "EA82")]
    [InlineData("CRC16_CCITTFalse", "29B1")]
    [InlineData("CRC16_X25", "906E")]
    [InlineData("CRC32_Classic", "CBF43926")]
    [InlineData("CRC32C", "E3069283")]
    [InlineData("CRC64_NVME", "AE8B14860A799888")]
    public void CheckValueOf123456789(string option, string expectedHex)
    {
        byte[] result = Algorithms[option](Encoding.ASCII.GetBytes("123456789"));

        Assert.Equal(expectedHex, Convert.ToHexString(result));
    }
}
