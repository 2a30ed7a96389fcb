/*
 * Validates a TrueType or OpenType-CFF SFNT font and rebuilds it with vertical metrics derived
 * from fixed reference fractions of the em size. The checks cover the table directory, overlaps
 * between tables, required tables and their minimum sizes, hmtx and loca consistency, and whether
 * the rounded metrics still match the reference at 14 units per em. Surviving tables are copied in
 * tag order without the Dsig table. The hhea and OS/2 metric fields are then overwritten, and
 * every table checksum and the whole-font adjustment are recomputed. Any failed check returns
 * false with a null result.
 */
using System;
using System.Buffers.Binary;
using System.Linq;

namespace PELRELOR.Avalonia.Views;

internal static class OutputFontMetricsSfnt
{
    internal const int MaximumFontBytes = 32 * 1024 * 1024;
    internal const int MaximumTables = 512;
    /// <summary>
    /// Ascender and total line height, each as a fraction of unitsPerEm.
    /// </summary>
    private const double ReferenceBaseline = 0.92;
    private const double ReferenceNaturalHeight = 1.1709523809523785;

    private const uint TrueType = 0x00010000;
    private const uint OpenTypeCff = 0x4F54544F;
    private const uint Head = 0x68656164;
    private const uint Hhea = 0x68686561;
    private const uint Os2 = 0x4F532F32;
    private const uint FontChecksum = 0xB1B0AFBA;
    private const uint Dsig = 0x44534947;

    internal static bool TryCreate(ReadOnlySpan<byte> source, out byte[]? normalizedFont)
    {
        normalizedFont = null;
        // Twelve bytes is the fixed directory header: version, table count and three search
        // fields.
        if (source.Length is < 12 or > MaximumFontBytes)
            return false;

        var version = Read32(source, 0);
        if (version is not (TrueType or OpenTypeCff))
            return false;

        var tableCount = Read16(source, 4);
        // Each directory entry is 16 bytes: tag, checksum, offset and length. The source checksums
        // are never read.
        var minimumHeader = checked(12 + tableCount * 16);
        if (tableCount > MaximumTables || tableCount == 0 || minimumHeader > source.Length)
            return false;

        var tables = new System.Collections.Generic.Dictionary<uint, Table>(tableCount);
        for (var index = 0; index < tableCount; index++)
        {
            var header = 12 + index * 16;
            var tag = Read32(source, header);
            var offset = Read32(source, header + 8);
            var length = Read32(source, header + 12);
            // Rejects non-printable tags, offsets inside the directory or not 4-aligned, and
            // tables or their padding running past the end. Duplicate tags are rejected through
            // TryAdd. The ulong arithmetic keeps offset plus length from wrapping.
            if (!ValidTag(tag) || offset < minimumHeader || (offset & 3U) != 0 ||
                offset + (ulong)length > (ulong)source.Length ||
                offset + ((length + 3UL) & ~3UL) > (ulong)source.Length ||
                !tables.TryAdd(tag, new Table(tag, unchecked((int)offset), unchecked((int)length))))
            {
                return false;
            }
        }

        // Empty tables may sit at any offset, so only non-empty ones are checked. Example: a table
        // at 100 with length 6 pads to 8, so the next one must start at 108 or later.
        var ordered = tables.Values
            .Where(table => table.Length != 0)
            .OrderBy(table => table.Offset)
            .ToArray();
        for (var index = 1; index < ordered.Length; index++)
        {
            if (ordered[index - 1].Offset + (long)Align4(ordered[index - 1].Length) >
                ordered[index].Offset)
                return false;
        }

        // These tables carry variation state. Copying them byte-for-byte
        // under normalized metrics would mix two font programs; reject
        // rather than emit an inconsistent SFNT.
        if (tables.ContainsKey(0x66766172) || tables.ContainsKey(0x4D564152) ||
            tables.ContainsKey(0x43464632))
        {
            return false;
        }

        // The number passed with each tag is a minimum byte length, so that the fixed-offset reads
        // below stay inside that table.
        if (!Get(tables, Head, 54, out var headTable) ||
            !Get(tables, Hhea, 36, out var hheaTable) ||
            !Get(tables, Os2, 78, out var os2Table) ||
            !Get(tables, 0x636D6170U, 4, out _) || // cmap
            !Get(tables, 0x686D7478U, 4, out var hmtxTable) || // hmtx
            !Get(tables, 0x6D617870U, 6, out var maxpTable) || // maxp
            !Get(tables, 0x6E616D65U, 6, out _) || // name
            !Get(tables, 0x706F7374U, 32, out _)) // post
        {
            return false;
        }

        var head = headTable!.Value;
        var hhea = hheaTable!.Value;
        var os2 = os2Table!.Value;
        var hmtx = hmtxTable!.Value;
        var maxp = maxpTable!.Value;
        // The head and hhea tables must start with 0x00010000, and head must hold the given magic
        // value at offset 12.
        if (Read32(source, head.Offset) != TrueType ||
            Read32(source, head.Offset + 12) != 0x5F0F3CF5 ||
            Read32(source, hhea.Offset) != TrueType)
        {
            return false;
        }

        var unitsPerEm = Read16(source, head.Offset + 18);
        var weightClass = Read16(source, os2.Offset);
        // The first 16-bit value of the OS/2 table selects the length that table must have. Values
        // above 5 map to int.MaxValue, so the length test always fails for them.
        var requiredOs2Length = weightClass switch
        {
            0 => 78,
            1 => 86,
            2 or 3 or 4 => 96,
            5 => 100,
            _ => int.MaxValue,
        };
        if (unitsPerEm is < 16 or > 16384 || os2.Length < requiredOs2Length)
            return false;

        // hmtx holds numberOfHMetrics long metrics of 4 bytes followed by one
        // 2-byte left side bearing per remaining glyph.
        var numGlyphs = Read16(source, maxp.Offset + 4);
        var numberOfHMetrics = Read16(source, hhea.Offset + 34);
        // Example: 100 glyphs with 80 long metrics need 4*80 + 2*20 = 360 bytes of hmtx.
        if (numGlyphs == 0 || numberOfHMetrics == 0 || numberOfHMetrics > numGlyphs ||
            4L * numberOfHMetrics + 2L * (numGlyphs - numberOfHMetrics) >
                hmtx.Length)
        {
            return false;
        }

        // TrueType fonts need glyf, loca and a maxp of version 0x00010000 with at least 32 bytes.
        // Other fonts need the table tagged 0x43464620 and a maxp of version 0x00005000.
        if (version == TrueType)
        {
            if (!Get(tables, 0x676C7966U, 0, out var glyfTable) || // glyf
                !Get(tables, 0x6C6F6361U, 4, out var locaTable) || // loca
                Read32(source, maxp.Offset) != TrueType ||
                maxp.Length < 32)
            {
                return false;
            }

            var locaVersion = Read16(source, head.Offset + 50);
            // The value at head offset 50 selects short loca entries (2 bytes, stored halved) or
            // long ones (4 bytes). numGlyphs+1 entries must fit in the table.
            if (locaVersion > 1 ||
                (ulong)(numGlyphs + 1UL) * (uint)(locaVersion == 0 ? 2 : 4) >
                    (uint)locaTable!.Value.Length)
            {
                return false;
            }

            var previous = 0U;
            for (var index = 0; index <= numGlyphs; index++)
            {
                var current = locaVersion == 0
                    ? 2U * Read16(source, locaTable.Value.Offset + 2 * index)
                    : Read32(source, locaTable.Value.Offset + 4 * index);
                // Offsets must never decrease or pass the end of glyf. A non-empty glyph shorter
                // than 10 bytes fails, while zero-length entries are allowed.
                if (current < previous || current > (uint)glyfTable!.Value.Length)
                    return false;
                var delta = current - previous;
                if (delta is > 0 and < 10)
                    return false;
                previous = current;
            }
        }
        else if (!Get(tables, 0x43464620U, 4, out _) ||
                 Read32(source, maxp.Offset) != 0x00005000)
        {
            return false;
        }

        // Example: unitsPerEm 1000 gives baseline 920, naturalHeight 1171 (rounded from 1170.95)
        // and lineGap 251. At 14 units per em these give 12.88 and 16.394, both within 0.01 of the
        // reference. unitsPerEm 16 gives baseline 15, which is 13.125 at 14 units, so that font is
        // rejected.
        var baseline = (int)Math.Round(ReferenceBaseline * unitsPerEm);
        var naturalHeight = (int)Math.Round(ReferenceNaturalHeight * unitsPerEm);
        var lineGap = naturalHeight - baseline;
        if (baseline is <= 0 or > short.MaxValue || lineGap is <= 0 or > short.MaxValue ||
            Math.Abs(baseline * 14D / unitsPerEm - 12.88) > 0.01 ||
            Math.Abs(naturalHeight * 14D / unitsPerEm - 16.3933333333333) > 0.01)
        {
            return false;
        }

        // The normalized output intentionally keeps the original head
        // timestamps, advances, glyph bounds, cmaps, layout tables, and binary
        // outlines. head.checkSumAdjustment is recomputed after all edits.
        var renumbered = tables.Values
            .Where(table => table.Tag != Dsig)
            .OrderBy(table => table.Tag)
            .ToArray();
        // The directory plus every table padded to 4 bytes. Padding bytes stay zero because the
        // array is newly allocated.
        var fixedBytes = checked((long)12 + 16 * renumbered.Length +
                                 renumbered.Sum(table => (long)Align4(table.Length)));
        if (fixedBytes > MaximumFontBytes)
            return false;
        var output = new byte[(int)fixedBytes];
        Write32(output, 0, version);
        Write16(output, 4, (ushort)renumbered.Length);
        // maxPower becomes the largest power of two not above the table count, and searchRange
        // counts its doublings. Example: 11 tables give maxPower 8, so 128, 3 and 48 are written.
        var maxPower = 1;
        var searchRange = 0;
        while (maxPower * 2 <= renumbered.Length)
        {
            maxPower *= 2;
            searchRange++;
        }

        Write16(output, 6, checked((ushort)(maxPower * 16)));
        Write16(output, 8, checked((ushort)searchRange));
        Write16(output, 10, checked((ushort)(16 * renumbered.Length - 16 * maxPower)));

        var outputOffset = 12 + 16 * renumbered.Length;
        const int chesumAdjustment = 8;
        const int hheaAscender = 4;
        const int os2SelectionOffset = 62;
        const int os2TypoAscender = 68;
        // Head is always among the copied tables because Get required it, so this offset is set
        // before the final write.
        var headChesumAdjustment = 0;
        for (var index = 0; index < renumbered.Length; index++)
        {
            var table = renumbered[index];
            source.Slice(table.Offset, table.Length)
                .CopyTo(output.AsSpan(outputOffset));

            if (table.Tag == Head)
            {
                headChesumAdjustment = outputOffset;
                // Zero the checksum adjustment; it is recalculated after all
                // metric edits.
                output.AsSpan(outputOffset + chesumAdjustment, 4).Clear();
            }

            if (table.Tag == Hhea)
            {
                // Writes three 16-bit fields from hhea offset 4: the baseline, then the negated
                // lineGap, then zero. The earlier range check keeps both values within short
                // range.
                Write16(output, outputOffset + hheaAscender, checked((ushort)baseline));
                Write16(output, outputOffset + hheaAscender + 2,
                    unchecked((ushort)(short)-lineGap));
                Write16(output, outputOffset + hheaAscender + 4, 0);
            }

            if (table.Tag == Os2)
            {
                Write16(output, outputOffset + os2TypoAscender,
                    checked((ushort)baseline));
                Write16(output, outputOffset + os2TypoAscender + 2,
                    unchecked((ushort)(short)-lineGap));
                Write16(output, outputOffset + os2TypoAscender + 4, 0);
                // Sets bit 0x0080 when the first OS/2 value is 4 or more and clears it otherwise,
                // keeping all other bits.
                var selection = Read16(output, outputOffset + os2SelectionOffset);
                const ushort useTypoMetrics = 0x0080;
                Write16(output, outputOffset + os2SelectionOffset,
                    weightClass >= 4
                        ? unchecked((ushort)(selection | useTypoMetrics))
                        : unchecked((ushort)(selection & ~useTypoMetrics)));
            }

            var header = 12 + index * 16;
            Write32(output, header, table.Tag);
            // Each table checksum covers only its own bytes after the edits above, with the head
            // adjustment already zeroed.
            Write32(output, header + 4, Checksum(output.AsSpan(outputOffset, table.Length)));
            Write32(output, header + 8, checked((uint)outputOffset));
            Write32(output, header + 12, checked((uint)table.Length));
            outputOffset += Align4(table.Length);
        }

        // The whole-font sum is taken with the adjustment still zero and every directory entry
        // written. The adjustment is then FontChecksum minus that sum, wrapping modulo 2^32.
        Write32(output, headChesumAdjustment + chesumAdjustment,
            unchecked(FontChecksum - Checksum(output)));
        normalizedFont = output;
        return true;
    }

    private static bool Get(System.Collections.Generic.Dictionary<uint, Table> tables,
                            uint tag, int minimum, out Table? table)
    {
        if (tables.TryGetValue(tag, out var value) && value.Length >= minimum)
        {
            table = value;
            return true;
        }

        table = null;
        return false;
    }

    private static bool ValidTag(uint tag) => Enumerable.Range(0, 4).All(index =>
    {
        var value = (tag >> (index * 8)) & 0xFF;
        return value is >= 0x20 and <= 0x7E;
    });

    /// <summary>
    /// Rounds up to a multiple of 4, for example 5 to 8. Overflow throws.
    /// </summary>
    private static int Align4(int value) => checked(value + 3) & ~3;
    private static ushort Read16(ReadOnlySpan<byte> value, int index) =>
        BinaryPrimitives.ReadUInt16BigEndian(value[index..]);
    private static uint Read32(ReadOnlySpan<byte> value, int index) =>
        BinaryPrimitives.ReadUInt32BigEndian(value[index..]);
    private static void Write16(Span<byte> value, int index, ushort input) =>
        BinaryPrimitives.WriteUInt16BigEndian(value[index..], input);
    private static void Write32(Span<byte> value, int index, uint input) =>
        BinaryPrimitives.WriteUInt32BigEndian(value[index..], input);

    /// <summary>
    /// Sums big-endian 32-bit words with wraparound and pads a final partial word with zeros. For
    /// example, the bytes 01 02 03 count as 0x01020300.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        var sum = 0U;
        for (var index = 0; index < data.Length; index += 4)
        {
            var chunk = 0U;
            for (var offset = 0; offset < 4; offset++)
                chunk = (chunk << 8) | (index + offset < data.Length ? data[index + offset] : 0U);
            sum += chunk;
        }

        return sum;
    }

    private readonly record struct Table(uint Tag, int Offset, int Length);
}
