/*
 * Wraps ObservableCollection so that, while any DeferNotifications scope is open, property and
 * collection change events are recorded instead of raised, then replayed once when the outermost
 * scope closes. Scopes nest through a depth counter. On the final close, Count is raised first,
 * then the indexer, then any other properties, then a single Reset. AddRange opens one scope
 * around its repeated Add calls.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace PELRELOR.Common.Collections;

/// <summary>ObservableCollection with batched property/collection notifications.</summary>
public class DeferrableObservableCollection<T> : ObservableCollection<T>
{
    private int _deferDepth;
    private bool _collectionChanged;
    private readonly HashSet<string> _changedProperties = [];

    public DeferrableObservableCollection() { }
    public DeferrableObservableCollection(IEnumerable<T> items) : base(items ?? throw new ArgumentNullException(nameof(items))) { }

    public IDisposable DeferNotifications() { _deferDepth++; return new NotificationScope(this); }

    public void AddRange(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var values = items.ToArray();
        if (values.Length == 0) return;
        using var _ = DeferNotifications();
        foreach (var value in values) Add(value);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The set collapses duplicates, so adding ten items records Count only once.
        if (_deferDepth > 0) _changedProperties.Add(e.PropertyName!);
        else base.OnPropertyChanged(e);
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (_deferDepth > 0) _collectionChanged = true;
        else base.OnCollectionChanged(e);
    }

    private void EndDefer()
    {
        // Inner scopes only decrement the depth. State is copied and cleared before raising, so a
        // change made inside a handler is raised at once, because the depth is already zero.
        if (--_deferDepth != 0) return;
        var properties = _changedProperties.ToArray();
        var changed = _collectionChanged;
        _changedProperties.Clear();
        _collectionChanged = false;
        if (properties.Contains(nameof(Count))) base.OnPropertyChanged(new(nameof(Count)));
        if (properties.Contains("Item[]")) base.OnPropertyChanged(new("Item[]"));
        foreach (var property in properties) if (property is not nameof(Count) and not "Item[]") base.OnPropertyChanged(new(property));
        // Reset is raised because the per-item events were dropped and cannot be rebuilt.
        if (changed) base.OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
    }

    private sealed class NotificationScope(DeferrableObservableCollection<T> collection) : IDisposable
    {
        /// <summary>
        /// Dropping the reference makes a second Dispose do nothing, so each scope lowers the depth
        /// once.
        /// </summary>
        public void Dispose() { var owner = collection; collection = null!; owner?.EndDefer(); }
    }
}
