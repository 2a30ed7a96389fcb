/*
 * Scans a range of a source, read through a callback in 64 KiB blocks, with Knuth-Morris-Pratt
 * matching. Each match's absolute start is written as an 8-byte little-endian value to a temporary
 * file that is deleted on close. Matches are also counted into 512 buckets spread over the whole
 * source length, with each bucket's first position kept. The open stream and these buckets are
 * handed to BinarySearchIndex. On failure the stream is disposed instead.
 */
using System.Buffers.Binary;

namespace PELRELOR.Common.IO;

/// <summary>Bounded-memory Knuth-Morris-Pratt search over a bounded source.</summary>
public static class BinarySearchScanner
{
    /// <summary>Finds all occurrences in the inclusive start..start+length-1 interval.</summary>
    public static async Task<BinarySearchIndex> FindAsync(
        Func<long, int, byte[]> read,
        long sourceLength,
        byte[] pattern,
        long start,
        long length,
        bool overlapping = true,
        Action<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(pattern);
        if (pattern.Length == 0) throw new ArgumentException(Properties.CommonStrings.Com_SearchPatternEmpty, nameof(pattern));
        if (start < 0 || start > sourceLength || length < 0 || length > sourceLength - start)
            throw new ArgumentOutOfRangeException(nameof(start));
        // prefix[i] is the length of the longest proper prefix of pattern that is also a suffix of
        // pattern[0..i]; for "ABAB" it is 0,0,1,2.
        var prefix = new int[pattern.Length];
        for (var i = 1; i < pattern.Length; i++)
        {
            // Checks for cancellation once every 65536 iterations, so very long patterns can still
            // be cancelled.
            if ((i & 0xFFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            var j = prefix[i - 1];
            while (j > 0 && pattern[i] != pattern[j]) j = prefix[j - 1];
            if (pattern[i] == pattern[j]) j++;
            prefix[i] = j;
        }
        var temporary = Path.Combine(Path.GetTempPath(), $"pelrelor-search-{Guid.NewGuid():N}.idx");
        var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read,
            65536, FileOptions.Asynchronous | FileOptions.DeleteOnClose | FileOptions.RandomAccess);
        try
        {
            var records = new byte[65536];
            var used = 0;
            long matches = 0, scanned = 0;
            var bucketCounts = new long[512];
            var bucketFirst = new long[512];
            // matched carries over between blocks, so a match split across two reads is still
            // found.
            var matched = 0;
            while (scanned < length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = (int)Math.Min(65536L, length - scanned);
                var bytes = read(start + scanned, count);
                // A short read means the source no longer matches sourceLength.
                if (bytes.Length != count) throw new EndOfStreamException(Properties.CommonStrings.Com_SearchDataChanged);
                for (var index = 0; index < bytes.Length; index++)
                {
                    while (matched > 0 && bytes[index] != pattern[matched]) matched = prefix[matched - 1];
                    if (bytes[index] == pattern[matched]) matched++;
                    if (matched != pattern.Length) continue;
                    // With start 100, scanned 65536, index 2 and a 4-byte pattern, the position is
                    // 100+65536+2-4+1 = 65635, which began in the previous block.
                    var position = start + scanned + index - pattern.Length + 1;
                    BinaryPrimitives.WriteInt64LittleEndian(records.AsSpan(used), position);
                    // Buckets span the whole source, not just the searched range; position 500 in
                    // a 1000-byte source falls in bucket 256, and the Min keeps the top edge in
                    // 511.
                    var bucket = sourceLength == 0 ? 0 : Math.Min(511, (int)((double)position / sourceLength * 512));
                    if (bucketCounts[bucket]++ == 0) bucketFirst[bucket] = position;
                    used += 8; matches++;
                    // In "AAA" the pattern "AA" matches at 0 and 1 when overlapping, but only at 0
                    // when not.
                    matched = overlapping ? prefix[matched - 1] : 0;
                    // 65536 is a multiple of 8, so the buffer fills exactly without splitting a
                    // record.
                    if (used == records.Length)
                    {
                        await output.WriteAsync(records, cancellationToken).ConfigureAwait(false);
                        used = 0;
                    }
                }
                scanned += bytes.Length;
                // Blocks are 64 KiB, so scanned is a multiple of 65536 until the last block, and
                // progress fires every MiB and at the end.
                if (scanned % (1024 * 1024) == 0 || scanned == length)
                {
                    progress?.Invoke(scanned);
                    await Task.Yield();
                }
            }
            if (used != 0) await output.WriteAsync(records.AsMemory(0, used), cancellationToken).ConfigureAwait(false);
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return new(output, matches, pattern.Length, sourceLength,
                Enumerable.Range(0, 512).Where(index => bucketCounts[index] != 0)
                    .Select(index => new BinarySearchMarkerBucket(index, bucketCounts[index], bucketFirst[index])).ToArray());
        }
        catch { await output.DisposeAsync().ConfigureAwait(false); throw; }
    }
}
