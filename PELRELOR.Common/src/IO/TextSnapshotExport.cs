/*
 * Writes a string in 64K-character chunks to a uniquely named temporary file beside the
 * destination. The file is flushed to disk and then moved over the destination in one step. If
 * anything fails before the move, the temporary file is deleted. If that deletion also fails, a
 * PhysicalFileCleanupException carries both errors.
 */
using System.Text;

namespace PELRELOR.Common.IO;

/// <summary>Publishes acquired text snapshots through a complete, same-volume file.</summary>
public static class TextSnapshotExport
{
    private const int CharactersPerWrite = 64 * 1024;

    /// <summary>Atomically publishes the snapshot as UTF-8 without a byte-order mark.</summary>
    /// <exception cref="PhysicalFileCleanupException">An obsolete temporary file could not be deleted.</exception>
    public static async Task WriteAsync(string destination, string snapshot,
        CancellationToken cancellationToken = default, IProgress<long>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(snapshot);
        cancellationToken.ThrowIfCancellationRequested();
        var target = Path.GetFullPath(destination);
        var directory = Path.GetDirectoryName(target);
        // A root path gives no directory, so Exists fails and the same exception is thrown.
        if (!Directory.Exists(directory) || string.IsNullOrWhiteSpace(Path.GetFileName(target)))
            throw new DirectoryNotFoundException(Properties.CommonStrings.Com_SaveFolderNotFound);
        // Creating the file in the same directory keeps the final move on one volume.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        Exception? failure = null;
        // This is set only after CreateNew succeeds, so a file this call did not create is never
        // deleted. It is cleared after the move because the temporary name no longer exists.
        var ownsTemporary = false;
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                ownsTemporary = true;
                // With throwOnInvalidBytes, an unpaired surrogate throws instead of being
                // replaced. With leaveOpen, the stream stays open for the disk flush.
                await using (var writer = new StreamWriter(stream, new UTF8Encoding(false, true), 4096, true))
                {
                    for (var offset = 0; offset < snapshot.Length;)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var count = Math.Min(CharactersPerWrite, snapshot.Length - offset);
                        await writer.WriteAsync(snapshot.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
                        offset += count;
                        // Progress counts characters written, not bytes.
                        progress?.Report(offset);
                    }
                    await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                cancellationToken.ThrowIfCancellationRequested();
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Forces operating-system buffers to storage before the move, so the destination
                // is not replaced by unwritten data.
                stream.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, target, overwrite: true);
            ownsTemporary = false;
        }
        catch (Exception ex) { failure = ex; throw; }
        finally
        {
            try
            {
                if (ownsTemporary) File.Delete(temporary);
            }
            catch (Exception cleanup) { throw new PhysicalFileCleanupException(failure, cleanup); }
        }
    }
}
