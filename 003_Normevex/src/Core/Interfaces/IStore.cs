/*
 * Combines database management, querying, transactions over itself and freezing into one record
 * store contract. Records enter, change and leave through Add, Update and Delete, each with a Many
 * variant, or through a single Transaction of adds, updates and deletes, and the Added, Updated
 * and Deleted events carry the affected records. Callers can also register per-property change
 * callbacks, copy records from another store, build or replace record branches from a template
 * store, and mark the store dirty or open.
 */
using Normevex.Core.Model;
using System;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IStore : IDatabaseManagement, IStoreQuery, ITransaction<IStore>, IFreezable
    {
        event Action Started;
        event Action<IEnumerable<Record>> Added;
        event Action<IEnumerable<Record>> Updated;
        event Action<IEnumerable<Record>> Deleted;
        event Action<Stores, HashSet<string>> PropertyWatchListChanged;

        /// <summary>
        /// Callbacks receive a Record, two objects and the property name; processAfterStore
        /// defaults to false, and the plural overload takes its property names last as params.
        /// </summary>
        void RegisterPropertyChangedNotification(string propertyName, Action<Record, object, string, object> callback, bool processAfterStore = false);
        void RegisterPropertyChangedNotifications(Action<Record, object, string, object> callback,
            bool processAfterStore = false, params string[] propertyNames);
        /// <summary>
        /// Watched property names come back as a HashSet, so each name appears once;
        /// PropertyWatchListChanged reports such a set together with a Stores value.
        /// </summary>
        HashSet<string> GetPropertyWatchList();
        void Notify(Record record, object propertyValue, string propertyName);
        void RegisterInitialNotifyValue(Record record, object propertyValue, string propertyName);
        void Add<T>(T record) where T : Record;
        void AddMany<T>(IEnumerable<T> records) where T : Record;
        List<Record> AddFrom(Record record, IStore store);
        List<Record> AddFromWithTemplatePropertyAppend(Record record, IStore store, Record recordTypeToModify, string modificationProperty, string modificationValue);
        List<Record> GetFromTemplate(Guid templateId, IStore templateStore);
        /// <summary>
        /// The new() constraint requires the replacement root type to be a Record with a public
        /// parameterless constructor.
        /// </summary>
        IEnumerable<Record> ReplaceBranchFromTemplate<T>(Guid templateId, T replacementRoot, IStore templateStore) where T : Record, new();
        List<Record> CreateBranchFromTemplate(Record replacementRoot, IStore templateStore);
        void Delete<T>(T record) where T : Record;
        void DeleteMany<T>(IEnumerable<T> records) where T : Record;
        void Update<T>(T record) where T : Record;
        void UpdateMany<T>(IEnumerable<T> records) where T : Record;
        void UpdateManySilent<T>(IEnumerable<T> records) where T : Record;
        /// <summary>
        /// The three sequences are passed together in one call, and useWorkQueue defaults to false.
        /// </summary>
        void Transaction(IEnumerable<Record> adds, IEnumerable<Record> updates, IEnumerable<Record> deletes, bool useWorkQueue = false);
        Stores StoreType { get; set; }
        bool IsDirty { get; set; }
        bool IsOpen { get; set; }
        IList<Record> SupportedRecordTypes { get; set; }
        void Migrate();
        T MakeActiveRecord<T>(T r) where T : Record;
        void CacheAction(Stores store, Action action);
    }
}
