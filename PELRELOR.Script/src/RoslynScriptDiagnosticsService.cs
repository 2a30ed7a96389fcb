/*
 * Runs Roslyn over C# script source to produce editor data: diagnostics sorted by offset, and fold
 * ranges for types, namespaces, methods, accessors and #region blocks. Both services check the
 * source for null and length on the calling thread, then do the parsing inside Task.Run and check
 * the cancellation token throughout. Diagnostics come from one of two paths: when #reference or
 * #load directives exist, only refusals for them plus parse diagnostics are reported; otherwise
 * the trusted environment builds a compilation and its full diagnostics are used. Folding walks
 * the tree with an explicit stack in document order, tracks #if/#elif/#else nesting so that
 * regions fold only inside branches judged valid, then sorts the ranges and drops duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PELRELOR.Script.Properties;

namespace PELRELOR.Script;

/// <summary>Produces ordered Roslyn source diagnostics against trusted PELRELOR and .NET references. #reference and #load are deliberately refused in the editor trust model.</summary>
public sealed class RoslynScriptDiagnosticsService : IScriptDiagnosticsService
{
    /// <summary>
    /// Caps on output: the result list stops growing at 512 entries, and codes and messages longer
    /// than their cap are cut by Bound to exactly that many characters, ending in an ellipsis.
    /// </summary>
    public const int MaximumDiagnostics = 512, MaximumMessageCharacters = 4096, MaximumCodeCharacters = 128;
    /// <summary>
    /// Diagnostic code given to each refused #reference or #load directive.
    /// </summary>
    public const string ReferenceDirectiveCode = "PELRELOR1001";
    private readonly TrustedScriptCompilationEnvironment _environment;
    /// <summary>
    /// Culture choice: an explicit _messageCulture wins; otherwise this flag picks the UI culture,
    /// and without it messages use the invariant culture.
    /// </summary>
    private readonly bool _uiCultureMessages;
    private readonly CultureInfo? _messageCulture;

    public RoslynScriptDiagnosticsService(IEnumerable<string>? additionalReferencePaths = null, bool uiCultureMessages = false, CultureInfo? messageCulture = null) { _environment = new(additionalReferencePaths); _uiCultureMessages = uiCultureMessages; _messageCulture = messageCulture; }

    /// <inheritdoc />
    public Task<ScriptDiagnosticsResult> GetDiagnosticsAsync(string source, CancellationToken cancellationToken = default)
    {
        // Null and sources over 200000 characters throw here, synchronously, instead of surfacing
        // later through the returned task.
        if (source is null) { throw new ArgumentNullException(nameof(source)); } if (source.Length > 200000) { throw new ArgumentException(ScriptStrings.Scr_SourceTooLong, nameof(source)); }
        cancellationToken.ThrowIfCancellationRequested();
        var culture = _messageCulture ?? (_uiCultureMessages ? UiMessageCulture : CultureInfo.InvariantCulture);
        // Passing the token to Task.Run as well means a token cancelled before the work starts
        // yields a cancelled task without running Analyze.
        return Task.Run(() => Analyze(source, culture, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Any Portuguese UI culture maps to pt-BR, so pt-PT also gets pt-BR messages; every other UI
    /// culture is used as it is.
    /// </summary>
    internal static CultureInfo UiMessageCulture => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt" ? CultureInfo.GetCultureInfo("pt-BR") : CultureInfo.CurrentUICulture;

    private ScriptDiagnosticsResult Analyze(string source, CultureInfo culture, CancellationToken cancellationToken)
    {
        var tree = TrustedScriptCompilationEnvironment.Parse(source, cancellationToken);
        var broot = tree.GetRoot(cancellationToken);
        var text = tree.GetText(cancellationToken);
        var result = new List<ScriptDiagnostic>();
        // descendIntoTrivia makes the search reach directives nested inside structured trivia, not
        // just top-level trivia.
        var referenceDirectives = broot.DescendantTrivia(descendIntoTrivia: true).Select(item => item.GetStructure()).OfType<DirectiveTriviaSyntax>().Where(item => item is ReferenceDirectiveTriviaSyntax or LoadDirectiveTriviaSyntax).ToArray();
        // When any such directive exists, no compilation is built, so semantic errors are not
        // reported until the directives are removed.
        if (referenceDirectives.Length != 0)
        {
            // Take bounds the loop itself; Add also refuses entries once 512 is reached, so the
            // parse diagnostics that follow only fill leftover space.
            foreach (var rd in referenceDirectives.Take(MaximumDiagnostics)) { cancellationToken.ThrowIfCancellationRequested(); Add(rd.Span, ScriptDiagnosticSeverity.Error, ReferenceDirectiveCode, ScriptStrings.Scr_EditorReferenceDirectivesNotSupported); }
            AddDiagnostics(tree.GetDiagnostics(cancellationToken));
        }
        else
        {
            var compilation = _environment.CreateCompilation(source);
            cancellationToken.ThrowIfCancellationRequested();
            AddDiagnostics(compilation.GetDiagnostics(cancellationToken));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Sorted by offset ascending, then by larger Severity value first, then by code with
        // ordinal comparison, so equal inputs give the same order on every culture.
        return new(result.OrderBy(item => item.Offset).ThenByDescending(item => item.Severity).ThenBy(item => item.Code, StringComparer.Ordinal).ToArray());

        // Keeps maximum - 1 characters plus an ellipsis; for maximum 128 and a 200-character
        // value, index is 127, but if chars 126 and 127 form a surrogate pair, index drops to 126
        // so the pair is not split.
        static string Bound(string value, int maximum)
        {
            if (value.Length <= maximum) return value;
            var index = maximum - 1;
            if (char.IsHighSurrogate(value[index - 1]) && char.IsLowSurrogate(value[index])) index--;
            return value.Substring(0, index) + "…";
        }

        void AddDiagnostics(IEnumerable<Diagnostic> diagnostics)
        {
            foreach (var diagnostic in diagnostics)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reaching the cap ends the whole loop, not just this item.
                if (result.Count == MaximumDiagnostics) return;
                if (diagnostic.IsSuppressed || diagnostic.Severity == DiagnosticSeverity.Hidden) continue;
                // Error and Warning map directly; every other remaining Roslyn severity, which
                // after the Hidden filter is Info, becomes Info.
                var severity = diagnostic.Severity == DiagnosticSeverity.Error ? ScriptDiagnosticSeverity.Error : diagnostic.Severity == DiagnosticSeverity.Warning ? ScriptDiagnosticSeverity.Warning : ScriptDiagnosticSeverity.Info;
                var span = diagnostic.Location.IsInSource ? diagnostic.Location.SourceSpan : default;
                Add(span, severity, diagnostic.Id, diagnostic.GetMessage(culture));
            }
        }

        void Add(Microsoft.CodeAnalysis.Text.TextSpan span, ScriptDiagnosticSeverity severity, string code, string message)
        {
            if (result.Count == MaximumDiagnostics) return;
            // Start is clamped into 0..source.Length and length into what remains after it, so a
            // span past the end becomes a zero-length entry at the end of the text.
            var start = Math.Max(0, Math.Min(source.Length, span.Start));
            var length = Math.Max(0, Math.Min(source.Length - start, span.Length));
            var position = text.Lines.GetLinePosition(start);
            // Roslyn line positions are zero-based; the result stores one-based line and column.
            result.Add(new(start, length, severity, Bound(code, MaximumCodeCharacters), Bound(message, MaximumMessageCharacters), position.Line + 1, position.Character + 1));
        }
    }
}

/// <summary>A deterministic, UTF-16 offset range for one editor fold.</summary>
public sealed class ScriptFoldingRange
{
    public int StartOffset { get; }
    public int EndOffset { get; }
    public string Title { get; }
    public string Kind { get; } // "region", "namespace", "type", "method", or "accessor".
    /// <summary>
    /// Title and kind must be non-null; offsets are stored without any check.
    /// </summary>
    public ScriptFoldingRange(int startOffset, int endOffset, string title, string kind) { StartOffset = startOffset; EndOffset = endOffset; Title = title ?? throw new ArgumentNullException(nameof(title)); Kind = kind ?? throw new ArgumentNullException(nameof(kind)); }
}

/// <summary>Immutable source folds. Walk order is deterministic without depending on Dictionary iteration.</summary>
public sealed class ScriptFoldingResult
{
    public IReadOnlyList<ScriptFoldingRange> Ranges { get; }
    /// <summary>
    /// The input sequence is copied to an array once, so later changes to the caller's collection
    /// do not show through Ranges.
    /// </summary>
    public ScriptFoldingResult(IEnumerable<ScriptFoldingRange> ranges) { if (ranges is null) throw new ArgumentNullException(nameof(ranges)); Ranges = Array.AsReadOnly(ranges.ToArray()); }
}

/// <summary>Derives portable folding ranges from Roslyn's complete lossless C# tree.</summary>
public sealed class RoslynScriptFoldingService : IScriptFoldingService
{
    /// <summary>
    /// Region titles longer than this are cut to 159 characters plus an ellipsis by RegionTitle.
    /// </summary>
    private const int MaximumTitleCharacters = 160;
    public Task<ScriptFoldingResult> GetFoldingsAsync(string source, CancellationToken cancellationToken = default)
    {
        if (source is null) { throw new ArgumentNullException(nameof(source)); } if (source.Length > 200000) { throw new ArgumentException(ScriptStrings.Scr_SourceTooLong, nameof(source)); }
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => FindFoldings(source, cancellationToken), cancellationToken);
    }

    private static ScriptFoldingResult FindFoldings(string source, CancellationToken token)
    {
        var tree = TrustedScriptCompilationEnvironment.Parse(source, token);
        var root = tree.GetRoot(token);
        var text = tree.GetText(token);
        var ranges = new List<ScriptFoldingRange>();
        // An explicit stack instead of recursion keeps deeply nested trees from growing the call
        // stack.
        var stack = new Stack<SyntaxNodeOrToken>();
        var scopes = new Stack<RegionScope>();
        // The root scope is always valid; scopes.Count > 1 is how ReadDirectives tells whether it
        // is inside an #if.
        scopes.Push(new(true));
        stack.Push(root);
        while (stack.Count != 0)
        {
            token.ThrowIfCancellationRequested();
            var item = stack.Pop();
            if (item.IsNode)
            {
                var node = item.AsNode()!;
                switch (node)
                {
                    // Only the first matching case runs; each declaration kind is tried once, with
                    // brace bodies checked before expression bodies.
                    case BaseTypeDeclarationSyntax declaration: AddBraceRange(declaration, declaration.OpenBraceToken, declaration.CloseBraceToken, "type", text, ranges); break;
                    case NamespaceDeclarationSyntax declaration: AddBraceRange(declaration, declaration.OpenBraceToken, declaration.CloseBraceToken, "namespace", text, ranges); break;
                    case BaseMethodDeclarationSyntax declaration when declaration.Body is not null: AddBraceRange(declaration, declaration.Body.OpenBraceToken, declaration.Body.CloseBraceToken, "method", text, ranges); break;
                    case BaseMethodDeclarationSyntax declaration when declaration.ExpressionBody is not null: AddExpressionRange(declaration, declaration.ExpressionBody, declaration.SemicolonToken, "method", text, ranges); break;
                    case LocalFunctionStatementSyntax declaration when declaration.Body is not null: AddBraceRange(declaration, declaration.Body.OpenBraceToken, declaration.Body.CloseBraceToken, "method", text, ranges); break;
                    case LocalFunctionStatementSyntax declaration when declaration.ExpressionBody is not null: AddExpressionRange(declaration, declaration.ExpressionBody, declaration.SemicolonToken, "method", text, ranges); break;
                    case AccessorDeclarationSyntax { Body: not null } declaration: AddBraceRange(declaration, declaration.Body.OpenBraceToken, declaration.Body.CloseBraceToken, "accessor", text, ranges); break;
                    case AccessorDeclarationSyntax { ExpressionBody: not null } declaration: AddExpressionRange(declaration, declaration.ExpressionBody, declaration.SemicolonToken, "accessor", text, ranges); break;
                }
                var children = node.ChildNodesAndTokens();
                // Children are pushed in reverse so they pop in source order, which the directive
                // tracking needs because #if, #region and their closers must be seen in document
                // order.
                for (var i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
            }
            else
            {
                var tokenItem = item.AsToken();
                // Leading trivia before trailing keeps the directives of each token in document
                // order.
                ReadDirectives(tokenItem.LeadingTrivia, source, text, scopes, ranges, token);
                ReadDirectives(tokenItem.TrailingTrivia, source, text, scopes, ranges, token);
            }
        }
        token.ThrowIfCancellationRequested();
        // Ranges starting at the same offset put the larger end first, so an outer fold precedes
        // the inner folds it contains.
        ranges.Sort((left, right) => left.StartOffset == right.StartOffset ? right.EndOffset.CompareTo(left.EndOffset) : left.StartOffset.CompareTo(right.StartOffset));
        var distinct = new List<ScriptFoldingRange>(ranges.Count);
        foreach (var range in ranges)
        {
            token.ThrowIfCancellationRequested();
            // After sorting, ranges with identical offsets are adjacent, so comparing with the
            // last kept range is enough to keep one per distinct start and end, whatever their
            // kind or title.
            if (distinct.Count == 0 || distinct[^1].StartOffset != range.StartOffset || distinct[^1].EndOffset != range.EndOffset) distinct.Add(range);
        }
        return new(distinct);
    }

    private static void AddBraceRange(SyntaxNode declaration, SyntaxToken open, SyntaxToken close, string kind, Microsoft.CodeAnalysis.Text.SourceText source, List<ScriptFoldingRange> ranges)
    {
        // A fold needs both braces present and of the right kind, and the braces must span at
        // least two lines.
        if (open.IsMissing || close.IsMissing || !open.IsKind(SyntaxKind.OpenBraceToken) || !close.IsKind(SyntaxKind.CloseBraceToken) || !IsMultiline(open.SpanStart, close.Span.End, source)) return;
        var start = open.SpanStart;
        var previous = open.GetPreviousToken();
        // If the token before the brace lies inside the declaration and ends on an earlier line,
        // the fold starts at the end of that token; for "void M()" followed by "{" on the next
        // line, it starts just after ")", so the brace line folds into the header.
        if (!previous.IsMissing && previous.RawKind != 0 && previous.SpanStart >= declaration.SpanStart && previous.Span.End <= start && source.Lines.GetLineFromPosition(previous.Span.End).LineNumber < source.Lines.GetLineFromPosition(start).LineNumber) start = previous.Span.End;
        ranges.Add(new(start, close.Span.End, "{ … }", kind));
    }

    private static void AddExpressionRange(SyntaxNode declaration, ArrowExpressionClauseSyntax expression, SyntaxToken semicolon, string kind, Microsoft.CodeAnalysis.Text.SourceText source, List<ScriptFoldingRange> ranges)
    {
        var arrow = expression.ArrowToken;
        // Arrow, expression and semicolon must all be present for an expression-bodied fold.
        if (arrow.IsMissing || !arrow.IsKind(SyntaxKind.EqualsGreaterThanToken) || expression.Expression.IsMissing || semicolon.IsMissing || !semicolon.IsKind(SyntaxKind.SemicolonToken)) return;
        var start = arrow.SpanStart;
        var previous = arrow.GetPreviousToken();
        if (!previous.IsMissing && previous.RawKind != 0 && previous.SpanStart >= declaration.SpanStart && previous.Span.End <= start && source.Lines.GetLineFromPosition(previous.Span.End).LineNumber < source.Lines.GetLineFromPosition(start).LineNumber) start = previous.Span.End;
        // The multiline check uses the possibly moved start, so an arrow on the line after the
        // signature still counts as multiline.
        if (IsMultiline(start, semicolon.Span.End, source)) ranges.Add(new(start, semicolon.Span.End, "=> …", kind));
    }

    /// <summary>
    /// end is exclusive, so the line of end - 1, the last character in the range, is compared with
    /// the start line.
    /// </summary>
    private static bool IsMultiline(int start, int end, Microsoft.CodeAnalysis.Text.SourceText source) => start >= 0 && end > start && end <= source.Length && source.Lines.GetLineFromPosition(start).LineNumber < source.Lines.GetLineFromPosition(end - 1).LineNumber;

    /// <summary>
    /// One scope per open #if; ParentValid records the enclosing scope's validity, IsValid the
    /// current branch, SawElse whether #else appeared, and Regions the #region starts opened in
    /// this branch.
    /// </summary>
    private sealed class RegionScope
    {
        public RegionScope(bool valid) { ParentValid = valid; IsValid = valid; }
        public bool ParentValid { get; }
        public bool IsValid { get; set; }
        public bool SawElse { get; set; }
        public Stack<RegionStart> Regions { get; } = new();
    }
    /// <summary>
    /// Directive is null for a malformed #region, which never folds but still pairs with an
    /// #endregion.
    /// </summary>
    private sealed class RegionStart { public RegionStart(RegionDirectiveTriviaSyntax? directive, bool valid) { Directive = directive; IsValid = valid; } public RegionDirectiveTriviaSyntax? Directive { get; } public bool IsValid { get; } }

    private static void ReadDirectives(SyntaxTriviaList trivia, string source, Microsoft.CodeAnalysis.Text.SourceText text, Stack<RegionScope> scopes, List<ScriptFoldingRange> ranges, CancellationToken token)
    {
        foreach (var raw in trivia)
        {
            token.ThrowIfCancellationRequested();
            if (!raw.HasStructure || raw.GetStructure() is not DirectiveTriviaSyntax directive) continue;
            var scope = scopes.Peek();
            switch (directive)
            {
                case IfDirectiveTriviaSyntax input:
                    // A new #if scope is valid only if its enclosing scope is valid and the #if
                    // directive is well formed.
                    scopes.Push(new(scope.IsValid && IsValidDirective(input)));
                    break;
                case ElifDirectiveTriviaSyntax element when scopes.Count > 1:
                    // Regions left open in the previous branch are discarded when a branch
                    // changes, so they cannot pair with an #endregion from another branch.
                    scope.Regions.Clear();
                    // After #else has been seen, any later #elif branch is invalid.
                    scope.IsValid = scope.ParentValid && !scope.SawElse && IsValidDirective(element);
                    break;
                case ElseDirectiveTriviaSyntax when scopes.Count > 1:
                    scope.Regions.Clear();
                    scope.IsValid = scope.ParentValid && !scope.SawElse && IsValidDirective(directive);
                    scope.SawElse = true;
                    break;
                case EndIfDirectiveTriviaSyntax when scopes.Count > 1:
                    // Popping the scope also discards any regions still open inside it.
                    scopes.Pop();
                    break;
                // These cases are reached only at top level, where the directive has no #if to
                // belong to; it just clears the open regions.
                case ElifDirectiveTriviaSyntax or ElseDirectiveTriviaSyntax or EndIfDirectiveTriviaSyntax:
                    scope.Regions.Clear();
                    break;
                case RegionDirectiveTriviaSyntax region:
                    scope.Regions.Push(new(region, scope.IsValid && IsValidDirective(region)));
                    break;
                case EndRegionDirectiveTriviaSyntax:
                    // An #endregion with no open region is ignored.
                    if (scope.Regions.Count == 0) break;
                    var regionStart = scope.Regions.Pop();
                    // A region folds only if its start and end directives are well formed, the
                    // current branch is valid, and the span covers more than one line.
                    if (regionStart.IsValid && regionStart.Directive is { } regionDirective && scope.IsValid && IsValidDirective(directive) && IsMultiline(regionDirective.SpanStart, directive.Span.End, text)) ranges.Add(new(regionDirective.SpanStart, directive.Span.End, RegionTitle(regionDirective, source), "region"));
                    break;
                // A malformed conditional clears open regions and, inside an #if, makes the
                // current branch invalid; the root scope stays valid.
                case BadDirectiveTriviaSyntax malformed when directive.DirectiveNameToken.ValueText is "if" or "elif" or "else" or "endif":
                    scope.Regions.Clear();
                    if (scopes.Count > 1) scope.IsValid = false;
                    break;
                case BadDirectiveTriviaSyntax malformed when directive.DirectiveNameToken.ValueText == "region":
                    // A placeholder that can never fold, pushed so a later #endregion pops it
                    // instead of a real region.
                    scope.Regions.Push(new(null, false));
                    break;
                case BadDirectiveTriviaSyntax directiveMalformed when directive.DirectiveNameToken.ValueText == "endregion":
                    // A malformed #endregion still pops one open region so nesting stays balanced.
                    if (scope.Regions.Count != 0) scope.Regions.Pop();
                    break;
            }
        }
    }

    /// <summary>
    /// A directive counts as valid only if none of its tokens is missing and it carries no
    /// diagnostics.
    /// </summary>
    private static bool IsValidDirective(DirectiveTriviaSyntax directive) => !directive.IsMissing && !directive.HashToken.IsMissing && !directive.DirectiveNameToken.IsMissing && !directive.EndOfDirectiveToken.IsMissing && !directive.ContainsDiagnostics;

    private static string RegionTitle(RegionDirectiveTriviaSyntax directive, string source)
    {
        var start = directive.RegionKeyword.Span.End;
        // The title comes from the raw text after the region keyword up to the directive's end,
        // trimmed of surrounding whitespace.
        var suffix = source.Substring(start, Math.Max(0, directive.Span.End - start)).Trim();
        // A region with no name gets "#region …" as its title.
        var title = suffix.Length == 0 ? "#region …" : "#region " + suffix;
        if (title.Length <= MaximumTitleCharacters) return title;
        var end = MaximumTitleCharacters - 1;
        // Same cut as Bound: 159 characters plus an ellipsis, one fewer if the cut would split a
        // surrogate pair.
        if (char.IsHighSurrogate(title[end - 1]) && char.IsLowSurrogate(title[end])) end--;
        return title.Substring(0, end) + "…";
    }
}

/// <summary>Immutable quick-info summary.</summary>
public sealed class ScriptQuickInfoResult
{
    public int StartOffset { get; }
    public int Length { get; }
    public string Kind { get; }
    public string Signature { get; }
    public string? Documentation { get; }
    /// <summary>
    /// No argument is checked; Documentation is null when none is given.
    /// </summary>
    public ScriptQuickInfoResult(int startOffset, int length, string kind, string signature, string? documentation = null) { StartOffset = startOffset; Length = length; Kind = kind; Signature = signature; Documentation = documentation; }
}
