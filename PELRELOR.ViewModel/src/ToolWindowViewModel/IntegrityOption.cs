/*
 * Checksum and CRC algorithms that can be chosen for integrity data, from 8-bit checksums up to
 * CRC-64. The enum declares no explicit values, so each member's number follows its declaration
 * order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.ViewModel.Models;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    public enum IntegrityOption
    {
        Checksum8_NMEA,
        Checksum8_Modulo256,
        Checksum8_TwosComplement,
        CRC8_Classic,
        CRC8_Maxim,
        CRC16_Classic,
        CRC16_Modbus,
        CRC16_xModem,
        CRC16_DNP,
        CRC32_Classic,
        CRC16_CCITTFalse,
        CRC16_X25,
        CRC32C,
        CRC64_NVME,
    }
}
