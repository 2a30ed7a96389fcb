// Stand-in for ActiproSoftware's Avalonia controls: the image provider that adapts image colours
// to the background they are drawn on, written from PELRELOR's calls
// (Views/WpfCompatibleIconImageProvider, WorkspaceDesign, Services/AvaloniaDialogService), not the
// vendor's code.
using Avalonia;
using Avalonia.Media;

namespace ActiproSoftware.UI.Avalonia.Media;

/// <summary>Which images a provider adapts to their background.</summary>
public enum ImageChromaticAdaptationMode
{
    /// <summary>Colours are left as they are.</summary>
    None,
    /// <summary>Every image is adapted.</summary>
    All,
}

/// <summary>What an image is being drawn for.</summary>
public sealed class ImageProviderRequest
{
    /// <summary>The colour of the background the image is drawn on, when known.</summary>
    public Color? BackgroundColor { get; init; }
    /// <summary>Whether the image is drawn in one colour.</summary>
    public bool UseMonochrome { get; init; }
    /// <summary>Whether the image is drawn in grays (a disabled look).</summary>
    public bool UseGrayscale { get; init; }
}

/// <summary>
/// Looks up theme images and adapts image colours. An image source gets a provider through
/// <see cref="SetProvider"/>; a <c>DynamicImage</c> showing it then draws each pixel through
/// <see cref="AdaptColor"/>.
/// </summary>
public class ImageProvider
{
    /// <summary>The provider attached to an image source.</summary>
    public static readonly AttachedProperty<ImageProvider?> ProviderProperty =
        AvaloniaProperty.RegisterAttached<ImageProvider, AvaloniaObject, ImageProvider?>("Provider");

    /// <summary>The provider used where no other is attached.</summary>
    public static ImageProvider Default { get; } = new();

    /// <summary>Which images are adapted to their background.</summary>
    public ImageChromaticAdaptationMode ChromaticAdaptationMode { get; set; }

    /// <summary>The foreground colour the images were designed for, when one is fixed.</summary>
    public Color? DesignForegroundColor { get; set; }

    public static void SetProvider(AvaloniaObject source, ImageProvider? provider) => source.SetValue(ProviderProperty, provider);
    public static ImageProvider? GetProvider(AvaloniaObject source) => source.GetValue(ProviderProperty);

    /// <summary>The theme image stored under <paramref name="key"/>, or null.</summary>
    public IImage? GetImageSource(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value as IImage : null;

    /// <summary>
    /// The colour to draw for one image colour. The base provider only turns colours to gray for
    /// a grayscale request.
    /// </summary>
    protected virtual Color AdaptColor(Color color, ImageProviderRequest? request)
    {
        if (request?.UseGrayscale != true)
            return color;
        byte gray = (byte)(color.R * 0.299 + color.G * 0.587 + color.B * 0.114);
        return Color.FromArgb(color.A, gray, gray, gray);
    }

    /// <summary>Lets the image control call the overridable colour mapping.</summary>
    internal Color Adapt(Color color, ImageProviderRequest? request) => AdaptColor(color, request);
}
