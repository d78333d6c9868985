/*
 * Adds proxies for buffered reading, buffered writing and remote administration to a base remote
 * connector with connection events.
 */
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    public interface IRemoteConnector : IBaseRemoteConnector<IRemoteDataServer>, IRemoteConnectionEvents
    {
        IBufferedDataRetrieval DataProxy { get; }
        IBufferedDataWriter WriterProxy { get; }
        IRemoteAdministration AdminProxy { get; }
    }
}
