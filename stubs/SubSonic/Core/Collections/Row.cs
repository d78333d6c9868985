// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System.Collections.Generic;

namespace SubSonic.Core.Collections
{
    /// <summary>
    /// One stored record: its column values by column name, and its normalised key. A row is
    /// never changed once made; an update puts a new row in its place.
    /// </summary>
    internal sealed class Row
    {
        public Row(Dictionary<string, object> values, object key)
        {
            Values = values;
            Key = key;
        }

        public Dictionary<string, object> Values { get; }

        /// <summary>Null for a table without a key column.</summary>
        public object Key { get; }
    }
}
