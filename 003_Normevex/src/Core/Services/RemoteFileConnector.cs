/*
 * Manages one client connection to a remote file-transfer service over a WCF duplex net.tcp
 * channel. Connect tears down any earlier connection, builds a fresh RemotingFileTransferItems,
 * starts a heartbeat poller, opens the channel factory with optional Windows credentials, wraps it
 * in a proxy and probes it with a test call. Data and new-event callbacks from the server arrive
 * on the items' remoteEvents object and are re-raised to this class's subscribers on thread-pool
 * tasks. Disconnect and Dispose release the items and clear the proxy, and each Disconnect,
 * including the one at the start of every Connect, raises HasDisconnectedEvent.
 */
using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading.Tasks;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;

namespace Normevex.Core.Services
{
    public class RemoteFileConnector : IDisposable, IRemoteFileTransferConnector
    {
        #region Protected Members

        /// <summary>
        /// Set by Connect and cleared by Disconnect; TestConnection uses it as the probe target, so
        /// it must be assigned before the test call.
        /// </summary>
        protected IBulkFileDataRetrieval fileTransferProxy;
        /// <summary>
        /// Incremented on each Connect attempt and handed to the new proxy, so successive
        /// connections get 1, 2, 3 and so on over this object's life.
        /// </summary>
        protected long connectionInstance;
        /// <summary>
        /// Holds everything for the current connection; null before the first Connect and after
        /// Disconnect.
        /// </summary>
        protected RemotingFileTransferItems remotingItems;

        #endregion

        public string Password {
            get {
                string password = string.Empty;
                // Walks the whole credential chain so that an unconnected object, or a factory
                // without Windows credentials, yields an empty string rather than throwing.
                if (remotingItems.IsNotNull() && remotingItems.channelFactory.IsNotNull() && remotingItems.channelFactory.Credentials.IsNotNull() && remotingItems.channelFactory.Credentials.Windows.IsNotNull() && remotingItems.channelFactory.Credentials.Windows.ClientCredential.IsNotNull())
                    password = remotingItems.channelFactory.Credentials.Windows.ClientCredential.Password;
                return password;
            }
        }
        public bool IsReadOnly { get { return false; } }

        public int MaxEvents { get; set; }

        public RemoteFileConnector()
        {
            // Defaults to no practical limit until a caller sets a smaller value.
            MaxEvents = int.MaxValue;
        }

        public IBulkFileDataRetrieval FileTransferProxy { get { return fileTransferProxy; } }

        public IFactory<IRemoteFileTransfer> ConnectionInterface
        {
            get
            {
                return remotingItems.IsNotNull() ? remotingItems.remoteFactory : null;
            }
        }

        /// <summary>
        /// Disconnect from the remote proxy connection
        /// </summary>
        /// <returns>True if disconnected, False if not. (This should be True - regardless)</returns>
        public bool Disconnect()
        {
            var result = false;
            try
            {
                // Raised first and on a background task, so subscribers are notified even when no
                // connection exists and may run after the teardown below.
                HasDisconnected();
                if (remotingItems.IsNotNull())
                {
                    remotingItems.remoteEvents.HasDataEvent -= myData => HasData(myData); 
                    remotingItems.remoteEvents.HasNewEventsEvent -= myEvents => HasNewEvents(myEvents); 
                    // Disposes the poller, the channel wrapper and the channel factory held by the
                    // items before the reference is dropped.
                    remotingItems.Dispose();
                    remotingItems = null;
                }
                fileTransferProxy = null;
                result = true;
            }
            catch (Exception e)
            {
                // Failures are only logged, so the method then returns false instead of throwing.
                e.Log("Failed to disconnect");
            }
            return result;
        }

        /// <summary>
        /// Is this connection still connected
        /// </summary>
        /// <param name="remoteConnectionString"></param>
        /// <returns>True - indicates that remote connection is still alive, False if not</returns>
        public bool IsConnected(string remoteConnectionString)
        {
            // True only when the given string matches the current one ignoring case and a live
            // test call succeeds; an empty argument or no current connection short-circuits to
            // false before any network call.
            var dataRetrieval = remoteConnectionString.IsNotNullOrEmpty()
                                && remotingItems.IsNotNull()
                                && String.Compare(remotingItems.currentConnection, remoteConnectionString, true) == 0 && TestConnection();
            return dataRetrieval;
        }

        protected bool TestConnection()
        {
            // The probe asks for the Folder count with an empty Guid over the full date range, and
            // counts the connection as healthy only when the server answers 0; any exception from
            // the call propagates to the caller.
            return fileTransferProxy.IsNotNull()
                && 0 == fileTransferProxy.GetBulkFileCount(CrashFileTypes.Folder,Guid.Empty, DateTime.MinValue, DateTime.MaxValue);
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
        public bool Connect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter = false, bool isReadOnly = false)
        {
            // Cleared per attempt because the catch blocks below append to it.
            ConnectionUserError = string.Empty;
            var result = false;
            try
            {
                // Releases any previous connection first, which also raises HasDisconnectedEvent
                // before the new one is built.
                Disconnect();
                remotingItems = new RemotingFileTransferItems();
                // The poller gets 6000 and a label; it is started before the channel wrapper that
                // receives it is created.
                remotingItems.heartbeatPoller = new Poller(6000, "Remote File Heartbeat");
                // Names a binding section in the application configuration; adapter connections
                // and other connections read different settings.
                var binding = isAdapter ? "adptLargeMsgBinding" : "cmsLargeMsgBinding";
                var tcpBinding = new NetTcpBinding(binding);
                var epAddress = new EndpointAddress(remoteConnectionString);
                
                // Wired before the channel factory is created, because remoteEvents is the
                // callback instance the server calls into.
                remotingItems.remoteEvents.HasDataEvent += myData => HasData(myData); 
                remotingItems.remoteEvents.HasNewEventsEvent += myEvents => HasNewEvents(myEvents);
                remotingItems.heartbeatPoller.Start();
                remotingItems.channelFactory = new DuplexChannelFactory<IRemoteFileTransfer>(new InstanceContext(remotingItems.remoteEvents), tcpBinding, epAddress);
                // Without a user name no credentials are set, so the channel uses the current
                // Windows account, as the failure message below reports.
                if (userName.IsNotNullOrEmpty())
                {
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.Domain = domain;
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.UserName = userName;
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.Password = password;
                }
                remotingItems.remoteFactory = new Wcf.ChannelWrapper<IRemoteFileTransfer>(remotingItems.channelFactory, remotingItems.remoteEvents, remotingItems.heartbeatPoller,"");
                connectionInstance++;
                var proxy = new RemoteFileTransferProxy(remotingItems.remoteFactory, connectionInstance);
                // Assigned before TestConnection, which probes through this field.
                fileTransferProxy = proxy;
                    
                // Recorded so IsConnected can later match a caller's string against it.
                remotingItems.currentConnection = remoteConnectionString;

                // An exception thrown here by the probe is handled by the catch blocks below
                // rather than returning false.
                result = TestConnection();
                if(!result)
                {
                    ConnectionUserError += "ConnectionFailed".Translate();
                }
            }
            catch (System.ServiceModel.Security.SecurityNegotiationException e)
            {
                var message = "Failed to authenticate the remote connection: " + remoteConnectionString;
                e.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                // Items are disposed but the field still refers to them; the next Connect or
                // Disconnect replaces or clears it.
                remotingItems.Dispose();
            }
            catch (System.ServiceModel.Security.SecurityAccessDeniedException e)
            {
                var message = "Failed to authorize the remote connection: " + remoteConnectionString;
                e.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingItems.Dispose();
            }
            catch (Exception e)
            {
                string message = "Failed to connect to " + remoteConnectionString + " as " + (userName.IsNotNullOrEmpty() ? domain + "\\" + userName : "(windows account)");
                e.Log(message);
                ConnectionUserError += "ConnectionFailed".Translate() + Environment.NewLine + e.Message;
                remotingItems.Dispose();
            }
            return result;
        }

        #region Connection Checking
        /// <summary>
        /// Sends one ICMP echo and returns true only on Success; a PingException is swallowed and
        /// reported as false.
        /// </summary>
        private static bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            var pinger = new Ping();
            try
            {
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException) { }
            return pingable;
        }

        private static string GetIPFromConnectionString(string connectionString)
        {
            var address = connectionString.Split('/')[2];
            return address.Split(':')[0];
        }

        /// <summary>
        /// Attempt to reconnect
        /// </summary>
        /// <param name="remoteConnectionString"></param>
        /// <param name="domain"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="isAdapter"></param>
        /// <exception cref="Exception"></exception>
        private void AttemptReconnect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter)
        {
            Log.AtInfo("Attempting to reconnect to: " + remoteConnectionString);
            // Turns a false result from Connect into an exception, so callers only see success or
            // a throw.
            if(!Connect(remoteConnectionString, domain, userName, password, isAdapter))
                throw new Exception("YOU ARE DONE REMOTING");
        }

        #endregion



        #region IClientEvents - Fires off events back to clients
        
        public event Action<RemoteHasData> HasDataEvent;

        public event Action<RemoteDataResponse> HasNewEventsEvent;

        public event Action HasDisconnectedEvent;

        public void HasData(RemoteHasData hasData)
        {
            // Handlers run on a thread-pool task, so the server callback returns without waiting
            // for them and handler order relative to later callbacks is not guaranteed.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if(HasDataEvent != null)
                        HasDataEvent(hasData);
                }
                catch (Exception e)
                {
                    e.Log("Has Data Handler".AppendBefore("RemoteEvents.cs "));
                    // After logging, the exception is handed to the Fault extension with these two
                    // type arguments inside the task, so nothing reaches the callback thread
                    // directly.
                    e.Fault<Exception, InvalidOperationException>();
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
                                                  HasNewEventsEvent(hasNewEvents);
                                          }
                                          catch (Exception e)
                                          {
                                              e.Log("Has New Events Handler".AppendBefore("RemoteEvents.cs "));
                                              e.Fault<Exception, InvalidOperationException>();
                                          }
                                      });
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
            // The heartbeat is driven by the poller passed to the channel wrapper, not by calls to
            // this method.
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            // Disposal is the same as Disconnect, so it also raises HasDisconnectedEvent.
            Disconnect();
        }

        public void HasDisconnected()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (HasDisconnectedEvent != null)
                        HasDisconnectedEvent();
                }
                catch (Exception e)
                {
                    e.Log("Has disconnected Handler".AppendBefore("RemoteFileConnector.cs "));
                    e.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        #endregion
    }
}
