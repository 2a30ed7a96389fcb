namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The Actipro licence a build may embed as the resource <see cref="ResourceName"/>: the licensee
/// on the first line, the key on the second. Builds from this repository embed none.
/// </summary>
internal static class EmbeddedActiproLicense
{
    internal const string ResourceName = "PELRELOR.Avalonia.ActiproLicense.txt";

    /// <summary>
    /// Null when no licence is embedded. Missing lines come back empty, so a half-filled licence
    /// reaches registration and fails there.
    /// </summary>
    internal static (string Licensee, string Key)? Read()
    {
        using var stream = typeof(EmbeddedActiproLicense).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return ((reader.ReadLine() ?? string.Empty).Trim(), (reader.ReadLine() ?? string.Empty).Trim());
    }
}
