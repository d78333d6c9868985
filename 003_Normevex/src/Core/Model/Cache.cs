using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.Model
{
    /// <summary>
    /// Remembers values got from an input under a key made from the input and a name, so the
    /// getter runs once per key. At most size values are kept; the oldest goes first. Unless
    /// neverExpire is set or the cache is read only (its source does not change), a value is got
    /// again once it is older than Lifetime.
    /// </summary>
    public class Cache<TValue, TKey, TInput>
    {
        /// <summary>
        /// How long a value is used when it may expire.
        /// </summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

        readonly Func<TInput, string, TKey> keyOf;
        /// <summary>
        /// At most this many values are kept; a lower number takes effect at the next store.
        /// </summary>
        public int MaximumSize { get; set; }

        readonly bool neverExpire;
        readonly object sync = new object();
        readonly Dictionary<TKey, Tuple<TValue, DateTime>> values = new Dictionary<TKey, Tuple<TValue, DateTime>>();
        readonly LinkedList<TKey> order = new LinkedList<TKey>();

        public Cache(Func<TInput, string, TKey> keyOf, int size = int.MaxValue, bool neverExpire = true)
        {
            this.keyOf = keyOf;
            MaximumSize = size;
            this.neverExpire = neverExpire;
        }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// The values kept, oldest first.
        /// </summary>
        public IList<TValue> Items
        {
            get
            {
                lock (sync)
                {
                    return order.Select(key => values[key].Item1).ToList();
                }
            }
        }

        /// <summary>
        /// The value kept for the input under the name, got from the getter when none is kept.
        /// </summary>
        public TValue Check(string name, TInput input, Func<TInput, TValue> getter)
        {
            var key = keyOf(input, name);
            lock (sync)
            {
                if (values.TryGetValue(key, out var kept) && IsFresh(kept.Item2))
                {
                    return kept.Item1;
                }
            }

            var value = getter(input);
            Store(key, value);
            return value;
        }

        /// <summary>
        /// Keeps the input itself as the value under the name.
        /// </summary>
        public void Add(string name, TInput input)
        {
            Store(keyOf(input, name), (TValue)(object)input);
        }

        /// <summary>
        /// Keeps the value got from the input under the name, replacing any kept one.
        /// </summary>
        public void Add(string name, TInput input, Func<TInput, TValue> getter)
        {
            Store(keyOf(input, name), getter(input));
        }

        public void Clear()
        {
            lock (sync)
            {
                values.Clear();
                order.Clear();
            }
        }

        bool IsFresh(DateTime stored)
        {
            return neverExpire || IsReadOnly || DateTime.UtcNow - stored < Lifetime;
        }

        void Store(TKey key, TValue value)
        {
            lock (sync)
            {
                if (values.ContainsKey(key))
                {
                    order.Remove(key);
                }
                values[key] = Tuple.Create(value, DateTime.UtcNow);
                order.AddLast(key);

                while (values.Count > MaximumSize)
                {
                    values.Remove(order.First.Value);
                    order.RemoveFirst();
                }
            }
        }
    }
}
