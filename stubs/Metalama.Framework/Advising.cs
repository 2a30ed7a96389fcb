// Stand-in for Metalama.Framework (advising): PELRELOR only imports this namespace, so it holds
// just what the stand-in itself needs; written from PELRELOR's calls, not the vendor's code.
namespace Metalama.Framework.Advising;

/// <summary>
/// The error raised when template code is reached: this stand-in weaves nothing.
/// </summary>
internal static class NotWoven
{
    /// <summary>Creates the error.</summary>
    public static NotSupportedException Exception() =>
        new("Compile-time-only code cannot be called at run-time: no aspect weaver is used.");
}
