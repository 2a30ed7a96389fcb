/*
 * Adapts MacCarbonKeyboard's input-source queries to IMacKeyboardSources: the current source's
 * identifier, layout flag and typed characters pass straight through, while an installed source
 * becomes a MacInstalledLayout whose character lookup is bound to that source's own layout.
 */
using System;
using PELRELOR.Platform.Desktop;

namespace PELRELOR.Avalonia.Services;

/// <summary>The keyboard input sources as the Text Input Sources services report them.</summary>
internal sealed class MacTisKeyboardSources : IMacKeyboardSources
{
    public (string? Id, bool HasLayout) Current => MacCarbonKeyboard.CurrentInputSource();

    public string CurrentCharacters(ushort keyCode, bool shift) => MacCarbonKeyboard.Characters(keyCode, shift);

    public MacInstalledLayout? Installed(string id)
    {
        var (found, layout) = MacCarbonKeyboard.InstalledLayout(id);
        // An identifier with no matching input source yields null, which the self-test reports as
        // not-installed.
        if (!found)
        {
            return null;
        }

        // A found source without layout data keeps null Characters, so the self-test reports
        // layout=none instead of calling it.
        Func<ushort, bool, string>? characters = layout is null
            ? null
            : (code, shift) => MacCarbonKeyboard.Characters(layout, code, shift);
        return new MacInstalledLayout(id, characters);
    }
}
