/*
 * Reads the raw font file bytes behind an Avalonia Skia typeface, reached through reflection on a
 * public SKTypeface property. The property is looked up once and accepted only if its shape
 * matches. TryRead checks that the source is exactly the declaring type, opens a new Skia stream
 * from the typeface, and hands it to TryReadOwnedStream. That method copies exactly the reported
 * length in chunks of up to 64 KiB and disposes the stream. Size or shape mismatches and the
 * listed exception types yield false with null bytes.
 */
using Avalonia.Media;
using Avalonia.Skia;
using SkiaSharp;
using System.Reflection;

namespace PELRELOR.Avalonia.Views;

/// <summary>Validated, best-effort reader of the font data behind an Avalonia Skia typeface. Expected failures are reported as false.</summary>
internal static class SafeFontData
{
    private const string SkiaTypefaceName = "Avalonia.Skia.SkiaTypeface";

    /// <summary>
    /// Null when the type or property is missing or mismatched; TryRead then returns false for
    /// every input.
    /// </summary>
    private static readonly PropertyInfo? SkiaTypefaceProperty = FindSkiaTypefaceProperty();

    [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties, "Avalonia.Skia.SkiaTypeface", "Avalonia.Skia")]
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Only the explicitly preserved, version-pinned Avalonia.Skia.SkiaTypeface is reflected.")]
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "DynamicDependency preserves the known SkiaTypeface public properties.")]
    private static PropertyInfo? FindSkiaTypefaceProperty()
    {
        var property = typeof(SkiaPlatform).Assembly.GetType(SkiaTypefaceName, throwOnError: false)
            ?.GetProperty("SKTypeface", BindingFlags.Instance | BindingFlags.Public);
        // Accepted only as a public, non-static, non-indexed getter whose type is exactly
        // SKTypeface.
        return property is { PropertyType: { } type, GetMethod: { IsPublic: true, IsStatic: false } get }
            && type == typeof(SKTypeface) && property.GetIndexParameters().Length == 0
                ? property
                : null;
    }

    private const int ReadBufferSize = 64 * 1024;

    /// <summary>Reads the font data stream of a Skia-backed platform typeface up to <paramref name="maximumBytes"/>; never mutates the shared typeface.</summary>
    internal static bool TryRead(IPlatformTypeface? source, int maximumBytes, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? bytes)
    {
        bytes = null;
        SKTypeface? typeface = null;
        SKStreamAsset? stream = null;
        try
        {
            var property = SkiaTypefaceProperty;
            // The exact type comparison rejects subclasses and other IPlatformTypeface
            // implementations; a zero Handle means there is no native typeface to read.
            if (source is null || maximumBytes <= 0 || property is null || source.GetType() != property.DeclaringType || property.GetValue(source) is not SKTypeface { Handle: not 0 } skiaTypeface)
                return false;
            typeface = skiaTypeface;
            // OpenStream yields a new stream that this call owns; TryReadOwnedStream disposes it
            // on every path.
            stream = typeface.OpenStream();
            return TryReadOwnedStream(stream, maximumBytes, out bytes);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException or System.Reflection.TargetInvocationException or MemberAccessException)
        {
            return false;
        }
        finally
        {
            // Keeps the managed wrappers reachable until reading is done, so their native objects
            // are not finalized mid-read.
            GC.KeepAlive(stream);
            GC.KeepAlive(typeface);
            GC.KeepAlive(source);
        }
    }

    /// <summary>Reads a fresh SKStreamAsset to EOF and disposes it; the stream must hold exactly its reported length.</summary>
    internal static bool TryReadOwnedStream(SKStreamAsset? stream, int maximumBytes, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? bytes)
    {
        bytes = null;
        try
        {
            // Disposal is declared before any check, so early false returns still release the
            // stream; a null stream is allowed here.
            using var content = stream;
            if (stream is not { Handle: not 0 } || maximumBytes <= 0 || !stream.HasLength)
                return false;
            var length = stream.Length;
            // A font larger than maximumBytes is rejected rather than truncated, e.g. length
            // 3,000,000 with a 2,000,000 limit returns false.
            if (length <= 0 || length > maximumBytes)
                return false;
            var result = new byte[length];
            // Example: length 150,000 gives a 65,536-byte buffer and reads of 65,536, 65,536 and
            // 18,928.
            var buffer = new byte[Math.Min(length, ReadBufferSize)];
            var offset = 0;
            while (offset < length)
            {
                var wanted = Math.Min(buffer.Length, length - offset);
                var read = stream.Read(buffer, wanted);
                // A zero read before the reported length means the stream is shorter than it
                // claimed; a read larger than requested is also rejected.
                if (read <= 0 || read > wanted)
                    return false;
                buffer.AsSpan(0, read).CopyTo(result.AsSpan(offset));
                offset += read;
            }
            // Any further byte means the stream is longer than its reported length, so the copy is
            // discarded.
            if (stream.Read(buffer, 1) != 0)
                return false;
            bytes = result;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            GC.KeepAlive(stream);
        }
    }
}
