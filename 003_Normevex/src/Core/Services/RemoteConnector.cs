/*
 * Manages one WCF duplex connection to a remote data server and exposes reader, writer and admin
 * proxies over it. Connect first tears down any previous connection through Disconnect. It then
 * builds a RemotingItems bundle holding a started heartbeat poller, a DuplexChannelFactory whose
 * callback context is the bundle's RemoteEvents, and a ChannelWrapper shared by the three proxies.
 * A connection counts as up only while the admin proxy reports connected. Data, new-event and
 * disconnect notifications are re-raised on Task.Factory tasks, and handler exceptions are logged
 * there rather than reaching the caller.
 */
using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Service;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Sys;

namespace Normevex.Core.Services
{
    /// <summary>
    /// Holds the disposable pieces of one connection so Disconnect can release them together; its
    /// own callback methods have empty bodies.
    /// </summary>
    public class RemotingItems : IRemoteEvents, IClientEvents, IDisposable
    {
        public RemotingItems()
        {
            // In Connect this RemoteEvents instance becomes the duplex callback target, so server
            // callbacks land there and not in this class.
            remoteEvents = new RemoteEvents();
        }

        public IPoller heartbeatPoller { get; set; }
        public string currentConnection { get; set; }
        public IFactory<IRemoteDataServer> remoteFactory { get; set; }
        public DuplexChannelFactory<IRemoteDataServer> channelFactory { get; set; }
        public IRemoteEvents remoteEvents { get; private set; }

        #region IDisposable Members

        /// <summary>
        /// Releases the poller, the connection name, the wrapper and then the channel factory,
        /// nulling each so a second call skips them. Abort closes the factory at once without a
        /// graceful close, and a logged exception part way leaves the later items in place.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (heartbeatPoller.IsNotNull())
                {
                    heartbeatPoller.Dispose();
                    heartbeatPoller = null;
                }

                currentConnection = String.Empty;

                if (remoteFactory.IsNotNull())
                {
                    remoteFactory.Dispose();
                    remoteFactory = null;
                }

                if (channelFactory.IsNotNull())
                {
                    channelFactory.Abort();
                    channelFactory = null;
                }
            }
            catch (Exception e)
            {
               e.Log("Failed to dispose of remote items"); 
            }
        }

        #endregion Members

        public event Action<RemoteHasData> HasDataEvent;
        public event Action<RemoteDataResponse> HasNewEventsEvent;

        public void HasData(RemoteHasData hasData)
        {
        }

        public void HasNewEvents(RemoteDataResponse hasNewEvents)
        {
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
        }
    }

    public class RemoteConnector : IDisposable, IRemoteConnector
    {
        protected IBufferedDataRetrieval dataProxy;
        protected IBufferedDataWriter writerProxy;
        protected IRemoteAdministration adminProxy;
        protected long connectionInstance;
        protected RemotingItems remotingItems;

        /// <summary>
        /// Reads back the password set in Connect by walking the channel factory's Windows
        /// credential chain; any missing link, or no connection, yields an empty string.
        /// </summary>
        public string Password
        {
            get
            {
                var retValue = string.Empty;
                if (remotingItems.IsNotNull() && remotingItems.channelFactory.IsNotNull() &&
                    remotingItems.channelFactory.Credentials.IsNotNull() &&
                    remotingItems.channelFactory.Credentials.Windows.IsNotNull() &&
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.IsNotNull())
                {
                    retValue = remotingItems.channelFactory.Credentials.Windows.ClientCredential.Password;
                }
                return retValue;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IBufferedDataWriter WriterProxy
        {
            get { return writerProxy; }
        }

        public IBufferedDataRetrieval DataProxy
        {
            get { return dataProxy; }
        }

        public IRemoteAdministration AdminProxy
        {
            get { return adminProxy; }
        }

        public IFactory<IRemoteDataServer> ConnectionInterface
        {
            get { return remotingItems.IsNotNull() ? remotingItems.remoteFactory : null; }
        }

        public int MaxEvents { get; set; }

        public RemoteConnector()
        {
            MaxEvents = int.MaxValue;
        }

        /// <summary>
        /// HasDisconnectedEvent is queued before anything else, even when nothing is connected, so
        /// handlers may run before or after the teardown. The method returns false only if the
        /// teardown throws.
        /// </summary>
        public bool Disconnect()
        {
            var retVal = false;
            try
            {
                HasDisconnected();
                if (remotingItems.IsNotNull())
                {
                    remotingItems.remoteEvents.HasDataEvent -= myData => HasData(myData);
                    remotingItems.remoteEvents.HasNewEventsEvent -= myEvents => HasNewEvents(myEvents);
                    remotingItems.Dispose();
                    remotingItems = null;
                }

                dataProxy = null;
                writerProxy = null;
                adminProxy = null;

                retVal = true;
            }
            catch (Exception e)
            {
                e.Log("Failed to disconnect");
            }
            return retVal;
        }

        public bool IsConnected(string remoteConnectionString)
        {
            return remoteConnectionString.IsNotNullOrEmpty() && remotingItems.IsNotNull() &&
                   String.Compare(remotingItems.currentConnection, remoteConnectionString, true) == 0 && TestConnection();
        }

        protected bool TestConnection()
        {
            // Returns false when no admin proxy exists, as after Disconnect or before the first
            // Connect.
            return adminProxy.IsNotNull() && adminProxy.IsConnected();
        }

        public string ConnectionUserError { get; set; }

        /// <summary>
        /// Connection failures are caught and reported by returning false with a translated message
        /// in ConnectionUserError, which is cleared on entry. Because Disconnect runs first, a
        /// failed call also drops the previous connection.
        /// </summary>
        public bool Connect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter = false, bool isReadOnly = false)
        {
            var retVal = false;
            ConnectionUserError = String.Empty;

            try
            {
                Disconnect();

                remotingItems = new RemotingItems();
                remotingItems.heartbeatPoller = new Poller(6000, "Remote Heartbeat");
                // NetTcpBinding loads the named binding section from the application config, so a
                // missing name throws and lands in the general catch.
                var bindName = isAdapter ? "tcpBinding" : "secureTcpBinding";
                var binding = new NetTcpBinding(bindName);
                var endpointAddress = new EndpointAddress(remoteConnectionString);

                // These handlers forward callbacks received by the bundle's RemoteEvents into this
                // connector's own events.
                remotingItems.remoteEvents.HasDataEvent += myData => HasData(myData);
                remotingItems.remoteEvents.HasNewEventsEvent += myEvents => HasNewEvents(myEvents);

                remotingItems.heartbeatPoller.Start();
                remotingItems.channelFactory = new DuplexChannelFactory<IRemoteDataServer>(new InstanceContext(remotingItems.remoteEvents), binding, endpointAddress);

                // Without a user name the factory keeps its default Windows credentials, which the
                // failure log reports as "(windows account)".
                if (userName.IsNotNullOrEmpty())
                {
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.Domain = domain;
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.UserName = userName;
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.Password = password;
                }

                remotingItems.remoteFactory = new ChannelWrapper<IRemoteDataServer>(remotingItems.channelFactory, remotingItems.remoteEvents, remotingItems.heartbeatPoller);

                // Every attempt that gets this far takes a new number, so the second such call
                // gives 2, and the three proxies are built with it.
                connectionInstance++;

                dataProxy = new RemoteReaderProxy(remotingItems.remoteFactory, connectionInstance);
                writerProxy = new RemoteWriterProxy(remotingItems.remoteFactory, connectionInstance);
                adminProxy = new RemoteAdminProxy(remotingItems.remoteFactory, connectionInstance);
                remotingItems.currentConnection = remoteConnectionString;

                // On false the proxies and bundle stay in place, and ConnectionFailed is reported.
                retVal = TestConnection();

                if (!retVal)
                {
                    ConnectionUserError += "ConnectionFailed".Translate();
                }
            }
            catch (SecurityNegotiationException e)
            {
                // Authentication and authorization failures both report ConnectionUnauthorized;
                // the bundle is disposed but the field keeps referring to it until the next
                // Disconnect.
                var msg = "Failed to authenticate the remote connection: " + remoteConnectionString;
                e.Log(msg);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingItems.Dispose();
            }
            catch (SecurityAccessDeniedException e)
            {
                var msg = "Failed to authorize the remote connection: " + remoteConnectionString;
                e.Log(msg);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingItems.Dispose();
            }
            catch (Exception e)
            {
                var msg = "Failed to connect to " + remoteConnectionString +
                          " as " + (userName.IsNotNullOrEmpty() ? domain + "\\" + userName : "(windows account)");
                e.Log(msg);
                ConnectionUserError += "ConnectionFailed".Translate() + Environment.NewLine + e.Message;
                remotingItems.Dispose();
            }
            return retVal;
        }

        /// <summary>
        /// Returns true only for IPStatus.Success; a PingException yields false.
        /// </summary>
        private static bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = new Ping();
            try
            {
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            return pingable;
        }

        private static string GetIPFromConnectionString(string connectionString)
        {
            var serverIPAndPort = connectionString.Split(new[] { '/' })[2];
            return serverIPAndPort.Split(new[] { ':' })[0];
        }

        /// <summary>
        /// Connect reports failure by returning false, and this method turns that result into an
        /// exception.
        /// </summary>
        private void AttemptReconnect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter)
        {
            Log.AtInfo("Attempting to reconnect to: " + remoteConnectionString);
            if (!Connect(remoteConnectionString, domain, userName, password, isAdapter))
            {
                throw new Exception("YOU ARE DONE REMOTING");
            }
        }

        #region IBaseRemoteConnector<IRemoteDataServer> Implementation

        public event Action<RemoteHasData> HasDataEvent;
        public event Action<RemoteDataResponse> HasNewEventsEvent;
        public event Action HasDisconnectedEvent;

        /// <summary>
        /// Runs HasDataEvent on a new task, so the callback returns without waiting for handlers;
        /// handler exceptions are logged and passed to PreconditionExtensions.Fault inside that
        /// task.
        /// </summary>
        public void HasData(RemoteHasData hasData)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (HasDataEvent != null)
                    {
                        HasDataEvent(hasData);
                    }
                }
                catch (Exception ex)
                {
                    Extensions.CoreExtensions.Log(ex, "Has Data Handler".AppendBefore("RemoteEvents.cs "));

                    Extensions.PreconditionExtensions.Fault<Exception, InvalidOperationException>(
                        ex);
                }
            });
        }

        public void HasNewEvents(RemoteDataResponse hasNewEvents)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (HasNewEventsEvent != null)
                    {
                        HasNewEventsEvent(hasNewEvents);
                    }
                }
                catch (Exception ex)
                {
                    Extensions.CoreExtensions.Log(ex, "Has New Events Handler".AppendBefore("RemoteEvents.cs "));

                    Extensions.PreconditionExtensions.Fault<Exception, InvalidOperationException>(
                        ex);
                }
            });
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Disposing is the same as Disconnect, including the disconnect notification.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Raised from Disconnect, and therefore also at the start of every Connect.
        /// </summary>
        public void HasDisconnected()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (HasDisconnectedEvent != null)
                    {
                        HasDisconnectedEvent();
                    }
                }
                catch (Exception ex)
                {
                    Extensions.CoreExtensions.Log(ex, "Has Disconnected Handler".AppendBefore("RemoteConnector.cs "));

                    Extensions.PreconditionExtensions.Fault<Exception, InvalidOperationException>(
                        ex);
                }
            });
        }

        #endregion
    }
}
