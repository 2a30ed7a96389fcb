/*
 * Drives AppKit from managed code by sending Objective-C messages through the runtime's
 * objc_msgSend, looking up classes and selectors by name on each call. The four window commands
 * send a standard action to the shared NSApplication with a nil sender.
 * KeepOwnFullScreenMenuItemOnly registers one defaults entry holding false, inside an autorelease
 * pool that is popped on every path. Every entry point returns at once when not running on macOS.
 */
using System.Runtime.InteropServices;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Requests presentation using the application's existing AppKit delegate and responder chain
/// instead of constructing or replacing that integration.
/// </summary>
public interface IMacApplicationCommands
{
    void ShowAbout();
    void Hide();
    void HideOthers();
    void ShowAll();
    void KeepOwnFullScreenMenuItemOnly();
}

internal sealed class MacApplicationCommands : IMacApplicationCommands
{
    /// <summary>
    /// Every import below binds to this Objective-C runtime library.
    /// </summary>
    private const string ObjectiveC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Registered as false, so AppKit does not add its own Enter Full Screen item.
    /// </summary>
    internal const string FullScreenMenuItemDefault = "NSFullScreenMenuItemEverywhere";

    /// <summary>
    /// The class keeps no state, so one shared instance serves every caller.
    /// </summary>
    internal static MacApplicationCommands Instance { get; } = new();

    [DllImport(ObjectiveC, EntryPoint = "objc_getClass")]
    private static extern nint GetClass(string name);

    [DllImport(ObjectiveC, EntryPoint = "sel_registerName")]
    private static extern nint GetSelector(string name);

    /// <summary>
    /// objc_msgSend is imported under several signatures because its arguments follow the message
    /// sent; each overload must match the parameter types of the method it targets.
    /// </summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static extern void Send(nint receiver, nint selector, nint sender);

    /// <summary>
    /// Marshals the string as UTF-8 to match what stringWithUTF8String: expects.
    /// </summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static extern nint SendText(
        nint receiver,
        nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text);

    /// <summary>
    /// One-byte marshaling matches an Objective-C BOOL argument.
    /// </summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static extern nint SendFlag(
        nint receiver,
        nint selector,
        [MarshalAs(UnmanagedType.I1)] bool flag);

    /// <summary>
    /// The arguments are passed in selector order, so for dictionaryWithObject:forKey: the object
    /// comes before the key.
    /// </summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint first, nint second);

    /// <summary>
    /// The convenience constructors used below return autoreleased objects, which this pool
    /// releases when popped.
    /// </summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint PushAutoreleasePool();

    [DllImport(ObjectiveC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void PopAutoreleasePool(nint pool);

    /// <summary>
    /// Each action goes to the shared application with a nil sender.
    /// </summary>
    public void ShowAbout() => SendToApplication("orderFrontStandardAboutPanel:");
    public void Hide() => SendToApplication("hide:");
    public void HideOthers() => SendToApplication("hideOtherApplications:");
    public void ShowAll() => SendToApplication("unhideAllApplications:");

    /// <summary>
    /// Suppresses AppKit's injected Enter Full Screen item while retaining PELRELOR's own Full Screen
    /// item. The application defaults are process-local and take effect before
    /// the next main menu setup.
    /// </summary>
    public void KeepOwnFullScreenMenuItemOnly()
    {
        if (!OperatingSystem.IsMacOS()) return;

        var pool = PushAutoreleasePool();
        try
        {
            var defaults = Send(GetClass("NSUserDefaults"), GetSelector("standardUserDefaults"));
            var key = SendText(
                GetClass("NSString"),
                GetSelector("stringWithUTF8String:"),
                FullScreenMenuItemDefault);
            var value = SendFlag(GetClass("NSNumber"), GetSelector("numberWithBool:"), false);
            // If any lookup yields nil, nothing is registered; the finally block still pops the
            // pool.
            if (defaults == nint.Zero || key == nint.Zero || value == nint.Zero) return;

            var overrides = Send(
                GetClass("NSDictionary"),
                GetSelector("dictionaryWithObject:forKey:"),
                value,
                key);
            // registerDefaults: writes to the registration domain, which has the lowest priority,
            // so a value set explicitly in another domain still wins.
            if (overrides != nint.Zero) Send(defaults, GetSelector("registerDefaults:"), overrides);
        }
        finally { PopAutoreleasePool(pool); }
    }

    private static void SendToApplication(string action)
    {
        if (!OperatingSystem.IsMacOS()) return;

        var application = Send(GetClass("NSApplication"), GetSelector("sharedApplication"));
        // nint.Zero is passed as the nil sender argument of the action.
        if (application != nint.Zero) Send(application, GetSelector(action), nint.Zero);
    }
}
