// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SubSonic.Core.Collections;
using SubSonic.DataProviders;
using SubSonic.Query;
using SubSonic.Schema;

namespace SubSonic.Repository
{
    /// <summary>
    /// A repository over one provider's database. Records read are always new objects made from
    /// the stored columns; changing them changes nothing stored until they are written back.
    /// A record type is a table of its own: rows written as a derived type are read back as
    /// that type, not as its base.
    /// </summary>
    public class SimpleRepository : IRepository
    {
        private readonly FileStore store;

        public SimpleRepository(IDataProvider provider, SimpleRepositoryOptions options)
        {
            store = FileDataProvider.StoreOf(provider);
            // Opening a database creates its file.
            store.EnsureFile();
        }

        public object Add<T>(T item) where T : class, new()
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            var command = new StoreCommand(StoreCommand.Kind.Insert, store, item);
            store.Change(command.Apply);
            var map = RecordMap.For(item.GetType());
            return map.Key?.Property.GetValue(item, null);
        }

        public void AddMany<T>(IEnumerable<T> items) where T : class, new()
        {
            Run(items, StoreCommand.Kind.Insert);
        }

        public IQueryable<T> All<T>() where T : class, new()
        {
            return Load<T>().AsQueryable();
        }

        public int Delete<T>(object key) where T : class, new()
        {
            var map = MapWithKey<T>();
            var normalized = RecordMap.NormalizeKey(key);
            return store.Change(tableFor => tableFor(map).Remove(normalized) ? 1 : 0);
        }

        public int DeleteMany<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            var map = RecordMap.For(typeof(T));
            var predicate = Compile(expression);
            var matches = store.Snapshot(map).Where(row => predicate((T)map.FromRow(row))).ToList();
            if (matches.Count == 0)
            {
                return 0;
            }
            return store.Change(tableFor =>
            {
                var table = tableFor(map);
                return matches.Count(row => table.RemoveRow(row));
            });
        }

        public int DeleteMany<T>(IEnumerable<T> items) where T : class, new()
        {
            return Run(items, StoreCommand.Kind.Delete);
        }

        public bool Exists<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            var predicate = Compile(expression);
            return Load<T>().Any(predicate);
        }

        public IList<T> Find<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            var predicate = Compile(expression);
            return Load<T>().Where(predicate).ToList();
        }

        public PagedList<T> GetPaged<T>(int pageIndex, int pageSize) where T : class, new()
        {
            return new PagedList<T>(Load<T>(), pageIndex, pageSize);
        }

        /// <summary>
        /// <paramref name="sortBy"/> is a property name, optionally followed by "desc" (or
        /// "asc"), for example "Name desc".
        /// </summary>
        public PagedList<T> GetPaged<T>(string sortBy, int pageIndex, int pageSize) where T : class, new()
        {
            IList<T> records = Load<T>();
            if (!string.IsNullOrWhiteSpace(sortBy))
            {
                var parts = sortBy.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var property = typeof(T).GetProperty(parts[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    throw new ArgumentException($"{typeof(T).Name} has no property {parts[0]} to sort by.", nameof(sortBy));
                }
                var descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                Func<T, object> keySelector = r => property.GetValue(r, null);
                records = (descending ? records.OrderByDescending(keySelector) : records.OrderBy(keySelector)).ToList();
            }
            return new PagedList<T>(records, pageIndex, pageSize);
        }

        public T Single<T>(object key) where T : class, new()
        {
            var map = MapWithKey<T>();
            var row = store.Find(map, RecordMap.NormalizeKey(key));
            return row == null ? null : (T)map.FromRow(row);
        }

        public T Single<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            var predicate = Compile(expression);
            return Load<T>().FirstOrDefault(predicate);
        }

        public int Update<T>(T item) where T : class, new()
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            var command = new StoreCommand(StoreCommand.Kind.Update, store, item);
            return store.Change(command.Apply);
        }

        public int UpdateMany<T>(IEnumerable<T> items) where T : class, new()
        {
            return Run(items, StoreCommand.Kind.Update);
        }

        /// <summary>Runs one command per item in a single transaction; returns the rows changed.</summary>
        private int Run<T>(IEnumerable<T> items, StoreCommand.Kind kind) where T : class
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            var commands = items.Where(i => i != null).Select(i => new StoreCommand(kind, store, i)).ToList();
            if (commands.Count == 0)
            {
                return 0;
            }
            return store.Change(tableFor => commands.Sum(c => c.Apply(tableFor)));
        }

        private List<T> Load<T>() where T : class, new()
        {
            var map = RecordMap.For(typeof(T));
            return store.Snapshot(map).Select(row => (T)map.FromRow(row)).ToList();
        }

        private static RecordMap MapWithKey<T>()
        {
            var map = RecordMap.For(typeof(T));
            if (map.Key == null)
            {
                throw new InvalidOperationException($"{typeof(T).FullName} has no Id property to use as its key.");
            }
            return map;
        }

        private static Func<T, bool> Compile<T>(Expression<Func<T, bool>> expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }
            return expression.Compile();
        }
    }
}
