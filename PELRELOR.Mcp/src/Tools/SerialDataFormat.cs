/*
 * Maps a format argument to a hex flag: null or "text" gives false, "hex" gives true, both
 * case-insensitively; anything else throws ArgumentException.
 */
namespace PELRELOR.Mcp.Tools;

internal static class SerialDataFormat
{
    public static bool ParseHex(string? format)
    {
        if (format is null || string.Equals(format, "text", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(format, "hex", StringComparison.OrdinalIgnoreCase))
            return true;
        throw new ArgumentException("Data format must be 'text' or 'hex'.", nameof(format));
    }
}
