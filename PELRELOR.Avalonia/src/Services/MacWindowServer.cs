using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// AppKit's window tree, reached through the handles Avalonia already owns: parenting a
/// window is two Objective-C calls, and the same calls tear the relationship down.
///
/// A native full-screen Space is defined by the window that created it, so a window drawn
/// over one exists only on that Space unless its collection behavior opts in.
/// <see cref="AllowFullScreenSpace"/> marks a window as an auxiliary window of full-screen
/// Spaces; <see cref="RestoreCollectionBehavior"/> puts the previous behavior back.
/// </summary>
internal sealed partial class MacWindowServer : IMacWindowServer
{
    /// <summary>
    /// One shared instance; the type holds no state of its own, only native calls.
    /// </summary>
    internal static MacWindowServer Instance { get; } = new();

    private const string ObjectiveC = "/usr/lib/libobjc.A.dylib";

    /// <summary>NSWindowAbove: the child is ordered above its parent.</summary>
    private const nint Above = 1;

    /// <summary>
    /// Bits of NSWindowCollectionBehavior. Primary and None conflict with Auxiliary, so they are
    /// cleared before Auxiliary is set.
    /// </summary>
    private const nuint FullScreenPrimary = 1U << 7;
    private const nuint FullScreenAuxiliary = 1U << 8;
    private const nuint FullScreenNone = 1U << 9;

    public nint WindowOf(TopLevel window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!OperatingSystem.IsMacOS())
        {
            return 0;
        }

        IPlatformHandle? handle = window.TryGetPlatformHandle();
        // Only an AppKit handle is used. The typed NSWindow is preferred when it is nonzero;
        // otherwise the raw handle stands in. Any other descriptor, or no handle, gives 0, which
        // every other method treats as "no window".
        return handle?.HandleDescriptor == "NSWindow"
            ? (handle as IMacOSTopLevelPlatformHandle)?.NSWindow is { } native && native != 0
                ? native
                : handle.Handle
            : 0;
    }

    /// <summary>
    /// Returns the behavior to hand back to RestoreCollectionBehavior, or null when nothing was
    /// changed, so a caller restores only what it altered.
    /// </summary>
    public nuint? AllowFullScreenSpace(nint window)
    {
        if (!OperatingSystem.IsMacOS() || window == 0)
        {
            return null;
        }

        nuint previous = SendUnsigned(window, Selector("collectionBehavior"));
        // For example, previous = Primary (0x80) gives (0x80 & ~0x280) | 0x100 = 0x100.
        nuint behavior = (previous & ~(FullScreenPrimary | FullScreenNone)) | FullScreenAuxiliary;
        if (behavior == previous)
        {
            return null;
        }

        Send(window, Selector("setCollectionBehavior:"), behavior);
        return previous;
    }

    public void RestoreCollectionBehavior(nint window, nuint behavior)
    {
        if (!OperatingSystem.IsMacOS() || window == 0)
        {
            return;
        }

        Send(window, Selector("setCollectionBehavior:"), behavior);
    }

    /// <summary>
    /// Parenting alone hides a child created after its parent is already on a full-screen
    /// Space: the child keeps the Space it was created on. So the child's collection
    /// behavior first makes it an auxiliary window of full-screen Spaces.
    ///
    /// The child is ordered only when it is not already visible, so an attached window that
    /// is already shown is not raised again.
    /// </summary>
    public void Attach(nint parent, nint child)
    {
        if (!OperatingSystem.IsMacOS() || parent == 0 || child == 0 || parent == child)
        {
            return;
        }

        // The child already owns the parent, and adding it as a child would form a cycle.
        if (SendPointer(parent, Selector("parentWindow")) == child)
        {
            return;
        }

        AllowFullScreenSpace(child);
        // addChildWindow is skipped when the link already exists, so repeated Attach calls do not
        // order the child again.
        if (SendPointer(child, Selector("parentWindow")) != parent)
        {
            Send(parent, Selector("addChildWindow:ordered:"), child, Above);
        }

        // Ordered only when the parent is shown; ordering against a hidden parent would bring the
        // child up alone.
        if (!SendBool(child, Selector("isVisible")) && SendBool(parent, Selector("isVisible")))
        {
            Send(child, Selector("orderWindow:relativeTo:"), Above, SendPointer(parent, Selector("windowNumber")));
        }
    }

    public void Detach(nint parent, nint child)
    {
        if (!OperatingSystem.IsMacOS() || parent == 0 || child == 0)
        {
            return;
        }

        // Only a child of this parent is removed from it.
        if (SendPointer(child, Selector("parentWindow")) == parent)
        {
            Send(parent, Selector("removeChildWindow:"), child);
        }
    }

    public void OrderOut(nint window)
    {
        if (!OperatingSystem.IsMacOS() || window == 0)
        {
            return;
        }

        // The argument is the action's sender; 0 passes nil.
        Send(window, Selector("orderOut:"), 0);
    }

    [LibraryImport(ObjectiveC, EntryPoint = "sel_registerName", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint Selector(string name);

    /// <summary>
    /// Each overload fixes one call shape of the variadic objc_msgSend, and the argument and return
    /// types must match the selector's native signature exactly.
    /// </summary>
    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static partial nint SendPointer(nint receiver, nint selector);

    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static partial bool SendBool(nint receiver, nint selector);

    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static partial nuint SendUnsigned(nint receiver, nint selector);

    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static partial void Send(nint receiver, nint selector, nint argument);

    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static partial void Send(nint receiver, nint selector, nuint argument);

    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static partial void Send(nint receiver, nint selector, nint first, nint second);
}
