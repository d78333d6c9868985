using System;
using System.IO;
using System.ServiceModel;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Streamed WCF message that writes a body to a resource of one device; the headers name the
    /// device, the resource, the target slot and the message, so progress and cancel can find it.
    /// </summary>
    [MessageContract]
    public class Set : IDisposable
    {
        [MessageHeader]
        public Guid DeviceId { get; set; }

        [MessageHeader]
        public Guid MessageId { get; set; }

        [MessageHeader]
        public Resource Resource { get; set; }

        [MessageHeader]
        public int Slot { get; set; }

        [MessageBodyMember]
        public Stream Body { get; set; }

        public void Dispose()
        {
            if (Body != null)
            {
                Body.Dispose();
                Body = null;
            }
        }
    }
}
