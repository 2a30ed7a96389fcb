/*
 * Shows a 32-pixel round avatar made of an accent ring, a dark disc, a person-shaped fallback
 * glyph, and a circular image loaded from IconUrl drawn on top. Attaching to the visual tree or
 * changing IconUrl starts a load. A generation counter, shared by Load, the detach handler and the
 * UI-thread callback, drops results that arrive after a newer load or a detach. Bitmaps the
 * control owns are disposed when they are cleared or dropped.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Path = Avalonia.Controls.Shapes.Path;

namespace PELRELOR.Avalonia.Views;

internal sealed class CoTraceAvatar : UserControl
{
    internal static readonly StyledProperty<string?> IconUrlProperty =
        AvaloniaProperty.Register<CoTraceAvatar, string?>(nameof(IconUrl));

    internal static readonly StyledProperty<string?> AccentColorProperty =
        AvaloniaProperty.Register<CoTraceAvatar, string?>(nameof(AccentColor));

    private static readonly RemoteAvatarImages Images = new(128, true);
    private readonly Ellipse _ring;
    private readonly Image _image;
    private readonly Path _fallback;
    /// <summary>
    /// Set only when the shared loader reports that this control owns the bitmap, so
    /// ClearOwnedImage disposes it and leaves shared bitmaps alone.
    /// </summary>
    private Bitmap? _owned;
    /// <summary>
    /// Each Load and each detach increments this, and a pending load applies its result only if its
    /// captured value still matches.
    /// </summary>
    private long _generation;

    internal string? IconUrl { get => GetValue(IconUrlProperty); set => SetValue(IconUrlProperty, value); }
    internal string? AccentColor { get => GetValue(AccentColorProperty); set => SetValue(AccentColorProperty, value); }

    internal static Func<string, Task<IImage?>>? TestImageLoader { get; set; }

    internal CoTraceAvatar()
    {
        Width = Height = 32;
        var root = new Grid { Width = 32, Height = 32 };
        _ring = new Ellipse { Width = 32, Height = 32, StrokeThickness = 1.5 };
        root.Children.Add(_ring);
        root.Children.Add(new Ellipse { Width = 30, Height = 30, Fill = new SolidColorBrush(Color.Parse("#181818")) });
        _fallback = new Path
        {
            Width = 21,
            Height = 21,
            Fill = Brushes.White,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse("M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z")
        };
        root.Children.Add(_fallback);
        _image = new Image
        {
            Width = 28,
            Height = 28,
            Stretch = Stretch.UniformToFill,
            Clip = new EllipseGeometry(new Rect(0, 0, 28, 28))
        };
        // The image is added last so it draws over the fallback glyph.
        root.Children.Add(_image);
        Content = root;
        UpdateAccent();
        AttachedToVisualTree += (_, _) => Load();
        // Bumping the generation here makes any load still in flight discard its bitmap.
        DetachedFromVisualTree += (_, _) => { _generation++; ClearOwnedImage(); };
        PropertyChanged += (_, args) =>
        {
            if (args.Property == AccentColorProperty)
                UpdateAccent();
            else if (args.Property == IconUrlProperty)
                Load();
        };
    }

    /// <summary>
    /// A null or unparsable AccentColor falls back to the default ring color.
    /// </summary>
    private void UpdateAccent() => _ring.Stroke = Color.TryParse(AccentColor, out var color) ? new SolidColorBrush(color) : new SolidColorBrush(Color.Parse("#4ec9b0"));
    private void ClearOwnedImage() { _image.Source = null; _fallback.IsVisible = true; _owned?.Dispose(); _owned = null; }

    private async void Load()
    {
        // If load A takes 1 and an IconUrl change gives load B 2, A's callback sees 1 != 2 and
        // discards A's bitmap.
        var generation = ++_generation;
        ClearOwnedImage();
        if (!this.IsAttachedToVisualTree() || string.IsNullOrWhiteSpace(IconUrl)) return;
        var url = IconUrl;
        Bitmap? bitmap = null;
        var owned = false;
        try
        {
            IImage? source;
            if (TestImageLoader is { } loadTest) source = await loadTest(url);
            else { (var tracked, owned) = Images.Load(url, 64, false); bitmap = await tracked; source = bitmap; }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (generation != _generation || !this.IsAttachedToVisualTree()) { if (owned) bitmap?.Dispose(); return; }
                _image.Source = source;
                // A null source leaves the fallback glyph visible.
                _fallback.IsVisible = source is null;
                if (owned) _owned = bitmap;
            });
        }
        catch (Exception) { if (owned) bitmap?.Dispose(); }
    }
}
