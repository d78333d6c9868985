using System;
using Normevex.Core.Interfaces;
using System.ServiceModel;
using Normevex.Core.Wcf;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// The service interface which allows the client to set the rack time.
    /// </summary>
    [ServiceContract( CallbackContract = typeof( IClientEvents ) )]
    [KnownAssembly("Normevex.Core.Collection.IRackTime")]
    public interface IRackTime : IService
    {
        /// <summary>
        /// Sets the time for the rack.
        /// </summary>
        /// <param name="time">Time to use to set the rack.</param>
        [OperationContract]
        [FaultContract( typeof( AddressAccessDeniedException ) )]
        [FaultContract( typeof( InvalidOperationException ) )]
        void SetTime( DateTime time );

        /// <summary>
        /// Gets the time for the rack.
        /// </summary>
        /// <returns>Current time of the rack.</returns>
        [OperationContract]
        [FaultContract( typeof( AddressAccessDeniedException ) )]
        [FaultContract( typeof( InvalidOperationException ) )]
        DateTime GetTime();
    }
}
