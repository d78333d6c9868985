using System;
using System.IO;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// Callback contract that carries record changes as serialized streams instead of record lists.
    /// </summary>
    public interface ISetpointRackEvents : IClientEvents
    {
        #region Events

        /// <summary>
        /// Signals that a whole new configuration is in place, with no stream of records.
        /// </summary>
        event Action NewConfigurationEvent;
        /// <summary>
        /// Each stream holds serialized records and is read once by the handler.
        /// </summary>
        event Action<Stream> AddedRecordsEvent;
        event Action<Stream> UpdatedRecordsEvent;
        event Action<Stream> DeletedRecordsEvent;
        event Action<Stream> EventsAddedEvent;
        
        #endregion

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.NewConfiguration
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void NewConfiguration();

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.AddedRecords
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void AddedRecords(Stream records );

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.UpdatedRecords
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void UpdatedRecords(Stream records );

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.DeletedRecords
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void DeletedRecords(Stream records );

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.EventsAdded
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void EventsAdded(Stream records );
    }
}
