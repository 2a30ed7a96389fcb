/*
 * Holds the absolute storage roots the application works under. Optional roots left unset are
 * filled from appDataRoot, any relative path is rejected, and by default the directories are
 * created. Values are fixed at construction and exposed through read-only properties.
 */
using System;
using System.IO;

namespace PELRELOR.Contracts
{
    public sealed class PelrelorStoragePaths : IStoragePaths
    {
        public PelrelorStoragePaths(
            string cacheRoot,
            string appDataRoot,
            string userPersistentRoot,
            bool ensureDirs = true,
            string? newAppDataRoot = null,
            string? userAppDataRoot = null,
            string? basePath = null)
        {
            // Defaults are applied first so that the absolute-path check below covers them too.
            newAppDataRoot ??= appDataRoot;
            userAppDataRoot ??= appDataRoot;
            // Falls back to the parent of appDataRoot, so C:\Data\App gives C:\Data; a root such
            // as C:\ has no parent, so appDataRoot itself is used.
            basePath ??= Path.GetDirectoryName(appDataRoot) ?? appDataRoot;

            if (!Path.IsPathFullyQualified(cacheRoot) ||
                !Path.IsPathFullyQualified(appDataRoot) ||
                !Path.IsPathFullyQualified(userPersistentRoot) ||
                !Path.IsPathFullyQualified(newAppDataRoot) ||
                !Path.IsPathFullyQualified(userAppDataRoot) ||
                !Path.IsPathFullyQualified(basePath))
                throw new ArgumentException("All paths must be absolute.");

            BasePath = basePath;
            CacheRoot = cacheRoot;
            AppDataRoot = appDataRoot;
            NewAppDataRoot = newAppDataRoot;
            UserAppDataRoot = userAppDataRoot;
            UserPersistentRoot = userPersistentRoot;

            // BasePath is not created here; CreateDirectory builds missing parent folders and
            // leaves existing ones untouched.
            if (ensureDirs)
            {
                Directory.CreateDirectory(CacheRoot);
                Directory.CreateDirectory(AppDataRoot);
                Directory.CreateDirectory(NewAppDataRoot);
                Directory.CreateDirectory(UserAppDataRoot);
                Directory.CreateDirectory(UserPersistentRoot);
            }
        }

        public string BasePath { get; }
        public string CacheRoot { get; }
        public string AppDataRoot { get; }
        public string NewAppDataRoot { get; }
        public string UserAppDataRoot { get; }
        public string UserPersistentRoot { get; }
    }
}
