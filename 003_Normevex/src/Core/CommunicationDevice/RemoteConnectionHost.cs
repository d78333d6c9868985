using System.ServiceModel;
using System.Windows;
using Autofac;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;


namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// This contract provides remote connections to a host machine and provides a factory for WCF services exposed by the remote host.
    /// </summary>
    [ServiceContract( CallbackContract = typeof( IRemoteConnectionServiceEvents ) )]
    [KnownAssembly("Normevex.Core.CommunicationDevice.IRemoteConnectionService")]
    public interface IRemoteConnectionService : IService
    {
         /// <summary>
        /// Retrieve factory for getting port configuration information.
        /// </summary>
        /// <returns>The factory which generates services implementing the IService interface.</returns>
        [OperationContract]
        IFactory<IService> GetFactory();

        /// <summary>
        /// Attempt to connect to a specified remote host.
        /// </summary>
        /// <param name="connectionString">The connection string of the remote host to connect to.</param>
        /// <returns>Returns true if connected successfully, otherwise returns false.</returns>        
        [OperationContract]
        bool Connect( string connectionString, string domain, string userName, string password, bool isReadOnly);


        /// <summary>
        /// Retrieve access rights for remote connections to a host.
        /// </summary>
        /// <returns>Returns true if connection has readonly rights, otherwise returns false.</returns>
        [OperationContract]
        bool GetIsReadOnly();

        /// <summary>
        /// Determine if the host is connected to a remote device.
        /// </summary>
        /// <param name="connectionString">The connection string identifying the host remote device connection.</param>
        /// <returns>Returns true if connected, otherwise returns false.</returns>
        [OperationContract]
        bool IsConnected( string connectionString );

        /// <summary>
        /// Disconnect the host from the remote connection.
        /// </summary>
        /// <returns>Returns true if disconnected successfully, otherwise returns false.</returns>
        [OperationContract]
        bool Disconnect();

        /// <summary>
        /// Retrieve a user readable explanation as to why a connection was not allowed.
        /// </summary>
        /// <returns>Returns a user readable string explaning connection failure.</returns>
        [OperationContract]
        string GetConnectionUserError();
    }

    /// <summary>
    /// Callback contract through which the host tells a client it has been disconnected.
    /// </summary>
    public interface IRemoteConnectionServiceEvents : IClientEvents
    {
        /// <summary>
        /// The event raised when a client is forced to disconnect.
        /// </summary>
        [OperationContract]
        void RemoteDisconnected();
    }
}
