namespace Lantevel;

/// <summary>
/// Sequence and collection helpers.
/// </summary>
public static class EnumerableExtensions
{
    /// <summary>
    /// The sequence itself when it already is an array, otherwise a new array of its items.
    /// </summary>
    public static T[] AsOrToArray<T>(this IEnumerable<T> source) => source as T[] ?? source.ToArray();

    /// <summary>
    /// Adds every item of <paramref name="items"/> that is not null.
    /// </summary>
    public static void AddRangeExceptNull<T>(this ICollection<T> collection, IEnumerable<T?> items)
    {
        foreach (var item in items)
        {
            if (item is not null)
            {
                collection.Add(item);
            }
        }
    }
}
