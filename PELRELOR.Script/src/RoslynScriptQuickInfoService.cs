using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PELRELOR.Script.Properties;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PELRELOR.Script;

/// <summary>Presents compiler symbol information and source-extracted documentation for hover.</summary>
/// <remarks>
/// Every request analyses the current buffer. The parse-only tree used to locate the anchor and the
/// semantic compilation of one source text are cached together, so a new source is never paired with an
/// old compilation.
/// </remarks>
public sealed class RoslynScriptQuickInfoService : IScriptQuickInfoService
{
    /// <summary>Upper bound on the presented signature's length.</summary>
    public const int MaximumSignatureCharacters = 4096;

    /// <summary>Upper bound on the presented documentation's length.</summary>
    public const int MaximumDocumentationCharacters = 2048;

    /// <summary>Upper bound on raw documentation markup parsed.</summary>
    private const int MaximumDocumentationXmlCharacters = 32_768;

    /// <summary>Parse and semantic-analysis inputs, built once per edition of plugin-controlled source.</summary>
    private sealed class AnalysisSnapshot
    {
        internal string Source { get; }
        internal SyntaxNode Root { get; }
        internal bool HasFileDirective { get; }
        /// <summary>
        /// This stays null until the first request that gets past the parse-only checks, so a hover
        /// that is rejected early never pays for a compilation.
        /// </summary>
        private SemanticAnalysis? _semantic;
        private readonly object _semanticGate = new();

        internal AnalysisSnapshot(string source, SyntaxNode root, bool hasFileDirective)
            => (Source, Root, HasFileDirective) = (source, root, hasFileDirective);

        internal SemanticAnalysis GetSemanticAnalysis(
            TrustedScriptCompilationEnvironment environment,
            CancellationToken cancellationToken)
        {
            // Requests for one snapshot share a single build: whoever gets the lock first does the
            // work, and the others then take the stored result.
            lock (_semanticGate)
            {
                // The check runs under the lock, so a request cancelled while it waited behind
                // another request's build returns before it builds anything itself.
                cancellationToken.ThrowIfCancellationRequested();
                if (_semantic is not null)
                {
                    return _semantic;
                }

                // The compilation is built from Source, this snapshot's own text, so a cached
                // model can only ever describe the text that was parsed into Root.
                var compilation = environment.CreateCompilation(Source);
                var tree = compilation.SyntaxTrees.Single();
                var analysis = new SemanticAnalysis(tree.GetRoot(cancellationToken), compilation.GetSemanticModel(tree));
                cancellationToken.ThrowIfCancellationRequested();
                // The result is stored only once the build finishes and no cancellation has been
                // seen, so a cancelled build leaves nothing behind and the next request builds it
                // again.
                return _semantic = analysis;
            }
        }
    }

    /// <summary>The semantic tree and model that belong to one <see cref="AnalysisSnapshot"/>.</summary>
    private sealed class SemanticAnalysis
    {
        internal SyntaxNode Root { get; }
        internal SemanticModel Model { get; }

        internal SemanticAnalysis(SyntaxNode root, SemanticModel model) => (Root, Model) = (root, model);
    }

    private readonly TrustedScriptCompilationEnvironment _environment;
    private AnalysisSnapshot? _snapshot;
    private readonly object _snapshotGate = new();

    /// <summary>Initializes a service.</summary>
    /// <param name="additionalReferencePaths">Extra assembly references available to scripts.</param>
    public RoslynScriptQuickInfoService(IEnumerable<string>? additionalReferencePaths = null)
    {
        _environment = new TrustedScriptCompilationEnvironment(additionalReferencePaths);
    }

    /// <inheritdoc />
    public Task<ScriptQuickInfoResult?> GetQuickInfoAsync(
        string source,
        int offset,
        CancellationToken cancellationToken = default)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // The size limit is enforced before any parse, so an oversized buffer fails with an
        // exception rather than being analysed.
        if (source.Length > 200_000)
        {
            throw new ArgumentException(ScriptStrings.Scr_SourceTooLong, nameof(source));
        }

        if (offset < 0 || offset > source.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // An offset equal to Length is valid for the range check above but sits on no character,
        // so it returns null before any work is queued.
        if (offset == source.Length)
        {
            // A caret past the last character is not hovering over text.
            return Task.FromResult<ScriptQuickInfoResult?>(null);
        }

        return Task.Run(() => Describe(source, offset, cancellationToken), cancellationToken);
    }

    private ScriptQuickInfoResult? Describe(string source, int offset, CancellationToken cancellationToken)
    {
        var snapshot = GetSnapshot(source, cancellationToken);
        // Source that carries a file directive is given no hover at all, and no compilation is
        // built for it.
        if (snapshot.HasFileDirective)
        {
            return null;
        }

        var token = HoverToken(snapshot.Root, offset);
        // A default token has RawKind 0. HoverToken returns it for every caret it rejects.
        if (token.RawKind == 0)
        {
            return null;
        }

        // Locate the token within the semantic compilation before asking the model, so the anchor and the
        // symbol resolution are computed against the same generation.
        var analysis = snapshot.GetSemanticAnalysis(_environment, cancellationToken);
        // Offsets refer to the same text in both trees, but tokens belong to one tree only, so the
        // token is found again here to keep it and the model from the same compilation.
        token = HoverToken(analysis.Root, offset);
        if (token.RawKind == 0)
        {
            return null;
        }

        var symbol = ResolveSymbol(analysis.Model, token, cancellationToken);
        if (symbol is null || !SupportedSymbol(symbol))
        {
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var signature = Signature(symbol);
        if (signature.Length == 0)
        {
            return null;
        }

        var documentation = Documentation(symbol, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return new ScriptQuickInfoResult(
            token.SpanStart,
            token.Span.Length,
            Kind(symbol),
            Bound(signature, MaximumSignatureCharacters),
            documentation);
    }

    /// <summary>
    /// Returns the cached analysis when <paramref name="source"/> is unchanged; otherwise parses the source
    /// and caches a new analysis.
    /// </summary>
    private AnalysisSnapshot GetSnapshot(string source, CancellationToken cancellationToken)
    {
        lock (_snapshotGate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The comparison is ordinal, so a cached snapshot is reused only for text that matches
            // character for character. One edit of any kind means a fresh parse and, later, a
            // fresh compilation.
            if (_snapshot is not null && string.Equals(_snapshot.Source, source, StringComparison.Ordinal))
            {
                return _snapshot;
            }

            var tree = TrustedScriptCompilationEnvironment.Parse(source, cancellationToken);
            var root = tree.GetRoot(cancellationToken);
            var snapshot = new AnalysisSnapshot(source, root, TrustedScriptCompilationEnvironment.HasFileDirective(root));
            cancellationToken.ThrowIfCancellationRequested();
            // Only one snapshot is kept. Switching between two texts replaces it each time, and
            // the compilation has to be built again.
            return _snapshot = snapshot;
        }
    }

    /// <summary>The identifier or predefined-type token whose span contains the caret, or <c>default</c>.</summary>
    private static SyntaxToken HoverToken(SyntaxNode root, int offset)
    {
        // findInsideTrivia lets the caret land on tokens inside structured trivia. Those tokens
        // are then turned away by the ancestor check below.
        var token = root.FindToken(offset, findInsideTrivia: true);
        // FindToken may return the next token when the caret is on whitespace or a comment, so the
        // span check makes sure the caret is actually inside the token.
        if (token.IsMissing || !token.Span.Contains(offset) || token.Parent is null)
        {
            return default;
        }

        // Identifier tokens, and the predefined-type keywords (`int`, `string`) that GetTypeInfo accepts as
        // expressions.
        if (!token.IsKind(SyntaxKind.IdentifierToken) && token.Parent is not PredefinedTypeSyntax)
        {
            return default;
        }

        // Tokens inside documentation comments and directives are not hovered.
        if (token.Parent.AncestorsAndSelf(ascendOutOfTrivia: true).Any(
                static node => node is DocumentationCommentTriviaSyntax or DirectiveTriviaSyntax))
        {
            return default;
        }

        return token;
    }

    /// <summary>The symbol the hovered token means, resolving the token's declaration before its references.</summary>
    private static ISymbol? ResolveSymbol(
        SemanticModel model,
        SyntaxToken token,
        CancellationToken cancellationToken)
    {
        var parent = token.Parent!;

        // An alias used as a name is reported as the alias, ahead of the type or namespace it
        // targets.
        if (parent is IdentifierNameSyntax name && model.GetAliasInfo(name, cancellationToken) is { } alias)
        {
            return alias;
        }

        // `new Widget(...)`: the constructor, not the type under the same name, so the hover reports what
        // the creation selects.
        var creation = parent.AncestorsAndSelf(ascendOutOfTrivia: true)
            .OfType<ObjectCreationExpressionSyntax>()
            .FirstOrDefault();
        // The check is made on the rightmost identifier, so in `new A.Widget()` only `Widget`
        // gives the constructor. Hovering `A` falls through and gives the namespace or type.
        if (creation is not null && TypeNameToken(creation.Type) == token
            && model.GetSymbolInfo(creation, cancellationToken).Symbol is IMethodSymbol)
        {
            return model.GetSymbolInfo(creation, cancellationToken).Symbol;
        }

        // A declaration's own identifier resolves through its declared symbol, not through GetSymbolInfo.
        SyntaxNode? declaration = null;
        switch (parent)
        {
            case VariableDeclaratorSyntax declarator when declarator.Identifier == token:
                declaration = declarator;
                break;
            case SingleVariableDesignationSyntax designation when designation.Identifier == token:
                declaration = designation;
                break;
            case ParameterSyntax parameter when parameter.Identifier == token:
                declaration = parameter;
                break;
            case BaseTypeDeclarationSyntax type when type.Identifier == token:
                declaration = type;
                break;
            case DelegateDeclarationSyntax @delegate when @delegate.Identifier == token:
                declaration = @delegate;
                break;
            case TypeParameterSyntax typeParameter when typeParameter.Identifier == token:
                declaration = typeParameter;
                break;
            case MethodDeclarationSyntax method when method.Identifier == token:
                declaration = method;
                break;
            case ConstructorDeclarationSyntax constructor when constructor.Identifier == token:
                declaration = constructor;
                break;
            case DestructorDeclarationSyntax destructor when destructor.Identifier == token:
                declaration = destructor;
                break;
            case LocalFunctionStatementSyntax localFunction when localFunction.Identifier == token:
                declaration = localFunction;
                break;
            case PropertyDeclarationSyntax property when property.Identifier == token:
                declaration = property;
                break;
            case EventDeclarationSyntax @event when @event.Identifier == token:
                declaration = @event;
                break;
            case EnumMemberDeclarationSyntax enumMember when enumMember.Identifier == token:
                declaration = enumMember;
                break;
            case ForEachStatementSyntax forEach when forEach.Identifier == token:
                declaration = forEach;
                break;
            case CatchDeclarationSyntax catchDeclaration when catchDeclaration.Identifier == token:
                declaration = catchDeclaration;
                break;
        }

        if (declaration is not null)
        {
            // GetSymbolInfo on a declaring identifier gives nothing, which is why the cases above
            // are matched first.
            return model.GetDeclaredSymbol(declaration, cancellationToken);
        }

        // `using Alias = Type;` names the alias by an identifier with no symbol of its own; hovering it would
        // otherwise fall through to the underlying type, which is not what the cursor is over.
        if (parent is IdentifierNameSyntax { Parent: NameEqualsSyntax { Parent: UsingDirectiveSyntax usingDirective } })
        {
            return model.GetDeclaredSymbol(usingDirective, cancellationToken);
        }

        // References resolve through GetSymbolInfo; a type name without a bound symbol through GetTypeInfo.
        if (parent is SimpleNameSyntax or PredefinedTypeSyntax)
        {
            var info = model.GetSymbolInfo(parent, cancellationToken);
            if (info.Symbol is not null)
            {
                return info.Symbol;
            }

            // A failed binding with candidates is reported as unhovered rather than guessed.
            if (info.CandidateSymbols.Length > 0)
            {
                return null;
            }

            if (parent is TypeSyntax type)
            {
                return model.GetTypeInfo(type, cancellationToken).Type;
            }
        }

        return null;
    }

    /// <summary>The identifier naming a type reference: itself, or the rightmost identifier of a qualified one.</summary>
    private static SyntaxToken TypeNameToken(TypeSyntax type)
        => type switch
        {
            SimpleNameSyntax simple => simple.Identifier,
            QualifiedNameSyntax qualified => qualified.Right.Identifier,
            AliasQualifiedNameSyntax aliasQualified => aliasQualified.Name.Identifier,
            _ => default,
        };

    /// <summary>The symbols a hover is presented for. Error types and symbols of other kinds are not.</summary>
    private static bool SupportedSymbol(ISymbol symbol)
    {
        // Locals and parameters whose type did not bind are rejected too, since their signature
        // would display an error type.
        if (symbol is ITypeSymbol { TypeKind: TypeKind.Error }
            || symbol is ILocalSymbol { Type.TypeKind: TypeKind.Error }
            || symbol is IParameterSymbol { Type.TypeKind: TypeKind.Error })
        {
            return false;
        }

        return symbol is INamespaceSymbol or ITypeSymbol or IMethodSymbol or ILocalSymbol or IParameterSymbol
            or IFieldSymbol or IPropertySymbol or IEventSymbol or IAliasSymbol or IRangeVariableSymbol;
    }

    /// <summary>The display format of presented signatures.</summary>
    private static readonly SymbolDisplayFormat SignatureFormat = new(
        globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters | SymbolDisplayGenericsOptions.IncludeTypeConstraints | SymbolDisplayGenericsOptions.IncludeVariance,
        memberOptions: SymbolDisplayMemberOptions.IncludeType | SymbolDisplayMemberOptions.IncludeModifiers | SymbolDisplayMemberOptions.IncludeAccessibility | SymbolDisplayMemberOptions.IncludeExplicitInterface | SymbolDisplayMemberOptions.IncludeParameters | SymbolDisplayMemberOptions.IncludeContainingType | SymbolDisplayMemberOptions.IncludeRef | SymbolDisplayMemberOptions.IncludeConstantValue,
        delegateStyle: SymbolDisplayDelegateStyle.NameAndSignature,
        extensionMethodStyle: SymbolDisplayExtensionMethodStyle.Default,
        parameterOptions: SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeParamsRefOut | SymbolDisplayParameterOptions.IncludeExtensionThis | SymbolDisplayParameterOptions.IncludeDefaultValue | SymbolDisplayParameterOptions.IncludeName,
        propertyStyle: SymbolDisplayPropertyStyle.ShowReadWriteDescriptor,
        localOptions: SymbolDisplayLocalOptions.IncludeType | SymbolDisplayLocalOptions.IncludeConstantValue | SymbolDisplayLocalOptions.IncludeRef,
        kindOptions: SymbolDisplayKindOptions.None,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes | SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers | SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

    /// <summary>The symbol's declaration as presented in the hover.</summary>
    internal static string Signature(ISymbol symbol)
    {
        if (symbol is IAliasSymbol alias)
        {
            return "using " + alias.Name + " = " + alias.Target.ToDisplayString(SignatureFormat);
        }

        var display = symbol.ToDisplayString(SignatureFormat);
        if (symbol is INamespaceSymbol)
        {
            return "namespace " + display;
        }

        // Named types other than delegates are prefixed with their declaration keyword.
        if (symbol is INamedTypeSymbol
            {
                // Special types such as `int` and `string` display as their keyword because of
                // UseSpecialTypes, so they get no `struct` or `class` prefix.
                SpecialType: SpecialType.None,
                IsAnonymousType: false,
                TypeKind: not TypeKind.Delegate,
            } namedType)
        {
            var keyword = namedType switch
            {
                { IsRecord: true, IsValueType: true } => "record struct",
                { IsRecord: true } => "record",
                { TypeKind: TypeKind.Class } => "class",
                { TypeKind: TypeKind.Struct } => "struct",
                { TypeKind: TypeKind.Interface } => "interface",
                { TypeKind: TypeKind.Enum } => "enum",
                _ => (string?)null,
            };

            if (keyword is not null)
            {
                display = keyword + " " + display;
            }
        }

        return display;
    }

    /// <summary>The plain-text classification label.</summary>
    internal static string Kind(ISymbol symbol) => symbol switch
    {
        INamespaceSymbol => ScriptStrings.Ed_QuickInfoKindNamespace,
        ITypeParameterSymbol => ScriptStrings.Ed_QuickInfoKindTypeParameter,
        ITypeSymbol => ScriptStrings.Ed_QuickInfoKindType,
        IMethodSymbol { MethodKind: MethodKind.Constructor or MethodKind.StaticConstructor } => ScriptStrings.Ed_QuickInfoKindConstructor,
        IMethodSymbol => ScriptStrings.Ed_QuickInfoKindMethod,
        ILocalSymbol => ScriptStrings.Ed_QuickInfoKindLocal,
        IParameterSymbol => ScriptStrings.Ed_QuickInfoKindParameter,
        IPropertySymbol => ScriptStrings.Ed_QuickInfoKindProperty,
        IFieldSymbol => ScriptStrings.Ed_QuickInfoKindField,
        IEventSymbol => ScriptStrings.Ed_QuickInfoKindEvent,
        IAliasSymbol => ScriptStrings.Ed_QuickInfoKindAlias,
        _ => ScriptStrings.Ed_QuickInfoKindRangeVariable,
    };

    /// <summary>The symbol's summary, parameter and return text, or <c>null</c> when there is none.</summary>
    /// <remarks>
    /// A parameter has no documentation comment of its own, so a parameter hover reads the matching
    /// parameter section of its containing symbol's documentation comment.
    /// </remarks>
    internal static string? Documentation(ISymbol symbol, CancellationToken cancellationToken)
    {
        var documented = symbol is IParameterSymbol parameter ? parameter.ContainingSymbol : symbol;
        // Only symbols declared in the script carry comment text here; symbols from referenced
        // assemblies return null at this point.
        if (!documented.Locations.Any(static location => location.IsInSource))
        {
            return null;
        }

        // expandIncludes is false, so include elements stay in the markup and are skipped further
        // down instead of being loaded from files.
        var xml = documented.GetDocumentationCommentXml(expandIncludes: false, cancellationToken: cancellationToken);
        // Oversized markup is dropped before parsing, so the reader never processes more than this
        // length. The reader has its own document limit as a second bound.
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > MaximumDocumentationXmlCharacters)
        {
            return null;
        }

        var text = new StringBuilder();
        try
        {
            using var reader = new StringReader(xml);
            using var xmlReader = XmlReader.Create(reader, new XmlReaderSettings
            {
                // No DTDs, no external resolution, and a bounded document.
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 32_768,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            });

            // Each of these is -1 when nothing is being tracked. Otherwise it holds the depth of
            // the element whose end tag closes the current section or the skipped include.
            int summaryDepth = -1, omissionDepth = -1;
            // The loop may run one append past the display limit. Bound then trims the text and
            // marks the cut with an ellipsis.
            while (xmlReader.Read() && text.Length <= MaximumDocumentationCharacters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (omissionDepth >= 0)
                {
                    if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Depth == omissionDepth)
                    {
                        omissionDepth = -1;
                    }

                    continue;
                }

                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    if (xmlReader.Name == "include")
                    {
                        // An include element's content is skipped as a whole.
                        if (!xmlReader.IsEmptyElement)
                        {
                            omissionDepth = xmlReader.Depth;
                        }

                        continue;
                    }

                    // Sections are not nested: inside a section, a summary, param or returns tag
                    // is treated as inline markup and contributes only its text.
                    if (summaryDepth < 0)
                    {
                        var isParameter = symbol is IParameterSymbol;
                        if (xmlReader.Name == "summary" && !isParameter)
                        {
                            summaryDepth = xmlReader.Depth;
                        }
                        else if (xmlReader.Name == "param"
                            && (!isParameter || xmlReader.GetAttribute("name") == ((IParameterSymbol)symbol).Name))
                        {
                            SectionBreak(text);
                            if (!isParameter)
                            {
                                text.Append(xmlReader.GetAttribute("name")).Append(": ");
                            }

                            summaryDepth = xmlReader.Depth;
                        }
                        else if (xmlReader.Name == "returns" && !isParameter)
                        {
                            SectionBreak(text);
                            text.Append(ScriptStrings.Ed_QuickInfoReturns).Append(' ');
                            summaryDepth = xmlReader.Depth;
                        }
                    }
                    else if (xmlReader.Name is "see" or "seealso")
                    {
                        var reference = xmlReader.GetAttribute("langword") ?? xmlReader.GetAttribute("cref");
                        // This drops a documentation-ID prefix. For example, "T:System.String"
                        // becomes "System.String". References of two characters or fewer are left
                        // as they are.
                        if (reference is { Length: > 2 } && reference[1] == ':')
                        {
                            reference = reference[2..];
                        }

                        text.Append(reference);
                    }
                    else if (xmlReader.Name is "paramref" or "typeparamref")
                    {
                        text.Append(xmlReader.GetAttribute("name"));
                    }
                    else if (xmlReader.Name is "para" or "br")
                    {
                        SectionBreak(text);
                    }

                    // An empty section element such as `<returns/>` has no end tag, so its section
                    // has to be closed here.
                    if (xmlReader.IsEmptyElement && (summaryDepth == xmlReader.Depth))
                    {
                        summaryDepth = -1;
                    }

                    continue;
                }

                if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Depth == summaryDepth)
                {
                    summaryDepth = -1;
                    continue;
                }

                if (summaryDepth < 0)
                {
                    continue;
                }

                if (xmlReader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace or XmlNodeType.Whitespace)
                {
                    text.Append(xmlReader.Value);
                }
            }
        }
        catch (XmlException)
        {
            // Malformed documentation markup is read as absent, never reported as an error.
            return null;
        }

        var normalized = NormalizeWhitespace(text.ToString());
        return normalized.Length == 0 ? null : Bound(normalized, MaximumDocumentationCharacters);
    }

    /// <summary>Starts a new line at a section boundary so sections do not run together.</summary>
    private static void SectionBreak(StringBuilder builder)
    {
        // This adds nothing at the start or straight after an existing break, so breaking twice in
        // a row still yields a single line feed.
        if (builder.Length > 0 && builder[^1] != '\n')
        {
            builder.Append('\n');
        }
    }

    /// <summary>Collapses whitespace runs to a single space, and line breaks to a single line feed.</summary>
    private static string NormalizeWhitespace(string text)
    {
        var builder = new StringBuilder();
        var pendingSpace = false;
        foreach (var character in text)
        {
            if (character is '\n' or '\r')
            {
                pendingSpace = false;
                if (builder.Length > 0 && builder[^1] != '\n')
                {
                    builder.Append('\n');
                }
            }
            else if (char.IsWhiteSpace(character))
            {
                pendingSpace = true;
            }
            else
            {
                // A space is added only between two visible characters on the same line, so
                // leading and trailing blanks on each line go away. For example, "a \n  b" becomes
                // "a\nb".
                if (pendingSpace && builder.Length > 0 && builder[^1] != '\n')
                {
                    builder.Append(' ');
                }

                builder.Append(character);
                pendingSpace = false;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>Truncates <paramref name="value"/> to fit <paramref name="maximumCharacters"/>, never splitting a surrogate pair.</summary>
    internal static string Bound(string value, int maximumCharacters)
    {
        if (value.Length <= maximumCharacters)
        {
            return value;
        }

        // One character is kept back for the ellipsis, so the result is exactly maximumCharacters
        // long. Stepping back one more keeps a high surrogate from being separated from its low
        // surrogate.
        var length = maximumCharacters - 1;
        if (length > 0 && char.IsHighSurrogate(value[length - 1]) && char.IsLowSurrogate(value[length]))
        {
            length--;
        }

        return value[..length] + "\u2026";
    }
}
