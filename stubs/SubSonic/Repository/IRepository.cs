// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SubSonic.Schema;

namespace SubSonic.Repository
{
    /// <summary>
    /// Reads and writes records by type; each record type is a table and its Id property the key.
    /// </summary>
    public interface IRepository
    {
        /// <summary>Adds the item and returns its key.</summary>
        object Add<T>(T item) where T : class, new();

        /// <summary>Adds the items in one transaction.</summary>
        void AddMany<T>(IEnumerable<T> items) where T : class, new();

        /// <summary>Every stored record of type T.</summary>
        IQueryable<T> All<T>() where T : class, new();

        /// <summary>Deletes the record of type T with this key; returns the number deleted.</summary>
        int Delete<T>(object key) where T : class, new();

        /// <summary>Deletes every record of type T that matches; returns the number deleted.</summary>
        int DeleteMany<T>(Expression<Func<T, bool>> expression) where T : class, new();

        /// <summary>Deletes the stored records with the items' keys; returns the number deleted.</summary>
        int DeleteMany<T>(IEnumerable<T> items) where T : class, new();

        /// <summary>Whether any record of type T matches.</summary>
        bool Exists<T>(Expression<Func<T, bool>> expression) where T : class, new();

        /// <summary>The records of type T that match.</summary>
        IList<T> Find<T>(Expression<Func<T, bool>> expression) where T : class, new();

        /// <summary>One page (zero-based index) of the records of type T.</summary>
        PagedList<T> GetPaged<T>(int pageIndex, int pageSize) where T : class, new();

        /// <summary>One page (zero-based index) of the records of type T sorted by a property.</summary>
        PagedList<T> GetPaged<T>(string sortBy, int pageIndex, int pageSize) where T : class, new();

        /// <summary>The record of type T with this key, or null.</summary>
        T Single<T>(object key) where T : class, new();

        /// <summary>The first record of type T that matches, or null.</summary>
        T Single<T>(Expression<Func<T, bool>> expression) where T : class, new();

        /// <summary>Replaces the stored record with the item's key; returns the number updated.</summary>
        int Update<T>(T item) where T : class, new();

        /// <summary>Updates the items in one transaction; returns the number updated.</summary>
        int UpdateMany<T>(IEnumerable<T> items) where T : class, new();
    }
}
