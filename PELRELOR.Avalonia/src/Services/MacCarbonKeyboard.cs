/*
 * Turns a Mac virtual key code into the characters it types under a keyboard layout, by calling
 * the text-input-source functions and UCKeyTranslate through addresses looked up at run time. The
 * Functions property resolves those addresses once and caches them in a Carbon record that every
 * entry point shares. The layout comes either from the caller as raw bytes, from the current input
 * source, or from an installed source found by ID in InstalledLayout. Each entry point returns an
 * empty result off macOS, when a required export is absent, or when a library or entry point fails
 * to load.
 */
using System.Runtime.InteropServices;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// What a physical key is under the keyboard layout the user has switched to.
/// <para/>
/// Only meaningful on macOS. Elsewhere every method returns nothing rather than throwing.
/// </summary>
internal static class MacCarbonKeyboard
{
    /// <summary>Carbon and its component frameworks, searched in order for an export.</summary>
    private static readonly string[] Frameworks =
    [
        "/System/Library/Frameworks/Carbon.framework/Carbon",
        "/System/Library/Frameworks/Carbon.framework/Frameworks/HIToolbox.framework/HIToolbox",
        "/System/Library/Frameworks/CoreServices.framework/CoreServices",
        "/System/Library/Frameworks/CoreServices.framework/Frameworks/CarbonCore.framework/CarbonCore",
    ];

    /// <summary>
    /// CFData, CFArray and CFString accessors and CFRelease are bound directly with DllImport; the
    /// Carbon functions are instead reached through Export.
    /// </summary>
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// These delegates are called through pointers from Export, so a missing symbol makes Functions
    /// return null instead of throwing at call time.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CopyInputSource();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CreateInputSourceList(nint properties, byte includeAllInstalled);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetInputSourceProperty(nint source, nint key);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte GetKeyboardType();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int KeyTranslate(
        nint layout,
        ushort keyCode,
        ushort keyAction,
        uint modifierKeyState,
        uint keyboardType,
        uint keyTranslateOptions,
        ref uint deadKeyState,
        nuint maxStringLength,
        out nuint actualStringLength,
        [Out] ushort[] unicodeString);

    /// <summary>
    /// The key-down action passed as UCKeyTranslate's keyAction argument.
    /// </summary>
    private const ushort KeyActionDown = 0;

    /// <summary>
    /// The Shift bit in the modifier byte that UCKeyTranslate takes.
    /// </summary>
    private const uint ShiftKeyState = 0x2;
    private const ushort Space = 0x31;

    /// <summary>
    /// Holds the resolved functions, or stays null after a failed lookup.
    /// </summary>
    private static Carbon? s_carbon;
    /// <summary>
    /// Set once the lookup has run, so a failed lookup is remembered and not tried again.
    /// </summary>
    private static bool s_looked;

    /// <summary>
    /// Laid out to match CFRange: a start and a length, each a signed pointer-sized index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TextRange
    {
        public nint Location;
        public nint Length;
    }

    [DllImport(CoreFoundation, EntryPoint = "CFDataGetBytePtr")]
    private static extern nint DataBytes(nint data);

    [DllImport(CoreFoundation, EntryPoint = "CFDataGetLength")]
    private static extern nint DataLength(nint data);

    [DllImport(CoreFoundation, EntryPoint = "CFArrayGetCount")]
    private static extern nint ArrayCount(nint array);

    [DllImport(CoreFoundation, EntryPoint = "CFArrayGetValueAtIndex")]
    private static extern nint ArrayItem(nint array, nint index);

    [DllImport(CoreFoundation, EntryPoint = "CFStringGetLength")]
    private static extern nint TextLength(nint text);

    [DllImport(CoreFoundation, EntryPoint = "CFStringGetCharacters")]
    private static extern void TextCharacters(nint text, TextRange range, [Out] ushort[] buffer);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void Release(nint value);

    /// <summary>The address Carbon exports under a name, or none when no loaded framework has it.</summary>
    private static nint Export(string name)
    {
        // Frameworks are tried in listed order, and the first framework that exports the name
        // wins.
        foreach (var framework in Frameworks)
        {
            if (NativeLibrary.TryLoad(framework, out var handle) &&
                NativeLibrary.TryGetExport(handle, name, out var address) &&
                address != 0)
            {
                return address;
            }
        }
        // Zero stands for "not found" and is what every caller checks for.
        return 0;
    }

    private static Carbon? Functions
    {
        get
        {
            if (s_looked)
            {
                return s_carbon;
            }
            // This is set before the lookups run, so a lookup that fails still ends the search for
            // good.
            s_looked = true;

            var copy = Export("TISCopyCurrentKeyboardInputSource");
            var property = Export("TISGetInputSourceProperty");
            var translate = Export("UCKeyTranslate");
            var keyboardType = Export("LMGetKbdType");
            var list = Export("TISCreateInputSourceList");

            // These two are exported string variables: the export is the variable's address,
            // so the string is read out of that address.
            var layoutDataKey = Export("kTISPropertyUnicodeKeyLayoutData");
            var layoutData = layoutDataKey == 0 ? 0 : Marshal.ReadIntPtr(layoutDataKey);

            var sourceIdKey = Export("kTISPropertyInputSourceID");
            var sourceId = sourceIdKey == 0 ? 0 : Marshal.ReadIntPtr(sourceIdKey);

            // The current-source copy, property, translate and layout-data key are required; the
            // keyboard type and list functions and the source ID key are optional and may stay
            // unset.
            if (copy == 0 || property == 0 || translate == 0 || layoutData == 0)
            {
                return null;
            }

            s_carbon = new Carbon(
                Copy: Marshal.GetDelegateForFunctionPointer<CopyInputSource>(copy),
                Property: Marshal.GetDelegateForFunctionPointer<GetInputSourceProperty>(property),
                KeyboardType: keyboardType == 0 ? null : Marshal.GetDelegateForFunctionPointer<GetKeyboardType>(keyboardType),
                Translate: Marshal.GetDelegateForFunctionPointer<KeyTranslate>(translate),
                LayoutDataKey: layoutData,
                List: list == 0 ? null : Marshal.GetDelegateForFunctionPointer<CreateInputSourceList>(list),
                SourceIdKey: sourceId);
            return s_carbon;
        }
    }

    /// <summary>
    /// The nullable members and a zero SourceIdKey mark the optional exports; each caller checks
    /// these before using them.
    /// </summary>
    private sealed record Carbon(
        CopyInputSource Copy,
        GetInputSourceProperty Property,
        GetKeyboardType? KeyboardType,
        KeyTranslate Translate,
        nint LayoutDataKey,
        CreateInputSourceList? List,
        nint SourceIdKey);

    /// <summary>
    /// What a key types under a Unicode key layout, with or without Shift.
    /// </summary>
    /// <remarks>
    /// A dead key types nothing by itself; translating Space after it gives its own character.
    /// </remarks>
    private static string Translate(Carbon carbon, nint layout, ushort keyCode, bool shift)
    {
        // Without LMGetKbdType, zero is passed as the keyboard type.
        var type = carbon.KeyboardType?.Invoke() ?? 0;
        uint dead = 0;
        // UCKeyTranslate is told the buffer holds four UTF-16 units, so longer output is cut off.
        var buffer = new ushort[4];

        var status = carbon.Translate(
            layout, keyCode, KeyActionDown,
            shift ? ShiftKeyState : 0u,
            type, 0, ref dead,
            (nuint)buffer.Length, out var length, buffer);
        // A nonzero status is a failed translation and yields an empty string, not null. Null is
        // kept for the cases where translation is unavailable at all.
        if (status != 0)
        {
            return string.Empty;
        }

        // The dead-key state from the first call carries into this call. For a dead accent key,
        // the first call writes nothing and sets the state, and then Space typed after it returns
        // the accent by itself.
        if (dead != 0 && carbon.Translate(
            layout, Space, KeyActionDown, 0, type, 0, ref dead,
            (nuint)buffer.Length, out length, buffer) != 0)
        {
            return string.Empty;
        }

        // The reported length is capped at the buffer size before any units are copied.
        var count = (int)Math.Min(length, (nuint)buffer.Length);
        var characters = new char[count];
        for (var i = 0; i < count; i++)
        {
            characters[i] = (char)buffer[i];
        }
        return new string(characters);
    }

    internal static string? Characters(byte[] layout, ushort keyCode, bool shift)
    {
        // A null layout throws even off macOS, because this check runs before the platform test.
        ArgumentNullException.ThrowIfNull(layout);
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        try
        {
            if (Functions is not { } carbon)
            {
                return null;
            }
            // The array is pinned so the collector cannot move it while native code reads through
            // its address, and it is freed in the finally block.
            var pinned = GCHandle.Alloc(layout, GCHandleType.Pinned);
            try
            {
                return Translate(carbon, pinned.AddrOfPinnedObject(), keyCode, shift);
            }
            finally
            {
                pinned.Free();
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// What a key types under the current input source; null off macOS or when the source has no
    /// key layout data.
    /// </summary>
    internal static string? Characters(ushort keyCode, bool shift)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        try
        {
            if (Functions is not { } carbon)
            {
                return null;
            }
            // The copied source is an owned reference, and it is released in the finally block.
            var source = carbon.Copy();
            if (source == 0)
            {
                return null;
            }
            try
            {
                // The layout data belongs to the source, which is released only after translating.
                var data = carbon.Property(source, carbon.LayoutDataKey);
                // DataBytes points into the source's own data, so it is used only inside this try
                // block, before the source is released.
                return data == 0 ? null : Translate(carbon, DataBytes(data), keyCode, shift);
            }
            finally
            {
                Release(source);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether an input source with this ID is installed, and a copy of its key layout data when it
    /// has any.
    /// </summary>
    internal static (bool Found, byte[]? Layout) InstalledLayout(string id)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return (false, null);
        }
        try
        {
            // Listing and identifying sources needs the optional list export and source ID key.
            if (Functions is not { List: { } list } carbon || carbon.SourceIdKey == 0)
            {
                return (false, null);
            }
            // No filter properties: every installed source is listed.
            var sources = list(0, 1);
            if (sources == 0)
            {
                return (false, null);
            }
            try
            {
                // The item count is read once, and the array does not change while it is held.
                for (nint index = 0, count = ArrayCount(sources); index < count; index++)
                {
                    var source = ArrayItem(sources, index);
                    // The property value is a borrowed string that Text copies, so it is not
                    // released here. When several sources share an ID, the first one listed wins.
                    if (Text(carbon.Property(source, carbon.SourceIdKey)) != id)
                    {
                        continue;
                    }
                    var data = carbon.Property(source, carbon.LayoutDataKey);
                    if (data == 0)
                    {
                        // A source with this ID exists but carries no Unicode key layout, so it is
                        // reported as found with no layout.
                        return (true, null);
                    }
                    // Copied out, because the data is owned by the list released below.
                    var layout = new byte[DataLength(data)];
                    Marshal.Copy(DataBytes(data), layout, 0, layout.Length);
                    return (true, layout);
                }
                // No source matched the ID.
                return (false, null);
            }
            finally
            {
                Release(sources);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Returns null for a null reference and an empty string for a zero length. Otherwise it copies
    /// the string's UTF-16 units one by one, so surrogate pairs pass through unchanged.
    /// </summary>
    private static string? Text(nint text)
    {
        if (text == 0)
        {
            return null;
        }
        var length = TextLength(text);
        if (length <= 0)
        {
            return string.Empty;
        }
        var buffer = new ushort[length];
        // The range covers the whole string, from the start to its full length.
        TextCharacters(text, new TextRange { Location = 0, Length = length }, buffer);
        var characters = new char[buffer.Length];
        for (var i = 0; i < buffer.Length; i++)
        {
            characters[i] = (char)buffer[i];
        }
        return new string(characters);
    }

    internal static (string? Id, bool HasLayout) CurrentInputSource()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return (null, false);
        }
        try
        {
            if (Functions is not { } carbon)
            {
                return (null, false);
            }
            var source = carbon.Copy();
            if (source == 0)
            {
                return (null, false);
            }
            try
            {
                // The ID is null when the source ID key could not be resolved, even if a source
                // exists.
                var id = carbon.SourceIdKey == 0
                    ? null
                    : Text(carbon.Property(source, carbon.SourceIdKey));
                // HasLayout reports only whether layout data is present; the data itself is not
                // read.
                return (id, carbon.Property(source, carbon.LayoutDataKey) != 0);
            }
            finally
            {
                Release(source);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (null, false);
        }
    }
}
