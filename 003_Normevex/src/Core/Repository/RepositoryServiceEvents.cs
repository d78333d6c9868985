/*
 * Client-side callback receiver that turns repository service notifications into .NET events for
 * subscribers. A new database notice is raised on the caller's thread, while added, updated and
 * deleted record notices are raised on a task, so the service call returns before the handlers
 * run. Any exception a handler throws is logged and never reaches the service.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Repository
{
    /// <summary>
    /// This class implements the repository service events.
    /// </summary>
    [CallbackBehavior(
      ConcurrencyMode = ConcurrencyMode.Multiple,
      IncludeExceptionDetailInFaults = true,
      MaxItemsInObjectGraph = int.MaxValue
     )]
    public class RepositoryServiceEvents : IRepositoryServiceEvents, IClientEvents
    {
        public event Action<Stores> NewDatabaseEvent;
        public event Action<Stores, IEnumerable<Record>> AddedRecordsEvent;
        public event Action<Stores, IEnumerable<Record>> UpdatedRecordsEvent;
        public event Action<Stores, IEnumerable<Record>> DeletedRecordsEvent;

        /// <summary>
        /// Asks the given service to register this client, which must happen before any callbacks
        /// arrive.
        /// </summary>
        public void RegisterEvents(IService repository)
        {
            repository.Register();
        }

        public void NewDatabase(Stores store)
        {
            try
            {
                // Runs synchronously, so the service's call waits until all handlers finish.
                NewDatabaseEvent?.Invoke(store);
            }
            catch (Exception iEx)
            {
                iEx.Log("Added Records Handler".AppendBefore("RepositoryServiceEvents.cs "));
            }
        }
        public void AddedRecords(Stores store, IEnumerable<Record> records)
        {
            // The callback returns at once, and the handlers may run concurrently with later
            // callbacks or after them, because ConcurrencyMode.Multiple lets calls overlap. The
            // records sequence is captured as is, not copied.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    AddedRecordsEvent?.Invoke(store, records);
                }
                catch (Exception iEx)
                {
                    // Exceptions are caught inside the task, so a failing handler is logged and
                    // does not fault the task unobserved.
                    iEx.Log("Added Records Handler".AppendBefore("RepositoryServiceEvents.cs "));
                }
            });
        }

        public void UpdatedRecords(Stores store, IEnumerable<Record> records)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    UpdatedRecordsEvent?.Invoke(store, records);
                }
                catch (Exception iEx)
                {
                    iEx.Log("Updated Records Handler".AppendBefore("RepositoryServiceEvents.cs "));
                }
            });
        }

        public void DeletedRecords(Stores store, IEnumerable<Record> records)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    DeletedRecordsEvent?.Invoke(store, records);
                }
                catch (Exception iEx)
                {
                    iEx.Log("Deleted Records Handler".AppendBefore("RepositoryServiceEvents.cs "));
                }
            });
        }


        /// <summary>
        /// Has no body, so the call returns at once without raising any event.
        /// </summary>
        public void HeartBeat()
        {
        }
    }
}
