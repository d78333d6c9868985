namespace Normevex.Core.Model
{
    #region Usings

    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model.Meta;
    using Normevex.Core.Repository;
    using ProtoBuf;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using ValueTuple = global::System.ValueTuple;
    using Module = Normevex.Core.Domain.Module;

    #endregion Usings

    /// <summary>
    /// Contains all data required to identify and interact with a Repository.
    /// </summary>
    public class Store : IStore, IDatabaseManagement, IStoreQuery, ITransaction<IStore>, IFreezable
    {
        public const int HangDetectionInterval = 60000;

        private readonly IEnumerable<ITemplateStrategy> templateAlgorithms;
        private readonly IFactory<IRepositoryService> repository;
        private volatile bool freezingWorkQueueTransactions;
        private volatile int workCount;

        private static Dictionary<Type, Dictionary<string, List<Tuple<bool, Action<Record>>>>> callbacks;

        public event Action NewDatabase;
        public event Action Started;

        public event Action<IEnumerable<Record>> Added;
        public event Action<IEnumerable<Record>> Updated;
        public event Action<IEnumerable<Record>> Deleted;

        public string DefaultDatabase { get; set; }

        /// <summary>
        /// If this is true, the Store is read-only.
        /// </summary>
        private bool isReadOnly;

        public bool MigrateConfig { get; set; }
        public bool GetDiagnosticInfo { get; set; }

        public bool IsConfigNewerRevision => this.All(new Module()).Any(m => m.IsNewer);
        public bool UseWorkQueueTransactions { get; set; }

        public bool IsReadOnly
        {
            get => isReadOnly;

            // Also sets the read-only flag on the single-record cache, which must match the store.
            set => isReadOnly = cacheRecord.IsReadOnly = value; // need the cache to be read only if store is read only
        }

        public bool IsDirty { get; set; }

        /// <summary>
        /// Used during temporary application restarts. 
        /// The SkipDefaultLocalizationForAllRecords should be set to true in the application Store to prevent removal 
        /// localization on all records when the store is being loading from the current in memory application state.
        /// See the Common folder for Normevex.Apps - all of the Load methods use objects from the temporaryStore, and as such,
        /// we must ensure that Store.InitializeToDefaultStore does not have localization removed. Post restart, we want to mimic
        /// the prerestart state - so as to make the restart seamless to the end user.
        /// </summary>
        /// <value>
        ///   <c>true</c> If the Store initialization should not treat all records as fresh from the default store; thereby not localizing the names of all records found.
        /// </value>
        private bool SkipDefaultLocalizationForAllRecords { get; }

        public IList<Record> SupportedRecordTypes { get; set; }

        private IList<Record> defaultDatabaseModules;

        /// <summary>
        /// InitializeToDefaultStore loads the Record objects from DefaultDatabase one time only
        /// for each instance of this class. This is a performance optimization, the results of
        /// which were measured with VibeMeter: 47 mSec per call before, 35 mSec per call after.
        /// </summary>
        private IList<Record> DefaultDatabaseModules
        {
            get
            {
                // Loaded once per instance; it is never reset here, so the first read decides the
                // result, including null when DefaultDatabase is empty.
                if (this.defaultDatabaseModules != null)
                {
                    return this.defaultDatabaseModules;
                }

                IList<Record> records = null;

                // A null DefaultDatabase passes this test and makes Path.Combine throw.
                if (DefaultDatabase != string.Empty)
                {
                    using (FileStream fileStream = File.Open(System.IO.Path.Combine(RepositoryService.CommonApplicationDataPath, DefaultDatabase), FileMode.Open, FileAccess.Read))
                    {
                        var file = new MetFile(MetFileType.Any);
                        // Validation happens before deserializing; its second argument is given as
                        // false.
                        file.Validate(fileStream, false);
                        records = fileStream.ToObjects();
                        // Names are translated only here, when first loaded from disk; skipping
                        // this during a restart keeps names already translated from being
                        // translated twice.
                        if (!this.SkipDefaultLocalizationForAllRecords)
                        {
                            // if the default database is not null then we need to unlocalize the store
                            // before initializing the Store else the names will get translated twice
                            LocalizeDefaultRecordNames(records);
                        }
                    }
                }

                this.defaultDatabaseModules = records;
                return this.defaultDatabaseModules;
            }

            set => this.defaultDatabaseModules = value;
        }

        private static void LocalizeDefaultRecordNames(IList<Record> defaultRecords)
        {
            // A null list leaves nothing to translate.
            if (!defaultRecords.IsNotNull())
            {
                return; // do nothing
            }

            foreach (Record record in defaultRecords)
            {
                if (!record.HasAttribute(typeof(IgnoreDefaultLocalization)))
                {
                    // Turns off the active copy so the rename goes to the record as loaded from
                    // disk.
                    record.UseActiveRecord = false; // need to disable the Active the Record as we need to change the Name property stored on disk, not the active Record copy
                    if (record is INamed named)
                    {
                        var originalName = named.Name;
                        // Records named exactly "XYPlot" keep their name untranslated.
                        if (originalName != "XYPlot")
                        {
                            named.Name = originalName.TranslateGeneratedString(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The repository events are subscribed for the life of the store and never removed, so the
        /// source keeps this store alive.
        /// </summary>
        public Store(IFactory<IRepositoryService> repository, IRepositoryServiceEvents events, Stores store, string path, IList<Record> supportedRecordTypes, string defaultDatabaseName = "", bool isReadOnly = false, IEnumerable<ITemplateStrategy> templateAlgorithms = null, bool skipDefaultLocalizationForAllRecords = false)
        {
            PreconditionExtensions.Throws<NullReferenceException>(events.IsNull(), "Pass an events repo");

            events.NewDatabaseEvent += NewDatabaseHandler;
            events.AddedRecordsEvent += AddedRecordsHandler;
            events.UpdatedRecordsEvent += UpdatedRecordsHandler;
            events.DeletedRecordsEvent += DeletedRecordsHandler;

            UseActiveRecord = true;
            IsOpen = false;
            this.repository = repository;
            StoreType = store;
            Path = path;
            SupportedRecordTypes = supportedRecordTypes;
            IsReadOnly = isReadOnly;
            DefaultDatabase = defaultDatabaseName;
            this.templateAlgorithms = templateAlgorithms;
            IsDirty = false;
            UseWorkQueueTransactions = false;
            MigrateConfig = false;
            SkipDefaultLocalizationForAllRecords = skipDefaultLocalizationForAllRecords;
        }

        public void Start()
        {
            try
            {
                Log.AtInfo("Starting store, calling OpenStore: " + StoreType.Name());
                // A non-empty DefaultDatabase means load the defaults; otherwise the saved
                // database at Path is opened, and migrated only when MigrateConfig is set.
                this.OpenStore(DefaultDatabase.Length > 0, this.MigrateConfig);
                Log.AtInfo("OpenStore call completed: " + StoreType.Name());

                if (UseWorkQueueTransactions)
                {
                    Log.AtInfo("Calling StartAction for method DoWork: " + StoreType.Name());
                    // The queue consumer starts only when UseWorkQueueTransactions is set before
                    // Start; if it is set later, queued work is never run.
                    Task.Factory.StartAction(DoWork, StoreType.Name());
                }

                this.Started?.Invoke();
            }
            catch (Exception ex)
            {
                ex.Log("Exception in Store.Start() for store type " + StoreType.Name());
            }
        }

        public void Migrate()
        {
            repository.Get().Migrate(StoreType, SupportedRecordTypes);
        }

        #region IDatabaseManagement implementation...

        public Stores StoreType { get; set; }
        public string Path { get; }
        public bool UseActiveRecord { get; set; }

        /// <summary>
        /// Records are added first, then made active, then given AfterCreate callbacks, so the
        /// callbacks see records already in the repository.
        /// </summary>
        public List<Record> AddFrom(Record root, IStore templateStore)
        {
            List<Record> records = CreateBranchFromTemplate(root, templateStore);
            MakeDirty();
            AddMany(records);
            MakeActiveRecords(records);
            AfterCreate(records);
            return records;
        }

        private void TemplatePropertyAppend(List<Record> records, Record query, string property, string value)
        {
            try
            {
                foreach (Record record in records)
                {
                    // Only records of exactly the query's runtime type are changed, not
                    // subclasses.
                    if (record.GetType() == query.GetType())
                    {
                        if (record.HasProperty(property))
                        {
                            // A null current value becomes an empty string, so the result is just
                            // the appended value.
                            record.SetProperty(property, record.GetProperty(property)?.ToString() + value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AtError("Exception in Store.ModifyTemplateRecord - " + ex?.ToString());
            }
        }

        public List<Record> AddFromWithTemplatePropertyAppend(Record root, IStore templateStore, Record recordTypeToModify, string modificationProperty, string valueToAppend)
        {
            List<Record> records = CreateBranchFromTemplate(root, templateStore);
            // The append happens before AddMany, so the changed values are what gets stored.
            TemplatePropertyAppend(records, recordTypeToModify, modificationProperty, valueToAppend);
            MakeDirty();
            AddMany(records);
            MakeActiveRecords(records);
            AfterCreate(records);
            return records;
        }

        private static void AfterCreate(List<Record> records)
        {
            foreach (Record record in records)
            {
                InvokeCallback("AfterCreate", record);
            }
        }

        /// <summary>
        /// Calling GetFromTemplate does not persist anything to the Store. Instead this is meant
        /// to be used in validation of data or in creating a copy that will need additional operations
        /// done before AddMany is called to persist the result to the Store.
        ///
        /// This method takes the ID of a Record in the templateStore, retrieves all of the Records
        /// from the templateStore below it and reassigns all of the IDs in that structure clearing
        /// any conflicts. The new structure is then returned, however it should be noted that it is dettached
        /// from the Store - it is a clone of what is in the template store.
        /// </summary>
        /// <param name="templateId"></param>
        /// <param name="templateStore"></param>
        /// <returns></returns>
        public List<Record> GetFromTemplate(Guid templateId, IStore templateStore)
        {
            List<Record> records = new List<Record>();
            List<Record> children = new List<Record>();
            Log.It(LogAt.Debug, "Get From Template", () =>
                {
                    // Only direct children of the template are collected; each one's branch is
                    // then copied below.
                    foreach (Relationship r in templateStore.All(new Relationship()).Where(r => r.ParentId == templateId).ToList())
                    {
                        // Get the type
                        if (r.TypeId != Guid.Empty)
                        {
                            var type = r.Meta as RelationshipType;
                            if (type == null)
                            {
                                Log.AtDebug("Relationship in Add From had no type");
                                continue;
                            }

                            if (type.ChildType != null)
                            {
                                // The child's type has to be known to build a query record for
                                // Single.
                                Record record = (Record)Activator.CreateInstance(type.ChildType);
                                record.Id = r.ChildId;
                                record = templateStore.Single(record);
                                children.Add(record);
                            }
                        }
                    }
                    foreach (Record child in children)
                    {
                        // ReassignIds gives each copied branch fresh ids, so it can be added
                        // beside the template without clashing.
                        records.AddRange(Record.ReassignIds(templateStore.RetrieveBranch(child))); // gets everything down the branch
                    }
                });
            return records;
        }

        public List<Record> CreateBranchFromTemplate(Record replacementRoot, IStore templateStore)
        {
            // Returns null when no template strategy accepts the root, and AddFrom then fails on
            // that null.
            return CreateTemplate(replacementRoot, templateStore, false, out _, out _);
        }

        public IEnumerable<Record> ReplaceBranchFromTemplate<T>(Guid templateId, T replacementRoot, IStore templateStore)
            where T : Record, new()
        {
            // Create a new branch the way AddFrom does
            List<Record> newRoots;
            // Passing true asks the strategy to replace every root, so existingRoots lists the
            // roots whose branches are removed below.
            List<Record> newBranch = CreateTemplate(replacementRoot, templateStore, true, out newRoots, out List<Record> existingRoots);

            // Remove the old branch about to be replaced
            List<Record> all = new List<Record>();
            List<Record> modified = new List<Record>();

            foreach (Record root in existingRoots)
            {
                var deletes = RemoveBranch(root);
                all.AddRange(deletes);
                modified.AddRange(UpdateDependenciesOnRemoval(root, deletes));
            }

            // Adjust for preserved records (that aren't the root)
            var addRecords = newBranch.Where(r => existingRoots.All(root => root.Id != r.Id)).ToList();

            // New and kept records can copy fields from the replaced root and from every removed
            // record before the transaction writes them.
            PreserveFields(addRecords.Append(existingRoots), new List<Record>() { replacementRoot }.Append(all));

            // Records already in the update list are taken out of the add list so none is both
            // added and updated.
            modified.Each(r => addRecords.Remove(r));

            // Commit changes
            Transaction(addRecords, modified, all);
            var roots = newRoots.Append(existingRoots);

            MakeActiveRecords(roots);
            MakeDirty();
            // AfterCreate callbacks run on a background task and may still be running after this
            // method returns; one failing root does not stop the others.
            Task.Factory.StartAction(() =>
                {
                    foreach (Record root in roots.ToList())
                    {
                        try
                        {
                            InvokeCallback("AfterCreate", root);
                        }
                        catch (Exception e)
                        {
                            e.Log("yo");
                        }
                    }

                    if (Module.PDCProfile)
                    {
                        MakeActiveRecords(addRecords);
                        AfterCreate(addRecords);
                    }
                });
            return existingRoots;
        }

        private static void PreserveFields(List<Record> newRecords, List<Record> oldRecords)
        {
            foreach (var preserveable in newRecords.OfType<IPreserveFields>().ToList())
            {
                preserveable.PreserveFields(oldRecords, newRecords);
            }
        }

        /// <summary>
        /// Creates a template based on the given replacementRoot and templateStore using the first available algorithm.
        /// </summary>
        /// <param name="replacementRoot">The object that has relative properties to be relinked within the Store</param>
        /// <param name="templateStore">The store that contains the data that is to be relinked</param>
        /// <param name="replaceAllRoots">If true, all of the Records in the underlying template store should be replaced, otherwise false</param>
        /// <param name="newRoots">The top level objects in the template that are new and that should be addeed to the Store</param>
        /// <param name="existingRoots">The top level objects in the template that are pre-existing and that should be removed from the Store</param>
        /// <returns></returns>
        private List<Record> CreateTemplate(Record replacementRoot, IStore templateStore, bool replaceAllRoots, out List<Record> newRoots, out List<Record> existingRoots)
        {
            newRoots = new List<Record>();
            existingRoots = new List<Record>();

            // Strategies are tried in order and the first non-null result wins; a null
            // templateAlgorithms list throws here.
            foreach (ITemplateStrategy algorithm in this.templateAlgorithms)
            {
                TemplateResult template = algorithm.CreateTemplate(replacementRoot as ITemplateRoot, templateStore, replaceAllRoots, this);
                if (template != null)
                {
                    newRoots = template.NewRoots;
                    existingRoots = template.ExistingRoots;
                    // Unit and date/time defaults apply only to new records, not to existing
                    // roots.
                    Unit.DefaultUnitSystemConversions(template.NewRecords);
                    DateTimeFormatPreference.DefaultDateAndTimeSettings(template.NewRecords);
                    return template.NewRecords;
                }
            }

            return null;
        }

        private List<Record> UpdateDependenciesOnRemoval(Record replacementRoot, IList<Record> replacementRootBranch)
        {
            // The replaced root is always included so it is written back even when no cylinder
            // changes.
            List<Record> modifieds = new List<Record>() { replacementRoot };

            // Channel links on cylinders pointing at a deleted channel, including the root itself,
            // are set to Guid.Empty so none point at a removed record.
            List<RecipCylinder> allCyls = this.All(new RecipCylinder()).ToList();
            if (allCyls.Any())
            {
                List<Record> deletedChannels = new List<Record>();
                if (replacementRoot is Channel)
                {
                    deletedChannels.Add(replacementRoot);
                }

                deletedChannels.AddRange(replacementRootBranch.OfType<Channel>());

                foreach (RecipCylinder cylinder in allCyls)
                {
                    var modified = false;
                    if (deletedChannels.Any(chan => cylinder.HeadChannelId == chan.Id))
                    {
                        cylinder.HeadChannelId = Guid.Empty;
                        modified = true;
                    }

                    if (deletedChannels.Any(chan => cylinder.CrankChannelId == chan.Id))
                    {
                        cylinder.CrankChannelId = Guid.Empty;
                        modified = true;
                    }

                    if (deletedChannels.Any(chan => cylinder.HorizontalChannelId == chan.Id))
                    {
                        cylinder.HorizontalChannelId = Guid.Empty;
                        modified = true;
                    }

                    if (deletedChannels.Any(chan => cylinder.VerticalChannelId == chan.Id))
                    {
                        cylinder.VerticalChannelId = Guid.Empty;
                        modified = true;
                    }

                    if (modified)
                    {
                        modifieds.Add(cylinder);
                    }
                }
            }

            return modifieds;
        }

        private List<Record> RemoveBranch(Record replacementRoot)
        {
            // Seems like this should be done with the TreeStructure functions but
            // this approach has been tested and the results have been shown to work
            // consistently to refresh the configuration in memory with minimal headaches
            List<Record> branch = RetrieveBranch(replacementRoot).Where(x => !(x.GetType() == typeof(GroupLineNameAssociation))).ToList(); // all children in the tree

            // The first record of the root's type is treated as the root and kept; everything else
            // in the branch is deleted.
            Record match = branch.FindMatchOfType(replacementRoot.GetType());
            
            // This is here to ensure developer expectations are met
            PreconditionExtensions.Throws<ArgumentException>(
                match.IsNull(), "The parameter replacementRoot type does not match the type of any in the database.");

            // Remove the one we are replacing
            branch.Remove(match);

            // replace done
            return branch;
        }

        public void Add<T>(T record)
            where T : Record
        {
            if (this.IsReadOnly)
            {
                return;
            }

            MakeDirty();
            this.repository.Get().Add(this.StoreType, record);
        }

        /// <summary>
        /// Every write clears both caches so later reads go back to the repository; this runs
        /// before the repository call, so a read racing the write can cache old data again.
        /// </summary>
        private void MakeDirty()
        {
            IsDirty = true;
            cacheEnumerable.Clear();
            cacheRecord.Clear();
        }

        public void AddMany<T>(IEnumerable<T> records)
            where T : Record
        {
            // Read-only stores and empty lists return without clearing the caches or calling the
            // repository.
            if (this.IsReadOnly || !records.Any())
            {
                return;
            }

            Log.AtInfo($"Adding many ({records.Count()}) to store: {this.StoreType}");

            MakeDirty();
            this.repository.Get().AddMany(this.StoreType, records);
        }

        public void Delete<T>(T record)
            where T : Record
        {
            if (this.IsReadOnly)
            {
                return;
            }

            MakeDirty();
            repository.Get().Delete(StoreType, record);
        }

        public void DeleteMany<T>(IEnumerable<T> records)
            where T : Record
        {
            if (IsReadOnly || !records.Any())
            {
                return;
            }

            MakeDirty();
            repository.Get().DeleteMany(StoreType, records);
        }

        public void Update<T>(T record)
            where T : Record
        {
            if (IsReadOnly)
            {
                return;
            }

            MakeDirty();
            repository.Get().Update(StoreType, record);

            // run update on this record
            ProcessPropertyLevelCallback(record);
        }

        private void ProcessPropertyLevelCallback(Record record)
        {
            try
            {
                // Entries are removed while the dictionary is being enumerated, which
                // ConcurrentDictionary allows; an entry added meanwhile may or may not be visited.
                foreach (var id in this.notifyAfterStoring.Keys)
                {
                    if (this.notifyAfterStoring.TryGetValue(id, out var callbackStoreItem))
                    {
                        var callbackStoreItemRecord = callbackStoreItem.Item1;
                        var newPropertyValue = callbackStoreItem.Item2;
                        var propertyName = callbackStoreItem.Item3;
                        var oldPropertyValue = callbackStoreItem.Item4;
                        if (callbackStoreItemRecord.Id == record.Id && this.propertyChangeCallbacks.TryGetValue(propertyName, out var callbacks))
                        {
                            // One failing callback is logged and the rest still run.
                            foreach (var callback in callbacks.Item1)
                            {
                                try
                                {
                                    callback(callbackStoreItemRecord, newPropertyValue, propertyName, oldPropertyValue);
                                }
                                catch (Exception e)
                                {
                                    Log.AtError(e.Message);
                                }
                            }

                            // The pending entry is removed only when a callback list exists for
                            // its property, so entries for properties with no callbacks remain
                            // until the store is cleared.
                            this.notifyAfterStoring.TryRemove(callbackStoreItem.Item1.Id, out _);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to process callback");
            }
        }

        public void UpdateMany<T>(IEnumerable<T> records)
            where T : Record
        {
            if (IsReadOnly || !records.Any())
            {
                return;
            }

            MakeDirty();
            repository.Get().UpdateMany(StoreType, records);
            this.ProcessPropertyLevelCallbacks(records);
        }

        public void UpdateManySilent<T>(IEnumerable<T> records)
            where T : Record
        {
            if (IsReadOnly || !records.Any())
            {
                return;
            }

            MakeDirty();
            repository.Get().UpdateManySilent(StoreType, records);
            this.ProcessPropertyLevelCallbacks(records);
        }

        private void ProcessPropertyLevelCallbacks<T>(IEnumerable<T> records)
            where T : Record
        {
            foreach (var record in records)
            {
                ProcessPropertyLevelCallback(record);
            }
        }

        public T Single<T>(T record)
            where T : Record
        {
            // Cached by runtime type and id; a hit returns the same object as earlier calls, so
            // changes to it are visible to every caller.
            var result = (T)cacheRecord.Check(
                "Get Single Record : " + record.GetType().Name,
                record,
                r => repository.Get()?.Single(StoreType, record));

            // When active records are off, the result comes back without a Store reference on it
            // or its items.
            if (result == null || !UseActiveRecord)
            {
                return result;
            }
            result.UseActiveRecord = true;
            result.Store = this;

            // Set a Store reference for all the results
            result.GetItems().Each(r =>
            {
                if (r != null)
                {
                    r.UseActiveRecord = true;
                    r.Store = this;
                }
            });

            return result;
        }

        /// <summary>
        /// Returns all instances of the passed type stored.
        ///
        /// Returns the default implementation of the passed type if no instances
        /// of that type are stored.
        ///
        /// Example:
        ///
        ///     Brand brand = new Brand();
        ///     List&lt;Brand&gt; list = (List&lt;Brand&gt;)store.All(brand).ToList();
        /// </summary>
        /// <param name="query">A type and empty query to filter against.</param>
        /// <returns>IEnumerable&lt;T&gt;</returns>
        public IEnumerable<T> All<T>(T query)
            where T : Record
        {
            return DoAll(query, true, false);
        }

        /// <summary>
        /// Returns all instances of the passed type stored.
        ///
        /// Returns the default implementation of the passed type if no instances
        /// of that type are stored.
        ///
        /// Example:
        ///
        ///     Brand brand = new Brand();
        ///     List&lt;Brand&gt; list = (List&lt;Brand&gt;)store.All(brand).ToList();
        /// </summary>
        /// <param name="query">A type and empty query to filter against.</param>
        /// <returns>IEnumerable&lt;T&gt;</returns>
        public IEnumerable<T> AllCloned<T>(T query)
            where T : Record
        {
            return DoAll(query, true, true);
        }

        public IEnumerable<T> All_NoCache<T>(T query)
            where T : Record
        {
            return DoAll(query, false);
        }

        private IEnumerable<T> DoAll<T>(T query, bool cache = true, bool clone = false)
            where T : Record
        {
            try
            {
                if (cache)
                {
                    // Keyed by "All" plus type name and query id together with the query id, so
                    // each query type and id has its own cached list, which MakeDirty clears.
                    var results = cacheEnumerable.Check(
                    "All" + query.GetType().Name + query.Id.ToString(),
                    query,
                    q => GetAll(q, true));
                    // AllCloned returns copies so callers can change them without altering the
                    // cached list shared by All.
                    if (clone)
                    {
                        results = MakeActiveRecords(results.Clone());
                    }
                    return results.Cast<T>();
                }

                // Uncached reads always go to the repository and are never added to either cache.
                return GetAll(query);
            }
            catch (Exception ex)
            {
                ex.Log("Store All: " + typeof(T).Name);
            }

            return Enumerable.Empty<T>();
        }

        private IEnumerable<T> GetAll<T>(T query, bool cache = false) where T : Record
        {
            var records = repository.Get()?.All(StoreType, query) ?? Enumerable.Empty<Record>();
            MakeActiveRecords(records);
            // Only read-only stores seed the single-record cache, since a writable store clears it
            // on every change anyway.
            if (IsReadOnly & cache)
            {
                // add the new records to the cache for faster single records
                records.Each(r => cacheRecord.Add("Get Single Record : " + r.GetType().Name, r));
            }

            return records.Cast<T>();
        }

        public IEnumerable<T> GetSome<T>(Descriptor descriptor)
            where T : Record
        {
            var results = repository.Get().GetSome(StoreType, descriptor).Cast<T>().ToList();

            MakeActiveRecords(results);
            return results;
        }

        /// <summary>
        /// Built from the leaf upward, so for a path of root A, child B and leaf C the result is
        /// "/A/B/C"; non-navigable records give an empty string.
        /// </summary>
        public string GetPath(Record record, Func<Record, string> format = null)
        {
            var left = string.Empty;

            try
            {
                var navigable = record as INavigable;
                if (navigable != null)
                {
                    while (navigable != null)
                    {
                        if (format == null)
                        {
                            left = "/" + navigable.RelativeId + left;
                        }
                        else
                        {
                            left = "/" + format(navigable as Record) + left;
                        }

                        navigable = navigable.GetParentNode();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Yo");
            }

            return left;
        }

        public Record GetRecord(Record record, string path)
        {
            // Alias the root node
            if (path == "/")
            {
                INavigable navigable = record as INavigable;
                Record root = record;
                while (navigable != null)
                {
                    navigable = navigable.GetParentNode();
                    if (navigable is Record rec)
                    {
                        root = rec;
                    }
                }

                return root;
            }

            // Dynamic aliased node name...
            if (path.Contains("Next"))
            {
                // Grab the index after Next
                var segments = path.Split(new[] { '[', ']' });
                if (segments[1] == "0")
                {
                    return record;
                }

                // Found the index
                if (float.TryParse(segments[1], out var index))
                {
                    var channel = record as Channel;
                    // The target channel number is the record's number plus the offset, for
                    // example 3 + 2 gives "5"; First throws when no channel in the module has that
                    // RelativeId.
                    var searchTerm = (channel.ChannelNumberUI + index).ToString();
                    return GetSome<Channel>(Descriptor.Children<Channel>(new Module { Id = channel.ModuleId })).First(c => c.RelativeId.ToString() == searchTerm);
                }
                else
                {
                    return null;
                }
            }

            return null;
        }
        #endregion IDatabaseManagement implementation...

        #region IStore implementation...

        /// <summary>
        /// Reset the Repository to its original store.
        /// </summary>
        public void InitializeToDefaultStore()
        {
            IList<Record> defaultData = DefaultDatabaseModules;

            DateTimeFormatPreference.DefaultDateAndTimeSettings(defaultData);

            var repo = repository.Get();
            Unit.DefaultUnitSystemConversions(defaultData);
            repo.Initialize(StoreType, SupportedRecordTypes, defaultData, Path);
            IsDirty = false;

            // Pending notifications and recorded values belong to the old data and are dropped
            // with the list cache; the single-record cache is not cleared here.
            notifyAfterStoring.Clear();
            historizedPropertyChanges.Clear();
            cacheEnumerable.Clear();
        }

        private void OpenStore(bool loadDefaultDatabase, bool doMigrate)
        {
            if (loadDefaultDatabase)
            {
                InitializeToDefaultStore();
            }
            else
            {
                Log.AtInfo("Loading store " + this.StoreType.Name() + this.Path);
                repository.Get().Open(StoreType, Path);
                if (doMigrate)
                {
                    this.Migrate();
                }
            }

            notifyAfterStoring.Clear();
            historizedPropertyChanges.Clear();
            cacheEnumerable.Clear();

            this.IsOpen = true;

            Log.AtWarning("Opened Store: " + this.StoreType.Name());
        }

        public bool IsOpen { get; set; }

        public void InitializeToEmptyStore()
        {
            repository.Get().Initialize(StoreType, SupportedRecordTypes, new List<Record>(), Path);
            Log.AtInfo("Initialized With NO Defaults: " + StoreType.Name());

            notifyAfterStoring.Clear();
            historizedPropertyChanges.Clear();
            cacheEnumerable.Clear();
        }

        public void Send(Stream stream)
        {
            IRepositoryService repo = repository.Get();

            var memory = new MemoryStream();

            // Copied so the repository gets a readable stream from the start, and so it can be
            // read a second time below.
            stream.CopyTo(memory);

            // copies stream position to the end of the stream, so reset the stream internally
            memory.Position = 0;

            SendMessage request = new SendMessage
            {
                Store = StoreType,
                Migrations = SupportedRecordTypes,
                Body = memory,
                Path = Path,
                Migrate = this.MigrateConfig,
            };

            repo.Send(request);
            Log.AtDebug("Sent " + StoreType.Name());

            // clear cache - clumsy way of notifying all cached items are no loner relevent for the incoming data
            notifyAfterStoring.Clear();
            historizedPropertyChanges.Clear();
            cacheEnumerable.Clear();
            cacheRecord.Clear();

            // we just got a new copy of the store, we should refresh all active records to new state
            if (this.IsReadOnly && this.UseActiveRecord)
            {
                // The same bytes are read again so a read-only store can prefill the single-record
                // cache with active records.
                memory.Position = 0;
                foreach (Record record in memory.ToObjects())
                {
                    record.UseActiveRecord = true;
                    record.Store = this;
                    cacheRecord.Add("Get Single Record : " + record.GetType().Name, record);
                }
            }
        }

        public void Send(Stream stream, bool migrateConfiguration)
        {
            bool previousMigrateConfig = MigrateConfig;
            try
            {
                // The flag is swapped only for this send and restored in finally, even when Send
                // throws.
                MigrateConfig = migrateConfiguration;
                Send(stream);
            }
            finally
            {
                MigrateConfig = previousMigrateConfig;
            }
        }

        public Stream Retrieve()
        {
            var all = new List<Record>();
            foreach (Record template in SupportedRecordTypes)
            {
                all.AddRange(repository.Get().All(StoreType, template));
            }

            MakeActiveRecords(all);

            // add the new records to the cache for faster single records
            if (IsReadOnly)
            {
                all.Each(r => cacheRecord.Add("Get Single Record : " + r.GetType().Name, r));
            }

            var memory = new MemoryStream();

            Serializer.Serialize(memory, all);

            memory.Position = 0;
            return memory;
        }

        public IEnumerable<Record> RetrieveBranch(Record record)
        {
            // just pass through to the Repos for now...
            IEnumerable<Record> tree = new List<Record>();

            try
            {
                tree = cacheEnumerable.Check(
                    "Retrieve Branch",
                    record,
                    r => repository.Get().RetrieveBranch(StoreType, r));
                // Cloned so callers cannot change the cached branch; the cache key is the record's
                // id.
                tree = tree.Clone();

                MakeActiveRecords(tree);
            }
            catch (Exception ex)
            {
                ex.Log("Retrieve Branch");
            }

            return tree;
        }

        /// <summary>
        /// Returns a module given an id.
        /// </summary>
        public Stream RetrieveBranch(Guid rootId)
        {
            var repo = repository.Get();
            var all = new List<Record>();
            // A root id that matches no Module gives null to RetrieveBranch.
            var root = repo.All(StoreType, new Module()).ToList().Find(m => m.Id.Equals(rootId));

            all.AddRange(repo.RetrieveBranch(StoreType, root));

            var memory = new MemoryStream();

            Serializer.Serialize(memory, all);

            memory.Position = 0;
            return memory;
        }

        #endregion IStore implementation...

        #region Event subscriptions...

        private void NewDatabaseHandler(Stores store)
        {
            // Events from the shared repository cover every store, so each handler ignores other
            // store types.
            if (StoreType != store)
                return;

            Log.AtDebug("Handling new database in store: " + store.Name());

            notifyAfterStoring.Clear();
            historizedPropertyChanges.Clear();
            cacheEnumerable.Clear();
            cacheRecord.Clear();

            // The notification runs on a background task, so IsDirty becomes false only after that
            // task has run.
            Task.Factory.QueueBackgroundTask(() =>
                                                 {
                                                     if (NewDatabase != null)
                                                     {
                                                         Log.AtDebug("Store New DB Notification");
                                                         NewDatabase();
                                                     }

                                                     IsDirty = false;
                                                 },
                                           "Store queueing new db: " + store.Name());
        }

        private IEnumerable<Record> MakeActiveRecords(IEnumerable<Record> records)
        {
            if (records.IsNull())
            {
                return records;
            }
            if (UseActiveRecord)
            {
                try
                {
                    // A failure partway through is logged, and the remaining records may stay
                    // inactive.
                    records.GetComponents().Each(r => this.MakeActiveRecord(r));
                }
                catch (Exception ex)
                {
                    ex.Log("Store.cs Got a null record");
                }
            }

            return records;
        }

        public T MakeActiveRecord<T>(T r)
            where T : Record
        {
            if (r.IsNotNull())
            {
                r.UseActiveRecord = true;
                r.Store = this;
            }

            return r;
        }

        private void AddedRecordsHandler(Stores store, IEnumerable<Record> records)
        {
            if (StoreType != store || !records.Any())
                return;

            Task.Factory.QueueBackgroundTask(() =>
                {
                    MakeDirty();
                    // Records are made active only when someone listens for them.
                    var added = Added;
                    if (added != null)
                    {
                        MakeActiveRecords(records);
                        added(records);
                    }
                },
                "Store Queuing Repo Added: " + store.Name());
        }

        private void UpdatedRecordsHandler(Stores store, IEnumerable<Record> records)
        {
            if (StoreType != store || !records.Any())
                return;

            Task.Factory.QueueBackgroundTask(() =>
                {
                    MakeDirty();
                    var updated = Updated;
                    if (updated != null)
                    {
                        MakeActiveRecords(records);
                        updated(records);
                    }
                },
                "Store queueing repo updated: " + store.Name());
        }

        private void DeletedRecordsHandler(Stores store, IEnumerable<Record> records)
        {
            if (StoreType != store || !records.Any())
                return;
            Task.Factory.QueueBackgroundTask(() =>
                {
                    MakeDirty();
                    Deleted?.Invoke(records);
                },
                "Store queue repo deleted: " + store.Name());
        }

        #endregion Event subscriptions...

        #region Callback reflection logic

        public void RaiseCallback(string callback)
        {
            foreach (Type type in Store.Callbacks.Keys)
            {
                // look for a method on that type that matches that name
                if (Store.Callbacks.TryGetValue(type, out var callbackForType))
                {
                    if (callbackForType.TryGetValue(callback, out var actions))
                    {
                        // A type with no public parameterless constructor makes CreateInstance
                        // throw here, and the exception leaves RaiseCallback.
                        Record record = Activator.CreateInstance(type) as Record;

                        foreach (var action in actions)
                        {
                            // Static callbacks (Item1 true) run once against a fresh instance of
                            // the type; others run once for every stored record of that type.
                            if (action.Item1)
                            {
                                record.Store = this;
                                action.Item2(record);
                            }
                            else
                            {
                                foreach (var r in this.All(record))
                                {
                                    action.Item2(r);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the callbacks keyed under the record's exact runtime type run; callbacks registered
        /// for a base type are not found.
        /// </summary>
        private static void InvokeCallback(string callback, Record record)
        {
            // look for a method on that type that matches that name
            var type = record.GetType();
            if (Store.Callbacks.TryGetValue(type, out var callbackForType))
            {
                if (callbackForType.TryGetValue(callback, out var actions))
                {
                    foreach (var action in actions)
                    {
                        action.Item2(record);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves all of the methods that have been marked with CallbackAttribute scan through the
        /// record types in the DefaultDatabase as those should exhaustively express all of the types in Store.
        /// </summary>
        public static Dictionary<Type, Dictionary<string, List<Tuple<bool, Action<Record>>>>> Callbacks
        {
            get
            {
                // this is a bit of a hack to get the static types at all times - there is undoubtedly a better
                // way to do this with .NET Type reflection
                if (callbacks != null)
                {
                    return callbacks;
                }

                callbacks = new Dictionary<Type, Dictionary<string, List<Tuple<bool, Action<Record>>>>>();

                foreach (var record in AllRecords.All)
                {

                    foreach (MethodInfo methodInfo in record.GetType().GetMethods())
                    {
                        try
                        {
                            var attrs = methodInfo.GetCustomAttributes(typeof(CallbackAttribute), false);
                            if (attrs.Length > 0)
                            {
                                var attr = attrs[0] as CallbackAttribute;
                                // A callback with Against set is filed under that other type, and
                                // it is invoked on a fresh instance of the declaring type rather
                                // than on the record passed in.
                                var type = attr.Against.IsNull() ? record.GetType() : attr.Against;

                                if (!callbacks.TryGetValue(type, out var callbackForType))
                                {
                                    callbackForType = new Dictionary<string, List<Tuple<bool, Action<Record>>>>();

                                    callbacks[type] = callbackForType;
                                }

                                // Created once at build time and reused for every later call of
                                // this callback.
                                var typeObject = attr.Against.IsNull() ? null : Activator.CreateInstance(record.GetType());
                                // Copied into a local so each lambda keeps its own method rather
                                // than sharing the loop variable.
                                var miLocal = methodInfo; // need this to prevent closures reescaping method info
                                if (!callbackForType.TryGetValue(attr.Name, out var actions))
                                {
                                    actions = new List<Tuple<bool, Action<Record>>>();

                                    callbackForType[attr.Name] = actions;
                                }

                                // Append is called and its result dropped, so whether the callback
                                // is actually stored depends on whether that extension method
                                // changes the list itself.
                                actions.Append(Tuple.Create(attr.IsStatic, new Action<Record>(r => InvokeMethod(miLocal, r, attr.IsStatic, typeObject))));
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.Log("yo");
                        }
                    }
                }

                return callbacks;
            }
        }

        private static void InvokeMethod(MethodInfo info, Record record, bool isStatic, object typeObject)
        {
            var type = typeObject ?? record;
            if (isStatic)
            {
                // Static callbacks are invoked with no arguments, so the record is not passed to
                // them.
                info.Invoke(type, null);
                return;
            }

            // Instance callbacks receive the record only when the method declares parameters;
            // otherwise they are invoked with no arguments.
            info.Invoke(type, info.GetParameters().Any() ? new object[] { record } : null);
        }
        #endregion Callback reflection logic

        public void Transaction(IEnumerable<Record> adds, IEnumerable<Record> updates, IEnumerable<Record> deletes, bool useWorkQueue = false)
        {
            // An empty transaction returns without touching the repository or marking the store
            // dirty.
            if (!adds.Any() && !updates.Any() && !deletes.Any())
            {
                return;
            }

            if (useWorkQueue)
            {
                // Hands the repository call to the queue; adds, updates and deletes are cloned
                // inside the task, so callers changing the lists afterwards can still affect what
                // is sent.
                Transaction(transStore =>
                    {
                        try
                        {
                            this.repository.Get()?.Transaction(StoreType, adds.Clone(), updates.Clone(),
                                deletes.Clone());
                        }
                        catch (Exception)
                        {
                            Log.AtError(adds.PrettyPrint("Failed to ADD"));
                            throw;
                        }

                        MakeDirty();
                    });
            }
            else
            {
                try
                {
                    // Failures are logged with the add list and rethrown, and MakeDirty is
                    // skipped, so the caches stay as they were when the repository rejects the
                    // transaction.
                    this.repository.Get()?.Transaction(StoreType, adds.Clone(), updates.Clone(), deletes.Clone());
                }
                catch (Exception)
                {
                    Log.AtError(adds.PrettyPrint("Failed to ADD"));
                    throw;
                }

                MakeDirty();
            }
        }

        /// <summary>
        /// Perform a transaction against the repository.
        /// </summary>
        public void Transaction(Action<IStore> unitOfWork)
        {
            // Waits for the queued or synchronous task; called from inside a task already running
            // on the queue, this would wait on work queued behind itself and never return.
            BeginTransaction(unitOfWork).Wait();
        }

        /// <summary>
        /// The asynchronous version of the Transaction method.
        /// </summary>
        public Task BeginTransaction(Action<IStore> unitOfWork)
        {
            // Exceptions from the unit of work are logged and swallowed so one failed task cannot
            // stop DoWork from consuming the rest of the queue.
            Task work = new Task(() =>
                {
                    try
                    {
                        unitOfWork(this);
                    }
                    catch (Exception ex1)
                    {
                        ex1.Log("Store Work Failed"); // continue to the next Task
                    }
                });

            // While Freeze is draining the queue, new work is not run and a completed task is
            // returned, so a caller that waits on it does not block.
            if (freezingWorkQueueTransactions)
            {
                return Task.FromResult(0); // do nothing
            }

            if (UseWorkQueueTransactions)
            {
                // =============== CAUTION ==============
                // If workCount gets out of sync with the number of tasks actually in the queue at any given time then IsBusy
                // will be permanently stuck on true. So DO NOT add to or satisfy workQueue without going through these methods!
                Interlocked.Increment(ref workCount); // do not decrement workCount in DoWork foreach loop as we likely added a work after?

                string diagnosticInfo = "Stack trace available when Config.UseDiagnosticInfo=True";
                if (GetDiagnosticInfo)
                {
                    var st = new StackTrace();

                    diagnosticInfo = st.ToString();
                }

                // add the task and diagnostic info to the queue, so it can be retrieved during the DoWork foreach loop
                this.workQueue.Add(new ValueTuple<Task, string>(work, diagnosticInfo));
            }
            else
            {
                // Without a work queue the unit of work runs on the caller's thread before this
                // method returns, so the returned task is already complete.
                work.RunSynchronously();
            }

            return work;
        }

        public bool IsBusy => workCount != 0;

        /// <summary>
        /// The consumer of the work queue is enabled on construction of a Store whose UseWorkQueue is true.
        ///
        /// It is a loop forever running in its own thread (assumes thread pool thread).
        ///
        /// The loop does a blocking wait until a queue entry is available.
        /// </summary>
        private void DoWork()
        {
            try
            {
                // Runs forever on one thread, blocking until BeginTransaction adds an entry, so
                // queued work executes strictly in the order it was added and never two at once.
                foreach (var item in workQueue.GetConsumingEnumerable())
                {
                    item.Item1.Start();

                    // A task that never finishes is not abandoned; it is logged again every
                    // HangDetectionInterval (60000 ms) and the queue stays blocked behind it until
                    // it completes.
                    while (!item.Item1.Wait(HangDetectionInterval))
                    {
                        Log.AtError("Work for task ID " + item.Item1.Id + " in Store " + StoreType + " exceeded " + HangDetectionInterval + " milliseconds." +
                                    System.Environment.NewLine +
                                    System.Environment.NewLine + "Stack Trace: " + item.Item2);
                    }
                    // Decremented only here, after the task finishes, so IsBusy stays true until
                    // the last queued task has run; workCount is changed atomically, so concurrent
                    // increments and decrements are not lost.
                    Interlocked.Decrement(ref workCount); // decrement the work count after the work is done, so IsBusy stays true until all the work is done
                }
            }
            catch (Exception ex1)
            {
                ex1.Log("Store.DoWork() Exception");
            }
        }

        /// <summary>
        /// Waits until the work queue has drained, blocking new transactions meanwhile.
        /// </summary>
        public void Freeze()
        {
            // A second caller returns at once instead of waiting for the drain the first caller is
            // performing.
            if (this.freezingWorkQueueTransactions)
            {
                return;
            }

            this.freezingWorkQueueTransactions = true;
            var isLoggerWarned = false;

            // Polls once a second; the count drops when DoWork takes an entry, so the last task
            // may still be running when this loop ends.
            while (this.workQueue.Count != 0)
            {
                Thread.Sleep(1000);

                if (!isLoggerWarned)
                {
                    Log.AtWarning("Freezing store work (saving last transaction): " + this.StoreType.ToString());
                    isLoggerWarned = true;
                }
            }

            this.freezingWorkQueueTransactions = false;
        }

        #region IStore Property Change Callback Methodology

        // this is a single unique list of properties that notifications have been subscribed to.
        // all notifications MUST subscribe through this class.
        private readonly HashSet<string> propertyWatchList = new HashSet<string>();

        private readonly Cache<IEnumerable<Record>, ValueTuple<string, Guid>, Record> cacheEnumerable =
            new Cache<IEnumerable<Record>, ValueTuple<string, Guid>, Record>((r, name) => new ValueTuple<string, Guid>(name, r.Id));

        private readonly Cache<Record, ValueTuple<string, Guid>, Record> cacheRecord =
            new Cache<Record, ValueTuple<string, Guid>, Record>((r, name) => new ValueTuple<string, Guid>(r.GetType().ToString(), r.Id), neverExpire: false);

        private readonly BlockingCollection<ValueTuple<Task, string>> workQueue = new BlockingCollection<ValueTuple<Task, string>>();

        private readonly ConcurrentDictionary<string, Tuple<List<Action<Record, object, string, object>>, bool>> propertyChangeCallbacks = new ConcurrentDictionary<string, Tuple<List<Action<Record, object, string, object>>, bool>>();
        private readonly ConcurrentDictionary<Guid, ValueTuple<Record, object, string, object>> notifyAfterStoring = new ConcurrentDictionary<Guid, ValueTuple<Record, object, string, object>>();
        private readonly ConcurrentDictionary<ValueTuple<Guid, string>, object> historizedPropertyChanges =
            new ConcurrentDictionary<ValueTuple<Guid, string>, object>();

        /// <summary>
        /// Used to cort out transition states during database refresh, so duplicates are not sent in certain circumstances
        /// essentially a hack to allow db refresh to send duplicate values that exist in memory to the system
        /// </summary>
        /// <param name="record"></param>
        /// <param name="propertyValue"></param>
        /// <param name="propertyName"></param>
        public void RegisterInitialNotifyValue(Record record, object propertyValue, string propertyName)
        {
            try
            {
                var recordToPropertyKeyUID = new ValueTuple<Guid, string>(record.Id, propertyName);
                // Only the first initial value is kept; later calls for the same record and
                // property do nothing, so Notify compares against that first value.
                if (!this.historizedPropertyChanges.ContainsKey(recordToPropertyKeyUID))
                {
                    this.historizedPropertyChanges[recordToPropertyKeyUID] = propertyValue;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Store::RegisterInitialNotifyValue");
            }
        }

        public void Notify(Record record, object propertyValue, string propertyName)
        {
            try
            {
                // do not store values before anything is initialized - transient mode...
                if (!record.UseActiveRecord || !record.HasProperty(propertyName))
                {
                    return;
                }
                var recordToPropertyKeyUID = new ValueTuple<Guid, string>(record.Id, propertyName);
                var hasValue = this.historizedPropertyChanges.TryGetValue(recordToPropertyKeyUID, out var previousPropertyValue);
                // A value is treated as changed only if one was recorded before; the first value
                // seen for a record and property is stored and still counts as new, so callbacks
                // fire for it.
                var changed = hasValue && !Equals(previousPropertyValue, propertyValue);
                if (!hasValue || changed)
                {
                    this.historizedPropertyChanges[recordToPropertyKeyUID] = propertyValue;
                    if (this.propertyChangeCallbacks.TryGetValue(propertyName, out var callbackStoreItem))
                    {
                        foreach (var callback in callbackStoreItem.Item1)
                        {
                            // Deferred callbacks are parked in notifyAfterStoring and run by
                            // ProcessPropertyLevelCallback after the next Update of that record;
                            // other callbacks run here at once.
                            if (callbackStoreItem.Item2)
                            {
                                // Keyed by record id only, so while one deferred change is
                                // pending, later changes to any property of the same record are
                                // dropped by TryAdd.
                                this.notifyAfterStoring.TryAdd(record.Id, new ValueTuple<Record, object, string, object>(record, propertyValue, propertyName, previousPropertyValue));
                            }
                            else
                            {
                                callback(record, propertyValue, propertyName, previousPropertyValue);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Store::Notify");
            }
        }

        /// <summary>
        /// Registers a call back for sent field updates only (assumes that single field update is backend supported)
        /// </summary>
        /// <param name="propertyName">The property of the Record that has been updated</param>
        /// <param name="callback">The method to be called when the RecordPropertyCallback method is called</param>
        /// <param name="processAfterStore">False to process the callbacks after the Store method completes,
        /// otherwise true to process the callbacks immediately after the Notify callback is invoked from the event</param>
        public void RegisterPropertyChangedNotification(string propertyName, Action<Record, object, string, object> callback, bool processAfterStore = false)
        {
            try
            {
                propertyWatchList.Add(propertyName);
                // Subscribers get the live set rather than a copy, so later registrations also
                // change what they already hold.
                this.PropertyWatchListChanged?.Invoke(StoreType, this.propertyWatchList);

                // The deferred flag is fixed by the first registration of a property; later
                // registrations with a different processAfterStore do not change it.
                if (!propertyChangeCallbacks.TryGetValue(propertyName, out var callbackStoreItem))
                {
                    callbackStoreItem = new Tuple<List<Action<Record, object, string, object>>, bool>(new List<Action<Record, object, string, object>>(), processAfterStore);
                    this.propertyChangeCallbacks[propertyName] = callbackStoreItem;
                }

                var multicastDelegate = callback as MulticastDelegate;
                var methodUID = multicastDelegate.Method.GetHashCode();
                var targetId = multicastDelegate.Target?.GetHashCode() ?? 0;
                // Duplicates are detected by the hash codes of method and target, so registering
                // the same handler twice is ignored; a static method has a null target, which
                // counts as zero.
                if (callbackStoreItem.Item1.FirstOrDefault(callBackItem => callBackItem.Method.GetHashCode() == methodUID && (callBackItem.Target?.GetHashCode() ?? 0) == targetId).IsNull())
                {
                    callbackStoreItem.Item1.Add(callback);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Store::RegisterPropertyChangedNotification");
            }
        }

        /// <summary>
        /// Registers a callback for multiple field updates.
        /// </summary>
        /// <param name="callback">The method to invoke when a property field update occurs.</param>
        /// <param name="processAfterStore">False to process the callbacks after the Store method completes,
        /// otherwise true to process the callbacks immediately after the Notify callback is invoked from the event</param>
        /// <param name="propertyNames">The property names to which to subscribe updates on.</param>
        public void RegisterPropertyChangedNotifications(Action<Record, object, string, object> callback, bool processAfterStore = false, params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                RegisterPropertyChangedNotification(propertyName, callback, processAfterStore);
            }
        }

        /// <summary>
        /// Used by the Repo to determine the list of fields to invoke the notification with.
        /// </summary>
        /// <returns>HashSet&lt;System.String&gt;.</returns>
        public HashSet<string> GetPropertyWatchList()
        {
            return this.propertyWatchList;
        }

        public event Action<Stores, HashSet<string>> PropertyWatchListChanged;

        /// <summary>
        /// Wraps the given action between the repository's begin and end cache action calls for the given store.
        /// </summary>
        /// <param name="store"></param>
        /// <param name="action"></param>
        public void CacheAction(Stores store, Action action)
        {
            // BeginCacheAction and EndCacheAction are paired around the action; if the action
            // throws, EndCacheAction is not called.
            var updates = this.repository.Get().BeginCacheAction(store);
            action();
            this.repository.Get().EndCacheAction(store, updates);
        }

        #endregion IStore Property Change Callback Methodology
    }
}
