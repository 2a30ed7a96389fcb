using PELRELOR.Shared;

namespace PELRELOR.Tests.Shared;

/// <summary>
/// Intel HEX to binary and back through IntelHex, the converter behind the hex editor's .hex mode.
/// </summary>
public sealed class IntelHexTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelrelor-hex-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    [Fact]
    public void HexFileReadAndWrittenBack()
    {
        // Four bytes at 0x0010, then two at 0x10000 behind an extended linear address record.
        File.WriteAllLines(PathOf("in.hex"),
            [":0400100001020304E2", ":020000040001F9", ":02000000AABB99", ":00000001FF"]);
        // A record's checksum is the two's complement of its byte sum: 04+00+10+00+01+02+03+04 =
        // 0x1E, so E2.
        var hex = new IntelHex();

        hex.ConvertHexToBinary(PathOf("in.hex"), PathOf("image.bin"));
        var image = File.ReadAllBytes(PathOf("image.bin"));
        hex.ConvertBinaryToHex(PathOf("image.bin"), PathOf("out.hex"));
        hex.ConvertHexToBinary(PathOf("out.hex"), PathOf("again.bin"));

        // 0x10002 is upper address 0x0001 times 0x10000 plus the two bytes; gaps read as 0xFF.
        Assert.Equal(0x10002, image.Length);
        Assert.Equal([0xFF, 0x01, 0x02, 0x03, 0x04, 0xFF], image[0x0F..0x15]);
        Assert.Equal([0xFF, 0xAA, 0xBB], image[0xFFFF..]);
        Assert.Equal(image, File.ReadAllBytes(PathOf("again.bin")));
        var lines = File.ReadAllLines(PathOf("out.hex"));
        Assert.Contains(":020000040001F9", lines);
        Assert.Equal(":00000001FF", lines[^1]);
    }

    [Fact]
    public void ChecksumErrorIsRefused()
    {
        // E3 is one off the correct checksum E2.
        File.WriteAllLines(PathOf("bad.hex"), [":0400100001020304E3", ":00000001FF"]);

        Assert.Throws<InvalidDataException>(() => new IntelHex().ConvertHexToBinary(PathOf("bad.hex"), PathOf("bad.bin")));
        // A failed conversion leaves no output file behind.
        Assert.False(File.Exists(PathOf("bad.bin")));
    }
}
