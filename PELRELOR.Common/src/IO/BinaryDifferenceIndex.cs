/*
 * Serves read-only lookups over a temporary file of 16-byte difference records. Each record is a
 * little-endian start offset followed by a little-endian byte count.
 * BinaryDifferenceScanner.CompareAsync writes these records in ascending, non-overlapping order
 * and then hands over the open stream. Callers either page through records by index or ask for the
 * records touching a byte range of the compared data. Every read moves the single shared stream
 * position, so each read and the disposal run under one semaphore, one caller at a time.
 */
using System.Buffers.Binary;

namespace PELRELOR.Common.IO;

public sealed class BinaryDifferenceIndex : IAsyncDisposable
{
    /// <summary>
    /// Two Int64 values per record: the start at byte 0 and the count at byte 8, the same layout
    /// the scanner writes.
    /// </summary>
    internal const int RecordSize = 16;
    public const int MaximumPageSize = 4096, MaximumRangeLength = 65536;
    private readonly FileStream _records;
    public long BlockCount { get; }
    public long DifferenceByteCount { get; }
    public long ComparedLength { get; }
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set to 1 by the first DisposeAsync and read with Volatile, so the checks made before taking
    /// the gate see it without the lock.
    /// </summary>
    private int _disposed;
    internal BinaryDifferenceIndex(FileStream records, long blockCount, long differenceByteCount, long comparedLength)
    {
        _records = records;
        BlockCount = blockCount;
        DifferenceByteCount = differenceByteCount;
        ComparedLength = comparedLength;
    }
    public async Task<IReadOnlyList<BinaryDifferenceBlock>> ReadPageAsync(long blockOffset, int pageSize = 256, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (blockOffset is < 0 || blockOffset > BlockCount) throw new ArgumentOutOfRangeException(nameof(blockOffset));
        if (pageSize is < 1 or > MaximumPageSize) throw new ArgumentOutOfRangeException(nameof(pageSize));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate because DisposeAsync may have closed the stream while
            // this call was waiting.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            cancellationToken.ThrowIfCancellationRequested();
            // A blockOffset equal to BlockCount reads zero records and returns an empty array. For
            // example, 1000 blocks with offset 900 and page size 256 read 100 records.
            var count = (int)Math.Min(pageSize, BlockCount - blockOffset);
            var bytes = new byte[count * RecordSize];
            _records.Position = checked(blockOffset * RecordSize); await _records.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            var result = new BinaryDifferenceBlock[count];
            for (var i = 0; i < count; i++)
                result[i] = new(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(i * RecordSize)), BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan((i * RecordSize) + 8)));
            return result;
        }
        finally { _gate.Release(); }
    }
    public async ValueTask DisposeAsync()
    {
        // Waiting on the gate lets a read in progress finish before the stream closes, and the
        // exchange turns repeat calls into no-ops.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { if (Interlocked.Exchange(ref _disposed, 1) == 0) await _records.DisposeAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
    public async Task<IReadOnlyList<BinaryDifferenceBlock>> ReadIntersectingAsync(long offset, int length, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (offset is < 0 || offset > ComparedLength) throw new ArgumentOutOfRangeException(nameof(offset));
        if (length is < 1 or > MaximumRangeLength) throw new ArgumentOutOfRangeException(nameof(length));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // The range is clipped to ComparedLength, so an offset equal to it, or an index with
            // no blocks, gives an empty list.
            var end = offset + Math.Min(length, ComparedLength - offset); if (offset == end || BlockCount == 0) return [];
            var record = new byte[RecordSize]; long first = 0, stop = BlockCount;
            // Lower-bound search for the first record whose end (start + count) lies beyond
            // offset, which depends on the records being sorted and disjoint.
            while (first < stop)
            {
                cancellationToken.ThrowIfCancellationRequested(); var middle = first + ((stop - first) / 2);
                _records.Position = checked(middle * RecordSize); await _records.ReadExactlyAsync(record, cancellationToken).ConfigureAwait(false);
                var start = BinaryPrimitives.ReadInt64LittleEndian(record); var count = BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(8));
                if (start + count <= offset) first = middle + 1; else stop = middle;
            }
            // Only the found record can start before offset, and each later one starts at a
            // distinct byte before end, so length + 1 records are enough.
            var recordsToRead = (int)Math.Min(BlockCount - first, length + 1L);
            var bytes = new byte[recordsToRead * RecordSize];
            _records.Position = checked(first * RecordSize); await _records.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            var result = new List<BinaryDifferenceBlock>();
            for (var i = 0; i < recordsToRead; i++)
            {
                var start = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(i * RecordSize));
                // Records are returned whole, not clipped to the range. For example, records
                // (10,5) and (20,3) with offset 12 and length 10 give end 22, and both records are
                // returned.
                if (start >= end) break;
                result.Add(new(start, BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan((i * RecordSize) + 8))));
            }
            return result;
        }
        finally { _gate.Release(); }
    }
}
