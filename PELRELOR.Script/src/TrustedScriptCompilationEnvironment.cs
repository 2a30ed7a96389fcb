/*
 * Builds Roslyn script compilations against a fixed set of metadata references. The constructor
 * gathers platform assemblies from the framework directory, up to three libraries found next to
 * the app, and any caller paths. These references load only on the first CreateCompilation and are
 * cached process-wide per path. Parse and HasFileDirective let callers parse script text and
 * detect #r or #load directives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;

namespace PELRELOR.Script;

/// <summary>
/// Keeps user text and file contents inside the compiler, while supplying the managed files the
/// host has already admitted to this process as trusted references.
/// </summary>
internal sealed class TrustedScriptCompilationEnvironment
{
    /// <summary>
    /// Script kind lets top-level statements and directives such as #r and #load parse.
    /// </summary>
    internal static readonly CSharpParseOptions ParseOptions =
        new(kind: SourceCodeKind.Script);

    /// <summary>
    /// Windows paths compare case-insensitively and other systems ordinally, so duplicate removal
    /// and cache keys follow the file system's rules.
    /// </summary>
    private static readonly StringComparer PathComparer =
        Path.DirectorySeparatorChar == '\\'
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// This cache is shared by every instance, and each Lazy makes concurrent callers for one path
    /// load the file only once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<MetadataReference>> SharedReferences =
        new(PathComparer);

    /// <summary>
    /// Built lazily, so constructing an environment reads no assembly files.
    /// </summary>
    private readonly Lazy<MetadataReference[]> _references;

    internal TrustedScriptCompilationEnvironment(
        IEnumerable<string>? additionalReferencePaths)
    {
        var trustedPlatform =
            AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
        if (string.IsNullOrEmpty(trustedPlatform))
            throw new NotSupportedException(
                "This runtime does not expose file-backed platform references for script compilation.");

        // Only platform entries whose directory equals the core library's directory are kept,
        // which leaves out app-local assemblies from the list.
        var runtimeDirectory =
            Path.GetDirectoryName(typeof(object).Assembly.Location);
        if (string.IsNullOrEmpty(runtimeDirectory))
            throw new NotSupportedException(
                "Script compilation needs a file-backed framework runtime.");

        var comparison = Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Paths become full paths before Distinct, so the same file given as a relative path and
        // as an absolute path loads once.
        var paths = trustedPlatform.Split(
                Path.PathSeparator,
                StringSplitOptions.None)
            .Where(path => string.Equals(
                Path.GetDirectoryName(path),
                runtimeDirectory,
                comparison))
            .Concat(PackagedSenderReferences())
            .Concat(additionalReferencePaths ?? Array.Empty<string>())
            .Select(Path.GetFullPath)
            .Distinct(PathComparer)
            .ToArray();

        _references = new Lazy<MetadataReference[]>(
            () => paths.Select(SharedReference).ToArray());
    }

    private static MetadataReference SharedReference(string path)
    {
        // Racing callers may each build a factory, but GetOrAdd hands all of them the one stored
        // Lazy.
        var lazy = SharedReferences.GetOrAdd(path, key => new Lazy<MetadataReference>(() =>
            AssemblyMetadata.CreateFromFile(key).GetReference(filePath: key)));

        // On failure, only this exact key and Lazy pair is removed, so a later call retries the
        // load instead of rethrowing a cached exception, and a newer entry added by another thread
        // stays in place.
        try
        {
            return lazy.Value;
        }
        catch
        {
            ((ICollection<KeyValuePair<string, Lazy<MetadataReference>>>)
                SharedReferences).Remove(new KeyValuePair<string, Lazy<MetadataReference>>(path, lazy));
            throw;
        }
    }

    private static IEnumerable<string> PackagedSenderReferences()
    {
        // Files that are not present are skipped, so the reference set depends on what is deployed
        // beside the app.
        foreach (var file in new[]
        {
            "Lantevel.dll", "Lantevel.Integrity.dll", "Newtonsoft.Json.dll"
        })
        {
            var path = Path.Combine(AppContext.BaseDirectory, file);
            if (File.Exists(path)) yield return path;
        }
    }

    internal static SyntaxTree Parse(string source, CancellationToken token) =>
        CSharpSyntaxTree.ParseText(
            source,
            ParseOptions,
            path: "",
            cancellationToken: token);

    /// <summary>
    /// Returns true if any #r or #load directive appears anywhere, including inside structured
    /// trivia.
    /// </summary>
    internal static bool HasFileDirective(SyntaxNode root) =>
        root.DescendantTrivia(descendIntoTrivia: true).Any(trivia =>
            trivia.GetStructure() is ReferenceDirectiveTriviaSyntax
                || trivia.GetStructure() is LoadDirectiveTriviaSyntax);

    internal Compilation CreateCompilation(string source)
    {
        // Null resolvers stop #r and #load from pulling in files at compile time. Reading
        // _references.Value triggers the one-time load, which rethrows if a file fails.
        var options = ScriptOptions.Default
            .WithReferences(_references.Value)
            .WithMetadataResolver(null)
            .WithSourceResolver(null);

        return CSharpScript.Create(source, options).GetCompilation();
    }
}
