using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// A puff of grey cloud where a sender delivered text, so bytes the
/// application wrote become visible going out rather than only showing up in
/// the receiver's log afterwards. It floats over the window, clips to its own
/// bounds, and ignores the pointer.
/// </summary>
/// <remarks>
/// The elapsed time comes from a clock passed in, so tests can drive the
/// animation; a timer advances it while any puff is left.
/// </remarks>
public sealed class SenderSmokeLayer : Control
{
    /// <summary>
    /// Each puff adds four or five clouds, so at most about twenty puffs' worth stay alive
    /// together.
    /// </summary>
    internal const int MaximumClouds = 96;

    /// <summary>
    /// How long a puff stays on screen, from the moment it starts.
    /// </summary>
    internal static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(2.7);

    // Sends closer together than this add no further puff; without it the list
    // and the redraw it forces grow with the throughput.
    private static readonly TimeSpan MinimumPuffInterval = TimeSpan.FromMilliseconds(30);

    private static readonly Pen CloudOutline = new(Brushes.Gray);

    private readonly Func<TimeSpan> _elapsed;
    private readonly DispatcherTimer _timer;
    private readonly List<Cloud> _clouds = new();
    /// <summary>
    /// MinValue marks "no puff yet", so the first puff is never throttled.
    /// </summary>
    private TimeSpan _lastPuff = TimeSpan.MinValue;
    private bool _effectEnabled;

    /// <summary>
    /// Without the animation a puff drawn once would sit where it ended: a
    /// timer advances it while any is left, and each frame is a repaint of
    /// this control.
    /// </summary>
    public SenderSmokeLayer() : this(CreateClock())
    {
    }

    internal SenderSmokeLayer(Func<TimeSpan> elapsed)
    {
        _elapsed = elapsed ?? throw new ArgumentNullException(nameof(elapsed));
        // Lets pointer input pass through to the window below, since the layer covers it.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;

        // About 30 frames per second while clouds remain.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Advance();

        // Torn down with the window it floats over, whatever the effect toggle
        // last was: a retained one would keep redrawing behind a closed host.
        DetachedFromVisualTree += (_, _) => Clear();
        // Nothing is drawn while hidden.
        PropertyChanged += (_, args) =>
        {
            if (args.Property == IsVisibleProperty && !IsVisible)
                Clear();
        };
    }

    /// <summary>
    /// The preference this control must mirror; while it is off nothing is
    /// drawn and the animation is stopped, whatever was showing before.
    /// </summary>
    internal bool EffectEnabled
    {
        get => _effectEnabled;
        set
        {
            _effectEnabled = value;
            if (!value)
                Clear();
        }
    }

    /// <summary>How many clouds are left to draw, for the tests that watch them age out.</summary>
    internal int ActiveCloudCount => _clouds.Count;

    internal bool IsAnimationRunning => _timer.IsEnabled;

    /// <summary>
    /// Starts a puff where the sender wrote, unless the effect is off, the
    /// layer cannot be seen, or the location lies outside it.
    /// </summary>
    internal void Puff(Point location)
    {
        // Checked before any work: this runs for every send even while the
        // effect is off.
        if (!_effectEnabled || !this.IsAttachedToVisualTree() || !IsEffectivelyVisible
            || double.IsNaN(location.X) || double.IsNaN(location.Y)
            || double.IsInfinity(location.X) || double.IsInfinity(location.Y)
            || !new Rect(Bounds.Size).Contains(location))
            return;
        var now = _elapsed();
        // Expired clouds are dropped before the overflow count, so only live clouds compete for
        // the maximum.
        Expire(now);
        if (_lastPuff != TimeSpan.MinValue && now - _lastPuff < MinimumPuffInterval)
            return;
        _lastPuff = now;
        // Upper bound is exclusive: four or five clouds per puff.
        var count = Random.Shared.Next(4, 6);
        // The oldest clouds make room so no more than the maximum are alive.
        var overflow = Math.Max(0, _clouds.Count + count - MaximumClouds);
        if (overflow > 0)
            _clouds.RemoveRange(0, overflow);
        for (var i = 0; i < count; i++)
        {
            // Next excludes 20, so each radius is 5 to 9.5 in half steps, before growing up to
            // three times over the lifetime.
            var radiusX = Random.Shared.Next(10, 20) / 2.0;
            var radiusY = Random.Shared.Next(10, 20) / 2.0;
            _clouds.Add(new Cloud(
                location,
                radiusX,
                radiusY,
                TargetScale: 2.0 + Random.Shared.NextDouble(),
                Drift: new Vector(
                    20 - (40 * Random.Shared.NextDouble()),
                    20 - (40 * Random.Shared.NextDouble())),
                now));
        }

        if (!_timer.IsEnabled)
            _timer.Start();
        InvalidateVisual();
    }

    internal void Clear()
    {
        _timer.Stop();
        _clouds.Clear();
        _lastPuff = TimeSpan.MinValue;
        InvalidateVisual();
    }

    internal void Advance()
    {
        // Once the effect is off or the layer cannot be seen, the animation
        // stops until the next puff.
        if (!_effectEnabled || !this.IsAttachedToVisualTree() || !IsEffectivelyVisible)
        {
            Clear();
            return;
        }
        Expire(_elapsed());
        // The timer stops itself once nothing is left; the last invalidate still repaints to erase
        // the final frame.
        if (_clouds.Count == 0)
            _timer.Stop();
        InvalidateVisual();
    }

    /// <summary>
    /// One ellipse per cloud, grey outline and silver fill, growing, drifting
    /// and fading over its lifetime. The fade is applied by
    /// <see cref="DrawingContext.PushOpacity"/> rather than by the brush, since
    /// the brushes here are shared.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var now = _elapsed();
        foreach (var cloud in _clouds)
        {
            // Clamped because Render can run before Expire has removed a cloud that is past its
            // lifetime.
            var progress = Math.Clamp((now - cloud.Created) / Lifetime, 0.0, 1.0);
            if (progress >= 1.0)
                continue;
            // Example: TargetScale 2.5 at half the lifetime gives scale 1.75; opacity there is
            // 0.15, starting from 0.3.
            var scale = 1.0 + ((cloud.TargetScale - 1.0) * progress);
            using (context.PushOpacity(0.3 * (1 - progress)))
            {
                context.DrawEllipse(
                    Brushes.Silver,
                    CloudOutline,
                    cloud.Location + (cloud.Drift * progress),
                    cloud.RadiusX * scale,
                    cloud.RadiusY * scale);
            }
        }
    }

    /// <summary>
    /// Uses the same boundary as Render, so a cloud is dropped exactly when it would no longer be
    /// drawn.
    /// </summary>
    private void Expire(TimeSpan now) => _clouds.RemoveAll(cloud => now - cloud.Created >= Lifetime);

    private static Func<TimeSpan> CreateClock()
    {
        var clock = Stopwatch.StartNew();
        return () => clock.Elapsed;
    }

    private sealed record Cloud(
        Point Location,
        double RadiusX,
        double RadiusY,
        double TargetScale,
        Vector Drift,
        TimeSpan Created);
}
