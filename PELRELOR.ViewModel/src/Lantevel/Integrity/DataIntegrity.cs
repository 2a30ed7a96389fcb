using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Lantevel.Integrity.CRC;
using Lantevel.Integrity.Checksum;
using Newtonsoft.Json;

namespace Lantevel.Integrity;

/// <summary>
/// Provides a centralized way to compute data integrity values using various supported checksum and CRC algorithms.
/// <para>Selects the appropriate algorithm based on the specified <see cref="IntegrityOption"/>.</para>
/// </summary>
public static class DataIntegrity
{
    /// <summary>
    /// Computes the integrity value (checksum or CRC) for the given data using the specified integrity option.
    /// <para>Supports a wide range of checksum and CRC algorithms, commonly used in serial communication and embedded systems.</para>
    /// </summary>
    /// <param name="data">
    /// The input data to process.
    /// </param>
    /// <param name="option">
    /// The integrity algorithm to use. (See <see cref="IntegrityOption"/> for the supported options.)
    /// </param>
    /// <param name="reverseBytes">
    /// If <c>true</c>, byte endianness of the resulting checksum or CRC value is reversed (little-endian &lt;-&gt; big-endian).
    /// <para>Default is <c>false</c> (big-endian).</para>
    /// </param>
    /// <returns>
    /// The computed checksum or CRC value as a byte array, with endianness reversed if <paramref name="reverseBytes"/> is <c>true</c>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown if <paramref name="data"/> is <c>null</c>.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if the specified <paramref name="option"/> is not supported.
    /// </exception>
    public static byte[] Compute(byte[] data, IntegrityOption option, bool reverseBytes = false)
    {
        // Checked up front so a null input fails here rather than inside an algorithm.
        ArgumentNullException.ThrowIfNull(data);

        // Result length follows the algorithm: one byte for the 8-bit kinds, two for CRC16, four
        // for CRC32 and CRC32C, eight for CRC64.
        byte[] sum = option switch
        {
            IntegrityOption.Checksum8_NMEA => data.Checksum8(Checksum8Type.NMEA).ToByteArray(),
            IntegrityOption.Checksum8_Modulo256 => data.Checksum8(Checksum8Type.Modulo256).ToByteArray(),
            IntegrityOption.Checksum8_TwosComplement => data.Checksum8(Checksum8Type.TwosComplement).ToByteArray(),
            IntegrityOption.CRC8_Classic => data.CRC8(CRC8Type.Classic).ToByteArray(),
            IntegrityOption.CRC8_Maxim => data.CRC8(CRC8Type.Maxim).ToByteArray(),
            IntegrityOption.CRC16_Classic => data.CRC16(CRC16Type.Classic).ToByteArray(),
            IntegrityOption.CRC16_Modbus => data.CRC16(CRC16Type.Modbus).ToByteArray(),
            IntegrityOption.CRC16_xModem => data.CRC16(CRC16Type.xModem).ToByteArray(),
            IntegrityOption.CRC16_DNP => data.CRC16(CRC16Type.DNP).ToByteArray(),
            IntegrityOption.CRC32_Classic => data.CRC32(CRC32Type.Classic).ToByteArray(),
            IntegrityOption.CRC16_CCITTFalse => data.CRC16(CRC16Type.CCITTFalse).ToByteArray(),
            IntegrityOption.CRC16_X25 => data.CRC16(CRC16Type.X25).ToByteArray(),
            IntegrityOption.CRC32C => data.CRC32C().ToByteArray(),
            IntegrityOption.CRC64_NVME => data.CRC64(CRC64Type.NVME).ToByteArray(),
            _ => throw new ArgumentOutOfRangeException(nameof(option), option, Resource.Tool_UnsupportedIntegrityAlgorithm),
        };

        // Reversal works on the whole result array, so a two-byte CRC16 {0x12, 0x34} becomes
        // {0x34, 0x12}; one-byte results come back unchanged.
        if (reverseBytes)
            Array.Reverse(sum);

        return sum;
    }
}
