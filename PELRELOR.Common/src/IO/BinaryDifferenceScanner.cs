/*
 * Compares two seekable streams byte by byte from their start and writes each maximal run of
 * differing bytes as a (start, count) record to a temporary file that is deleted when closed, then
 * wraps that file in a BinaryDifferenceIndex. Only the shared prefix is compared byte by byte.
 * Bytes past the shorter stream's end count as one difference run, joined to any run still open at
 * that point. Records are buffered in memory and appended in ascending order, and progress is
 * reported as processed bytes. On success the index owns the file; on failure it is closed here.
 */
using System.Buffers.Binary;

namespace PELRELOR.Common.IO;

public static class BinaryDifferenceScanner
{
    private const int BufferSize = 64 * 1024, RecordBufferSize = 64 * 1024;
    private const long ProgressInterval = 1024L * 1024L;
    public static async Task<BinaryDifferenceIndex> CompareAsync(Stream left, Stream right,
        Action<long>? progress = null, CancellationToken cancellationToken = default, string? indexDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(left); ArgumentNullException.ThrowIfNull(right);
        // A single instance would have its one position advanced by both reads, so the two buffers
        // would hold different parts of the data.
        if (ReferenceEquals(left, right)) throw new ArgumentException("Independent stream instances are required.", nameof(right));
        if (!left.CanRead || !left.CanSeek) throw new ArgumentException("A readable, seekable stream is required.", nameof(left));
        if (!right.CanRead || !right.CanSeek) throw new ArgumentException("A readable, seekable stream is required.", nameof(right));
        cancellationToken.ThrowIfCancellationRequested();
        var leftLength = left.Length; var rightLength = right.Length;
        var commonLength = Math.Min(leftLength, rightLength); var length = Math.Max(leftLength, rightLength);
        var directory = indexDirectory ?? Path.Combine(Path.GetTempPath(), "PELRELOR", "binary-differences");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{Guid.NewGuid():N}.idx");
        // DeleteOnClose removes the file once the stream is disposed, whether by the index or by
        // the finally block below.
        var records = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
        try
        {
            left.Position = 0; right.Position = 0;
            var leftBuffer = new byte[BufferSize]; var rightBuffer = new byte[BufferSize];
            var recordBuffer = new byte[RecordBufferSize]; var recordBytes = 0; var blockCount = 0L; var differenceBytes = 0L;
            // The buffer is written out only when it is full and another record arrives, so
            // whatever remains in recordBuffer must be written after the loop.
            async ValueTask WriteRecordAsync(long start, long count)
            {
                if (recordBytes == recordBuffer.Length) { await records.WriteAsync(recordBuffer, cancellationToken).ConfigureAwait(false); recordBytes = 0; }
                BinaryPrimitives.WriteInt64LittleEndian(recordBuffer.AsSpan(recordBytes), start);
                BinaryPrimitives.WriteInt64LittleEndian(recordBuffer.AsSpan(recordBytes + 8), count);
                recordBytes += BinaryDifferenceIndex.RecordSize;
                blockCount = checked(blockCount + 1); differenceBytes = checked(differenceBytes + count);
            }
            // blockStart is -1 while no run is open; otherwise it holds the offset where the
            // current run of differing bytes began.
            long offset = 0, blockStart = -1, reported = 0; progress?.Invoke(0);
            while (offset < commonLength)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = (int)Math.Min(BufferSize, commonLength - offset);
                await left.ReadExactlyAsync(leftBuffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                await right.ReadExactlyAsync(rightBuffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                // Equal chunks skip the per-byte loop, and a run left open by the previous chunk
                // ends exactly at this chunk's first byte.
                if (leftBuffer.AsSpan(0, count).SequenceEqual(rightBuffer.AsSpan(0, count)))
                {
                    if (blockStart >= 0) { await WriteRecordAsync(blockStart, offset - blockStart).ConfigureAwait(false); blockStart = -1; }
                }
                else
                {
                    for (var i = 0; i < count; i++)
                    {
                        if (leftBuffer[i] != rightBuffer[i]) { if (blockStart < 0) blockStart = offset + i; }
                        else if (blockStart >= 0) { await WriteRecordAsync(blockStart, offset + i - blockStart).ConfigureAwait(false); blockStart = -1; }
                    }
                }
                offset += count;
                // Reports after each MiB of compared prefix and at the end of the prefix, then
                // yields back to the scheduler.
                if ((offset - reported) >= ProgressInterval || offset == commonLength)
                {
                    reported = offset;
                    progress?.Invoke(offset);
                    await Task.Yield();
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            // For example, left ABCDE and right AXCYYZ: the loop writes (1,1) and leaves a run
            // open at 3, so the tail merges into (3,3). That gives two blocks and four differing
            // bytes.
            if (commonLength < length && blockStart < 0) blockStart = commonLength;
            if (blockStart >= 0) await WriteRecordAsync(blockStart, length - blockStart).ConfigureAwait(false);
            if (recordBytes != 0) await records.WriteAsync(recordBuffer.AsMemory(0, recordBytes), cancellationToken).ConfigureAwait(false);
            // The final report is the longer stream's length, which can exceed every earlier
            // report.
            await records.FlushAsync(cancellationToken).ConfigureAwait(false); progress?.Invoke(length);
            cancellationToken.ThrowIfCancellationRequested();
            var result = new BinaryDifferenceIndex(records, blockCount, differenceBytes, length);
            // Clearing the local hands ownership of the file to the index, so the finally block
            // does not close it.
            records = null!;
            return result;
        }
        finally
        {
            if (records is not null) await records.DisposeAsync().ConfigureAwait(false);
        }
    }
}
