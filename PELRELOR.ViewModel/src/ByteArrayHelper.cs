/*
 * Cuts a byte array into consecutive copies of at most chunkSize bytes, in source order.
 */
namespace PELRELOR.ViewModel;

public static class ByteArrayHelper
{
    public static List<byte[]> Split(this byte[] source, int chunkSize)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (chunkSize <= 0)
        {
            throw new ArgumentException("chunkSize must be greater than zero.", nameof(chunkSize));
        }

        var chunks = new List<byte[]>();
        int sourceLength = source.Length;
        int i = 0;

        while (i < sourceLength)
        {
            // Only the last chunk can be shorter. For example, 10 bytes with chunkSize 4 give
            // chunks of 4, 4 and 2, and an empty source gives an empty list.
            int bytesToCopy = Math.Min(chunkSize, sourceLength - i);
            var chunk = new byte[bytesToCopy];
            Array.Copy(source, i, chunk, 0, bytesToCopy);
            chunks.Add(chunk);
            i += bytesToCopy;
        }

        return chunks;
    }
}
