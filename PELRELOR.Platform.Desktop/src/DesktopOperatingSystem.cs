namespace PELRELOR.Platform.Desktop;

/// <summary>
/// A running desktop operating system.
/// </summary>
internal enum DesktopOperatingSystem
{
    /// <summary>
    /// The desktop systems the platform layer distinguishes.
    /// </summary>
    Windows,
    MacOS,
    Linux,
}
