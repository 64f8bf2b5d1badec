/*
 * Keeps one static thread-safe dictionary per closed type T, shared across the process.
 */
using System.Collections.Concurrent;

namespace SelraNia.Shared.Web.Common.CustomTypes
{
    /// <summary>
    /// A process wide cache of entities of one type by ID.
    /// </summary>
    public static class EntityBaseCache<T> where T : class
    {
        private static readonly ConcurrentDictionary<long, T> items = new ConcurrentDictionary<long, T>();

        public static T GetItem(long id)
        {
            T item;
            // An unknown ID gives null.
            return items.TryGetValue(id, out item) ? item : null;
        }

        public static void SaveItem(long id, T item)
        {
            // The indexer adds or overwrites, so the last save for an ID wins.
            items[id] = item;
        }

        public static void RemoveItem(long id)
        {
            T item;
            // Removing an absent ID does nothing.
            items.TryRemove(id, out item);
        }
    }
}
