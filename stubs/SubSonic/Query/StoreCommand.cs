// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using SubSonic.Core.Collections;
using SubSonic.SqlGeneration;

namespace SubSonic.Query
{
    /// <summary>
    /// An insert, update or delete of one record. The record's columns are read when the query is
    /// made, as a SQL statement would bind them.
    /// </summary>
    internal sealed class StoreCommand : ISqlQuery
    {
        public enum Kind
        {
            Insert,
            Update,
            Delete
        }

        private readonly Kind kind;
        private readonly RecordMap map;
        private readonly object item;
        private Row row;

        public StoreCommand(Kind kind, FileStore store, object item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            this.kind = kind;
            Store = store;
            this.item = item;
            map = RecordMap.For(item.GetType());
            if (kind != Kind.Insert && map.Key == null)
            {
                throw new InvalidOperationException($"{map.Type.FullName} has no Id property, so it cannot be updated or deleted by key.");
            }
            if (kind == Kind.Insert && map.Key != null && map.Key.ValueType == typeof(Guid))
            {
                map.AssignKeyIfEmpty(item, null);
            }
            row = map.ToRow(item);
        }

        public FileStore Store { get; }

        /// <summary>Number of rows changed.</summary>
        public int Apply(Func<RecordMap, RowTable> tableFor)
        {
            var table = tableFor(map);
            switch (kind)
            {
                case Kind.Insert:
                    if (map.Key != null && row.Key is long id && id == 0)
                    {
                        // A whole-number key left at 0 gets the next free number now.
                        map.AssignKeyIfEmpty(item, table);
                        row = map.ToRow(item);
                    }
                    table.Add(row);
                    return 1;
                case Kind.Update:
                    return table.Replace(row) ? 1 : 0;
                default:
                    return table.Remove(row.Key) ? 1 : 0;
            }
        }

        public string BuildSqlStatement()
        {
            switch (kind)
            {
                case Kind.Insert:
                    return SqlText.Insert(map, row);
                case Kind.Update:
                    return SqlText.Update(map, row);
                default:
                    return SqlText.Delete(map, row.Key);
            }
        }
    }
}
