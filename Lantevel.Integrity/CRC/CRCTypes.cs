namespace Lantevel.Integrity.CRC;

/// <summary>CRC-8 variants.</summary>
public enum CRC8Type
{
    /// <summary>CRC-8 (SMBus): poly 0x07, init 0x00, not reflected, xorout 0x00.</summary>
    Classic,
    /// <summary>CRC-8/MAXIM-DOW (1-Wire): poly 0x31, init 0x00, reflected, xorout 0x00.</summary>
    Maxim,
}

/// <summary>CRC-16 variants.</summary>
public enum CRC16Type
{
    /// <summary>CRC-16/ARC: poly 0x8005, init 0x0000, reflected, xorout 0x0000.</summary>
    Classic,
    /// <summary>CRC-16/MODBUS: poly 0x8005, init 0xFFFF, reflected, xorout 0x0000.</summary>
    Modbus,
    /// <summary>CRC-16/XMODEM: poly 0x1021, init 0x0000, not reflected, xorout 0x0000.</summary>
    xModem,
    /// <summary>CRC-16/DNP: poly 0x3D65, init 0x0000, reflected, xorout 0xFFFF.</summary>
    DNP,
    /// <summary>CRC-16/CCITT-FALSE (IBM-3740): poly 0x1021, init 0xFFFF, not reflected, xorout 0x0000.</summary>
    CCITTFalse,
    /// <summary>CRC-16/X-25 (IBM-SDLC): poly 0x1021, init 0xFFFF, reflected, xorout 0xFFFF.</summary>
    X25,
}

/// <summary>CRC-32 variants.</summary>
public enum CRC32Type
{
    /// <summary>CRC-32 (ISO-HDLC, zip/Ethernet): poly 0x04C11DB7, init 0xFFFFFFFF, reflected, xorout 0xFFFFFFFF.</summary>
    Classic,
}

/// <summary>CRC-64 variants.</summary>
public enum CRC64Type
{
    /// <summary>CRC-64/NVME: poly 0xAD93D23594C93659, init all ones, reflected, xorout all ones.</summary>
    NVME,
}
