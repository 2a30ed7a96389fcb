/*
 * Records where one decoded text unit sits in the display string and which source bytes, time and
 * sender produced it.
 */
namespace PELRELOR.Common.Text;

/// <summary>
/// Preparation-owned immutable metadata attached to one terminal text unit.
/// </summary>
internal readonly record struct PreparedTextUnit(
    int Offset,
    int Length,
    long B0,
    long B1,
    long B2,
    long B3,
    uint PackedRaw,
    int ByteLength,
    DateTimeOffset Timestamp,
    SerialMonitorDataSource Source,
    SerialMonitorSender? Sender = null)
{
    public bool IsAscii => ByteLength == 0;

    /// <summary>
    /// ASCII runs number their bytes consecutively from B0, while other units store up to four
    /// separate byte ids.
    /// </summary>
    public long ByteId(int index) => IsAscii ? B0 + index : index switch
    {
        0 => B0,
        1 => B1,
        2 => B2,
        _ => B3
    };

    public int RawLength => IsAscii ? Length : ByteLength;
}
