using System;

namespace PELRELOR.Contracts;

/// <summary>
/// The version string is parsed at startup, so it must stay in a format Version.Parse accepts.
/// </summary>
public static class AppInfo
{
    public const string AppVersion = "2026.2.10.0";
    /// <summary>
    /// The major version part is used as the year, for example "2026.2.10.0" gives 2026.
    /// </summary>
    public static int CopyrightYear { get; } = Version.Parse(AppVersion).Major;
}
