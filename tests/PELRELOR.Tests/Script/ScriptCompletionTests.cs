using PELRELOR.Script;

namespace PELRELOR.Tests.Script;

/// <summary>
/// The script editor's completion list, as the C# sender editor asks for it while the user types.
/// </summary>
public sealed class ScriptCompletionTests
{
    private const string Sender =
        "public class SendSerialData\n{\n    public byte[] BeforeSendSerialData(byte[] data)\n    {\n        var n = data.Le|;\n        return data;\n    }\n}\n";

    [Fact]
    public async Task MemberAccessOffersTheReceiversMembersFilteredByTheTypedPrefix()
    {
        var (source, caret) = Caret(Sender);

        var result = await new RoslynScriptCompletionService()
            .GetCompletionsAsync(source, caret, TestContext.Current.CancellationToken);

        // "Le" is replaced as a whole, and only names starting with it are offered - no keywords.
        Assert.Equal(caret - 2, result.ReplacementOffset);
        Assert.Equal(2, result.ReplacementLength);
        var length = Assert.Single(result.Items, item => item.DisplayText == "Length");
        Assert.Equal("Length", length.InsertionText);
        Assert.All(result.Items, item => Assert.StartsWith("Le", item.DisplayText, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task ScopeCompletionOffersLocalsAndKeywordsButNothingInsideComments()
    {
        var service = new RoslynScriptCompletionService();
        var (source, caret) = Caret(Sender.Replace("data.Le|", "da|"));
        var (comment, commentCaret) = Caret(Sender.Replace("data.Le|", "0; // da|"));

        var scope = await service.GetCompletionsAsync(source, caret, TestContext.Current.CancellationToken);
        var inComment = await service.GetCompletionsAsync(comment, commentCaret, TestContext.Current.CancellationToken);

        Assert.Contains(scope.Items, item => item.DisplayText == "data");
        Assert.Empty(inComment.Items);
        var (keywordSource, keywordCaret) = Caret(Sender.Replace("data.Le|", "ret|"));
        var keywords = await service.GetCompletionsAsync(keywordSource, keywordCaret, TestContext.Current.CancellationToken);
        Assert.Contains(keywords.Items, item => item.DisplayText == "return");
    }

    /// <summary>Removes the '|' marker and returns its offset as the caret.</summary>
    private static (string Source, int Caret) Caret(string marked) => (marked.Replace("|", ""), marked.IndexOf('|'));
}
