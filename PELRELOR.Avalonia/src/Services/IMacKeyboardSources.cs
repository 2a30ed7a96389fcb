/*
 * Declares keyboard-source lookups: the current source id with a layout flag, the characters for a
 * key code with or without shift, and installed layouts by id.
 */
namespace PELRELOR.Avalonia.Services;

internal interface IMacKeyboardSources
{
    (string? Id, bool HasLayout) Current { get; }
    string? CurrentCharacters(ushort keyCode, bool shift);
    MacInstalledLayout? Installed(string id);
}
