using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// Callback handler relaying rack service notifications to local subscribers.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode=ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults=true)]
    public class RackServiceEvents : IRackEvents, IClientEvents
    {
        /// <summary>
        /// Create a default object instance with a generated client id.
        /// </summary>
        public RackServiceEvents()
            : this(Guid.NewGuid())
        { }

        /// <summary>
        /// Create an object instance with a specific client id.
        /// </summary>
        /// <param name="id">The client id for this instance.</param>
        public RackServiceEvents(Guid id)
        {
            // The id is fixed here; the default constructor supplies a new Guid, so two default
            // instances never share an id.
            RackId = id;
        }

        /// <summary>
        /// Id for this instance.
        /// </summary>
        public Guid RackId { get; }

        /// <summary>
        /// The event for a new rack in the system.
        /// </summary>
        public event Action<Guid> NewDatabaseEvent; 

        /// <summary>
        /// The event for the addition of new records in the system.
        /// </summary>
        public event Action<Guid, IEnumerable<Record>> AddedRecordsEvent; 

        /// <summary>
        /// The event for records updated in the system.
        /// </summary>
        public event Action<Guid, IEnumerable<Record>> UpdatedRecordsEvent;

        /// <summary>
        /// The event for records deleted in the system.
        /// </summary>
        public event Action<Guid, IEnumerable<Record>> DeletedRecordsEvent;

        /// <summary>
        /// The event for a starting rack in the system.
        /// </summary>
        public event Action<Guid> DatabaseStartedEvent; 

        /// <summary>
        /// The event for the addition of new events in the system.
        /// </summary>
        public event Action<Guid, IEnumerable<Record>> EventsAddedEvent;

        /// <summary>
        /// Indicator of the first comm error, allowing a single rethrow (per error instance) for long failing connections.
        /// </summary>
        private bool lastRegistrationFailed;

        /// <summary>
        /// Login with a communication service for the server.
        /// </summary>
        /// <param name="repository">The C/S object instance.</param>
        public void RegisterEvents(IService repository)
        {
            // A success clears the flag, so the next communication failure is rethrown again. For
            // example, with the calls failing, failing, succeeding, then failing, the first and
            // fourth calls throw.
            try
            {
                repository.Register();
                lastRegistrationFailed = false;
            }
            catch (Exception e) when (e is CommunicationException || e is SocketException)
            {
                // Later failures in the same run are swallowed, so a caller that retries on a long
                // outage sees the error only once.
                if (!lastRegistrationFailed)
                {
                    lastRegistrationFailed = true;
                    throw;
                }
            }
        }

        /// <summary>
        /// A new rack was added to the system.
        /// </summary>
        /// <param name="rack">Unique identification of the new database.</param>
        public void NewDatabase(Guid rack)
        {
            // This runs on the callback thread, so a slow NewDatabaseEvent subscriber keeps the
            // service call waiting.
            try
            {
                NewDatabaseEvent?.Invoke(rack);
            }
            catch (Exception ex)
            {
                // A handler exception is logged and passed to Fault here, so it never escapes
                // directly through the invoke above.
                ex.Log("New Database Handler".AppendBefore("RackServiceEvents.cs "));
                ex.Fault<Exception, InvalidOperationException>();
            }
        }

        /// <summary>
        /// A rack in the system has started successfully.
        /// </summary>
        /// <param name="rack">Unique identification of the database.</param>
        public void DatabaseStarted(Guid rack)
        {
            // This is synchronous like NewDatabase, so a database-started notification is fully
            // handled before the call returns.
            try
            {
                DatabaseStartedEvent?.Invoke(rack);
            }
            catch (Exception ex)
            {
                ex.Log("Database Started Handler".AppendBefore("RackServiceEvents.cs "));
                ex.Fault<Exception, InvalidOperationException>();
            }
        }

        /// <summary>
        /// New records have been created in the 'Records' table.
        /// </summary>
        /// <param name="rack">Unique identification of the database.</param>
        /// <param name="records">Collection of record objects to be relayed to collectors and system subscribers.</param>
        public void AddedRecords(Guid rack, IEnumerable<Record> records)
        {
            // The handlers are queued on the thread pool and the callback returns at once. The
            // records are handed over as received, and two notifications may reach their handlers
            // in either order.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // If no handler is subscribed, the records are dropped without any error.
                    AddedRecordsEvent?.Invoke(rack, records);
                }
                catch (Exception ex)
                {
                    // This runs inside the background task, so the log entry and the Fault call
                    // happen on the pool thread, not on the WCF callback thread.
                    ex.Log("Added Records Handler".AppendBefore("RackServiceEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        /// <summary>
        /// Records have been updated in the 'Records' table.
        /// </summary>
        /// <param name="rack">Unique identification of the database.</param>
        /// <param name="records">Collection of record objects to be relayed to collectors and system subscribers.</param>
        public void UpdatedRecords(Guid rack, IEnumerable<Record> records)
        {
            // As with added records, the update is delivered asynchronously and is not ordered
            // against other record notifications.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    UpdatedRecordsEvent?.Invoke(rack, records);
                }
                catch (Exception ex)
                {
                    ex.Log("Updated Records Handler".AppendBefore("RackServiceEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        /// <summary>
        /// Records have been deleted from the 'Records' table.
        /// </summary>
        /// <param name="rack">Unique identification of the database.</param>
        /// <param name="records">Collection of record objects to be relayed to collectors and system subscribers.</param>
        public void DeletedRecords(Guid rack, IEnumerable<Record> records)
        {
            // Deletions are also queued on the pool, so a delete may reach its subscribers before
            // an earlier add or update for the same rack.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    DeletedRecordsEvent?.Invoke(rack, records);
                }
                catch (Exception ex)
                {
                    ex.Log("Deleted Records Handler".AppendBefore("RackServiceEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        /// <summary>
        /// New records have been created in the 'Events' table.
        /// </summary>
        /// <param name="rack">Unique identification of the database.</param>
        /// <param name="records">Collection of event objects to be relayed to collectors and system subscribers.</param>
        public void EventsAdded(Guid rack, IEnumerable<Record> records)
        {
            // Event records are queued separately from the Records-table notifications, so the two
            // groups have no guaranteed relative order.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    EventsAddedEvent?.Invoke(rack, records);
                }
                catch (Exception ex)
                {
                    ex.Log("Events Added Handler".AppendBefore("RackServiceEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        /// <summary>
        /// Heart beat event for specialized service client nodes; not supported by this client.
        /// </summary>
        public void HeartBeat()
        {
            // This client does not handle heartbeats, so any heartbeat call to it ends with
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
