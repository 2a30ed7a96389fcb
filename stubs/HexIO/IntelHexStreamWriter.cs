// Stand-in for HexIO (Intel HEX writer): only what PELRELOR calls, written from PELRELOR's calls
// and the Intel HEX format, not the vendor's code.
namespace HexIO;

/// <summary>
/// Writes Intel HEX records to a stream, one line each, with their checksums.
/// </summary>
public sealed class IntelHexStreamWriter : IDisposable
{
    private readonly StreamWriter _writer;
    private bool _closed;

    /// <summary>
    /// Writes to the given stream, which stays open after Close and Dispose.
    /// </summary>
    public IntelHexStreamWriter(Stream stream) =>
        _writer = new StreamWriter(stream, leaveOpen: true);

    /// <summary>Writes a data record of up to 255 bytes at the given 16-bit offset.</summary>
    public void WriteDataRecord(ushort offset, IList<byte> data) =>
        WriteRecord(IntelHexRecordType.Data, offset, data);

    /// <summary>Writes an extended linear address record giving the upper 16 address bits.</summary>
    public void WriteExtendedLinearAddressRecord(ushort upperAddress) =>
        WriteRecord(IntelHexRecordType.ExtendedLinearAddress, 0, [(byte)(upperAddress >> 8), (byte)upperAddress]);

    /// <summary>
    /// Writes the end-of-file record and flushes; later calls do nothing.
    /// </summary>
    public void Close()
    {
        if (_closed)
            return;
        WriteRecord(IntelHexRecordType.EndOfFile, 0, []);
        _writer.Flush();
        _closed = true;
    }

    /// <summary>Closes the writer (see <see cref="Close"/>).</summary>
    public void Dispose()
    {
        Close();
        _writer.Dispose();
    }

    private void WriteRecord(IntelHexRecordType type, ushort offset, IList<byte> data)
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(data.Count, 255, nameof(data));
        byte[] record = [(byte)data.Count, (byte)(offset >> 8), (byte)offset, (byte)type, .. data, 0];
        byte sum = 0;
        foreach (var b in record)
            sum += b;
        // The checksum is the two's complement of the sum of all other bytes.
        record[^1] = (byte)-sum;
        _writer.Write(':');
        _writer.WriteLine(Convert.ToHexString(record));
    }
}
