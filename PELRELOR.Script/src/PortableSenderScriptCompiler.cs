/*
 * Compiles one C# source string into a portable executable image with Roslyn, and reports problems
 * as diagnostics instead of throwing. CompileAsync checks its arguments on the caller's thread and
 * then runs CompileCore on the thread pool. CompileCore parses the source to reject file
 * directives, builds a compilation through the shared environment, and keeps only error-level
 * diagnostics. If that is clean, it checks the shape of the code: a unique public SendSerialData
 * class with a usable BeforeSendSerialData method. Only a source that passes every check is
 * emitted to memory, and the image bytes are kept only when emit succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using PELRELOR.Script.Properties;

namespace PELRELOR.Script;

/// <summary>
/// Compiles the trusted C# sender stage to a portable PE image.
/// </summary>
public sealed class PortableSenderScriptCompiler : ISenderScriptCompiler
{
    /// <summary>
    /// Checked in CompileAsync before any parsing, so a 200,001-character string throws
    /// ArgumentException instead of returning a failed stage.
    /// </summary>
    public const int MaximumSourceCharacters = 200_000;
    /// <summary>
    /// The cap covers compile and emit together: emit only runs when the earlier list is empty, and
    /// it then takes at most the remaining quota.
    /// </summary>
    public const int MaximumDiagnostics = 200;
    /// <summary>
    /// Built once in the constructor and reused by every compilation this instance makes.
    /// </summary>
    private readonly TrustedScriptCompilationEnvironment _environment;

    /// <summary>
    /// Initializes a compiler with optional additional reference assemblies.
    /// </summary>
    /// <param name="additionalReferencePaths">Paths of additional assembly files to reference.</param>
    public PortableSenderScriptCompiler(IEnumerable<string> additionalReferencePaths = null)
    {
        _environment = new TrustedScriptCompilationEnvironment(additionalReferencePaths);
    }

    /// <summary>
    /// Null or over-long source and an already-cancelled token throw synchronously, not through the
    /// returned task.
    /// </summary>
    public Task<CompiledSenderScriptStage> CompileAsync(string source, CancellationToken cancellationToken = default)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (source.Length > MaximumSourceCharacters) throw new ArgumentException(ScriptStrings.Scr_SourceTooLong, nameof(source));
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => CompileCore(source, cancellationToken), cancellationToken);
    }

    private CompiledSenderScriptStage CompileCore(string source, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Parsing comes before CreateCompilation, so a source with a file directive fails with
        // PELRELOR0001 at 1,1 and is never compiled.
        var root = TrustedScriptCompilationEnvironment.Parse(source, token).GetRoot(token);
        if (TrustedScriptCompilationEnvironment.HasFileDirective(root))
            return CompiledSenderScriptStage.Failed(source, new ScriptCompileDiagnostic("PELRELOR0001",
                ScriptStrings.Scr_ReferenceDirectivesNotSupported, 1, 1));

        token.ThrowIfCancellationRequested();
        var compilation = _environment.CreateCompilation(source);
        // Plain warnings are dropped; only errors and warnings promoted to errors count as
        // failures.
        var diagnostics = compilation.GetDiagnostics(token).Where(IsFailure).Take(MaximumDiagnostics)
            .Select(ToDiagnostic).ToList();

        // Enforce a single-file user script with exactly one public sender contract.
        if (diagnostics.Count == 0)
        {
            // The class must resolve uniquely, be concrete and public, not sit inside a generic
            // type, and have a public non-vararg parameterless constructor. An implicit default
            // constructor appears in InstanceConstructors, so it satisfies the check.
            var type = ContractClass(compilation, "SendSerialData", token);
            if (type is null || type.IsAbstract || HasGenericContainer(type) || type.DeclaredAccessibility != Accessibility.Public
                || !type.InstanceConstructors.Any(constructor => constructor.Parameters.Length == 0
                    && !constructor.IsVararg && constructor.DeclaredAccessibility == Accessibility.Public))
                diagnostics.Add(new ScriptCompileDiagnostic("PELRELOR0002", ScriptStrings.Scr_SenderClassRequired, 1, 1));
            else
            {
                // GetMembers returns every overload with this name, so two BeforeSendSerialData
                // overloads fail with PELRELOR0003 even if one of them is valid.
                var methods = type.GetMembers("BeforeSendSerialData").OfType<IMethodSymbol>().ToArray();
                if (methods.Length != 1 || !ValidMethod(methods[0], compilation))
                    diagnostics.Add(new ScriptCompileDiagnostic("PELRELOR0003",
                        ScriptStrings.Scr_SenderMethodRequired, 1, 1));
            }
        }
        // Failed stages carry an empty image, which keeps IsSuccess false.
        if (diagnostics.Count != 0) return new CompiledSenderScriptStage(source, Array.Empty<byte>(), diagnostics.ToArray());

        using var output = new MemoryStream();
        var result = compilation.Emit(output, cancellationToken: token);
        diagnostics.AddRange(result.Diagnostics.Where(IsFailure).Take(MaximumDiagnostics - diagnostics.Count).Select(ToDiagnostic));
        token.ThrowIfCancellationRequested();
        // A failed emit stores an empty array even if the stream received partial bytes.
        return new CompiledSenderScriptStage(source, result.Success ? output.ToArray() : Array.Empty<byte>(), diagnostics.ToArray());
    }

    /// <summary>
    /// Resolves every type and delegate declaration in the tree and keeps those whose MetadataName
    /// matches. MetadataName carries the arity suffix, so SendSerialData&lt;T&gt; becomes
    /// SendSerialData`1 and does not match. Distinct merges partial declarations into one symbol,
    /// while an outer class and a nested class with the same name stay two symbols, giving null.
    /// Null also results when the single match is a record or not a class.
    /// </summary>
    internal static INamedTypeSymbol ContractClass(Compilation compilation, string metadataName, CancellationToken token)
    {
        // Single throws unless the compilation holds exactly one syntax tree.
        var tree = compilation.SyntaxTrees.Single();
        var model = compilation.GetSemanticModel(tree);
        var types = tree.GetRoot(token).DescendantNodes()
            .Where(node => node is BaseTypeDeclarationSyntax or DelegateDeclarationSyntax)
            .Select(node => model.GetDeclaredSymbol(node, token)).OfType<INamedTypeSymbol>()
            .Where(type => type.MetadataName == metadataName).Distinct<INamedTypeSymbol>(SymbolEqualityComparer.Default)
            .ToArray();
        return types.Length == 1 && types[0].TypeKind == TypeKind.Class && !types[0].IsRecord ? types[0] : null;
    }

    private static bool IsFailure(Diagnostic diagnostic) =>
        diagnostic.Severity == DiagnosticSeverity.Error || diagnostic.IsWarningAsError;

    /// <summary>
    /// Walks outward through containing types, so for Outer&lt;T&gt;.Inner.SendSerialData it
    /// returns true at Outer.
    /// </summary>
    private static bool HasGenericContainer(INamedTypeSymbol type)
    {
        for (var containing = type.ContainingType; containing is not null; containing = containing.ContainingType)
            if (containing.Arity != 0) return true;
        return false;
    }

    /// <summary>
    /// Rank 1 rejects byte[,], and byte[][] fails because its element type is byte[], not byte.
    /// </summary>
    private static bool IsByteArray(ITypeSymbol type) =>
        type is IArrayTypeSymbol { Rank: 1 } array && array.ElementType.SpecialType == SpecialType.System_Byte;

    /// <summary>
    /// The method must be a public, non-generic instance method taking exactly one by-value byte[]
    /// with no ref return. It must return either byte[] or a construction of Task`1 over byte[].
    /// Non-generic Task and ValueTask&lt;byte[]&gt; are rejected.
    /// </summary>
    private static bool ValidMethod(IMethodSymbol method, Compilation compilation)
    {
        if (method.IsStatic || method.ReturnsByRef || method.ReturnsByRefReadonly
            || method.DeclaredAccessibility != Accessibility.Public || method.Arity != 0
            || method.Parameters.Length != 1 || method.IsVararg
            || method.Parameters[0].RefKind != RefKind.None || !IsByteArray(method.Parameters[0].Type)) return false;
        if (IsByteArray(method.ReturnType)) return true;
        return method.ReturnType is INamedTypeSymbol named && named.IsGenericType
            && named.TypeArguments.Length == 1
            && SymbolEqualityComparer.Default.Equals(named.ConstructedFrom,
                compilation.GetTypeByMetadataName("System.Threading.Tasks.Task`1"))
            && IsByteArray(named.TypeArguments[0]);
    }

    private static ScriptCompileDiagnostic ToDiagnostic(Diagnostic diagnostic)
    {
        var line = diagnostic.Location.GetLineSpan().StartLinePosition;
        return new ScriptCompileDiagnostic(diagnostic.Id,
            diagnostic.GetMessage(RoslynScriptDiagnosticsService.UiMessageCulture), line.Line + 1, line.Character + 1);
    }
}
