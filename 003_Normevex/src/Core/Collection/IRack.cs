using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// The service interface for working with a rack.
    /// </summary>
    [ServiceContract( CallbackContract = typeof( IRackEvents ) )]
    [KnownAssembly("Normevex.Core.Collection.IRack")]
    public interface IRack : IService
    {
        /// <summary>
        /// The current version of this rack service. Updated every time something changes.
        /// </summary>
        int RackVersion { [OperationContract] get; }

        /// <summary>
        /// Retrieves the events (alarm and system) as a binary blob from the rack in the form of a stream.
        /// </summary>
        /// <returns>The events as a binary stream ready to be read.</returns>
        [OperationContract]
        [FaultContract( typeof( AddressAccessDeniedException ) )]
        [FaultContract( typeof( InvalidOperationException ) )]
        Stream GetEvents();

        /// <summary>
        /// Retrieves the configuration as a binary blob from the rack in the form of a stream.
        /// </summary>
        /// <returns>The configuration as a binary stream ready to be read.</returns>
        [OperationContract]
        [FaultContract( typeof( AddressAccessDeniedException ) )]
        [FaultContract( typeof( InvalidOperationException ) )]
        Stream GetConfig();

        /// <summary>
        /// Retrieves the snapshot fast trend data as a binary blob from the rack in the form of a stream.
        /// </summary>
        /// <returns>The snapshots as a binary stream ready to be read.</returns>
        [OperationContract]
        [FaultContract( typeof( AddressAccessDeniedException ) )]
        [FaultContract( typeof( InvalidOperationException ) )]
        Stream GetSnapshot();
    }

    /// <summary>
    /// Callback contract for rack record changes; every event and method carries the id of the rack
    /// it applies to.
    /// </summary>
    public interface IRackEvents : IClientEvents
    {
        /// <summary>
        /// Id of the rack whose changes this callback reports.
        /// </summary>
        Guid RackId { [OperationContract] get; }

        #region Events

        /// <summary>
        /// Raised when a new configuration database replaces the old one, so clients reload instead
        /// of applying incremental record changes.
        /// </summary>
        event Action<Guid> NewDatabaseEvent;
        /// <summary>
        /// Added, updated and deleted records arrive as separate events, so a client must handle
        /// all three to stay in step.
        /// </summary>
        event Action<Guid, IEnumerable<Record>> AddedRecordsEvent;
        event Action<Guid, IEnumerable<Record>> UpdatedRecordsEvent;
        event Action<Guid, IEnumerable<Record>> DeletedRecordsEvent;
        /// <summary>
        /// Event records arrive separately from configuration record changes.
        /// </summary>
        event Action<Guid, IEnumerable<Record>> EventsAddedEvent;
        /// <summary>
        /// Raised when the database for the rack has started.
        /// </summary>
        event Action<Guid> DatabaseStartedEvent;

        #endregion

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.NewConfiguration
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void NewDatabase(Guid rack);

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.DatabaseStarted
        /// </summary>
        /// <param name="rack">The Rack this applies to</param>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void DatabaseStarted(Guid rack);

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.AddedRecords
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void AddedRecords( Guid rack, IEnumerable<Record> records );

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.UpdatedRecords
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void UpdatedRecords( Guid rack, IEnumerable<Record> records );

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.DeletedRecords
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void DeletedRecords( Guid rack, IEnumerable<Record> records );

        /// <summary>
        /// Causes the client to send a ServiceMessage of ServiceCommand.EventsAdded
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void EventsAdded( Guid rack, IEnumerable<Record> records );
    }
}
