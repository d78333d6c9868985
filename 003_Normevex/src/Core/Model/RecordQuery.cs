/*
 * Wraps a single record of type T and exposes its persistence operations. The batch overloads
 * queue statements from the record's own Query into a transaction. The other overloads build one
 * insert, update or delete statement from the record. Reads go through the repository by type T,
 * and Single looks up by the record's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using SubSonic.DataProviders;
using SubSonic.Query;
using SubSonic.Repository;
using static SubSonic.Extensions.Database;

namespace Normevex.Core.Model
{
    public class RecordQuery<T> : IQueryableRecord where T : Record, new()
    {
        readonly T record;

        public RecordQuery(T record) => this.record = record;

        public void Add(BatchQuery query, IDataProvider provider) => query.QueueForTransaction(record.Query.Add(provider));

        public ISqlQuery Add(IDataProvider provider) => record.ToInsertQuery(provider);

        public void Delete(BatchQuery query, IDataProvider provider) => query.QueueForTransaction(record.Query.Delete(provider));

        public ISqlQuery Delete(IDataProvider provider) => record.ToDeleteQuery(provider);

        public void Update(BatchQuery query, IDataProvider provider) => query.QueueForTransaction(record.Query.Update(provider));

        public ISqlQuery Update(IDataProvider provider) => record.ToUpdateQuery(provider);

        public Record Single(IRepository repository) => repository.Single<T>(record.Id);

        /// <summary>
        /// ToList materializes every row before returning.
        /// </summary>
        public IEnumerable<Record> All(IRepository repository) => repository.All<T>().ToList();

        /// <summary>
        /// Yields only the wrapped record.
        /// </summary>
        public IEnumerable<Record> Items
        {
            get { yield return record; }
        }

        /// <summary>
        /// Hands the descriptor its own One value together with the wrapped record.
        /// </summary>
        public IEnumerable<Record> GetSome(IRepository repository, Descriptor descriptor) => descriptor.Query<T>(repository, descriptor.One, record);

        /// <summary>
        /// DerivedFrom is null and DeriveFrom always throws, so this type supports no derivation.
        /// </summary>
        public Type DerivedFrom => null;

        public Record DeriveFrom(IRepository repository, Record from) => 
            throw new NotImplementedException("Cannot use DeriveFrom for objects of type RecordQuery. Use CustomRecordQuery instead.");
    }
}
