namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The macOS side of <see cref="IMacMenus"/>.
/// <br/>
/// It reads and edits the application's main menu through AppKit. It also builds an empty menu bar and an Edit menu whose items carry their key equivalents.
/// </summary>
internal sealed class MacAppKitMenus : IMacMenus
{
    // NSEventModifierFlags from <AppKit/NSEvent.h>, which a menu item's mask names along with Command.
    private const nuint Shift = 1 << 17; // NSEventModifierFlagShift
    /// <summary>
    /// Typed as nuint because setKeyEquivalentModifierMask: takes an unsigned mask.
    /// </summary>
    private const nuint Command = 1 << 20; // NSEventModifierFlagCommand

    public nint MainMenu
    {
        get
        {
            if (!OperatingSystem.IsMacOS()) return 0;
            // Every AppKit call here runs in its own pool, so autoreleased objects do not outlive
            // the call.
            return InPool(() => MacObjC.Send(MacObjC.Application, MacObjC.Selector("mainMenu")));
        }
    }

    public void SetMainMenu(nint menu)
    {
        if (!OperatingSystem.IsMacOS()) return;
        InPool(() => MacObjC.Send(MacObjC.Application, MacObjC.Selector("setMainMenu:"), menu));
    }

    public int Count(nint menu)
    {
        if (!OperatingSystem.IsMacOS()) return 0;
        // The item count is narrowed to int; an empty menu gives 0.
        return (int)InPool(() => MacObjC.Send(menu, MacObjC.Selector("numberOfItems")));
    }

    public nint ItemAt(nint menu, int index)
    {
        if (!OperatingSystem.IsMacOS()) return 0;
        return InPool(() => MacObjC.Send(menu, MacObjC.Selector("itemAtIndex:"), index));
    }

    public nint MenuOf(nint item)
    {
        if (!OperatingSystem.IsMacOS()) return 0;
        return InPool(() => MacObjC.Send(item, MacObjC.Selector("menu")));
    }

    public void Remove(nint menu, nint item)
    {
        if (!OperatingSystem.IsMacOS()) return;
        InPool(() => MacObjC.Send(menu, MacObjC.Selector("removeItem:"), item));
    }

    public void Insert(nint menu, nint item, int index)
    {
        if (!OperatingSystem.IsMacOS()) return;
        InPool(() => MacObjC.Send(menu, MacObjC.Selector("insertItem:atIndex:"), item, index));
    }

    public nint CreateBar()
    {
        if (!OperatingSystem.IsMacOS()) return 0;

        return InPool(() => MacObjC.Send(
            MacObjC.Send(MacObjC.Class("NSMenu"), MacObjC.Selector("alloc")),
            MacObjC.Selector("initWithTitle:"), MacObjC.Text("")));
    }

    public nint CreateEditItem()
    {
        if (!OperatingSystem.IsMacOS()) return 0;

        return InPool(() =>
        {
            var editMenu = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSMenu"), MacObjC.Selector("alloc")),
                MacObjC.Selector("initWithTitle:"), MacObjC.Text(MacEditMenu.Header));

            foreach (var command in MacEditMenu.Commands)
            {
                if (command == null)
                {
                    // A null entry in Commands stands for a separator.
                    MacObjC.Send(editMenu, MacObjC.Selector("addItem:"), MacObjC.Send(MacObjC.Class("NSMenuItem"), MacObjC.Selector("separatorItem")));
                    continue;
                }

                var item = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSMenuItem"), MacObjC.Selector("alloc")),
                    MacObjC.Selector("initWithTitle:action:keyEquivalent:"),
                    MacObjC.Text(command.Header), MacObjC.Selector(command.Action), MacObjC.Text(command.Key.ToString().ToLowerInvariant()));

                MacObjC.SendUnsigned(item, MacObjC.Selector("setKeyEquivalentModifierMask:"),
                    Command | (command.Shift ? Shift : 0));

                MacObjC.Send(editMenu, MacObjC.Selector("addItem:"), item);
                // The menu retains the item on addItem:, so releasing it here leaves the menu as
                // its only owner.
                MacObjC.Send(item, MacObjC.Selector("release"));
            }

            // The item that carries the Edit menu as its submenu, with no action or key equivalent of its own.
            var parent = MacObjC.Send(MacObjC.Send(MacObjC.Class("NSMenuItem"), MacObjC.Selector("alloc")),
                MacObjC.Selector("initWithTitle:action:keyEquivalent:"),
                MacObjC.Text(MacEditMenu.Header), 0, MacObjC.Text(""));

            MacObjC.Send(parent, MacObjC.Selector("setSubmenu:"), editMenu);
            // The parent item now holds the Edit menu, so this reference is let go; the parent is
            // returned owned by the caller.
            MacObjC.Send(editMenu, MacObjC.Selector("release"));

            return parent;
        });
    }

    /// <summary>
    /// Runs a call inside an autorelease pool of its own, which is popped however the call leaves.
    /// </summary>
    private static nint InPool(Func<nint> call)
    {
        var pool = MacObjC.PushPool();
        try { return call(); } finally { MacObjC.PopPool(pool); }
    }
}
