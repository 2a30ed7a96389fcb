// Stand-in for HexIO (Intel HEX records): only what PELRELOR calls, written from PELRELOR's calls
// and the Intel HEX format, not the vendor's code.
namespace HexIO;

/// <summary>
/// The record types of the Intel HEX format, by their type byte.
/// </summary>
public enum IntelHexRecordType : byte
{
    Data = 0x00,
    EndOfFile = 0x01,
    ExtendedSegmentAddress = 0x02,
    StartSegmentAddress = 0x03,
    ExtendedLinearAddress = 0x04,
    StartLinearAddress = 0x05
}

/// <summary>
/// One record (line) of an Intel HEX file, its checksum already verified.
/// </summary>
public sealed class IntelHexRecord(IntelHexRecordType recordType, ushort offset, IList<byte> data)
{
    /// <summary>The record type.</summary>
    public IntelHexRecordType RecordType { get; } = recordType;

    /// <summary>The 16-bit address field, relative to the current extended address.</summary>
    public ushort Offset { get; } = offset;

    /// <summary>The data bytes.</summary>
    public IList<byte> Data { get; } = data;
}
