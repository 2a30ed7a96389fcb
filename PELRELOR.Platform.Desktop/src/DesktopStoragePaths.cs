/*
 * Works out where the desktop app keeps its data, cache, config and user documents, and fixes
 * those paths once when the object is built. The constructor first validates the operating system.
 * It then tries the override variable and, only when that is blank, builds a per-OS default from
 * the user's profile: Local AppData and Documents on Windows, the Library folders on macOS and the
 * XDG directories on Linux. The OS and the folder and environment lookups come in as delegates,
 * and the public constructor passes the real ones. Every resulting path is fully qualified.
 */
#nullable enable
using PELRELOR.Contracts;

namespace PELRELOR.Platform.Desktop;

/// <summary>
/// Resolves six storage roots once at construction; an absolute PELRELOR_AVALONIA_DATA_ROOT overrides
/// the per-OS layout on every platform.
/// </summary>
public sealed class DesktopStoragePaths : IStoragePaths
{
    /// <summary>
    /// Appended under both Library/Application Support and Library/Caches on macOS; it is internal
    /// so other code in the assembly can use the same identifier.
    /// </summary>
    internal const string MacBundleIdentifier = "net.lantevel.pelrelor";
    private const string LinuxDirectory = "pelrelor";
    /// <summary>
    /// Read once per construction; a blank value means no override, while a non-blank relative
    /// value is rejected rather than ignored.
    /// </summary>
    private const string DataRootEnvironmentVariable = "PELRELOR_AVALONIA_DATA_ROOT";
    private const string WindowsProductDirectory = "PELRELOR";
    /// <summary>
    /// On Windows the data root is appLocal, then WindowsProductDirectory, then this name, and the
    /// Documents folder gets the same two-level suffix.
    /// </summary>
    private const string WindowsPreviewDirectory = "AvaloniaPreview";

    /// <summary>
    /// Uses the running OS and the real Environment lookups; all resolution happens in the internal
    /// constructor.
    /// </summary>
    public DesktopStoragePaths()
        : this(
            GetCurrentOperatingSystem(),
            Environment.GetFolderPath,
            Environment.GetEnvironmentVariable)
    {
    }

    /// <summary>
    /// Takes the OS and both lookups as parameters, so the same resolution can run for any OS and
    /// any environment values.
    /// </summary>
    internal DesktopStoragePaths(
        DesktopOperatingSystem operatingSystem,
        Func<Environment.SpecialFolder, string> getFolderPath,
        Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(getFolderPath);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        // Checked before the environment is read, so an out-of-range enum value throws even when
        // the override variable is set.
        if (operatingSystem is not DesktopOperatingSystem.Windows
            and not DesktopOperatingSystem.MacOS
            and not DesktopOperatingSystem.Linux)
        {
            throw new PlatformNotSupportedException(
                "The Avalonia preview supports Windows, macOS and Linux.");
        }

        // The right side of ?? runs only when ExplicitLayout returns null, so with an override set
        // the user profile is never looked up and a missing profile cannot make construction fail.
        var layout = ExplicitLayout(
            getEnvironmentVariable(DataRootEnvironmentVariable))
            ?? GetDefaultLayout(
                operatingSystem,
                GetUserProfile(getFolderPath, getEnvironmentVariable),
                getFolderPath,
                getEnvironmentVariable);

        BasePath = layout.BasePath;
        AppDataRoot = layout.AppDataRoot;
        // NewAppDataRoot always holds the same path as AppDataRoot, whichever layout was chosen.
        NewAppDataRoot = layout.AppDataRoot;
        CacheRoot = layout.CacheRoot;
        UserAppDataRoot = layout.UserAppDataRoot;
        UserPersistentRoot = layout.UserPersistentRoot;
    }

    public string BasePath { get; }

    public string CacheRoot { get; }

    public string AppDataRoot { get; }

    public string NewAppDataRoot { get; }

    public string UserAppDataRoot { get; }

    public string UserPersistentRoot { get; }

    /// <summary>
    /// Returns null for an unset or whitespace value so the caller falls back to the OS default;
    /// any other value must already be fully qualified, and a relative value throws instead of
    /// falling back.
    /// </summary>
    private static Layout? ExplicitLayout(string? explicitRoot)
    {
        if (string.IsNullOrWhiteSpace(explicitRoot))
        {
            return null;
        }
        // On Windows this also rejects drive-relative forms such as C:data and rooted paths
        // without a drive such as \data.
        if (!Path.IsPathFullyQualified(explicitRoot))
        {
            throw new ArgumentException(
                $"{DataRootEnvironmentVariable} must specify a fully qualified absolute directory path.");
        }

        string root;
        try
        {
            // Normalizes segments, e.g. /srv/app/../data becomes /srv/data; the exceptions
            // GetFullPath raises for a malformed path are rethrown as ArgumentException naming the
            // variable.
            root = Path.GetFullPath(explicitRoot);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException
            or PathTooLongException)
        {
            throw new ArgumentException(
                $"{DataRootEnvironmentVariable} must specify a valid fully qualified absolute directory path.");
        }

        // Everything lives under the one root: for /srv/data, BasePath and AppDataRoot are
        // /srv/data, and the cache, user app data and persistent roots are its cache, config and
        // documents subdirectories.
        return new Layout(
            root,
            root,
            Path.Combine(root, "cache"),
            Path.Combine(root, "config"),
            Path.Combine(root, "documents"));
    }

    /// <summary>
    /// Linux is the discard arm; it is only reached for Linux because the constructor has already
    /// rejected every other value.
    /// </summary>
    private static Layout GetDefaultLayout(
        DesktopOperatingSystem operatingSystem,
        string profile,
        Func<Environment.SpecialFolder, string> getFolderPath,
        Func<string, string?> getEnvironmentVariable) => operatingSystem switch
    {
        DesktopOperatingSystem.Windows => WindowsLayout(profile, getFolderPath),
        DesktopOperatingSystem.MacOS => MacLayout(profile),
        _ => LinuxLayout(profile, getEnvironmentVariable),
    };

    /// <summary>
    /// Builds the paths from the profile without asking the system. For profile /Users/u, BasePath
    /// is /Users/u/Library/Application Support, and AppDataRoot and UserPersistentRoot are that
    /// path plus MacBundleIdentifier, with config under it. CacheRoot is /Users/u/Library/Caches
    /// plus the same identifier.
    /// </summary>
    private static Layout MacLayout(string profile)
    {
        var applicationData = Path.Combine(profile, "Library", "Application Support");
        // NSApplicationSupportDirectory is only the Application Support parent.
        // AppKit resolves this bundle-derived subdirectory to ~/Library/Application Support
        // with the bundle identifier appended before creating it.
        var appDataRoot = Path.Combine(applicationData, MacBundleIdentifier);
        // NSCachesDirectory is likewise only the Caches parent, and AppKit appends the same identifier.
        var cachesParent = Path.Combine(profile, "Library", "Caches");
        var cacheRoot = Path.Combine(cachesParent, MacBundleIdentifier);
        return new Layout(
            applicationData,
            appDataRoot,
            cacheRoot,
            Path.Combine(appDataRoot, "config"),
            appDataRoot);
    }

    /// <summary>
    /// Each XDG variable is used only when it is absolute; otherwise the XDG default under the
    /// profile applies, e.g. an unset XDG_CACHE_HOME gives ~/.cache/pelrelor.
    /// </summary>
    private static Layout LinuxLayout(
        string profile,
        Func<string, string?> getEnvironmentVariable)
    {
        var dataHome = AbsoluteOrFallback(
            getEnvironmentVariable("XDG_DATA_HOME"),
            Path.Combine(profile, ".local", "share"));
        var cacheHome = AbsoluteOrFallback(
            getEnvironmentVariable("XDG_CACHE_HOME"),
            Path.Combine(profile, ".cache"));
        var configHome = AbsoluteOrFallback(
            getEnvironmentVariable("XDG_CONFIG_HOME"),
            Path.Combine(profile, ".config"));
        // BasePath is the data home itself, and the product subdirectory under it serves as both
        // AppDataRoot and UserPersistentRoot; cache and config get their own subdirectories under
        // their XDG homes.
        var dataRoot = Path.Combine(dataHome, LinuxDirectory);
        return new Layout(
            dataHome,
            dataRoot,
            Path.Combine(cacheHome, LinuxDirectory),
            Path.Combine(configHome, LinuxDirectory),
            dataRoot);
    }

    /// <summary>
    /// Only the candidate is normalized; the fallbacks are already fully qualified because they are
    /// built from a normalized profile.
    /// </summary>
    private static string AbsoluteOrFallback(string? candidate, string fallback)
        => !string.IsNullOrWhiteSpace(candidate) && Path.IsPathFullyQualified(candidate)
            ? Path.GetFullPath(candidate)
            : fallback;

    /// <summary>
    /// Prefers the platform's UserProfile folder and falls back to HOME; each must be non-blank and
    /// fully qualified, so a relative HOME such as ~ is skipped, and construction throws if neither
    /// qualifies.
    /// </summary>
    private static string GetUserProfile(
        Func<Environment.SpecialFolder, string> getFolderPath,
        Func<string, string?> getEnvironmentVariable)
    {
        var specialProfile = getFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(specialProfile)
            && Path.IsPathFullyQualified(specialProfile))
        {
            return Path.GetFullPath(specialProfile);
        }

        var homeProfile = getEnvironmentVariable("HOME");
        if (!string.IsNullOrWhiteSpace(homeProfile)
            && Path.IsPathFullyQualified(homeProfile))
        {
            return Path.GetFullPath(homeProfile);
        }

        throw new InvalidOperationException(
            "A fully qualified user profile path could not be determined.");
    }

    /// <summary>
    /// Checks in a fixed order and throws for any OS other than Windows, macOS or Linux, with the
    /// same message as the constructor check.
    /// </summary>
    private static DesktopOperatingSystem GetCurrentOperatingSystem()
    {
        if (OperatingSystem.IsWindows())
        {
            return DesktopOperatingSystem.Windows;
        }
        if (OperatingSystem.IsMacOS())
        {
            return DesktopOperatingSystem.MacOS;
        }
        if (OperatingSystem.IsLinux())
        {
            return DesktopOperatingSystem.Linux;
        }

        throw new PlatformNotSupportedException(
            "The Avalonia preview supports Windows, macOS and Linux.");
    }

    private static Layout WindowsLayout(
        string profile,
        Func<Environment.SpecialFolder, string> getFolderPath)
    {
        var appLocal = AbsoluteOrFallback(
            getFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.Combine(profile, "AppData", "Local"));
        var documents = AbsoluteOrFallback(
            getFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(profile, "Documents"));
        var dataRoot = Path.Combine(
            appLocal,
            WindowsProductDirectory,
            WindowsPreviewDirectory);
        return new Layout(
            appLocal,
            dataRoot,
            Path.Combine(dataRoot, "cache"),
            Path.Combine(dataRoot, "config"),
            Path.Combine(documents, WindowsProductDirectory, WindowsPreviewDirectory));
    }

    /// <summary>
    /// Every layout method fills these fields by position, so their order must stay BasePath,
    /// AppDataRoot, CacheRoot, UserAppDataRoot, UserPersistentRoot.
    /// </summary>
    private readonly record struct Layout(
        string BasePath,
        string AppDataRoot,
        string CacheRoot,
        string UserAppDataRoot,
        string UserPersistentRoot);
}
