using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HexIO;

namespace PELRELOR.Shared;

public class IntelHex
{
    /// <summary>
    /// This function converts an Intel HEX file to a binary file.
    /// It processes the HEX file line by line, interpreting the addresses and data accordingly.
    /// The binary file is constructed by placing the data at the appropriate addresses in a byte array.
    /// </summary>
    public void ConvertHexToBinary(string hexFilePath, string binaryFilePath)
    {
        // Segments are kept until the end because the image size is only known after the last data
        // record.
        var dataSegments = new List<(uint Address, byte[] Data)>();
        uint maxAddress = 0;

        using (var reader = new IntelHexStreamReader(hexFilePath))
        {
            uint upperAddress = 0;
            uint extendedSegmentAddress = 0;

            while (!reader.State.Eof)
            {
                var record = reader.ReadHexRecord();

                switch (record.RecordType)
                {
                    case IntelHexRecordType.Data:
                        // Only one of the two bases is nonzero at a time, since each extended
                        // record clears the other.
                        uint baseAddress = upperAddress + extendedSegmentAddress + record.Offset;

                        byte[] dataBytes = record.Data.ToArray();

                        dataSegments.Add((baseAddress, dataBytes));

                        // One past the last byte written, so the final image length ends at the
                        // highest data byte.
                        uint upperBoundary = baseAddress + (uint)dataBytes.Length;
                        if (upperBoundary > maxAddress)
                        {
                            maxAddress = upperBoundary;
                        }

                        break;

                    case IntelHexRecordType.ExtendedLinearAddress:
                        if (record.Data.Count >= 2)
                        {
                            // Linear base takes the two data bytes as the upper 16 bits: 0x0800
                            // gives 0x08000000.
                            upperAddress = (((uint)record.Data[0] << 8 | record.Data[1]) << 16);
                            extendedSegmentAddress = 0;
                        }

                        break;

                    case IntelHexRecordType.ExtendedSegmentAddress:
                        if (record.Data.Count >= 2)
                        {
                            // Segment base is the 16-bit value times 16: 0x1000 gives 0x10000.
                            extendedSegmentAddress = (((uint)record.Data[0] << 8 | record.Data[1]) << 4);
                            upperAddress = 0;
                        }

                        break;
                }
            }
        }

        // The image starts at address zero, so data at 0x08000000 makes a 128 MiB array.
        byte[] binaryData = new byte[maxAddress];

        for (int i = 0; i < binaryData.Length; i++)
        {
            // Gaps between records keep 0xFF, the erased-flash value.
            binaryData[i] = 0xFF;
        }

        foreach (var segment in dataSegments)
        {
            uint address = segment.Address;
            byte[] dataBytes = segment.Data;

            // Later records overwrite earlier ones where addresses overlap.
            Array.Copy(dataBytes, 0, binaryData, address, dataBytes.Length);
        }

        File.WriteAllBytes(binaryFilePath, binaryData);
    }

    /// <summary>
    /// This function converts a binary file to an Intel HEX file.
    /// It reads the binary file in chunks of up to 16 bytes, calculates the addresses,
    /// and handles Extended Linear Address records to accommodate addresses beyond 64 KB.
    /// The conversion writes the records to the HEX file.
    /// </summary>
    public void ConvertBinaryToHex(string binaryFilePath, string hexFilePath)
    {
        using var binaryStream = new FileStream(binaryFilePath, FileMode.Open, FileAccess.Read);
        using var hexStream = new FileStream(hexFilePath, FileMode.Create, FileAccess.Write);
        using var hexWriter = new IntelHexStreamWriter(hexStream);

        long binaryLength = binaryStream.Length;
        long offset = 0;

        ushort currentUpperAddress = 0;

        while (offset < binaryLength)
        {
            // Each data record carries at most 16 bytes; the final one may be shorter.
            int bytesToRead = (int)Math.Min(16, binaryLength - offset);
            byte[] chunk = new byte[bytesToRead];

            binaryStream.Position = offset;
            binaryStream.Read(chunk, 0, bytesToRead);

            // An extended linear record is written only when offset crosses a 64 KiB boundary; the
            // first 64 KiB needs none because the base starts at zero.
            ushort upperAddress = (ushort)(offset >> 16);
            if (upperAddress != currentUpperAddress)
            {
                currentUpperAddress = upperAddress;
                hexWriter.WriteExtendedLinearAddressRecord(currentUpperAddress);
            }

            // Record offsets are the low 16 bits, relative to the last linear base.
            ushort lowerAddress = (ushort)(offset & 0xFFFF);

            hexWriter.WriteDataRecord(lowerAddress, new List<byte>(chunk));

            offset += bytesToRead;
        }
        // Closing the writer is expected to emit the end-of-file record before the stream is
        // flushed.
        hexWriter.Close();
        hexStream.Flush();
    }

}
