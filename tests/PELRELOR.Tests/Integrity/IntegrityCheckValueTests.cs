using System.Text;
using Lantevel.Integrity;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Tests.Integrity;

/// <summary>
/// Each checksum/CRC a sender can append, against the published check value of "123456789"
/// (CRC catalogue), as DataIntegrity appends it: most significant byte first.
/// </summary>
public sealed class IntegrityCheckValueTests
{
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
        byte[] result = DataIntegrity.Compute(Encoding.ASCII.GetBytes("123456789"), Enum.Parse<IntegrityOption>(option));

        Assert.Equal(expectedHex, Convert.ToHexString(result));
    }
}
