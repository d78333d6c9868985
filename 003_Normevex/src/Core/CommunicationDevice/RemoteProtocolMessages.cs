using System;
using System.IO;
using System.ServiceModel;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Reply of a remote protocol Get or Set: the data read, if any, and the configuration
    /// sequence number the device reported.
    /// </summary>
    [MessageContract]
    public class RemoteProtocolResponse
    {
        /// <summary>
        /// Parameterless constructor for message serialization.
        /// </summary>
        public RemoteProtocolResponse()
        {
        }

        [MessageHeader]
        public uint ConfigSequenceNumber { get; set; }

        [MessageBodyMember]
        public Stream Stream { get; set; }
    }

    /// <summary>
    /// Request to read a resource from a slot; the stream carries the serialized argument records.
    /// </summary>
    [MessageContract]
    public class RemoteProtocolGetRequest
    {
        public RemoteProtocolGetRequest()
        {
        }

        [MessageHeader]
        public Resource Resource { get; set; }

        [MessageHeader]
        public int Slot { get; set; }

        [MessageBodyMember]
        public Stream Stream { get; set; }

        public static RemoteProtocolGetRequest Encode(Stream stream, int slot, Resource resource)
        {
            return new RemoteProtocolGetRequest
            {
                Stream = stream ?? new MemoryStream(),
                Slot = slot,
                Resource = resource
            };
        }
    }

    /// <summary>
    /// Request to write a stream to a resource of a slot; the message id ties progress events and
    /// cancels to this write.
    /// </summary>
    [MessageContract]
    public class RemoteProtocolSetRequest
    {
        public RemoteProtocolSetRequest()
        {
        }

        [MessageHeader]
        public Resource Resource { get; set; }

        [MessageHeader]
        public int Slot { get; set; }

        [MessageHeader]
        public Guid MessageId { get; set; }

        [MessageBodyMember]
        public Stream Stream { get; set; }

        public static RemoteProtocolSetRequest Encode(Stream stream, int slot, Resource resource, Guid messageId)
        {
            return new RemoteProtocolSetRequest
            {
                Stream = stream ?? new MemoryStream(),
                Slot = slot,
                Resource = resource,
                MessageId = messageId
            };
        }
    }

    /// <summary>
    /// Request to cancel the message in flight with the given id.
    /// </summary>
    [MessageContract]
    public class RemoteProtocolCancelRequest
    {
        public RemoteProtocolCancelRequest()
        {
        }

        [MessageHeader]
        public Guid MessageId { get; set; }
    }
}
