/*
 * Compiles a TCP script's source into assembly bytes held in memory, and checks that the script
 * exposes the entry point the host expects. CompileAsync checks its arguments on the caller's
 * thread and then runs CompileCore on the thread pool. CompileCore parses the source and compiles
 * it through the shared environment. It keeps only error-level diagnostics, checks the TCPScript
 * contract, and emits only when nothing has failed. Compile failures return a stage with empty
 * bytes and up to MaximumDiagnostics diagnostics, not an exception. DefaultSource is a starter
 * template whose localized text is escaped through Comment and Literal.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PELRELOR.Script.Properties;

namespace PELRELOR.Script;

/// <summary>Compiles a ScriptTCP source into portable in-memory assembly bytes.</summary>
public sealed class PortableTcpScriptCompiler : ITcpScriptCompiler
{
    /// <summary>
    /// CompileAsync checks this limit before any parsing happens.
    /// </summary>
    public const int MaximumSourceCharacters = 200_000;
    /// <summary>
    /// This caps the combined list. Compile and contract diagnostics can fill it, and emit
    /// diagnostics only take the slots that are left.
    /// </summary>
    public const int MaximumDiagnostics = 200;

    private readonly TrustedScriptCompilationEnvironment _environment;
    /// <summary>
    /// In this raw interpolated string, {{...}} marks an interpolation hole and single braces are
    /// literal C# braces. Comment places its text inside // line comments, and Literal places its
    /// text inside string literals.
    /// </summary>
    public static string DefaultSource => $$"""
        using System;
        using System.IO;
        using System.Net.Sockets;
        using System.Text;
        using System.Text.Json;
        using System.Threading.Tasks;
        using System.Collections.Generic;

        public class TCPScript
        {
            // {{Comment(ScriptStrings.Tmpl_TcpLogQueueComment)}}
            private readonly List<string> logQueue = new List<string>();

            // {{Comment(ScriptStrings.Tmpl_TcpAttemptComment)}}
            public async Task ProcessAfterConnectAsync(int id, int index, Socket socket)
            {
                var buffer = new byte[1024];
                var bytesRead = await socket.ReceiveAsync(buffer, SocketFlags.None);
                if (bytesRead <= 0)
                {
                    logQueue.Add({{Literal(ScriptStrings.Tmpl_TcpServerClosedWithoutData)}});
                    return;
                }

                var message = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                logQueue.Add({{Literal(ScriptStrings.Tmpl_TcpReceived + ": ")}} + message);
                var response = JsonSerializer.SerializeToUtf8Bytes(new { type = "ACK", id, index, message });
                var offset = 0;
                while (offset < response.Length)
                {
                    var written = await socket.SendAsync(response.AsMemory(offset), SocketFlags.None);
                    if (written <= 0) throw new IOException({{Literal(ScriptStrings.Tmpl_TcpSocketClosedBeforeResponse)}});
                    offset += written;
                }
                logQueue.Add({{Literal(ScriptStrings.Tmpl_TcpSent + ": ")}} + Encoding.UTF8.GetString(response));
            }
        }

        """;

    /// <summary>
    /// Every line-break character C# recognizes becomes a space, so translated text cannot end the
    /// // comment and leak into the template as code.
    /// </summary>
    private static string Comment(string text) => text
        .Replace('\r', ' ').Replace('\n', ' ').Replace('\u0085', ' ')
        .Replace('\u2028', ' ').Replace('\u2029', ' ');

    /// <summary>
    /// FormatLiteral with quote: true returns a quoted, escaped C# literal, so quotes or
    /// backslashes in resource text stay inside the string.
    /// </summary>
    private static string Literal(string text) =>
        Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(text, quote: true);

    public PortableTcpScriptCompiler(System.Collections.Generic.IEnumerable<string>? additionalReferencePaths = null) =>
        _environment = new TrustedScriptCompilationEnvironment(additionalReferencePaths);

    public Task<CompiledSenderScriptStage> CompileAsync(
        string source,
        CancellationToken cancellationToken = default)
    {
        // These checks throw directly to the caller because the method is not async, so they never
        // arrive as a faulted task.
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (source.Length > MaximumSourceCharacters) throw new ArgumentException(
            ScriptStrings.Scr_SourceTooLong, nameof(source));
        cancellationToken.ThrowIfCancellationRequested();
        // Passing the token to Task.Run means a token cancelled before the work starts gives a
        // cancelled task.
        return Task.Run(() => CompileCore(source, cancellationToken), cancellationToken);
    }

    private CompiledSenderScriptStage CompileCore(string source, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (TrustedScriptCompilationEnvironment.HasFileDirective(
            TrustedScriptCompilationEnvironment.Parse(source, token).GetRoot(token)))
            return CompiledSenderScriptStage.Failed(source, new ScriptCompileDiagnostic(
                "PELRELOR1001", ScriptStrings.Scr_ReferenceDirectivesNotSupported, 1, 1));

        token.ThrowIfCancellationRequested();
        var compilation = _environment.CreateCompilation(source);
        // Only errors and warnings treated as errors count, and at most MaximumDiagnostics of them
        // are converted.
        var diagnostics = compilation.GetDiagnostics(token).Where(IsFailure).Take(MaximumDiagnostics)
            .Select(ToDiagnostic).ToList();
        if (diagnostics.Count == 0)
        {
            // The contract is only checked on a compilation with no errors. The class must be
            // public, non-abstract, not generic or nested in a generic type, and have a public
            // parameterless constructor that is not vararg.
            var contract = PortableSenderScriptCompiler.ContractClass(compilation, "TCPScript", token);
            if (contract is null || contract.IsAbstract || HasGenericContainer(contract) ||
                contract.DeclaredAccessibility != Microsoft.CodeAnalysis.Accessibility.Public ||
                !contract.InstanceConstructors.Any(constructor =>
                    constructor.Parameters.Length == 0 && !constructor.IsVararg && constructor.DeclaredAccessibility ==
                    Microsoft.CodeAnalysis.Accessibility.Public))
                diagnostics.Add(new ScriptCompileDiagnostic("PELRELOR1002",
                    ScriptStrings.Scr_TcpClassRequired, 1, 1));
            else
            {
                // Every member with this name is collected, so an overload or a same-named
                // non-method member makes the count differ from one and fails with PELRELOR1003.
                var method = contract.GetMembers("ProcessAfterConnectAsync")
                    .OfType<Microsoft.CodeAnalysis.IMethodSymbol>().ToArray();
                if (method.Length != 1 || !ValidMethod(method[0], compilation))
                    diagnostics.Add(new ScriptCompileDiagnostic("PELRELOR1003",
                        ScriptStrings.Scr_TcpMethodRequired, 1, 1));
            }
        }

        // Any compile or contract diagnostic skips emitting entirely.
        if (diagnostics.Count != 0)
            return new CompiledSenderScriptStage(source, Array.Empty<byte>(), diagnostics.ToArray());

        using var stream = new MemoryStream();
        var result = compilation.Emit(stream, cancellationToken: token);
        // The list is empty at this point, so this Take allows up to the full cap.
        diagnostics.AddRange(result.Diagnostics.Where(IsFailure)
            .Take(MaximumDiagnostics - diagnostics.Count).Select(ToDiagnostic));
        token.ThrowIfCancellationRequested();
        // Bytes are returned only when Emit succeeded, and diagnostics are returned either way.
        return new CompiledSenderScriptStage(source, result.Success ? stream.ToArray() : Array.Empty<byte>(),
            diagnostics.ToArray());
    }

    private static bool ValidMethod(Microsoft.CodeAnalysis.IMethodSymbol method,
        Microsoft.CodeAnalysis.Compilation compilation)
    {
        // The method must be a public, non-generic instance method that does not return by ref. It
        // takes exactly three by-value parameters, and the first two are int.
        if (method.IsStatic || method.ReturnsByRef || method.ReturnsByRefReadonly ||
            method.DeclaredAccessibility != Microsoft.CodeAnalysis.Accessibility.Public || method.Arity != 0 ||
            method.Parameters.Length != 3 || method.IsVararg || method.Parameters.Any(parameter =>
                parameter.RefKind != Microsoft.CodeAnalysis.RefKind.None) ||
            method.Parameters[0].Type.SpecialType != Microsoft.CodeAnalysis.SpecialType.System_Int32 ||
            method.Parameters[1].Type.SpecialType != Microsoft.CodeAnalysis.SpecialType.System_Int32)
            return false;
        var task = compilation.GetTypeByMetadataName("System.Threading.Tasks.Task");
        var socket = compilation.GetTypeByMetadataName("System.Net.Sockets.Socket");
        // A type resolved from the script's own assembly is rejected, so a script that declares
        // its own System.Threading.Tasks.Task or Socket cannot satisfy the check.
        if (task is null || socket is null ||
            Microsoft.CodeAnalysis.SymbolEqualityComparer.Default.Equals(task.ContainingAssembly, compilation.Assembly) ||
            Microsoft.CodeAnalysis.SymbolEqualityComparer.Default.Equals(socket.ContainingAssembly, compilation.Assembly))
            return false;
        // The comparison is exact, so a method returning Task<T> or ValueTask fails.
        return Microsoft.CodeAnalysis.SymbolEqualityComparer.Default.Equals(method.ReturnType, task) &&
            Microsoft.CodeAnalysis.SymbolEqualityComparer.Default.Equals(method.Parameters[2].Type, socket);
    }

    private static bool HasGenericContainer(Microsoft.CodeAnalysis.INamedTypeSymbol type)
    {
        // The loop walks outward through containing types. For example, Inner nested in Outer<T>
        // counts as generic even though Inner's own Arity is 0.
        for (var current = type; current is not null; current = current.ContainingType)
            if (current.Arity != 0) return true;
        return false;
    }
    private static bool IsFailure(Microsoft.CodeAnalysis.Diagnostic diagnostic) =>
        diagnostic.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error || diagnostic.IsWarningAsError;

    private static ScriptCompileDiagnostic ToDiagnostic(Microsoft.CodeAnalysis.Diagnostic diagnostic)
    {
        var position = diagnostic.Location.GetLineSpan().StartLinePosition;
        return new ScriptCompileDiagnostic(diagnostic.Id,
            diagnostic.GetMessage(RoslynScriptDiagnosticsService.UiMessageCulture),
            position.Line + 1, position.Character + 1);
    }
}
