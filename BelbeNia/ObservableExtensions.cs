/*
 * Copies a list into a new ObservableCollection one item at a time, keeping the order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BelbeNia
{
    public static class ObservableExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this List<T> items)
        {
            var observableCollection = new ObservableCollection<T>();

            // An empty list gives an empty collection, and a null list throws here.
            foreach (var item in items)
            {
                observableCollection.Add(item);
            }

            return observableCollection;
        }
    }
}
