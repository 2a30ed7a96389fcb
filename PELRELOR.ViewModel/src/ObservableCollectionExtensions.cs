/*
 * Brings a collection in line with newItems, using default equality. Items absent from newItems
 * are removed first, then items not yet present are appended.
 */
namespace PELRELOR.ViewModel;

public static class ObservableCollectionExtensions
{
    public static void Synchronize<T>(this ICollection<T> collection, IEnumerable<T> newItems)
    {
        var itemsToRemove = collection.Except(newItems).ToList();
        var itemsToAdd = newItems.Except(collection).ToList();

        foreach (var item in itemsToRemove)
        {
            collection.Remove(item);
        }

        foreach (var item in itemsToAdd)
        {
            collection.Add(item);
        }
    }
}
