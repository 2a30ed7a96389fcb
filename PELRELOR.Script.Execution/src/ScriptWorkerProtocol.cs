/*
 * Carries a script request to a worker and its result back over a byte stream as frames. Each
 * frame has a 12-byte little-endian header (a fixed marker, the version, the frame kind and the
 * payload length) followed by a payload of at most 64 KiB. A request is a Begin descriptor holding
 * the stage length, the input length and the stage's SHA-256, then Stage chunks, Input chunks and
 * an empty End frame. A result is any number of TcpProgress frames, then a ResultBegin length,
 * Output chunks and a ResultEnd frame holding the output's SHA-256, after which the stream must
 * end. An Error frame met at any read makes ReadAsync throw a ScriptWorkerException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELRELOR.Script.Execution;

internal static class ScriptWorkerProtocol
{
    /// <summary>
    /// Emits no byte-order mark and throws on invalid UTF-8 in an error message instead of
    /// substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Upper limit for request input and for result output; each is split into frames of at most
    /// MaximumChunkBytes.
    /// </summary>
    internal const int MaximumPacketBytes = 1_048_576;
    internal const int MaximumChunkBytes = 65_536;
    /// <summary>
    /// Length of a SHA-256 digest, used for the descriptor's hash slice and the ResultEnd payload.
    /// </summary>
    internal const int SecretBytes = 32;
    private const uint Magic = 0x5753_5243;
    private const ushort Version = 1;

    internal static async Task WriteAsync(Stream pipe, WorkerFrame kind, ReadOnlyMemory<byte> payload, CancellationToken token)
    {
        // Header layout: bytes 0-3 marker, 4-5 version, 6-7 kind, 8-11 payload length.
        if (payload.Length > MaximumChunkBytes) throw new InvalidDataException("Worker frame exceeds its limit.");
        byte[] header = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), (ushort)kind);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)payload.Length);
        await pipe.WriteAsync(header, token).ConfigureAwait(false);
        // An empty payload, as in the End frame, sends the header alone.
        if (!payload.IsEmpty) await pipe.WriteAsync(payload, token).ConfigureAwait(false);
        // Flushing lets a peer blocked in ReadExactlyAsync receive the frame now.
        await pipe.FlushAsync(token).ConfigureAwait(false);
    }

    internal static async Task<WorkerMessage> ReadAsync(Stream pipe, CancellationToken token)
    {
        byte[] header = new byte[12];
        await pipe.ReadExactlyAsync(header, token).ConfigureAwait(false);
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        // One check rejects a wrong marker, a wrong version or an oversized length before any
        // payload buffer is allocated.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic ||
            BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)) != Version ||
            length > MaximumChunkBytes)
        {
            throw new InvalidDataException("Invalid worker frame header.");
        }

        WorkerFrame kind = (WorkerFrame)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
        // Values that are not members of WorkerFrame fail here rather than as a kind mismatch
        // later.
        if (!Enum.IsDefined(kind)) throw new InvalidDataException("Unknown worker frame type.");
        // Length is already at most 65536 here, so the checked cast always succeeds.
        byte[] payload = new byte[checked((int)length)];
        if (payload.Length != 0) await pipe.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        if (kind == WorkerFrame.Error)
        {
            // An error payload is one failure-kind byte followed by the UTF-8 message and must be
            // 1 to 8192 bytes long.
            if (payload.Length > 8192 || payload.Length == 0) throw new InvalidDataException("Invalid worker error size.");
            if (!Enum.IsDefined((ScriptFailureKind)payload[0]))
                throw new InvalidDataException("Unknown worker failure kind.");
            // The frame is consumed by throwing, so callers never receive an Error WorkerMessage.
            throw new ScriptWorkerException((ScriptFailureKind)payload[0], StrictUtf8.GetString(payload, 1, payload.Length - 1));
        }
        return new WorkerMessage(kind, payload);
    }

    /// <summary>
    /// Rebuilds exactly length bytes from consecutive frames of one kind; each frame must be
    /// non-empty and fit the remaining space. For 100000 bytes it reads 65536 and then 34464; for
    /// length 0 it reads no frame.
    /// </summary>
    internal static async Task<byte[]> ReadChunksAsync(Stream pipe, WorkerFrame kind, int length, CancellationToken token)
    {
        byte[] result = new byte[length];
        int offset = 0;
        while (offset < length)
        {
            WorkerMessage message = await ReadAsync(pipe, token).ConfigureAwait(false);
            if (message.Kind != kind || message.Payload.Length == 0 || message.Payload.Length > length - offset)
                throw new InvalidDataException("Invalid worker chunk sequence or total size.");
            message.Payload.CopyTo(result, offset);
            offset += message.Payload.Length;
        }
        return result;
    }

    internal static async Task WriteChunksAsync(Stream pipe, WorkerFrame kind, ReadOnlyMemory<byte> bytes, CancellationToken token)
    {
        // For 100000 bytes this writes chunks of 65536 and 34464; empty input writes no frame,
        // which matches ReadChunksAsync reading none for length 0.
        for (int offset = 0; offset < bytes.Length; offset += MaximumChunkBytes)
            await WriteAsync(pipe, kind, bytes.Slice(offset, Math.Min(MaximumChunkBytes, bytes.Length - offset)), token).ConfigureAwait(false);
    }

    internal static async Task SendRequestAsync(Stream pipe, ScriptExecutableStage stage, byte[] input, CancellationToken token)
    {
        // Descriptor layout: 0-3 stage length, 4-7 input length, 8-39 stage SHA-256, 40-55 a new
        // GUID; the receiver requires exactly 56 bytes.
        byte[] metadata = new byte[56];
        BinaryPrimitives.WriteInt32LittleEndian(metadata, stage.PeLength);
        BinaryPrimitives.WriteInt32LittleEndian(metadata.AsSpan(4), input.Length);
        Convert.FromHexString(stage.PeSha256).CopyTo(metadata, 8);
        Guid.NewGuid().TryWriteBytes(metadata.AsSpan(40));
        await WriteAsync(pipe, WorkerFrame.Begin, metadata, token).ConfigureAwait(false);
        // Frames go in the order Begin, Stage, Input, End, the order ReceiveRequestAsync expects.
        await WriteChunksAsync(pipe, WorkerFrame.Stage, stage.GetPeCopy(), token).ConfigureAwait(false);
        await WriteChunksAsync(pipe, WorkerFrame.Input, input, token).ConfigureAwait(false);
        await WriteAsync(pipe, WorkerFrame.End, ReadOnlyMemory<byte>.Empty, token).ConfigureAwait(false);
    }

    internal static async Task<(ScriptExecutableStage Stage, byte[] Input)> ReceiveRequestAsync(
        Stream pipe,
        CancellationToken token,
        ScriptContractKind contract = ScriptContractKind.Sender)
    {
        WorkerMessage begin = await ReadAsync(pipe, token).ConfigureAwait(false);
        if (begin.Kind != WorkerFrame.Begin || begin.Payload.Length != 56) throw new InvalidDataException("Invalid worker request descriptor.");
        int stageLength = BinaryPrimitives.ReadInt32LittleEndian(begin.Payload);
        int inputLength = BinaryPrimitives.ReadInt32LittleEndian(begin.Payload.AsSpan(4));
        // Lengths are bounded (stage 1 byte to 16 MiB, input 0 to 1 MiB) before ReadChunksAsync
        // allocates buffers of those sizes.
        if (stageLength is < 1 or > 16_777_216 || inputLength is < 0 or > MaximumPacketBytes)
            throw new InvalidDataException("Invalid worker request lengths.");
        byte[] pe = await ReadChunksAsync(pipe, WorkerFrame.Stage, stageLength, token).ConfigureAwait(false);
        // The stage hash is checked before the input is read, so a mismatched stage fails without
        // reading the input.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(pe), begin.Payload.AsSpan(8, SecretBytes)))
            throw new InvalidDataException("Worker stage hash differs from its descriptor.");
        byte[] input = await ReadChunksAsync(pipe, WorkerFrame.Input, inputLength, token).ConfigureAwait(false);
        WorkerMessage end = await ReadAsync(pipe, token).ConfigureAwait(false);
        if (end.Kind != WorkerFrame.End || end.Payload.Length != 0) throw new InvalidDataException("Invalid worker request end.");
        // The contract chooses which factory builds the stage; the default is Sender.
        return (contract == ScriptContractKind.TcpTest ? ScriptExecutableStage.CreateTcp(pe) : ScriptExecutableStage.Create(pe), input);
    }

    internal static async Task SendResultAsync(Stream pipe, byte[] output, CancellationToken token)
    {
        // Applies the same 1 MiB limit that ReceiveResultAsync enforces on the length it reads.
        if (output.Length > MaximumPacketBytes) throw new InvalidDataException("Script output exceeds the 1 MiB packet limit.");
        byte[] metadata = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(metadata, output.Length);
        await WriteAsync(pipe, WorkerFrame.ResultBegin, metadata, token).ConfigureAwait(false);
        await WriteChunksAsync(pipe, WorkerFrame.Output, output, token).ConfigureAwait(false);
        // The 32-byte digest lets the receiver check that the reassembled output is intact.
        await WriteAsync(pipe, WorkerFrame.ResultEnd, SHA256.HashData(output), token).ConfigureAwait(false);
    }

    internal static async Task<byte[]> ReceiveResultAsync(
        Stream pipe,
        CancellationToken token,
        Action<TcpTests.TcpTestLogEntry>? progress = null)
    {
        WorkerMessage begin = await ReadAsync(pipe, token).ConfigureAwait(false);
        // Progress frames may come before ResultBegin and are passed to the callback one at a time
        // in arrival order.
        while (begin.Kind == WorkerFrame.TcpProgress)
        {
            // With no callback, as when a sender result is read, a progress frame breaks the
            // protocol.
            if (progress is null) throw new InvalidDataException("Unexpected TCP progress in a sender result.");
            var entry = JsonSerializer.Deserialize<TcpTests.TcpTestLogEntry>(begin.Payload) ??
                throw new InvalidDataException("Invalid TCP progress payload.");
            if (entry.Message is null || entry.Message.Length > 8192)
                throw new InvalidDataException("TCP progress exceeds its message limit.");
            progress(entry);
            begin = await ReadAsync(pipe, token).ConfigureAwait(false);
        }
        if (begin.Kind != WorkerFrame.ResultBegin || begin.Payload.Length != 4) throw new InvalidDataException("Invalid worker result descriptor.");
        int length = BinaryPrimitives.ReadInt32LittleEndian(begin.Payload);
        if (length is < 0 or > MaximumPacketBytes) throw new InvalidDataException("Worker output exceeds the packet limit.");
        byte[] output = await ReadChunksAsync(pipe, WorkerFrame.Output, length, token).ConfigureAwait(false);
        WorkerMessage end = await ReadAsync(pipe, token).ConfigureAwait(false);
        if (end.Kind != WorkerFrame.ResultEnd || end.Payload.Length != SecretBytes ||
            !CryptographicOperations.FixedTimeEquals(SHA256.HashData(output), end.Payload))
            throw new InvalidDataException("Invalid worker result end or output hash.");
        // After ResultEnd, a one-byte read must report end of stream, so the worker has to close
        // its side after sending; any further byte fails the result.
        if (await pipe.ReadAsync(new byte[1], token).ConfigureAwait(false) != 0) throw new InvalidDataException("Worker returned trailing protocol data.");
        return output;
    }

    /// <summary>
    /// Builds the same header as WriteAsync but writes and flushes synchronously, without a
    /// cancellation token.
    /// </summary>
    internal static void SendTcpProgress(Stream pipe, TcpTests.TcpTestLogEntry entry)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(entry);
        // The receiver rejects frames over this size and also limits the decoded message to 8192
        // characters.
        if (payload.Length > MaximumChunkBytes) throw new InvalidDataException("TCP progress exceeds its frame limit.");
        byte[] header = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), (ushort)WorkerFrame.TcpProgress);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)payload.Length);
        pipe.Write(header);
        pipe.Write(payload);
        pipe.Flush();
    }

    internal static Task SendErrorAsync(Stream pipe, Exception error)
    {
        string text = error.Message;
        // At most 3 UTF-8 bytes per UTF-16 char, so 1800 chars encode to at most 5400 bytes plus
        // the kind byte, within ReadAsync's 8192-byte error limit.
        if (text.Length > 1800) text = text[..1800];
        ScriptWorkerException? typed = error as ScriptWorkerException;
        // Exceptions that are not ScriptWorkerException are sent with failure kind 3.
        byte kind = (byte)(typed is not null ? (int)typed.Kind : 3);
        byte[] failure = [kind, .. Encoding.UTF8.GetBytes(text)];
        // With CancellationToken.None the error frame is still written after the operation's own
        // token has been cancelled.
        return WriteAsync(pipe, WorkerFrame.Error, failure, CancellationToken.None);
    }
}
