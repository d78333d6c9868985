/*
 * Wraps a single record as an IQueryableRecord, using caller-supplied delegates to list all such
 * records and the child records it is made of. The batch overloads of Add, Update and Delete queue
 * one query per non-null child, in the order the items delegate yields them, while the
 * single-query overloads build one statement from the record itself. When a converter and source
 * type are given, Single loads the record as that other type and converts it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using SubSonic.DataProviders;
using SubSonic.Extensions;
using SubSonic.Query;
using SubSonic.Repository;

namespace Normevex.Core.Model
{
    public class CustomRecordQuery<T> : IQueryableRecord where T : Record, new()
    {
        /// <summary>
        /// The record whose Id, items and queries every member works from.
        /// </summary>
        private readonly T record;
        private readonly Func<IRepository, IEnumerable<Record>> all;
        private readonly Func<T, IEnumerable<Record>> items;
        private readonly Func<IRepository, Record, T> convertFrom;

        public CustomRecordQuery(T record, Func<IRepository, IEnumerable<T>> all, Func<T, IEnumerable<Record>> items)
        {
            this.record = record;
            // Accepted as a sequence of T but stored as a sequence of Record, which covariance
            // allows because T is a reference type.
            this.all = all;
            // Null children are filtered on every call, so each query loop and Items skip them;
            // the source delegate runs again each time.
            this.items = rec => items(rec).Where(x => x.IsNotNull());
            DerivedFrom = typeof(T);
        }

        public CustomRecordQuery(T record, Type derivedFrom, Func<IRepository, IEnumerable<T>> all, Func<T, IEnumerable<Record>> items, Func<IRepository, Record, T> convertFrom)
            : this(record, all, items)
        {
            DerivedFrom = derivedFrom;
            // Left null by the three-argument constructor, which makes Single use the plain
            // repository lookup and leaves DeriveFrom with no converter.
            this.convertFrom = convertFrom;
        }

        public Type DerivedFrom { get; }

        /// <summary>
        /// Add this item to our query in the order specified.
        /// </summary>
        public void Add(BatchQuery query, IDataProvider provider)
        {
            foreach (var item in items(record))
                query.QueueForTransaction(item.Query.Add(provider));
        }

        /// <summary>
        /// Return a Single insert to represent all the updates.
        /// </summary>
        public ISqlQuery Add(IDataProvider provider)
        {
            return record.ToInsertQuery(provider);
        }

        /// <summary>
        /// Delete this item in our query in the order specified.
        /// </summary>
        public void Delete(BatchQuery query, IDataProvider provider)
        {
            foreach (var item in items(record))
                query.QueueForTransaction(item.Query.Delete(provider));
        }

        /// <summary>
        /// Return a Single delete to represent all the updates.
        /// </summary>
        public ISqlQuery Delete(IDataProvider provider)
        {
            return record.ToDeleteQuery(provider);
        }

        /// <summary>
        /// Update this item in our query in the order specified.
        /// </summary>
        public void Update(BatchQuery query, IDataProvider provider)
        {
            foreach (var item in items(record))
                query.QueueForTransaction(item.Query.Update(provider));
        }

        /// <summary>
        /// Return a Single update to represent all the updates.
        /// </summary>
        public ISqlQuery Update(IDataProvider provider)
        {
            return record.ToUpdateQuery(provider);
        }

        public Record Single(IRepository repository)
        {
            if (convertFrom.IsNotNull())
            {
                // DerivedFrom needs a public parameterless constructor and must derive from
                // Record, or the creation or cast fails.
                var rec = (Record)Activator.CreateInstance(DerivedFrom);
                rec.Id = record.Id;
                // Loads the stored row by Id as the source type before converting it to T.
                rec = rec.Query.Single(repository);
                return convertFrom(repository, rec);
            }
            return repository.Single<T>(record.Id);
        }

        public IEnumerable<Record> All(IRepository repository)
        {
            return all(repository);
        }

        public Record DeriveFrom(IRepository repository, Record from)
        {
            // Only usable after the five-argument constructor has supplied a converter.
            convertFrom.NotNull<NullReferenceException>();
            return convertFrom(repository, from);
        }

        /// <summary>
        /// Recomputed from the delegate on each access, not cached.
        /// </summary>
        public IEnumerable<Record> Items => items(record);

        public IEnumerable<Record> GetSome(IRepository repository, Descriptor descriptor)
        {
            // The descriptor supplies both the query and its own One argument; this record is
            // passed as the context.
            return descriptor.Query(repository, descriptor.One, record);
        }
    }
}
