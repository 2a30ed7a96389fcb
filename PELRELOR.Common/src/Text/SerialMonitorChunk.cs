using System.Runtime.CompilerServices;

namespace PELRELOR.Common.Text;

/// <summary>
/// SessionId defaults to empty when the sender is not tied to a session.
/// </summary>
public sealed record SerialMonitorSender(
    string Id, string Role, string DisplayName, string SessionId = "");

/// <summary>
/// Lossless monitor chunk. Its text is an exact snapshot contract; the hex and
/// units are cheap caches. Absent <see cref="Raw"/> means opaque text, never bytes.
/// </summary>
public sealed class SerialMonitorChunk
{
    /// <summary>
    /// Text is authoritative. Hex and Units are caches and Raw is meaningful only when HasRaw is
    /// true.
    /// </summary>
    public string Text { get; }
    public string Hex { get; }
    internal PreparedTextUnit[] Units { get; }
    internal byte[] Raw { get; }
    internal long FirstByteId { get; }
    internal int FirstByteHexOffset { get; }
    internal int OriginalHexStart { get; }
    internal DateTimeOffset Timestamp { get; }
    public SerialMonitorDataSource Source { get; }
    public SerialMonitorSender? Sender { get; }
    internal bool HasRaw { get; }
    internal bool Discontinuity { get; }

    internal SerialMonitorChunk(
        string text, string hex, PreparedTextUnit[] units, byte[] raw, long firstByteId,
        int firstByteHexOffset, int originalHexStart, DateTimeOffset timestamp,
        SerialMonitorDataSource source, bool hasRaw, bool discontinuity,
        SerialMonitorSender? sender = null)
    {
        Text = text;
        Hex = hex;
        Units = units;
        Raw = raw;
        FirstByteId = firstByteId;
        FirstByteHexOffset = firstByteHexOffset;
        OriginalHexStart = originalHexStart;
        Timestamp = timestamp;
        Source = source;
        HasRaw = hasRaw;
        Discontinuity = discontinuity;
        Sender = sender;
    }

    /// <summary>
    /// Creates an explicitly opaque non-serial chunk. Passing <c>hex</c> does
    /// not make it byte-capable.
    /// </summary>
    public static SerialMonitorChunk Opaque(string text, string hex = "")
        => new(
            text, hex, [], [], 0, 0, 0, default, SerialMonitorDataSource.Other, false, false);

    /// <summary>
    /// Returns the same instance when the flag is already set; otherwise it copies every field,
    /// Sender included.
    /// </summary>
    public SerialMonitorChunk WithDiscontinuity()
        => Discontinuity ? this : new(
            Text, Hex, Units, Raw, FirstByteId, FirstByteHexOffset, OriginalHexStart,
            Timestamp, Source, HasRaw, true, Sender);
}
