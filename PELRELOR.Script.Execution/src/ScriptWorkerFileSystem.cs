/*
 * Turns directory paths into link-free forms and checks that they stay that way.
 * CanonicalizeDirectory walks a path one segment at a time from its root. Each time it meets a
 * link it swaps in the link's final target, re-appends the remaining segments and starts over.
 * RequireUnlinkedDirectoryPath walks the same way but throws on the first link instead of
 * resolving it. Both require every segment to exist and to be a directory.
 */
namespace PELRELOR.Script.Execution;

/// <summary>
/// Resolves the parent chain of the owned execution scaffold. Portable file streams open
/// reparse points themselves, so this small segmented walk supports Linux/macOS /tmp and
/// /etc symlink aliases before the private mkdtemp directory is created.
/// </summary>
internal static class ScriptWorkerFileSystem
{
    /// <summary>
    /// The count covers all restarts, so a loop of links ends with an exception.
    /// </summary>
    private const int MaximumResolvedLinks = 64;

    internal static string CanonicalizeDirectory(string path)
    {
        var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var resolutions = 0;
        while (true)
        {
            var root = Path.GetPathRoot(current) ??
                throw new IOException("The worker directory has no filesystem root.");
            var segments = current[root.Length..].Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);
            var checkedPath = root;
            // File.GetAttributes throws if a segment does not exist, so every component must
            // already be on disk.
            RequireDirectory(File.GetAttributes(checkedPath));
            var restart = false;
            for (var index = 0; index < segments.Length; index++)
            {
                checkedPath = Path.Combine(checkedPath, segments[index]);
                var attributes = File.GetAttributes(checkedPath);
                RequireDirectory(attributes);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    if (++resolutions > MaximumResolvedLinks)
                        throw new IOException(
                            "Worker directory aliases exceed their resolution limit.");
                    // For example, if /tmp links to /private/tmp, then /tmp/w becomes
                    // /private/tmp/w and the walk starts again from the root. A null target throws
                    // rather than keeping the link.
                    var resolved = new DirectoryInfo(checkedPath).ResolveLinkTarget(
                        returnFinalTarget: true) ??
                        throw new IOException(
                            "The worker directory contains an unsupported reparse point.");
                    current = resolved.FullName;
                    for (var remaining = index + 1; remaining < segments.Length; remaining++)
                        current = Path.Combine(current, segments[remaining]);
                    current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(current));
                    restart = true;
                    break;
                }
            }
            if (!restart)
                return current;
        }
    }

    /// <summary>Confirms an owned, already selected path still has no linked ancestor at cleanup.</summary>
    internal static void RequireUnlinkedDirectoryPath(string path)
    {
        // Unlike CanonicalizeDirectory, this never follows a link. A link anywhere from the root
        // to the leaf is an error.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root = Path.GetPathRoot(fullPath) ??
            throw new IOException("The worker directory has no filesystem root.");
        void Check(string directory)
        {
            var attributes = File.GetAttributes(directory);
            RequireDirectory(attributes);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(
                    "Worker cleanup encountered a replaced or linked directory ancestor.");
        }
        var checkedPath = root;
        Check(checkedPath);
        foreach (var segment in fullPath[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            checkedPath = Path.Combine(checkedPath, segment);
            Check(checkedPath);
        }
    }

    private static void RequireDirectory(FileAttributes attributes)
    {
        // Covers files that sit where a directory segment is expected.
        if ((attributes & FileAttributes.Directory) == 0)
            throw new IOException("The worker directory path contains a non-directory.");
    }
}
