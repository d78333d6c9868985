namespace Normevex.Client.CMS.Services
{
    using System;
    using Normevex.Core.CommunicationDevice;
    using Normevex.Core.Interfaces;

    /// <summary>
    /// The connection service over one remote connector: connects, checks and disconnects it,
    /// hands out the factory of its remote service and tells the registered client when the
    /// connector loses its connection.
    /// </summary>
    public class RemoteConnectionService : IRemoteConnectionService
    {
        private readonly IBaseRemoteConnector<IService> connector;
        private readonly Func<IRemoteConnectionServiceEvents> getCallback;
        private IRemoteConnectionServiceEvents callback;

        public RemoteConnectionService(IBaseRemoteConnector<IService> connector, Func<IRemoteConnectionServiceEvents> getCallback)
        {
            this.connector = connector;
            this.getCallback = getCallback;
            connector.HasDisconnectedEvent += () => callback?.RemoteDisconnected();
        }

        /// <summary>
        /// Called by a client over WCF: its callback channel is kept for the disconnect notice.
        /// </summary>
        public void Register()
        {
            callback = getCallback();
        }

        public void HeartBeat() { }

        public IFactory<IService> GetFactory() => connector.ConnectionInterface;

        public bool Connect(string connectionString, string domain, string userName, string password, bool isReadOnly)
        {
            return connector.Connect(connectionString, domain, userName, password, false, isReadOnly);
        }

        public bool GetIsReadOnly() => connector.IsReadOnly;

        public bool IsConnected(string connectionString) => connector.IsConnected(connectionString);

        public bool Disconnect() => connector.Disconnect();

        public string GetConnectionUserError() => connector.ConnectionUserError;
    }
}
