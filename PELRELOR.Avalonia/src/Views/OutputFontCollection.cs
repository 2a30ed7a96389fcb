/*
 * Supplies copies of platform fonts whose vertical metrics are rewritten by OutputFontMetricsSfnt,
 * through a font collection registered on the current FontManager. GetFamily resolves the
 * requested typeface, finds or creates the single collection for that manager, normalizes the face
 * and returns a family that points into this collection. Character fallback normalizes the matched
 * system face the same way. Results are cached per source face, and a face count and a byte budget
 * bound how much is loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace PELRELOR.Avalonia.Views;

internal sealed class OutputFontCollection : FontCollectionBase
{
    /// <summary>
    /// Caps the number of source faces tried, failures included, and the summed size of the
    /// normalized fonts that were accepted.
    /// </summary>
    private const int MaximumFaces = 16;
    private const long MaximumCachedBytes = 64L * 1024 * 1024;

    // The ConditionalWeakTable entry owns its collection, so normalized
    // platform faces cannot outlive the font manager.
    private static readonly ConditionalWeakTable<FontManager, OutputFontCollection> Collections = [];
    private static readonly object CollectionsLock = new();

    private readonly FontManager _manager;
    private readonly Dictionary<GlyphTypeface, GlyphTypeface?> _faces =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Unique per instance, so family names built from it resolve only to this collection.
    /// </summary>
    private readonly Uri _key = new($"fonts:pelrelor-output-metrics-{Guid.NewGuid():N}");
    private long _loadedBytes;

    private OutputFontCollection(FontManager manager) => _manager = manager;

    public override Uri Key => _key;

    internal static FontFamily? GetFamily(Typeface requested)
    {
        var manager = FontManager.Current;
        if (!manager.TryGetGlyphTypeface(requested, out var glyphTypeface))
            return null;
        OutputFontCollection collection;
        // The lock makes lookup, registration with the manager and insertion one step, so two
        // threads cannot register two collections for the same manager.
        lock (CollectionsLock)
        {
            if (!Collections.TryGetValue(manager, out var existing))
            {
                existing = new OutputFontCollection(manager);
                manager.AddFontCollection(existing);
                Collections.Add(manager, existing);
            }

            collection = existing;
        }

        if (!collection.TryNormalize(glyphTypeface, out var normalized))
            return null;
        // The "key#family" form sends the family lookup to this collection rather than to the
        // system fonts.
        return new FontFamily($"{collection.Key}#{normalized.FamilyName}");
    }

    /// <summary>
    /// The system match is reloaded by its family name with the key's style, weight and stretch,
    /// then normalized, so fallback glyphs get the same metrics. glyphTypeface stays null on any
    /// failure.
    /// </summary>
    protected override bool TryMatchCharacterFromPlatform(
        int codepoint, FontCollectionKey key, string familyName, CultureInfo culture,
        [NotNullWhen(true)] out GlyphTypeface? glyphTypeface)
    {
        glyphTypeface = null;
        return _manager.SystemFonts.TryMatchCharacter(
                   codepoint, key.Style, key.Weight, key.Stretch, familyName, culture,
                   out var platform) &&
               _manager.SystemFonts.TryGetGlyphTypeface(
                   platform.FontFamily.Name, key.Style, key.Weight, key.Stretch,
                   out var source) &&
               TryNormalize(source, out glyphTypeface);
    }

    private bool TryNormalize(
        GlyphTypeface source,
        [NotNullWhen(true)] out GlyphTypeface? normalized)
    {
        lock (_faces)
        {
            return TryNormalizeCore(source, out normalized);
        }
    }

    private bool TryNormalizeCore(
        GlyphTypeface source,
        [NotNullWhen(true)] out GlyphTypeface? normalized)
    {
        // Sources are compared by reference. A cached null records an earlier failure, so that
        // face is never retried.
        if (_faces.TryGetValue(source, out normalized))
            return normalized is not null;
        normalized = null;

        // Synthesized bytes do not describe a font file on disk, and the face
        // cap bounds font-owned unmanaged objects independently of bytes.
        if (_faces.Count >= MaximumFaces ||
            source.FontSimulations != FontSimulations.None)
            return false;

        // Reserves the entry before any work, so every failure path, including the caught
        // exceptions, leaves a null that later calls return at once.
        _faces[source] = null;
        try
        {
            // Example: with 40 MB already loaded, the read is capped at 24 MB. Before anything is
            // loaded, the 32 MB per-font cap applies.
            var remaining = checked((int)Math.Min(
                OutputFontMetricsSfnt.MaximumFontBytes,
                MaximumCachedBytes - _loadedBytes));
            if (!SafeFontData.TryRead(
                    source.PlatformTypeface, remaining, out var original) ||
                !OutputFontMetricsSfnt.TryCreate(original, out var bytes))
            {
                return false;
            }

            // Checked again because the normalized output can differ in size from the bytes that
            // were read.
            if (_loadedBytes + bytes.Length > MaximumCachedBytes)
                return false;

            using var stream = new MemoryStream(bytes, writable: false);
            if (!TryAddGlyphTypeface(stream, out normalized))
            {
                normalized?.Dispose();
                normalized = null;
                return false;
            }

            _loadedBytes += bytes.Length;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
                                       ArgumentException or NotSupportedException or
                                       InvalidOperationException)
        {
            return false;
        }

        _faces[source] = normalized;
        return normalized is not null;
    }
}
