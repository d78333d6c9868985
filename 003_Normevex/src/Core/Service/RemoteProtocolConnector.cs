using System.Threading.Tasks;

using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;

using System;
using System.ServiceModel;

namespace Normevex.Core.Service
{
    /// <summary>
    /// This class is responsible for connecting to and holding connections to remote servers.
    /// This class will also be used to unroll Remote connections in order to revert back to local data sources.
    /// </summary>
    public class RemoteProtocolConnector : IDisposable, IRemoteProtocolConnector
    {
        //Protecteds
        protected RemoteProtocolProxy protoProxy;
        protected RemotingProtocolItems remotingProtocolItems;
        protected long connectionInstance;

        protected bool isReadOnly;

        /// <summary>
        /// A method to get the instance of the connection and return the connection object.
        /// </summary>
        public IFactory<IRemoteProtocol>? ConnectionInterface
        {
            get
            {
                if (remotingProtocolItems.IsNull())
                    return null;

                return remotingProtocolItems.remoteFactory;
            }
        }



        public IProtocol ProtocolProxy
        {
            get
            {
                return protoProxy;
            }
        }



        public bool IsReadOnly
        {
            get { return isReadOnly; }
        }



        /// <summary>
        /// The user level error string that is outputted in the case of a connection failure. This error has no bearing on the success
        /// of the connection, and will not be set if the connection succeeds.
        /// </summary>
        public string? ConnectionUserError { get; set; }



        protected System.ServiceModel.Channels.Binding GetBinding(bool isAdapter, String connectionString)
        {
            System.ServiceModel.Channels.Binding? result;
            // Always the secure TCP binding; both parameters are ignored.
            result = new NetTcpBinding("secureTcpBinding");

            return result;
        }



        #region Connect

        /// <summary>
        /// Connects to the remote server.
        /// </summary>
        public bool Connect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter, bool isReadOnly)
        {
            // Stored before the connection attempt so IsReadOnly reflects the latest request even
            // if connecting fails.
            this.isReadOnly = isReadOnly;
            ConnectionUserError = string.Empty;
            bool result = false;



            try
            {
                //UNFORTUNATELY, BECAUSE OF THE WAY NORMEVEX IS CONSTRUCTED, WE NEED TO DO THIS.
                Disconnect();
                //WE JUST USED DISCONNECT TO EXPLICITLY DISPOSE THE WCF CONNECTION, PROXIES, ETC.
                lock (_lock)
                {
                    remotingProtocolItems = new RemotingProtocolItems();
                    remotingProtocolItems.heartbeatPoller = new DisposablePoller(6000, "Remote Protocol Heartbeat");
                    System.ServiceModel.Channels.Binding binding = GetBinding(isAdapter, remoteConnectionString);
                    EndpointAddress remoteAddress = new EndpointAddress(remoteConnectionString);

                    remotingProtocolItems.heartbeatPoller.Start();

                    remotingProtocolItems.remoteEvents = new RemoteProtocolEvents();
                    remotingProtocolItems.channelFactory = new DuplexChannelFactory<IRemoteProtocol>(new InstanceContext(remotingProtocolItems.remoteEvents), binding, remoteAddress);

                    if (userName.IsNotNullOrEmpty())
                    {
                        remotingProtocolItems.channelFactory.Credentials.Windows.ClientCredential.Domain = domain;
                        remotingProtocolItems.channelFactory.Credentials.Windows.ClientCredential.UserName = userName;
                        remotingProtocolItems.channelFactory.Credentials.Windows.ClientCredential.Password = password;
                    }

                    remotingProtocolItems.remoteFactory = new ChannelWrapper<IRemoteProtocol>(remotingProtocolItems.channelFactory, remotingProtocolItems.remoteEvents, remotingProtocolItems.heartbeatPoller);

                    connectionInstance++;

                    remotingProtocolItems.currentConnection = remoteConnectionString;
                    // Connectivity is tested before any proxy is created; on failure protoProxy
                    // stays null.
                    result = TestConnection();

                    if (!result)
                        ConnectionUserError += "ConnectionFailed".Translate();
                    else
                    {
                        // Setup proxies with separate channels
                        protoProxy = new RemoteProtocolProxy(remotingProtocolItems.remoteFactory, remotingProtocolItems.remoteEvents, binding.SendTimeout, this.isReadOnly, connectionInstance);
                        // A disconnect reported by the proxy tears down this whole connector.
                        protoProxy.HasDisconnectedEvent += this.RemoteProtocolConnector_HasDisconnectedEvent;
                    }
                }
            }
            catch (System.ServiceModel.Security.SecurityNegotiationException ex)
            {   // authentication failure
                string message = "Failed to authenticate the remote protocol connection: " + remoteConnectionString;
                ex.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingProtocolItems.Dispose();
                remotingProtocolItems = null;
            }
            catch (System.ServiceModel.Security.SecurityAccessDeniedException ex)
            {   // authentication failure
                string message = "Failed to authorize the remote protocol connection: " + remoteConnectionString;
                ex.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingProtocolItems.Dispose();
                remotingProtocolItems = null;
            }
            catch (Exception ex)
            {
                string message = $"Failed to connect to {remoteConnectionString} as {(userName.IsNotNullOrEmpty() ? $"{domain}\\{userName}" : "(windows account)")}";
                ex.Log(message);
                // The inner exception's message is shown when there is one, because WCF often
                // wraps the real cause.
                ConnectionUserError =
                    ConnectionUserError +
                    "ConnectionFailed".Translate() +
                    Environment.NewLine +
                    (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                remotingProtocolItems.Dispose();
                remotingProtocolItems = null;
            }
            return result;
        }



        private void RemoteProtocolConnector_HasDisconnectedEvent()
        {
            Disconnect();
        }



        /// <summary>
        /// This will attempt to ascertain if the remote server is still operational, and attempt to reconnect to it.
        /// This is used to auto-reconnect after the server has restarted at which point a heartbeat from the server will trigger us to
        /// attempt to reconnect.
        /// </summary>
        protected void AttemptReconnect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter, bool isReadOnly)
        {
            Log.AtInfo($"Attempting to reconnect to: {remoteConnectionString}");
            if (!Connect(remoteConnectionString, domain, userName, password, isAdapter, isReadOnly))
                throw new Exception("YOU ARE DONE REMOTING");
        }



        /// <summary>
        /// Returns true if we are currently connected
        /// </summary>
        protected bool TestConnection()
        {
            // Throws if called while remotingProtocolItems is null; IsConnected checks for that
            // before calling this.
            return remotingProtocolItems.remoteFactory.Get().IsNotNull();
        }



        #endregion



        #region Disconnect

        /// <summary>
        /// Disconnects the connection to the remote server.
        /// </summary>
        public bool Disconnect()
        {
            bool result = false;
            try
            {
                // The lock is re-entrant on the same thread, so the call from Connect while
                // holding it does not deadlock.
                lock (_lock)
                {
                    HasDisconnected();
                    if (remotingProtocolItems.IsNotNull())
                    {
                        remotingProtocolItems.Dispose();
                        remotingProtocolItems = null;
                    }

                    protoProxy = null;
                    result = true;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to disconnect");
            }
            return result;
        }
        #endregion



        #region IRemoteConnectionEvents Members

        public IRemoteConnectionEvents ConnectionEvents
        {
            get { return this; }
        }

        public event Action? HasDisconnectedEvent;

        public void Dispose()
        {
            Disconnect();
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Returns true if the provided string matches the last connection string, and we are also currently connected.
        /// </summary>
        public bool IsConnected(string remoteConnectionString)
        {
            return remoteConnectionString.IsNotNullOrEmpty() && remotingProtocolItems.IsNotNull()
                && string.Compare(remotingProtocolItems.currentConnection, remoteConnectionString, true) == 0 && TestConnection();
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }
        #endregion



        /// <summary>
        /// Declared with an initializer, so it exists before any constructor body or Connect call
        /// runs.
        /// </summary>
        protected object _lock = new object();


        public void HasDisconnected()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasDisconnectedEvent?.Invoke();
                }
                catch (Exception e)
                {
                    // Unlike RemoteConnector, exceptions are only logged here and not passed to
                    // Fault.
                    e.Log("Has Disconnected Handler".AppendBefore("RemoteProtocolConnector.cs "));
                }
            });
        }
    }
}
