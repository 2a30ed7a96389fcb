using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using Avalonia.Input;
using PELRELOR.Platform.Desktop;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Checks the macOS key codes resolved for the letters Z, X, C, V and A against what the
/// keyboard layouts themselves report, for the current input source and for the German and
/// French layouts.
///
/// Requested through an environment variable. The report is written to a file under the
/// application data root, or to standard error when that file cannot be written.
/// </summary>
internal static class MacKeyboardSelfTest
{
    internal const string RequestVariable = "PELRELOR_SELFTEST_KEYBOARD";
    internal const string ResultFileName = "selftest-keyboard.txt";

    internal static readonly Key[] Letters = [Key.Z, Key.X, Key.C, Key.V, Key.A];

    /// <summary>
    /// Key codes are positional ANSI codes: the same physical key keeps its code on every layout,
    /// so Z moves from 6 to 16 on German and to 13 on French.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<Key, ushort>> Expected =
        new Dictionary<string, IReadOnlyDictionary<Key, ushort>>()
        {
            ["US"] = new Dictionary<Key, ushort>
            {
                [Key.Z] = 6, [Key.X] = 7, [Key.C] = 8, [Key.V] = 9, [Key.A] = 0,
            },
            ["German"] = new Dictionary<Key, ushort>
            {
                [Key.Z] = 16, [Key.X] = 7, [Key.C] = 8, [Key.V] = 9, [Key.A] = 0,
            },
            ["French"] = new Dictionary<Key, ushort>
            {
                [Key.Z] = 13, [Key.X] = 7, [Key.C] = 8, [Key.V] = 9, [Key.A] = 12,
            },
        };

    /// <summary>The layouts checked besides the current one, with the identifiers macOS ships them under.</summary>
    internal static readonly (string Layout, string Id)[] Installed =
    [
        ("German", "com.apple.keylayout.German"),
        ("French", "com.apple.keylayout.French"),
    ];

    private static readonly string[] UsLayouts = ["com.apple.keylayout.US", "com.apple.keylayout.ABC"];

    /// <summary>Ansi Z, Ansi Y, Ansi A, Ansi Q: where the three layouts visibly diverge.</summary>
    internal static readonly ushort[] Shown = [6, 16, 0, 12];

    /// <summary>What each layout types on exactly those keys.</summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<ushort, string>> ExpectedCharacters =
        new Dictionary<string, IReadOnlyDictionary<ushort, string>>()
        {
            ["US"] = new Dictionary<ushort, string>
            {
                [6] = "z", [16] = "y", [0] = "a", [12] = "q",
            },
            ["German"] = new Dictionary<ushort, string>
            {
                [6] = "y", [16] = "z", [0] = "a", [12] = "q",
            },
            ["French"] = new Dictionary<ushort, string>
            {
                [6] = "w", [16] = "y", [0] = "q", [12] = "a",
            },
        };

    /// <summary>Whether the environment requests the self-test.</summary>
    internal static bool IsRequested(Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        // Only the exact string "1" counts. "true", " 1" and the empty string do not.
        return string.Equals(getEnvironmentVariable(RequestVariable), "1", StringComparison.Ordinal);
    }

    /// <summary>
    /// The self-test's exit code when it is requested on macOS, otherwise null: the caller
    /// then continues its normal start.
    /// </summary>
    internal static int? RunIfRequested(bool isMacOS, Func<string, string?> getEnvironmentVariable, Func<int> run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // run is invoked only when both conditions hold, so a normal start never touches native
        // keyboard code.
        return isMacOS && IsRequested(getEnvironmentVariable) ? run() : null;
    }

    [SupportedOSPlatform("macos")]
    internal static int Run()
    {
        (bool Passed, string Text) result;
        try
        {
            result = Run(new MacTisKeyboardSources());
        }
        catch (Exception exception)
        {
            // A setup failure still produces a report and a failing exit code, and it never throws
            // out of the test.
            result = (false, $"result FAIL setup: {exception.GetType().Name}: {exception.Message}\n");
        }

        string? root = null;
        try
        {
            // A failed root lookup leaves root null, so Report falls back to standard error.
            root = new DesktopStoragePaths().AppDataRoot;
        }
        catch (Exception)
        {
        }

        return Report(root, result.Passed, result.Text) ? 0 : 1;
    }

    internal static bool Report(string? root, bool passed, string text)
    {
        var written = false;
        if (root is not null)
        {
            try
            {
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, ResultFileName), text);
                written = true;
            }
            catch (Exception)
            {
            }
        }

        if (!written)
        {
            // An unwritten report still reaches standard error, and the run counts as failed.
            try { Console.Error.Write("Keyboard self-test (selftest-keyboard.txt not written):\n" + text); } catch (Exception) { }
        }

        // The test passes only when it passed and its report was stored, so exit code 0 always
        // means a file exists.
        return passed && written;
    }

    /// <summary>
    /// The resolved key codes, checked against the current input source and the installed
    /// layouts. The tuple is (succeeded, report).
    /// </summary>
    internal static (bool Passed, string Text) Run(IMacKeyboardSources keyboard)
    {
        ArgumentNullException.ThrowIfNull(keyboard);
        var text = new StringBuilder();
        var passed = true;

        var (current, hasLayout) = keyboard.Current;
        text.Append("input-source ").Append(current ?? "unreadable").Append('\n');
        if (current is null)
        {
            text.Append("current unreadable FAIL (TISCopyCurrentKeyboardInputSource or kTISPropertyInputSourceID gave nothing)\n");
            passed = false;
        }
        else if (!hasLayout && TableLayoutOf(current) is not null)
        {
            text.Append("current ").Append(current).Append(" layout=none FAIL (the input source has no key layout data)\n");
            passed = false;
        }
        else
        {
            text.Append("current ").Append(current).Append(hasLayout ? " layout=read" : " layout=none");
            Describe(text, keyboard.CurrentCharacters, hasLayout);
            // &= keeps a single earlier failure from being cleared by a later success.
            passed &= Check(text, ExpectedFor(current, hasLayout), keyboard.CurrentCharacters, hasLayout);
        }

        foreach (var (layout, id) in Installed)
        {
            text.Append(layout).Append(' ').Append(id);
            var installed = keyboard.Installed(id);
            if (installed is null)
            {
                text.Append(" not-installed FAIL (TISCreateInputSourceList found no such input source)\n");
                passed = false;
                continue;
            }

            var characters = installed.Characters;
            if (characters is null)
            {
                text.Append(" layout=none FAIL (the input source has no key layout data)\n");
                passed = false;
                continue;
            }

            text.Append(" layout=read");
            // An installed layout that reached this point has data, so its characters are always
            // read and checked.
            Describe(text, characters, hasLayout: true);
            passed &= Check(text, layout, characters, read: true);
        }

        text.Append(passed ? "result OK\n" : "result FAIL\n");
        return (passed, text.ToString());
    }

    /// <summary>
    /// The layout an input source is checked against: the known layout for a known
    /// identifier, US for an unknown one without layout data, and none otherwise.
    /// </summary>
    internal static string? ExpectedFor(string? id, bool hasLayout)
    {
        if (id is null)
        {
            return null;
        }

        var table = TableLayoutOf(id);
        // For example, "com.apple.keylayout.German" gives German. An unknown identifier with
        // layout data gives null, which is reported as INFO and counts as a pass.
        return table ?? (hasLayout ? null : "US");
    }

    private static string? TableLayoutOf(string id)
    {
        if (UsLayouts.Contains(id, StringComparer.Ordinal))
        {
            return "US";
        }

        foreach (var (layout, layoutId) in Installed)
        {
            if (string.Equals(id, layoutId, StringComparison.Ordinal))
            {
                return layout;
            }
        }

        return null;
    }

    /// <summary>
    /// The key codes resolved for the probe's letters, in the order <see cref="Letters"/>
    /// names them.
    /// </summary>
    internal static IReadOnlyList<ushort> KeyCodes(Func<ushort, bool, string> characters) =>
        Letters.Select(letter => MacKeyboardLayout.KeyCodeOf(letter, shift: false, characters)).ToArray();

    private static void Describe(StringBuilder text, Func<ushort, bool, string> characters, bool hasLayout)
    {
        if (!hasLayout)
        {
            return;
        }

        foreach (var code in Shown)
        {
            text.Append($" 0x{code:X2}=\"{Printable(characters(code, false))}\"");
        }
    }

    private static bool Check(
        StringBuilder text, string? expectedName, Func<ushort, bool, string> characters, bool read)
    {
        var codes = KeyCodes(characters);
        // With no expected layout, the codes are still listed but nothing is compared.
        var expected = expectedName is null ? null : Expected[expectedName];
        var problems = new List<string>();

        for (var index = 0; index < Letters.Length; index++)
        {
            var letter = Letters[index];
            text.Append($" {Name(letter)}=0x{codes[index]:X2}");
            if (expected is not null && codes[index] != expected[letter])
            {
                problems.Add($"{Name(letter)} is 0x{codes[index]:X2}, expected 0x{expected[letter]:X2}");
            }
        }

        // Characters are compared only when layout data was read; without it, the callback has
        // nothing real to report.
        if (read && expectedName is not null)
        {
            var typed = ExpectedCharacters[expectedName];
            foreach (var code in Shown)
            {
                var actual = characters(code, false);
                if (!string.Equals(actual, typed[code], StringComparison.Ordinal))
                {
                    problems.Add($"0x{code:X2} types \"{Printable(actual)}\", expected \"{typed[code]}\"");
                }
            }
        }

        if (expectedName is null)
        {
            text.Append(" expected=none INFO\n");
            return true;
        }

        text.Append(" expected=").Append(expectedName);
        text.Append(problems.Count == 0 ? " OK\n" : " FAIL (" + string.Join("; ", problems) + ")\n");
        return problems.Count == 0;
    }

    private static string Name(Key letter) => letter.ToString().ToLowerInvariant();

    /// <summary>
    /// The characters as they appear in the report: control characters, quotes and
    /// backslashes are escaped, and a missing answer reads "?".
    /// </summary>
    private static string Printable(string characters)
    {
        // Guards against a callback that returns null despite its non-nullable signature.
        if (characters is null)
        {
            return "?";
        }

        return characters.Length == 0
            ? ""
            : string.Concat(characters.Select(
                character => char.IsControl(character) || character is '"' or '\\'
                    ? $"\\u{(int)character:X4}"
                    : character.ToString()));
    }
}
