using System.Runtime.InteropServices;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The Objective-C runtime and Quartz calls the macOS integration makes. Each Send overload fixes
/// one call shape of the variadic objc_msgSend; arguments and results must match the selector's
/// native signature. Only called on macOS.
/// </summary>
internal static class MacObjC
{
    private const string ObjectiveC = "/usr/lib/libobjc.A.dylib";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>[NSApplication sharedApplication].</summary>
    internal static nint Application => Send(Class("NSApplication"), Selector("sharedApplication"));

    /// <summary>The class of that name, or 0 when no loaded image defines it.</summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_getClass")]
    internal static extern nint Class(string name);

    [DllImport(ObjectiveC, EntryPoint = "sel_registerName")]
    internal static extern nint Selector(string name);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    internal static extern nint Send(nint receiver, nint selector);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    internal static extern nint Send(nint receiver, nint selector, nint argument);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    internal static extern nint Send(nint receiver, nint selector, nint first, nint second);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    internal static extern nint Send(nint receiver, nint selector, nint first, nint second, nint third);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool SendForBool(nint receiver, nint selector);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool SendForBool(nint receiver, nint selector, nint argument);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool SendForBool(nint receiver, nint selector, nint first, nint second, nint third);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    internal static extern nuint SendForUnsigned(nint receiver, nint selector);

    /// <summary>For selectors that take one unsigned (NSUInteger) argument.</summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    internal static extern void SendUnsigned(nint receiver, nint selector, nuint argument);

    /// <summary>Autoreleased objects made until the matching <see cref="PopPool"/> are freed there.</summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_autoreleasePoolPush")]
    internal static extern nint PushPool();

    [DllImport(ObjectiveC, EntryPoint = "objc_autoreleasePoolPop")]
    internal static extern void PopPool(nint pool);

    /// <summary>An autoreleased NSString holding <paramref name="text"/>.</summary>
    internal static nint Text(string text) =>
        SendText(Class("NSString"), Selector("stringWithUTF8String:"), text);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static extern nint SendText(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    /// <summary>A Quartz key event the caller owns and must <see cref="Release"/>; 0 on failure.</summary>
    [DllImport(CoreGraphics, EntryPoint = "CGEventCreateKeyboardEvent")]
    internal static extern nint CreateKeyboardEvent(nint source, ushort keyCode, [MarshalAs(UnmanagedType.I1)] bool keyDown);

    [DllImport(CoreGraphics, EntryPoint = "CGEventSetFlags")]
    internal static extern void SetFlags(nint keyboardEvent, ulong flags);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    internal static extern void Release(nint value);
}
