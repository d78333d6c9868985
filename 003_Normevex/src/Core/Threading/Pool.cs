using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Normevex.Core.Threading
{
    /// <summary>
    /// Keeps made items (open readers, streams) by key for reuse. Get lends an item for the key,
    /// making one when none is free; disposing the loan gives it back. At most size items are
    /// kept per key, or in all when restrictToGlobalCount is set; at the limit a free item of
    /// another key is disposed to make room, or Get waits for a loan to come back.
    /// </summary>
    public class Pool<T> : IDisposable
    {
        readonly Func<string, T> factory;
        readonly int size;
        readonly bool restrictToGlobalCount;
        readonly object sync = new object();
        readonly Dictionary<string, List<T>> free = new Dictionary<string, List<T>>();
        readonly Dictionary<string, int> lent = new Dictionary<string, int>();

        public Pool(Func<string, T> factory, int size, bool restrictToGlobalCount = true)
        {
            this.factory = factory;
            this.size = size;
            this.restrictToGlobalCount = restrictToGlobalCount;
        }

        /// <summary>
        /// A loan of an item for the key; owner names the borrower.
        /// </summary>
        public Loan Get(string key, string owner = "")
        {
            lock (sync)
            {
                while (true)
                {
                    if (free.TryGetValue(key, out var items) && items.Count > 0)
                    {
                        var item = items[items.Count - 1];
                        items.RemoveAt(items.Count - 1);
                        return Lend(key, item, owner);
                    }

                    if (Count(key) < size || (restrictToGlobalCount && DisposeOneFree()))
                    {
                        break;
                    }

                    Monitor.Wait(sync);
                }

                // Counted as lent before it is made, so the limit holds while the factory runs.
                lent[key] = Lent(key) + 1;
            }

            try
            {
                return new Loan(this, key, factory(key), owner);
            }
            catch
            {
                lock (sync)
                {
                    lent[key] = Lent(key) - 1;
                    Monitor.PulseAll(sync);
                }
                throw;
            }
        }

        /// <summary>
        /// Disposes the free items of the key. True when none of its items is out on loan.
        /// </summary>
        public bool Remove(string key)
        {
            lock (sync)
            {
                if (free.TryGetValue(key, out var items))
                {
                    items.ForEach(DisposeItem);
                    free.Remove(key);
                }
                Monitor.PulseAll(sync);
                return Lent(key) == 0;
            }
        }

        /// <summary>
        /// Disposes every free item.
        /// </summary>
        public void Clear()
        {
            lock (sync)
            {
                foreach (var items in free.Values)
                {
                    items.ForEach(DisposeItem);
                }
                free.Clear();
                Monitor.PulseAll(sync);
            }
        }

        public void Dispose()
        {
            Clear();
        }

        void Return(string key, T item)
        {
            lock (sync)
            {
                lent[key] = Lent(key) - 1;
                if (!free.TryGetValue(key, out var items))
                {
                    items = new List<T>();
                    free[key] = items;
                }
                items.Add(item);
                Monitor.PulseAll(sync);
            }
        }

        Loan Lend(string key, T item, string owner)
        {
            lent[key] = Lent(key) + 1;
            return new Loan(this, key, item, owner);
        }

        int Lent(string key)
        {
            return lent.TryGetValue(key, out var count) ? count : 0;
        }

        int Count(string key)
        {
            return restrictToGlobalCount
                ? lent.Values.Sum() + free.Values.Sum(l => l.Count)
                : Lent(key) + (free.TryGetValue(key, out var items) ? items.Count : 0);
        }

        bool DisposeOneFree()
        {
            var entry = free.FirstOrDefault(f => f.Value.Count > 0);
            if (entry.Value == null)
                return false;

            DisposeItem(entry.Value[0]);
            entry.Value.RemoveAt(0);
            return true;
        }

        static void DisposeItem(T item)
        {
            (item as IDisposable)?.Dispose();
        }

        /// <summary>
        /// An item lent by the pool; disposing it gives the item back.
        /// </summary>
        public sealed class Loan : IDisposable
        {
            readonly Pool<T> pool;
            readonly string key;
            readonly T item;
            bool returned;

            internal Loan(Pool<T> pool, string key, T item, string owner)
            {
                this.pool = pool;
                this.key = key;
                this.item = item;
                Owner = owner;
            }

            public string Owner { get; }

            public T Get()
            {
                return item;
            }

            public void Dispose()
            {
                if (returned)
                    return;

                returned = true;
                pool.Return(key, item);
            }
        }
    }
}
