using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Tests.Tools;

/// <summary>
/// Encoder tool window: text to UTF-7/8/32 hex and Base64, and hex back to text.
/// </summary>
public sealed class EncoderTests
{
    [Fact]
    public void TextGoesToHexAndBase64AndBack()
    {
        var encoder = new EncoderVM { StringInput = "Hé€" };

        Assert.Equal("48 2B 41 4F 6B 67 72 41 2D", encoder.Utf7Output);
        Assert.Equal("48 C3 A9 E2 82 AC", encoder.Utf8Output);
        Assert.Equal("48 00 00 00 E9 00 00 00 AC 20 00 00", encoder.Utf32Output);
        Assert.Equal("SMOp4oKs", encoder.Base64Output);

        // The Hex button: the UTF-8 bytes typed back read as the text again.
        encoder.IsStringMode = false;
        encoder.HexInput = "48-c3 a9 E2 82 AC";
        Assert.Equal(("Hé€", "SMOp4oKs"), (encoder.Utf8Output, encoder.Base64Output));
    }

    [Fact]
    public void BadHexEntryShowsItsErrorInEveryOutput()
    {
        var encoder = new EncoderVM { IsStringMode = false, HexInput = "48C" };
        Assert.Equal("Encoding failed: Hex input must consist of pairs of hex digits.", encoder.Utf8Output);
        encoder.HexInput = "4G";
        Assert.All([encoder.Utf7Output, encoder.Utf8Output, encoder.Utf32Output, encoder.Base64Output],
            output => Assert.Equal("Encoding failed: The hex input contains an invalid character.", output));
    }
}
