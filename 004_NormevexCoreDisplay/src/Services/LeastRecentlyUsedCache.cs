/*
 * Keeps up to a fixed number of key-value pairs in a linked list ordered most recent first, evicts
 * from the tail, and counts lookup hits and misses. Every list access is guarded by one lock, so
 * calls from several threads run one at a time.
 */
using System.Collections.Generic;

namespace Normevex.CoreDisplay.Services
{
    public class LeastRecentlyUsedCache<TKey, TValue>
    {
        private readonly int capacity;
        private readonly LinkedList<(TKey, TValue)> list = new LinkedList<(TKey, TValue)>();
        private int hits;
        private int misses;
        private int count;
        private readonly object listLock = new object();
        
        public LeastRecentlyUsedCache(int capacity)
        {
            this.capacity = capacity;            
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock(listLock)
            {
                // Lookup scans the list linearly using Equals, and a hit moves the pair to the
                // front. With capacity 2, adding A then B and then reading A gives the order A,B,
                // so adding C afterwards evicts B.
                for (var node = this.list.First; node != null; node = node.Next) 
                {
                    var item = node.Value;
                    if (item.Item1.Equals(key))
                    {
                        value = item.Item2;
                        hits += 1;

                        list.Remove(item);
                        list.AddFirst(item);

                        return true;
                    }
                }

                misses += 1;
                value = default;
                return false;
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (listLock)
            {
                // No existing entry is replaced, so adding a key twice keeps both pairs until
                // eviction, and lookups return the newer one.
                this.list.AddFirst((key, value));

                if (this.list.Count > this.capacity)
                {
                    this.list.RemoveLast();
                }

                this.count = this.list.Count;
            }
        }

        public void Clear()
        {
            lock (listLock)
            {
                this.list.Clear();
                hits = 0;
                misses = 0;
                count = 0;
            }
        }
        
        /// <summary>
        /// With no lookups since creation or Clear, 0 divided by 0 gives NaN.
        /// </summary>
        public double HitRatio => (double) hits / (hits + misses);

        public int Size => count;        
    }
}
