/*
 * Describes a prebuilt worker apphost and the directory where script runs take place. The
 * constructor only normalises two absolute paths. Validate checks the files on disk,
 * ValidateSupport checks extra files only for stages that need them, and GetCanonicalWorkingRoot
 * creates the work directory and returns it with any links resolved.
 */
namespace PELRELOR.Script.Execution;

/// <summary>An already-packaged owned apphost in an explicitly selected work root.</summary>
public sealed class ScriptWorkerDeployment
{
    public string ExecutablePath { get; }
    public string WorkingRoot { get; }

    public ScriptWorkerDeployment(string executablePath, string workingRoot)
    {
        if (!Path.IsPathFullyQualified(executablePath) || !Path.IsPathFullyQualified(workingRoot))
            throw new ArgumentException("Worker executable and working root must be explicit absolute paths.");
        // Both paths are normalised here, so later checks compare fully resolved text.
        ExecutablePath = Path.GetFullPath(executablePath);
        WorkingRoot = Path.GetFullPath(workingRoot);
    }

    public void Validate()
    {
        var executableName = OperatingSystem.IsWindows()
            ? "PELRELOR.Script.Worker.exe"
            : "PELRELOR.Script.Worker";
        // The file name must match exactly, case included: with ".exe" on Windows and without it
        // elsewhere.
        if (!string.Equals(
            Path.GetFileName(ExecutablePath),
            executableName,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException("An explicitly packaged PELRELOR.Script.Worker apphost is required.");
        }
        var directory = Path.GetDirectoryName(ExecutablePath)!;
        foreach (var path in new[]
        {
            ExecutablePath,
            Path.Combine(directory, "PELRELOR.Script.Worker.dll"),
            Path.Combine(directory, "PELRELOR.Script.Worker.deps.json"),
            Path.Combine(directory, "PELRELOR.Script.Worker.runtimeconfig.json"),
            Path.Combine(directory, "PELRELOR.Script.Execution.dll")
        })
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The script worker deployment is incomplete.", path);
        }
        // Passes if any one of the user, group or other execute bits is set.
        if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(ExecutablePath) &
            (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) == 0)
        {
            throw new UnauthorizedAccessException("The packaged script worker apphost has no Unix execute permission.");
        }
    }

    internal void ValidateSupport(ScriptExecutableStage stage)
    {
        // Stages without any packaged-support assembly reference skip the extra check entirely.
        if (!stage.RequiresPackagedSupport)
            return;
        PackagedScriptSupport.Validate(
            Path.GetDirectoryName(ExecutablePath)!,
            AppContext.BaseDirectory);
    }

    internal string GetCanonicalWorkingRoot()
    {
        // CreateDirectory also creates any missing parents. Only the root itself is checked for a
        // link before canonicalizing. Ancestor links are resolved next, and the final path must
        // then contain no link at all.
        Directory.CreateDirectory(WorkingRoot);
        if ((File.GetAttributes(WorkingRoot) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The owned script worker directory must not be a linked directory.");
        var canonical = ScriptWorkerFileSystem.CanonicalizeDirectory(WorkingRoot);
        ScriptWorkerFileSystem.RequireUnlinkedDirectoryPath(canonical);
        return canonical;
    }
}
