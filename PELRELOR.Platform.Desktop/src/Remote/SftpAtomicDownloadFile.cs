/*
 * Downloads into a temporary file beside the destination and replaces the destination only after
 * the whole transfer is written, flushed to disk and closed. The caller's delegate writes through
 * a wrapper stream that throws once more than maximumBytes would be written. Failures are captured
 * instead of thrown at once, so the temporary file can still be closed and deleted. Cleanup errors
 * are reported together with the first failure in SftpDownloadCleanupException, and a lone failure
 * is rethrown with its original stack trace.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using PELRELOR.Common.Properties;
using PELRELOR.Contracts.Remote;

namespace PELRELOR.Platform.Desktop.Remote;

public static class SftpAtomicDownloadFile
{
    /// <summary>
    /// Returns the full destination path and the byte length written; maximumBytes must be at least
    /// 1, and the destination must name a file, so a path ending in a separator throws.
    /// </summary>
    public static async Task<SftpDownloadSnapshot> SaveAsync(
        string localDestination,
        long maximumBytes,
        Func<Stream, CancellationToken, Task> transferAndCleanup,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localDestination);
        ArgumentNullException.ThrowIfNull(transferAndCleanup);
        if (maximumBytes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }

        // Made absolute first so the temporary file lands in the same directory as the final file,
        // which keeps File.Move within one volume.
        var destination = Path.GetFullPath(localDestination);
        var directory = Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("A local destination directory is required.",
                nameof(localDestination));
        if (string.IsNullOrEmpty(Path.GetFileName(destination)))
        {
            throw new ArgumentException("A local destination file is required.",
                nameof(localDestination));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A fresh GUID in N format gives a 32-hex-digit name, so it is not expected to collide
        // with an existing file; the leading dot hides it on Linux and macOS.
        var temporary = Path.Combine(
            directory,
            ".pelrelor-sftp-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Becomes true only after CreateNew succeeds, so a failed open never deletes a file this
        // call did not create; the move clears it because the temporary name no longer exists.
        var ownsTemporary = false;
        Exception? failure = null;
        var cleanupFailures = new List<Exception>();
        SftpDownloadSnapshot? result = null;
        FileStream? output = null;
        long length = 0;
        try
        {
            // CreateNew fails instead of overwriting if the name exists, and FileShare.None keeps
            // other handles out while writing.
            output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous);
            ownsTemporary = true;
            // Disposing the wrapper does not close output, because it does not override Dispose;
            // output is disposed separately below, which also happens after a failure.
            using var capped = new CappedWriteStream(output, maximumBytes);
            await transferAndCleanup(capped, cancellationToken).ConfigureAwait(false);
            // Checked after the transfer so a cancellation the delegate did not act on still
            // discards the download.
            cancellationToken.ThrowIfCancellationRequested();
            // The async flush hands buffered bytes to the OS, and the flushToDisk call then asks
            // the OS to write them to the device before the file is moved into place.
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            output.Flush(flushToDisk: true);
            // Read after flushing so the length includes buffered bytes; it becomes the snapshot's
            // size.
            length = output.Length;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // If DisposeAsync throws, the synchronous Dispose is tried as well so the handle is still
        // released; both errors are kept.
        if (output is not null)
        {
            try
            {
                await output.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception cleanup)
            {
                cleanupFailures.Add(cleanup);
                try
                {
                    output.Dispose();
                }
                catch (Exception disposeFailure)
                {
                    cleanupFailures.Add(disposeFailure);
                }
            }
        }

        // The move runs only when writing and closing both succeeded, so a partial or unclosed
        // file never replaces the destination.
        if (failure is null && cleanupFailures.Count == 0)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Overwrites any existing destination; the cancellation check just before it means
                // a cancelled download leaves the old file untouched.
                File.Move(temporary, destination, overwrite: true);
                ownsTemporary = false;
                result = new SftpDownloadSnapshot(destination, length);
            }
            catch (Exception move)
            {
                failure = move;
            }
        }
        // Runs after any failure once the temporary file exists, including a failed move.
        if (ownsTemporary)
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception cleanup)
            {
                cleanupFailures.Add(cleanup);
            }
        }
        // With cleanup errors, any primary failure goes first in the aggregate, e.g. a size-limit
        // IOException followed by a delete error.
        if (cleanupFailures.Count > 0)
        {
            if (failure is not null)
            {
                cleanupFailures.Insert(0, failure);
            }
            throw new SftpDownloadCleanupException(cleanupFailures);
        }
        if (failure is not null)
        {
            // Capture keeps the original stack trace instead of starting a new one here.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // Only reached when nothing failed, which means the move succeeded and result was set.
        return result!;
    }

    /// <summary>
    /// Counts the bytes passed to the file and rejects any write that would push the total past the
    /// limit; the stream is write-only and cannot seek.
    /// </summary>
    private sealed class CappedWriteStream : Stream
    {
        private readonly Stream _output;
        private readonly long _limit;
        private long _written;

        public CappedWriteStream(Stream output, long limit)
        {
            _output = output;
            _limit = limit;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;
        public override long Position
        {
            get => _written;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Compares against _limit - count instead of adding, so a large count cannot overflow;
        /// with a limit of 100 and 90 already written, 10 more bytes pass and 11 throw.
        /// </summary>
        private void Reserve(int count)
        {
            if (count < 0 || _written > _limit - count)
            {
                throw new IOException(string.Format(
                    CultureInfo.CurrentCulture,
                    CommonStrings.Com_SftpDownloadLimit,
                    _limit));
            }
            // Reserve before delegating.
            _written += count;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Reserve(count);
            _output.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Reserve(buffer.Length);
            _output.Write(buffer);
        }

        public override async ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            Reserve(buffer.Length);
            await _output.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Routes the array overload through the memory overload so every async write goes through
        /// the same limit check.
        /// </summary>
        public override Task WriteAsync(
            byte[] buffer,
            int offset,
            int count,
            CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => _output.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken)
            => _output.FlushAsync(cancellationToken);
        /// <summary>
        /// Reads, seeking and length changes throw, matching CanRead and CanSeek being false.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin)
            => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
