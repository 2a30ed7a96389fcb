/*
 * Picks a sender target: the active item when following it and still listed, else the previous
 * item if listed, else the first, or null if none.
 */
namespace PELRELOR.ViewModel.ToolWindowViewModel;

public static class SenderTargetSelection
{
    public static T Select<T>(IEnumerable<T> available, T previous, T active, bool followActive)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(available);
        var items = available as IReadOnlyCollection<T> ?? available.ToArray();
        if (followActive && Contains(active))
            return active;
        if (Contains(previous))
            return previous;
        return items.FirstOrDefault()!;

        // Identity check, so equal but distinct copies don't match.
        bool Contains(T? target)
            => target is not null && items.Any(item => ReferenceEquals(item, target));
    }
}
