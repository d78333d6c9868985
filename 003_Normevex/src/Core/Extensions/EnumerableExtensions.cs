using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Setpoint.Core.Client.Helpers;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Helpers over sequences: walking, parallel runs, emptiness and picking elements.
    /// </summary>
    public static class EnumerableExtensions
    {
        #region Walking

        /// <summary>
        /// Runs the action for every item in order. A null sequence does nothing.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            if (items.IsNull())
                return;

            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Runs the action for every item in order with its index, from 0. A null sequence does
        /// nothing.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> items, Action<int, T> action)
        {
            if (items.IsNull())
                return;

            var index = 0;
            foreach (var item in items)
            {
                action(index++, item);
            }
        }

        /// <summary>
        /// Runs the action for every item, in parallel unless parallel is false; returns when all
        /// have run.
        /// </summary>
        public static void RunForEach<T>(this IEnumerable<T> items, Action<T> action, bool parallel = true)
        {
            if (parallel)
            {
                Parallel.ForEach(items, action);
            }
            else
            {
                items.Each(action);
            }
        }

        public static void RunForEach<T>(this IEnumerable<T> items, ParallelOptions options, Action<T> action, bool parallel = true)
        {
            if (parallel)
            {
                Parallel.ForEach(items, options, action);
            }
            else
            {
                items.Each(action);
            }
        }

        /// <summary>
        /// Runs the function for every item in parallel and returns all the results it gave, as
        /// one list in no particular order.
        /// </summary>
        public static IEnumerable<TResult> RunForEach<T, TResult>(this IEnumerable<T> items, Func<T, IEnumerable<TResult>> func, ParallelOptions options = null)
        {
            var results = new List<TResult>();
            var sync = new object();
            Parallel.ForEach(items, options ?? new ParallelOptions(), item =>
            {
                var partial = func(item);
                if (partial.IsNull())
                    return;

                var list = partial.ToList();
                lock (sync)
                {
                    results.AddRange(list);
                }
            });
            return results;
        }

        #endregion

        #region Emptiness

        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return !items.Any();
        }

        /// <summary>
        /// True for a null or an empty sequence.
        /// </summary>
        public static bool IsEmptyList<T>(this IEnumerable<T> items)
        {
            return items.IsNull() || !items.Any();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items.IsNull() || !items.Any();
        }

        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return !items.IsNullOrEmpty();
        }

        #endregion

        #region Making sequences

        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }

        public static IList<T> ToSingleElementList<T>(this T item)
        {
            return new List<T> { item };
        }

        /// <summary>
        /// The sequence followed by the item, or the sequence alone when the item is null.
        /// </summary>
        public static IEnumerable<T> ConcatUnlessNull<T>(this IEnumerable<T> items, T item)
        {
            return item.IsNull() ? items : items.Concat(item.ToEnumerable());
        }

        #endregion

        #region Picking

        /// <summary>
        /// The interval from the smallest to the largest value, or Interval.Empty for an empty
        /// sequence.
        /// </summary>
        public static Interval GetValueRange<T>(this IEnumerable<T> items, Func<T, double> value)
        {
            var found = false;
            double minimum = 0, maximum = 0;
            foreach (var item in items)
            {
                var v = value(item);
                if (!found || v < minimum) minimum = v;
                if (!found || v > maximum) maximum = v;
                found = true;
            }
            return found ? new Interval(minimum, maximum) : Interval.Empty;
        }

        /// <summary>
        /// The items grouped by key, each group in the items' order.
        /// </summary>
        public static Dictionary<TKey, List<T>> CountBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            var groups = new Dictionary<TKey, List<T>>();
            foreach (var item in items)
            {
                var k = key(item);
                if (!groups.TryGetValue(k, out var group))
                {
                    groups[k] = group = new List<T>();
                }

                group.Add(item);
            }

            return groups;
        }

        /// <summary>
        /// Items whose keys repeat are left out after the first one.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in items)
            {
                if (seen.Add(key(item)))
                {
                    yield return item;
                }
            }
        }

        public static T FirstOrNull<T>(this IEnumerable<T> items, Func<T, bool> predicate) where T : class
        {
            return items.FirstOrDefault(predicate);
        }

        /// <summary>
        /// The first item with the largest key, or default for an empty sequence.
        /// </summary>
        public static T ElementAtMax<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) where TKey : IComparable<TKey>
        {
            return Pick(items, key, 1);
        }

        /// <summary>
        /// The first item with the smallest key, or default for an empty sequence.
        /// </summary>
        public static T ElementAtMin<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) where TKey : IComparable<TKey>
        {
            return Pick(items, key, -1);
        }

        static T Pick<T, TKey>(IEnumerable<T> items, Func<T, TKey> key, int sign) where TKey : IComparable<TKey>
        {
            var found = false;
            var best = default(T);
            var bestKey = default(TKey);
            foreach (var item in items)
            {
                var itemKey = key(item);
                if (!found || itemKey.CompareTo(bestKey) * sign > 0)
                {
                    found = true;
                    best = item;
                    bestKey = itemKey;
                }
            }
            return best;
        }

        #endregion
    }
}
