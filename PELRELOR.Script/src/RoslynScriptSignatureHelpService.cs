/*
 * Answers editor signature-help requests for script source by finding the argument list around the
 * caret, collecting the overloads that could apply there, ranking them and rendering each as a
 * bounded display signature with parameter spans and XML documentation text. Work runs on a
 * thread-pool task. Parsing is cached per exact source text in a Snapshot, and the compilation and
 * semantic model are built lazily once per snapshot, so repeated requests on unchanged text reuse
 * both. Describe tests the cheap parse tree first and compiles only when the caret is inside an
 * argument list. Score and DescribeMethod both use MapParameters to match argument positions to
 * parameter indices.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PELRELOR.Script;

/// <summary>
/// Produces signature overloads for script source from a Roslyn semantic model.
/// </summary>
public sealed class RoslynScriptSignatureHelpService : IScriptSignatureHelpService
{
    /// <summary>Maximum method overloads returned to one editor request.</summary>
    public const int MaximumOverloads = 64;
    /// <summary>Maximum characters in one method display signature.</summary>
    public const int MaximumSignatureCharacters = 8192;
    /// <summary>Maximum characters in a signature, parameter, or member documentation string.</summary>
    public const int MaximumDocumentationCharacters = 2048;
    /// <summary>
    /// Caps distinct candidate definitions gathered before ranking, while the per-label cap also
    /// bounds the method head in DescribeMethod.
    /// </summary>
    private const int MaximumCandidates = 256;
    private const int MaximumParameterCharacters = 1024;
    /// <summary>
    /// Renders the method head (containing type, name, return type, modifiers, accessibility)
    /// without parameters, which DescribeMethod appends one by one so it can record each label's
    /// offset; the same text is the final ordinal tie-break when ordering overloads.
    /// </summary>
    private static readonly SymbolDisplayFormat HeadFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypes,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions: SymbolDisplayMemberOptions.IncludeType | SymbolDisplayMemberOptions.IncludeModifiers | SymbolDisplayMemberOptions.IncludeAccessibility | SymbolDisplayMemberOptions.IncludeExplicitInterface | SymbolDisplayMemberOptions.IncludeContainingType,
        extensionMethodStyle: SymbolDisplayExtensionMethodStyle.InstanceMethod,
        parameterOptions: SymbolDisplayParameterOptions.None,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes | SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers | SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);
    /// <summary>
    /// Renders a single parameter with its type, name, default value and params/ref/out modifier.
    /// </summary>
    private static readonly SymbolDisplayFormat ParameterFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypes,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions: SymbolDisplayMemberOptions.None,
        parameterOptions: SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeName | SymbolDisplayParameterOptions.IncludeDefaultValue | SymbolDisplayParameterOptions.IncludeParamsRefOut,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes | SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers | SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);
    private readonly TrustedScriptCompilationEnvironment _environment;
    /// <summary>
    /// Most recent parse, replaced whenever a request arrives with different text; read and written
    /// only under _snapshotGate.
    /// </summary>
    private Snapshot? _snapshot;
    private readonly object _snapshotGate = new();

    /// <summary>Creates a service that compiles scripts with the given additional references.</summary>
    public RoslynScriptSignatureHelpService(IEnumerable<string>? additionalReferencePaths = null) =>
        _environment = new(additionalReferencePaths);

    /// <inheritdoc />
    public Task<ScriptSignatureHelpResult?> GetSignatureHelpAsync(
        string source,
        int caretOffset,
        CancellationToken cancellationToken = default)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        // Sources over 200,000 characters are rejected before any parsing.
        if (source.Length > 200_000)
            throw new ArgumentException(Properties.ScriptStrings.Scr_SourceTooLong, nameof(source));
        // The caret may equal source.Length, meaning the end of the text.
        if (caretOffset is < 0 || caretOffset > source.Length)
            throw new ArgumentOutOfRangeException(nameof(caretOffset));
        cancellationToken.ThrowIfCancellationRequested();
        // The token is passed to Task.Run as well, so a request cancelled before the task starts
        // never runs Describe.
        return Task.Run(() => Describe(source, caretOffset, cancellationToken), cancellationToken);
    }

    private ScriptSignatureHelpResult? Describe(string source, int caret, CancellationToken token)
    {
        var snapshot = GetSnapshot(source, token);
        // A caret at offset 0 cannot follow an opening parenthesis, so no argument list can
        // contain it.
        if (snapshot.HasFileDirective || caret == 0 || source.Length == 0) return null;
        // This syntactic test on the cached parse avoids building a compilation when the caret is
        // outside any argument list.
        var list = FindArguments(snapshot.Root, caret);
        if (list is null) return null;
        var semantics = snapshot.GetSemantics(_environment, token);
        // The list is found again in the compilation's own tree because the semantic model only
        // accepts nodes from that tree, not from the snapshot's separate parse.
        list = FindArguments(semantics.Root, caret);
        if (list is null) return null;
        // The active argument is the number of commas ending at or before the caret; for "f(a, b"
        // with the caret after b, one comma precedes it, giving index 1.
        int index = list.Arguments.GetSeparators().Count(separator => separator.Span.End <= caret);
        var argument = index < list.Arguments.Count ? list.Arguments[index] : null;
        // For "f(x: 1" with the caret in that argument, named is "x"; it stays null for positional
        // arguments or when index is past the parsed arguments.
        string? named = argument?.NameColon?.Name.Identifier.ValueText;
        var candidates = Candidates(list, semantics.Model, caret, token).ToArray();
        if (candidates.Length == 0) return null;
        var selected = semantics.Model.GetSymbolInfo(list.Parent!, token).Symbol as IMethodSymbol;
        // The overload the compiler actually bound gets int.MinValue and so sorts first; the rest
        // order by ascending score, then fewer parameters, then display text, and only the first
        // 64 are kept.
        var ordered = candidates
            .Select(method => new
            {
                method,
                score = selected is not null && SymbolEqualityComparer.Default.Equals(method.OriginalDefinition, selected.OriginalDefinition)
                    ? int.MinValue
                    : Score(method, list, index, semantics.Model, token),
                name = method.ToDisplayString(HeadFormat)
            })
            .OrderBy(item => item.score)
            .ThenBy(item => item.method.Parameters.Length)
            .ThenBy(item => item.name, StringComparer.Ordinal)
            .Take(MaximumOverloads)
            .ToArray();
        var items = new List<ScriptSignatureHelpItem>(ordered.Length);
        foreach (var item in ordered)
        {
            token.ThrowIfCancellationRequested();
            items.Add(DescribeMethod(item.method, list, index, token));
        }
        token.ThrowIfCancellationRequested();
        int start = list.OpenParenToken.SpanStart;
        // The applicable span runs from the opening parenthesis to the closing one, or to the end
        // of the text while it is still unclosed; for "f(a)" that is start 1, length 2.
        int end = list.CloseParenToken.IsMissing ? source.Length : list.CloseParenToken.SpanStart;
        return new(start, end - start, index, named, 0, items);
    }

    /// <summary>
    /// Compares text ordinally; on a mismatch it parses afresh and replaces the snapshot, which
    /// also discards the old snapshot's semantics. Parsing happens inside the lock, so concurrent
    /// requests wait on each other here.
    /// </summary>
    private Snapshot GetSnapshot(string source, CancellationToken token)
    {
        lock (_snapshotGate)
        {
            token.ThrowIfCancellationRequested();
            if (_snapshot is not null && string.Equals(_snapshot.Source, source, StringComparison.Ordinal))
                return _snapshot;
            var root = TrustedScriptCompilationEnvironment.Parse(source, token).GetRoot(token);
            var snapshot = new Snapshot(source, root, TrustedScriptCompilationEnvironment.HasFileDirective(root));
            // Checked before storing so a parse finished after cancellation is not cached.
            token.ThrowIfCancellationRequested();
            return _snapshot = snapshot;
        }
    }

    /// <summary>
    /// Returns the innermost call, constructor or constructor-initializer argument list whose
    /// parentheses enclose the caret, or null inside comments, disabled text, directives, doc
    /// comments or a lambda body.
    /// </summary>
    private static ArgumentListSyntax? FindArguments(SyntaxNode root, int caret)
    {
        // The probe looks at the character before the caret, so a caret just after "(" finds the
        // parenthesis token itself.
        int probe = Math.Max(0, caret - 1);
        var trivia = root.FindTrivia(probe, findInsideTrivia: true);
        if (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) || trivia.IsKind(SyntaxKind.DisabledTextTrivia))
            return null;
        if (trivia.IsKind(SyntaxKind.MultiLineCommentTrivia) &&
            (caret < trivia.Span.End || !trivia.ToString().EndsWith("*/", StringComparison.Ordinal)))
            return null;
        var token = root.FindToken(probe, findInsideTrivia: true);
        // At the end of the text FindToken yields the end-of-file token, so the walk starts from
        // the last real token instead.
        if (token.IsKind(SyntaxKind.EndOfFileToken)) token = token.GetPreviousToken(includeZeroWidth: true, includeSkipped: false, includeDirectives: false, includeDocumentationComments: false);
        if (token.Parent is null) return null;
        foreach (var node in token.Parent.AncestorsAndSelf())
        {
            // Open parentheses in documentation comments and directives are not argument lists.
            if (node is DocumentationCommentTriviaSyntax or DirectiveTriviaSyntax)
                return null;
            // The caret must be after the opening parenthesis and at or before the closing one,
            // unless that is missing; argument lists under other parents are passed over so an
            // outer call can still match.
            if (node is ArgumentListSyntax list && !list.OpenParenToken.IsMissing &&
                caret >= list.OpenParenToken.Span.End &&
                (list.CloseParenToken.IsMissing || caret <= list.CloseParenToken.SpanStart) &&
                (list.Parent is InvocationExpressionSyntax or ObjectCreationExpressionSyntax or ImplicitObjectCreationExpressionSyntax or ConstructorInitializerSyntax))
                return list;
            // Reaching a lambda or anonymous method first means the caret is in its body, so calls
            // enclosing the lambda are not offered.
            if (node is AnonymousFunctionExpressionSyntax)
                return null;
        }
        return null;
    }

    /// <summary>
    /// Lazily gathers the bound symbol, overload-resolution candidates, the member group, a
    /// delegate's Invoke method and the relevant instance constructors, then yields each accessible
    /// one once by OriginalDefinition. Earlier sources win duplicates, so the bound symbol is kept
    /// over a constructed variant, and at most 256 definitions are yielded.
    /// </summary>
    private static IEnumerable<IMethodSymbol> Candidates(
        ArgumentListSyntax list,
        SemanticModel model,
        int caret,
        CancellationToken token)
    {
        var owner = list.Parent!;
        var info = model.GetSymbolInfo(owner, token);
        var sources = new List<IMethodSymbol>();
        if (info.Symbol is IMethodSymbol selected) sources.Add(selected);
        sources.AddRange(info.CandidateSymbols.OfType<IMethodSymbol>());
        if (owner is InvocationExpressionSyntax invocation)
        {
            sources.AddRange(model.GetMemberGroup(invocation.Expression, token).OfType<IMethodSymbol>());
            var type = model.GetTypeInfo(invocation.Expression, token).Type;
            if (type is INamedTypeSymbol { TypeKind: TypeKind.Delegate, DelegateInvokeMethod: not null } delegateType)
                sources.Add(delegateType.DelegateInvokeMethod);
        }
        else if (owner is ObjectCreationExpressionSyntax creation)
        {
            var type = model.GetTypeInfo(creation.Type, token).Type as INamedTypeSymbol;
            if (type is not null)
                sources.AddRange(type.InstanceConstructors);
        }
        else if (owner is ImplicitObjectCreationExpressionSyntax implicitCreation)
        {
            // For a target-typed "new(...)" the type comes from the expression itself, since there
            // is no written type.
            var type = model.GetTypeInfo(implicitCreation, token).Type as INamedTypeSymbol;
            if (type is not null)
                sources.AddRange(type.InstanceConstructors);
        }
        else if (owner is ConstructorInitializerSyntax initializer)
        {
            var enclosing = model.GetEnclosingSymbol(initializer.SpanStart, token)?.ContainingType;
            // "this(...)" draws constructors from the enclosing type, "base(...)" from its base
            // type.
            var type = initializer.ThisOrBaseKeyword.IsKind(SyntaxKind.BaseKeyword) ? enclosing?.BaseType : enclosing;
            if (type is not null) sources.AddRange(type.InstanceConstructors);
        }
        var seen = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
        foreach (var method in sources)
        {
            token.ThrowIfCancellationRequested();
            if (seen.Count >= MaximumCandidates) break;
            if (model.IsAccessible(Math.Max(0, caret - 1), method) && seen.Add(method.OriginalDefinition))
                yield return method;
        }
    }

    /// <summary>
    /// Maps each of the first count argument positions to a parameter index, or -1. Named arguments
    /// map by name, and unknown names give -1. Positional ones take the next unused index, and past
    /// the last parameter they map to a trailing params parameter, else -1. For M(int a, int b,
    /// params int[] c) and (1, 2, 3, 4) the result is [0, 1, 2, 2]; for M(a, b) and (b: 1, 2) it is
    /// [1, 0].
    /// </summary>
    private static int[] MapParameters(IMethodSymbol method, ArgumentListSyntax list, int count, CancellationToken token)
    {
        var names = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < method.Parameters.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            names[method.Parameters[i].Name] = i;
        }
        var result = new int[count];
        var used = new HashSet<int>();
        int cursor = 0;
        for (int i = 0; i < count; i++)
        {
            token.ThrowIfCancellationRequested();
            int mapped = -1;
            // Positions beyond the parsed arguments are treated as positional, so a caret index
            // equal to the argument count still gets a mapping.
            string? name = i < list.Arguments.Count ? list.Arguments[i].NameColon?.Name.Identifier.ValueText : null;
            if (name is not null)
            {
                if (names.TryGetValue(name, out int named))
                    mapped = named;
            }
            else
            {
                while (used.Contains(cursor))
                {
                    cursor++;
                    token.ThrowIfCancellationRequested();
                }
                mapped = cursor >= method.Parameters.Length
                    ? method.Parameters.Length > 0 && method.Parameters[^1].IsParams ? method.Parameters.Length - 1 : -1
                    : cursor;
                cursor++;
            }
            if (mapped >= 0) used.Add(mapped);
            result[i] = mapped;
        }
        return result;
    }

    /// <summary>
    /// Lower is better: 1000 if the caret argument has no parameter in a method that has some, 100
    /// per unmapped argument, 20 per argument with no conversion, 1 per non-identity conversion,
    /// nothing for arguments not yet typed. For M(string s) called with 5, the missing
    /// int-to-string conversion scores 20.
    /// </summary>
    private static int Score(IMethodSymbol method, ArgumentListSyntax list, int argumentIndex, SemanticModel model, CancellationToken token)
    {
        // Mapping at least argumentIndex + 1 positions keeps mapped[argumentIndex] in range when
        // the caret sits after a trailing comma.
        var mapped = MapParameters(method, list, Math.Max(list.Arguments.Count, argumentIndex + 1), token);
        int score = mapped[argumentIndex] < 0 && method.Parameters.Length != 0 ? 1000 : 0;
        for (int i = 0; i < list.Arguments.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            int parameterIndex = mapped[i];
            if (parameterIndex < 0) { score += 100; continue; }
            var argument = list.Arguments[i].Expression;
            if (argument.IsMissing) continue;
            var type = method.Parameters[parameterIndex].Type;
            var conversion = model.ClassifyConversion(argument, type);
            // A params argument that does not convert to the array type is retried against its
            // element type, so M(params int[] x) with 1 scores as convertible.
            if (!conversion.Exists && method.Parameters[parameterIndex].IsParams &&
                type is IArrayTypeSymbol array) conversion = model.ClassifyConversion(argument, array.ElementType);
            if (!conversion.Exists) score += 20;
            else if (!conversion.IsIdentity) score += 1;
        }
        return score;
    }

    /// <summary>
    /// Builds "Head(p1, p2)" with each label capped at 1024 characters and recorded by offset and
    /// length for highlighting. Once a label would push the text past 8192 characters with room
    /// reserved for closing characters, "…" is appended and later parameters are still listed, with
    /// docs, but with zero offset and length. The active parameter is the MapParameters result for
    /// the caret argument, -1 when none applies.
    /// </summary>
    private static ScriptSignatureHelpItem DescribeMethod(IMethodSymbol method, ArgumentListSyntax list, int argumentIndex, CancellationToken token)
    {
        // Reduced extension methods read their documentation from the unreduced definition.
        var docs = ReadDocumentation(method.ReducedFrom ?? method, token);
        var signature = new System.Text.StringBuilder(Bound(method.ToDisplayString(HeadFormat), MaximumParameterCharacters)).Append('(');
        var parameters = new List<ScriptSignatureHelpParameter>();
        bool truncated = false;
        foreach (var parameter in method.Parameters)
        {
            token.ThrowIfCancellationRequested();
            string label = Bound(parameter.ToDisplayString(ParameterFormat), MaximumParameterCharacters);
            int start = 0, length = 0;
            if (!truncated && signature.Length + label.Length + 4 <= MaximumSignatureCharacters)
            {
                if (parameters.Count > 0) signature.Append(", ");
                start = signature.Length;
                length = label.Length;
                signature.Append(label);
            }
            else if (!truncated) { signature.Append(parameters.Count == 0 ? "…" : ", …"); truncated = true; }
            docs.Parameters.TryGetValue(parameter.Name, out string? help);
            parameters.Add(new(parameter.Name, label, help, start, length, parameter.IsOptional, parameter.IsParams));
        }
        signature.Append(')');
        var mapped = MapParameters(method, list, argumentIndex + 1, token);
        return new(signature.ToString(), docs.Summary, mapped[argumentIndex], parameters);
    }

    /// <summary>
    /// Summary text and parameter descriptions keyed by parameter name, each already
    /// whitespace-collapsed and bounded.
    /// </summary>
    private sealed class Documentation
    {
        internal string? Summary;
        internal readonly Dictionary<string, string> Parameters = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Only source-declared methods are read; others, blank or over-long XML return empty
    /// documentation. The reader is a streaming state machine: the first non-empty summary or param
    /// element opens a section, whose text, paramref names and see langword or cref values are
    /// appended up to 2048 characters, and its matching end element stores the collapsed text.
    /// Malformed XML ends reading but keeps sections already stored.
    /// </summary>
    private static Documentation ReadDocumentation(IMethodSymbol method, CancellationToken token)
    {
        var result = new Documentation();
        if (!method.Locations.Any(location => location.IsInSource)) return result;
        string xml = method.GetDocumentationCommentXml(null, false, token);
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > 32_768) return result;
        try
        {
            using var text = new StringReader(xml);
            // DTDs are prohibited and no resolver is set, so the reader does not fetch or expand
            // external content.
            using var reader = XmlReader.Create(text, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32_768, IgnoreComments = true, IgnoreProcessingInstructions = true });
            string? section = null;
            string? name = null;
            int depth = -1;
            int ignoredSubtreeDepth = -1;
            var value = new System.Text.StringBuilder();
            void append(string? item)
            {
                if (item is null || value.Length >= MaximumDocumentationCharacters) return;
                value.Append(item[..Math.Min(item.Length, MaximumDocumentationCharacters - value.Length)]);
            }
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                // The contents of include elements are skipped.
                if (ignoredSubtreeDepth >= 0)
                {
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == ignoredSubtreeDepth)
                        ignoredSubtreeDepth = -1;
                    continue;
                }
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "include")
                    {
                        // An empty include element has no end tag, so only a non-empty one starts
                        // a skipped subtree.
                        if (!reader.IsEmptyElement) ignoredSubtreeDepth = reader.Depth;
                        continue;
                    }
                    // Nested summary or param elements inside an open section are ignored, since
                    // section is already set.
                    if (section is null && (reader.Name == "summary" || reader.Name == "param") && !reader.IsEmptyElement)
                    {
                        section = reader.Name;
                        name = reader.GetAttribute("name");
                        depth = reader.Depth;
                        value.Clear();
                    }
                    else if (section is not null && reader.Name == "paramref") append(reader.GetAttribute("name"));
                    else if (section is not null && reader.Name == "see") append(reader.GetAttribute("langword") ?? reader.GetAttribute("cref"));
                }
                else if (section is not null && reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace or XmlNodeType.Whitespace)
                    append(reader.Value);
                else if (section is not null && reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                {
                    // Splitting on null separators splits on any whitespace, so "  Adds\n  two "
                    // becomes "Adds two".
                    string normal = string.Join(' ', value.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                    if (normal.Length != 0)
                    {
                        if (section == "summary") result.Summary = Bound(normal, MaximumDocumentationCharacters);
                        else if (!string.IsNullOrEmpty(name)) result.Parameters[name] = Bound(normal, MaximumDocumentationCharacters);
                    }
                    section = null;
                }
            }
        }
        catch (XmlException) { }
        return result;
    }

    /// <summary>
    /// Returns the value unchanged if it fits, else maximum - 1 characters plus "…", so the result
    /// is exactly maximum long; "abcdefg" with 5 gives "abcd…". It backs off one character rather
    /// than split a surrogate pair.
    /// </summary>
    private static string Bound(string value, int maximum)
    {
        if (value.Length <= maximum) return value;
        int length = maximum - 1;
        if (length > 0 && char.IsHighSurrogate(value[length - 1]) && char.IsLowSurrogate(value[length]))
            length--;
        return value[..length] + "…";
    }

    /// <summary>
    /// One parsed text plus its lazily built semantics. The semantics use their own lock, so
    /// parsing a newer text under _snapshotGate is not held up by compiling an older one.
    /// </summary>
    private sealed class Snapshot
    {
        internal string Source { get; }
        internal SyntaxNode Root { get; }
        internal bool HasFileDirective { get; }
        private Semantics? _semantics;
        private readonly object _gate = new();
        internal Snapshot(string source, SyntaxNode root, bool hasFileDirective) { Source = source; Root = root; HasFileDirective = hasFileDirective; }
        internal Semantics GetSemantics(TrustedScriptCompilationEnvironment environment, CancellationToken token)
        {
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                if (_semantics is not null) return _semantics;
                // The compilation is created from the text again, which is why its tree differs
                // from Root.
                var compilation = environment.CreateCompilation(Source);
                // Single requires the compilation to hold exactly one tree and throws otherwise.
                var tree = compilation.SyntaxTrees.Single();
                var value = new Semantics(tree.GetRoot(token), compilation.GetSemanticModel(tree));
                token.ThrowIfCancellationRequested();
                return _semantics = value;
            }
        }
    }

    private sealed class Semantics
    {
        internal SyntaxNode Root { get; }
        internal SemanticModel Model { get; }
        internal Semantics(SyntaxNode root, SemanticModel model) { Root = root; Model = model; }
    }
}
