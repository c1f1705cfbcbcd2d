using System.Collections.Generic;

namespace FileCacheServiceAgent.Update
{
    /// <summary>
    /// Always lock when accessing the hashset, it's not thread safe
    /// This has a smaller size that safeHashSet, but It doesn't have the
    /// option to check if the item to add has been added before - this is
    /// because the internal hashset is never accessed elsewhere.
    /// Clear is also supported.
    /// </summary>
    public class ThreadSafeSlimHashSet<T>
    {
        private readonly HashSet<T> hashSet;
        private readonly object mutex = new object();

        public ThreadSafeSlimHashSet()
        {
            hashSet = new HashSet<T>();
        }

        
        /// <summary>
        /// Initialize the TreadSatefHashSet with an existing IEnumerable collection
        /// </summary>
        /// <param name="collection">Collection to initialize with.</param>
        public ThreadSafeSlimHashSet(IEnumerable<T> collection)
        {
            hashSet = new HashSet<T>(collection);
        }

        /// <summary>
        /// Summary:
        ///     Adds the specified element to a set.
        /// </summary>
        /// Parameters:
        /// item:
        ///     element to add to the set
        public bool Add(T item)
        {
            lock (mutex) return hashSet.Add(item);
        }

        public bool Remove(T item)
        {
            lock (mutex) return hashSet.Remove(item);
        }

        public bool Contains(T item)
        {
            lock (mutex) return hashSet.Contains(item);
        }

        public void Clear()
        {
            lock (mutex) hashSet.Clear();
        }
    }
}
