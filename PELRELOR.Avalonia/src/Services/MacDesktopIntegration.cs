/*
 * Adds macOS native menus and window behavior to an Avalonia window that hosts an Actipro dock
 * site. InstallApplicationMenu attaches the application-level menu. ConfigureWorkspaceWindow gives
 * the main window its menu bar and a green-button controller, and builds a floating-window tracker
 * that receives the dock site's drag start and end events. That tracker calls back into
 * GiveWindowMenus to give each floating window its own menu bar. Every menu item made through Item
 * runs its action via RunAsInput, and each entry point validates its arguments before checking the
 * platform flag.
 */
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using ActiproSoftware.UI.Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BaseApplication = Avalonia.Application;

namespace PELRELOR.Avalonia.Services;

// macOS-only desktop behavior: native application and window menus, window
// commands and tracking of floating dock windows.
internal static partial class MacDesktopIntegration
{
    /// <summary>
    /// InstallApplicationMenu assigns this to the application's Name just before attaching the
    /// native menu.
    /// </summary>
    internal const string ApplicationName = "PELRELOR";

    // macOS traffic lights occupy the leading ~64 epx of the titlebar.
    internal const double TrafficLightsWidth = 64;

    // The macOS titlebar height (28 epx).
	internal const double TitleBarHeight = 28;

	/// <summary>
	/// KeepMinimumSize copies this into MinWidth and MinHeight, and only on macOS.
	/// </summary>
	internal static readonly Size WindowsMinimumTrackSize = new Size(136, 37.6);

	/// <summary>
	/// Each header property re-reads its resource on every get, so a menu item shows the string
	/// current when it was built; items built earlier keep their header.
	/// </summary>
	internal static string AboutHeader => Properties.Strings.Desk_MacMenuAbout;

    internal static string CheckForUpdatesHeader => Properties.Strings.Desk_MacMenuCheckForUpdates;

    internal static string SettingsHeader => Properties.Strings.Desk_MacMenuSettings;

    internal static string MacrosHeader => Properties.Strings.Desk_MacMenuMacroSettings;

    internal static string HideHeader => Properties.Strings.Desk_MacMenuHide;

	internal static string HideOthersHeader => Properties.Strings.Desk_MacMenuHideOthers;

    internal static string ShowAllHeader => Properties.Strings.Desk_MacMenuShowAll;

    internal static string QuitHeader => Properties.Strings.Desk_MacMenuQuit;

    internal static string ViewHeader => Properties.Strings.Desk_MacMenuView;

    internal static string EnterFullScreenHeader => Properties.Strings.Desk_MacMenuEnterFullScreen;

    internal static string ExitFullScreenHeader => Properties.Strings.Desk_MacMenuExitFullScreen;

    internal static string WindowHeader => Properties.Strings.Desk_MacMenuWindow;

    internal static string MinimizeHeader => Properties.Strings.Desk_MacMenuMinimize;

    internal static string ZoomHeader => Properties.Strings.Desk_MacMenuZoom;

    // Installs the application-wide native menu on macOS.
	//
	// Returns false for any non-macOS platform and leaves the application
	// untouched.
	internal static bool InstallApplicationMenu(
		BaseApplication application,
		bool isMacOS,
		Action quit,
		Action openSettings,
		Action openMacros,
		IMacUpdater? updater,
		IMacApplicationCommands? commands = null)
	{
		// The null checks run before the platform test, so a null argument throws even when
		// isMacOS is false.
		ArgumentNullException.ThrowIfNull(application);
		ArgumentNullException.ThrowIfNull(quit);
		ArgumentNullException.ThrowIfNull(openSettings);
		ArgumentNullException.ThrowIfNull(openMacros);

		if (!isMacOS)
		{
			return false;
		}

		// A caller-supplied commands object replaces the shared instance, and it receives the
		// KeepOwnFullScreenMenuItemOnly call before the menu is attached.
		commands ??= MacApplicationCommands.Instance;
		commands.KeepOwnFullScreenMenuItemOnly();

		application.Name = ApplicationName;
		NativeMenu.SetMenu(
			application,
			CreateApplicationMenu(commands, quit, openSettings, openMacros, updater));
		return true;
	}

	// Builds the application menu: About, Settings, Macros, Hide, Hide Others,
	// Show All and Quit, with Check for Updates after About when an updater
	// is given.
	internal static NativeMenu CreateApplicationMenu(
		IMacApplicationCommands commands,
		Action quit,
		Action openSettings,
		Action openMacros,
		IMacUpdater? updater)
	{
		ArgumentNullException.ThrowIfNull(commands);
		ArgumentNullException.ThrowIfNull(quit);
		ArgumentNullException.ThrowIfNull(openSettings);
		ArgumentNullException.ThrowIfNull(openMacros);

		// About sits at index 0, which the updater insertion below relies on.
		var menu = new NativeMenu
		{
			Item(AboutHeader, null, commands.ShowAbout),
			new NativeMenuItemSeparator(),
			Item(SettingsHeader, CommandKeys.Gesture(Key.OemComma, KeyModifiers.None), openSettings),
			Item(MacrosHeader, CommandKeys.Gesture(Key.M, KeyModifiers.Shift), openMacros),
			new NativeMenuItemSeparator(),
			Item(HideHeader, new KeyGesture(Key.H, KeyModifiers.Meta), commands.Hide),
			Item(HideOthersHeader, new KeyGesture(Key.H, KeyModifiers.Meta | KeyModifiers.Alt), commands.HideOthers),
			Item(ShowAllHeader, null, commands.ShowAll),
			new NativeMenuItemSeparator(),
			Item(QuitHeader, new KeyGesture(Key.Q, KeyModifiers.Meta), quit),
		};

		if (updater is not null)
		{
			var checkForUpdates = Item(
				CheckForUpdatesHeader,
				null,
				updater.CheckForUpdates);
			// Index 1 places Check for Updates directly after About and before the first
			// separator.
			menu.Items.Insert(1, checkForUpdates);
			// The enabled state is recomputed from CanCheckForUpdates each time the menu raises
			// NeedsUpdate, rather than fixed when the menu is built.
			menu.NeedsUpdate += (_, _) =>
				checkForUpdates.IsEnabled = updater.CanCheckForUpdates;
		}

		return menu;
	}

	// Gives the main window its own native menu, a green-button controller
	// and menus and drag tracking for the floating windows of the dock site.
	//
	// Returns null for any non-macOS platform and leaves the window
	// untouched.
	internal static MacWorkspaceWindow? ConfigureWorkspaceWindow(
		Window window,
		WindowTitleBar titleBar,
		DockSite dockSite,
		bool isMacOS,
		IMacWindowServer? windowServer = null,
		Func<Window, PlacementScreens>? screensOf = null,
		IReadOnlyList<MacMenuCommand>? toolWindows = null,
		IMacKeyRouting? editing = null)
	{
		ArgumentNullException.ThrowIfNull(window);
		ArgumentNullException.ThrowIfNull(titleBar);
		ArgumentNullException.ThrowIfNull(dockSite);

		if (!isMacOS)
		{
			return null;
		}

		// Both titlebar flags are set before the green-button controller is created from that
		// titlebar.
		titleBar.IsFullScreenButtonAllowed = true;
		titleBar.IsIconVisible = false;
		var greenButton = new MacGreenButton(window, titleBar);

		// With no tool windows, the View menu holds only the full-screen item.
		toolWindows ??= Array.Empty<MacMenuCommand>();
		IMacKeyRouting keys = editing ?? MacAppKitKeyRouting.Instance;
		// The main window is passed as both main and target, so its Minimize and Zoom act on
		// itself. Only the Menu of the returned bar is kept here.
		var menu = CreateWindowMenus(
			window,
			titleBar,
			toolWindows,
			window,
			keys).Menu;
		NativeMenu.SetMenu(window, menu);

		// Classification, the window server and menu creation are all supplied as delegates. Each
		// floating window's menu bar comes from GiveWindowMenus and reuses this window's titlebar,
		// tool list and key routing.
		var floating = new MacFloatingWindows(
			window,
			kindOf: candidate => FloatingWindowKindOf(dockSite, candidate),
			server: windowServer ?? MacWindowServer.Instance,
			menuFor: floatingWindow => GiveWindowMenus(floatingWindow, window, titleBar, toolWindows, dockSite, keys),
			screensOf: screensOf);

		// Docking windows in the event args are reduced to the distinct floating host windows of
		// this site before each one is reported. WindowsDragged below mirrors this with DragEnded.
		dockSite.WindowsDragging += (_, args) =>
		{
			foreach (var dragged in FloatingWindowsOf(dockSite, args.Windows))
			{
				floating.DragStarted(dragged);
			}
		};
		dockSite.WindowsDragged += (_, args) =>
		{
			foreach (var dragged in FloatingWindowsOf(dockSite, args.Windows))
			{
				floating.DragEnded(dragged);
			}
		};

		return new MacWorkspaceWindow(menu, floating, greenButton);
	}

	// Applies the main window's minimum size on macOS.
	internal static void KeepMinimumSize(
		Window window,
		bool isMacOS)
	{
		ArgumentNullException.ThrowIfNull(window);

		if (!isMacOS)
		{
			return;
		}

		var minimum = WindowsMinimumTrackSize;
		window.MinWidth = minimum.Width;
		window.MinHeight = minimum.Height;
	}

	// Resolves the distinct floating windows of this dock site that host the
	// given docking windows.
	static Window[] FloatingWindowsOf(
		DockSite dockSite,
		IEnumerable<DockingWindow> windows)
	{
		// Two docking windows in one DockHost collapse at the first Distinct, and a null DockHost
		// is dropped by OfType. A top level that is not a Window is dropped too. The second
		// Distinct covers different hosts under one Window, and the final filter drops windows
		// whose content is not a DockHost of this site.
		return windows
			.Select(window => window.DockHost)
			.Distinct()
			.OfType<DockHost>()
			.Select(host => TopLevel.GetTopLevel(host) as Window)
			.OfType<Window>()
			.Distinct()
			.Where(window => IsFloatingWindowOf(dockSite, window))
			.ToArray();
	}

	// A window floats for the dock site when its content is a DockHost of
	// that site. It is independent when it has its own task bar entry and
	// is not owned by the main window; otherwise it is owned.
	internal static bool IsFloatingWindowOf(DockSite dockSite, Window window)
	{
		return FloatingWindowKindOf(dockSite, window) is not FloatingWindowKind.None;
	}

	internal static FloatingWindowKind FloatingWindowKindOf(DockSite dockSite, Window window)
	{
		ArgumentNullException.ThrowIfNull(dockSite);
		ArgumentNullException.ThrowIfNull(window);

		if (window.Content is not DockHost host || host.DockSite != dockSite)
		{
			return FloatingWindowKind.None;
		}

		// Never yields false, Always yields true, and any other mode yields true only when the
		// host has a Workspace.
		var hasOwnTaskBarEntry = dockSite.FloatingWindowShowInTaskBarMode switch
		{
			FloatingWindowShowInTaskBarMode.Never => false,
			FloatingWindowShowInTaskBarMode.Always => true,
			_ => host.Workspace is not null,
		};

		// An owner mode of MainWindow always gives Owned. For example, Always combined with any
		// other owner mode gives Independent, while Never always gives Owned.
		return hasOwnTaskBarEntry && dockSite.FloatingWindowOwnerMode != FloatingWindowOwnerMode.MainWindow
			? FloatingWindowKind.Independent
			: FloatingWindowKind.Owned;
	}

	internal static MacMenuBar CreateWindowMenus(
		Window main,
		WindowTitleBar titleBar,
		IReadOnlyList<MacMenuCommand> toolWindows,
		Window target,
		IMacKeyRouting? editing = null)
	{
		ArgumentNullException.ThrowIfNull(main);
		ArgumentNullException.ThrowIfNull(titleBar);
		ArgumentNullException.ThrowIfNull(toolWindows);
		ArgumentNullException.ThrowIfNull(target);

		// Full screen always toggles the main window through its titlebar, whatever the target is.
		var fullScreen = Item(
			EnterFullScreenHeader,
			new KeyGesture(Key.F, KeyModifiers.Meta | KeyModifiers.Control),
			() => ToggleFullScreen(main, titleBar));
		var toolMenu = new NativeMenu();
		foreach (var tool in toolWindows)
		{
			// SeparatorBefore is ignored on the first tool, so the menu never starts with a
			// separator. For example, tools A and B(separator) give A, separator, B, separator,
			// full screen.
			if (tool.SeparatorBefore && toolMenu.Items.Count > 0)
			{
				toolMenu.Add(new NativeMenuItemSeparator());
			}

			var item = Item(tool.Header, tool.Gesture, tool.Run);
			// Enabled state is copied once at build time, and nothing here refreshes it later.
			item.IsEnabled = tool.IsEnabled;
			toolMenu.Add(item);
		}

		if (toolWindows.Count > 0)
		{
			toolMenu.Add(new NativeMenuItemSeparator());
		}

		toolMenu.Add(fullScreen);

		// Minimize and Zoom act on the target, which can differ from main for an independent
		// floating window.
		var minimize = Item(MinimizeHeader, CommandKeys.Gesture(Key.M, KeyModifiers.None), () => Minimize(target));
		var zoom = Item(ZoomHeader, null, () => Zoom(target));
		// The resulting menu bar has exactly three top-level entries: Edit, View and Window.
		var menu = new NativeMenu
		{
			MacEditMenu.Create(editing ?? MacAppKitKeyRouting.Instance),
			new NativeMenuItem(ViewHeader){ Menu = toolMenu },
			new NativeMenuItem(WindowHeader)
			{
				Menu = new NativeMenu { minimize, zoom },
			},
		};
		return new MacMenuBar(main, target, menu, fullScreen, minimize, zoom);
	}

	static MacMenuBar GiveWindowMenus(
		Window floating,
		Window main,
		WindowTitleBar titleBar,
		IReadOnlyList<MacMenuCommand> toolWindows,
		DockSite dockSite,
		IMacKeyRouting editing)
	{
		// An independent floating window has its Minimize and Zoom act on itself. An owned one, or
		// one no longer hosting this site's DockHost, acts on the main window.
		var target = FloatingWindowKindOf(dockSite, floating) == FloatingWindowKind.Independent
			? floating
			: main;
		var bar = CreateWindowMenus(main, titleBar, toolWindows, target, editing);
		NativeMenu.SetMenu(floating, bar.Menu);
		return bar;
	}

	/// <summary>
	/// Returns false while the window is Minimized or FullScreen, even if CanMinimize is true.
	/// </summary>
	internal static bool CanMinimize(Window window) => window.CanMinimize && window.WindowState is WindowState.Normal or WindowState.Maximized;

	/// <summary>
	/// Besides the state check, zoom requires the window to be both resizable and maximizable.
	/// </summary>
	internal static bool CanZoom(Window window) => window.CanResize && window.CanMaximize && window.WindowState is WindowState.Normal or WindowState.Maximized;

	internal static void Minimize(Window window)
	{
		if (CanMinimize(window))
		{
			window.WindowState = WindowState.Minimized;
		}
	}

	internal static void Zoom(Window window)
	{
		if (CanZoom(window))
		{
			// Toggles between Maximized and Normal. CanZoom already excludes FullScreen and
			// Minimized, so those states are never changed here.
			window.WindowState = window.WindowState is WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
		}
	}

	/// <summary>
	/// Only FullScreen maps to the exit label. Normal, Maximized and Minimized all map to the enter
	/// label.
	/// </summary>
	internal static string FullScreenHeader(WindowState state) =>
		state == WindowState.FullScreen ? ExitFullScreenHeader : EnterFullScreenHeader;

	internal static void ToggleFullScreen(Window window, WindowTitleBar titleBar)
	{
		// The titlebar command is preferred. The WindowState fallback runs only when that command
		// is null or cannot execute.
		var command = titleBar.ToggleFullScreenCommand;
		if (command is not null && command.CanExecute(null))
		{
			command.Execute(null);
			return;
		}

		if (window.CanResize)
		{
			// A Maximized window goes to FullScreen, and leaving FullScreen returns to Normal
			// rather than Maximized. Nothing changes if the window is not resizable.
			window.WindowState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
		}
	}

	// Runs a menu action synchronously on the UI thread at send priority.
	internal static void RunAsInput(Action action)
	{
		ArgumentNullException.ThrowIfNull(action);
		new global::Avalonia.Threading.AvaloniaSynchronizationContext(global::Avalonia.Threading.Dispatcher.UIThread, global::Avalonia.Threading.DispatcherPriority.Send)
			.Send(_ => action(), null);
	}

	static NativeMenuItem Item(string header, KeyGesture gesture, Action action)
	{
		var item = new NativeMenuItem(header)
		{
			Gesture = gesture
		};
		// Every item built here dispatches its click through RunAsInput, so all menu actions share
		// that execution path.
		item.Click += (_, _) => RunAsInput(action);
		return item;
	}
	// Decides a termination request. Nothing is done when quitting from the
	// menu or after shutdown has completed; otherwise returns true when the
	// workspace completes its shutdown and cancels the request when it does not.
	internal static bool FinishTerminationRequest(
		ITerminableWorkspace workspace,
		bool quittingFromMenu,
		CancelEventArgs request)
	{
		ArgumentNullException.ThrowIfNull(workspace);
		ArgumentNullException.ThrowIfNull(request);

		// A quit from the menu, or a shutdown that already completed, returns false and leaves the
		// request uncancelled.
		if (quittingFromMenu || workspace.IsShutdownCompleted) return false;

		if (workspace.CompleteShutdownForTermination())
		{
			return true;
		}

		// When the workspace cannot finish its shutdown, termination is cancelled. False is
		// returned here too, so callers must read request.Cancel to tell this case from the early
		// return.
		request.Cancel = true;
		return false;
	}
}

// A tool-window command shown in the View menu of each window menu.
internal sealed record MacMenuCommand(
	string Header,
	KeyGesture Gesture,
	Action Run,
	bool IsEnabled = true,
	bool SeparatorBefore = false);
