using System;
using System.ServiceModel;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;
using System.IO;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// The service interface for communicating with the SetpointRack service.
    /// </summary>
    [ServiceContract( CallbackContract = typeof( ISetpointRackEvents ) )]
    [KnownAssembly("Normevex.Core.Collection.ISetpointRack")]
    public interface ISetpointRack : IService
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
        /// Retrieves the snapshot fast trend data from the rack.
        /// </summary>
        /// <param name="sequenceId">The id of the snapshot to retrieve.</param>
        /// <returns>The snapshot for the given id.</returns>
        [OperationContract]
        [FaultContract( typeof( AddressAccessDeniedException ) )]
        [FaultContract( typeof( InvalidOperationException ) )]
        Snapshot GetSnapshot( SnapshotId sequenceId );
    }
}
