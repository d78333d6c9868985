namespace Normevex.Core.Model
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Normevex.Core.Interfaces;

    #endregion Usings

    /// <summary>
    /// A store over a batch of records held in memory, so records of the batch can resolve the
    /// records they refer to before the batch is stored anywhere. Adds, updates and deletes change
    /// only the batch; it has no database, templates or change notification.
    /// </summary>
    public class RecordResolver : IStore
    {
        #region Fields

        private readonly List<Record> records;

        #endregion Fields

        #region Constructors

        public RecordResolver(IEnumerable<Record> records)
        {
            this.records = records.Where(r => r != null).ToList();
        }

        #endregion Constructors

        #region Events

        public event Action Started;
        public event Action<IEnumerable<Record>> Added;
        public event Action<IEnumerable<Record>> Updated;
        public event Action<IEnumerable<Record>> Deleted;
        public event Action<Stores, HashSet<string>> PropertyWatchListChanged;
        public event Action NewDatabase;

        #endregion Events

        #region Properties

        public Stores StoreType { get; set; }

        public bool IsDirty { get; set; }

        public bool IsOpen { get; set; } = true;

        public IList<Record> SupportedRecordTypes { get; set; } = new List<Record>();

        public bool IsConfigNewerRevision => false;

        public bool IsBusy => false;

        #endregion Properties

        #region Queries

        public T Single<T>(T record) where T : Record
        {
            return records.OfType<T>().FirstOrDefault(r => r.GetType() == record.GetType() && r.Id == record.Id);
        }

        public IEnumerable<T> All<T>(T record) where T : Record
        {
            return records.OfType<T>().Where(r => r.GetType() == record.GetType()).ToList();
        }

        public IEnumerable<T> AllCloned<T>(T record) where T : Record
        {
            return All(record).Select(r => r.Clone<T>()).ToList();
        }

        public IEnumerable<T> All_NoCache<T>(T record) where T : Record
        {
            return All(record);
        }

        public IEnumerable<T> GetSome<T>(Descriptor descriptor) where T : Record
        {
            return records.OfType<T>().Where(r => descriptor.One == null || r.GetType() == descriptor.One.GetType()).ToList();
        }

        public string GetPath(Record record, Func<Record, string> format = null)
        {
            var path = string.Empty;
            for (var node = record as INavigable; node != null; node = node.GetParentNode())
            {
                path = "/" + (format == null ? node.RelativeId : format(node as Record)) + path;
            }

            return path;
        }

        public Record GetRecord(Record record, string path)
        {
            return records.FirstOrDefault(r => GetPath(r) == path);
        }

        public IEnumerable<Record> RetrieveBranch(Record record)
        {
            return record.GetDependencies();
        }

        public HashSet<string> GetPropertyWatchList()
        {
            return new HashSet<string>();
        }

        #endregion Queries

        #region Changes

        public void Add<T>(T record) where T : Record
        {
            records.Add(record);
        }

        public void AddMany<T>(IEnumerable<T> records) where T : Record
        {
            this.records.AddRange(records);
        }

        public void Delete<T>(T record) where T : Record
        {
            records.Remove(record);
        }

        public void DeleteMany<T>(IEnumerable<T> records) where T : Record
        {
            records.ToList().ForEach(r => this.records.Remove(r));
        }

        public void Update<T>(T record) where T : Record
        {
            var index = records.FindIndex(r => r.GetType() == record.GetType() && r.Id == record.Id);
            if (index >= 0)
            {
                records[index] = record;
            }
        }

        public void UpdateMany<T>(IEnumerable<T> records) where T : Record
        {
            records.ToList().ForEach(Update);
        }

        public void UpdateManySilent<T>(IEnumerable<T> records) where T : Record
        {
            UpdateMany(records);
        }

        public void Transaction(IEnumerable<Record> adds, IEnumerable<Record> updates, IEnumerable<Record> deletes, bool useWorkQueue = false)
        {
            AddMany(adds ?? Enumerable.Empty<Record>());
            UpdateMany(updates ?? Enumerable.Empty<Record>());
            DeleteMany(deletes ?? Enumerable.Empty<Record>());
        }

        public void Transaction(Action<IStore> unitOfWork)
        {
            unitOfWork(this);
        }

        public Task BeginTransaction(Action<IStore> unitOfWork)
        {
            unitOfWork(this);
            return Task.FromResult(true);
        }

        public T MakeActiveRecord<T>(T r) where T : Record
        {
            return r;
        }

        public void CacheAction(Stores store, Action action)
        {
            action();
        }

        public void Notify(Record record, object propertyValue, string propertyName)
        {
        }

        public void RegisterInitialNotifyValue(Record record, object propertyValue, string propertyName)
        {
        }

        public void RegisterPropertyChangedNotification(string propertyName, Action<Record, object, string, object> callback, bool processAfterStore = false)
        {
        }

        public void RegisterPropertyChangedNotifications(Action<Record, object, string, object> callback, bool processAfterStore = false, params string[] propertyNames)
        {
        }

        public void RaiseCallback(string callback)
        {
        }

        public void Freeze()
        {
        }

        public void Migrate()
        {
        }

        #endregion Changes

        #region Not held in memory

        public List<Record> AddFrom(Record record, IStore store)
        {
            throw new NotSupportedException("A record resolver holds no templates.");
        }

        public List<Record> AddFromWithTemplatePropertyAppend(Record record, IStore store, Record recordTypeToModify, string modificationProperty, string modificationValue)
        {
            throw new NotSupportedException("A record resolver holds no templates.");
        }

        public List<Record> GetFromTemplate(Guid templateId, IStore templateStore)
        {
            throw new NotSupportedException("A record resolver holds no templates.");
        }

        public IEnumerable<Record> ReplaceBranchFromTemplate<T>(Guid templateId, T replacementRoot, IStore templateStore) where T : Record, new()
        {
            throw new NotSupportedException("A record resolver holds no templates.");
        }

        public List<Record> CreateBranchFromTemplate(Record replacementRoot, IStore templateStore)
        {
            throw new NotSupportedException("A record resolver holds no templates.");
        }

        public void InitializeToDefaultStore()
        {
            throw new NotSupportedException("A record resolver has no database.");
        }

        public void InitializeToEmptyStore()
        {
            records.Clear();
        }

        public void Send(Stream stream)
        {
            throw new NotSupportedException("A record resolver has no database.");
        }

        public void Send(Stream stream, bool migrateConfiguration)
        {
            throw new NotSupportedException("A record resolver has no database.");
        }

        public Stream Retrieve()
        {
            return Record.ToStream(records);
        }

        public Stream RetrieveBranch(Guid rootId)
        {
            var root = records.FirstOrDefault(r => r.Id == rootId);
            return Record.ToStream(root == null ? new List<Record>() : RetrieveBranch(root));
        }

        #endregion Not held in memory
    }
}
