// Stand-in for HexIO (Intel HEX reader): only what PELRELOR calls, written from PELRELOR's calls
// and the Intel HEX format, not the vendor's code.
using System.Globalization;

namespace HexIO;

/// <summary>
/// Reads the records of an Intel HEX file one by one, checking each record's checksum.
/// </summary>
public sealed class IntelHexStreamReader : IDisposable
{
    private readonly StreamReader _reader;

    /// <summary>Opens the Intel HEX file at the given path.</summary>
    public IntelHexStreamReader(string fileName) => _reader = new StreamReader(fileName);

    /// <summary>How far reading has come.</summary>
    public IntelHexReaderState State { get; } = new();

    /// <summary>
    /// Reads the next record; an end-of-file record sets State.Eof. Blank lines are skipped.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// The line is not a well-formed record, its checksum does not match, or the file ends before an
    /// end-of-file record.
    /// </exception>
    public IntelHexRecord ReadHexRecord()
    {
        string? line;
        do
        {
            line = _reader.ReadLine();
            if (line is null)
                throw new InvalidDataException("The Intel HEX file ends without an end-of-file record.");
            line = line.Trim();
        } while (line.Length == 0);

        // ":" LL AAAA TT DD.. CC: every field is hex, the checksum makes the byte sum zero.
        if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
            throw new InvalidDataException($"Not an Intel HEX record: '{line}'.");
        var bytes = new byte[(line.Length - 1) / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            if (!byte.TryParse(line.AsSpan(1 + i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                throw new InvalidDataException($"Not an Intel HEX record: '{line}'.");
        }
        if (bytes[0] != bytes.Length - 5)
            throw new InvalidDataException($"The record length does not match the line: '{line}'.");
        byte sum = 0;
        foreach (var b in bytes)
            sum += b;
        if (sum != 0)
            throw new InvalidDataException($"Checksum error in Intel HEX record: '{line}'.");

        var type = (IntelHexRecordType)bytes[3];
        if (!Enum.IsDefined(type))
            throw new InvalidDataException($"Unknown Intel HEX record type {bytes[3]:X2}: '{line}'.");
        if (type == IntelHexRecordType.EndOfFile)
            State.Eof = true;
        return new IntelHexRecord(type, (ushort)(bytes[1] << 8 | bytes[2]), bytes[4..^1].ToList());
    }

    /// <summary>Closes the file.</summary>
    public void Dispose() => _reader.Dispose();
}

/// <summary>
/// Reading state of an <see cref="IntelHexStreamReader"/>.
/// </summary>
public sealed class IntelHexReaderState
{
    /// <summary>True once the end-of-file record was read.</summary>
    public bool Eof { get; internal set; }
}
