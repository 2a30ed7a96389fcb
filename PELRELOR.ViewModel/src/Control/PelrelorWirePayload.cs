/*
 * Turns user text into outbound bytes. The data is decoded either as HEX digits or as UTF-8 text
 * with backslash escapes. An optional checksum or CRC from DataIntegrity is appended, and the
 * result goes through SenderPacketPipeline.Frame. Every decoded byte passes through AppendByte or
 * AppendText, which keep the body within 1 MiB. CalculateIntegrity uses the same decoding, so its
 * result matches what Build appends.
 */
using System.Buffers;
using System.Text;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Lantevel.Integrity;

namespace PELRELOR.ViewModel.Control;

/// <summary>Outbound byte construction, integrity, and payload-escape implementation.</summary>
public static class PelrelorWirePayload
{
	private const int MaximumPayloadBytes = 1_048_576;

	/// <summary>Builds one outbound packet from data-source text, escapes, HEX, integrity, and frame options.</summary>
	public static byte[] Build(string data, bool hex, bool appendNewLine, string? integrity)
		=> Build(data, hex, appendNewLine, integrity, false);

	/// <summary>Builds one outbound packet, optionally reversing the integrity byte order.</summary>
	public static byte[] Build(string data, bool hex, bool appendNewLine, string? integrity, bool reverseIntegrityBytes)
	{
		var body = ParseBody(data, hex);
		var checksum = Array.Empty<byte>();
		// A blank algorithm name means no integrity bytes, while any other unknown name throws.
		if (!string.IsNullOrWhiteSpace(integrity))
		{
			if (!TryParseIntegrity(integrity, out var option)) throw new ArgumentException("Invalid checksum/CRC algorithm.", nameof(integrity));
			checksum = DataIntegrity.Compute(body, option, reverseIntegrityBytes);
		}
		var numeric = new byte[body.Length + checksum.Length];
		body.CopyTo(numeric, 0);
		checksum.CopyTo(numeric, body.Length);
		// Body and checksum are framed together under the same 1 MiB cap, with appendNewLine
		// passed to two of Frame's flags.
		return SenderPacketPipeline.Frame(numeric, null, false, appendNewLine, appendNewLine, MaximumPayloadBytes, false);
	}

	/// <summary>Computes integrity for exactly the bytes the supplied data builder would hash.</summary>
	public static byte[] CalculateIntegrity(string data, bool hex, string? integrity, bool reverseIntegrityBytes = false)
		=> CalculateIntegrity(data, hex, integrity, reverseIntegrityBytes, out _);

	/// <summary>Computes integrity and reports the exact checksum/CRC input-byte count.</summary>
	public static byte[] CalculateIntegrity(string data, bool hex, string? integrity, bool reverseIntegrityBytes, out int sourceByteCount)
	{
		sourceByteCount = 0;
		var body = ParseBody(data, hex);
		// Unlike Build, a blank algorithm name throws here, because TryParseIntegrity rejects it.
		if (!TryParseIntegrity(integrity, out var option)) throw new ArgumentException("Invalid checksum/CRC algorithm.", nameof(integrity));
		var checksum = DataIntegrity.Compute(body, option, reverseIntegrityBytes);
		sourceByteCount = body.Length;
		return checksum;
	}

	private static byte[] ParseBody(string data, bool hex)
	{
		if(data is null)throw new ArgumentException("Data is required.",nameof(data));
		return hex?ParseHex(data):ParseEscapedText(data);
	}

	/// <summary>Decodes the supported \r, \n, \t, \0, \\, and \xHH escapes as exactly one byte each.</summary>
	public static byte[] ParseEscapedText(string text)
	{
		if(text is null)throw new ArgumentException("Text is required.",nameof(text));
		// This checks the character count; the UTF-8 byte cap is enforced later, while writing.
		if(text.Length>MaximumPayloadBytes)throw new ArgumentException("Text input exceeds the bounded payload limit.",nameof(text));
		var writer=new ArrayBufferWriter<byte>();var literalStart=0;
		for(var index=0;index<text.Length;index++)
			if(text[index]=='\\'&&index+1 != text.Length)
			{
				// Unknown escapes, and \x without two hex digits, are kept as literal text. For
				// example, "A\x41\q" gives the bytes 41 41 5C 71.
				byte? escaped=text[index+1] switch{'r'=>13,'n'=>10,'t'=>9,'0'=>0,'\\'=>(byte)'\\',_=>null};var consumed=2;
				if(escaped is null&&text[index+1]=='x'&&index+3<text.Length)
				{
					var high=HexDigit(text[index+2]);var low=HexDigit(text[index+3]);
					if(high>=0&&low>=0){escaped=(byte)(high*16+low);consumed=4;}
				}
				if(escaped is byte value)
				{
					// Literal text since the last escape is flushed as UTF-8 before the escaped
					// byte, which keeps the bytes in order.
					AppendText(writer,text.AsSpan(literalStart,index-literalStart));
					AppendByte(writer,value);
					index+=consumed-1;literalStart=index+1;
				}
			}
		AppendText(writer,text.AsSpan(literalStart));
		return writer.WrittenSpan.ToArray();
	}

	/// <summary>Parses a defined integrity algorithm name, ignoring case.</summary>
	public static bool TryParseIntegrity(string? value,out IntegrityOption option)
	{
		option=IntegrityOption.Checksum8_NMEA;
		// Enum.IsDefined rejects numeric strings that parse to no named value. The out value is
		// meaningful only when the result is true.
		return !string.IsNullOrWhiteSpace(value)&&value.Length<=128&&Enum.TryParse(value,true,out option)&&Enum.IsDefined(option);
	}

	private static byte[] ParseHex(string data)
	{
		if(data.Length>MaximumPayloadBytes*3)throw new ArgumentException("HEX input exceeds the bounded payload limit.",nameof(data));
		var writer=new ArrayBufferWriter<byte>();int pending=-1;
		for(var index=0;index<data.Length;index++)
		{
			var current=data[index];
			// A "0x" or "0X" pair is skipped wherever it appears. Whitespace, commas and hyphens
			// are ignored, so "0x41, 0x42" and "4 1 4 2" both give 41 42.
			if(current=='0'&&index+1<data.Length&&(data[index+1]=='X'||data[index+1]=='x')){index++;continue;}
			if(char.IsWhiteSpace(current)||current is ','or'-')continue;
			var digit=HexDigit(current);if(digit<0)throw new ArgumentException("Invalid HEX input.",nameof(data));
			if(pending<0)pending=digit;else{AppendByte(writer,(byte)(pending*16+digit));pending=-1;}
		}
		// A leftover single digit, or input with no bytes at all, is rejected.
		if(pending>=0||writer.WrittenCount==0)throw new ArgumentException("HEX input must contain complete bytes.",nameof(data));
		return writer.WrittenSpan.ToArray();
	}
	private static int HexDigit(char value)=>value switch{>='0'and<='9'=>value-'0',>='A'and<='F'=>value-'A'+10,>='a'and<='f'=>value-'a'+10,_=>-1};
	private static void AppendByte(ArrayBufferWriter<byte> writer,byte value)
	{
		// Checked before each write, so the output never grows past 1 MiB.
		if(writer.WrittenCount==MaximumPayloadBytes)throw new ArgumentException("Payload exceeds 1 MiB.");
		writer.GetSpan(1)[0]=value;writer.Advance(1);
	}
	private static void AppendText(ArrayBufferWriter<byte> writer,ReadOnlySpan<char> text)
	{
		var byteCount=Encoding.UTF8.GetByteCount(text);
		// The first test keeps the subtraction from going negative. The byte count is known before
		// writing, so a segment that would exceed the cap writes nothing.
		if(writer.WrittenCount>MaximumPayloadBytes||byteCount>MaximumPayloadBytes-writer.WrittenCount)
			throw new ArgumentException("Payload exceeds 1 MiB.");
		if(byteCount!=0)writer.Advance(Encoding.UTF8.GetBytes(text,writer.GetSpan(byteCount)));
	}
}
