/*
 * Defines a WCF duplex contract for per-rack status reporting. The service side records and
 * returns a status string and a separate error status string, each stamped with a DateTime, and
 * also offers a compression settings reset and a server time sync. The callback side,
 * IServiceStatusEvents, receives status and error changes as a Tuple of rack Guid, text and time,
 * plus the reset and sync notifications.
 */
using System;
using System.ServiceModel;
using Normevex.Core.Domain.Service;
using Normevex.Core.Wcf;

namespace Normevex.Core.Interfaces
{
    [ServiceContract(CallbackContract = typeof(IServiceStatusEvents))]
    [KnownAssembly("Normevex.Core.Interfaces.IServiceStatusService")]
    public interface IServiceStatusService : IService
    {
        /// <summary>
        /// Both setters return a bool, unlike the void reset and sync operations.
        /// </summary>
        [OperationContract]
        bool SetStatus(Guid rackId, string status, DateTime statusTime);

        [OperationContract]
        bool SetErrorStatus(Guid rackId, string errorStatus, DateTime errorStatusTime);

        /// <summary>
        /// Each last status comes back as a Tuple of the text and its DateTime, without the rack
        /// Guid that the callback tuples include.
        /// </summary>
        [OperationContract]
        Tuple<string, DateTime> GetLastStatus(Guid rackId);

        [OperationContract]
        Tuple<string, DateTime> GetLastErrorStatus(Guid rackId);

        [OperationContract]
        void ResetCompressionSettings();

        [OperationContract]
        void SyncServerTime();
    }

    public interface IServiceStatusEvents : IClientEvents
    {
        event Action<Tuple<Guid, string, DateTime>> StatusChangedEvent;
        event Action<Tuple<Guid, string, DateTime>> ErrorStatusChangedEvent;
        event Action CompressionSettingsResetNotifyEvent;
        event Action SetTimeEvent;
        /// <summary>
        /// Only the callback methods carry OperationContract; the four events above are .NET
        /// members outside the WCF contract.
        /// </summary>
        [OperationContract]
        void StatusChanged(Tuple<Guid, string, DateTime> status);
        [OperationContract]
        void ErrorStatusChanged(Tuple<Guid, string, DateTime> errorStatus);
        [OperationContract]
        void CompressionSettingsReset();

        [OperationContract]
        void SyncServerTime();
    }
}
