/*
 * Turns a static TrueType font that carries COLR and CPAL color data into a plain outline font by
 * rebuilding the sfnt file without its color-glyph, bitmap, SVG and signature tables. TryCreate
 * bounds-checks the table directory, rejects overlapping tables and fonts with fvar, and calls
 * ValidateOutlineTables to check the head, maxp, hhea, hmtx, loca and cmap tables. It then copies
 * the remaining tables in tag order into a new buffer, writes a fresh directory with new offsets
 * and per-table checksums, and finally patches the head checksum adjustment. All values are read
 * and written big-endian through the small helpers at the end.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Avalonia.Views;

internal static class MonochromeSfntFont
{
    /// <summary>
    /// Caps both the input and the rebuilt output, which also keeps every offset and length small
    /// enough for the int casts below.
    /// </summary>
    internal const int MaximumFontBytes = 32 * 1024 * 1024;

    private const int MaximumTables = 256;
    private const uint TrueTypeVersion = 0x0001_0000;
    private const uint FontChecksum = 0xB1B0_AFBA;

    private const uint Head = 0x6865_6164;
    private const uint Maxp = 0x6D61_7870;
    private const uint Loca = 0x6C6F_6361;
    private const uint Glyf = 0x676C_7966;
    private const uint Cmap = 0x636D_6170;
    private const uint Hhea = 0x6868_6561;
    private const uint Hmtx = 0x686D_7478;
    private const uint Colr = 0x434F_4C52;
    private const uint Cpal = 0x4350_414C;

    /// <summary>
    /// Returns false and leaves monochromeFont null on any malformed or oversized input. A font
    /// without COLR and CPAL is rejected rather than copied unchanged.
    /// </summary>
    internal static bool TryCreate(ReadOnlySpan<byte> source, out byte[] monochromeFont)
    {
        monochromeFont = null!;
        if (source.Length < 12 ||
            source.Length > MaximumFontBytes ||
            Read32(source, 0) != TrueTypeVersion)
        {
            return false;
        }

        var tableCount = Read16(source, 4);
        // Each directory record is 16 bytes after the 12-byte header, so 10 tables end the
        // directory at 172.
        var directoryEnd = 12 + 16 * tableCount;
        if (tableCount > MaximumTables || tableCount == 0 || directoryEnd > source.Length)
        {
            return false;
        }

        var tables = new Dictionary<uint, Table>(tableCount);
        for (var index = 0; index < tableCount; index++)
        {
            var record = 12 + 16 * index;
            var tag = Read32(source, record);
            var offset = Read32(source, record + 8);
            var length = Read32(source, record + 12);
            // A table must start 4-aligned past the directory, and both its length and that length
            // padded to 4 must fit in the source. TryAdd rejects a duplicate tag.
            if (!IsValidTag(tag) ||
                offset < (uint)directoryEnd || (offset & 3) != 0 ||
                (ulong)offset + length > (ulong)source.Length ||
                offset + ((length + 3UL) & ~3UL) > (ulong)source.Length ||
                !tables.TryAdd(tag, new Table(tag, (int)offset, (int)length)))
            {
                return false;
            }
        }

        // Zero-length tables occupy no bytes and are left out. Sorting by offset means each table
        // only has to be compared with the one before it, whose padded end must not pass the next
        // start.
        var ordered = tables.Values
                            .Where(table => table.Length > 0)
                            .OrderBy(table => table.Offset)
                            .ToArray();
        for (var index = 1; index < ordered.Length; index++)
        {
            if (ordered[index - 1].Offset + (long)Align4(ordered[index - 1].Length) > ordered[index].Offset)
            {
                return false;
            }
        }

        // Both color tables must be present and fvar absent, so only static color fonts are
        // converted.
        if (!tables.ContainsKey(Colr) ||
            !tables.ContainsKey(Cpal) ||
            tables.ContainsKey(0x6676_6172) || // fvar
            !ValidateOutlineTables(source, tables))
        {
            return false;
        }

        // Tags are written in ascending order, which the binary-search fields in the header
        // assume.
        var survivors = tables.Values
                              .Where(table => !IsColorOrSignatureTable(table.Tag))
                              .OrderBy(table => table.Tag)
                              .ToArray();
        // Header plus directory plus each table padded to 4 bytes. For example, two tables of 54
        // and 6 bytes give 12 + 32 + 56 + 8 = 108.
        var fontLength = 12L + 16L * survivors.Length;
        foreach (var table in survivors)
        {
            fontLength += Align4(table.Length);
        }
        if (fontLength > MaximumFontBytes)
        {
            return false;
        }

        // The array starts zeroed, so the padding gaps between tables are zero bytes.
        var result = new byte[fontLength];
        Write32(result, 0, TrueTypeVersion);
        Write16(result, 4, (ushort)survivors.Length);
        // searchRange ends as the largest power of two not above the table count, and
        // entrySelector as its log2. For 12 tables they are 8 and 3, so the header stores 128, 3
        // and (12 - 8) * 16 = 64.
        var searchRange = 1;
        ushort entrySelector = 0;
        while (searchRange * 2 <= survivors.Length)
        {
            searchRange *= 2;
            entrySelector++;
        }

        Write16(result, 6, (ushort)(searchRange * 16));
        Write16(result, 8, entrySelector);
        Write16(result, 10, (ushort)((survivors.Length - searchRange) * 16));
        var cursor = 12 + 16 * survivors.Length;
        var headOffset = 0;
        for (var index = 0; index < survivors.Length; index++)
        {
            var table = survivors[index];
            source.Slice(table.Offset, table.Length).CopyTo(result.AsSpan(cursor));
            // The head checksum adjustment at offset 8 is zeroed before head's own checksum is
            // taken. Its real value can only be written once the whole-file sum is known.
            if (table.Tag == Head)
            {
                headOffset = cursor;
                Write32(result, cursor + 8, 0);
            }

            var record = 12 + 16 * index;
            Write32(result, record,
                    table.Tag);
            Write32(result, record + 4,
                    Checksum(result.AsSpan(cursor, table.Length)));
            Write32(result, record + 8,
                    (uint)cursor);
            Write32(result, record + 12,
                    (uint)table.Length);
            cursor += Align4(table.Length);
        }

        // Sets head's adjustment so that the sum over the whole file equals FontChecksum.
        // headOffset is always set by now because ValidateOutlineTables requires head.
        Write32(result, headOffset + 8, FontChecksum - Checksum(result));
        monochromeFont = result;
        return true;
    }

    private static bool ValidateOutlineTables(ReadOnlySpan<byte> source, Dictionary<uint, Table> tables)
    {
        // The minimum lengths cover every fixed offset read below, so no read goes past the end of
        // its table. glyf uses 0, so an empty glyf passes here.
        if (!TryGet(tables, Head, 54, out var headTable) ||
            !TryGet(tables, Maxp, 32, out var maxpTable) ||
            !TryGet(tables, Loca, 4, out var locaTable) ||
            !TryGet(tables, Glyf, 0, out var glyfTable) ||
            !TryGet(tables, Cmap, 12, out var cmapTable) ||
            !TryGet(tables, Hhea, 36, out var hheaTable) ||
            !TryGet(tables, Hmtx, 4, out var hmtxTable))
        {
            return false;
        }

        var head = source.Slice(headTable.Offset, headTable.Length);
        var maxp = source.Slice(maxpTable.Offset, maxpTable.Length);
        var hhea = source.Slice(hheaTable.Offset, hheaTable.Length);
        // In the TrueType layouts, head 50 is the loca index format, maxp 4 is the glyph count,
        // and hhea 34 is the number of full horizontal metrics.
        var indexFormat = Read16(head, 50);
        var glyphCount = Read16(maxp, 4);
        var metricCount = Read16(hhea, 34);
        // head needs a fixed magic value at offset 12 and units-per-em from 16 to 16384. hmtx
        // needs 4 bytes per full metric and 2 per remaining glyph, so 100 glyphs with 60 metrics
        // need 240 + 80 = 320 bytes.
        if (Read32(head, 0) != TrueTypeVersion ||
            Read32(head, 12) != 0x5F0F_3CF5 ||
            Read16(head, 18) is < 16 or > 16384 ||
            indexFormat > 1 ||
            Read32(maxp, 0) != TrueTypeVersion ||
            glyphCount == 0 ||
            Read32(hhea, 0) != TrueTypeVersion ||
            metricCount == 0 ||
            metricCount > glyphCount ||
            4 * metricCount + 2 * (glyphCount - metricCount) > hmtxTable.Length)
        {
            return false;
        }

        var entryBytes = indexFormat == 1 ? 4 : 2;
        // loca holds glyphCount + 1 entries so the end of the last glyph is known. Format 0 stores
        // halved offsets in 2 bytes, and format 1 stores full offsets in 4.
        if ((glyphCount + 1) * entryBytes > locaTable.Length)
        {
            return false;
        }

        var loca = source.Slice(locaTable.Offset, locaTable.Length);
        uint previous = 0;
        for (var glyph = 0; glyph <= glyphCount; glyph++)
        {
            var current = indexFormat == 1
                              ? Read32(loca, glyph * 4)
                              : (uint)Read16(loca, glyph * 2) * 2;
            // Offsets must not decrease or pass the end of glyf, and a non-empty glyph must span
            // at least 10 bytes, the size of a glyph header. The offsets 0, 0, 12 pass, but 0, 8
            // fails.
            if (current < previous ||
                current > glyfTable.Length ||
                (glyph > 0 &&
                 current != previous &&
                 current - previous < 10))
            {
                return false;
            }

            previous = current;
        }

        var cmap = source.Slice(cmapTable.Offset, cmapTable.Length);
        var subtableCount = Read16(cmap, 2);
        var recordEnd = 4 + 8 * subtableCount;
        // Only cmap version 0 is accepted, with 1 to 256 encoding records of 8 bytes each, all
        // fitting inside the table.
        if (Read16(cmap, 0) != 0 ||
            subtableCount > MaximumTables ||
            subtableCount == 0 ||
            recordEnd > cmap.Length)
        {
            return false;
        }

        for (var index = 0; index < subtableCount; index++)
        {
            var record = 4 + 8 * index;
            var offset = Read32(cmap,
                                record +
                                4);
            // Each subtable offset, read from byte 4 of its record, must point past the records
            // and leave room for a 2-byte format field. The subtable bodies themselves are not
            // parsed.
            if (offset < (uint)recordEnd ||
                offset + 2UL > (ulong)cmap.Length)
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryGet(Dictionary<uint, Table> tables, uint tag, int minimumLength, out Table table)
    {
        return tables.TryGetValue(tag, out table) && table.Length >= minimumLength;
    }

    /// <summary>
    /// Lists the tables left out of the output: bitmap, SVG and COLR/CPAL color tables, plus DSIG.
    /// </summary>
    private static bool IsColorOrSignatureTable(uint tag)
    {
        return tag is 0x4342_4454 or 0x4342_4C43 or // CBDT, CBLC
                    0x434F_4C52 or 0x4350_414C or // COLR, CPAL
                    0x4453_4947 or // DSIG
                    0x4542_4454 or 0x4542_4C43 or 0x4542_5343 or // EBDT, EBLC, EBSC
                    0x5356_4720 or 0x7362_6978; // SVG, sbix
    }

    /// <summary>
    /// Accepts printable ASCII tags in which spaces may only trail and at least one character is
    /// not a space. 'SVG ' passes, while ' SVG' and an all-space tag fail.
    /// </summary>
    private static bool IsValidTag(uint tag)
    {
        var sawGraphic = false;
        var padding = false;
        for (var shift = 24; shift >= 0; shift -= 8)
        {
            var character = (byte)(tag >> shift);
            if (character is < 0x20 or > 0x7e || (padding && character != 0x20))
            {
                return false;
            }

            if (character == 0x20)
            {
                padding = true;
                continue;
            }

            sawGraphic = true;
        }

        return sawGraphic;
    }

    /// <summary>
    /// Adds big-endian 32-bit words, zero-filling a final partial word, so bytes 01 02 03 count as
    /// the word 0x01020300.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> bytes)
    {
        uint result = 0;
        for (var offset = 0; offset < bytes.Length; offset += 4)
        {
            uint word = 0;
            for (var index = 0; index < 4; index++)
            {
                word = (word << 8) | (offset + index < bytes.Length ? bytes[offset + index] : (byte)0);
            }

            result += word;
        }

        return result;
    }

    private static int Align4(int value)
    {
        // Rounds up to a multiple of 4, so 54 becomes 56 and 0 stays 0.
        return (value + 3) & ~3;
    }

    private static ushort Read16(ReadOnlySpan<byte> bytes, int offset)
    {
        return BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset, sizeof(ushort)));
    }

    private static uint Read32(ReadOnlySpan<byte> bytes, int offset)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset, sizeof(uint)));
    }

    private static void Write16(Span<byte> bytes, int offset, ushort value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(bytes.Slice(offset, sizeof(ushort)), value);
    }

    private static void Write32(Span<byte> bytes, int offset, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(bytes.Slice(offset, sizeof(uint)), value);
    }

    /// <summary>
    /// Offset and Length are positions in the source, already checked to lie inside it.
    /// </summary>
    private readonly record struct Table(uint Tag, int Offset, int Length);
}
