using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Cache;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;

using System;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;

namespace Normevex.Core.Service
{
    /// <summary>
    /// This class is responsible for connecting to and holding connections to remote servers.
    /// This class will also be used to unroll Remote connections in order to revert back to local data sources.
    /// </summary>
    public class RemoteConnector : IDisposable, IRemoteConnector, IRemoteEvents
    {

        //Protecteds
        protected IBufferedDataRetrieval dataProxy;
        protected IBufferedDataWriter writerProxy;
        protected IRemoteAdministration adminProxy;
        protected long connectionInstance;
        protected RemotingItems remotingItems;




        /// <summary>
        /// Returns an empty string, not null, when no connection exists or no Windows credential
        /// has been set on the channel factory.
        /// </summary>
        public string? Password
        {
            get
            {
                string result = string.Empty;
                // Each link of the credential chain is checked because remotingItems is null
                // before the first Connect and after Disconnect.
                if (remotingItems.IsNotNull() && remotingItems.channelFactory.IsNotNull() && remotingItems.channelFactory.Credentials.IsNotNull()
                    && remotingItems.channelFactory.Credentials.Windows.IsNotNull() && remotingItems.channelFactory.Credentials.Windows.ClientCredential.IsNotNull())
                {
                    result = remotingItems.channelFactory.Credentials.Windows.ClientCredential.Password;
                }

                return result;
            }
        }



        //Public Properties
        public bool IsReadOnly
        {
            get { return false; }
        }



        /// <summary>
        /// The number of events to be retrieved when requesting ASR events
        /// </summary>
        public int MaxEvents { get; set; }



        /// <summary>
        /// Constructor
        /// </summary>
        public RemoteConnector()
        {
            // Defaults to no practical limit on the number of ASR events requested.
            MaxEvents = int.MaxValue;
        }



        /// <summary>
        /// The server manager that is used to write anything to the server.
        /// </summary>
        public IBufferedDataWriter WriterProxy
        {
            get { return writerProxy; }
        }



        /// <summary>
        /// The server manager that is used to retrieve information from the server.
        /// </summary>
        public IBufferedDataRetrieval DataProxy
        {
            get { return dataProxy; }
        }



        /// <summary>
        /// The server manager that is used to perform administration tasks such as 
        /// starting/stopping servers, testing connectivity, etc.
        /// </summary>
        public IRemoteAdministration AdminProxy
        {
            get { return adminProxy; }
        }



        /// <summary>
        /// Returns the factory for communicating with the remote connection.
        /// </summary>
        public IFactory<IRemoteDataServer>? ConnectionInterface
        {
            get
            {
                // Null whenever no connection is held, before the first Connect or after
                // Disconnect.
                if (remotingItems.IsNull())
                    return null;

                return remotingItems.remoteFactory;
            }
        }



        #region Disconnect
        /// <summary>
        /// Disconnects the connection to the remote server.
        /// </summary>
        public bool Disconnect()
        {
            bool result = false;
            try
            {
                // Subscribers are notified before teardown, but on a pool thread, so a handler may
                // run after the proxies below are already null.
                HasDisconnected();
                if (remotingItems.IsNotNull())
                {
                    // Handlers are detached before disposal so late callbacks from the old channel
                    // don't reach this connector's events.
                    remotingItems.remoteEvents.HasDataEvent -= this.HasData;
                    remotingItems.remoteEvents.HasNewEventsEvent -= this.HasNewEvents;
                    remotingItems.Dispose();
                    remotingItems = null;
                }

                // Proxies are cleared even when no remoting items existed, so the connector always
                // ends in the disconnected state.
                dataProxy = null;
                writerProxy = null;
                adminProxy = null;
                result = true;
            }
            catch (Exception e)
            {
                // Failures are logged and reported as false rather than thrown, so Dispose and
                // Connect can call this without guarding.
                e.Log("Failed to disconnect");
            }
            return result;
        }
        #endregion



        /// <summary>
        /// Returns true if the provided string matches the last connection string, and we are also currently connected.
        /// </summary>
        public bool IsConnected(string remoteConnectionString)
        {
            return remoteConnectionString.IsNotNullOrEmpty() && remotingItems.IsNotNull()
                && string.Compare(remotingItems.currentConnection, remoteConnectionString, true) == 0 && TestConnection();
        }



        /// <summary>
        /// returns true if we are currently connected
        /// </summary>
        protected bool TestConnection()
        {
            return adminProxy.IsNotNull() && adminProxy.IsConnected();
        }



        /// <summary>
        /// The user level error string that is outputted in the case of a connection failure. This error has no bearing on the success
        /// of the connection, and will not be set if the connection succeeds.
        /// </summary>
        public string? ConnectionUserError { get; set; }



        /// <summary>
        /// Adapter connections always use the "tcpBinding" configuration; otherwise a "net.pipe:"
        /// address prefix, in any case, selects named pipes and anything else gets
        /// "secureTcpBinding". These names must exist in the application's binding configuration or
        /// construction throws.
        /// </summary>
        protected System.ServiceModel.Channels.Binding GetBinding(bool isAdapter, string connectionString)
        {
            System.ServiceModel.Channels.Binding result;
            if (isAdapter)
                result = new NetTcpBinding("tcpBinding");
            else if (connectionString.ToLower().StartsWith("net.pipe:"))
                result = new NetNamedPipeBinding("pipeBinding");
            else
                result = new NetTcpBinding("secureTcpBinding");

            return result;
        }



        #region Connect
        /// <summary>
        /// Connects to the remote server.
        /// </summary>
        public bool Connect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter = false, bool isReadOnly = false)
        {
            // Cleared on every attempt; the catch blocks append to it, so only the messages from
            // this attempt remain.
            ConnectionUserError = string.Empty;
            bool result = false;
            try
            {
                //UNFORTUNATELY, BECAUSE OF THE WAY METRIXSTUDIO IS CONSTRUCTED, WE NEED TO DO THIS.
                Disconnect();
                //WE JUST USED DISCONNECT TO EXPLICITLY DISPOSE THE WCF CONNECTION, PROXIES, ETC.
                remotingItems = new RemotingItems();
                // The heartbeat poller is created with 6000 and started before the channel factory
                // exists.
                remotingItems.heartbeatPoller = new DisposablePoller(6000, "Remote Heartbeat");
                System.ServiceModel.Channels.Binding binding = GetBinding(isAdapter, remoteConnectionString);
                EndpointAddress remoteAddress = new EndpointAddress(remoteConnectionString);

                // Hook up to HasData events
                remotingItems.remoteEvents.HasDataEvent += this.HasData;
                remotingItems.remoteEvents.HasNewEventsEvent += this.HasNewEvents;

                remotingItems.heartbeatPoller.Start();
                // The InstanceContext wraps remoteEvents, which receives the duplex callbacks from
                // the server.
                remotingItems.channelFactory = new DuplexChannelFactory<IRemoteDataServer>(new InstanceContext(remotingItems.remoteEvents), binding, remoteAddress);

                // With no user name, the Windows credential is left untouched and the current
                // Windows account is used, as the failure message below reports.
                if (userName.IsNotNullOrEmpty())
                {
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.Domain = domain;
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.UserName = userName;
                    remotingItems.channelFactory.Credentials.Windows.ClientCredential.Password = password;
                }

                remotingItems.remoteFactory = new ChannelWrapper<IRemoteDataServer>(remotingItems.channelFactory, remotingItems.remoteEvents, remotingItems.heartbeatPoller);

                // Incremented on every attempt, including failed ones, so each set of proxies gets
                // a new instance number.
                connectionInstance++;

                // Setup proxies with separate channels
                dataProxy = new RemoteReaderProxy(remotingItems.remoteFactory, connectionInstance);
                writerProxy = new RemoteWriterProxy(remotingItems.remoteFactory, connectionInstance);
                adminProxy = new RemoteAdminProxy(remotingItems.remoteFactory, connectionInstance);

                // Recorded before the test so IsConnected can compare against it once the
                // connection is live.
                remotingItems.currentConnection = remoteConnectionString;

                // The result is the admin proxy's own connectivity check; the proxies stay
                // assigned even when it returns false.
                result = TestConnection();

                if (!result)
                    ConnectionUserError += "ConnectionFailed".Translate();
            }
            catch (System.ServiceModel.Security.SecurityNegotiationException ex)
            {   // authentication failure
                string message = "Failed to authenticate the remote connection: " + remoteConnectionString;
                ex.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                // remotingItems was assigned near the start of the try, so it is non-null here
                // unless the RemotingItems constructor itself threw.
                remotingItems.Dispose();
            }
            catch (System.ServiceModel.Security.SecurityAccessDeniedException ex)
            {   // authorization failure
                string message = "Failed to authorize the remote connection: " + remoteConnectionString;
                ex.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingItems.Dispose();
            }
            catch (Exception ex)
            {
                string message = $"Failed to connect to {remoteConnectionString} as {(userName.IsNotNullOrEmpty() ? $"{domain}\\{userName}" : "(windows account)")}";
                ex.Log(message);

                ConnectionUserError += "ConnectionFailed".Translate() + Environment.NewLine + ex.Message;
                remotingItems.Dispose();
            }
            return result;
        }
        #endregion



        /// <summary>
        /// Any PingException counts as unreachable; other exceptions from Send reach the caller.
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
            // standard wcf string tcp://MyComputer:6502/MyService

            string[] uri = connectionString.Split('/');
            string[] parts = uri[2].Split(':');
            return parts[0];
        }



        #region AttemptReconnect
        /// <summary>
        /// This will attempt to ascertain if the remote server is still operational, and attempt to reconnect to it.
        /// This is used to auto-reconnect after the server has restarted at which point a heartbeat from the server will trigger us to
        /// attempt to reconnect.
        /// </summary>
        private void AttemptReconnect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter)
        {
            Log.AtInfo($"Attempting to reconnect to: {remoteConnectionString}");
            // A failed reconnect is raised as an exception rather than returned, so callers must
            // handle it.
            if (!Connect(remoteConnectionString, domain, userName, password, isAdapter))
                throw new Exception("YOU ARE DONE REMOTING");
        }
        #endregion



        #region Remote events
        /// <summary>
        /// Event fires when the remote server informs us that it has received new Bidirectional or Unidirectional data.
        /// </summary>
        public event Action<RemoteHasData>? HasDataEvent;
        /// <summary>
        /// Event fires when the remote server informs us that it has received new ASR events.
        /// </summary>
        public event Action<RemoteDataResponse>? HasNewEventsEvent;
        public event Action? HasDisconnectedEvent;

        /// <summary>
        /// Is called by WCF when the remote server informs us I have new Bidirectional or Unidirectional data
        /// Will raise the HasDataEvent event to let subscribers know.
        /// </summary>
        public void HasData(RemoteHasData hasData)
        {
            // Handlers run on a pool thread so the WCF callback thread returns at once; a
            // handler's exception is logged there and never reaches the server.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasDataEvent?.Invoke(hasData);
                }
                catch (Exception e)
                {
                    e.Log("Has Data Handler".AppendBefore("RemoteEvents.cs "));
                    e.Fault<Exception, InvalidOperationException>();
                }
            });
        }



        /// <summary>
        /// Is called by WCF when the remote server informs us I have new ASR events
        /// Will raise the HasNewEventsEvent event to let subscribers know.
        /// </summary>
        public void HasNewEvents(RemoteDataResponse hasNewEvents)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasNewEventsEvent?.Invoke(hasNewEvents);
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

        /// <summary>
        /// Intentionally empty: heartbeats need no action here.
        /// </summary>
        public void HeartBeat()
        {
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Disconnect();
        }

        public void HasDisconnected()
        {
            // Fire-and-forget: Disconnect does not wait for subscribers to finish.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasDisconnectedEvent?.Invoke();
                }
                catch (Exception e)
                {
                    e.Log("Has Disconnected Handler".AppendBefore("RemoteConnector.cs "));
                    e.Fault<Exception, InvalidOperationException>();
                }
            });
        }
        #endregion
    }
}
