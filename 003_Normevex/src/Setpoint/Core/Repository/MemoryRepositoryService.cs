/*
 * Holds records in memory, one Guid-keyed dictionary per store, and serves them as a repository
 * service shared by all callers. Every write takes a write lock on lockSlim, stores clones of the
 * incoming records and then, unless a Silent variant or Transaction is used, queues a background
 * task that raises Added, Updated or Deleted events to each client callback collected through
 * Register. Reads take the read lock and return clones, either directly or through a record's
 * Query run against a RepoImpersonator wrapping this service and a store. Initialize and Send
 * reset a store, reload it and then raise NewDatabase to clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Wcf;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.MemoryRepository;
using Normevex.Core.Model;
using Normevex.Core.Repository;


namespace Setpoint.Core.Repository
{
    /// <summary>
    /// WCF creates one instance for every caller and lets calls run in parallel, so all state below
    /// is shared across threads and guarded by lockSlim.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public class MemoryRepositoryService : IRepositoryService
    {
        /// <summary>
        /// Yields the callback channel that Register adds to clientEventsCollection.
        /// </summary>
        private readonly Func<IRepositoryServiceEvents> clientFactory;
        /// <summary>
        /// Views that can derive extra records from added records; AppendRecordViews picks the
        /// first whose Query.DerivedFrom type matches a record.
        /// </summary>
        private readonly List<Record> recordViews = new List<Record>
            {
                new ReferenceDataRecordView(),
                new CmsEventRecordView(),
            };

        /// <summary>
        /// Store to (record Id to stored clone). Inner dictionaries are created lazily by
        /// GetRepository.
        /// </summary>
        private readonly Dictionary<Stores, Dictionary<Guid, Record>> repositories = new Dictionary<Stores, Dictionary<Guid, Record>>();
        /// <summary>
        /// Recursion is allowed so a thread already holding the lock can take it again, as
        /// Transaction does when it calls the cache helpers that lock on their own.
        /// </summary>
        private readonly ReaderWriterLockSlim lockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly ClientEventsCollection<IRepositoryServiceEvents> clientEventsCollection = new ClientEventsCollection<IRepositoryServiceEvents>();

        /// <summary>
        /// Used when WCF hosts the service: the factory reads the current operation's callback
        /// channel, so it only works while a duplex call is in progress.
        /// </summary>
        public MemoryRepositoryService()
        {
            clientFactory = () => OperationContext.Current.GetCallbackChannel<IRepositoryServiceEvents>();
        }
        /// <summary>
        /// Lets a caller supply the callback channel source instead of OperationContext.
        /// </summary>
        public MemoryRepositoryService(Func<IRepositoryServiceEvents> clientFactory)
        {
            this.clientFactory = clientFactory;
        }

        public void Migrate(Stores store, IList<Record> migrations)
        {
        }

        /// <summary>
        /// Every store of this service is held in memory, so there is no read cache to open: the
        /// calling thread's id is handed back for EndCacheAction, which has nothing to release.
        /// </summary>
        public int BeginCacheAction(Stores store)
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

        public void EndCacheAction(Stores store, int id)
        {
        }

        /// <summary>
        /// Each call adds the current caller's callback channel, so a client calling twice is added
        /// once per call to the collection's handling.
        /// </summary>
        public void Register()
        {
            clientEventsCollection.AddEvent(clientFactory());
        }

        public void Add(Stores store, Record record)
        {
            try
            {
                // Id is checked before cloning or locking, so a record failing the check leaves
                // the store unchanged and raises no event.
                record.Id.NotEmpty();
                // The clone is made outside the lock to keep the write-locked section down to one
                // assignment; later changes to the caller's record do not reach the store.
                var clone = record.Clone<Record>();
                lockSlim.EnterWriteLock();
                try
                {
                    // Assignment by Id replaces any record already stored under that Id, so Add
                    // also acts as an overwrite.
                    GetRepository(store)[record.Id] = clone;
                }
                finally
                {
                    lockSlim.ExitWriteLock();
                }
                
                // Clients are sent the stored clone, after the lock has been released.
                AddNotification(store, new List<Record> { clone });
            }
            catch (Exception exception)
            {
                Log.AtError($"Memory Repository Add ({store.GetType().Name} operation failed with exception: " + exception.Message);
                // The exception is handed to the Fault extension, whose type arguments name the
                // exception types involved.
                exception.Fault<KeyNotFoundException>().Fault<Exception, InvalidOperationException>();
            }
        }

        public void AddMany(Stores store, IEnumerable<Record> records)
        {
            try
            {
                (records.IsNull()).Throws<InvalidOperationException>("AddMany failed, records was null");
                // Passing false makes AddManyToCache raise the Added notification.
                AddManyToCache(store, records, false);
            }
            catch (Exception exception)
            {
                Log.AtError($"Repository ({store.Name()}) Add operation failed with exception: " + exception.Message);
                exception.Fault<Exception, InvalidOperationException>();
            }
        }

        public void AddManySilent(Stores store, IEnumerable<Record> records)
        {
            try
            {
                records.IsNull().Throws<InvalidOperationException>("AddMany failed, records was null");
                // Same as AddMany but with notification turned off, so clients are not told about
                // these records.
                AddManyToCache(store, records, true);
            }
            catch (Exception exception)
            {
                Log.AtError($"Repository ({store.Name()}) Add operation failed with exception: " + exception.Message);
                exception.Fault<Exception, InvalidOperationException>();
            }
        }

        /// <summary>
        /// Shared by AddMany, AddManySilent and Transaction; an empty sequence returns at once with
        /// no lock and no event.
        /// </summary>
        private void AddManyToCache(Stores store, IEnumerable<Record> records, bool silent)
        {
            if (records == null || !records.Any())
            {
                return;
            }
            
            Log.It(LogAt.Debug, "Add Many " + store, () =>
            {
                // Records are cloned once before the lock; these clones are both stored and, when
                // not silent, sent to clients.
                var clones = records.Clone();
                lockSlim.EnterWriteLock();
                try
                {
                    var service = GetRepository(store);
                    foreach (var record in clones)
                    {
                        // The Id check runs inside the loop, so a bad Id part way through leaves
                        // the earlier records stored.
                        record.Id.NotEmpty();
                        // With duplicate Ids the later record wins: Ids 1, 2, 1 leave two entries,
                        // the second record with Id 1 overwriting the first.
                        service[record.Id] = record;
                    }
                }
                finally
                {
                    lockSlim.ExitWriteLock();
                }

                if (!silent)
                {
                    // DistinctBy keeps the first record for each Id, so for Ids 1, 2, 1 clients
                    // receive two records, the first with Id 1.
                    AddNotification(store, clones.DistinctBy(r => r.Id).ToList());
                }
            });
        }

        /// <summary>
        /// Runs on a background task so callers return before clients are notified; nothing is
        /// queued for an empty list.
        /// </summary>
        private void AddNotification(Stores store, IList<Record> records, bool appendRecordViews = true)
        {
            if (records == null || !records.Any())
            {
                return;
            }

            AddBackgroundTask(() =>
            {
                // With no registered clients there is nobody to notify, so record views are not
                // derived at all.
                if (!clientEventsCollection.Any())
                {
                    return;
                }

                var results = new List<Record>();
                if (appendRecordViews)
                {
                    Log.It(LogAt.Debug, "Add Many Append Record Views", () =>
                    {
                        // Derives view records from the added records under the read lock; derived
                        // records are raised in a separate AddedRecords event ahead of the added
                        // records.
                        results = AppendRecordViews (store, records);
                    });

                    if (results.Count > 0)
                    {
                        clientEventsCollection.RaiseEvent(x => x.AddedRecords(store, results));
                    }
                }

                results.Append(records);
                clientEventsCollection.RaiseEvent(x => x.AddedRecords(store, results));
            }, "Add " + records.Count);
        }

        /// <summary>
        /// Queues UpdatedRecords for every client; each client call is wrapped so a failing
        /// callback is logged instead of ending the task.
        /// </summary>
        private void UpdateNotification(Stores store, IList<Record> records)
        {
            if (records == null || !records.Any())
            {
                return;
            }

            AddBackgroundTask(() =>
            {
                if (!clientEventsCollection.Any())
                {
                    return;
                }

                Log.It(LogAt.Debug, "Updated Many Notify Clients" + Guid.NewGuid(), () =>
                {
                    clientEventsCollection.RaiseEvent(x =>
                    {
                        try
                        {
                            x.UpdatedRecords(store, records);
                        }
                        catch (Exception exception)
                        {
                            exception.Log("MemoryRepositoryService::UpdateNotification");
                        }
                    });
                });
            }, "Update" + records.Count);
        }

        /// <summary>
        /// Queues DeletedRecords for every client with the records as the caller passed them.
        /// </summary>
        private void DeleteNotification(Stores store, IList<Record> records)
        {
            if (records == null || !records.Any())
            {
                return;
            }

            AddBackgroundTask(() =>
            {
                if (!clientEventsCollection.Any())
                {
                    return;
                }

                Log.It(LogAt.Debug, "Deleted Many Notify Clients", () =>
                {
                    clientEventsCollection.RaiseEvent(x => x.DeletedRecords(store, records));
                });
            }, "Delete");
        }

        /// <summary>
        /// Removing an Id that is not stored does nothing, yet clients are still told about the
        /// record.
        /// </summary>
        public void Delete(Stores store, Record record)
        {
            lockSlim.EnterWriteLock();
            try
            {
                GetRepository(store).Remove(record.Id);
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
            DeleteNotification(store, new List<Record> { record });
        }

        public void DeleteMany(Stores store, IEnumerable<Record> records)
        {
            try
            {
                // The sequence is read once into a list so the same records are removed and then
                // reported.
                var recordList = records.ToList();
                DeleteManyFromCache(store, recordList);
                DeleteNotification(store, recordList);
            }
            catch (Exception first)
            {
                first.Log("Delete Many failed");
                first.Fault<Exception, InvalidOperationException>();
            }
        }

        /// <summary>
        /// Removes the records without raising DeletedRecords.
        /// </summary>
        public void DeleteManySilent(Stores store, IEnumerable<Record> records)
        {
            try
            {
                var recordList = records.ToList();
                DeleteManyFromCache(store, recordList);
            }
            catch (Exception e)
            {
                e.Log("Delete Many failed");
                e.Fault<Exception, InvalidOperationException>();
            }
        }

        /// <summary>
        /// Locks on its own so it can be used alone or from within Transaction's write lock.
        /// </summary>
        private void DeleteManyFromCache(Stores store, IEnumerable<Record> records)
        {
            lockSlim.EnterWriteLock();
            try
            {
                var service = this.GetRepository(store);
                foreach (var record in records)
                {
                    service.Remove(record.Id);
                }
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
        }

        public void Update(Stores store, Record record)
        {
            try
            {
                lockSlim.EnterWriteLock();
                try
                {
                    // The stored value is a clone, while clients are sent the caller's own record
                    // instance.
                    this.GetRepository(store)[record.Id] = record.Clone<Record>();
                }
                finally
                {
                    lockSlim.ExitWriteLock();
                }
                UpdateNotification(store, new List<Record> { record });
            }
            catch (Exception first)
            {
                first.Fault<Exception, InvalidOperationException>();
            }
        }

        public void UpdateMany(Stores store, IEnumerable<Record> records)
        {
            try
            {
                UpdateManyToCache(store, records, false);
            }
            catch (Exception first)
            {
                first.Fault<Exception, InvalidOperationException>();
            }
        }
        public void UpdateManySilent(Stores store, IEnumerable<Record> records)
        {
            try
            {
                UpdateManyToCache(store, records, true);
            }
            catch (Exception first)
            {
                first.Fault<Exception, InvalidOperationException>();
            }
        }

        private void UpdateManyToCache(Stores store, IEnumerable<Record> records, bool silent)
        {
            // Clones the input once for the notification and again per record for the store, so
            // the stored copies and the copies sent to clients are separate objects.
            var saveRecords = records.Clone();
            lockSlim.EnterWriteLock();
            try
            {
                var service = GetRepository(store);
                foreach (var record in saveRecords)
                {
                    // Records with Ids not yet stored are inserted, so updating acts as an upsert.
                    service[record.Id] = record.Clone<Record>();
                }
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
            if (!silent)
            {
                UpdateNotification(store, saveRecords);
            }
        }

        /// <summary>
        /// Matches the exact runtime type, so records of a subclass of T are left out; the result
        /// is a list of clones made after the read lock is released.
        /// </summary>
        internal IEnumerable<T> InnerAll<T>(Stores store)
        {
            IEnumerable<Record> source = null;
            try
            {
                lockSlim.EnterReadLock();
                try
                {
                    source = this.GetRepository(store).Values.Where(r => r.GetType() == typeof(T)).ToList();
                }
                finally
                {
                    lockSlim.ExitReadLock();
                }
            }
            catch (Exception first)
            {
                first.Fault<Exception, InvalidOperationException>();
            }
            return source.Clone().Cast<T>();
        }

        /// <summary>
        /// Runs the query the record carries against a RepoImpersonator for this store while the
        /// read lock is held; on failure an empty list is returned if Fault does not throw.
        /// </summary>
        public IEnumerable<Record> All(Stores store, Record record)
        {
            IEnumerable<Record> results = new List<Record>();
            try
            {
                Log.It(LogAt.Debug, $"MemRepo: Get all {record.GetType().Name} from {store.Name()}", () =>
                {
                    lockSlim.EnterReadLock();
                    try
                    {
                        results = record.Query.All(new RepoImpersonator(this, store));
                    }
                    finally
                    {
                        lockSlim.ExitReadLock();
                    }
                });
            }
            catch (Exception first)
            {
                first.Log("Memory All call failed");
                first.Fault<Exception, InvalidOperationException>();
            }
            return results;
        }

        /// <summary>
        /// Returns a clone of the record with that Id, or null when none is stored, so callers
        /// cannot change the stored instance.
        /// </summary>
        internal Record InnerSingle(Stores store, Guid id)
        {
            try
            {
                lockSlim.EnterReadLock();
                try
                {
                    Record record = this.GetRepository(store).LookUpOrDefault(id);
                    if (record != null)
                    {
                        record = record.Clone<Record>();
                    }
                    return record;
                }
                finally
                {
                    lockSlim.ExitReadLock();
                }
            }
            catch (Exception first)
            {
                first.Log("Single");
                first.Fault<Exception, InvalidOperationException>();
            }
            return null;
        }

        /// <summary>
        /// Like All but for one record: the record's Query decides what is looked up, with the read
        /// lock held throughout.
        /// </summary>
        public Record Single(Stores store, Record record)
        {
            try
            {
                lockSlim.EnterReadLock();
                try
                {
                    return record.Query.Single(new RepoImpersonator(this, store));
                }
                finally
                {
                    lockSlim.ExitReadLock();
                }
            }
            catch (Exception first)
            {
                first.Log("Single");
                first.Fault<Exception, InvalidOperationException>();
            }
            return null;
        }

        /// <summary>
        /// Order matters: the store is emptied first, defaults are then added (raising Added
        /// events), and NewDatabase is raised last to all clients.
        /// </summary>
        public void Initialize(Stores store, IList<Record> migrations, IList<Record> defaults, string path)
        {
            InitializeDatabase(store);
            AddDefaults(store, defaults);
            NewDatabaseNotifications(store);
        }

        private void AddDefaults(Stores store, IList<Record> defaults)
        {
            // AddMany is only called when there is at least one default.
            if (defaults.Count > 0)
            {
                AddMany(store, defaults);
            }
        }

        public void NewDatabaseNotifications(Stores store)
        {
            this.clientEventsCollection.RaiseEvent(e => e.NewDatabase(store));
        }

        /// <summary>
        /// A store never used before is left alone; an existing one is dropped and replaced with an
        /// empty dictionary, removing all its records.
        /// </summary>
        private void InitializeDatabase(Stores store)
        {
            lockSlim.EnterWriteLock();
            try
            {
                if (repositories.ContainsKey(store))
                {
                    Log.AtDebug("Deleting Memory Database " + store.Name());
                    repositories.Remove(store);
                    GetRepository(store);
                }
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Resets the store, loads the objects read from the stream and then queues NewDatabase in
        /// the background; exceptions are logged and not passed back to the caller.
        /// </summary>
        private void Send(Stores store, IList<Record> migration, Stream stream, string path)
        {
            try
            {
                this.InitializeDatabase(store);
                this.Send(stream, store);
                AddBackgroundTask(() => this.NewDatabaseNotifications(store), "Send:NewDatabaseNotification");
            }
            catch (Exception exception)
            {
                exception.Log("RepositoryService.Send".AppendBefore("MainRepositoryService.cs "));
            }
        }

        public void Send(SendMessage message)
        {
            this.Send(message.Store, message.Migrations, message.Body, message.Path);
        }

        private void Send(Stream stream, Stores store)
        {
            AddMany(store, stream.ToObjects());
        }

        /// <summary>
        /// Unlike Send, the store is not reset and no NewDatabase event is raised; the objects are
        /// added alongside existing records.
        /// </summary>
        public void SendMany(SendMessage message)
        {
            AddMany(message.Store, message.Body.ToObjects());
        }

        /// <summary>
        /// Creates and registers an empty dictionary on the first request for a store; callers hold
        /// lockSlim around the call.
        /// </summary>
        private Dictionary<Guid, Record> GetRepository(Stores store)
        {
            if (!this.repositories.TryGetValue(store, out Dictionary<Guid, Record> repository))
            {
                repository = new Dictionary<Guid, Record>();
                this.repositories.Add(store, repository);
            }
            return repository;
        }

        public void Close(Stores store, Record record)
        {
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Errors are logged and an empty list is returned instead of a fault.
        /// </summary>
        public IEnumerable<Record> RetrieveBranch(Stores store, Record record)
        {
            try
            {
                lockSlim.EnterReadLock();
                try
                {
                    return record.GetBranch(new RepoImpersonator(this, store));
                }
                finally
                {
                    lockSlim.ExitReadLock();
                }
            }
            catch (Exception exception)
            {
                exception.Log("Memory Repo failed to retrieve branch");
            }
            return new List<Record>();
        }

        public IEnumerable<Record> GetSome(Stores store, Descriptor descriptor)
        {
            return new List<Record>();
        }

        public void Open(Stores store, string path)
        {
        }

        /// <summary>
        /// All three sequences are read into lists before locking so enumeration runs outside the
        /// lock.
        /// </summary>
        public void Transaction(Stores store, IEnumerable<Record> adds, IEnumerable<Record> updates, IEnumerable<Record> deletes)
        {
            try
            {
                var deletesList = deletes.ToList();
                var updatesList = updates.ToList();
                var addsList = adds.ToList();
                lockSlim.EnterWriteLock();
                try
                {
                    // Deletes run before updates and adds, so a record that is both deleted and
                    // added in one transaction ends up stored.
                    DeleteManyFromCache(store, deletesList);
                    UpdateManyToCache(store, updatesList, true);
                    AddManyToCache(store, addsList, true);
                }
                finally
                {
                    lockSlim.ExitWriteLock();
                }

                // Notifications are queued only after the lock is released, in the same delete,
                // update, add order; AddNotification also derives record views.
                DeleteNotification(store, deletesList);
                UpdateNotification(store, updatesList);
                AddNotification(store, addsList);
            }
            catch (Exception e)
            {
                // Errors are logged only, so the caller is not told the transaction failed and
                // changes made before the error stay.
                e.Log("Transaction Failed");
            }
        }

        /// <summary>
        /// Queues the action on a background task under the given name through the
        /// QueueBackgroundTask extension.
        /// </summary>
        private static void AddBackgroundTask(Action action, string name)
        {
            Task.Factory.QueueBackgroundTask(action, name);
        }

        /// <summary>
        /// Returns one derived record per input record that has a matching view; records with no
        /// matching view add nothing.
        /// </summary>
        private List<Record> AppendRecordViews(Stores store, IEnumerable<Record> records)
        {
            var results = new List<Record>();
            foreach (var record in records)
            {
                var recordView = this
                    .recordViews
                    .FirstOrDefault(r => r.Query.DerivedFrom.IsInstanceOfType(record));

                if (recordView != null)
                {
                    // The read lock is taken per record, so writers can run between derivations.
                    lockSlim.EnterReadLock();
                    try
                    {
                        results.Add(recordView.Query.DeriveFrom(new RepoImpersonator(this, store), record));
                    }
                    finally
                    {
                        lockSlim.ExitReadLock();
                    }
                }
            }

            return results;
        }
    }
}
