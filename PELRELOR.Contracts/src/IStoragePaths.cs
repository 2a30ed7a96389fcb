namespace PELRELOR.Contracts;

/// <summary>
/// Resolves well-known on-disk locations. Returns paths only; creating a directory remains
/// the caller's responsibility (infrastructure adapters).
/// Platform-specific layout belongs in the infrastructure layer, not UI/ViewModel code.
/// </summary>
public interface IStoragePaths
{
    /// <summary>Root folder containing the Binary/ and Resources/ directories.</summary>
    string BasePath { get; }

    /// <summary>Temporary/cache directory, kept for compatibility with the pre-XDG location.</summary>
    string CacheRoot { get; }

    /// <summary>Per-application application data directory (legacy location).</summary>
    string AppDataRoot { get; }

    /// <summary>Cross-platform roaming application data directory (%AppData%/PELRELOR/).</summary>
    string NewAppDataRoot { get; }

    /// <summary>User local application data (%LocalAppData%/PELRELOR/).</summary>
    string UserAppDataRoot { get; }

    /// <summary>Durable per-user directory that retains tokens across versions.</summary>
    string UserPersistentRoot { get; }
}
