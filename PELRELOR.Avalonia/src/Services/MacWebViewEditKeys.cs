using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// While focus is inside a native web view, Command+key edit chords do not reach the
/// application's edit commands. A local NSEvent monitor routes those chords to the same
/// edit commands the Edit menu runs.
/// </summary>
internal static class MacWebViewEditKeys
{
    /// <summary>
    /// NSEvent.ModifierFlags: the Shift, Control, Option and Command bits.
    /// </summary>
    private const ulong Shift = 1UL << 17;
    private const ulong Control = 1UL << 18;
    private const ulong Option = 1UL << 19;
    private const ulong Command = 1UL << 20;

    /// <summary>NSEventMaskKeyDown.</summary>
    private const nint KeyDownMask = 1 << 10;

    /// <summary>
    /// BLOCK_IS_GLOBAL: the runtime neither copies nor frees the block, and its
    /// retain/release calls are no-ops.
    /// </summary>
    private const int BlockIsGlobal = 1 << 28;

    /// <summary>
    /// The block carries exactly Block_layout's fields - isa, flags, reserved, invoke and
    /// descriptor - and the descriptor only reserved and size, without copy/dispose helpers.
    /// Invoke is called as (block, event) and its return value becomes the monitor's:
    /// a nil return consumes the event.
    /// </summary>
    private const int BlockSize = 32;
    private const int DescriptorSize = 16;

    /// <summary>
    /// Which edit command a key-down stands for, or null. Only Command (with or without
    /// Shift) qualifies, and the typed character is matched against the commands' keys.
    /// </summary>
    internal static MacEditCommand? CommandFor(ulong modifierFlags, string? characters, string? charactersIgnoringModifiers)
    {
        // Any Control or Option bit, or a missing Command bit, rules the chord out. Command+Shift
        // still qualifies.
        if ((modifierFlags & (Shift | Control | Option | Command)) != Command)
        {
            return null;
        }

        // Function and cursor keys arrive as private-use characters: only ASCII keys are
        // edit chords.
        if (string.IsNullOrEmpty(charactersIgnoringModifiers)
            || !charactersIgnoringModifiers.All(char.IsAscii))
        {
            return null;
        }

        // Dead keys and composing keys can leave characters empty.
        if (string.IsNullOrEmpty(characters))
        {
            return null;
        }

        // Shift selects a different row than the same key without it.
        var letter = characters.ToLowerInvariant();
        var shift = (modifierFlags & Shift) != 0;
        foreach (var item in MacEditMenu.Commands)
        {
            // Matching uses the typed character, so on a layout where Z is at code 16, Command
            // with the key typing "z" still maps to the Z command.
            if (item is MacEditCommand command && command.Shift == shift && letter == command.Key.ToString().ToLowerInvariant())
            {
                return command;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the menu command for a key-down while a native view holds the focus, and
    /// whether it did. Independent of AppKit so the rule can be tested on its own.
    /// </summary>
    internal static bool Take(ulong modifierFlags, string? characters, string? charactersIgnoringModifiers, IMacKeyRouting appKit)
    {
        ArgumentNullException.ThrowIfNull(appKit);

        var command = CommandFor(modifierFlags, characters, charactersIgnoringModifiers);
        // When Avalonia's own control holds focus, the event is returned so its normal handling
        // runs and the command does not fire twice.
        if (command is null || !appKit.IsNativeViewFirstResponder)
        {
            return false;
        }

        MacEditMenu.Run(command, appKit);
        return true;
    }

    /// <summary>
    /// Installs the key-down monitor. The block answers nil when <see cref="Take"/> handled
    /// the event and returns the event otherwise. The block and its invoke thunk live for the
    /// process.
    /// </summary>
    internal static void Start(bool isMacOS)
    {
        if (!isMacOS)
        {
            return;
        }

        var nsEvent = MacObjC.Class("NSEvent");
        // Any missing piece leaves the monitor uninstalled, and the web view then keeps its own
        // key handling.
        if (nsEvent == 0
            || !NativeLibrary.TryLoad("/usr/lib/libSystem.B.dylib", out var libsystem)
            || !NativeLibrary.TryGetExport(libsystem, "_NSConcreteGlobalBlock", out var globalBlock))
        {
            return;
        }

        // Deliberately never freed: the monitor keeps using the block and its descriptor.
        var block = Marshal.AllocHGlobal(BlockSize + DescriptorSize);
        Marshal.WriteIntPtr(block, 0, globalBlock);
        Marshal.WriteInt32(block, 8, BlockIsGlobal);
        // reserved
        Marshal.WriteInt32(block, 12, 0);
        Marshal.WriteIntPtr(block, 16, Marshal.GetFunctionPointerForDelegate(s_onKeyDown));
        // The descriptor pointer points at offset 32 within the same allocation.
        Marshal.WriteIntPtr(block, 24, block + 32);
        Marshal.WriteInt64(block, 32, 0);
        Marshal.WriteInt64(block, 40, BlockSize); // descriptor size: the block's own size

        var pool = MacObjC.PushPool();
        try
        {
            // Installation happens once; the returned monitor token is never removed, so the
            // monitor lasts for the process.
            MacObjC.Send(nsEvent, MacObjC.Selector("addLocalMonitorForEventsMatchingMask:handler:"), KeyDownMask, block);
        }
        finally
        {
            MacObjC.PopPool(pool);
        }
    }

    private static nint OnKeyDown(nint block, nint keyDown)
    {
        try
        {
            // UTF8String does not copy: marshalled before the event is answered.
            if (keyDown != 0 && Take(
                MacObjC.SendForUnsigned(keyDown, MacObjC.Selector("modifierFlags")),
                Text(keyDown, "characters"),
                Text(keyDown, "charactersIgnoringModifiers"),
                MacAppKitKeyRouting.Instance))
            {
                // Returning nil consumes the event, so the native view does not also act on the
                // chord.
                return 0;
            }
        }
        catch (Exception)
        {
        }

        return keyDown;
    }

    private static string? Text(nint keyDown, string property)
    {
        var value = MacObjC.Send(keyDown, MacObjC.Selector(property));
        // A nil NSString gives null, which CommandFor rejects.
        return value == 0 ? null : Marshal.PtrToStringUTF8(MacObjC.Send(value, MacObjC.Selector("UTF8String")));
    }

    /// <summary>Kept alive for the process: the block's invoke pointer targets it.</summary>
    private static readonly KeyDownHandler s_onKeyDown = OnKeyDown;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint KeyDownHandler(nint block, nint keyDown);
}
