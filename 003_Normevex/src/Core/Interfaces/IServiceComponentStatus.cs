/*
 * Defines a WCF duplex contract for rack component statuses, with IServiceComponentStatusService
 * as the service side and IServiceComponentStatusEvents as its callback contract. Clients
 * initialize, set and read status lists per rack, and ask for a compression settings reset and a
 * server time sync. The callback side has matching operations plus .NET events for status changes,
 * compression reset and time setting.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain.Service;
using Normevex.Core.Wcf;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// CallbackContract lets the service call back into connected clients through the events
    /// interface below on a duplex channel.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceComponentStatusEvents))]
    [KnownAssembly("Normevex.Core.Interfaces.IServiceComponentStatusService")]
    public interface IServiceComponentStatusService : IService, IDeviceStatus
    {
        [OperationContract]
        void InitializeStatuses(Guid rackId, IList<RackComponentStatus> statusList);

        [OperationContract]
        void SetStatus(IList<RackComponentStatus> statusList);

        /// <summary>
        /// Statuses are read per rack Guid, while SetStatus takes a list with no rack id of its
        /// own.
        /// </summary>
        [OperationContract]
        IList<RackComponentStatus> GetStatuses(Guid rackId);

        [OperationContract]
        void ResetCompressionSettings();

        [OperationContract]
        void SyncServerTime();
    }

    public interface IServiceComponentStatusEvents : IClientEvents
    {
        event Action<IList<RackComponentStatus>> ComponentStatusChangedEvent;
        event Action CompressionSettingsResetNotifyEvent;
        event Action SetTimeEvent;
        /// <summary>
        /// OperationContract makes these callback methods part of the WCF contract; the events
        /// above carry no such attribute and stay plain .NET members.
        /// </summary>
        [OperationContract]
        void ComponentStatusChanged(IList<RackComponentStatus> statusList);
        [OperationContract]
        void CompressionSettingsReset();

        [OperationContract]
        void SyncServerTime();
    }
}
