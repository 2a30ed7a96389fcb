// Stand-in for ActiproSoftware's Avalonia controls: the licence registration hook, written from
// PELRELOR's calls (Services/ActiproLicenseConfiguration), not the vendor's code.
namespace Avalonia;

/// <summary>App builder extensions of the control suite.</summary>
public static class ActiproAppBuilderExtensions
{
    /// <summary>
    /// Accepts the licence registration call (a plain static method, as callers import it with
    /// <c>using static</c>). The stand-in has no licence of its own: it neither checks nor keeps the
    /// licensee or key, and grants nothing.
    /// </summary>
    public static AppBuilder RegisterActiproLicense(AppBuilder builder, string licensee, string licenseKey) => builder;
}
