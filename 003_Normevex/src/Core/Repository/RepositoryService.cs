/*
 * Runs as a WCF session service that keeps one SQLite-backed SubSonic repository for each Stores
 * value and offers add, update, delete, query and whole-database replacement on it. Writes go
 * through BatchQuery transactions built from each record's own Query object. After a successful
 * write, registered clients are notified by a task queued on the WorkQueue, while each record's
 * Post* callback runs at once on the calling thread. Initialize and Send build a fresh numbered
 * database file, fill it, swap it into the repositories map and then delete the previous file on a
 * retrying background task. A store must be opened, initialized or sent before any other call on
 * it, or GetRepository throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using Setpoint.Core.Domain;
using SubSonic.DataProviders;
using SubSonic.Extensions;
using SubSonic.Query;
using SubSonic.Repository;

namespace Normevex.Core.Repository
{
    /// <summary>
    /// PerSession with ConcurrencyMode.Multiple lets calls from one client session overlap, which
    /// is why the store map is a ConcurrentDictionary and the name counter is locked.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public class RepositoryService : IRepositoryService, IService
    {
        /// <summary>
        /// With this constructor the injected fields stay null: backgroundTasks null means no
        /// client notifications are queued, configMigration null skips config migration, and
        /// Register throws when it invokes the null clientFactory.
        /// </summary>
        public RepositoryService()
        {
        }

        private const string defaultMpsApplicationDataDirectory = @"Setpoint\Software";

        public RepositoryService(Func<IRepositoryServiceEvents> clientFactory,
            Action<IList<Record>> configMigration,
            WorkQueue backgroundTasks)
        {
            // The injected work queue carries every client notification, so these three fields set
            // how writes are reported.
            this.clientFactory = clientFactory;
            this.configMigration = configMigration;
            this.backgroundTasks = backgroundTasks;

            // Requires ApplicationDataPath to be set first, because Directory.EnumerateFiles
            // throws on an empty path.
            Log.AtInfo($"Repository::Ctor() Deleting *.db files @ {applicationDataPath}");
            // Clears the database files left from earlier runs at startup, so the numbered names
            // chosen by FindDatabaseName start over on a clean directory.
            Directory.EnumerateFiles(applicationDataPath, "*.db").ToList().ForEach(x =>
            {
                // The match is case-insensitive through ToLower, so any file ending in
                // templates1.db, whatever its casing, is kept.
                if (!x.ToLower().EndsWith("templates1.db"))
                {
                    Log.AtInfo($"Deleting file: {x}");
                    File.Delete(x);
                }
            });

            // Only in QuickView launch mode are files ending exactly in locationBackup.met
            // removed; this EndsWith check is case-sensitive.
            if (LaunchFromQuickView)
            {
                Directory.EnumerateFiles(applicationDataPath, "*.met").ToList().ForEach(x =>
                {
                    if (x.EndsWith("locationBackup.met"))
                    {
                        File.Delete(x);
                    }
                });
            }
        }

        public static string ApplicationDataPath
        {
            get { return applicationDataPath; }
            // Setting the path also creates the directory when it is missing, so later enumeration
            // and file creation under it do not fail on an absent folder.
            set
            {
                applicationDataPath = value;
                if (!Directory.Exists(applicationDataPath))
                {
                    Directory.CreateDirectory(applicationDataPath);
                }
            }
        }

        public static string ApplicationExecutingDirectory = AppDomain.CurrentDomain.BaseDirectory;

        private static string applicationDataPath = string.Empty;

        public static bool LaunchFromQuickView { get; set; } = false;

        /// <summary>
        /// Built once at type initialization from the machine-wide common application data folder
        /// plus the fixed subfolder.
        /// </summary>
        public static string CommonApplicationDataPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), defaultMpsApplicationDataDirectory);

        public static string PreferencesDataPath { get; set; } = ApplicationDataPath;

        /// <summary>
        /// Maps each store to its repository (Item1, used for reads and relationship walks) and its
        /// data provider (Item2, used to build BatchQuery transactions); both come from
        /// InitializeDatabase.
        /// </summary>
        private readonly ConcurrentDictionary<Stores, Tuple<IRepository, IDataProvider>> repositories =
            new ConcurrentDictionary<Stores, Tuple<IRepository, IDataProvider>>();

        /// <summary>
        /// AppendRecordViews takes the first view whose DerivedFrom type accepts a record, so the
        /// order of this list decides which view wins when several types match.
        /// </summary>
        private readonly List<Record> recordViews = new List<Record>
            {
                new ChannelRecordView(),
                new MeasurementRecordView(),
                new RelayRecordView(),
                new RackCollectionConfigurationView(),
                new LocationRecordView(),
                new RecipRecordView(),
                new BearingRecordView(),
                new ModuleInfoRecordView(),
                new HydroChannelRecordView(),
                new AdapterDeviceRecordView(),
                new MachineStateRecordView(),
                new StateDefinitionRecordView(),
                new MachineInputRecordView(),
                new StateMeasurementRecordView(),
                new MachineRecordView()
            };

        private readonly ClientEventsCollection<IRepositoryServiceEvents> clientEventsCollection =
            new ClientEventsCollection<IRepositoryServiceEvents>();

        private readonly Func<IRepositoryServiceEvents> clientFactory;
        private readonly Action<IList<Record>> configMigration;
        private readonly WorkQueue backgroundTasks;
        /// <summary>
        /// Counts how many database files each store has been given, so each Initialize or Send
        /// writes to a new file while the old one may still be open; it is only touched while
        /// locked.
        /// </summary>
        private readonly Dictionary<Stores, int> storeIndexer = new Dictionary<Stores, int>();

        /// <summary>
        /// Creates one callback channel from the factory for the calling client and adds it to the
        /// set that every notification is raised on.
        /// </summary>
        public void Register()
        {
            clientEventsCollection.AddEvent(clientFactory());
        }

        public void HeartBeat()
        {
        }

        public void Add(Stores store, Record record)
        {
            try
            {
                // The Id is checked before any query is built, so a record failing the check never
                // reaches the database.
                record.Id.NotEmpty();
                var provider = GetRepository(store).Item2;
                var batch = new BatchQuery(provider);
                // The single-record add goes into a batch so that it runs as one transaction just
                // like the bulk paths.
                record.Query.Add(batch, provider);
                batch.ExecuteTransaction();
                AddNotification(store, new List<Record> { record });
            }
            catch(Exception ex)
            {
                ex.Log("Repository Add (" + store.GetType().Name + record.PrettyPrint());
                // Errors are logged with the record's printout and then passed to the Fault
                // helpers, which report them to the caller instead of returning normally.
                ex.Fault<KeyNotFoundException>().Fault();
            }
        }

        /// <summary>
        /// Writes records as an upsert: for each record a delete is queued before its insert, so a
        /// record that already exists is replaced rather than duplicated, and all of it runs as one
        /// transaction.
        /// </summary>
        private IList<Record> AddManyToDatabase(Tuple<IRepository, IDataProvider> tuple, IEnumerable<Record> records)
        {
            // A null sequence is rejected before any batch is built.
            records.IsNull().Throws<InvalidOperationException>("AddManyToDatabase failed, records was null");
            var provider = tuple.Item2;
            var batch = new BatchQuery(provider);
            try
            {
                Log.It("RepositoryService::AddManyToDatabase",
                    () =>
                        {
                            // Records whose runtime type is exactly the base Record are skipped,
                            // since only subclasses carry a usable query; the list returned at the
                            // end still contains them.
                            foreach(var record in records.Where(r => r.GetType() != typeof (Record)).ToList())
                            {
                                ISqlQuery deleteQuery = record.Query.Delete(provider);
                                batch.QueueForTransaction(deleteQuery);
                                Log.AtDebug(deleteQuery.BuildSqlStatement());
                                ISqlQuery addQuery = record.Query.Add(provider);
                                batch.QueueForTransaction(addQuery);
                                Log.AtDebug(addQuery.BuildSqlStatement());
                            }
                            batch.ExecuteTransaction();
                        });
            }
            catch(Exception ex)
            {
                // The failure log names every record in the call, and the exception is then
                // rethrown so each caller can handle it in its own way.
                var recordNames = string.Join(", ", records.Select(x => x.DisplayName));
                ex.Log("AddManyToDatabase with records: " + recordNames + " failed due to");
                throw;
            }

            return records.ToList();
        }

        /// <summary>
        /// Public bulk add that writes all records in one transaction and then notifies clients and
        /// runs the per-record added callbacks.
        /// </summary>
        public void AddMany(Stores store, IEnumerable<Record> records)
        {
            try
            {
                var addedRecords = AddManyToDatabase(GetRepository(store), records);
                AddNotification(store, addedRecords);
            }
            catch(Exception e)
            {
                Log.AtError($"Repository ({store.Name()}) Add operation failed with exception: {e.Message}");
                e.Fault();
            }
        }

        /// <summary>
        /// Does the same write as AddMany but raises no notification and runs no callbacks; it is
        /// meant for bulk loads that clients learn about some other way.
        /// </summary>
        public void AddManySilent(Stores store, IEnumerable<Record> records)
        {
            try
            {
                AddManyToDatabase(GetRepository(store), records);
            }
            catch(Exception e)
            {
                Log.AtError($"Repository ({store.Name()}) Add operation failed with exception: {e.Message}");
                e.Fault();
            }
        }

        private void AddBackgroundTask(Action action, string name)
        {
            // When the service was built without a work queue, the action is dropped, so no client
            // event is raised.
            backgroundTasks?.Add(action, name);
        }

        /// <summary>
        /// The client event is queued to run later, while the PostRecordAdded callbacks run at once
        /// here; the queued action looks up the store's repository when it runs, not when it is
        /// queued.
        /// </summary>
        private void AddNotification(Stores store, IList<Record> records, bool appendRecordViews = true)
        {
            // An empty or null batch returns early, so neither clients nor callbacks hear of no-op
            // writes.
            if(records == null || !records.Any()) return;
            AddBackgroundTask(() =>
            {
                if(clientEventsCollection.Any())
                {
                    // Clients receive the original records followed by any derived view records,
                    // for example two added records with one matching view arrive as three.
                    var results = appendRecordViews ? AppendRecordViews(store, records) : records.ToList();
                    clientEventsCollection.RaiseEvent(x => x.AddedRecords(store, results));
                }
            }, "RepositoryService::AddNotification Notified " + records.Count + " Records.");
            // Each callback has its own try block, so one failing record's hook is logged and does
            // not stop the rest or undo the committed write.
            foreach(var r in records)
                try
                {
                    r.PostRecordAdded(r, store, this);
                }
                catch(Exception ex)
                {
                    ex.Log("Exception in repository callback for PostRecordAdded.");
                }
        }

        /// <summary>
        /// Mirrors AddNotification for updates; building the view records is wrapped in a
        /// debug-level timing log because it runs a query for each record.
        /// </summary>
        private void UpdateNotification(Stores store, IEnumerable<Record> records, bool appendRecordViews = true)
        {
            if(records == null || !records.Any()) return;
            AddBackgroundTask(() =>
            {
                if(clientEventsCollection.Any())
                {
                    List<Record> results = null;
                    if(appendRecordViews)
                    {
                        Log.It(LogAt.Debug, "Update Many Append Record Views", () =>
                        {
                            results = AppendRecordViews(store, records);
                        });
                    }
                    else
                    {
                        results = records.ToList();
                    }
                    clientEventsCollection.RaiseEvent(x => x.UpdatedRecords(store, results));
                }
            }, "Update" + records.Count());
            foreach(var r in records)
                try
                {
                    r.PostRecordChanged(r, store, this);
                }
                catch(Exception ex)
                {
                    ex.Log("Exception in repository callback for PostRecordChanged.");
                }
        }

        /// <summary>
        /// Clients get exactly the deleted records passed in, with no derived views, since the rows
        /// they would derive from are already gone.
        /// </summary>
        private void DeleteNotification(Stores store, IEnumerable<Record> records)
        {
            if(records == null || !records.Any()) return;
            AddBackgroundTask(() =>
            {
                if(clientEventsCollection.Any())
                {
                    clientEventsCollection.RaiseEvent(x => x.DeletedRecords(store, records));
                }
            }, "Delete");
            foreach(var r in records)
                try
                {
                    r.PostRecordDeleted(r, store, this);
                }
                catch(Exception ex)
                {
                    ex.Log("Exception in repository callback for PostRecordDeleted.");
                }
        }

        /// <summary>
        /// Builds the list of records to send clients: the originals first, then one derived view
        /// per record that has a matching entry in recordViews, with the lookups done inside the
        /// repository's cache scope.
        /// </summary>
        private List<Record> AppendRecordViews(Stores store, IEnumerable<Record> records)
        {
            var results = new List<Record>(records);
            // The cast holds for any repository this class stores, because InitializeDatabase
            // always wraps the SimpleRepository in a SurrogateRepository.
            var repo = GetRepository(store).Item1;
            ((SurrogateRepository)repo).CacheAction(() =>
            {
                foreach(var record in records)
                {
                    // A record of a subclass of a view's DerivedFrom type also matches, through
                    // IsAssignableFrom.
                    var recordView = recordViews.FirstOrDefault(r => r.Query.DerivedFrom.IsAssignableFrom(record.GetType()));
                    if(recordView != null)
                        results.Add(recordView.Query.DeriveFrom(repo, record));
                }
            });

            return results;
        }

        /// <summary>
        /// DeleteMany already notifies for the same record, and a second DeleteNotification follows
        /// here.
        /// </summary>
        public void Delete(Stores store, Record record)
        {
            DeleteMany(store, new List<Record> { record });
            DeleteNotification(store, new List<Record> { record });
        }

        /// <summary>
        /// Finds the extra records a delete must take with it: for every relationship touching the
        /// root set, a strong association brings its whole branch and any other kind brings only
        /// the relationship row, leaving out records already in the set.
        /// </summary>
        private static IList<Record> GetRelationships(IEnumerable<Record> rootRecords, IRepository repo)
        {
            // ToDictionary throws on duplicate Ids, so the root records must have distinct Ids.
            var recordsIndex = rootRecords.ToDictionary(r => r.Id);
            List<Record> results = new List<Record>();
            // Every relationship row in the store is loaded once and then filtered in memory by
            // parent and child.
            var allRelationships = repo.All<Relationship>().ToList();
            foreach(var relationship in allRelationships.Where(r => recordsIndex.ContainsKey(r.ParentId)))
            {
                if(relationship.RelationshipType == RelationshipTypes.StrongAssociation)
                {
                    // A strong association with a root as parent drags in the child branch below
                    // it.
                    results.Append(relationship.GetBranch(repo).Where(record => recordsIndex.ContainsKey(record.Id).Not()));
                }
                else
                {
                    if(recordsIndex.ContainsKey(relationship.Id).Not())
                    {
                        results.Add(relationship);
                    }
                }
            }

            // The second pass looks upward: a strong association with a root as child brings in
            // the parent branch too.
            foreach(var relationship in allRelationships.Where(r => recordsIndex.ContainsKey(r.ChildId)))
            {
                if(relationship.RelationshipType == RelationshipTypes.StrongAssociation)
                {
                    results.Append(relationship.GetParentBranch(repo).Where(record => recordsIndex.ContainsKey(record.Id).Not()));
                }
                else
                {
                    if(recordsIndex.ContainsKey(relationship.Id).Not())
                    {
                        results.Add(relationship);
                    }
                }
            }

            return results.ToList();

        }

        /// <summary>
        /// Deletes the records and everything related to them, then notifies with the full deleted
        /// set, including records pulled in through relationships.
        /// </summary>
        public void DeleteMany(Stores store, IEnumerable<Record> records)
        {
            try
            {
                var recordsDeleted = DeleteManyFromDatabase(store, records);
                DeleteNotification(store, recordsDeleted);
            }
            catch(Exception ex)
            {
                ex.Fault();
            }
        }

        /// <summary>
        /// Does the same cascading delete as DeleteMany without notifications or PostRecordDeleted
        /// callbacks.
        /// </summary>
        public void DeleteManySilent(Stores store, IEnumerable<Record> records)
        {
            try
            {
                DeleteManyFromDatabase(store, records);
            }
            catch(Exception ex)
            {
                ex.Fault();
            }
        }

        /// <summary>
        /// Runs the cascading delete as one transaction and returns every record removed, not only
        /// the ones passed in.
        /// </summary>
        public IList<Record> DeleteManyFromDatabase(Stores store, IEnumerable<Record> records)
        {
            Log.It("RepositoryService::DeleteManyFromDatabase",
                () =>
                    {
                        var db = GetRepository(store);
                        var provider = db.Item2;
                        var batch = new BatchQuery(provider);
                        var repo = db.Item1;
                        IList<Record> relationships = new List<Record>();
                        ((SurrogateRepository)repo).CacheAction(() => { relationships = GetRelationships(records, repo); });
                        // Because the lambda reassigns the captured records parameter, the list
                        // returned after Log.It is the extended set once the action has run.
                        records = relationships.Append(records);
                        foreach(var record in records)
                        {
                            record.Query.Delete(batch, provider);
                        }
                        batch.ExecuteTransaction();
                    });
            return records.ToList();
        }

        /// <summary>
        /// Unlike Add, a failed update is only logged; the caller gets no fault and no
        /// notification.
        /// </summary>
        public void Update(Stores store, Record record)
        {
            try
            {
                var provider = GetRepository(store).Item2;
                var batch = new BatchQuery(provider);
                record.Query.Update(batch, provider);
                batch.ExecuteTransaction();
                UpdateNotification(store, new List<Record> { record });
            }
            catch(Exception ex)
            {
                ex.Log("update failed");
            }
        }

        /// <summary>
        /// Writes the records in one transaction and then notifies; as with Update, an exception is
        /// logged and not passed back to the caller.
        /// </summary>
        public void UpdateMany(Stores store, IEnumerable<Record> records)
        {
            try
            {
                IList<Record> updatedRecords = UpdateManyToDatabase(store, records);
                UpdateNotification(store, updatedRecords);
            }
            catch(Exception ex)
            {
                ex.Log("Update Many Failed".AppendBefore("RepositoryService.cs "));
            }
        }

        public void UpdateManySilent(Stores store, IEnumerable<Record> records)
        {
            try
            {
                UpdateManyToDatabase(store, records);
            }
            catch(Exception ex)
            {
                ex.Log("Update Many Failed".AppendBefore("RepositoryService.cs "));
            }
        }

        /// <summary>
        /// Queues an update for each record except those of exactly the base Record type and
        /// commits them together; the returned list holds every input record, skipped ones
        /// included.
        /// </summary>
        public IList<Record> UpdateManyToDatabase(Stores store, IEnumerable<Record> records) 
        {
            var provider = GetRepository(store).Item2;
            var batch = new BatchQuery(provider);
            foreach(var record in records.Where(r => r.GetType() != typeof (Record))) 
            {
                record.Query.Update(batch, provider);
            }
            batch.ExecuteTransaction();
            return records.ToList();
        }

        /// <summary>
        /// Uses the sample record's Query only to choose which rows to load, then runs it against
        /// the store's repository.
        /// </summary>
        public IEnumerable<Record> All(Stores store, Record record)
        {
            try
            {
                IEnumerable<Record> results = null;
                Log.It(LogAt.Debug, $"REPO: Get all {record.GetType().Name} from {store.Name()}", () =>
                {
                    results = record.Query.All(GetRepository(store).Item1);
                });
                return results;
            }
            catch(Exception e)
            {
                e.Log("RepositoryService::All");
                e.Fault();
            }
            // This empty list is returned only if e.Fault() returns without throwing.
            return new List<Record>();
        }

        public Record Single(Stores store, Record record)
        {
            return Single(record, GetRepository(store));
        }

        private Record Single(Record record, Tuple<IRepository, IDataProvider> tuple)
        {
            try
            {
                return record.Query.Single(tuple.Item1);
            }
            catch(Exception e)
            {
                e.Log("RepositoryService.Single : " + record.PrettyPrint());
                e.Fault();
            }
            return null;
        }

        /// <summary>
        /// Typed lookup with no try block, so any exception from the repository reaches the caller
        /// unchanged.
        /// </summary>
        public T Single<T>(Stores store, Guid id) where T : class, new()
        {
            return GetRepository(store).Item1.Single<T>(id);
        }

        /// <summary>
        /// Runs the descriptor's own query inside the repository cache scope and returns what it
        /// yields; on failure it logs, faults, and returns null if Fault returns.
        /// </summary>
        public IEnumerable<Record> GetSome(Stores store, Descriptor descriptor)
        {            
            try
            {
                IRepository repo = GetRepository(store).Item1;
                IEnumerable<Record> results = new List<Record>();
                ((SurrogateRepository)repo).CacheAction(() => results = descriptor.Query(repo));
                return results;
            }
            catch(Exception e)
            {
                e.Log("GetSomeFailed");
                e.Fault();
            }
            return null;
        }

        /// <summary>
        /// Opens an existing database file under the next free numbered name only when the store
        /// has none yet; no migrations or defaults are applied, and later calls for an already open
        /// store do nothing.
        /// </summary>
        public void Open(Stores store, string path)
        {
            if(!repositories.ContainsKey(store))
            {
                repositories[store] = InitializeDatabase(store, path);
            }
        }

        /// <summary>
        /// Builds a fresh database, runs migrations, then adds defaults, and only after that
        /// replaces the store's current entry, so readers keep the old database until the new one
        /// is complete.
        /// </summary>
        public void Initialize(Stores store, IList<Record> migrations, IList<Record> defaults, string path)
        {
            Tuple<IRepository, IDataProvider> tuple = InitializeDatabase(store, path);
            Migrate(migrations, tuple);
            AddDefaults(tuple, defaults);
            Tuple<IRepository, IDataProvider> oldTuple;
            if(repositories.TryGetValue(store, out oldTuple))
            {
                // The old file is deleted in the background; DeleteOldFile waits three seconds
                // before its first try, giving calls still using the old repository time to
                // finish.
                Task.Factory.StartAction(() => DeleteOldFile(oldTuple));
            }
            repositories[store] = tuple;
            NewDatabaseNotifications(store);
        }

        private void AddDefaults(Tuple<IRepository, IDataProvider> tuple, IList<Record> defaults)
        {
            // An empty defaults list skips AddManyToDatabase, whose null check would otherwise
            // still run.
            if(defaults.Count > 0)
            {
                AddManyToDatabase(tuple, defaults);
            }
        }

        /// <summary>
        /// Tells clients that the store now points at a new database; the event is queued on the
        /// work queue like other notifications.
        /// </summary>
        public void NewDatabaseNotifications(Stores store)
        {
            Log.It("RepositoryService::NewDatabaseNotifications RaiseEvent",
                () =>
                    {
                        AddBackgroundTask(() => clientEventsCollection.RaiseEvent(e => e.NewDatabase(store)), 
                            "New DB");
                    });
        }

        private Tuple<IRepository, IDataProvider> InitializeDatabase(Stores store, string path)
        {
            Log.AtInfo("Initializing database: " + store.Name());
            IDataProvider provider;
            SimpleRepository repo;
            try
            {
                string dbName;
                // The counter increment and the file-name search happen under one lock, so two
                // concurrent initializations of one store cannot pick the same file name.
                lock(storeIndexer)
                {
                    if(storeIndexer.ContainsKey(store))
                    {
                        storeIndexer[store] = storeIndexer[store] + 1;
                    }
                    else
                    {
                        storeIndexer.Add(store, 1);
                    }

                    dbName = FindDatabaseName(store, path);
                    Log.AtWarning("Initializing database: " + store.ToString() + " Counter: " + storeIndexer[store]);
                }
                provider = GetDataProvider(dbName, path);
                // RunMigrations lets SubSonic create or alter tables to match the record types as
                // they are first used.
                repo = new SimpleRepository(provider, SimpleRepositoryOptions.RunMigrations);
            }
            catch(Exception ex)
            {
                ex.Log("Exception in RepositoryService::InitializeDatabase" + Environment.NewLine + ex.Message);
                throw;
            }
            var sr = new SurrogateRepository(repo);
            // The new surrogate starts with empty temporary caches before it is handed out.
            sr.ClearTempCaches();
            return Tuple.Create((IRepository)sr, provider);
        }

        /// <summary>
        /// Starts from the current counter and steps forward past any name whose file already
        /// exists; for example with counter 1 and files &lt;name&gt;1.db and &lt;name&gt;2.db
        /// present, it returns &lt;name&gt;3 and leaves the counter at 3.
        /// </summary>
        private string FindDatabaseName(Stores store, string path)
        {
            var dbName = store.Name() + storeIndexer[store];
            while(File.Exists(Path.Combine(path, dbName + DatabaseSuffix)))
            {
                storeIndexer[store] = storeIndexer[store] + 1;
                dbName = store.Name() + storeIndexer[store];
            }
            return dbName;
        }

        /// <summary>
        /// Each migration record is run through Single for its query's side effect; the result is
        /// discarded, and a failure is logged and faulted by Single.
        /// </summary>
        private void Migrate(IList<Record> migrations, Tuple<IRepository, IDataProvider> tuple)
        {
            foreach(var migration in migrations)
            {
                Single(migration, tuple);
            }
        }

        /// <summary>
        /// Indexes the map directly, so migrating a store that was never opened throws
        /// KeyNotFoundException.
        /// </summary>
        public void Migrate(Stores store, IList<Record> migrations)
        {
            Migrate(migrations, repositories[store]);
        }

        public void Send(SendMessage message)
        {
            Send(message.Store, message.Migrations, message.Body, message.Path, message.Migrate);
        }

        /// <summary>
        /// Unlike Send, this adds the records from the message body to the store's current
        /// database, with notifications, and creates no new file.
        /// </summary>
        public void SendMany(SendMessage message)
        {
            Log.It("RepositoryService::SendingMany",
                () =>
                    {
                        var records = message.Body.ToObjects();
                        if(records.IsNull())
                        {
                            return;
                        }
                        AddMany(message.Store, records);
                    });
        }

        /// <summary>
        /// The config migration, when present and asked for, sees the records before duplicates are
        /// trimmed; a null record list then ends the call before any write.
        /// </summary>
        private void Send(bool migrateConfig, Stream stream, Tuple<IRepository, IDataProvider> tuple)
        {
            var records = stream.ToObjects();
            if(configMigration != null & migrateConfig)
            {
                configMigration(records);
            }

            if(records.IsNull())
            {
                return;
            }

            SendCommand.TrimDuplicates(records);
            AddManyToDatabase(tuple, records);
        }

        /// <summary>
        /// Replaces a store's database with the contents of a stream, in the same steps as
        /// Initialize: new file, migrations, load, swap, delete the old file in the background,
        /// notify.
        /// </summary>
        public void Send(Stores store, IList<Record> migration, Stream stream, string path, bool migrateConfig)
        {
            try
            {
                Log.AtWarning("Send begin: " + store.ToString() + " Path: " + path);
                Tuple<IRepository, IDataProvider> tuple = InitializeDatabase(store, path);
                Migrate(migration, tuple);
                Send(migrateConfig, stream, tuple);
                Tuple<IRepository, IDataProvider> oldTuple;
                if(repositories.TryGetValue(store, out oldTuple))
                {
                    Task.Factory.StartAction(() => DeleteOldFile(oldTuple));
                }
                repositories[store] = tuple;
                Log.AtWarning("Send end: " + store.ToString() + " Path: " + path);
                NewDatabaseNotifications(store);
            }
            catch(Exception ex)
            {
                ex.Log("RepositoryService.Send");
                ex.Fault();
            }
        }

        /// <summary>
        /// Removes every .db file in the application data folder, including templates1.db, which
        /// the constructor keeps.
        /// </summary>
        public static void DeleteProductionDatabases()
        {
            DeleteAllProductionDatabases(ApplicationDataPath);
        }

        public static void DeleteAllProductionDatabases(string path)
        {
            DeleteAllProductionDatabases(path, "*.db");
        }

        /// <summary>
        /// Each file is deleted in its own try block, so one locked file is logged and the rest are
        /// still removed.
        /// </summary>
        private static void DeleteAllProductionDatabases(string path, string pattern)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            var fileNames = di.GetFiles(pattern);

            foreach(FileInfo file in fileNames)
            {
                try
                {
                    File.Delete(file.FullName);
                }
                catch(Exception ex)
                {
                    ex.Log("failed to delete db");
                }
            }
        }

        /// <summary>
        /// Derives the file path by stripping the Data Source= prefix that GetDataProvider puts on
        /// the connection string.
        /// </summary>
        private static void DeleteOldFile(Tuple<IRepository, IDataProvider> oldTuple)
        {
            var oldPath = oldTuple.Item2.ConnectionString.Replace("Data Source=", string.Empty);
            // The counter runs from 60 down to -1, and the loop makes one more try after it goes
            // negative, giving up to 62 attempts three seconds apart, about 186 seconds in all.
            var deleteAttempt = 60;
            if(File.Exists(oldPath))
            {
                var keepTrying = true;
                while(keepTrying)
                {
                    if(deleteAttempt < 0)
                    {
                        keepTrying = false;
                    }
                    else
                    {
                        deleteAttempt--;
                    }
                    Thread.Sleep(3000);
                    try
                    {
                        // Success ends the loop at once; a failure, for example while the file is
                        // still held open, is logged and retried after the next sleep.
                        File.Delete(oldPath);
                        keepTrying = false;
                    }
                    catch(Exception ex)
                    {
                        Log.AtDebug("Try Deleting Database Failed: " + oldPath.AppendAfter(" Exception: ").AppendAfter(ex.Message));
                    }
                }
            }
            Log.AtDebug("Delete Database Success: " + oldPath);
        }

        public void Close(Stores store, Record record)
        {
        }

        /// <summary>
        /// Serializes the record, read through the store's repository, into a stream for the
        /// client.
        /// </summary>
        public Stream Retrieve(Stores store, Record record)
        {
            return record.ToStream(GetRepository(store).Item1);
        }

        /// <summary>
        /// Returns the record's branch read inside the cache scope; failures are logged only, and
        /// the caller gets an empty list.
        /// </summary>
        public IEnumerable<Record> RetrieveBranch(Stores store, Record record)
        {
            try
            {
                var repo = GetRepository(store).Item1;
                IList<Record> results = new List<Record>();
                ((SurrogateRepository)repo).CacheAction(() => results = record.GetBranch(repo));
                return results;
            }
            catch(Exception e)
            {
                e.Log("Retrieve Branch Failed".AppendBefore("RepositoryService.cs "));
            }
            return new List<Record>();
        }

        /// <summary>
        /// Every store operation goes through here, so calling before Open, Initialize or Send
        /// raises this ArgumentException, which most public methods turn into a fault.
        /// </summary>
        private Tuple<IRepository, IDataProvider> GetRepository(Stores store)
        {
            Tuple<IRepository, IDataProvider> db;
            if(!repositories.TryGetValue(store, out db))
            {
                throw new ArgumentException(@"Must open a database before getting it");
            }
            return db;
        }

        /// <summary>
        /// Every store is a SQLite file named &lt;database&gt;.db under the given folder, and
        /// DeleteOldFile relies on this connection string format.
        /// </summary>
        private static IDataProvider GetDataProvider(string database, string path)
        {
            return ProviderFactory.GetProvider("Data Source=" + Path.Combine(path, database + DatabaseSuffix), "System.Data.SQLite");
        }
        private const string DatabaseSuffix = ".db";
        /// <summary>
        /// Applies deletes, then updates, then adds; each step commits its own transaction, so an
        /// exception in a later step leaves the earlier ones committed and skips every
        /// notification.
        /// </summary>
        public void Transaction(Stores store, IEnumerable<Record> adds, IEnumerable<Record> updates, IEnumerable<Record> deletes)
        {
            try
            {
                IList<Record> deletedRecords = new List<Record>();
                IList<Record> addedRecords = new List<Record>();
                IList<Record> updatedRecords = new List<Record>();
                if(deletes != null && deletes.Any())
                {
                    deletedRecords = DeleteManyFromDatabase(store, deletes);
                }
                if(updates != null && updates.Any()) 
                {
                    updatedRecords = UpdateManyToDatabase(store, updates);
                }
                if(adds != null && adds.Any())
                {
                    addedRecords = AddManyToDatabase(GetRepository(store), adds);
                }
                // Notifications run only after all three steps have succeeded, and each helper
                // returns early on an empty list.
                DeleteNotification(store, deletedRecords);
                AddNotification(store, addedRecords);
                UpdateNotification(store, updatedRecords);
            }
            catch(Exception ex)
            {
                ex.Fault();
            }
        }

        /// <summary>
        /// Opens a cache scope on the store's surrogate repository and returns its id, which the
        /// client passes back to EndCacheAction for the same store.
        /// </summary>
        public int BeginCacheAction(Stores store)
        {
            return ((SurrogateRepository)GetRepository(store).Item1).BeginCacheAction();
        }

        public void EndCacheAction(Stores store, int id)
        {
            ((SurrogateRepository)GetRepository(store).Item1).EndCacheAction(id);
        }
    }
}
