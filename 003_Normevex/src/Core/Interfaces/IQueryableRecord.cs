/*
 * Describes a record that builds its own SubSonic queries. Add, update and delete each come as two
 * overloads: one returns an ISqlQuery for a provider, the other takes a BatchQuery as well and
 * returns nothing. Reads go through an IRepository for one record, all records, a
 * Descriptor-filtered subset, or a record derived from another, and the record also exposes the
 * Type it derives from and a sequence of Record items.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Model;
using SubSonic.DataProviders;
using SubSonic.Query;
using SubSonic.Repository;

namespace Normevex.Core.Interfaces
{
    public interface IQueryableRecord
    {
        ISqlQuery Add(IDataProvider provider);
        void Add(BatchQuery query, IDataProvider provider);
        void Delete(BatchQuery query, IDataProvider provider);
        ISqlQuery Delete(IDataProvider provider);
        void Update(BatchQuery query, IDataProvider provider);
        ISqlQuery Update(IDataProvider provider);
        Record Single(IRepository repository);
        IEnumerable<Record> GetSome(IRepository repository, Descriptor descriptor);
        IEnumerable<Record> All(IRepository repository);
        Record DeriveFrom(IRepository repository, Record record);
        Type DerivedFrom { get; }
        IEnumerable<Record> Items{ get; }
    }
}
