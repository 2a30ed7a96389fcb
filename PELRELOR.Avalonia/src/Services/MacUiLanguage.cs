using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Which language the process's UI culture is bound to on macOS: the first entry of the
/// system's preferred language list that the installation ships a translation for, or
/// English when there is none.
/// </summary>
internal static class MacUiLanguage
{
    /// <summary>
    /// The languages the installation ships, as their lowercased primary subtags.
    /// </summary>
    internal static readonly IReadOnlyList<string> Shipped =
        ["en", "ko", "de", "es", "fr", "it", "ja", "pl", "pt", "ru", "th", "tr", "uk", "vi", "zh"];

    /// <summary>
    /// Sets the chosen culture as the UI culture of the current thread and the default for
    /// new threads.
    /// </summary>
    internal static void Apply()
    {
        var culture = Pick(PreferredLanguages());
        // The default must be set too, or threads started later would fall back to the system
        // culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    /// The culture for the first preferred tag whose primary subtag is shipped, spelled
    /// as macOS spells it ("de-DE" stays "de-DE"), falling back to the primary subtag when
    /// .NET does not know the full tag, or English when no preference is shipped.
    /// </summary>
    internal static CultureInfo Pick(IEnumerable<string> preferredTags)
    {
        foreach (var tag in preferredTags)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                continue;
            }

            // macOS may use '_' or '-', for example "pt_BR". Lowercasing makes "ZH-Hans" match
            // "zh".
            var primary = tag.Split('-', '_')[0].ToLowerInvariant();
            if (!Shipped.Contains(primary))
            {
                continue;
            }

            try
            {
                // The first shipped match wins, even when .NET cannot resolve its full tag; later
                // preferences are never tried.
                return CultureInfo.GetCultureInfo(tag.Replace('_', '-'));
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.GetCultureInfo(primary);
            }
        }

        // An empty or unreadable preference list also lands here.
        return CultureInfo.GetCultureInfo("en");
    }

    /// <summary>
    /// [NSLocale preferredLanguages], in order: the user's language preference list.
    /// </summary>
    private static unsafe List<string> PreferredLanguages()
    {
        var languages = new List<string>();

        // The pool drains the autoreleased array and strings. Each tag is copied into a managed
        // string before PopPool runs.
        var pool = MacObjC.PushPool();
        try
        {
            var preferred = MacObjC.Send(MacObjC.Class("NSLocale"), MacObjC.Selector("preferredLanguages"));
            if (preferred == 0)
            {
                return languages;
            }

            var count = MacObjC.SendForUnsigned(preferred, MacObjC.Selector("count"));
            for (nuint index = 0; index < count; index++)
            {
                var entry = MacObjC.Send(preferred, MacObjC.Selector("objectAtIndex:"), (nint)index);
                var tag = Marshal.PtrToStringUTF8(MacObjC.Send(entry, MacObjC.Selector("UTF8String")));
                if (!string.IsNullOrEmpty(tag))
                {
                    languages.Add(tag);
                }
            }
        }
        finally
        {
            MacObjC.PopPool(pool);
        }

        return languages;
    }
}
