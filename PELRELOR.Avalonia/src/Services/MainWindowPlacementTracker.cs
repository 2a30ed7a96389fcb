using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using PELRELOR.Common;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;

namespace PELRELOR.Avalonia.Services;

/// <summary>One screen described in the coordinate system that geometry is saved in.</summary>
internal readonly record struct PlacementScreen(PixelRect WorkingArea, double DesktopScaling)
{
	/// <summary>
	/// A screen with an empty working area or a non-finite or non-positive scale factor is ignored
	/// by Place, so it can never be chosen to hold the window.
	/// </summary>
	internal bool IsUsable => WorkingArea.Width > 0 && WorkingArea.Height > 0 &&
	                          double.IsFinite(DesktopScaling) && DesktopScaling > 0;
}

internal sealed record PlacementScreens(IReadOnlyList<PlacementScreen> All, PlacementScreen? Primary)
{
	internal static PlacementScreens Of(Window window)
	{
		ArgumentNullException.ThrowIfNull(window);

		// On AppKit WorkingArea is in points and Scaling is the display factor. The
		// saved model is in physical pixels, so convert once at the API boundary.
		bool desktopInPoints = OperatingSystem.IsMacOS();
		var screens = window.Screens;
		// A null Screens yields an empty list and a null primary, which makes Place keep the saved
		// geometry as it is.
		PlacementScreen[]? all = screens?.All
			.Select(screen => new PlacementScreen(
				screen.WorkingArea,
				MainWindowPlacement.DesktopScalingOf(screen.Scaling, desktopInPoints)))
			.ToArray();
		var primary = screens?.Primary;
		return new PlacementScreens(
			all ?? [],
			primary is null ? null : new PlacementScreen(
				primary.WorkingArea,
				MainWindowPlacement.DesktopScalingOf(primary.Scaling, desktopInPoints)));
	}
}

/// <summary>
/// Window geometry in physical pixels plus the state to restore. Sizes are the
/// unmaximized frame, so restoring from maximized does not land on the desktop.
/// </summary>
internal sealed record MainWindowPlacement(int X, int Y, double Width, double Height, bool IsMaximized)
{
	internal const string FileName = "main-window.json";
	internal const double MinimumWidth = 200;
	internal const double MinimumHeight = 150;

	/// <summary>
	/// This is one shared options instance, so the file format is the same for Load and Save.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
		// JSON Schema says an in-range integer is the same value as 245.0, but
		// synchronized settings must not rely on another language's coercion.
		NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict
	};

	[System.Text.Json.Serialization.JsonIgnore]
	internal bool IsUsable => double.IsFinite(Width) && double.IsFinite(Height) &&
	                          Width >= MinimumWidth && Height >= MinimumHeight;

	internal static MainWindowPlacement? Load(string path)
	{
		try
		{
			if (!File.Exists(path))
				return null;
			var placement = JsonSerializer.Deserialize<MainWindowPlacement>(File.ReadAllText(path), Json);
			// A file that parses but is smaller than 200 x 150 or has non-finite sizes counts as
			// no file at all, so the window keeps its default geometry.
			return placement is { IsUsable: true } ? placement : null;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or
			                              JsonException or NotSupportedException)
		{
			return null;
		}
	}

	internal void Save(string path)
		=> AtomicFile.WriteAllText(path, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));

	/// <summary>
	/// The scale is forced to 1 when the desktop is measured in points or the reported scale is
	/// NaN, infinite, zero or negative. On Windows at 1.5 the result is 1.5; on macOS it is always
	/// 1.
	/// </summary>
	internal static double DesktopScalingOf(double screenScaling, bool desktopInPoints)
		=> !desktopInPoints && double.IsFinite(screenScaling) && screenScaling > 0
			? screenScaling
			: 1;

	// Pure placement policy. Keeping this outside Window makes the multi-monitor
	// -> moved/removed-monitor behavior testable on Linux, Windows, and macOS.
	internal static (PixelPoint Position, Size Size) Place(
		MainWindowPlacement saved, IReadOnlyList<PlacementScreen> screens, PlacementScreen? primary)
	{
		ArgumentNullException.ThrowIfNull(saved);
		ArgumentNullException.ThrowIfNull(screens);

		var origin = new PixelPoint(saved.X, saved.Y);
		var usable = screens.Where(screen => screen.IsUsable).ToArray();
		if (usable.Length == 0)
			return (origin, new Size(saved.Width, saved.Height));

		// The screen whose working area lies nearest the saved top-left corner supplies the scale
		// used to turn the saved size into pixels. A corner inside a screen gives distance 0.
		var current = usable.MinBy(screen => DistanceSquared(origin, screen.WorkingArea));
		var requested = FrameOn(saved, current.DesktopScaling);

		// The screen that holds the largest part of the frame wins. Ties go to the first one in
		// the list, and zero overlap leaves holder null.
		PlacementScreen? holder = null;
		long bestOverlap = 0;
		foreach (var screen in usable)
		{
			var overlap = requested.Intersect(screen.WorkingArea);
			// The multiplication is done in long because two large int spans could overflow an int
			// product.
			var area = (long)Math.Max(0, overlap.Width) * Math.Max(0, overlap.Height);
			if (area > bestOverlap)
			{
				bestOverlap = area;
				holder = screen;
			}
		}

		if (holder is { } onScreen)
		{
			// The frame is worked out again with the holding screen's own scale, because it can
			// differ from the scale of the nearest screen.
			var rendered = FrameOn(saved, onScreen.DesktopScaling);
			var usableArea = onScreen.WorkingArea;
			var renderedWidth = Math.Min(rendered.Width, usableArea.Width);
			var renderedHeight = Math.Min(rendered.Height, usableArea.Height);
			// Shrinking comes before clamping, so Right - width is never less than X. For example,
			// a 2000 px frame on a 1920 px area is cut to 1920 wide and placed at the area's X.
			var frame = new PixelRect(
				Math.Clamp(rendered.X, usableArea.X, usableArea.Right - renderedWidth),
				Math.Clamp(rendered.Y, usableArea.Y, usableArea.Bottom - renderedHeight),
				renderedWidth,
				renderedHeight);
			return (frame.Position, SizeOf(saved, rendered, frame, onScreen.DesktopScaling));
		}

		// No usable screen overlaps the frame, so the window is centred on the primary screen if
		// it is usable, or else on the first usable one.
		var target = primary is { IsUsable: true } named ? named : usable[0];
		var desired = FrameOn(saved, target.DesktopScaling);
		var width = Math.Min(desired.Width, target.WorkingArea.Width);
		var height = Math.Min(desired.Height, target.WorkingArea.Height);
		var sameMonitor = new PixelRect(
			target.WorkingArea.X + (target.WorkingArea.Width - width) / 2,
			target.WorkingArea.Y + (target.WorkingArea.Height - height) / 2,
			width,
			height);
		return (sameMonitor.Position, SizeOf(saved, desired, sameMonitor, target.DesktopScaling));
	}

	private static PixelRect FrameOn(MainWindowPlacement saved, double desktopScaling)
		=> new(new PixelPoint(saved.X, saved.Y),
		       PixelSize.FromSize(new Size(saved.Width, saved.Height), desktopScaling));

	/// <summary>
	/// An axis that was not shrunk returns the saved size exactly, so rounding through pixels does
	/// not make the size creep from one session to the next. A shrunk axis is turned back into
	/// DIPs.
	/// </summary>
	private static Size SizeOf(MainWindowPlacement saved, PixelRect frame, PixelRect fitted, double desktopScaling)
		=> new(fitted.Width == frame.Width ? saved.Width : fitted.Width / desktopScaling,
		       fitted.Height == frame.Height ? saved.Height : fitted.Height / desktopScaling);

	private static long DistanceSquared(PixelPoint point, PixelRect area)
	{
		// Right and Bottom lie just past the area, so a point on Right is one pixel outside it and
		// gets +1.
		long dx = point.X < area.X ? area.X - point.X : point.X >= area.Right ? point.X - area.Right + 1 : 0;
		long dy = point.Y < area.Y ? area.Y - point.Y : point.Y >= area.Bottom ? point.Y - area.Bottom + 1 : 0;
		return dx * dx + dy * dy;
	}
}

/// <summary>
/// Saves the normal (non-maximized) frame so a maximized session is not
/// baked into the window's saved geometry.
/// </summary>
internal sealed class MainWindowPlacementTracker
{
	private readonly Window _window;
	private readonly string _path;
	private PixelPoint? _normalPosition;
	private Size _normalSize;
	private WindowState _restoredState;
	private bool _capturePending;
	private bool _maximizeWhenOpened;

	private MainWindowPlacementTracker(Window window, string path)
	{
		_window = window;
		_path = path;
		// Minimized and full-screen both count as Normal here. Only Normal or Maximized is ever
		// kept as the state to restore.
		_restoredState = window.WindowState == WindowState.Maximized
			? WindowState.Maximized
			: WindowState.Normal;
		window.PositionChanged += (_, _) => CaptureLater();
		window.Resized += (_, _) => CaptureLater();
		window.PropertyChanged += (_, args) =>
		{
			if (args.Property != Window.WindowStateProperty)
				return;
			// Minimize is earlier reported synchronously by AppKit's resize
			// callback during the miniaturize animation. Do not replace the state
			// that we will restore after the restore notification arrives.
			if (window.WindowState is WindowState.Normal or WindowState.Maximized)
				_restoredState = window.WindowState;
			CaptureLater();
		};
	}

	internal static MainWindowPlacementTracker Restore(
		Window window, string path, PlacementScreens? screens = null, bool? maximizeOnceShown = null)
	{
		ArgumentNullException.ThrowIfNull(window);
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		var tracker = new MainWindowPlacementTracker(window, path);
		var saved = MainWindowPlacement.Load(path);
		if (saved is not null)
			tracker.Apply(saved, screens ?? PlacementScreens.Of(window));
		// With nothing saved the window opens maximized. It is asked for once the window is up:
		// X11 keeps a state set before that as pending, so a saved normal state could not undo it,
		// and with no window manager to apply it the window would count as maximized for good.
		else
			window.Opened += (_, _) => Dispatcher.UIThread.Post(() => window.WindowState = WindowState.Maximized, DispatcherPriority.Background);
		// On macOS by default, a saved maximized state is opened Normal and then maximized after
		// Opened.
		if (maximizeOnceShown ?? OperatingSystem.IsMacOS())
		{
			window.AddHandler(Window.WindowOpenedEvent, tracker.Showing, RoutingStrategies.Direct, handledEventsToo: false);
			window.Opened += tracker.MaximizeOnceOpened;
		}
		return tracker;
	}

	private void Apply(MainWindowPlacement saved, PlacementScreens screens)
	{
		var (position, size) = MainWindowPlacement.Place(saved, screens.All, screens.Primary);
		// The window's own minimum size can be larger than what Place returns. Because _normalSize
		// is set after this, the saved size is never below that minimum.
		size = new Size(
			Math.Max(size.Width, _window.MinWidth),
			Math.Max(size.Height, _window.MinHeight));
		_window.WindowStartupLocation = WindowStartupLocation.Manual;
		_window.Position = position;
		_window.Width = size.Width;
		_window.Height = size.Height;
		_window.WindowState = saved.IsMaximized ? WindowState.Maximized : WindowState.Normal;
		// Setting these seeds the normal frame, so Current has something to save even if the
		// window never shows in Normal.
		_restoredState = _window.WindowState;
		_normalPosition = position;
		_normalSize = size;
	}

	private void Showing(object? sender, RoutedEventArgs args)
	{
		// Handlers take themselves off on first use, so the deferred maximize happens at most once
		// per tracker.
		_window.RemoveHandler(Window.WindowOpenedEvent, Showing);
		if (_window.WindowState != WindowState.Maximized)
			return;
		// Show the window in its normal state first and maximize it once it has opened.
		_maximizeWhenOpened = true;
		_window.WindowState = WindowState.Normal;
		_restoredState = WindowState.Maximized;
	}

	private void MaximizeOnceOpened(object? sender, EventArgs args)
	{
		_window.Opened -= MaximizeOnceOpened;
		if (!_maximizeWhenOpened)
			return;
		_maximizeWhenOpened = false;
		// If the user changed the state while the window was opening, that choice is left alone.
		if (_window.WindowState == WindowState.Normal)
			_window.WindowState = WindowState.Maximized;
	}

	/// <summary>
	/// Represents the state that should be restored, including one deferred by <see
	/// cref="Showing"/> until the window has opened. Returns null when no normal
	/// frame is known.
	/// </summary>
	internal MainWindowPlacement? Current
	{
		get
		{
			Capture();
			// The result is null until a Normal frame has been seen or restored.
			if (_normalPosition is not { } position)
				return null;
			// While the deferred zoom is pending the actual state is still Normal;
			// recording that would permanently lose a validly saved maximized state.
			var maximized = _maximizeWhenOpened ||
				_window.WindowState == WindowState.Maximized ||
				(_window.WindowState == WindowState.Minimized &&
				 _restoredState == WindowState.Maximized);
			return new MainWindowPlacement(position.X, position.Y, _normalSize.Width, _normalSize.Height, maximized);
		}
	}

	internal bool Save()
	{
		var placement = Current;
		if (placement is not { IsUsable: true })
			return false;
		placement.Save(_path);
		return true;
	}

	private void CaptureLater()
	{
		// Bursts of move and resize events are merged into one Background capture.
		if (_capturePending)
			return;
		_capturePending = true;
		Dispatcher.UIThread.Post(Capture, DispatcherPriority.Background);
	}

	private void Capture()
	{
		_capturePending = false;
		// Only a visible window in the Normal state is recorded, so a maximized or minimized frame
		// never overwrites the saved normal geometry.
		if (!_window.IsVisible || _window.WindowState != WindowState.Normal)
			return;
		var clientSize = _window.ClientSize;
		if (clientSize.Width <= 0 || clientSize.Height <= 0)
			return;
		_normalPosition = _window.Position;
		// ClientSize is in DIPs, while Position is in pixels, which matches the saved model.
		_normalSize = clientSize;
	}
}
