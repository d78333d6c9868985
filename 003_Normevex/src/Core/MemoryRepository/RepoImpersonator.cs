/*
 * Presents one store of a MemoryRepositoryService through the IRepository interface, for reads
 * only. All and Single by key forward to the service's inner methods with that fixed store.
 * AddMany logs a warning and drops its items, and every other member throws NotSupportedException.
 */
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.MemoryRepository;
using Normevex.Core.Model;
using SubSonic.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using Setpoint.Core.Repository;

namespace Normevex.Core.MemoryRepository
{
    /// <summary>
    /// Both fields are set once in the constructor, and each supported call passes the store to the
    /// service.
    /// </summary>
    class RepoImpersonator:IRepository
    {
        private readonly MemoryRepositoryService service;
        private readonly Stores store;

        public RepoImpersonator(MemoryRepositoryService service, Interfaces.Stores store)
        { 
            this.service = service;
            this.store = store;
        }

        #region IRepository Members

        public object Add<T>(T item) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public void AddMany<T>(IEnumerable<T> items) where T : class, new()
        {
            // The items are not stored and the caller gets no error, only the warning, unlike Add,
            // which throws.
            Log.AtWarning("Add many not supported while impersonating");
        }

        public IQueryable<T> All<T>() where T : class, new()
        {
            // Every query is limited to the store given at construction.
            return service.InnerAll<T>(store).AsQueryable();
        }

        public int Delete<T>(object key) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public int DeleteMany<T>(IEnumerable<T> items) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public int DeleteMany<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public bool Exists<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public IList<T> Find<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public SubSonic.Schema.PagedList<T> GetPaged<T>(string sortBy, int pageIndex, int pageSize) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public SubSonic.Schema.PagedList<T> GetPaged<T>(int pageIndex, int pageSize) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public T Single<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public T Single<T>(object key) where T : class, new()
        {
            // The key is unboxed to Guid, so a null or non-Guid key throws. The service's result
            // is cast through object to T, which throws InvalidCastException unless it is null or
            // a T.
            return (T)(object)service.InnerSingle(store, (Guid)key);
        }

        public int Update<T>(T item) where T : class, new()
        {
            throw new NotSupportedException();
        }

        public int UpdateMany<T>(IEnumerable<T> items) where T : class, new()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
