/*
 * Connect and disconnect operations, each keyed by a Guid id.
 */
using System;

namespace Normevex.Core.CommunicationDevice
{
    public interface IConnectable
    {
        void Disconnect( Guid id );
        void Connect( Guid id  );
        
    }
}
