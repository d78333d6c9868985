using System;
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteProtocolEventResponse
    {
        /// <summary>
        /// Parameterless constructor for message serialization.
        /// </summary>
        public RemoteProtocolEventResponse()
        {

        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        [MessageHeader]
        public Guid MessageId { get; set; }

        /// <summary>
        /// Progress has no range enforced here.
        /// </summary>
        [MessageHeader]
        public float Progress { get; set; }

    }
}
