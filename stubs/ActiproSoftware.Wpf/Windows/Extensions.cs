// Plain stand-in written for this project: collection helpers.
namespace ActiproSoftware.Windows.Extensions;

public static class CollectionExtensions
{
    /// <summary>Adds the items one by one, in order.</summary>
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
            collection.Add(item);
    }

    /// <summary>Removes every item that matches, from the end backwards; returns how many were removed.</summary>
    public static int RemoveAll<T>(this IList<T> list, Predicate<T> match)
    {
        int removed = 0;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (match(list[i]))
            {
                list.RemoveAt(i);
                removed++;
            }
        }
        return removed;
    }
}
