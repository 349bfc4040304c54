// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public static class CollectionExtensions
    {
        /// <summary>Adds every item, in order, to an observable collection.</summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
