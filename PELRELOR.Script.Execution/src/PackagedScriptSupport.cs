/*
 * Checks and loads a fixed list of support assemblies for a worker process. Each named DLL in the
 * worker directory must have the same SHA-256 hash as its copy in the parent (host) directory, and
 * both must declare that exact assembly name. RegisterWorkerResolver validates every name up
 * front. It then hooks the default load context's Resolving event so that later failed loads of
 * those names are served from a re-verified in-memory image.
 */
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace PELRELOR.Script.Execution;

/// <summary>Resolves the packaged sender support assemblies for script workers after verifying them against the host's copies.</summary>
internal static class PackagedScriptSupport
{
    /// <summary>
    /// Upper size limit of 4 MiB per file; empty files are also rejected in ReadBounded.
    /// </summary>
    const int MaximumAssemblyBytes = 4194304;
    /// <summary>
    /// Matched ordinally, so "newtonsoft.json" is not recognised.
    /// </summary>
    static readonly string[] Names = ["Lantevel", "Lantevel.Integrity", "Newtonsoft.Json"];

    internal static bool IsSupportedName(string name) => name is not null && Names.Contains(name, StringComparer.Ordinal);

    internal static void Validate(string workerDirectory, string hostDirectory)
    {
        foreach (string name in Names) ReadVerifiedImage(name, workerDirectory, hostDirectory);
    }

    internal static void RegisterWorkerResolver(ScriptExecutableStage stage)
    {
        if (!stage.RequiresPackagedSupport) return;
        string workerDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        // Trimming the trailing separator first makes GetParent return the real parent; for
        // "/app/worker/" it would otherwise yield "/app/worker" itself.
        string hostDirectory = Directory.GetParent(Path.TrimEndingDirectorySeparator(workerDirectory))?.FullName
            ?? throw new InvalidDataException("The packaged script worker has no host directory.");
        Validate(workerDirectory, hostDirectory);
        AssemblyLoadContext.Default.Resolving += (context, requested) =>
        {
            // Returning null leaves unrelated names to other handlers or normal load failure.
            if (!IsSupportedName(requested.Name!)) return null;
            // Verification repeats on every resolve, so a worker file changed after Validate still
            // fails here.
            byte[] image = ReadVerifiedImage(requested.Name!, workerDirectory, hostDirectory);
            (_, Version version) = ReadIdentity(image);
            // A reference without a version accepts whatever version the verified image declares.
            if (requested.Version is not null && requested.Version != version)
                throw new FileLoadException("The sender support assembly version does not match its reference.");
            using MemoryStream stream = new(image, writable: false);
            // The load uses the bytes that were hashed, not the path on disk.
            return context.LoadFromStream(stream);
        };
    }

    static byte[] ReadVerifiedImage(string name, string workerDirectory, string hostDirectory)
    {
        byte[] host = ReadBounded(Path.Combine(hostDirectory, name + ".dll"));
        byte[] worker = ReadBounded(Path.Combine(workerDirectory, name + ".dll"));
        // Returns the worker copy, which equals the host copy by hash.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(host), SHA256.HashData(worker)))
            throw new InvalidDataException("The packaged sender support assembly differs from the host: " + name + ".");
        if (!string.Equals(ReadIdentity(host).Name, name, StringComparison.Ordinal)
            || !string.Equals(ReadIdentity(worker).Name, name, StringComparison.Ordinal))
            throw new InvalidDataException("The packaged sender support assembly has an invalid identity: " + name + ".");
        return worker;
    }

    static (string Name, Version Version) ReadIdentity(byte[] image)
    {
        using PEReader pe = new(new MemoryStream(image, writable: false));
        if (!pe.HasMetadata) throw new InvalidDataException("A managed sender support assembly is required.");
        MetadataReader reader = pe.GetMetadataReader();
        if (!reader.IsAssembly) throw new InvalidDataException("A sender support assembly definition is required.");
        AssemblyDefinition definition = reader.GetAssemblyDefinition();
        return (reader.GetString(definition.Name), definition.Version);
    }

    static byte[] ReadBounded(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long length = stream.Length;
        if (length is < 1 or > MaximumAssemblyBytes) throw new InvalidDataException("A sender support assembly exceeds its size limit.");
        // The cast cannot overflow because the length is at most MaximumAssemblyBytes.
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // Any byte past the measured length means the file grew while it was being read.
        if (stream.ReadByte() != -1) throw new InvalidDataException("A sender support assembly changed while being read.");
        return bytes;
    }
}
