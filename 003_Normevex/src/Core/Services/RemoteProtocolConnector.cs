/*
 * Manages one client connection to a remote protocol service over a WCF duplex net.tcp channel
 * with a fixed secure binding. Connect disconnects first, then under a lock builds a
 * RemotingProtocolItems with a heartbeat poller, event sink, channel factory and channel wrapper,
 * and tests it by asking the wrapper for a channel. Only a successful test creates the
 * RemoteProtocolProxy; its disconnect event is wired back to Disconnect, so a drop detected by the
 * proxy tears this connector down. Connect and Disconnect share one lock around replacing the
 * items and the proxy, and every Disconnect raises HasDisconnectedEvent on a background task.
 */
using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading.Tasks;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;


namespace Normevex.Core.Services
{
    public class RemoteProtocolConnector : IDisposable, IRemoteProtocolConnector
    {
        #region Protected protoProxy
        /// <summary>
        /// Null until a Connect whose test succeeds, and reset to null by Disconnect.
        /// </summary>
        protected IProtocol protoProxy;
        #endregion

        #region Protected Members
        protected RemotingProtocolItems remotingProtocolItems;
        #endregion

        #region Public Members

        /// <summary>
        /// Incremented on each Connect attempt that reaches the lock and passed to the new proxy,
        /// numbering successive connections.
        /// </summary>
        protected long connectionInstance;
        /// <summary>
        /// Captured at the start of Connect, before anything can fail, and forwarded to the proxy.
        /// </summary>
        protected bool isReadOnly;
        public IFactory<IRemoteProtocol> ConnectionInterface
        {
            get
            {
                return remotingProtocolItems.IsNotNull() ? remotingProtocolItems.remoteFactory : null;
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
            get
            {
                return isReadOnly;
            }
        }
        public string ConnectionUserError { get; set; }

        /// <summary>
        /// Connect to a remote connection string (i.e. http://203.0.113.10:8090/Service/RemoteService/).
        /// </summary>
        /// <param name="remoteConnectionString"></param>
        /// <param name="domain"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="isAdapter"></param>
        /// <param name="isReadOnly"></param>
        public bool Connect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter, bool isReadOnly)
        {
            // Set even when the attempt later fails, so IsReadOnly reflects the last request.
            this.isReadOnly = isReadOnly;
            ConnectionUserError = string.Empty;
            var result = false;
            try
            {
                // Called before taking the lock; the monitor is reentrant, so Disconnect taking
                // the same lock on this thread would not block either way.
                Disconnect();
                lock(_lock)
                {
                remotingProtocolItems = new RemotingProtocolItems();
                remotingProtocolItems.heartbeatPoller = new Poller(6000, "Remote Protocol Heartbeat");
                // A fixed configuration binding name, so the isAdapter argument does not change
                // the binding here.
                const string binding = "secureTcpBinding";
                var tcpBinding = new NetTcpBinding(binding);
                var epAddress = new EndpointAddress(remoteConnectionString);
                // Note :: Since Heartbeat is used to tell remote server it's alive - no HasData or HasNewEvents
                //         is required to be handled. Therefore, we need to use Protocol
                remotingProtocolItems.heartbeatPoller.Start();
                // A new sink for each connection becomes the duplex callback instance; per the
                // note above, this connection needs no data or new-event handling.
                remotingProtocolItems.remoteEvents = new RemoteProtocolEvents();
                remotingProtocolItems.channelFactory = new DuplexChannelFactory<IRemoteProtocol>(new InstanceContext(remotingProtocolItems.remoteEvents), tcpBinding, epAddress);
                if (userName.IsNotNullOrEmpty())
                {
                    remotingProtocolItems.channelFactory.Credentials.Windows.ClientCredential.Domain = domain;
                    remotingProtocolItems.channelFactory.Credentials.Windows.ClientCredential.UserName = userName;
                    remotingProtocolItems.channelFactory.Credentials.Windows.ClientCredential.Password = password;
                }
                // The wrapper owns the channel factory, the sink and the poller together, and
                // TestConnection reads from it.
                remotingProtocolItems.remoteFactory = new Wcf.ChannelWrapper<IRemoteProtocol>(remotingProtocolItems.channelFactory, remotingProtocolItems.remoteEvents, remotingProtocolItems.heartbeatPoller,"");
                connectionInstance++;
                remotingProtocolItems.currentConnection = remoteConnectionString;

                // Succeeds when the wrapper can hand out a channel; exceptions raised while
                // obtaining it fall into the catch blocks below.
                result = TestConnection();
                if (!result)
                {
                    ConnectionUserError += "ConnectionFailed".Translate();
                } else {

                    // The binding's send timeout and the read-only flag travel with the proxy, so
                    // they are fixed for this connection's lifetime.
                    var proxy = new RemoteProtocolProxy(remotingProtocolItems.remoteFactory, remotingProtocolItems.remoteEvents, tcpBinding.SendTimeout, this.isReadOnly, connectionInstance);
                    protoProxy = proxy;
                    ((IRemoteConnectionEvents)proxy).HasDisconnectedEvent += RemoteProtocolConnector_HasDisconnectedEvent;
                }
                }
            }
            catch (System.ServiceModel.Security.SecurityNegotiationException e)
            {
                var message = "Failed to authenticate the remote protocol connection: " + remoteConnectionString;
                e.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                // Clearing the field after Dispose keeps IsConnected and ConnectionInterface
                // reporting no connection.
                remotingProtocolItems.Dispose();
                remotingProtocolItems = null;
            }
            catch (System.ServiceModel.Security.SecurityAccessDeniedException e)
            {
                var message = "Failed to authorize the remote protocol connection: " + remoteConnectionString;
                e.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingProtocolItems.Dispose();
                remotingProtocolItems = null;
            }
            catch (Exception e)
            {
                string message = "Failed to connect to " + remoteConnectionString + " as " + (userName.IsNotNullOrEmpty() ? domain + "\\" + userName : "(windows account)");
                e.Log(message);
                // Shows the inner exception's message when there is one, since the outer exception
                // may only wrap it.
                ConnectionUserError += "ConnectionFailed".Translate() + Environment.NewLine + (e.InnerException == null ? e.Message : e.InnerException.Message);
                remotingProtocolItems.Dispose();
                remotingProtocolItems = null;
            }
            return result;
        }

        /// <summary>
        /// Invoked through the proxy's disconnect event and fully disconnects this connector, which
        /// then raises its own HasDisconnectedEvent.
        /// </summary>
        private void RemoteProtocolConnector_HasDisconnectedEvent()
        {
            Disconnect();
        }

        /// <summary>
        /// Attempts to reconnect. If fails, throws an Exception
        /// </summary>
        /// <param name="remoteConnectionString"></param>
        /// <param name="domain"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="isAdapter"></param>
        /// <param name="isReadOnly"></param>
        /// <exception cref="Exception"></exception>
        protected void AttemptReconnect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter, bool isReadOnly)
        {
            // A false result from Connect becomes an exception, so callers only see success or a
            // throw.
            Log.AtInfo("Attempting to reconnect to: " + remoteConnectionString);
            if(!Connect(remoteConnectionString, domain, userName, password, isAdapter, isReadOnly))
                throw new Exception("YOU ARE DONE REMOTING");
        }
        #endregion

        #region Connection Testing

        /// <summary>
        /// Test the connection state
        /// </summary>
        /// <returns></returns>
        protected bool TestConnection()
        {
            // Assumes remotingProtocolItems is set; IsConnected checks for null before reaching
            // this call.
            return remotingProtocolItems.remoteFactory.Get() != null;
        }

        #endregion

        #region Public/Private Operations (Methods)

        #region IRemoteProtocol
        /// <summary>
        /// Disconnect the connection
        /// </summary>
        /// <returns>True if connection disconnected, False if not</returns>
        public bool Disconnect()
        {
            var result = default(bool);
            try
            {
                lock(_lock)
                {
                // Raised on a background task, so subscribers may run after or during the teardown
                // below and never block it.
                HasDisconnected();
                if (remotingProtocolItems.IsNotNull())
                {
                    remotingProtocolItems.Dispose();
                    remotingProtocolItems = null;
                }
                protoProxy = null;
                // Reaching this point always yields true; only an exception from the steps above
                // leaves the default false.
                result = true;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to disconnect");
            }
            return result;
        }

        public IRemoteConnectionEvents ConnectionEvents
        {
            get
            {
                // The connector itself serves as the source of connection events.
                return this;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        public void HeartBeat()
        {
            // The heartbeat is driven by the poller inside the channel wrapper, not by calls to
            // this method.
            throw new NotSupportedException();
        }

        public bool IsConnected(string remoteConnectionString)
        {
            // True only for a non-empty string matching the current one ignoring case, with a
            // channel still obtainable from the wrapper.
            var isConnected = remoteConnectionString.IsNotNullOrEmpty()
                                && remotingProtocolItems.IsNotNull()
                                && String.Compare(remotingProtocolItems.currentConnection, remoteConnectionString, true) == 0
                                && TestConnection();
            return isConnected;
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        #region IClientEvents
        public event Action HasDisconnectedEvent;

        public void HasDisconnected()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if(HasDisconnectedEvent != null)
                        HasDisconnectedEvent();
                }
                catch (Exception e)
                {
                    // Handler failures are only logged here and go no further than the background
                    // task.
                    e.Log("Has Disconnected Handler".AppendBefore("RemoteProtocolConnector.cs "));
                }
            });
        }

        #endregion
        #endregion

        #endregion

        /// <summary>
        /// Guards replacement of remotingProtocolItems and protoProxy in Connect and Disconnect.
        /// </summary>
        protected object _lock = new object();
    }
}
