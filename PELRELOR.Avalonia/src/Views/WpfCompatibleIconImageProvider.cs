/*
 * Recolors icon colors for the requested background by converting each color to hue, lightness and
 * saturation. Lightness is remapped using the background's lightness and a fixed canvas lightness,
 * then near-neutral colors take on the background's hue and saturation. The result is converted
 * back with FromHls. The custom path runs only in the All adaptation mode, which the constructor
 * sets; every other case is passed to the base provider.
 */
using ActiproSoftware.UI.Avalonia.Media;
using Avalonia.Media;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Adapts icon colors to the active background using WPF's lightness transform.
/// </summary>
internal sealed class WpfCompatibleIconImageProvider : ImageProvider
{
    /// <summary>
    /// Colors at or above this lightness are treated as canvas-like and are mapped onto the
    /// background's lightness.
    /// </summary>
    private const double DesignCanvasLightness = 246 / 255d;
    /// <summary>
    /// Saturation below this counts as partly neutral: neutralAmount is 1 - s / 0.25, so s = 0.1
    /// gives 0.6 and s ≥ 0.25 gives 0.
    /// </summary>
    private const double NeutralThreshold = 0.25;
    private const double TwoThirds = 2d / 3d;

    public WpfCompatibleIconImageProvider()
    {
        ChromaticAdaptationMode = ImageChromaticAdaptationMode.All;
    }

    protected override Color AdaptColor(Color color, ImageProviderRequest? request)
    {
        // Falls back to base when there is no background, monochrome is requested, the mode is not
        // All, or a design foreground is set.
        if (request?.BackgroundColor is not { } background ||
            request.UseMonochrome ||
            ChromaticAdaptationMode != ImageChromaticAdaptationMode.All ||
            DesignForegroundColor is not null)
            return base.AdaptColor(color, request);

        if (request.UseGrayscale)
        {
            // Uses the Rec. 601 luma weights, which sum to 1, so the result stays within a byte;
            // Convert.ToByte rounds rather than truncates.
            byte gray = Convert.ToByte(color.R * 0.299 + color.G * 0.587 + color.B * 0.114);
            color = Color.FromArgb(color.A, gray, gray, gray);
        }

        if (color.A == 0)
            return color;

        var (hue, lightness, saturation) = ToHls(color);
        var (backgroundHue, backgroundLightness, backgroundSaturation) = ToHls(background);

        double neutralAmount = Math.Max(0, 1 - saturation / NeutralThreshold);
        // Largest when lightness equals the canvas lightness, dropping to 0 at 0.25 away, and
        // scaled by how neutral the color is.
        double whiteAmount =
            Math.Max(0, 1 - Math.Abs(DesignCanvasLightness - lightness) / NeutralThreshold) *
            neutralAmount;

        // On a light background, lightness 1 stays 1 and the canvas lightness lands on the
        // background lightness; for background 0.8 the slope is about 5.67. Darker colors scale
        // proportionally.
        if (backgroundLightness >= 0.5)
        {
            if (lightness >= DesignCanvasLightness)
            {
                double slope = (1 - backgroundLightness) / (1 - DesignCanvasLightness);
                lightness = Clamp((lightness - 1) * slope + 1);
            }
            else
            {
                lightness *= backgroundLightness / DesignCanvasLightness;
            }
        }
        else if (lightness >= DesignCanvasLightness)
        {
            // On a dark background, light colors invert: lightness 1 maps to 0 and the canvas
            // lightness maps to the background lightness.
            double slope = (lightness - 1) / (DesignCanvasLightness - 1);
            lightness = Clamp(backgroundLightness * slope);
        }
        else
        {
            // blackAmount is 1 below saturation 0.2 and falls linearly to 0 at 0.3, so 0.25 gives
            // 0.5; isoluminantAmount reaches 1 at 20 degrees of hue away from 37.
            double blackAmount = saturation < 0.2
                ? 1
                : saturation <= 0.3
                    ? 1 - ((saturation - 0.2) / 0.1)
                    : 0;
            double isoluminantAmount = Math.Min(1, Math.Abs(hue - 37) / 20);
            double halftoneAmount = Math.Max(blackAmount, isoluminantAmount);
            double mixedLightness =
                ((backgroundLightness - 1) *
                    TwoThirds / DesignCanvasLightness + 1) * halftoneAmount +
                TwoThirds * (1 - halftoneAmount);
            // Below two thirds, lightness 0 maps to 1 and two thirds maps to mixedLightness; above
            // it, the canvas lightness maps to the background lightness.
            lightness = lightness >= TwoThirds
                ? Clamp(
                    ((mixedLightness - backgroundLightness) /
                        (TwoThirds - 1)) *
                    (lightness - DesignCanvasLightness) + backgroundLightness)
                : Clamp(
                    ((mixedLightness - 1) / TwoThirds) * lightness + 1);
        }

        // Hue moves toward the background's hue by neutralAmount, and saturation moves toward its
        // saturation by whiteAmount.
        hue = (hue * (1 - neutralAmount)) + (backgroundHue * neutralAmount);
        saturation = (saturation * (1 - whiteAmount)) + (backgroundSaturation * whiteAmount);
        return FromHls(color.A, hue, lightness, saturation);
    }

    private static double Clamp(double value)
        => Math.Max(0, Math.Min(1, value));

    /// <summary>
    /// Converts an RGB color to HSL using the same .NET color representation
    /// as WPF. Hue is in degrees; lightness and saturation are in [0, 1].
    /// </summary>
    private static (double Hue, double Lightness, double Saturation) ToHls(Color color)
    {
        double red = color.R / 255d;
        double green = color.G / 255d;
        double blue = color.B / 255d;

        double max = Math.Max(Math.Max(red, green), blue);
        double min = Math.Min(Math.Min(red, green), blue);
        double lightness = (min + max) / 2;
        double difference = max - min;

        // Gray and black have no hue or saturation, which also prevents division by a zero
        // difference below.
        if (lightness <= 0 || difference <= 0)
            return (0, lightness, 0);

        double saturation = difference / (lightness > 0.5 ? 2 - max - min : max + min);
        double redDistance = (max - red) / difference;
        double greenDistance = (max - green) / difference;
        double blueDistance = (max - blue) / difference;

        // Hue is computed in sixths; pure red gives 5 + 1 = 6, which is 360 degrees, and FromHls
        // folds this back through sector % 6.
        double hue = red == max
            ? green == min ? 5 + blueDistance : 1 - greenDistance
            : green == max
                ? blue == min ? 1 + redDistance : 3 - blueDistance
                : red == min ? 3 + greenDistance : 5 - redDistance;

        return (hue / 6 * 360, lightness, saturation);
    }

    /// <summary> Converts HSL to an ARGB color using WPF's component mapping. </summary>
    private static Color FromHls(byte alpha, double hue, double lightness, double saturation)
    {
        // The cast truncates after clamping, so 0.999 × 255 gives 254, not 255.
        static byte Channel(double value)
            => (byte)(Math.Min(Math.Max(value * 255, 0), 255f));

        hue /= 360;
        double red = lightness, green = lightness, blue = lightness;
        // upper is the largest channel value and lower is the smallest; at lightness 0 all
        // channels stay 0.
        double upper = lightness > 0.5
            ? lightness + saturation - (lightness * saturation)
            : lightness * (1 + saturation);

        if (upper > 0)
        {
            double lower = lightness + lightness - upper;
            double fraction = (upper - lower) / upper;
            hue *= 6;
            int sector = (int)hue;
            double ascending = hue - sector;
            double rising = upper * fraction * ascending;
            double middle = lower + rising;
            double falling = upper - rising;

            (red, green, blue) = (sector % 6) switch
            {
                0 => (upper, middle, lower),
                1 => (falling, upper, lower),
                2 => (lower, upper, middle),
                3 => (lower, falling, upper),
                4 => (middle, lower, upper),
                _ => (upper, lower, falling)
            };
        }

        return Color.FromArgb(alpha, Channel(red), Channel(green), Channel(blue));
    }
}
