using System;
using System.ServiceModel;
using Normevex.Core.Collection;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteRackId
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        [MessageHeader]
        public Guid Id { get; set; }
    }
}
