using System.Collections.Generic;
using System.IO;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using System.Collections;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Message is independant of transport mechanism
    /// </summary>
    public class ProtocolMessage
    {
        public PacketHeader Header { get; set; }
        public IList<Record> Body { get; set; }

        public static ProtocolMessage Build(Stream stream)
        {
            ProtocolMessage pm = new ProtocolMessage();
            // The first 8 bytes are transport framing; the protocol header starts at offset 8 and
            // the records follow it to the end of the stream.
            stream.Position = 8; // skip the framing at the start of the packet and go straight to the protocol header
            pm.Header = HandShakingProtocol.ParseHeader(stream);
            pm.Body = stream.ToObjects<Record>();
            return pm;
        }
    }

}
