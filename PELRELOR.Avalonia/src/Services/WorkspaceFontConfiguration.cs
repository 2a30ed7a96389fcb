using Avalonia.Media;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Font set-up that has to happen before the first window draws text.
/// </summary>
internal static class WorkspaceFontConfiguration
{
    /// <summary>The Korean faces the views list after their Latin fonts, one per platform.</summary>
    private static readonly string[] KoreanFamilies = ["Malgun Gothic", "Apple SD Gothic Neo", "Noto Sans CJK KR"];

    /// <summary>
    /// Loads the installed Korean faces, regular and bold, and the face the platform falls back to
    /// for Hangul, so the first Korean text does not wait for a font lookup. Missing faces are
    /// skipped.
    /// </summary>
    internal static void PrepareKoreanFallbackFaces()
    {
        var manager = FontManager.Current;
        foreach (var family in KoreanFamilies)
            foreach (var weight in new[] { FontWeight.Normal, FontWeight.Bold })
                manager.TryGetGlyphTypeface(new Typeface(family, FontStyle.Normal, weight), out _);
        manager.TryMatchCharacter('\uD55C', FontStyle.Normal, FontWeight.Normal, FontStretch.Normal, null, null, out _);
    }
}
