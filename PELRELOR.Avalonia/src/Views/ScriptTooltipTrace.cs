using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Rendering;
using PELRELOR.Contracts.Logging;
using Microsoft.Extensions.Logging;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Records how the script editor's tooltips show, so a tip that appears in one
/// place and vanishes in another can be explained from the log rather than
/// from a guess: when the pointer entered or left the text, where it moved and
/// hovered, where a popup was shown, and whether a tooltip on the text view
/// closed outside <see cref="ClosingByPelrelor"/>.
///
/// Written only when the process was started with
/// <c>PELRELOR_TRACE_SCRIPT_TOOLTIP=1</c>, or while a test holds a capture.
/// </summary>
internal sealed class ScriptTooltipTrace
{
    internal const string VariableName = "PELRELOR_TRACE_SCRIPT_TOOLTIP";

    /// <summary>
    /// Read once per process; a change to the variable after start-up has no effect, and only the
    /// exact value "1" counts.
    /// </summary>
    private static readonly bool Requested = Environment.GetEnvironmentVariable(VariableName) == "1";
    private static Action<string>? _sink;
    private static Action<string>? _testSink;
    private static bool _classHandlerInstalled;

    /// <summary>
    /// A depth rather than a flag, so a close that runs inside another close still counts as closed
    /// by PELRELOR until the outermost one returns.
    /// </summary>
    private static int _closingByPelrelor;

    private ScriptTooltipTrace()
    {
    }

    /// <summary>
    /// Whether there is anywhere for a line to go: the application's log when
    /// this process was asked for it at start-up, or a capture while a test
    /// holds one. The test capture answers even when the variable is unset.
    /// </summary>
    internal static bool IsEnabled => Requested || _testSink != null;

    /// <summary>
    /// Remembers the sink it installed so disposal can tell whether a later capture has replaced
    /// it.
    /// </summary>
    private sealed class TestCapture(Action<string> sink) : IDisposable
    {
        public void Dispose()
        {
            // A test that captured after another gave way to it restores
            // nothing it did not take.
            if (ReferenceEquals(_testSink, sink))
                _testSink = null;
        }
    }

    /// <summary>
    /// Routes trace lines into the application's log, so the lines are written
    /// the way every other log line is. Does nothing unless the process was
    /// started with the flag, or when a log is already connected.
    /// </summary>
    internal static void Connect(ILoggerService logs)
    {
        ArgumentNullException.ThrowIfNull(logs);
        // Repeated calls keep the first logger, and the class handler and "trace on" line are only
        // produced once.
        if (!Requested || _sink != null)
            return;
        var logger = logs.CreateSystemLogger<ScriptTooltipTrace>();
        _sink = line => logger.LogInformation("{Line}", line);
        InstallClassHandler();
        Write("trace on");
    }

    /// <summary>
    /// Captures lines while a test holds the subscription, without the
    /// process-start environment flag and without connecting the logging
    /// service.
    /// </summary>
    internal static IDisposable CaptureForTests(Action<string> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // A second capture replaces the first outright; the first one's disposal then leaves the
        // second in place.
        _testSink = sink;
        InstallClassHandler();
        return new TestCapture(sink);
    }

    /// <summary>
    /// Lines are dropped silently when neither sink is set, so callers need not check IsEnabled for
    /// correctness, only to skip building the text.
    /// </summary>
    internal static void Write(string line)
    {
        // The test sink wins over the application's log.
        var sink = _testSink ?? _sink;
        if (sink == null)
            return;
        try
        {
            sink("[tooltip] " + line);
        }
        catch (Exception e) when (e is ObjectDisposedException or IOException)
        {
            // The logging service going away must not throw an application
            // thread out through a trace line.
        }
    }

    /// <summary>
    /// Runs a close of a tooltip that the editor decides on itself; a tip on
    /// the text view that closes outside of this is traced as not closed by
    /// PELRELOR.
    /// </summary>
    internal static void ClosingByPelrelor(Action close)
    {
        // Not interlocked: the count assumes closes happen on the UI thread, where the class
        // handler also reads it.
        _closingByPelrelor++;
        try
        {
            // Any tooltip closing synchronously inside this call sees a non-zero count; a close
            // deferred past the return does not.
            close();
        }
        finally
        {
            _closingByPelrelor--;
        }
    }

    internal static string Point(global::Avalonia.Point point) => $"{point.X:0},{point.Y:0}";

    /// <summary>
    /// PointToScreen is only meaningful once attached; detached visuals report view coordinates
    /// alone.
    /// </summary>
    internal static string Where(global::Avalonia.Visual visual, global::Avalonia.Point point) =>
        visual.IsAttachedToVisualTree()
            ? $"view {Point(point)} screen {visual.PointToScreen(point).X},{visual.PointToScreen(point).Y}"
            : $"view {Point(point)}";

    /// <summary>
    /// Returns null when tracing is off: there is nothing to attach, and no
    /// handler that checks a flag later.
    /// </summary>
    internal static IDisposable? Attach(CSharpScriptEditor editor)
    {
        if (!IsEnabled)
            return null;
        return new EditorHooks(editor);
    }

    /// <summary>
    /// Watches <see cref="ToolTip.IsOpenProperty"/> on every control through a
    /// class handler, installed once per process.
    /// </summary>
    private static void InstallClassHandler()
    {
        // The flag is never reset, so the handler stays installed for the rest of the process even
        // after a test capture ends.
        if (_classHandlerInstalled)
            return;
        _classHandlerInstalled = true;
        ToolTip.IsOpenProperty.Changed.AddClassHandler<Control>(TipOpenChanged);
    }

    private static void TipOpenChanged(Control control, AvaloniaPropertyChangedEventArgs args)
    {
        // The handler outlives any test capture, so it checks again on every change and costs only
        // this test once nothing listens.
        if (!IsEnabled)
            return;
        var opening = args.NewValue is true;
        var owner = control.Name is { Length: > 0 } name ? name : control.GetType().Name;
        var contentControl = ToolTip.GetTip(control) as Control;
        var content = contentControl?.Name is { Length: > 0 } contentName ? "/" + contentName : "";
        // Only closes on the text view are marked; a tip closing on any other control is never
        // tagged, whatever the depth.
        var where = !opening && control is TextView && _closingByPelrelor == 0 ? " (not by PELRELOR)" : "";
        Write($"tip {(opening ? "open" : "closed")} {owner}{content}{where}");
    }

    private sealed class MoveLines : IDisposable
    {
        // Moves closer together than this are folded into one line.
        internal static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(200);

        private readonly bool _countsBeforeView;
        // A timer so that the moves folded in at the end of a burst are still
        // written once the pointer stops.
        private readonly DispatcherTimer _flush = new(DispatcherPriority.Background)
            { Interval = Interval };
        /// <summary>
        /// Starts at zero, so the first move of a run always writes a line at once rather than
        /// waiting for the timer.
        /// </summary>
        private long _lastLine;
        private int _count;
        private int _handled;
        private int _handledBefore;
        private string _last = "";

        internal MoveLines(bool countsBeforeView)
        {
            _countsBeforeView = countsBeforeView;
            _flush.Tick += (_, _) => Flush();
        }

        internal void Add(string what, bool handled, bool handledBefore = false)
        {
            _count++;
            if (handled)
                _handled++;
            if (handledBefore)
                _handledBefore++;
            _last = what;
            // Example: with 200 ms, a move 250 ms after the last written line flushes immediately;
            // one 50 ms after it is counted and the timer writes it later.
            if (Stopwatch.GetElapsedTime(_lastLine) >= Interval)
                Flush();
            else if (!_flush.IsEnabled)
                _flush.Start();
        }

        private void Flush()
        {
            _flush.Stop();
            if (_count == 0)
                return;
            Write(_countsBeforeView
                ? $"{_last} n={_count} handled={_handled} handled-before-view={_handledBefore}"
                : $"{_last} n={_count} handled={_handled}");
            // Counts restart per line, so n is the number of moves folded into that one line, and
            // _last shows only the latest position.
            _count = _handled = _handledBefore = 0;
            _lastLine = Stopwatch.GetTimestamp();
        }

        public void Dispose() => _flush.Stop();
    }

    private sealed class EditorHooks : IDisposable
    {
        private readonly CSharpScriptEditor _editor;
        private readonly TextView _view;
        private readonly ToolTip[] _tips;
        // Moves over the text view, and moves inside its bounds that were
        // routed to some other control.
        private readonly MoveLines _moves = new(countsBeforeView: true);
        private readonly MoveLines _routedElsewhere = new(countsBeforeView: false);
        private bool _handledBeforeView;
        private Window? _window;

        internal EditorHooks(CSharpScriptEditor editor)
        {
            _editor = editor;
            _view = editor.TextArea.TextView;
            // Only these two tooltips are followed for popup show and gone; other tips on the view
            // appear only through the class handler.
            _tips = [editor.Diagnostics.Tooltip, editor.QuickInfo.Tooltip];

            // Handled events are seen too, so a move or hover that something
            // else answered is still traced.
            _view.AddHandler(InputElement.PointerEnteredEvent, Entered, RoutingStrategies.Direct, handledEventsToo: true);
            _view.AddHandler(InputElement.PointerExitedEvent, Exited, RoutingStrategies.Direct, handledEventsToo: true);
            // The tunnel pass records whether anything handled the move before
            // it reached the view; the bubble pass counts it.
            _view.AddHandler(InputElement.PointerMovedEvent, MovedIntoView, RoutingStrategies.Tunnel, handledEventsToo: true);
            // Both handlers rely on the tunnel pass running before the bubble pass for the same
            // move; the flag is reset after each bubble so it never carries into the next move.
            _view.AddHandler(InputElement.PointerMovedEvent, Moved, RoutingStrategies.Bubble, handledEventsToo: true);
            _view.AddHandler(TextView.PreviewPointerHoverEvent, Hover, RoutingStrategies.Tunnel, handledEventsToo: true);
            _view.AddHandler(TextView.PointerHoverStoppedEvent, HoverStopped, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);

            foreach (var tip in _tips)
            {
                tip.AttachedToVisualTree += PopupShown;
                tip.DetachedFromVisualTree += PopupGone;
            }

            // The window is followed as the editor is attached and detached.
            _editor.AttachedToVisualTree += EditorAttached;
            _editor.DetachedFromVisualTree += EditorDetached;
            ConnectWindow();
        }

        private void Entered(object? sender, PointerEventArgs args) =>
            Write("enter " + Where(_view, args.GetPosition(_view)));

        private void Exited(object? sender, PointerEventArgs args) =>
            Write("leave " + Where(_view, args.GetPosition(_view)));

        private void MovedIntoView(object? sender, PointerEventArgs args) =>
            _handledBeforeView = args.Handled;

        private void Moved(object? sender, PointerEventArgs args)
        {
            _moves.Add("move " + Where(_view, args.GetPosition(_view)), args.Handled, _handledBeforeView);
            _handledBeforeView = false;
        }

        private void MovedInWindow(object? sender, PointerEventArgs args)
        {
            // Only moves inside the view's bounds whose source is neither the
            // view nor anything within it: those never reach the view's own
            // handlers.
            if (args.Source is Visual source && (source == _view || _view.IsVisualAncestorOf(source)))
                return;
            var point = args.GetPosition(_view);
            // GetPosition returns view-relative coordinates, so containment is tested against a
            // rect at the origin with the view's size, not against Bounds itself.
            if (!_view.IsAttachedToVisualTree() || !new Rect(_view.Bounds.Size).Contains(point))
                return;
            var closestControl = (args.Source as Control)?.Name is { Length: > 0 } sourceName
                ? sourceName
                : args.Source?.GetType().Name ?? "none";
            _routedElsewhere.Add($"move over view routed to {closestControl} {Where(_view, point)}", args.Handled);
        }

        private void Hover(object? sender, PointerEventArgs args) =>
            Write($"hover {Where(_view, args.GetPosition(_view))} handled={args.Handled}");

        private void HoverStopped(object? sender, PointerEventArgs args) =>
            Write("hover stopped");

        private void PopupShown(object? sender, VisualTreeAttachmentEventArgs args)
        {
            if (sender is not ToolTip tip)
                return;
            // Posted at background priority so position and size are read
            // after the popup has been laid out.
            Dispatcher.UIThread.Post(() =>
            {
                if (!tip.IsAttachedToVisualTree())
                    return;
                // Screen position of the tip's own top-left corner.
                var point = tip.PointToScreen(default);
                Write($"popup {tip.Name} shown at screen {point.X},{point.Y} size {tip.Bounds.Width:0}x{tip.Bounds.Height:0}");
            }, DispatcherPriority.Background);
        }

        private void PopupGone(object? sender, VisualTreeAttachmentEventArgs args)
        {
            if (sender is ToolTip tip)
                Write($"popup {tip.Name} gone");
        }

        private void EditorAttached(object? sender, VisualTreeAttachmentEventArgs args) =>
            ConnectWindow();

        private void EditorDetached(object? sender, VisualTreeAttachmentEventArgs args) =>
            DisconnectWindow();

        private void ConnectWindow()
        {
            // The editor may move into another window; whatever belonged to
            // the old one is given up first.
            DisconnectWindow();
            // Only a Window is followed; with any other top level, or none, no window events or
            // moves are traced.
            _window = TopLevel.GetTopLevel(_editor) as Window;
            if (_window == null)
                return;
            _window.Activated += WindowActivated;
            _window.Deactivated += WindowDeactivated;
            _window.AddHandler(InputElement.PointerMovedEvent, MovedInWindow, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        private void DisconnectWindow()
        {
            if (_window == null)
                return;
            _window.Activated -= WindowActivated;
            _window.Deactivated -= WindowDeactivated;
            // Handlers are removed from the same window they were added to, which is why _window
            // is kept until here.
            _window.RemoveHandler(InputElement.PointerMovedEvent, MovedInWindow);
            _window = null;
        }

        private static void WindowActivated(object? sender, EventArgs args) =>
            Write("window active");

        private static void WindowDeactivated(object? sender, EventArgs args) =>
            Write("window inactive");

        public void Dispose()
        {
            _view.RemoveHandler(InputElement.PointerEnteredEvent, Entered);
            _view.RemoveHandler(InputElement.PointerExitedEvent, Exited);
            _view.RemoveHandler(InputElement.PointerMovedEvent, MovedIntoView);
            _view.RemoveHandler(InputElement.PointerMovedEvent, Moved);
            // Stops pending flush timers, so moves folded in but not yet written are dropped
            // rather than written after the hooks are gone.
            _moves.Dispose();
            _routedElsewhere.Dispose();
            _view.RemoveHandler(TextView.PreviewPointerHoverEvent, Hover);
            _view.RemoveHandler(TextView.PointerHoverStoppedEvent, HoverStopped);
            foreach (var tip in _tips)
            {
                tip.AttachedToVisualTree -= PopupShown;
                tip.DetachedFromVisualTree -= PopupGone;
            }
            _editor.AttachedToVisualTree -= EditorAttached;
            _editor.DetachedFromVisualTree -= EditorDetached;
            DisconnectWindow();
        }
    }
}
