/*
 * Builds small reusable pieces for workspace views: wrapped text blocks tagged with a style class,
 * card borders with an optional title and description header, and icons. Icon first maps a name to
 * an embedded PNG. Mapped names go through LoadIcon, which decodes each asset once under a lock
 * and caches it. The cached image is hosted in a DynamicImage whose background hint follows a
 * theme resource. Names without a PNG, such as refresh or copy, fall back to a stroked vector path
 * coloured by a dynamic resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using DynamicImage = ActiproSoftware.UI.Avalonia.Controls.DynamicImage;
using ImageProvider = ActiproSoftware.UI.Avalonia.Media.ImageProvider;
using Path = Avalonia.Controls.Shapes.Path;

namespace PELRELOR.Avalonia.Views;

public static class WorkspaceDesign
{
    /// <summary>
    /// Keyed by asset file name with ordinal comparison, so lookups are case-sensitive. Entries are
    /// only ever added, so each asset is decoded at most once per process.
    /// </summary>
    private static readonly Dictionary<string, IconAsset> IconAssets = new(StringComparer.Ordinal);
    /// <summary>
    /// The whole lookup, decode and add sequence runs under this lock. Without it, two threads
    /// could both miss the cache, and the second Add would throw on the duplicate key.
    /// </summary>
    private static readonly object IconAssetGate = new();
    /// <summary>
    /// A single provider instance that CreateIconAsset attaches to every icon DrawingImage.
    /// </summary>
    private static readonly ImageProvider IconProvider = new WpfCompatibleIconImageProvider();

    /// <summary>
    /// Returns the cached asset for a file name, or opens it from the Assets/Wpf folder of the
    /// avares resources. If opening or decoding throws, nothing is cached, so a later call tries
    /// again.
    /// </summary>
    private static IconAsset LoadIcon(string asset)
    {
        lock (IconAssetGate)
        {
            if (IconAssets.TryGetValue(asset, out IconAsset? cached))
            {
                return cached;
            }

            using Stream stream = AssetLoader.Open(new Uri($"avares://PELRELOR.Avalonia/Assets/Wpf/{asset}"));
            // Decoding happens before the Add, so a decode failure never leaves a half-built entry
            // in the cache.
            IconAsset loaded = CreateIconAsset(stream);
            IconAssets.Add(asset, loaded);
            return loaded;
        }
    }

    private static IconAsset CreateIconAsset(Stream stream)
    {
        using SKCodec codec = SKCodec.Create(stream)
            ?? throw new InvalidDataException("The embedded toolbar icon could not be decoded.");

        SKImageInfo sourceInfo = codec.Info;
        // Keeps the source dimensions but forces unpremultiplied RGBA. That matches the
        // Rgba8888/Unpremul Bitmap created below, so the Skia pixel pointer and RowBytes can be
        // handed over without conversion.
        SKImageInfo rasterInfo = new(
            sourceInfo.Width,
            sourceInfo.Height,
            SKColorType.Rgba8888,
            SKAlphaType.Unpremul);
        using SKBitmap sourcePixels = SKBitmap.Decode(codec, rasterInfo)
            ?? throw new InvalidDataException("The embedded toolbar icon pixels could not be decoded.");

        // Stride comes from the decoded bitmap's RowBytes. At 96 DPI one pixel is one
        // device-independent unit, so a 16x16 PNG measures 16x16.
        Bitmap bitmap = new(
            global::Avalonia.Platform.PixelFormat.Rgba8888,
            AlphaFormat.Unpremul,
            sourcePixels.GetPixels(),
            new PixelSize(rasterInfo.Width, rasterInfo.Height),
            new Vector(96, 96),
            sourcePixels.RowBytes);

        // The ImageDrawing rect equals the pixel size, so the DrawingImage has the bitmap's
        // natural size; the hosting control scales it.
        DrawingImage source = new()
        {
            Drawing = new ImageDrawing
            {
                ImageSource = bitmap,
                Rect = new Rect(0, 0, rasterInfo.Width, rasterInfo.Height)
            }
        };
        // Attaches the shared provider to this source as its attached ImageProvider, which
        // DynamicImage works with when presenting it.
        ImageProvider.SetProvider(source, IconProvider);

        return new IconAsset(bitmap, source);
    }

    /// <summary>
    /// Binds the property to a dynamic resource key, so the value follows later changes to that
    /// resource instead of being read once.
    /// </summary>
    public static void UseResource(this StyledElement element, AvaloniaProperty property, string resourceKey)
    {
        element.Bind(property, new DynamicResourceExtension(resourceKey));
    }

    /// <summary>
    /// The role becomes a style class; it defaults to body, and Card passes section or muted.
    /// </summary>
    public static TextBlock Text(string text, string role = "body") =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Classes = { role } };

    /// <summary>
    /// With neither title nor description, the content goes straight into the card border.
    /// Otherwise a three-row grid holds the title in row 0, the description in row 1, and the
    /// content in the star row 2, which fills the remaining space. The content is reparented, so it
    /// must not already have a parent.
    /// </summary>
    public static Border Card(Control content, string? title = null, string? description = null)
    {
        Control presented = content;
        if (title is not null || description is not null)
        {
            Grid header = new() { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            if (title is not null)
            {
                TextBlock titleText = Text(title, "section");
                titleText.Margin = new Thickness(0, 0, 0, 3);
                header.Children.Add(titleText);
            }

            if (description is not null)
            {
                TextBlock descriptionText = Text(description, "muted");
                descriptionText.Margin = new Thickness(0, 0, 0, 3);
                Grid.SetRow(descriptionText, 1);
                header.Children.Add(descriptionText);
            }

            Grid.SetRow(content, 2);
            header.Children.Add(content);
            presented = header;
        }

        return new Border { Child = presented, Classes = { "card" } };
    }

    /// <summary>
    /// The name is matched case-insensitively through ToLowerInvariant, and size sets both width
    /// and height. For example, Folder maps to Open16.png, while refresh has no PNG and reaches the
    /// vector switch below.
    /// </summary>
    public static Control Icon(string name, double size = 16)
    {
        string? asset = name.ToLowerInvariant() switch
        {
            "plug" or "send" or "serial" => "connect16.png",
            "network" => "pc.png",
            "terminal" => "script16.png",
            "folder" => "Open16.png",
            "file" => "TextDocument16.png",
            "settings" => "config16.png",
            "code" => "script16.png",
            "hex" => "crc16.png",
            "search" => "search16.png",
            "trash" or "close" => "Delete16.png",
            "waste" => "waste16.png",
            "edit" => "edit16.png",
            "clear" => "clear16.png",
            "display" => "display16.png",
            "font" => "font16.png",
            "encoding" => "encoding16.png",
            "help" => "Help16.png",
            "crc" => "crc16.png",
            "information" => "InformationClear16.png",
            "report" => "report16.png",
            "save" => "SaveAs16.png",
            "run" => "run16.png",
            "bookmark" => "Bookmark16.png",
            "back" => "Back16.png",
            "log" => "logview16.png",
            "options" => "wrench16.png",
            "arrowright" => "Next16.png",
            "layers" => "device.png",
            "inputmarker" => "Breakpoint16.png",
            _ => null
        };

        if (asset is not null)
        {
            IconAsset icon = LoadIcon(asset);
            // The host has a fixed size and clips its child. It and the image are not hit-test
            // visible, so clicks reach whatever control contains the icon.
            Border host = new()
            {
                Name = "WpfToolbarIcon",
                Width = size,
                Height = size,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                ClipToBounds = true
            };

            DynamicImage image = new()
            {
                Name = "ThemedWpfIconImage",
                Source = icon.Source,
                UseMonochrome = false,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            // The background hint tracks the PelrelorWindowBrush resource, so it changes with the
            // theme.
            UseResource(
                image,
                DynamicImage.BackgroundHintProperty,
                "PelrelorWindowBrush");
            host.Child = image;
            return host;
        }

        // Coordinates lie in roughly a 24-unit box; Stretch.Uniform scales the path to size. Any
        // name not listed here gets the final default path.
        string data = name.ToLowerInvariant() switch
        {
            "plug" or "serial" => "M8,3 L8,8 M16,3 L16,8 M6,8 L18,8 L18,11 C18,15 15,17 12,17 C9,17 6,15 6,11 Z M12,17 L12,22",
            "network" => "M9,3 L15,3 L15,9 L9,9 Z M3,16 L9,16 L9,22 L3,22 Z M15,16 L21,16 L21,22 L15,22 Z M12,9 L12,13 M6,16 L6,13 L18,13 L18,16",
            "terminal" => "M3,4 L21,4 L21,20 L3,20 Z M7,9 L11,12 L7,15 M13,16 L17,16",
            "folder" => "M3,19 L3,6 L9,6 L11,8 L21,8 L21,11 M3,19 L7,11 L23,11 L19,19 Z",
            "file" => "M5,3 L14,3 L19,8 L19,21 L5,21 Z M14,3 L14,8 L19,8 M9,12 L15,12 M9,16 L15,16",
            "refresh" => "M20,7 A8,8 0 0 0 5,6 M20,3 L20,7 L16,7 M4,17 A8,8 0 0 0 19,18 M4,21 L4,17 L8,17",
            "settings" => "M5,4 L5,20 M12,4 L12,20 M19,4 L19,20 M2,8 L8,8 M9,16 L15,16 M16,10 L22,10",
            "code" or "hex" => "M7,6 L2,12 L7,18 M17,6 L22,12 L17,18 M14,4 L10,20",
            "layers" => "M2,8 L12,3 L22,8 L12,13 Z M2,13 L12,18 L22,13 M2,18 L12,23 L22,18",
            "arrowright" => "M4,12 L20,12 M14,6 L20,12 L14,18",
            "search" => "M18,10 A7,7 0 1 1 4,10 A7,7 0 1 1 18,10 M16,16 L22,22",
            "copy" => "M8,8 L21,8 L21,21 L8,21 Z M16,8 L16,3 L3,3 L3,16 L8,16",
            "trash" => "M3,6 L21,6 M9,6 L9,3 L15,3 L15,6 M6,6 L7,21 L17,21 L18,6 M10,10 L10,17 M14,10 L14,17",
            "check" => "M4,12 L9,17 L20,6",
            "layout" => "M3,4 L21,4 L21,20 L3,20 Z M3,9 L21,9 M9,9 L9,20 M15,9 L15,20",
            "sun" => "M16,12 A4,4 0 1 1 8,12 A4,4 0 1 1 16,12 M12,1 L12,4 M12,20 L12,23 M1,12 L4,12 M20,12 L23,12 M4,4 L6,6 M18,18 L20,20 M4,20 L6,18 M18,6 L20,4",
            "chevrondown" => "M5,9 L12,16 L19,9",
            "send" => "M3,3 L22,12 L3,21 L7,12 Z M7,12 L22,12",
            "map" => "M3,5 L9,3 L15,5 L21,3 L21,19 L15,21 L9,19 L3,21 Z M9,3 L9,19 M15,5 L15,21",
            "close" => "M5,5 L19,19 M19,5 L5,19",
            _ => "M2,12 L6,12 L9,5 L13,19 L16,12 L22,12"
        };

        // No Fill is set, so only the stroke is drawn, with round caps and joins.
        Path path = new()
        {
            Data = Geometry.Parse(data),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.65,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The stroke colour follows PelrelorSecondaryTextBrush, so vector icons recolour with the
        // theme.
        UseResource(path, Shape.StrokeProperty, "PelrelorSecondaryTextBrush");
        return path;
    }

    /// <summary>
    /// Keeps the decoded bitmap together with the DrawingImage that draws it.
    /// </summary>
    private sealed record IconAsset(Bitmap Bitmap, DrawingImage Source);
}
