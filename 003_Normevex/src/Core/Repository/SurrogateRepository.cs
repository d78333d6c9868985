using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using SubSonic.Repository;
using SubSonic.Schema;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace Normevex.Core.Repository
{
    /// <summary>
    /// Decorates another IRepository: every call passes straight through, except All&lt;T&gt;,
    /// which can be served from a per-thread cache while a cache action is open on the calling
    /// thread.
    /// </summary>
    public class SurrogateRepository : IRepository
    {
        /// <summary>
        /// Keyed by managed thread id, so a cache opened on one thread is never consulted by
        /// another. Each value is that thread's cache of full-table results, keyed by a string
        /// built from the requested type.
        /// </summary>
        private readonly ConcurrentDictionary<int, Cache<IEnumerable<Record>, string, Type>> temporaryCaches = new ConcurrentDictionary<int, Cache<IEnumerable<Record>, string, Type>>();
        private readonly IRepository subsonicRepository;

        public SurrogateRepository(IRepository repository)
        {
            this.subsonicRepository = repository;
        }

        /// <summary>
        /// Drops every thread's cache at once, including ones still inside an open cache action;
        /// those threads then read through to the store until they begin a new action.
        /// </summary>
        public void ClearTempCaches()
        {
            temporaryCaches.Clear();
        }

        /// <summary>
        /// Adds an item to the repo
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="item">The item to add</param>
        /// <returns>Returns the item added.</returns>
        public object Add<T>(T item) where T : class, new()
        {
            return subsonicRepository.Add<T>(item);
        }

        /// <summary>
        /// Adds a collection of items to the repo.
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="items">The items to add</param>
        public void AddMany<T>(IEnumerable<T> items) where T : class, new()
        {
            subsonicRepository.AddMany<T>(items);
        }

        /// <summary>
        /// Returns an IQueryable collection of type T.
        /// ** Caution ** with this method as it may return LOTS of data (take)
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <returns>An IQueryable collection of type T</returns>
        IQueryable<T> IRepository.All<T>()
        {
            // Without an open cache action on this thread, every call reads the whole table again.
            IEnumerable<Record> results;
            var id = Thread.CurrentThread.ManagedThreadId;
            if (temporaryCaches.TryGetValue(id, out Cache<IEnumerable<Record>, string, Type> temporaryCache))
            {
                // The key is the type's full name, so within one cache action the first All<T> for
                // a type loads the table and later calls for the same type reuse that list. Writes
                // made through this wrapper in the meantime are not reflected.
                results = temporaryCache.Check($"All: {typeof(T).FullName}", typeof(T), typ =>
                {
                    // Find with an always-true predicate materialises the whole table into a list
                    // before it is cached, so the cached value is not re-queried on each
                    // enumeration.
                    return GetAll<T>().Cast<Record>();
                });
            }
            else
            {
                results = GetAll<T>().Cast<Record>();
            }

            // The result is an in-memory queryable: any further Where or Take runs over the loaded
            // rows, not as a store query.
            return results.Cast<T>().AsQueryable();
        }

        private IList<T> GetAll<T>() where T : class, new()
        {
            return subsonicRepository.Find<T>(r => true);
        }

        public int BeginCacheAction()
        {
            var id = Thread.CurrentThread.ManagedThreadId;
            // Replaces any cache already open on this thread, so nesting BeginCacheAction discards
            // the outer cache's contents.
            temporaryCaches[id] = new Cache<IEnumerable<Record>, string, Type>((typ, b) => typ.FullName, int.MaxValue, true);
            // The returned thread id must be passed back to EndCacheAction; ending from another
            // thread with the wrong id leaves this thread's cache in place.
            return id;
        }

        public void EndCacheAction(int id)
        {
            // Clearing before removal empties the cache even if other code still holds a reference
            // to it; an unknown id is ignored.
            if (temporaryCaches.ContainsKey(id))
                temporaryCaches[id].Clear();
            
            temporaryCaches.TryRemove(id, out var removed);
        }

        /// <summary>
        /// Scoped form of Begin/EndCacheAction: the finally block removes the cache even when the
        /// action throws. Because it removes rather than restores, a nested CacheAction ends
        /// caching for the outer one as well.
        /// </summary>
        public void CacheAction(Action cacheAction)
        {
            var id = Thread.CurrentThread.ManagedThreadId;
            try
            {
                temporaryCaches[id] = new Cache<IEnumerable<Record>, string, Type>((typ, b) => typ.FullName, int.MaxValue, true);

                cacheAction();
            }
            finally
            {
                if (temporaryCaches.ContainsKey(id))
                {
                    temporaryCaches[id].Clear();

                    temporaryCaches.TryRemove(id, out var removed);
                }
            }
        }

        /// <summary>
        /// Removes an item from the repo
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="key">The key of the item to remove</param>
        /// <returns>The number of affected records</returns>
        public int Delete<T>(object key) where T : class, new()
        {
            return subsonicRepository.Delete<T>(key);
        }

        /// <summary>
        /// Deletes all records with the key / values represented in the expression passed in
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="expression">A Linq expression the defines a list of conditions that all results must meet to be deleted</param>
        /// <returns>The number of affected records</returns>
        public int DeleteMany<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            return subsonicRepository.DeleteMany<T>(expression);
        }

        /// <summary>
        /// Deletes a collection of items from the repo
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="items">The IEnumerable of items of type T to delete</param>
        /// <returns>The number of affected records</returns>
        public int DeleteMany<T>(IEnumerable<T> items) where T : class, new()
        {
            return subsonicRepository.DeleteMany<T>(items);
        }

        /// <summary>
        /// Checks the repo to see if an item exists
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="expression">A Linq expression the defines a list of conditions for a query to determine if any exist.</param>
        /// <returns>True or False indicating if results exist</returns>
        public bool Exists<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            return subsonicRepository.Exists<T>(expression);
        }

        /// <summary>
        /// Returns a collection of Item of type T (where T is restricted to classes)
        /// based on criteria in the passed in expression.
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="expression">A Linq expression the defines a list of conditions that all results must meet</param>
        /// <returns>A collection of Items of type T</returns>
        public IList<T> Find<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            return subsonicRepository.Find<T>(expression);
        }

        /// <summary>
        /// Returns a Paged List of items of type T
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="pageIndex">PageIndex to start at</param>
        /// <param name="pageSize">PageSize to seek to</param>
        /// <returns>A PagedList of items of type T</returns>
        public PagedList<T> GetPaged<T>(int pageIndex, int pageSize) where T : class, new()
        {
            return subsonicRepository.GetPaged<T>(pageIndex, pageSize);
        }

        /// <summary>
        /// Returns a Paged List of items of type T
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="sortBy">The sorting to apply to the result set</param>
        /// <param name="pageIndex">PageIndex to start at</param>
        /// <param name="pageSize">PageSize to seek to</param>
        /// <returns>A PagedList of items of type T</returns>
        public PagedList<T> GetPaged<T>(string sortBy, int pageIndex, int pageSize) where T : class, new()
        {
            return subsonicRepository.GetPaged<T>(sortBy, pageIndex, pageSize);
        }

        /// <summary>
        /// Returns a single item of type T by key
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="key">The key to lookup the type by </param>
        /// <returns>An Object of type T</returns>
        public T Single<T>(object key) where T : class, new()
        {
            return subsonicRepository.Single<T>(key);
        }

        /// <summary>
        /// Returns a single item based on critieria in the expression passed in.
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="expression">The expression to determine what to return</param>
        /// <returns>An Object of type T</returns>
        public T Single<T>(Expression<Func<T, bool>> expression) where T : class, new()
        {
            return subsonicRepository.Single<T>(expression);
        }

        /// <summary>
        /// Updates an item in the repo
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="item">The item to update</param>
        /// <returns>The number of affected records.</returns>
        public int Update<T>(T item) where T : class, new()
        {
            return subsonicRepository.Update<T>(item);
        }

        /// <summary>
        /// Update a colllection of items in a repo
        /// </summary>
        /// <typeparam name="T">An Object of type T</typeparam>
        /// <param name="items">The IEnumerable of items</param>
        /// <returns>The number of affected records.</returns>
        public int UpdateMany<T>(IEnumerable<T> items) where T : class, new()
        {
            return subsonicRepository.UpdateMany<T>(items);
        }
    }
}
