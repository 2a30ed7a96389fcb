/*
 * Answers queries over a temporary file of little-endian 8-byte match offsets, treated as one list
 * sorted ascending, since every lookup binary-searches it. Each match is taken to span
 * PatternLength bytes of a source that is SourceLength bytes long. Callers can page through
 * matches by index, find the match offset nearest a position, or get the parts of a byte range
 * covered by matches as merged spans. MarkerBuckets is only stored and exposed here. As in
 * BinaryDifferenceIndex, all reads share one stream position, so a semaphore lets one query or the
 * disposal run at a time.
 */
using System.Buffers.Binary;

namespace PELRELOR.Common.IO;

public sealed record BinarySearchMatch(long Offset, int Length);
public sealed record BinarySearchMarkerBucket(int Index, long MatchCount, long FirstMatchOffset);

public sealed class BinarySearchIndex : IAsyncDisposable
{
    private readonly FileStream _records;
    public long MatchCount { get; }
    public int PatternLength { get; }
    public long SourceLength { get; }
    public IReadOnlyList<BinarySearchMarkerBucket> MarkerBuckets { get; }
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _disposed;
    internal BinarySearchIndex(FileStream records, long count, int patternLength, long sourceLength,
        IReadOnlyList<BinarySearchMarkerBucket> markerBuckets)
    {
        _records = records;
        MatchCount = count;
        PatternLength = patternLength;
        SourceLength = sourceLength;
        MarkerBuckets = markerBuckets;
    }
    public async Task<long> FindNearestAsync(long target, CancellationToken cancellationToken = default)
    {
        if (target is < 0 || target > SourceLength) throw new ArgumentOutOfRangeException(nameof(target));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Disposal is checked only inside the gate, where DisposeAsync cannot be closing the
            // stream at the same time.
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            // Returns -1 rather than an offset when the index holds no matches.
            if (MatchCount == 0) return -1;
            var bytes = new byte[sizeof(long)];
            // Each probe seeks to the entry at index * 8 and decodes it from the shared eight-byte
            // buffer.
            async Task<long> ReadOffsetAsync(long index)
            {
                _records.Position = checked(index * sizeof(long));
                await _records.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
                return BinaryPrimitives.ReadInt64LittleEndian(bytes);
            }
            // Lower-bound search: first ends at the first match whose offset is not less than
            // target, or at MatchCount if there is none.
            long first = 0, stop = MatchCount;
            while (first < stop)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var middle = first + ((stop - first) / 2);
                if (await ReadOffsetAsync(middle).ConfigureAwait(false) < target) first = middle + 1;
                else stop = middle;
            }
            if (first == 0) return await ReadOffsetAsync(0).ConfigureAwait(false);
            if (first == MatchCount) return await ReadOffsetAsync(first - 1).ConfigureAwait(false);
            var previous = await ReadOffsetAsync(first - 1).ConfigureAwait(false);
            var next = await ReadOffsetAsync(first).ConfigureAwait(false);
            // Ties go to the earlier match. For example, offsets 10 and 30 with target 20 give
            // first = 1 and equal distances of 10, so 10 is returned.
            return target - previous <= next - target ? previous : next;
        }
        finally { _gate.Release(); }
    }
    public async Task<IReadOnlyList<BinarySearchMatch>> ReadPageAsync(long offset, int count = 256,
        CancellationToken cancellationToken = default)
    {
        if (offset is < 0 || offset > MatchCount) throw new ArgumentOutOfRangeException(nameof(offset));
        if (count is < 1 or > 4_096) throw new ArgumentOutOfRangeException(nameof(count));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            // An offset equal to MatchCount gives an empty page, and every match is reported with
            // the index-wide PatternLength.
            var size = (int)Math.Min(count, MatchCount - offset);
            var bytes = new byte[size * sizeof(long)];
            _records.Position = checked(offset * sizeof(long));
            await _records.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            return [.. Enumerable.Range(0, size).Select(index => new BinarySearchMatch(
                BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(index * sizeof(long))), PatternLength))];
        }
        finally { _gate.Release(); }
    }
    public async Task<IReadOnlyList<BinarySearchMatch>> ReadIntersectingAsync(
        long offset, int count, CancellationToken cancellationToken = default)
    {
        if (offset is < 0 || offset > SourceLength) throw new ArgumentOutOfRangeException(nameof(offset));
        if (count is < 0 or > 64 * 1024) throw new ArgumentOutOfRangeException(nameof(count));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            var end = offset + Math.Min(count, SourceLength - offset);
            // A count of zero, an offset at SourceLength, or an empty index yields no spans.
            if (end == offset || MatchCount == 0) return [];
            var one = new byte[8]; long first = 0, stop = MatchCount;
            // A match starting here ends at offset + 1, the earliest start that can still overlap
            // the range. The search finds the first match at or after it.
            var minimumStart = Math.Max(0, offset - PatternLength + 1);
            while (first < stop)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var middle = first + ((stop - first) / 2);
                _records.Position = checked(middle * 8L); await _records.ReadExactlyAsync(one, cancellationToken).ConfigureAwait(false);
                if (BinaryPrimitives.ReadInt64LittleEndian(one) < minimumStart) first = middle + 1; else stop = middle;
            }
            var result = new List<BinarySearchMatch>();
            var buffer = new byte[256 * 8];
            // Reads the remaining offsets in batches of 256 until one starts at or past end.
            while (first < MatchCount)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var records = (int)Math.Min(256, MatchCount - first);
                _records.Position = checked(first * 8L);
                await _records.ReadExactlyAsync(buffer.AsMemory(0, records * 8), cancellationToken).ConfigureAwait(false);
                for (var i = 0; i < records; i++)
                {
                    var matchOffset = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(i * 8));
                    if (matchOffset >= end) return result;
                    // Each match is clipped to the range [offset, end). Spans stay within count,
                    // which is at most 64 KiB, so the int casts below fit.
                    var start = Math.Max(offset, matchOffset); var matchEnd = Math.Min(end, matchOffset + PatternLength);
                    if (matchEnd <= start) continue;
                    // A clipped span that overlaps or touches the last span extends it instead of
                    // being added, so the result lists covered regions rather than single matches.
                    // For example, with PatternLength 4, matches 8, 10 and 20, offset 9 and count
                    // 10: 8 gives (9,3), 10 extends it to (9,5), and 20 is past end 19.
                    if (result.Count != 0 && start <= result[^1].Offset + result[^1].Length) result[^1] = result[^1] with { Length = checked((int)(matchEnd - result[^1].Offset)) };
                    else result.Add(new BinarySearchMatch(start, checked((int)(matchEnd - start))));
                    // Later matches start no earlier than this one, so once a span reaches end
                    // they cannot add coverage.
                    if (matchEnd == end) return result;
                }
                first += records;
            }
            return result;
        }
        finally { _gate.Release(); }
    }
    public async ValueTask DisposeAsync()
    {
        // Waiting on the gate lets a running query finish first, and the exchange closes the
        // stream only on the first call.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { if (Interlocked.Exchange(ref _disposed, 1) == 0) await _records.DisposeAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
}
