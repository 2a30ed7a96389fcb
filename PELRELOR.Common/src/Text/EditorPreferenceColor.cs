/*
 * Converts colour settings between text and a packed 0xAARRGGBB value. It accepts #RRGGBB,
 * #AARRGGBB, or three or four comma-separated decimal bytes, and alpha defaults to 0xFF.
 */
using System.Globalization;
using PELRELOR.Common.Properties;

namespace PELRELOR.Common.Text;

public static class EditorPreferenceColor
{
    public static uint? ParseArgb(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        if (value[0] == '#')
        {
            var hex = value.AsSpan(1);
            // Six hex digits get opaque alpha ORed in; eight digits are taken as given, with alpha
            // first.
            if (hex.Length is 6 or 8 && uint.TryParse(hex, NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out var rgb))
                return hex.Length == 6 ? 0xFF000000u | rgb : rgb;
            throw new FormatException(CommonStrings.Com_ColorFormatInvalid);
        }

        var parts = value.Split(',');
        if (parts.Length is not (3 or 4)) throw new FormatException(CommonStrings.Com_ColorComponentCount);
        // Seeding with 0xFF lets three components shift it into the top byte: 255,0,0 goes 0xFF,
        // 0xFFFF, 0xFFFF00, 0xFFFF0000. With four components, the first one is alpha.
        var result = parts.Length == 3 ? 0xFFu : 0u;
        foreach (var part in parts)
        {
            // NumberStyles.None rejects signs, and the byte parse rejects values over 255.
            if (!byte.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var component))
                throw new FormatException(CommonStrings.Com_ColorComponentRange);
            result = (result << 8) | component;
        }
        return result;
    }

    public static bool TryParseArgb(string? value, out uint? argb)
    {
        try
        {
            // Blank input succeeds with a null colour.
            argb = ParseArgb(value);
            return true;
        }
        catch (FormatException)
        {
            argb = null;
            return false;
        }
    }

    /// <summary>
    /// Omits alpha when it is 0xFF, giving the comma form that ParseArgb reads back.
    /// </summary>
    public static string Format(uint argb)
    {
        var rgb = FormattableString.Invariant($"{(argb >> 16) & 0xFF}, {(argb >> 8) & 0xFF}, {argb & 0xFF}");
        return (argb >> 24) == 0xFF ? rgb : FormattableString.Invariant($"{argb >> 24}, {rgb}");
    }
}
