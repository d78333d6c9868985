/*
 * Declares a connection to a remote service of type T; T is covariant, so a connector of a derived
 * service fits where a base one is expected. It also carries the remote and client event
 * contracts.
 */
using Normevex.Core.Service;
using System;

namespace Normevex.Core.Interfaces
{
    public interface IBaseRemoteConnector<out T> : IRemoteConnectionEvents, IClientEvents where T : IService 
    {
        bool IsReadOnly { get; }
        bool IsConnected(string remoteConnectionString);
        bool Connect(string remoteConnectionString, string domain, string userName, string securePassword, bool isAdapter = false, bool isReadOnly = false);
        bool Disconnect();
        String ConnectionUserError { set; get; }
        IFactory<T> ConnectionInterface { get; }
    }
}
