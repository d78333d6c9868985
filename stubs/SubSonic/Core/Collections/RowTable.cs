// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Collections.Generic;
using System.Linq;

namespace SubSonic.Core.Collections
{
    /// <summary>
    /// The rows of one record type in insertion order, indexed by key when the type has one.
    /// Not thread-safe: the store locks around it.
    /// </summary>
    internal sealed class RowTable
    {
        private readonly List<Row> rows = new List<Row>();
        private readonly Dictionary<object, int> positions = new Dictionary<object, int>();
        private int holes;

        /// <param name="keyColumn">Name of the key column, or null when rows have no key.</param>
        public RowTable(string keyColumn)
        {
            KeyColumn = keyColumn;
        }

        public string KeyColumn { get; }

        public int Count => rows.Count - holes;

        /// <summary>A copy of the live rows, safe to read outside the store's lock.</summary>
        public Row[] Snapshot()
        {
            return rows.Where(r => r != null).ToArray();
        }

        public bool ContainsKey(object key)
        {
            return key != null && positions.ContainsKey(key);
        }

        public Row Find(object key)
        {
            return key != null && positions.TryGetValue(key, out var position) ? rows[position] : null;
        }

        /// <summary>
        /// Adds a row; a keyed table refuses a missing or repeated key, as a primary key would.
        /// </summary>
        public void Add(Row row)
        {
            if (KeyColumn != null)
            {
                if (row.Key == null)
                {
                    throw new InvalidOperationException($"The key column {KeyColumn} may not be null.");
                }
                if (positions.ContainsKey(row.Key))
                {
                    throw new InvalidOperationException($"UNIQUE constraint failed: a row with {KeyColumn} = {row.Key} already exists.");
                }
                positions.Add(row.Key, rows.Count);
            }
            rows.Add(row);
        }

        /// <summary>Puts <paramref name="row"/> in place of the row with the same key.</summary>
        public bool Replace(Row row)
        {
            if (row.Key == null || !positions.TryGetValue(row.Key, out var position))
            {
                return false;
            }
            rows[position] = row;
            return true;
        }

        public bool Remove(object key)
        {
            if (key == null || !positions.TryGetValue(key, out var position))
            {
                return false;
            }
            positions.Remove(key);
            RemoveAt(position);
            return true;
        }

        /// <summary>
        /// Removes a row of a table without a key: the first live row with the same values.
        /// </summary>
        public bool RemoveMatching(Row row)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                if (rows[i] != null && SameValues(rows[i], row))
                {
                    if (rows[i].Key != null)
                    {
                        positions.Remove(rows[i].Key);
                    }
                    RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Removes this very row (found by reference).</summary>
        public bool RemoveRow(Row row)
        {
            if (row.Key != null)
            {
                return positions.TryGetValue(row.Key, out var position) && ReferenceEquals(rows[position], row) && Remove(row.Key);
            }
            var index = rows.IndexOf(row);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        private void RemoveAt(int position)
        {
            rows[position] = null;
            holes++;
            if (holes > 64 && holes > rows.Count / 2)
            {
                Compact();
            }
        }

        private void Compact()
        {
            rows.RemoveAll(r => r == null);
            holes = 0;
            positions.Clear();
            if (KeyColumn != null)
            {
                for (var i = 0; i < rows.Count; i++)
                {
                    positions.Add(rows[i].Key, i);
                }
            }
        }

        private static bool SameValues(Row a, Row b)
        {
            if (a.Values.Count != b.Values.Count)
            {
                return false;
            }
            foreach (var pair in a.Values)
            {
                if (!b.Values.TryGetValue(pair.Key, out var other) || !ValueEquals(pair.Value, other))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool ValueEquals(object a, object b)
        {
            if (a is Array arrayA && b is Array arrayB)
            {
                return arrayA.Length == arrayB.Length
                    && arrayA.Cast<object>().Zip(arrayB.Cast<object>(), ValueEquals).All(x => x);
            }
            return Equals(a, b);
        }
    }
}
