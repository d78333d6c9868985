using System;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;
using System.Linq;
using Normevex.Core.Extensions;


namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// WCF contract for sending protocol requests to a device remotely; calls may be refused with a
    /// security fault.
    /// </summary>
    [ServiceContract( CallbackContract = typeof( IRemoteProtocolEvents ) )]
    [KnownAssembly("Normevex.Core.CommunicationDevice.IRemoteProtocol")]
    public interface IRemoteProtocol : IService
    {
        /// <summary>
        /// Determines if a protocol within the factory is currently in use.
        /// </summary>
        /// <returns>Returns true if a protocol instance is currently in use, otherwise returns false.</returns>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        bool IsActive();

        /// <summary>
        /// Begins a transaction on a protocol, all messages sent to a device using a protocol connection
        /// will be sent during a transaction. This should be called when a series of messages need to be sent 
        /// to a device that allows for its sequence number to be recognized for future incremental operations.  
        /// No incremental operations are allowed inside a transaction.
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void BeginTransaction();

        /// <summary>
        /// Ends a transaction sending all queued messages to a device as a batch..
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void EndTransaction();

        /// <summary>
        /// Sets a stream to a device using a protocol instance. The set is directionless in nature,
        /// data is sent and not expected to have a return value.
        /// </summary>
        /// <param name="protocolRequest">The request holding the data to be sent.</param>
        /// <returns>Returns a protocol response stream.</returns>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]	
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        [FaultContract( typeof( System.ServiceModel.Security.SecurityAccessDeniedException ) )]
        RemoteProtocolResponse Set(RemoteProtocolSetRequest protocolRequest);

        /// <summary>
        /// Gets a stream from a device using a protocol instance. The get is directional in nature,
        /// data is wanted and is expected to have some return value.
        /// </summary>
        /// <param name="getRequest">The request holding the parameters in the request for data.</param>
        /// <returns>Returns a protocol response stream.</returns>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        [FaultContract( typeof( System.ServiceModel.Security.SecurityAccessDeniedException ) )]
        RemoteProtocolResponse Get( RemoteProtocolGetRequest getRequest );

        /// <summary>
        /// Cancels a request on a device connection.
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        void Cancel(RemoteProtocolCancelRequest cancelRequest);
    }
}
