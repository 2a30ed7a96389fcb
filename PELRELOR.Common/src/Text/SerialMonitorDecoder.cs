/*
 * Turns each block of serial bytes into a bounded display string, a bounded hex dump and per-unit
 * metadata that maps display characters back to the ids, timestamps and senders of their bytes.
 * Byte ids come from a counter shared across calls. Received data is decoded statefully: an
 * incomplete trailing UTF-8 sequence is held in the carry arrays and prefixed to the next received
 * block. ResetReceive drops that carry and flags the next chunk as following a gap.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;

namespace PELRELOR.Common.Text;

public sealed class SerialMonitorDecoder
{
    private readonly Decoder _received = Encoding.UTF8.GetDecoder();

    private int _carryLength;
    private readonly byte[] _carry = new byte[4];
    private readonly long[] _carryIds = new long[4];
    private readonly DateTimeOffset[] _carryTimes = new DateTimeOffset[4];
    private readonly SerialMonitorSender?[] _carrySenders = new SerialMonitorSender?[4];
    private long _nextByteId;
    private bool _gap;

    /// <summary>
    /// Only the carry count is reset; stale ids and times stay in their arrays but are not read
    /// while the count is zero.
    /// </summary>
    public void ResetReceive(bool discontinuity = true) { _received.Reset(); _carryLength = 0; _gap = discontinuity; Array.Clear(_carrySenders); }

    public SerialMonitorChunk Prepare(ReadOnlySpan<byte> bytes, SerialMonitorDataSource source,
        DateTimeOffset timestamp, int maximumCharacters, SerialMonitorSender? sender = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumCharacters);
        long firstId = _nextByteId;
        // Ids keep rising across calls, and checked throws OverflowException instead of wrapping.
        _nextByteId = checked(_nextByteId + bytes.Length);
        bool received = source == SerialMonitorDataSource.Received;
        string decoded;
        // Flush false makes the decoder keep an incomplete trailing sequence for the next received
        // block, matching the bytes the walk below moves into the carry.
        if (received) { char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)]; decoded = new string(chars, 0, _received.GetChars(bytes, chars, false)); }
        else decoded = Encoding.UTF8.GetString(bytes);
        string displayText = BoundedText.Suffix(decoded, maximumCharacters);
        // Number of characters cut from the front, e.g. 10 decoded with a limit of 6 gives 4.
        int removedText = decoded.Length - displayText.Length;

        int carry = received ? _carryLength : 0;
        byte[]? combined = null;
        ReadOnlySpan<byte> input = bytes;
        if (carry != 0)
        {
            combined = new byte[carry + bytes.Length];
            _carry.AsSpan(0, carry).CopyTo(combined);
            bytes.CopyTo(combined.AsSpan(carry));
            input = combined;
        }

        var units = new List<PreparedTextUnit>();
        void Add(PreparedTextUnit unit)
        {
            // Units are rebased onto displayText: an ASCII run crossing the cut is shortened, e.g.
            // offset 1 length 5 with 3 removed becomes offset 0 length 3 with B0 advanced by 2,
            // while a multi-byte unit crossing it is dropped.
            if (unit.Offset + unit.Length <= removedText) return;
            if (unit.IsAscii)
            {
                int removed = Math.Max(0, removedText - unit.Offset);
                units.Add(unit with { Offset = unit.Offset + removed - removedText, Length = unit.Length - removed,
                    B0 = unit.B0 + removed });
            }
            else if (unit.Offset >= removedText) units.Add(unit with { Offset = unit.Offset - removedText });
        }
        // Positions below carry refer to bytes held over from the previous block.
        long IdFor(int position) => position < carry ? _carryIds[position] : firstId + position - carry;
        DateTimeOffset TimeFor(int position) => position < carry ? _carryTimes[position] : timestamp;
        SerialMonitorSender? SenderFor(int position) => position < carry ? _carrySenders[position] : sender;

        int textOffset = 0, index = 0, carryLength = input.Length;
        while (index < input.Length)
        {
            int start = index;
            if (input[index] < 0x80)
            {
                while (index < input.Length && input[index] < 0x80) index++;
                int length = index - start;
                Add(new(textOffset, length, IdFor(start), 0, 0, 0, 0, 0,
                    TimeFor(start), source, SenderFor(start)));
                textOffset += length;
            }
            else
            {
                OperationStatus status = Rune.DecodeFromUtf8(input[index..], out Rune rune, out int consumed);
                // Only received data waits for more bytes; everything from index onward becomes
                // the new carry.
                if (status == OperationStatus.NeedMoreData && received) { carryLength = index; break; }
                if (status == OperationStatus.NeedMoreData) consumed = input.Length - index;
                if (consumed == 0) consumed = 1;
                int length = status == OperationStatus.Done ? rune.Utf16SequenceLength : 1;
                uint raw = 0;
                // Bytes are packed little-endian, e.g. E2 82 AC gives 0x00AC82E2.
                for (int i = 0; i < consumed; i++) raw |= (uint)input[index + i] << (i * 8);
                Add(new(textOffset, length, IdFor(index), consumed > 1 ? IdFor(index + 1) : 0,
                    consumed > 2 ? IdFor(index + 2) : 0, consumed > 3 ? IdFor(index + 3) : 0,
                    raw, consumed, TimeFor(index), source, SenderFor(index)));
                textOffset += length;
                index += consumed;
            }
        }

        if (received)
        {
            // Values are staged first because IdFor, TimeFor and SenderFor read the carry arrays
            // that are about to be overwritten.
            Span<long> ids = stackalloc long[4];
            Span<DateTimeOffset> times = stackalloc DateTimeOffset[4];
            int count = input.Length - carryLength;
            SerialMonitorSender?[]? senders = count == 0 ? null : new SerialMonitorSender?[count];
            for (int i = 0; i < count; i++)
            {
                ids[i] = IdFor(carryLength + i);
                times[i] = TimeFor(carryLength + i);
                senders![i] = SenderFor(carryLength + i);
            }
            input[carryLength..].CopyTo(_carry);
            ids[..count].CopyTo(_carryIds);
            times[..count].CopyTo(_carryTimes);
            Array.Clear(_carrySenders);
            if (senders is not null) Array.Copy(senders, _carrySenders, count);
            _carryLength = count;
        }
        // Units are kept only when their lengths add up to the decoded string, so their offsets
        // line up with displayText; otherwise none are returned.
        var shownUnits = textOffset == decoded.Length ? units.ToArray() : [];
        string decodedHex = Convert.ToHexString(bytes) + Environment.NewLine;
        string hexText = BoundedText.Suffix(decodedHex, maximumCharacters);
        int removedHex = decodedHex.Length - hexText.Length;
        // The hex covers only this block. With two digits per byte, cutting 5 hex characters
        // removes 2 whole bytes and makes the next argument -1, for the half byte still shown.
        int removedBytes = Math.Min(bytes.Length, removedHex / 2);
        // The gap flag is read once and cleared, so only the first chunk after a reset carries it;
        // trimmed text also sets it.
        bool gap = _gap; _gap = false;
        return new(displayText, hexText, shownUnits, bytes[removedBytes..].ToArray(), firstId + removedBytes,
            removedBytes * 2 - removedHex, -removedHex, timestamp, source, true, gap || removedText != 0, sender);
    }
}
