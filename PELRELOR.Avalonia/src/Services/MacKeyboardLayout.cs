using Avalonia.Input;
using System.Runtime.InteropServices;

namespace PELRELOR.Avalonia.Services;

/// <summary>The standard US keyboard, as Carbon virtual key codes.</summary>
/// <remarks>
/// The table holds the letter keys and the punctuation keys of the US layout, with the extra
/// ISO and JIS keys. <see cref="AvaloniaKeyOf"/> asks the active layout first and falls back to
/// this table.
/// </remarks>
internal static class MacKeyboardLayout
{
    /// <summary>The letter and punctuation keys, with no number row, by their US key codes.</summary>
    private static readonly (ushort KeyCode, Key Key)[] WritingKeys =
    [
        (0x32, Key.OemTilde), (0x2A, Key.OemPipe), (0x21, Key.OemOpenBrackets),
        (0x1E, Key.OemCloseBrackets), (0x2B, Key.OemComma), (0x18, Key.OemPlus),
        (0x0A, Key.OemBackslash), (0x5E, Key.OemBackslash), (0x5D, Key.OemPipe),
        (0x00, Key.A), (0x0B, Key.B), (0x08, Key.C), (0x02, Key.D), (0x0E, Key.E),
        (0x03, Key.F), (0x05, Key.G), (0x04, Key.H), (0x22, Key.I), (0x26, Key.J),
        (0x28, Key.K), (0x25, Key.L), (0x2E, Key.M), (0x2D, Key.N), (0x1F, Key.O),
        (0x23, Key.P), (0x0C, Key.Q), (0x0F, Key.R), (0x01, Key.S), (0x11, Key.T),
        (0x20, Key.U), (0x09, Key.V), (0x0D, Key.W), (0x07, Key.X), (0x10, Key.Y),
        (0x06, Key.Z), (0x1B, Key.OemMinus), (0x2F, Key.OemPeriod),
        (0x27, Key.OemQuotes), (0x29, Key.OemSemicolon), (0x2C, Key.Oem2),
    ];

    /// <summary>The virtual key code of a key under the US layout, or <see cref="UnknownKeyCode"/>.</summary>
    internal static ushort UsKeyCode(Key key)
    {
        // Linear scan in table order, so a key listed twice yields its first code: OemPipe gives
        // 0x2A, never 0x5D, and OemBackslash gives 0x0A, never 0x5E.
        foreach ((var code, var candidate) in WritingKeys)
        {
            if (candidate == key)
            {
                return code;
            }
        }
        return UnknownKeyCode;
    }

    /// <summary>
    /// The Avalonia key for what a key code types under a layout, or the US key at that code
    /// when the layout types nothing Avalonia names.
    /// </summary>
    internal static Key AvaloniaKeyOf(ushort keyCode, bool shift, Func<ushort, bool, string> characters)
    {
        ArgumentNullException.ThrowIfNull(characters);
        var character = characters(keyCode, shift);
        // Only the first character is looked at; a null or empty result, or one Avalonia does not
        // name, falls through to the US table.
        if (character is not null && character.Length > 0 && KeyOfCharacter(character[0]) is { } key)
        {
            return key;
        }
        // Fallback keeps a key usable when the layout types a letter outside a to z, such as an
        // accented one.
        foreach ((var code, var candidate) in WritingKeys)
        {
            if (code == keyCode)
            {
                return candidate;
            }
        }
        // Number-row and other keys absent from the table end here.
        return Key.None;
    }

    /// <summary>
    /// The key code that types a key under a layout: the US code when it still types the key,
    /// else the first code in the table that does, else the US code.
    /// </summary>
    internal static ushort KeyCodeOf(Key key, bool shift, Func<ushort, bool, string> characters)
    {
        ArgumentNullException.ThrowIfNull(characters);
        // Trying the US code first keeps a key where it is on layouts that agree with US, even
        // when another code also types it.
        var us = UsKeyCode(key);
        if (us != UnknownKeyCode && AvaloniaKeyOf(us, shift, characters) == key)
        {
            return us;
        }
        // First match wins, so the table order decides between two codes typing the same key.
        foreach (var code in WritingKeys)
        {
            if (AvaloniaKeyOf(code.KeyCode, shift, characters) == key)
            {
                return code.KeyCode;
            }
        }
        // May be UnknownKeyCode when the key is neither in the table nor typed by any code.
        return us;
    }

    /// <summary>The key Avalonia names a character after, or none.</summary>
    private static Key? KeyOfCharacter(char character) => character switch
    {
        >= 'a' and <= 'z' => Key.A + (character - 'a'),
        >= 'A' and <= 'Z' => Key.A + (character - 'A'),
        '_' or '-' => Key.OemMinus,
        ':' or ';' => Key.OemSemicolon,
        '+' or '=' => Key.OemPlus,
        ',' or '<' => Key.OemComma,
        '.' or '>' => Key.OemPeriod,
        '/' or '?' => Key.Oem2,
        '\'' or '"' => Key.OemQuotes,
        '[' or '{' => Key.OemOpenBrackets,
        '\\' or '|' => Key.OemPipe,
        ']' or '}' => Key.OemCloseBrackets,
        '`' or '~' => Key.OemTilde,
        _ => null,
    };

    /// <summary>The key code returned for a key the table does not hold.</summary>
    private const ushort UnknownKeyCode = ushort.MaxValue;
}
