using System;
using Normevex.Core.Interfaces;
using System.ServiceModel;
using Normevex.Core.Wcf;
using System.IO;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// The service interface for communicating with the SetpointLinkStatus service.
    /// </summary>
    [ServiceContract( CallbackContract = typeof( ISetpointRackEvents ) )]
    [KnownAssembly("Normevex.Core.Collection.ISetpointRackLinkStatus")]
    public interface ISetpointRackLinkStatus : IService
    {
        /// <summary>
        /// Sets the status of the specified rack.
        /// </summary>
        /// <param name="recordStream">Record stream to use to set the status of a rack.</param>
        [OperationContract]
        [FaultContract( typeof( AddressAccessDeniedException ) )]
        [FaultContract( typeof( InvalidOperationException ) )]
        void SetStatus( Stream recordStream );
    }
}
