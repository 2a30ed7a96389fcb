/*
 * Builds outgoing packets in two steps. Frame appends an optional integrity value and CR/LF
 * terminators to a body. TransformAsync passes the framed bytes through an optional script and
 * keeps each result non-empty and within the byte limit, 1 MiB by default.
 */
using System.Globalization;
using System.IO;
using PELRELOR.ViewModel.Properties;
using Lantevel.Integrity;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>Builds and transforms sender packets in one bounded pipeline.</summary>
public static class SenderPacketPipeline
{
    private const int DefaultMaximumPacketBytes = 1024 * 1024;

    /// <summary>Appends integrity, terminators, and validates the packet limit.</summary>
    public static byte[] Frame(
        ReadOnlySpan<byte> body,
        IntegrityOption? integrity = null,
        bool reverseIntegrityBytes = false,
        bool cr = false,
        bool lf = false,
        int maximumPacketBytes = DefaultMaximumPacketBytes,
        bool allowEmpty = false)
    {
        if (maximumPacketBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumPacketBytes));
        // The body is checked before the integrity value is computed, so an oversized body is
        // rejected without computing it.
        if (body.Length > maximumPacketBytes) throw new ArgumentException(LimitMessage(maximumPacketBytes), nameof(body));
        var appended = integrity is { } option
            ? DataIntegrity.Compute(body.ToArray(), option, reverseIntegrityBytes)
            : [];
        // checked turns an int overflow into OverflowException. Example: a 3-byte body, a 2-byte
        // integrity value, CR and LF give 7 bytes laid out as body, integrity, '\r', '\n'; a body
        // already at the limit fails the next check once anything is appended.
        var total = checked(body.Length + appended.Length + (cr ? 1 : 0) + (lf ? 1 : 0));
        if (total == 0 && !allowEmpty) throw new ArgumentException(Resource.Vm_SenderNoData, nameof(body));
        if (total > maximumPacketBytes) throw new ArgumentException(LimitMessage(maximumPacketBytes), nameof(body));
        var framed = new byte[total];
        body.CopyTo(framed);
        appended.CopyTo(framed, body.Length);
        var offset = body.Length + appended.Length;
        if (cr) framed[offset++] = (byte)'\r';
        if (lf) framed[offset] = (byte)'\n';
        return framed;
    }

    /// <summary>Runs a packet script against a defensive copy and accepts only a bounded byte-array result.</summary>
    public static async Task<byte[]> TransformAsync(
        byte[] framedPacket,
        Func<byte[], CancellationToken, Task<byte[]>>? transform,
        CancellationToken cancellationToken = default,
        int maximumPacketBytes = DefaultMaximumPacketBytes)
    {
        ArgumentNullException.ThrowIfNull(framedPacket);
        if (maximumPacketBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumPacketBytes));
        // An empty framed packet, which Frame allows with allowEmpty, is rejected here.
        Validate(framedPacket, maximumPacketBytes);
        cancellationToken.ThrowIfCancellationRequested();
        // Copying the input keeps the transform from altering the caller's array, and cloning the
        // output keeps the caller from sharing an array the transform may still hold; with no
        // transform the result is a copy of the input.
        var input = (byte[])framedPacket.Clone();
        var output = transform is null ? input : await transform(input, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (output is null) throw new InvalidDataException(Resource.Mgr_PreprocessNoByteArrayResult);
        Validate(output, maximumPacketBytes);
        return (byte[])output.Clone();
    }

    private static void Validate(byte[] packet, int maximumPacketBytes)
    {
        if (packet.Length == 0) throw new InvalidDataException(Resource.Mgr_PreprocessEmptyResult);
        if (packet.Length > maximumPacketBytes) throw new InvalidDataException(LimitMessage(maximumPacketBytes));
    }

    /// <summary>
    /// The default limit uses a fixed 1 MiB text; any other limit is formatted into the text as a
    /// byte count.
    /// </summary>
    private static string LimitMessage(int maximumPacketBytes) => maximumPacketBytes == DefaultMaximumPacketBytes
        ? Resource.Vm_SenderPayloadOver1MiB
        : string.Format(CultureInfo.CurrentCulture, Resource.Vm_SenderPayloadOverBytes, maximumPacketBytes);
}
