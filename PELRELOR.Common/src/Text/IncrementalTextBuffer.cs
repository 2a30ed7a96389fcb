/*
 * Keeps a size-capped copy of appended text under one lock and reports each mutation as an
 * IncrementalTextChange, so a mirror can drop leading chars and add text instead of re-reading
 * everything. Append trims the front to MaximumCharacters without splitting surrogate pairs, and
 * shifts or drops the input markers stored as offsets into the retained text. Replace, Clear and
 * ClearAutomaticInputMarkers discard all markers and bump a generation number.
 */
using System.Text;

namespace PELRELOR.Common.Text;

/// <summary>
/// Exact bounded text representation for UI-facing mirrors. The retained text is a
/// suffix of everything appended since creation or the last reset/clear.
/// </summary>
public sealed class IncrementalTextBuffer
{
    private readonly object _gate = new();
    private readonly StringBuilder _text = new();
    /// <summary>
    /// These are offsets into the current retained text, kept in append order.
    /// </summary>
    private readonly List<IncrementalTextRange> _automaticInputMarkers = [];
    /// <summary>
    /// Changes only when markers are discarded wholesale; when Append trims markers, the generation
    /// stays the same.
    /// </summary>
    private long _automaticInputMarkerGeneration;
    private long _version;
    /// <summary>
    /// Null means stale; the next Snapshot read rebuilds it.
    /// </summary>
    private string? _snapshot = string.Empty;

    public IncrementalTextBuffer(int maximumCharacters)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumCharacters);
        MaximumCharacters = maximumCharacters;
    }

    public int MaximumCharacters { get; }

    public int Length { get { lock (_gate) return _text.Length; } }

    public long Version { get { lock (_gate) return _version; } }

    public long AutomaticInputMarkerGeneration
    {
        get { lock (_gate) return _automaticInputMarkerGeneration; }
    }

    public string Snapshot
    {
        get { lock (_gate) return _snapshot ??= _text.ToString(); }
    }

    public IReadOnlyList<IncrementalTextRange> AutomaticInputMarkers
    {
        get { lock (_gate) return _automaticInputMarkers.ToArray(); }
    }

    public event EventHandler<IncrementalTextChange>? Changed;
    public event EventHandler? AutomaticInputMarkersCleared;

    public void Append(
        string text,
        IReadOnlyList<IncrementalTextRange>? inputMarkers = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Validation and use both work from this one copy. Each marker must be a nonempty range
        // inside text, so any marker passed with empty text throws.
        var markers = inputMarkers?.Count > 0
            ? [.. inputMarkers]
            : Array.Empty<IncrementalTextRange>();
        foreach (var marker in markers)
        {
            if (marker.Offset < 0 || marker.Length <= 0
                || marker.Offset > text.Length || marker.Length > text.Length - marker.Offset)
                throw new ArgumentOutOfRangeException(nameof(inputMarkers),
                    "Input markers must be nonempty ranges inside appended text.");
        }
        // Empty text is a no-op: there is no version bump and no event.
        if (text.Length == 0) return;
        var appendedTextLength = text.Length;
        IncrementalTextChange change;
        lock (_gate)
        {
            var oldLength = _text.Length;
            // Text longer than the cap replaces everything, so the whole old length counts as the
            // removed prefix.
            if (text.Length > MaximumCharacters)
            {
                text = BoundedText.Suffix(text, MaximumCharacters);
                _text.Clear();
                _text.Append(text);
                change = new IncrementalTextChange(
                    oldLength, text, false, ++_version, null, _automaticInputMarkerGeneration);
            }
            else
            {
                _text.Append(text);
                // For example, with a cap of 5, old text abc and appended defg, the buffer briefly
                // holds abcdefg, so 2 chars go and the change reports RemovedPrefix 2 with
                // AppendedText defg.
                var removed = Math.Max(0, _text.Length - MaximumCharacters);
                if (removed > 0 && removed < _text.Length
                    && char.IsHighSurrogate(_text[removed - 1]) && char.IsLowSurrogate(_text[removed]))
                    removed++;
                if (removed > 0) _text.Remove(0, removed);
                var oldRemoved = Math.Min(oldLength, removed);
                // Because text fits the cap, removed exceeds oldLength only through the surrogate
                // step. That happens when a high surrogate ending the old text meets its low half
                // at the start of text, and that one char is then cut from AppendedText.
                var skipped = Math.Max(0, removed - oldLength);
                change = new IncrementalTextChange(
                    oldRemoved, skipped == 0 ? text : text[skipped..], false, ++_version,
                    null, _automaticInputMarkerGeneration);
            }

            // Markers that start inside the removed prefix are dropped whole, even if they extend
            // past the cut; the rest shift left by the same amount.
            if (change.RemovedPrefix > 0)
            {
                _automaticInputMarkers.RemoveAll(
                    marker => marker.Offset < change.RemovedPrefix);
                for (var index = 0; index < _automaticInputMarkers.Count; index++)
                {
                    var marker = _automaticInputMarkers[index];
                    _automaticInputMarkers[index] = marker with
                    {
                        Offset = marker.Offset - change.RemovedPrefix
                    };
                }
            }

            // `inputMarkers` are relative to the appended UTF-16 text. Keep only
            // its still-appended suffix, then translate it to the bounded buffer.
            var appendedStart = appendedTextLength - change.AppendedText.Length;
            List<IncrementalTextRange>? changeRanges = null;
            foreach (var marker in markers)
            {
                // For example, with a cap of 4, old text xy and appended abcdef with marker (1,3),
                // the buffer becomes cdef and appendedStart is 2. The change then gets (0,2), and
                // the stored marker sits at 2 − 2 + 0 = 0.
                var start = Math.Max(marker.Offset, appendedStart);
                var end = marker.Offset + marker.Length;
                if (end <= start) continue;
                var localRange = new IncrementalTextRange(start - appendedStart, end - start);
                (changeRanges ??= []).Add(localRange);
                _automaticInputMarkers.Add(localRange with
                {
                    Offset = oldLength - change.RemovedPrefix + localRange.Offset
                });
            }
            if (changeRanges is not null)
            {
                change = new IncrementalTextChange(
                    change.RemovedPrefix, change.AppendedText, false, change.Version,
                    [.. changeRanges], _automaticInputMarkerGeneration);
            }
            _snapshot = null;
        }
        // Raised after the lock is released, so subscriber code never runs while _gate is held.
        // Concurrent calls may therefore deliver changes out of order, and Version gives the order
        // in which they were applied.
        Changed?.Invoke(this, change);
    }

    public void Replace(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        text = BoundedText.Suffix(text, MaximumCharacters);
        IncrementalTextChange change;
        lock (_gate)
        {
            var oldLength = _text.Length;
            _text.Clear();
            _text.Append(text);
            _automaticInputMarkers.Clear();
            _automaticInputMarkerGeneration++;
            // The bounded text is already the snapshot, so no rebuild is needed. IsReset tells
            // mirrors to start over.
            _snapshot = text;
            change = new IncrementalTextChange(
                oldLength, text, true, ++_version,
                Array.Empty<IncrementalTextRange>(),
                _automaticInputMarkerGeneration);
        }
        // Only Changed is raised, not AutomaticInputMarkersCleared; consumers see the discard
        // through IsReset and the new generation.
        Changed?.Invoke(this, change);
    }

    public void Clear() => Replace(string.Empty);

    /// <summary>
    /// Clears automatic delimiter markers without changing text contents.
    /// A new generation lets consumers invalidate state addressed by marker
    /// offsets.
    /// </summary>
    public void ClearAutomaticInputMarkers()
    {
        lock (_gate)
        {
            // With nothing to clear, there is no generation bump and no event.
            if (_automaticInputMarkers.Count == 0) return;
            _automaticInputMarkers.Clear();
            _automaticInputMarkerGeneration++;
        }
        AutomaticInputMarkersCleared?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// A half-open UTF-16 range in the current snapshot of an <see cref="IncrementalTextBuffer"/>.
/// </summary>
public readonly record struct IncrementalTextRange(int Offset, int Length);

/// <summary>
/// Describes how one snapshot changed: remove the prefix and append the suffix.
/// </summary>
public sealed class IncrementalTextChange : EventArgs
{
    /// <summary>
    /// Dropping RemovedPrefix chars from the previous snapshot and then appending AppendedText
    /// yields the new snapshot. InputMarkers are offsets into AppendedText and default to empty.
    /// </summary>
    public IncrementalTextChange(
        int removedPrefix,
        string appendedText,
        bool isReset,
        long version,
        IReadOnlyList<IncrementalTextRange>? inputMarkers = null,
        long inputMarkerGeneration = 0)
    {
        RemovedPrefix = removedPrefix;
        AppendedText = appendedText;
        IsReset = isReset;
        Version = version;
        InputMarkers = inputMarkers ?? [];
        InputMarkerGeneration = inputMarkerGeneration;
    }

    public int RemovedPrefix { get; }
    public string AppendedText { get; }
    public bool IsReset { get; }
    public long Version { get; }
    public IReadOnlyList<IncrementalTextRange> InputMarkers { get; }
    public long InputMarkerGeneration { get; }
}
