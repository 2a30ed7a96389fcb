using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Keeps the Edit menu matched to the macOS window holding the keyboard focus.
/// <para/>
/// By default the checks run on the UI thread.
/// </summary>
internal sealed class MacNativeEditMenu
{
    /// <summary>How soon after a focus change the state is matched, in order.</summary>
    /// <remarks>
    /// The key window can change after a window's activation is reported, so the check runs
    /// more than once.
    /// </remarks>
    internal static readonly TimeSpan[] Checks =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(500),
    ];

    private readonly IMacMenuBar _menuBar;
    private readonly Func<MacKeyWindow> _keyWindow;
    private readonly Action<Action, TimeSpan> _later;

    /// <param name="later">Runs a check later. Defaults to the UI thread.</param>
    internal MacNativeEditMenu(
        IMacMenuBar menuBar,
        Func<MacKeyWindow> keyWindow,
        Action<Action, TimeSpan>? later = null)
    {
        _menuBar = menuBar ?? throw new ArgumentNullException(nameof(menuBar));
        _keyWindow = keyWindow ?? throw new ArgumentNullException(nameof(keyWindow));
        // A zero delay is posted rather than run inline, so the check still happens after the
        // current event finishes.
        _later = later ?? ((action, delay) =>
        {
            if (delay == TimeSpan.Zero)
            {
                Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
            }
            else
            {
                DispatcherTimer.RunOnce(action, delay, DispatcherPriority.Background);
            }
        });
    }

    /// <summary>Starts the watch, or does nothing off macOS.</summary>
    internal static MacNativeEditMenu? Start(bool isMacOS)
    {
        if (!isMacOS)
        {
            return null;
        }
        var routing = MacAppKitKeyRouting.Instance;
        var menu = new MacNativeEditMenu(new MacEditBar(new MacAppKitMenus()), () => routing.KeyWindow);
        // A class handler covers every Window, including ones opened after this call.
        Window.IsActiveProperty.Changed.AddClassHandler<Window>((_, _) => menu.KeyWindowMayHaveChanged());
        if (Application.Current?.TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activation)
        {
            // App activation can change the key window without any Window's active state changing.
            activation.Activated += (_, _) => menu.KeyWindowMayHaveChanged();
        }
        return menu;
    }

    /// <summary>A Window's active state changed. Match it now and again once events have settled.</summary>
    internal void KeyWindowMayHaveChanged()
    {
        foreach (var delay in Checks)
        {
            // Each delay schedules its own check; repeated focus changes stack further checks, and
            // each check is idempotent.
            _later(Check, delay);
        }
    }

    /// <summary>Puts the Edit menu on the bar matching the key window.</summary>
    internal void Check()
    {
        // Only a native key window gets the Edit bar; other cases leave the menu bar as it is.
        if (_keyWindow() == MacKeyWindow.Native)
        {
            _menuBar.ShowEditBar();
        }
    }
}

/// <summary>
/// A macOS menu bar of its own that holds the single menu of the current main menu, followed
/// by an Edit menu.
/// </summary>
internal sealed class MacEditBar : IMacMenuBar
{
    private IMacMenus _menus;
    private nint _bar;
    private nint _edit;

    public MacEditBar(IMacMenus menus)
    {
        _menus = menus;
    }

    public void ShowEditBar()
    {
        var main = _menus.MainMenu;
        // Already showing our own bar, so there is nothing to do.
        if (main == 0 || (_bar != 0 && main == _bar))
        {
            return;
        }
        // Only a main menu holding a single menu is taken over.
        if (_menus.Count(main) != 1)
        {
            return;
        }
        var actions = _menus.ItemAt(main, 0);
        if (actions == 0)
        {
            return;
        }

        // Bar and Edit item are made once and reused; if creation returns 0 it is tried again on
        // the next check.
        if (_bar == 0)
        {
            _bar = _menus.CreateBar();
        }
        if (_edit == 0)
        {
            _edit = _menus.CreateEditItem();
        }
        // If the single menu is our Edit item itself, moving it would empty the source menu, so
        // nothing is done.
        if (_bar == 0 || _edit == 0 || actions == _edit)
        {
            return;
        }

        // The Edit item can sit under only one menu, so it is detached from any other before going
        // first in our bar.
        if (_menus.MenuOf(_edit) != _bar)
        {
            var previous = _menus.MenuOf(_edit);
            if (previous != 0)
            {
                _menus.Remove(previous, _edit);
            }
            _menus.Insert(_bar, _edit, 0);
        }

        // Any menu moved in by an earlier takeover is taken off the bar, leaving only the Edit item.
        for (var i = _menus.Count(_bar) - 1; i >= 0; i--)
        {
            var item = _menus.ItemAt(_bar, i);
            if (item != 0 && item != _edit)
            {
                _menus.Remove(_bar, item);
            }
        }

        // The actions menu is moved, not copied, and inserted at 0, ahead of the Edit item.
        _menus.Remove(main, actions);
        _menus.Insert(_bar, actions, 0);
        _menus.SetMainMenu(_bar);
    }
}
