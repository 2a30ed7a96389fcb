/*
 * Colors occurrences of macro monitoring phrases in an AvaloniaEdit text view, using each macro
 * item's own foreground color unless that item uses the default. The colorizer registers itself as
 * a line transformer. While the view is attached to the visual tree, it listens to the macro list,
 * the Applied event and each item's property changes. Any of these queue a single
 * background-priority rebuild of an immutable rule snapshot, followed by a redraw. ColorizeLine
 * and MatchesForLine both scan lines through FindForRule, and Dispose detaches every handler and
 * clears the state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using PELRELOR.ViewModel.DialogViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed class MacroPhraseColorizer : DocumentColorizingTransformer, IDisposable
{
    private TextView? _view;
    private MacroDlgVM? _source;
    /// <summary>
    /// Items whose PropertyChanged is hooked, kept in step with the macro list by RefreshSnapshot
    /// so removed items get unhooked and no item is hooked twice.
    /// </summary>
    private readonly HashSet<MacroItem> _observed = new();
    private bool _subscribed;
    private bool _disposed;
    /// <summary>
    /// Holds 1 while a refresh is posted but has not yet run, so Interlocked.Exchange collapses a
    /// burst of change events into one posted refresh.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Replaced as a whole and never mutated, so each colorizing pass sees one consistent set of
    /// rules.
    /// </summary>
    private Rule[] _rules = [];

    public MacroPhraseColorizer(TextView view, MacroDlgVM source)
    {
        VerifyAccess();
        _view = view ?? throw new ArgumentNullException(nameof(view));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        view.LineTransformers.Add(this);
        view.AttachedToVisualTree += Attached;
        view.DetachedFromVisualTree += Detached;
        view.ActualThemeVariantChanged += ThemeChanged;
        // When the view is not attached, rules are still built once so the first render has
        // colors, but no events are hooked until Attached fires.
        if (view.IsAttachedToVisualTree()) Subscribe();
        else RefreshSnapshot();
    }

    internal int RuleCount => _rules.Length;
    /// <summary>
    /// Incremented by every RefreshSnapshot that gets past the null source check.
    /// </summary>
    internal int SnapshotCount { get; private set; }

    private static void VerifyAccess()
    {
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException("Macro presentation belongs to the UI dispatcher.");
    }

    private void Attached(object? sender, VisualTreeAttachmentEventArgs args) => Subscribe();
    private void Detached(object? sender, VisualTreeAttachmentEventArgs args) => Unsubscribe();
    private void ThemeChanged(object? sender, EventArgs args)
    {
        if (!_disposed) _view?.Redraw();
    }

    private void Subscribe()
    {
        if (_disposed || _subscribed || _source is null) return;
        _subscribed = true;
        _source.MacroList.CollectionChanged += CollectionChanged;
        _source.Applied += Applied;
        RefreshSnapshot();
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        if (_source is not null)
        {
            _source.MacroList.CollectionChanged -= CollectionChanged;
            _source.Applied -= Applied;
        }
        foreach (var item in _observed)
            item.PropertyChanged -= ItemChanged;
        _observed.Clear();
    }

    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
        => QueueRefresh();
    private void Applied(object? sender, EventArgs args) => QueueRefresh();
    private void ItemChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null or empty property name means any property may have changed, so it also triggers a
        // refresh.
        if (string.IsNullOrEmpty(args.PropertyName) ||
            args.PropertyName is nameof(MacroItem.MonitoringText)
                or nameof(MacroItem.FoundTextForeground)
                or nameof(MacroItem.UseDefaultMonitoringFG))
            QueueRefresh();
    }

    private void QueueRefresh()
    {
        if (_disposed || Interlocked.Exchange(ref _queued, 1) != 0) return;
        // The posted callback holds only a weak reference, so a pending refresh does not keep a
        // colorizer alive.
        var weak = new WeakReference<MacroPhraseColorizer>(this);
        Dispatcher.UIThread.Post(() =>
        {
            if (!weak.TryGetTarget(out var owner)) return;
            // Cleared before rebuilding, so a change raised during the rebuild can queue another
            // refresh.
            Interlocked.Exchange(ref owner._queued, 0);
            if (!owner._disposed && owner._subscribed) owner.RefreshSnapshot();
        }, DispatcherPriority.Background);
    }

    private void RefreshSnapshot()
    {
        VerifyAccess();
        if (_source is null) return;
        var items = _source.MacroList.ToArray();
        // Item hooks are reconciled only while subscribed, matching Unsubscribe, which unhooks all
        // of them.
        if (_subscribed)
        {
            var current = items.ToHashSet();
            foreach (var removed in _observed.Where(item => !current.Contains(item)).ToArray())
            {
                removed.PropertyChanged -= ItemChanged;
                _observed.Remove(removed);
            }
            foreach (var added in current)
            {
                if (_observed.Add(added))
                    added.PropertyChanged += ItemChanged;
            }
        }
        _rules = items
            .Where(item => !item.UseDefaultMonitoringFG && !string.IsNullOrEmpty(item.MonitoringText))
            .Select(item =>
            {
                var color = item.FoundTextForeground;
                // Copies the item's A, R, G and B channels into an Avalonia Color, and the brush
                // is created once per snapshot rather than once per colorized line.
                var rendered = Color.FromArgb(color.A, color.R, color.G, color.B);
                return new Rule(item.MonitoringText, rendered, new ImmutableSolidColorBrush(rendered));
            })
            .ToArray();
        SnapshotCount++;
        _view?.Redraw();
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (_disposed || _rules.Length == 0 || line.Length == 0) return;
        var document = CurrentContext.Document;
        var lineText = document.GetText(line.Offset, line.Length);
        foreach (var rule in _rules)
        {
            foreach (var match in FindForRule(document, line, rule, lineText))
            {
                ChangeLinePart(match.Offset, match.Offset + match.Length,
                    element => element.TextRunProperties.SetForegroundBrush(rule.Brush));
            }
        }
    }

    internal readonly record struct Match(int Offset, int Length, Color Color);
    private sealed record Rule(string Phrase, Color Color, IBrush Brush);

    internal IReadOnlyList<Match> MatchesForLine(TextDocument document, DocumentLine line)
    {
        VerifyAccess();
        if (_disposed) return [];
        var lineText = document.GetText(line.Offset, line.Length);
        return _rules.SelectMany(rule => FindForRule(document, line, rule, lineText)).ToArray();
    }

    private static IEnumerable<Match> FindForRule(TextDocument document, DocumentLine line,
        Rule rule, string lineText)
    {
        // A phrase longer than the whole document cannot match anywhere.
        if (line.Length == 0 || rule.Phrase.Length > document.TextLength) yield break;
        var lineStart = line.Offset;
        var lineEnd = line.EndOffset;
        var start = lineStart;
        var end = lineEnd;
        // A phrase containing a line break may start on an earlier line or end on a later one, so
        // the search window widens by the phrase length minus one on each side. Its start then
        // snaps to the beginning of the line it lands on. For example, with a 5-character phrase
        // and a line starting at offset 100, the window starts on the line holding offset 96.
        if (rule.Phrase.Contains('\n') || rule.Phrase.Contains('\r'))
        {
            var first = Math.Max(0, lineStart - rule.Phrase.Length + 1);
            start = document.GetLineByOffset(first).Offset;
            end = (int)Math.Min(document.TextLength, (long)lineEnd + rule.Phrase.Length - 1);
        }
        // The already extracted line text is reused when the window is just this line.
        var text = start == lineStart && end == lineEnd ? lineText : document.GetText(start, end - start);
        var cursor = 0;
        var runStart = -1;
        var runEnd = -1;
        while (cursor <= text.Length - rule.Phrase.Length)
        {
            var found = text.IndexOf(rule.Phrase, cursor, StringComparison.Ordinal);
            if (found < 0) break;
            // Clipping to the current line means only this line's part of a multi-line match is
            // colored.
            var matchStart = Math.Max(lineStart, start + found);
            var matchEnd = Math.Min(lineEnd, start + found + rule.Phrase.Length);
            if (matchStart < matchEnd)
            {
                // Touching pieces merge into one match: the phrase "ab" in "abab" hits at offsets
                // 0 and 2 and yields a single match of length 4.
                if (runEnd == matchStart)
                    runEnd = matchEnd;
                else
                {
                    if (runStart >= 0) yield return new Match(runStart, runEnd - runStart, rule.Color);
                    runStart = matchStart;
                    runEnd = matchEnd;
                }
            }
            // The cursor jumps past the whole hit, so overlapping occurrences are not found: "aa"
            // in "aaa" matches only at offset 0.
            cursor = found + rule.Phrase.Length;
        }
        // Emits the last open run, which the loop never yields itself.
        if (runStart >= 0) yield return new Match(runStart, runEnd - runStart, rule.Color);
    }

    public void Dispose()
    {
        VerifyAccess();
        if (_disposed) return;
        _disposed = true;
        Unsubscribe();
        var view = _view;
        if (view is not null)
        {
            view.AttachedToVisualTree -= Attached;
            view.DetachedFromVisualTree -= Detached;
            view.ActualThemeVariantChanged -= ThemeChanged;
            // Removing the transformer before redrawing clears the colors this colorizer applied.
            view.LineTransformers.Remove(this);
            view.Redraw();
        }
        // Null references make later theme or queued callbacks return early.
        _view = null;
        _source = null;
        _rules = [];
    }
}
