using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Repository
{
    /// <summary>
    /// Service contract of the record repository: one database per store, read and written by
    /// record queries; clients register for change callbacks.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IRepositoryServiceEvents))]
    public interface IRepositoryService : IService
    {
        [OperationContract]
        void Open(Stores store, string path);

        [OperationContract]
        void Initialize(Stores store, IList<Record> migrations, IList<Record> defaults, string path);

        [OperationContract]
        void Migrate(Stores store, IList<Record> migrations);

        [OperationContract]
        void Send(SendMessage message);

        [OperationContract]
        void SendMany(SendMessage message);

        [OperationContract]
        void Add(Stores store, Record record);

        [OperationContract]
        void AddMany(Stores store, IEnumerable<Record> records);

        [OperationContract]
        void AddManySilent(Stores store, IEnumerable<Record> records);

        [OperationContract]
        void Delete(Stores store, Record record);

        [OperationContract]
        void DeleteMany(Stores store, IEnumerable<Record> records);

        [OperationContract]
        void DeleteManySilent(Stores store, IEnumerable<Record> records);

        [OperationContract]
        void Update(Stores store, Record record);

        [OperationContract]
        void UpdateMany(Stores store, IEnumerable<Record> records);

        [OperationContract]
        void UpdateManySilent(Stores store, IEnumerable<Record> records);

        /// <summary>
        /// Deletes, updates and adds in that order, then notifies the clients.
        /// </summary>
        [OperationContract]
        void Transaction(Stores store, IEnumerable<Record> adds, IEnumerable<Record> updates, IEnumerable<Record> deletes);

        [OperationContract]
        IEnumerable<Record> All(Stores store, Record record);

        [OperationContract]
        Record Single(Stores store, Record record);

        [OperationContract]
        IEnumerable<Record> GetSome(Stores store, Descriptor descriptor);

        [OperationContract]
        IEnumerable<Record> RetrieveBranch(Stores store, Record record);

        [OperationContract]
        void Close(Stores store, Record record);

        [OperationContract]
        void NewDatabaseNotifications(Stores store);

        /// <summary>
        /// Opens a read cache for the calling thread; the returned id closes it.
        /// </summary>
        [OperationContract]
        int BeginCacheAction(Stores store);

        [OperationContract]
        void EndCacheAction(Stores store, int id);
    }
}
