/*
 * Replaces colour emoji glyphs with filled outlines so emoji take the run's foreground brush, and
 * falls back to the inherited rendering whenever that cannot be done. RenderTextLayout records the
 * layout into a DrawingGroup and walks it. ReplaceEmojiGlyphDrawings swaps each matching
 * GlyphRunDrawing for a GeometryDrawing. The outline comes from the glyph run's own geometry or,
 * failing that, from a monochrome copy of the font loaded through SkiaSharp and converted to a
 * StreamGeometry. Outlines are cached per GlyphRun in a shared static table, and the finished
 * drawing is cached per control until the layout, origin or metrics version changes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using SkiaSharp;
using AvControls = Avalonia.Controls;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Text block that draws supported emoji glyph runs as monochrome outlines filled with the run's foreground brush.
/// </summary>
public sealed class WpfMonochromeTextBlock : WpfTextBlock
{
    /// <summary>
    /// Keyed weakly by GlyphRun, so an entry lives only as long as its run and each run's outline
    /// is built at most once, even when the result is null.
    /// </summary>
    private static readonly ConditionalWeakTable<GlyphRun, Outline> Outlines = new();
    /// <summary>
    /// Held weakly so the cached drawing never keeps an old layout alive; a collected layout simply
    /// fails the reuse check.
    /// </summary>
    private WeakReference<TextLayout>? _recordedLayout;
    private DrawingGroup? _recordedDrawing;
    private Point _recordedOrigin;
    private long _recordedMetricsVersion;

    /// <inheritdoc />
    protected override System.Type StyleKeyOverride => typeof(AvControls.TextBlock);

    /// <inheritdoc />
    protected override void RenderTextLayout(DrawingContext context, Point origin)
    {
        var textLayout = TextLayout;
        // The recorded drawing is reused only when all three inputs match: same origin, same
        // metrics version and the very same layout instance.
        if (_recordedDrawing is { } recordedDrawing
            && _recordedOrigin == origin
            && _recordedMetricsVersion == RenderingMetricsVersion
            && _recordedLayout?.TryGetTarget(out var layout) == true
            && ReferenceEquals(layout, textLayout))
        {
            recordedDrawing.Draw(context);
            return;
        }

        // Cleared before any early return below, so a fallback render never leaves a stale drawing
        // that a later call could replay.
        _recordedDrawing = null;
        _recordedLayout = null;

        var emojiRuns = new HashSet<GlyphRun>();
        foreach (var line in textLayout.TextLines)
        {
            foreach (var run in line.TextRuns)
            {
                // Any drawable run that is not shaped text sends the whole layout to the inherited
                // renderer, and nothing is cached.
                if (run is DrawableTextRun and not ShapedTextRun)
                {
                    base.RenderTextLayout(context, origin);
                    return;
                }

                if (run is ShapedTextRun shaped && IsSupportedEmojiRun(shaped))
                {
                    emojiRuns.Add(shaped.GlyphRun);
                }
            }
        }
        if (emojiRuns.Count == 0)
        {
            base.RenderTextLayout(context, origin);
            return;
        }

        // Records the normal drawing commands into a group so that individual glyph drawings can
        // be found and replaced afterwards.
        var drawing = new DrawingGroup();
        using (var layoutContext = drawing.Open())
        {
            DrawTextLayout(layoutContext, origin);
        }
        // If every candidate outline failed, the recorded group is discarded and the inherited
        // renderer draws instead.
        if (ReplaceEmojiGlyphDrawings(drawing, emojiRuns) == 0)
        {
            base.RenderTextLayout(context, origin);
            return;
        }

        _recordedLayout = new(textLayout);
        _recordedOrigin = origin;
        _recordedMetricsVersion = RenderingMetricsVersion;
        _recordedDrawing = drawing;
        drawing.Draw(context);
    }

    private static bool IsSupportedEmojiRun(ShapedTextRun shaped)
    {
        var glyphRun = shaped.GlyphRun;
        // Requires Windows, one named emoji family, no bold or oblique simulation, at least one
        // glyph and zero glyph offsets, because the outline builders position glyphs only by
        // advance.
        if (!OperatingSystem.IsWindows()
            || !string.Equals(glyphRun.GlyphTypeface.FamilyName, "Segoe UI Emoji", StringComparison.OrdinalIgnoreCase)
            || glyphRun.GlyphTypeface.FontSimulations != FontSimulations.None
            || glyphRun.GlyphInfos.Count == 0
            || glyphRun.GlyphInfos.Any(info => info.GlyphOffset != default))
        {
            return false;
        }

        // A run qualifies once it contains a rune in the OtherSymbol category; a run of plain
        // letters such as "AB" returns false.
        foreach (var rune in shaped.Text.Span.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.OtherSymbol)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks nested groups depth-first, editing each child list in place, and returns how many
    /// glyph drawings were replaced in total.
    /// </summary>
    private static int ReplaceEmojiGlyphDrawings(
        DrawingGroup group,
        HashSet<GlyphRun> candidates)
    {
        var replacements = 0;
        for (var i = 0; i < group.Children.Count; i++)
        {
            var drawing = group.Children[i];
            if (drawing is DrawingGroup child)
            {
                replacements += ReplaceEmojiGlyphDrawings(child, candidates);
                continue;
            }

            if (drawing is not GlyphRunDrawing { GlyphRun: { } glyphRun } glyphDrawing
                || !candidates.Contains(glyphRun))
            {
                continue;
            }

            // The Outline wrapper lets a failed build be cached as null, so it is not retried each
            // time the same run is drawn.
            var geometry = Outlines.GetValue(glyphRun, static run => new Outline(BuildCompleteOutline(run))).Geometry;
            if (geometry is null)
            {
                continue;
            }

            // Only a fill brush is set, with no pen, so the outline is filled with the run's
            // foreground and not stroked.
            group.Children[i] = new GeometryDrawing
            {
                Geometry = geometry,
                Brush = glyphDrawing.Foreground,
            };
            replacements++;
        }
        return replacements;
    }

    private static Geometry? BuildCompleteOutline(GlyphRun glyphRun)
    {
        // Avalonia's own geometry is tried first; the monochrome font path runs only if that
        // yields null.
        var directOutline = BuildDirectOutline(glyphRun);
        if (directOutline is not null)
        {
            return directOutline;
        }

        try
        {
            if (!SafeFontData.TryRead(glyphRun.GlyphTypeface.PlatformTypeface, 33554432, out var source)
                || !MonochromeSfntFont.TryCreate(source, out var monochrome))
            {
                return null;
            }

            using var monochromeStream = new MemoryStream(monochrome, writable: false);
            using var typeface = SKTypeface.FromStream(monochromeStream, 0);
            // A matching glyph count is required because the run's glyph indices are reused
            // unchanged against the new typeface.
            if (typeface is null || typeface.GlyphCount != glyphRun.GlyphTypeface.GlyphCount)
            {
                return null;
            }

            // Size is the run's em size with no horizontal scale or skew, and without hinting or
            // embedded bitmaps, so the outlines come from glyph paths at unhinted positions.
            using var skFont = new SKFont(typeface, (float)glyphRun.FontRenderingEmSize, 1f, 0f)
            {
                Hinting = SKFontHinting.None,
                LinearMetrics = true,
                EmbeddedBitmaps = false,
            };
            using var combined = new SKPathBuilder { FillType = SKPathFillType.Winding };
            // Pen position along the baseline: for example, from 10 with advances 20 and 20,
            // glyphs are placed at x 10 and 30.
            var origin = glyphRun.BaselineOrigin.X;
            var firstCluster = glyphRun.GlyphInfos.Min(static info => info.GlyphCluster);
            foreach (var info in glyphRun.GlyphInfos)
            {
                using var glyphPath = skFont.GetGlyphPath(info.GlyphIndex);
                if (glyphPath is not null && !glyphPath.IsEmpty && glyphPath.Bounds.Width > 0f && glyphPath.Bounds.Height > 0f)
                {
                    combined.AddPath(glyphPath, (float)origin, (float)glyphRun.BaselineOrigin.Y);
                }
                else
                {
                    // Clusters are taken relative to the run's first cluster; with clusters 5 and
                    // 6, the glyph for cluster 6 checks Characters[1].
                    var characterIndex = info.GlyphCluster - firstCluster;
                    // A valid zero-outline glyph is accepted only for whitespace and the presentation controls.
                    if (characterIndex < 0
                        || characterIndex >= glyphRun.Characters.Length
                        || !IsInvisibleCharacter(glyphRun.Characters.Span[characterIndex]))
                    {
                        return null;
                    }
                }
                origin += info.GlyphAdvance;
            }

            using var path = combined.Detach();
            return ConvertOutline(path);
        }
        catch (IOException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (NotImplementedException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static Geometry? BuildDirectOutline(GlyphRun glyphRun)
    {
        try
        {
            var firstCluster = glyphRun.GlyphInfos.Min(static info => info.GlyphCluster);
            foreach (var info in glyphRun.GlyphInfos)
            {
                // Each glyph is measured alone as a one-glyph run at the same baseline, so an
                // empty glyph can be matched to its character.
                using var single = new GlyphRun(
                    glyphRun.GlyphTypeface,
                    glyphRun.FontRenderingEmSize,
                    glyphRun.Characters,
                    [info],
                    glyphRun.BaselineOrigin,
                    glyphRun.BiDiLevel);
                var bounds = single.BuildGeometry().Bounds;
                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    continue;
                }
                var characterIndex = info.GlyphCluster - firstCluster;
                if (characterIndex < 0
                    || characterIndex >= glyphRun.Characters.Length
                    || !IsInvisibleCharacter(glyphRun.Characters.Span[characterIndex]))
                {
                    return null;
                }
            }

            var geometry = glyphRun.BuildGeometry();
            // Even when each glyph passes, the whole run must still produce non-empty bounds.
            return geometry.Bounds.Width > 0 && geometry.Bounds.Height > 0 ? geometry : null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (NotImplementedException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static Geometry? ConvertOutline(SKPath path)
    {
        if (path.IsEmpty)
        {
            return null;
        }

        var builder = new StreamGeometry();
        using (var context = builder.Open())
        {
            // The raw iterator reports every verb as stored; points[0] is the current point, so
            // segment cases read their new points from index 1 onward.
            using var iterator = path.CreateRawIterator();
            context.SetFillRule(FillRule.NonZero);
            var points = new SKPoint[4];
            var inFigure = false;
            for (SKPathVerb verb; (verb = iterator.Next(points)) != SKPathVerb.Done;)
            {
                switch (verb)
                {
                    case SKPathVerb.Move:
                        // A new Move while a figure is open ends that figure unclosed before
                        // starting the next one.
                        if (inFigure)
                        {
                            context.EndFigure(false);
                        }
                        context.BeginFigure(ToPoint(points[0]), isFilled: true);
                        inFigure = true;
                        break;
                    case SKPathVerb.Line when inFigure:
                        context.LineTo(ToPoint(points[1]), isStroked: true);
                        break;
                    case SKPathVerb.Quad when inFigure:
                        context.QuadraticBezierTo(ToPoint(points[1]), ToPoint(points[2]), isStroked: true);
                        break;
                    case SKPathVerb.Cubic when inFigure:
                        context.CubicBezierTo(ToPoint(points[1]), ToPoint(points[2]), ToPoint(points[3]), isStroked: true);
                        break;
                    // A conic with weight 1 is exactly a quadratic curve; any other weight, or a
                    // segment outside a figure, falls to default and drops the whole outline.
                    case SKPathVerb.Conic when inFigure && iterator.ConicWeight() == 1f:
                        context.QuadraticBezierTo(ToPoint(points[1]), ToPoint(points[2]), isStroked: true);
                        break;
                    case SKPathVerb.Close when inFigure:
                        context.EndFigure(isClosed: true);
                        inFigure = false;
                        break;
                    default:
                        return null;
                }
            }
            if (inFigure)
            {
                context.EndFigure(false);
            }
        }

        // An outline whose figures enclose no area is reported as null, just like a failure.
        return builder.Bounds.Width > 0 && builder.Bounds.Height > 0 ? builder : null;
    }

    private static Point ToPoint(SKPoint point)
        => new(point.X, point.Y);

    /// <summary>
    /// Besides whitespace, accepts the zero-width joiner and the text and emoji variation
    /// selectors, which may shape to glyphs with no outline.
    /// </summary>
    private static bool IsInvisibleCharacter(char character)
        => char.IsWhiteSpace(character)
            || character is '\u200D' or '\uFE0E' or '\uFE0F';

    /// <summary>
    /// Reference wrapper that stores an outline, or a null result, as the table's value.
    /// </summary>
    private sealed record Outline(Geometry? Geometry);
}
