/*
 * Remote connector over IRemoteDataServer that exposes three proxies: data retrieval, data writing
 * and administration.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Service;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    public interface IRemoteConnector : IBaseRemoteConnector<IRemoteDataServer>
    { 
        IBufferedDataRetrieval DataProxy { get; }
        IBufferedDataWriter WriterProxy { get; }
        IRemoteAdministration AdminProxy { get; }

    }
}
