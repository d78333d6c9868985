/*
 * Remote connector over IRemoteProtocol that exposes the remote side through ProtocolProxy as an
 * IProtocol.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Service;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    public interface IRemoteProtocolConnector : IBaseRemoteConnector<IRemoteProtocol>
    { 
        IProtocol ProtocolProxy { get; }
    }
}
