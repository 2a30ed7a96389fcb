/*
 * Keeps the native menu's Full Screen, Minimize and Zoom items consistent with the windows: the
 * Full Screen header follows the main window's state, while Minimize and Zoom enablement follow
 * the target window. MacMenuBar refreshes once on construction and again whenever a relevant
 * property changes, and Dispose removes its handlers. MacGreenButton puts itself in place of the
 * title bar's full-screen command and wraps it. Tunnel handlers record whether the current left
 * press or release carries Option, and bubble handlers clear that flag, so only an Execute raised
 * while that pointer event is being routed sees it set.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The native menu bar's Full Screen, Minimize and Zoom items. Their header and enablement
/// follow the state of the windows they drive.
/// </summary>
sealed class MacMenuBar : IDisposable
{
    private readonly Window _main;
    /// <summary>
    /// May be the same window as _main; enablement is read from this one.
    /// </summary>
    private readonly Window _target;
    private bool _disposed;

    internal MacMenuBar(
        Window main, Window target,
        NativeMenu menu, NativeMenuItem fullScreen, NativeMenuItem minimize, NativeMenuItem zoom)
    {
        _main = main;
        _target = target;
        Menu = menu;
        FullScreen = fullScreen;
        Minimize = minimize;
        Zoom = zoom;

        // Runs before subscribing so the items are correct from the start.
        Refresh();
        main.PropertyChanged += WindowPropertyChanged;
        // Skipped when both are one window; otherwise every change would call Refresh twice.
        // Dispose mirrors this check.
        if (!ReferenceEquals(target, main)) target.PropertyChanged += WindowPropertyChanged;
    }

    internal NativeMenu Menu { get; }
    internal NativeMenuItem FullScreen { get; }
    internal NativeMenuItem Minimize { get; }
    internal NativeMenuItem Zoom { get; }

    private void WindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Only these four properties affect the three items, so other changes are ignored.
        if (args.Property == Window.WindowStateProperty
            || args.Property == Window.CanResizeProperty
            || args.Property == Window.CanMinimizeProperty
            || args.Property == Window.CanMaximizeProperty) Refresh();
    }

    private void Refresh()
    {
        FullScreen.Header = MacDesktopIntegration.FullScreenHeader(_main.WindowState);
        Minimize.IsEnabled = MacDesktopIntegration.CanMinimize(_target);
        Zoom.IsEnabled = MacDesktopIntegration.CanZoom(_target);
    }

    public void Dispose()
    {
        // A repeated Dispose returns here without unsubscribing again.
        if (_disposed) return;
        _disposed = true;
        _main.PropertyChanged -= WindowPropertyChanged;
        if (!ReferenceEquals(_target, _main)) _target.PropertyChanged -= WindowPropertyChanged;
    }
}

/// <summary>
/// Replaces the title bar's full-screen command. A plain click toggles full screen; an
/// Option-click on a resizable window toggles between normal and maximized instead.
/// </summary>
sealed class MacGreenButton : ICommand
{
    private readonly Window _window;
    private readonly ICommand _fullScreen;
    private EventHandler? _canExecuteChanged;
    private bool _optionClick;

    internal MacGreenButton(Window window, ActiproSoftware.UI.Avalonia.Controls.WindowTitleBar titleBar)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(titleBar);
        _window = window;
        // The existing command has to be read before the property is overwritten with this
        // instance; reading it afterward would make the wrapper call itself.
        _fullScreen = titleBar.ToggleFullScreenCommand
            ?? throw new InvalidOperationException("The title bar has no full-screen command.");
        titleBar.ToggleFullScreenCommand = this;

        window.PropertyChanged += (_, args) =>
        {
            // This raises only the handlers kept in _canExecuteChanged, which are also attached to
            // the wrapped command.
            if (args.Property == Window.CanResizeProperty) _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        };
        titleBar.PropertyChanged += (_, args) =>
        {
            if (args.Property == ActiproSoftware.UI.Avalonia.Controls.Primitives.ChromedTitleBar.CanResizeProperty)
                _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        };

        // Option's state is captured while the press and release tunnel through the title bar.
        titleBar.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
            _optionClick = args.GetCurrentPoint(null).Properties.IsLeftButtonPressed
                && args.KeyModifiers.HasFlag(KeyModifiers.Alt),
            RoutingStrategies.Tunnel, handledEventsToo: true);
        // On release the left button is no longer pressed, so the button that started the press is
        // checked instead.
        titleBar.AddHandler(InputElement.PointerReleasedEvent, (_, args) =>
            _optionClick = args.InitialPressMouseButton == MouseButton.Left
                && args.KeyModifiers.HasFlag(KeyModifiers.Alt),
            RoutingStrategies.Tunnel, handledEventsToo: true);

        // Cleared again once the events have bubbled back up.
        titleBar.AddHandler(InputElement.PointerPressedEvent, (_, _) => _optionClick = false,
            RoutingStrategies.Bubble, handledEventsToo: true);
        titleBar.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _optionClick = false,
            RoutingStrategies.Bubble, handledEventsToo: true);
    }

    #region Commands

    public event EventHandler? CanExecuteChanged
    {
        // Subscribers are attached to both this wrapper and the wrapped command, so either one can
        // notify them.
        add { _canExecuteChanged += value; _fullScreen.CanExecuteChanged += value; }
        remove { _canExecuteChanged -= value; _fullScreen.CanExecuteChanged -= value; }
    }

    /// <summary>
    /// Enablement comes entirely from the wrapped command; the Option path has no separate check.
    /// </summary>
    public bool CanExecute(object? parameter) => _fullScreen.CanExecute(parameter);

    public void Execute(object? parameter)
    {
        // For example, an Option-click on a resizable Normal window makes it Maximized, and on a
        // Maximized one makes it Normal; a window that is not resizable, or in any other state,
        // falls through to the full-screen toggle.
        if (_optionClick && _window.CanResize && _window.WindowState is WindowState.Normal or WindowState.Maximized)
            _window.WindowState = _window.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
        else _fullScreen.Execute(parameter);
    }

    #endregion
}
