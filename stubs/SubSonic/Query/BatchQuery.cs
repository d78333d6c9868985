// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Collections.Generic;
using SubSonic.DataProviders;

namespace SubSonic.Query
{
    /// <summary>
    /// Queries queued to run together in one transaction against one provider.
    /// </summary>
    public class BatchQuery
    {
        private readonly IDataProvider provider;
        private readonly FileStore store;
        private readonly List<StoreCommand> queue = new List<StoreCommand>();

        public BatchQuery(IDataProvider provider)
        {
            this.provider = provider;
            store = FileDataProvider.StoreOf(provider);
        }

        /// <summary>Adds a query to the transaction; queries run in the order queued.</summary>
        public void QueueForTransaction(ISqlQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            if (!(query is StoreCommand command))
            {
                throw new ArgumentException("The query was not made by this library.", nameof(query));
            }
            if (command.Store != store)
            {
                throw new ArgumentException("The query was made for another database than this batch's.", nameof(query));
            }
            queue.Add(command);
        }

        /// <summary>
        /// Runs every queued query in order, all or none: if one fails, the database is left as
        /// it was and the error is thrown. The queue is empty afterwards either way.
        /// </summary>
        public void ExecuteTransaction()
        {
            var commands = queue.ToArray();
            queue.Clear();
            if (commands.Length == 0)
            {
                return;
            }
            store.Change(tableFor =>
            {
                foreach (var command in commands)
                {
                    command.Apply(tableFor);
                }
                return commands.Length;
            });
        }
    }
}
