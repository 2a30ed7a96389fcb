/*
 * Keeps per-position metadata for a serial transcript shown both as decoded text and as a hex
 * dump, and answers queries about it. CommitBatch adds spans for each chunk at absolute positions
 * that grow until the next Reset. It then moves each view's base forward so that only the last
 * textLength and hexLength characters stay visible, and drops spans that end before that base.
 * Queries take offsets relative to the visible window, add the base, and binary-search the span
 * lists from their head indices. Mapping between the views goes through per-byte ids shared by
 * text units and hex spans, and each mapping is checked for contiguity before it is returned.
 */
namespace PELRELOR.Common.Text;

/// <summary>
/// Tracks timestamps, data sources and senders for the text and hex views of the serial
/// transcript, and maps offsets and ranges between the two views.
/// </summary>
public sealed class SerialTranscriptMetadata
{
    /// <summary>
    /// Span lists are kept in ascending absolute Start order, because every lookup below
    /// binary-searches them. Entries before the matching head index are nulled and ignored.
    /// </summary>
    private readonly List<TextSpan> _text = [];
    private readonly List<HexSpan> _hex = [];
    private readonly List<SenderSpan> _textSenders = [];
    private readonly List<SenderSpan> _hexSenders = [];
    /// <summary>
    /// Absolute positions where a discontinuous chunk began. A range containing one of them is
    /// reported as partial.
    /// </summary>
    private readonly List<long> _textGaps = [];
    private readonly List<long> _hexGaps = [];
    /// <summary>
    /// Index of the first live entry in each list. Retired entries are set to null and skipped
    /// rather than removed at once; Compact removes them later.
    /// </summary>
    private int _textSenderHead, _hexSenderHead, _textHead, _hexHead;
    /// <summary>
    /// Totals are absolute positions just past everything committed. Bases are the absolute
    /// positions of visible offset 0. For example, text total 5000 with textLength 1200 gives a
    /// base of 3800.
    /// </summary>
    private long _textTotal, _hexTotal, _textBase, _hexBase;
    private int _textLength, _hexLength;
    /// <summary>
    /// True when the first visible text line begins partway through a line, so GetLineInfo marks a
    /// line at offset 0 as partial.
    /// </summary>
    private bool _textStartsPartially;

    /// <summary>
    /// Incremented by every Reset and CommitBatch, but not by Invalidate.
    /// </summary>
    public long Version { get; private set; }

    /// <summary>
    /// Incremented only by Reset, so a caller can tell a full reset apart from an append.
    /// </summary>
    public long ResetGeneration { get; private set; }

    public long TextVersion { get; private set; }

    public long HexVersion { get; private set; }

    /// <summary>
    /// Once Invalidate sets this to false, every query returns false or empty results until the
    /// next Reset or CommitBatch sets it back.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    /// <summary>
    /// Raised at the end of Reset and CommitBatch, after all state has been updated.
    /// </summary>
    public event EventHandler? Changed;

    public void Invalidate() => IsAvailable = false;

    public void Reset(int textLength = 0, int hexLength = 0, long textVersion = 0, long hexVersion = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(textLength);
        ArgumentOutOfRangeException.ThrowIfNegative(hexLength);

        _text.Clear();
        _hex.Clear();
        _textGaps.Clear();
        _hexGaps.Clear();
        _textSenders.Clear();
        _hexSenders.Clear();
        _textSenderHead = _hexSenderHead = _textHead = _hexHead = 0;
        // Positions restart at zero, so the lengths passed in cover text that has no spans.
        // Lookups there find nothing.
        _textTotal = _textLength = textLength;
        _hexTotal = _hexLength = hexLength;
        _textBase = _hexBase = 0;
        // With existing text, the first visible line cannot be known to start at a line boundary.
        _textStartsPartially = textLength > 0;
        TextVersion = textVersion;
        HexVersion = hexVersion;
        IsAvailable = true;
        Version++;
        ResetGeneration++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// chunks must be the chunks appended since the last commit, in order. textLength and hexLength
    /// are the lengths of each view after that append and any front trimming, and they set the new
    /// bases.
    /// </summary>
    public void CommitBatch(
        IReadOnlyList<SerialMonitorChunk> chunks,
        int textLength,
        int hexLength,
        long textVersion,
        long hexVersion)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(textLength);
        ArgumentOutOfRangeException.ThrowIfNegative(hexLength);

        foreach (var chunk in chunks)
        {
            if (chunk.Discontinuity)
            {
                // The gap goes at the chunk's start, before its own text is added. AddGap drops
                // repeats, so consecutive discontinuities at one position leave a single entry.
                AddGap(_textGaps, _textTotal);
                AddGap(_hexGaps, _hexTotal);
            }

            foreach (var unit in chunk.Units)
            {
                // Unit offsets are relative to the chunk text, so each span's absolute Start is
                // the running total plus that offset.
                _text.Add(new TextSpan(_textTotal + unit.Offset, unit, chunk.Text, unit.Offset));
                if (unit.Sender is { } textSender)
                    AddSender(_textSenders, _textTotal + unit.Offset, _textTotal + unit.Offset + unit.Length, textSender);
            }

            // A hex span records where the chunk's hex text starts, where its byte pairs start,
            // and the id of its first byte. Chunks without raw data or hex text add no hex span.
            if (chunk.HasRaw && chunk.Hex.Length != 0)
            {
                _hex.Add(new HexSpan(
                    _hexTotal,
                    chunk.Hex.Length,
                    _hexTotal + chunk.OriginalHexStart,
                    _hexTotal + chunk.FirstByteHexOffset,
                    chunk.FirstByteId,
                    chunk.Raw,
                    chunk.Timestamp,
                    chunk.Source,
                    chunk.Sender));
                if (chunk.Sender is { } hexSender)
                    AddSender(_hexSenders, _hexTotal, _hexTotal + chunk.Hex.Length, hexSender);
            }

            // Totals advance by the full chunk lengths after the spans are added, so the next
            // chunk starts where this one ended.
            _textTotal += chunk.Text.Length;
            _hexTotal += chunk.Hex.Length;
        }

        // The visible window cannot be longer than everything committed.
        if (textLength > _textTotal || hexLength > _hexTotal)
            throw new ArgumentOutOfRangeException(nameof(textLength), "Final transcript lengths exceed the committed text.");
        var textBase = _textTotal - textLength;
        // Recomputed only when the base moves forward; otherwise the previous flag stands.
        if (textBase > _textBase)
        {
            // The new first line is whole only if the character just before the base is a line
            // break. If that character is missing, value is '\0' and the flag becomes true.
            var previous = TryGetCharacter(textBase - 1, out var value) && IsLineBreak(value);
            _textStartsPartially = !previous;
            // A base that lands between '\r' and '\n' splits a CRLF, so the line still counts as
            // partial.
            if (TryGetCharacter(textBase, out var next) && next == '\n' && value == '\r')
                _textStartsPartially = true;
        }
        _textBase = textBase;
        _hexBase = _hexTotal - hexLength;
        _textLength = textLength;
        _hexLength = hexLength;

        // Retires whole spans that end at or before the base.
        while (_textHead < _text.Count && _text[_textHead].End <= _textBase)
            _text[_textHead++] = null!;
        // A span straddling the base is handled by kind. An ASCII unit is cut down: for Start 100,
        // length 10 and base 104, Trim(4) leaves Start 104 and length 6. A multi-byte unit cannot
        // be split, so it is dropped.
        if (_textHead < _text.Count && _text[_textHead].Start < _textBase)
        {
            var span = _text[_textHead];
            if (span.Unit.IsAscii)
                _text[_textHead] = span.Trim(checked((int)(_textBase - span.Start)));
            else
                _text[_textHead++] = null!;
        }
        // Hex spans are never trimmed, only retired when they end at or before the base. The first
        // live one may therefore start before _hexBase.
        while (_hexHead < _hex.Count && _hex[_hexHead].End <= _hexBase)
            _hex[_hexHead++] = null!;
        _textGaps.RemoveAll(position => position < _textBase);
        _hexGaps.RemoveAll(position => position < _hexBase);
        Compact(_text, ref _textHead);
        Compact(_hex, ref _hexHead);
        RetireSenders(_textSenders, ref _textSenderHead, _textBase);
        RetireSenders(_hexSenders, ref _hexSenderHead, _hexBase);
        TextVersion = textVersion;
        HexVersion = hexVersion;
        IsAvailable = true;
        Version++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For hex the timestamp is the chunk's; for text it is the unit's. Both return false when the
    /// offset lies outside the visible length or no span covers it.
    /// </summary>
    public bool TryGetTimestamp(bool hex, int offset, out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (!IsAvailable)
            return false;
        var total = hex ? _hexLength : _textLength;
        if (offset < 0 || offset >= total) return false;
        if (hex)
        {
            var span = FindHex(_hexBase + offset);
            if (span is null) return false;
            timestamp = span.Timestamp;
            return true;
        }

        var text = FindText(_textBase + offset);
        if (text is null) return false;
        timestamp = text.Unit.Timestamp;
        return true;
    }

    public bool HasSenders(bool hex)
        => IsAvailable && (hex ? _hexSenders.Count > _hexSenderHead : _textSenders.Count > _textSenderHead);

    /// <summary>
    /// Finds the first sender span ending after the position. It then requires that span to start
    /// at or before the position, so offsets between sender spans return false.
    /// </summary>
    public bool TryGetSender(bool hex, int offset, out SerialMonitorSender? sender)
    {
        sender = null;
        if (!IsAvailable || offset < 0 || offset >= (hex ? _hexLength : _textLength)) return false;
        var spans = hex ? _hexSenders : _textSenders;
        var start = (hex ? _hexBase : _textBase) + offset;
        var index = FindSenderIndex(spans, hex ? _hexSenderHead : _textSenderHead, start);
        if (index >= spans.Count || spans[index].Start > start) return false;
        sender = spans[index].Sender;
        return true;
    }

    /// <summary>
    /// Collects up to maximum distinct senders, in transcript order, from sender spans overlapping
    /// the range. maximum must be 0 to 64. Invalid ranges or an empty sender list give an empty
    /// list.
    /// </summary>
    public IReadOnlyList<SerialMonitorSender> GetLineSenders(bool hex, int offset, int length, int maximum = 4)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximum);
        if (maximum > 64) throw new ArgumentOutOfRangeException(nameof(maximum));
        var visible = hex ? _hexLength : _textLength;
        if (maximum == 0 || !HasSenders(hex) || offset < 0 || length <= 0 || offset > visible || length > visible - offset)
            return [];
        var spans = hex ? _hexSenders : _textSenders;
        var start = (hex ? _hexBase : _textBase) + offset;
        var end = start + length;
        var index = FindSenderIndex(spans, hex ? _hexSenderHead : _textSenderHead, start);
        var result = new List<SerialMonitorSender>(maximum);
        for (; index < spans.Count && spans[index].Start < end; index++)
        {
            var sender = spans[index].Sender;
            // A linear check is enough because the result holds at most 64 entries.
            if (result.Any(existing => SameSenderIdentity(existing, sender))) continue;
            result.Add(sender);
            if (result.Count == maximum) break;
        }
        return result;
    }

    /// <summary>
    /// Compares SessionId, Id and Role ignoring case. When Id is empty, DisplayName must also match
    /// exactly.
    /// </summary>
    private static bool SameSenderIdentity(SerialMonitorSender left, SerialMonitorSender right)
        => StringComparer.OrdinalIgnoreCase.Equals(left.SessionId, right.SessionId)
            && StringComparer.OrdinalIgnoreCase.Equals(left.Id, right.Id)
            && StringComparer.OrdinalIgnoreCase.Equals(left.Role, right.Role)
            && (left.Id.Length != 0 || StringComparer.Ordinal.Equals(left.DisplayName, right.DisplayName));

    /// <summary>
    /// Empty ranges are ignored. A span that starts where the last one ends, for an equal sender,
    /// extends it instead of adding a new entry.
    /// </summary>
    private static void AddSender(List<SenderSpan> spans, long start, long end, SerialMonitorSender sender)
    {
        if (start >= end) return;
        if (spans.Count > 0 && spans[^1] is { } last && last.End == start && last.Sender == sender)
        {
            spans[^1] = last with { End = end };
            return;
        }
        spans.Add(new SenderSpan(start, end, sender));
    }

    private static void RetireSenders(List<SenderSpan> spans, ref int head, long retainedStart)
    {
        while (head < spans.Count && spans[head].End <= retainedStart) spans[head++] = null!;
        Compact(spans, ref head);
    }

    /// <summary>
    /// Lower bound over End: returns the first span from head whose End is greater than position,
    /// or Count if there is none.
    /// </summary>
    private static int FindSenderIndex(List<SenderSpan> spans, int head, long position)
    {
        var low = head;
        var high = spans.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (spans[middle].End <= position) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    /// <summary>
    /// Returns the raw bytes behind a visible range, with its first timestamp, its merged source,
    /// and whether it is partial. Invalid arguments give a null timestamp, Other, no bytes and
    /// partial set to true.
    /// </summary>
    public SerialMonitorLineInfo GetLineInfo(bool hex, int offset, int length)
    {
        var visible = hex ? _hexLength : _textLength;
        if (!IsAvailable || offset < 0 || length < 0 || offset > visible || length > visible - offset)
            return new SerialMonitorLineInfo(null, SerialMonitorDataSource.Other, [], true);
        // cursor tracks how far contiguous coverage has reached. A span starting beyond it, or a
        // cursor that stops short of end, marks the result as partial.
        long start = (hex ? _hexBase : _textBase) + offset, end = start + length, cursor = start;
        var buffer = new List<byte>(Math.Min(length, 4096));
        DateTimeOffset? timestamp = null;
        SerialMonitorDataSource? source = null;
        var partial = !hex && offset == 0 && _textStartsPartially;
        if (hex)
        {
            for (var index = FindHexIndex(start); index < _hex.Count; index++)
            {
                var span = _hex[index]; if (span.Start >= end) break;
                if (span.Start > cursor) partial = true;
                // Only the byte-pair region of a span yields bytes; hex text after BytesEnd
                // carries metadata only.
                var left = Math.Max(start, span.BytesStart);
                var right = Math.Min(end, span.BytesEnd);
                if (left < right)
                {
                    // Each byte takes two hex characters, and a half-covered pair still
                    // contributes its byte. For BytesStart 10, left 13 and right 17, first is 1
                    // and last is (7 + 1) / 2 = 4, giving bytes 1 to 3, and the odd left edge sets
                    // partial.
                    var first = checked((int)Math.Max(0, (left - span.BytesStart) / 2));
                    var last = checked((int)Math.Min(span.Bytes.Length, (right - span.BytesStart + 1) / 2));
                    for (var byteIndex = first; byteIndex < last; byteIndex++) buffer.Add(span.Bytes[byteIndex]);
                    if ((left - span.BytesStart) % 2 != 0 || (right - span.BytesStart) % 2 != 0) partial = true;
                }
                timestamp ??= span.Timestamp;
                MergeSource(ref source, span.Source);
                cursor = Math.Max(cursor, Math.Min(end, span.End));
            }
            partial |= _hexGaps.Exists(position => position >= start && position < end);
            // A range starting exactly at the base, inside a span whose original start lies
            // earlier, begins partway through that chunk.
            if (FindHex(start) is { } startSpan && start > startSpan.OriginalStart && start == _hexBase) partial = true;
        }
        else
        {
            for (var index = FindTextIndex(start); index < _text.Count; index++)
            {
                var span = _text[index]; if (span.Start >= end) break;
                if (span.Start > cursor) partial = true;
                var takeLeft = checked((int)Math.Max(0, start - span.Start));
                var takeRight = checked((int)Math.Min(span.Unit.Length, end - span.Start));
                if (takeLeft < takeRight)
                {
                    if (span.Unit.IsAscii)
                    {
                        for (var byteIndex = takeLeft; byteIndex < takeRight; byteIndex++)
                            buffer.Add(span.Byte(byteIndex));
                    }
                    else
                    {
                        // A multi-byte unit always contributes all of its raw bytes. It is partial
                        // unless the range covers the whole unit.
                        for (var byteIndex = 0; byteIndex < span.Unit.RawLength; byteIndex++)
                            buffer.Add(span.Byte(byteIndex));
                        partial |= takeLeft != 0 || takeRight != span.Unit.Length;
                    }

                    timestamp ??= span.Unit.Timestamp;
                    MergeSource(ref source, span.Unit.Source);
                }
                cursor = Math.Max(cursor, Math.Min(end, span.End));
            }
            partial |= _textGaps.Exists(position => position >= start && position < end);
        }
        partial |= cursor < end;
        return new SerialMonitorLineInfo(timestamp, source ?? SerialMonitorDataSource.Other, [.. buffer], partial);
    }

    /// <summary>
    /// A zero-length range mapping; mappedOffset is 0 when mapping fails.
    /// </summary>
    public bool TryMapOffset(bool fromHex, int offset, out int mappedOffset)
    {
        if (TryMapRange(fromHex, offset, 0, out var range))
        {
            mappedOffset = range.Offset;
            return true;
        }

        mappedOffset = 0;
        return false;
    }

    public bool TryMapRange(bool fromHex, int offset, int length, out IncrementalTextRange mappedRange)
    {
        mappedRange = default;
        var visible = fromHex ? _hexLength : _textLength;
        if (!IsAvailable || offset < 0 || length < 0 || offset > visible || length > visible - offset) return false;
        // A zero-length hex position after a span's bytes maps to the text just after that span's
        // last byte.
        if (fromHex && length == 0 && TryHexBoundary(_hexBase + offset, out var boundary))
        {
            mappedRange = new(boundary, 0);
            return true;
        }
        // The end of the visible window is past every span, so its last element is mapped and the
        // end of that result is used. For visible 20, range (19, 1) is mapped.
        if (length == 0 && offset == visible)
        {
            if (visible == 0 || !TryMapRange(fromHex, offset - 1, 1, out var previous)) return false;
            mappedRange = new(previous.Offset + previous.Length, 0);
            return true;
        }
        return fromHex ? MapHex(offset, length, out mappedRange) : MapText(offset, length, out mappedRange);
    }

    /// <summary>
    /// Collects the byte ids behind the text range. It fails on a coverage hole or on ids that are
    /// not consecutive, then converts the first and last id to hex offsets. Ids 50 to 52 at hex 100
    /// and 104 give offset 100 minus the base, length 104 + 2 - 100 = 6.
    /// </summary>
    private bool MapText(int offset, int length, out IncrementalTextRange mapped)
    {
        mapped = default;
        // A zero-length request is probed as one character so that it has a byte to map, but it
        // reports length 0.
        long start = _textBase + offset, end = start + Math.Max(length, 1);
        long? first = null, last = null;
        long cursor = start;
        for (var index = FindTextIndex(start); index < _text.Count; index++)
        {
            var span = _text[index];
            if (span.Start >= end) break;
            if (span.Start > cursor) return false;
            // Multi-byte units are taken whole, whatever part of them the range covers.
            var takeLeft = span.Unit.IsAscii ? checked((int)Math.Max(0, start - span.Start)) : 0;
            var takeRight = span.Unit.IsAscii ? checked((int)Math.Min(span.Unit.Length, end - span.Start)) : span.Unit.RawLength;
            for (var byteIndex = takeLeft; byteIndex < takeRight; byteIndex++)
            {
                var id = span.Unit.ByteId(byteIndex);
                if (first is not null && id != last + 1) return false;
                first ??= id;
                last = id;
            }
            cursor = Math.Max(cursor, span.End);
        }
        if (first is null || cursor < end || !TryHexByte(first.Value, out var firstHex)
            || !TryHexByte(last!.Value, out var lastHex) || !HaveHexBytes(first.Value, last.Value)) return false;
        mapped = new(checked((int)(firstHex - _hexBase)), length == 0 ? 0 : checked((int)(lastHex + 2 - firstHex)));
        return true;
    }

    private bool MapHex(int offset, int length, out IncrementalTextRange mapped)
    {
        mapped = default;
        long start = _hexBase + offset, end = start + Math.Max(length, 1);
        long? first = null, last = null;
        long cursor = start;
        for (var index = FindHexIndex(start); index < _hex.Count; index++)
        {
            var span = _hex[index];
            if (span.Start >= end) break;
            if (span.Start > cursor) return false;
            var left = Math.Max(start, span.BytesStart);
            var right = Math.Min(end, span.BytesEnd);
            if (left < right)
            {
                // Byte ids of the first and last pair touched. A half-covered pair at either edge
                // counts.
                var firstId = span.FirstByteId + (left - span.BytesStart) / 2;
                var lastId = span.FirstByteId + (right - span.BytesStart - 1) / 2;
                if (first is not null && firstId != last + 1) return false;
                first ??= firstId;
                last = lastId;
            }
            cursor = Math.Max(cursor, span.End);
        }
        // No bytes were touched: the range may sit in a span's metadata tail, which then maps to a
        // boundary.
        if (first is null)
        {
            if (FindHex(start) is { } metadataOnly && cursor >= end
                && start >= metadataOnly.BytesEnd && end <= metadataOnly.End
                && TryHexBoundary(start, out var boundary))
            {
                mapped = new(boundary, 0);
                return true;
            }
            return false;
        }
        if (cursor < end) return false;

        TextSpan? firstSpan = null, lastSpan = null;
        int firstIndex = 0, lastIndex = 0;
        // Linear scan of all live text units. When several units match, the later one wins.
        for (var index = _textHead; index < _text.Count; index++)
        {
            var span = _text[index];
            if (TryUnitByte(span, first.Value, out var foundFirst)) { firstSpan = span; firstIndex = foundFirst; }
            if (TryUnitByte(span, last!.Value, out var foundLast)) { lastSpan = span; lastIndex = foundLast; }
        }
        if (firstSpan is null || lastSpan is null) return false;
        // An ASCII unit maps at the byte's own character; a multi-byte unit maps to the whole
        // unit.
        var mappedStart = firstSpan.Start + (firstSpan.Unit.IsAscii ? firstIndex : 0);
        var mappedEnd = lastSpan.Start + (lastSpan.Unit.IsAscii ? lastIndex + 1 : lastSpan.Unit.Length);
        // Round-trip check: the text range must map back to hex covering at least the original
        // bytes, or the mapping is rejected.
        if (mappedEnd <= mappedStart || !MapText(checked((int)(mappedStart - _textBase)),
            checked((int)(mappedEnd - mappedStart)), out var mappedText)
            || !TryHexByte(first.Value, out var firstHex) || !TryHexByte(last!.Value, out var lastHex)
            || mappedText.Offset > firstHex - _hexBase || mappedText.Offset + mappedText.Length < lastHex + 2 - _hexBase)
            return false;
        mapped = new(checked((int)(mappedStart - _textBase)), length == 0 ? 0 : checked((int)(mappedEnd - mappedStart)));
        return true;
    }

    /// <summary>
    /// Works for a position in a span's metadata tail, or at the very end of the hex view. It gives
    /// the text offset just after the span's last byte.
    /// </summary>
    private bool TryHexBoundary(long position, out int mappedOffset)
    {
        mappedOffset = 0;
        var span = FindHex(position) ?? (position == _hexTotal && position > _hexBase ? FindHex(position - 1) : null);
        // LastByteId is exclusive, so LastByteId - 1 is the span's final byte.
        if (span is null || span.Bytes.Length == 0 || position < span.BytesEnd || position > span.End
            || !TryHexByte(span.LastByteId - 1, out var lastByte)
            || !MapHex(checked((int)(lastByte - _hexBase)), 1, out var lastGlyph)) return false;
        mappedOffset = lastGlyph.Offset + lastGlyph.Length;
        return true;
    }

    /// <summary>
    /// Binary search relies on byte ids ascending across hex spans. The offset is valid only when
    /// both of the byte's hex characters lie in the visible window.
    /// </summary>
    private bool TryHexByte(long id, out long offset)
    {
        var low = _hexHead;
        var high = _hex.Count - 1;
        while (low <= high)
        {
            var middle = low + (high - low) / 2;
            var span = _hex[middle];
            if (id < span.FirstByteId) high = middle - 1;
            else if (id >= span.LastByteId) low = middle + 1;
            else
            {
                offset = span.BytesStart + (id - span.FirstByteId) * 2;
                return offset >= _hexBase && offset + 2 <= _hexTotal;
            }
        }
        offset = 0;
        return false;
    }

    /// <summary>
    /// Confirms that ids first to last are all present, with no id gaps, in hex spans that are
    /// adjacent in the hex text (each Start equals the previous End).
    /// </summary>
    private bool HaveHexBytes(long first, long last)
    {
        var expected = first;
        long? previousEnd = null;
        for (var index = _hexHead; index < _hex.Count && expected <= last; index++)
        {
            var span = _hex[index];
            if (span.LastByteId <= expected) continue;
            if (span.FirstByteId > expected || (previousEnd is not null && span.Start != previousEnd.Value)) return false;
            expected = span.LastByteId;
            previousEnd = span.End;
        }
        return expected > last;
    }

    private static bool TryUnitByte(TextSpan span, long id, out int index)
    {
        if (span.Unit.IsAscii)
        {
            // B0 is the byte id of the unit's first ASCII character, so the index is a plain
            // difference.
            var candidate = id - span.Unit.B0;
            if (candidate is >= 0 and < int.MaxValue && candidate < span.Unit.Length)
            {
                index = (int)candidate;
                return true;
            }
        }
        else for (var byteIndex = 0; byteIndex < span.Unit.RawLength; byteIndex++)
            if (span.Unit.ByteId(byteIndex) == id) { index = byteIndex; return true; }
        index = 0;
        return false;
    }

    private sealed record TextSpan(long Start, PreparedTextUnit Unit, string Text, int TextOffset)
    {
        public long End => Start + Unit.Length;

        /// <summary>
        /// Removes count characters from the front, moving Start, B0 and TextOffset forward
        /// together so that position, byte id and character stay aligned.
        /// </summary>
        public TextSpan Trim(int count)
        {
            var unit = Unit;
            unit = unit with { Length = unit.Length - count };
            unit = unit with { B0 = unit.B0 + count };
            return new TextSpan(Start + count, unit, Text, TextOffset + count);
        }

        /// <summary>
        /// ASCII bytes come from the characters themselves. For other units, byte i is taken from
        /// bits 8i upward of PackedRaw, since * binds tighter than &gt;&gt;.
        /// </summary>
        public byte Byte(int index)
            => Unit.IsAscii ? (byte)Text[TextOffset + index] : (byte)(Unit.PackedRaw >> index * 8);
    }

    /// <summary>
    /// Start to End covers all of the chunk's hex text. BytesStart to BytesEnd holds two characters
    /// per byte, and LastByteId is exclusive.
    /// </summary>
    private sealed record HexSpan(
        long Start,
        int Length,
        long OriginalStart,
        long BytesStart,
        long FirstByteId,
        byte[] Bytes,
        DateTimeOffset Timestamp,
        SerialMonitorDataSource Source,
        SerialMonitorSender? Sender)
    {
        public long End => Start + Length;

        public long BytesEnd => BytesStart + Bytes.Length * 2L;

        public long LastByteId => FirstByteId + Bytes.Length;
    }

    private sealed record SenderSpan(long Start, long End, SerialMonitorSender Sender);

    /// <summary>
    /// Returns the span covering position, or null when the position falls in a hole or past the
    /// end.
    /// </summary>
    private TextSpan? FindText(long position)
    {
        var index = FindTextIndex(position);
        return index < _text.Count && _text[index].Start <= position ? _text[index] : null;
    }

    private HexSpan? FindHex(long position)
    {
        var index = FindHexIndex(position);
        return index < _hex.Count && _hex[index].Start <= position ? _hex[index] : null;
    }

    private int FindTextIndex(long position)
    {
        var low = _textHead;
        var high = _text.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (_text[middle].End <= position) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    private int FindHexIndex(long position)
    {
        var low = _hexHead;
        var high = _hex.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (_hex[middle].End <= position) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    /// <summary>
    /// Reads from the chunk text that the span shares, offset to the span's own characters.
    /// </summary>
    private bool TryGetCharacter(long position, out char value)
    {
        var span = FindText(position);
        if (span is not null)
        {
            value = span.Text[span.TextOffset + checked((int)(position - span.Start))];
            return true;
        }
        value = '\0';
        return false;
    }

    private static void AddGap(List<long> gaps, long position)
    {
        if (gaps.Count == 0 || gaps[^1] != position)
            gaps.Add(position);
    }

    /// <summary>
    /// The first source is kept; any later different source turns the result into Mixed.
    /// </summary>
    private static void MergeSource(ref SerialMonitorDataSource? current, SerialMonitorDataSource value)
        => current = current is null ? value : (current == value ? value : SerialMonitorDataSource.Mixed);

    /// <summary>
    /// Retired entries are removed only when head passes 1024 and exceeds half the list. For
    /// example, head 1500 in 2000 entries compacts, while head 900 does not.
    /// </summary>
    private static void Compact<T>(List<T> list, ref int head)
    {
        if (head <= 1024 || head <= list.Count / 2) return;
        list.RemoveRange(0, head);
        head = 0;
    }

    private static bool IsLineBreak(char value) => value is '\n' or '\r';
}
