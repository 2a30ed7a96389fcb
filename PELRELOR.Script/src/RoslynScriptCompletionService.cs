using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PELRELOR.Script.Properties;

namespace PELRELOR.Script;

/// <summary>
/// Offers the names usable at the caret of script source: the members of the receiver after a
/// '.', otherwise the symbols in scope and the C# keywords, filtered by the word typed so far.
/// </summary>
/// <remarks>
/// Every request compiles its own buffer: completion follows typing, so the text differs on nearly
/// every call and a cached compilation would rarely be reused.
/// </remarks>
public sealed class RoslynScriptCompletionService : IScriptCompletionService
{
    /// <summary>Upper bound on the items returned to one editor request.</summary>
    public const int MaximumItems = 1000;

    /// <summary>Upper bound on one item's description.</summary>
    public const int MaximumDescriptionCharacters = 4096;

    private static readonly ImmutableArray<string> Keywords = SyntaxFacts.GetKeywordKinds()
        .Concat(SyntaxFacts.GetContextualKeywordKinds())
        .Select(SyntaxFacts.GetText)
        // Undocumented keywords such as __arglist are not offered.
        .Where(static text => text.Length > 0 && !text.StartsWith("__", StringComparison.Ordinal))
        .Distinct(StringComparer.Ordinal)
        .ToImmutableArray();

    private readonly TrustedScriptCompilationEnvironment _environment;

    /// <summary>Creates a service that compiles scripts with the given additional references.</summary>
    public RoslynScriptCompletionService(IEnumerable<string>? additionalReferencePaths = null) =>
        _environment = new(additionalReferencePaths);

    /// <inheritdoc />
    public Task<ScriptCompletionResult> GetCompletionsAsync(
        string source,
        int caretOffset,
        CancellationToken cancellationToken = default)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        // The same 200,000-character bound as the other editor services.
        if (source.Length > 200_000)
            throw new ArgumentException(ScriptStrings.Scr_SourceTooLong, nameof(source));
        if (caretOffset < 0 || caretOffset > source.Length)
            throw new ArgumentOutOfRangeException(nameof(caretOffset));
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => Complete(source, caretOffset, cancellationToken), cancellationToken);
    }

    private ScriptCompletionResult Complete(string source, int caret, CancellationToken token)
    {
        // The word around the caret is what an accepted item replaces; only its part left of the
        // caret filters the list. A leading '@' belongs to the word but not to the filter.
        int start = caret, end = caret;
        while (start > 0 && IsWordCharacter(source[start - 1])) start--;
        while (end < source.Length && IsWordCharacter(source[end])) end++;
        if (start > 0 && source[start - 1] == '@') start--;
        var prefix = source[start..caret].TrimStart('@');
        var empty = new ScriptCompletionResult(start, end - start, Array.Empty<ScriptCompletionItem>());

        var root = TrustedScriptCompilationEnvironment.Parse(source, token).GetRoot(token);
        // Sources that pull in files are not compiled, and nothing is offered inside comments,
        // literals or directives.
        if (TrustedScriptCompilationEnvironment.HasFileDirective(root) || !IsCodePosition(root, start))
            return empty;

        var compilation = _environment.CreateCompilation(source);
        var tree = compilation.SyntaxTrees.Single();
        var model = compilation.GetSemanticModel(tree);
        var symbols = Lookup(tree.GetRoot(token), model, start, token, out var memberAccess);
        if (symbols is null) return empty;

        var items = symbols
            .Where(static symbol => symbol.CanBeReferencedByName)
            .Where(symbol => symbol.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .GroupBy(static symbol => symbol.Name, StringComparer.Ordinal)
            .Select(group => Item(group.Key, group.ToArray(), token))
            // Keywords are offered only where a statement or expression may start.
            .Concat(memberAccess ? [] : Keywords
                .Where(keyword => keyword.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(static keyword => new ScriptCompletionItem(
                    keyword, keyword, keyword, ScriptStrings.Ed_CompletionKeyword)))
            // A name that is both a symbol and a keyword (e.g. 'var' as a type) is listed once.
            .DistinctBy(static item => item.DisplayText, StringComparer.Ordinal)
            .OrderBy(static item => item.DisplayText, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static item => item.DisplayText, StringComparer.Ordinal)
            .Take(MaximumItems)
            .ToArray();
        token.ThrowIfCancellationRequested();
        return new ScriptCompletionResult(start, end - start, items);
    }

    private static bool IsWordCharacter(char character) => char.IsLetterOrDigit(character) || character == '_';

    /// <summary>False inside comments, string and character literals, numbers and directives.</summary>
    private static bool IsCodePosition(SyntaxNode root, int position)
    {
        if (position == 0) return true;
        var trivia = root.FindTrivia(position - 1, findInsideTrivia: true);
        if (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) || trivia.IsKind(SyntaxKind.MultiLineCommentTrivia)
            || trivia.IsKind(SyntaxKind.DisabledTextTrivia) || trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia)
            || trivia.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia))
            return trivia.IsKind(SyntaxKind.MultiLineCommentTrivia) && position >= trivia.Span.End
                && trivia.ToString().EndsWith("*/", StringComparison.Ordinal);
        var token = root.FindToken(position - 1, findInsideTrivia: true);
        if (token.Span.Contains(position - 1) && (token.IsKind(SyntaxKind.StringLiteralToken)
                || token.IsKind(SyntaxKind.CharacterLiteralToken) || token.IsKind(SyntaxKind.NumericLiteralToken)
                || token.IsKind(SyntaxKind.InterpolatedStringTextToken)
                || token.IsKind(SyntaxKind.InterpolatedStringEndToken)))
            return false;
        return !(token.Parent?.AncestorsAndSelf(ascendOutOfTrivia: false).Any(
            static node => node is DirectiveTriviaSyntax) ?? false);
    }

    /// <summary>
    /// The candidates at <paramref name="position"/>: the receiver's members when a '.' precedes
    /// it, else every symbol in scope. Null when the receiver does not bind.
    /// </summary>
    private static IEnumerable<ISymbol>? Lookup(
        SyntaxNode root,
        SemanticModel model,
        int position,
        CancellationToken token,
        out bool memberAccess)
    {
        // The last token that ends at or before the word: the token at the word's start, or the
        // one the whitespace there belongs to, is stepped over.
        var previous = root.FindToken(position);
        if (previous.SpanStart >= position) previous = previous.GetPreviousToken();
        memberAccess = previous.IsKind(SyntaxKind.DotToken);
        if (!memberAccess) return model.LookupSymbols(position);

        var receiver = previous.Parent switch
        {
            MemberAccessExpressionSyntax access => access.Expression,
            QualifiedNameSyntax qualified => qualified.Left,
            _ => null
        };
        if (receiver is null) return null;
        // A namespace or type name lists what it contains or its static members; a value lists
        // its instance members, extension methods included.
        var named = model.GetSymbolInfo(receiver, token).Symbol;
        if (named is INamespaceSymbol space) return model.LookupNamespacesAndTypes(position, space);
        if (named is ITypeSymbol staticType) return model.LookupStaticMembers(position, staticType);
        var type = model.GetTypeInfo(receiver, token).Type;
        if (type is null || type.TypeKind == TypeKind.Error) return null;
        return model.LookupSymbols(position, type, includeReducedExtensionMethods: true)
            .Where(static symbol => !symbol.IsStatic || symbol is IMethodSymbol { MethodKind: MethodKind.ReducedExtension });
    }

    /// <summary>One list entry per name; overloads share it and are counted in the description.</summary>
    private static ScriptCompletionItem Item(string name, ISymbol[] overloads, CancellationToken token)
    {
        var first = overloads[0];
        var description = RoslynScriptQuickInfoService.Signature(first);
        if (RoslynScriptQuickInfoService.Documentation(first, token) is { } documentation)
            description += "\n" + documentation;
        if (overloads.Length > 1)
            description += $"\n+{overloads.Length - 1} {ScriptStrings.Ed_CompletionOverloads}";
        // A name that is a keyword is inserted as a verbatim identifier.
        var insertion = SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None ? "@" + name : name;
        return new ScriptCompletionItem(
            name,
            insertion,
            RoslynScriptQuickInfoService.Bound(description, MaximumDescriptionCharacters),
            RoslynScriptQuickInfoService.Kind(first));
    }
}
