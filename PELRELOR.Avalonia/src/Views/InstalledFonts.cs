using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Installed font families for picking a font: the system family list, without
/// duplicates and without names that only resolve to the default fallback family,
/// sorted by name.
/// </summary>
internal static class InstalledFonts
{
    /// <summary>
    /// Built once on first use, since each name is probed through the font manager.
    /// </summary>
    static readonly Lazy<string[]> s_familyNames = new(() =>
        Installed(FontManager.Current.SystemFonts.Select(font => font.Name).ToArray()).ToArray());

    internal static IReadOnlyList<string> FamilyNames => s_familyNames.Value;

    internal static IEnumerable<string> Installed(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var manager = FontManager.Current;
        // Family name the default typeface resolves to, or null when it cannot be resolved.
        var fallback = manager.TryGetGlyphTypeface(new Typeface(FontFamily.Default), out var defaultGlyphs)
            ? defaultGlyphs.FamilyName
            : null;

        return names
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => manager.TryGetGlyphTypeface(new Typeface(name), out var glyphs)
                && (string.Equals(glyphs.FamilyName, name, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(glyphs.FamilyName, fallback, StringComparison.OrdinalIgnoreCase)))
            .Order(StringComparer.CurrentCultureIgnoreCase);
    }
}
