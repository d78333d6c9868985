using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Repository
{
    /// <summary>
    /// Callback contract of the repository service: tells each registered client about new
    /// databases and about added, updated and deleted records, which the client raises as events.
    /// </summary>
    [ServiceContract]
    public interface IRepositoryServiceEvents
    {
        event Action<Stores> NewDatabaseEvent;
        event Action<Stores, IEnumerable<Record>> AddedRecordsEvent;
        event Action<Stores, IEnumerable<Record>> UpdatedRecordsEvent;
        event Action<Stores, IEnumerable<Record>> DeletedRecordsEvent;

        [OperationContract(IsOneWay = true)]
        void NewDatabase(Stores store);

        [OperationContract(IsOneWay = true)]
        void AddedRecords(Stores store, IEnumerable<Record> records);

        [OperationContract(IsOneWay = true)]
        void UpdatedRecords(Stores store, IEnumerable<Record> records);

        [OperationContract(IsOneWay = true)]
        void DeletedRecords(Stores store, IEnumerable<Record> records);

        [OperationContract(IsOneWay = true)]
        void HeartBeat();
    }
}
