/*
 * Manages one duplex WCF connection to a remote data server at a time and hands out reader, writer
 * and admin proxies bound to it. Connect first tears down any earlier connection and builds a
 * fresh RemotingItems holding the heartbeat poller, callback events, channel factory and channel
 * wrapper. It then creates the three proxies, which share that wrapper and a new instance number,
 * and probes the link through the admin proxy. Callbacks from the server are re-raised on
 * thread-pool tasks as this class's own events. Disconnect, which Dispose also runs, unhooks those
 * callbacks, disposes the items and clears the proxies.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Threading.Tasks;

namespace Normevex.CoreDisplay.Services
{
    public sealed class RemoteConnector : IDisposable, IRemoteConnector
    {
        /// <summary>
        /// Each proxy receives this number, and the admin proxy includes it in its log messages, so
        /// failures from different connections can be told apart.
        /// </summary>
        long connectionInstance;
        /// <summary>
        /// Null while disconnected; everything tied to the current connection lives here so
        /// Disconnect can release it in one step.
        /// </summary>
        RemotingItems remotingItems;

        public string Password
        {
            // Empty when there is no connection or no credential password was set.
            get { return remotingItems?.ChannelFactory?.Credentials?.Windows.ClientCredential.Password ?? string.Empty; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int MaxEvents { get; set; }

        public RemoteConnector()
        {
            MaxEvents = int.MaxValue;
        }

        public IBufferedDataWriter WriterProxy { get; private set; }

        public IBufferedDataRetrieval DataProxy { get; private set; }

        public IRemoteAdministration AdminProxy { get; private set; }

        public IFactory<IRemoteDataServer> ConnectionInterface
        {
            get { return remotingItems?.RemoteFactory; }
        }

        public bool Disconnect()
        {
            bool success = false;
            try
            {
                // The notice is queued on a task, so handlers may run after the teardown below. It
                // fires even when nothing was connected, including at the start of every Connect.
                HasDisconnected();

                if (remotingItems != null)
                {
                    // Unhooking before disposal stops callbacks that arrive during or after
                    // teardown from being forwarded.
                    remotingItems.RemoteEvents.HasDataEvent -= HasData;
                    remotingItems.RemoteEvents.HasNewEventsEvent -= HasNewEvents;
                    remotingItems.Dispose();
                    remotingItems = null;
                }
                DataProxy = null;
                WriterProxy = null;
                AdminProxy = null;
                success = true;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to disconnect");
            }

            return success;
        }

        public bool IsConnected(string remoteConnectionString)
        {
            // True only when a connection string is given, it matches the current one ignoring
            // case, and the admin proxy still reaches the server; the short-circuit order leaves
            // the remote probe for last.
            return
                remoteConnectionString.IsNotNullOrEmpty() &&
                remotingItems != null &&
                string.Compare(remotingItems.CurrentConnection, remoteConnectionString, true) == 0 &&
                TestConnection();
        }

        bool TestConnection()
        {
            return AdminProxy != null && AdminProxy.IsConnected();
        }

        public string ConnectionUserError { get; set; }

        Binding GetBinding(bool isAdapter, string connectionString)
        {
            // Adapters always use the configured tcpBinding. Otherwise the address is lowercased
            // first, so one beginning NET.PIPE: still gets pipeBinding, and anything else gets
            // secureTcpBinding. Each string names a binding section in the application
            // configuration.
            return isAdapter ? (Binding)new NetTcpBinding("tcpBinding") :
                connectionString.ToLower().StartsWith("net.pipe:") ? (Binding)new NetNamedPipeBinding("pipeBinding") :
                (Binding)new NetTcpBinding("secureTcpBinding");
        }

        public bool Connect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter = false, bool isReadOnly = false)
        {
            ConnectionUserError = string.Empty;
            var connected = false;

            try
            {
                // Releases any earlier connection first, so one call replaces the other.
                Disconnect();
                remotingItems = new RemotingItems();

                // The poller is started before the channel exists and is shared with the channel
                // wrapper below.
                remotingItems.HeartbeatPoller = new DisposablePoller(6000, "Remote Heartbeat");

                var binding = GetBinding(isAdapter, remoteConnectionString);
                var endPointAddress = new EndpointAddress(remoteConnectionString);

                // Server callbacks arrive on RemoteEvents, which is the instance context of the
                // duplex channel, and are forwarded through HasData and HasNewEvents.
                remotingItems.RemoteEvents.HasDataEvent += HasData;
                remotingItems.RemoteEvents.HasNewEventsEvent += HasNewEvents;
                remotingItems.HeartbeatPoller.Start();

                remotingItems.ChannelFactory = new DuplexChannelFactory<IRemoteDataServer>(new InstanceContext(remotingItems.RemoteEvents),
                    binding, endPointAddress);

                // Without a user name the factory keeps its default Windows credentials, which the
                // failure message below reports as the windows account.
                if (userName.IsNotNullOrEmpty())
                {
                    remotingItems.ChannelFactory.Credentials.Windows.ClientCredential.Domain = domain;
                    remotingItems.ChannelFactory.Credentials.Windows.ClientCredential.UserName = userName;
                    remotingItems.ChannelFactory.Credentials.Windows.ClientCredential.Password = password;
                }

                remotingItems.RemoteFactory = new ChannelWrapper<IRemoteDataServer>(remotingItems.ChannelFactory,
                    remotingItems.RemoteEvents, remotingItems.HeartbeatPoller, "");

                // The counter rises before the proxies are built, so the first connection uses 1.
                connectionInstance++;
                DataProxy = new RemoteReaderProxy(remotingItems.RemoteFactory, connectionInstance);
                WriterProxy = new RemoteWriterProxy(remotingItems.RemoteFactory, connectionInstance);
                AdminProxy = new RemoteAdminProxy(remotingItems.RemoteFactory, connectionInstance);
                remotingItems.CurrentConnection = remoteConnectionString;

                // The admin proxy's probe catches its own errors and returns false, so an
                // unreachable server is reported here rather than in the catch blocks below.
                connected = TestConnection();

                if (!connected)
                {
                    ConnectionUserError += "ConnectionFailed".Translate();
                }
            }
            catch (SecurityNegotiationException ex)
            {
                // Authentication and authorization failures both give the user the unauthorized
                // message. Other failures add the general message plus the exception text.
                string message = "Failed to authenticate the remote connection: " + remoteConnectionString;
                ex.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingItems.Dispose();
            }
            catch (SecurityAccessDeniedException ex)
            {
                string message = "Failed to authorize the remote connection: " + remoteConnectionString;
                ex.Log(message);
                ConnectionUserError += "ConnectionUnauthorized".Translate();
                remotingItems.Dispose();
            }
            catch (Exception ex)
            {
                string message = "Failed to connect to " + remoteConnectionString + " as " + (userName.IsNotNullOrEmpty() ? domain + "\\" + userName : "(windows account)");
                ex.Log(message);
                ConnectionUserError += "ConnectionFailed".Translate() + Environment.NewLine + ex.Message;
                remotingItems.Dispose();
            }

            return connected;
        }

        public event Action<RemoteHasData> HasDataEvent;
        public event Action<RemoteDataResponse> HasNewEventsEvent;
        public event Action HasDisconnectedEvent;

        public void HasData(RemoteHasData hasData)
        {
            // Handlers run on a separate task, so the server callback returns without waiting for
            // them. A handler exception is logged and passed to Fault rather than thrown back into
            // the channel.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasDataEvent?.Invoke(hasData);
                }
                catch (Exception ex)
                {
                    ex.Log("Has Data Handler".AppendBefore("RemoteEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        public void HasNewEvents(RemoteDataResponse hasNewEvents)
        {
            // Hands off new-event responses in the same way as HasData.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasNewEventsEvent?.Invoke(hasNewEvents);
                }
                catch (Exception ex)
                {
                    ex.Log("Has New Events Handler".AppendBefore("RemoteEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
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

        public void Dispose()
        {
            // Disposal is only a disconnect, so the instance can Connect again afterwards.
            Disconnect();
        }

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
                    ex.Log("Has Disconnected Handler".AppendBefore("RemoteConnector.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }
    }
}
