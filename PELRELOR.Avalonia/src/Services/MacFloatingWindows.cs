using ActiproSoftware.UI.Avalonia.Controls.Docking.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Keeps the app's secondary windows attached to the main window on macOS, so they stay above it. This holds while the main window changes state, enters or leaves full screen, or is minimised.
/// <br/>
/// A window owned by the main window may share a full-screen Space. The collection behavior that replaces is put back if the window turns out not to be attached.
/// <br/>
/// A window is kept within the working area when it first opens, and again when a drag begun as it opened ends (see <see cref="KeepInWorkingArea"/>).
/// </summary>
internal sealed class MacFloatingWindows : IDisposable
{
    /// <summary>
    /// How long after the main window enters or leaves full screen the open windows are attached again, once the transition has had time to finish.
    /// </summary>
    internal static readonly TimeSpan FullScreenTransitionAllowance = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// The window the others are attached to; its closing disposes this object.
    /// </summary>
    private readonly Window _main;
    private readonly Func<Window, FloatingWindowKind> _kindOf;
    private readonly IMacWindowServer _server;
    private readonly Func<Window, IDisposable>? _menuFor;
    private readonly Func<Window, PlacementScreens> _screensOf;

    /// <summary>
    /// Every tracked window, open or not; _open holds only those owned by the main window and
    /// opened.
    /// </summary>
    private readonly Dictionary<Window, Shown> _shown = [];
    private readonly List<Window> _open = [];

    private readonly IDisposable _showing;
    private readonly DispatcherTimer _afterFullScreen;
    private WindowState _mainState;
    private bool _disposed;

    internal MacFloatingWindows(Window main, Func<Window, FloatingWindowKind> kindOf, IMacWindowServer server,
        Func<Window, IDisposable>? menuFor = null, TimeSpan? fullScreenTransitionAllowance = null, Func<Window, PlacementScreens>? screensOf = null)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _kindOf = kindOf ?? throw new ArgumentNullException(nameof(kindOf));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _menuFor = menuFor;
        _screensOf = screensOf ?? PlacementScreens.Of;
        _mainState = main.WindowState;
        // One timer is reused, so repeated full-screen changes restart it and it fires once, the
        // allowance after the latest change.
        _afterFullScreen = new DispatcherTimer { Interval = fullScreenTransitionAllowance ?? FullScreenTransitionAllowance };
        _afterFullScreen.Tick += (_, _) =>
        {
            _afterFullScreen.Stop();
            AttachAll();
        };

        // A class handler sees every Window shown in the application, not only those opened by the
        // main window.
        _showing = Window.WindowOpenedEvent.AddClassHandler<Window>(Showing);

        main.PropertyChanged += MainPropertyChanged;
        main.Closed += MainClosed;
    }

    internal IReadOnlyList<Window> OpenWindows => _open;

    internal void DetachAll()
    {
        // Copied first because detaching can run handlers that change the list.
        foreach (var window in _open.ToArray())
        {
            Detach(window);
        }
    }

    #region Tracking

    /// <summary>
    /// Starts tracking a window as it is shown, unless it is the main window or of a kind that is not tracked, and waits for it to open (see <see cref="Opened"/>).
    /// </summary>
    private void Showing(Window window, RoutedEventArgs args)
    {
        // After disposal the class handler may still fire until it is removed, so nothing new is
        // tracked.
        if (_disposed || window == _main) return;

        if (!_shown.TryGetValue(window, out var shown))
        {
            var kind = _kindOf(window);
            // Untracked windows get no entry, so they are asked about again each time they are
            // shown.
            if (kind == FloatingWindowKind.None) return;

            shown = new Shown();
            _shown.Add(window, shown);
            window.Closed += FloatingClosed;

            shown.Menu = _menuFor?.Invoke(window);

            // Once per window: an owned window is allowed into a full-screen Space, and the behavior that replaces is kept so it can be put back.
            if (kind == FloatingWindowKind.Owned && _server.WindowOf(window) is var native && native != 0)
            {
                shown.ReplacedBehavior = _server.AllowFullScreenSpace(native);
            }
        }

        // Removing before adding keeps a single subscription when a window is shown again before
        // it opened.
        window.Opened -= Opened;
        window.Opened += Opened;
    }

    private void Opened(object? sender, EventArgs args)
    {
        if (sender is not Window window) return;

        // Once per showing; Showing subscribes again the next time the window is shown.
        window.Opened -= Opened;

        // A window forgotten between showing and opening is not handled.
        if (_disposed || !_shown.TryGetValue(window, out var shown)) return;

        shown.FitWhenOpened = true;
        shown.JustOpened = true;

        // The fit waits until the opened frame has been set.
        Dispatcher.UIThread.Post(() => FitOnceOpened(window, shown), DispatcherPriority.Send);

        // A drag counts as begun on opening only until the queue has run through.
        Dispatcher.UIThread.Post(() => shown.JustOpened = false, DispatcherPriority.Background);

        // Ownership is checked at opening, since the owner may be set only when the window is
        // shown.
        if (window.Owner != _main)
        {
            // A window not owned by the main window is never attached, so any behavior replaced for it is put back.
            if (shown.ReplacedBehavior is { } replaced && _server.WindowOf(window) is var native && native != 0)
            {
                _server.RestoreCollectionBehavior(native, replaced);
            }
            shown.ReplacedBehavior = null;

            return;
        }

        // A window shown again keeps one set of handlers; it is attached on every opening.
        if (!_open.Contains(window))
        {
            _open.Add(window);
            window.Closing += FloatingClosing;
            window.PropertyChanged += FloatingPropertyChanged;
        }

        Attach(window);
    }

    /// <summary>
    /// Fits the window in the working area once after it is opened, unless a drag has taken the fit over.
    /// </summary>
    private void FitOnceOpened(Window window, Shown shown)
    {
        // A drag begun as the window opened does the fit when it ends instead (see DragStarted).
        if (!shown.FitWhenOpened) return;
        shown.FitWhenOpened = false;

        // The window must still be visible and be the same tracked entry; a window closed and
        // shown again has a new Shown.
        if (!_disposed && window.IsVisible && _shown.TryGetValue(window, out var current) && current == shown)
        {
            KeepInWorkingArea(window);
        }
    }

    /// <summary>
    /// Defers the fit of a window that has just opened until the drag begun on it ends.
    /// </summary>
    internal void DragStarted(Window window)
    {
        // Only a drag begun before the Background post clears JustOpened defers the fit; later
        // drags leave the window where it is dropped.
        if (_disposed || !_shown.TryGetValue(window, out var shown) || !shown.JustOpened) return;
        shown.FitWhenOpened = false;

        // The fit is done when the drag ends (see DragEnded).
        shown.FitWhenDropped = true;
    }

    /// <summary>
    /// Fits in the working area a window whose fit <see cref="DragStarted"/> deferred.
    /// </summary>
    internal void DragEnded(Window window)
    {
        if (_disposed || !_shown.TryGetValue(window, out var shown) || !shown.FitWhenDropped) return;
        shown.FitWhenDropped = false;

        if (window.IsVisible)
        {
            KeepInWorkingArea(window);
        }
    }

    /// <summary>
    /// Moves, and if need be shrinks, a normal window so that its frame lies within the working area of one of its screens.
    /// </summary>
    private void KeepInWorkingArea(Window window)
    {
        // Maximised, minimised or full-screen windows are placed by the system and not moved.
        if (window.WindowState != WindowState.Normal) return;

        // The frame where it is known, the client area otherwise.
        var size = window.FrameSize ?? window.ClientSize;
        // A window not yet measured has no size to fit.
        if (size is not { Width: > 0, Height: > 0 }) return;

        var screens = _screensOf(window);
        var position = window.Position;
        var (targetPosition, targetSize) = MainWindowPlacement.Place(
            new MainWindowPlacement(position.X, position.Y, size.Width, size.Height, false),
            screens.All, screens.Primary);

        // A frame exactly the size of a working area is made one pixel smaller each way.
        var frame = new PixelRect(targetPosition, PixelSize.FromSize(targetSize, 1));
        if (screens.All.Any(screen => screen.WorkingArea == frame))
        {
            // Width 1920 and height 1080 on a working area of that size give 1919 by 1079, never
            // less than 1 each way.
            targetSize = new Size(Math.Max(1, targetSize.Width - 1), Math.Max(1, targetSize.Height - 1));
        }

        if (targetSize != size)
        {
            // Width and Height size the client area, so the frame's reduction is taken off the client size.
            var client = window.ClientSize;
            // Frame 800 wide, target 700 and client 780 give Width 680, keeping the frame's extra
            // width for the chrome.
            window.Width = Math.Max(1, client.Width - (size.Width - targetSize.Width));
            window.Height = Math.Max(1, client.Height - (size.Height - targetSize.Height));
        }

        if (targetPosition == position) return;

        // A ChromedWindow is moved through MoveTo rather than by setting Position.
        if (window is ChromedWindow chromed)
        {
            chromed.MoveTo(targetPosition);
            return;
        }

        window.Position = targetPosition;
    }

    private void FloatingClosing(object? sender, WindowClosingEventArgs args)
    {
        if (sender is not Window window) return;

        // Detached before closing, so the main window never holds a closed child.
        Detach(window);

        // If the close is cancelled, the window is still open and visible afterwards, and is attached again.
        Dispatcher.UIThread.Post(() =>
        {
            // Background priority lets the close finish or be cancelled before this runs.
            if (_disposed || !_open.Contains(window) || !window.IsVisible) return;
            Attach(window);
        }, DispatcherPriority.Background);
    }

    private void FloatingPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (_disposed || sender is not Window window || args.Property != Window.WindowStateProperty) return;

        // A minimised window leaves the main window; restoring it attaches it again.
        if (window.WindowState == WindowState.Minimized)
        {
            Detach(window);
        }
        else if (args.OldValue is WindowState old && old == WindowState.Minimized)
        {
            Attach(window);
        }
    }

    /// <summary>
    /// Detaches a closed window and stops tracking it.
    /// </summary>
    private void FloatingClosed(object? sender, EventArgs args)
    {
        if (sender is not Window window) return;

        if (_open.Contains(window))
        {
            Detach(window);
        }

        // Forget runs even for a window never opened, so its menu and handlers go as well.
        Forget(window);
    }

    private void Forget(Window window)
    {
        window.Opened -= Opened;
        window.Closing -= FloatingClosing;
        window.Closed -= FloatingClosed;
        window.PropertyChanged -= FloatingPropertyChanged;

        _open.Remove(window);

        if (_shown.Remove(window, out var shown))
        {
            // The menu is disposed only once the window stops being tracked, not when it is
            // hidden.
            shown.Menu?.Dispose();
        }
    }

    #endregion

    #region Main window

    private void MainPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (_disposed || args.Property != Window.WindowStateProperty) return;

        // The state is kept here because the change may be reported before the previous value is
        // known otherwise.
        var before = _mainState;
        var after = _main.WindowState;
        _mainState = after;

        // While the main window is minimised, the open windows are detached and those not minimised themselves are ordered out.
        if (after == WindowState.Minimized)
        {
            foreach (var window in _open.ToArray())
            {
                Detach(window);

                // Windows already minimised stay in the Dock; the others are hidden with the main
                // window.
                if (window.WindowState != WindowState.Minimized && _server.WindowOf(window) is var other && other != 0)
                {
                    _server.OrderOut(other);
                }
            }

            return;
        }

        // A repeated notice of the same state, other than minimised, does nothing.
        if (before == after) return;

        // Any other change of state attaches the open windows again.
        AttachAll();

        // Around full screen, once more after the transition has had time to finish.
        if (before == WindowState.FullScreen || after == WindowState.FullScreen)
        {
            // Stopped then started, so the allowance runs again from this change.
            _afterFullScreen.Stop();
            _afterFullScreen.Start();
        }
    }

    private void AttachAll()
    {
        foreach (var window in _open.ToArray())
        {
            Attach(window);
        }
    }

    #endregion

    #region Attaching

    private void Attach(Window window)
    {
        // Nothing is attached while either window is hidden or minimised; a later restore or state
        // change does it.
        if (_disposed || !window.IsVisible || !_main.IsVisible || _main.WindowState == WindowState.Minimized || window.WindowState == WindowState.Minimized) return;

        var owner = _server.WindowOf(_main);
        var child = _server.WindowOf(window);
        // A window that has no native window yet, or shares the main window's, is left alone.
        if (owner == 0 || child == 0 || owner == child) return;

        _server.Attach(owner, child);
    }

    private void Detach(Window window)
    {
        // Unlike Attach, this runs after disposal and for hidden windows, so a window can always
        // be let go.
        var owner = _server.WindowOf(_main);
        var child = _server.WindowOf(window);
        if (owner == 0 || child == 0 || owner == child) return;

        _server.Detach(owner, child);
    }

    #endregion

    private void MainClosed(object? sender, EventArgs args)
    {
        Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so handlers raised while forgetting windows do nothing.
        _disposed = true;

        _afterFullScreen.Stop();
        _showing.Dispose();

        _main.PropertyChanged -= MainPropertyChanged;
        _main.Closed -= MainClosed;

        // Copied because Forget removes entries from _shown.
        foreach (var window in _shown.Keys.ToArray())
        {
            Forget(window);
        }
    }

    /// <summary>
    /// What is kept for a tracked window: its menu, which is disposed once the window is forgotten, and the collection behavior replaced to let it into a full-screen Space. It also holds the state of its fit after opening.
    /// </summary>
    private sealed class Shown
    {
        internal IDisposable? Menu;
        /// <summary>
        /// Null when nothing was replaced or it has already been put back.
        /// </summary>
        internal nuint? ReplacedBehavior;

        /// <summary>
        /// Whether the fit after opening is still to be done; a drag begun as the window opened cancels it (see <see cref="DragStarted"/>).
        /// </summary>
        internal bool FitWhenOpened;
        /// <summary>
        /// True from opening until the Background-priority post runs.
        /// </summary>
        internal bool JustOpened;
        /// <summary>
        /// Set by DragStarted and cleared when DragEnded fits the window.
        /// </summary>
        internal bool FitWhenDropped;
    }
}
