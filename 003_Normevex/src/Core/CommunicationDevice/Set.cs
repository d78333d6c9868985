using System;
using System.IO;
using System.ServiceModel;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// A resource written to a device slot: the data as a stream in the body, the rest in the
    /// headers.
    /// </summary>
    [MessageContract]
    public class Set
    {
        [MessageHeader]
        public Guid DeviceId { get; set; }

        /// <summary>
        /// Identifies the transfer, for its progress updates and for cancelling it.
        /// </summary>
        [MessageHeader]
        public Guid MessageId { get; set; }

        [MessageHeader]
        public Resource Resource { get; set; }

        [MessageHeader]
        public int Slot { get; set; }

        [MessageBodyMember]
        public Stream Body { get; set; }
    }
}
