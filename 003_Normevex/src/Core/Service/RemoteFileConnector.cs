using System;
using System.ServiceModel;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;

namespace Normevex.Core.Service;

/// <summary>
/// this class is what is used to facilitate all the remote connections -
/// by using this class, one can establish and maintain remote connections.
///
/// This include connection designed around WCF Duplex channels (where the Service is the Client).
/// </summary>
public sealed class RemoteFileConnector : IDisposable, IRemoteFileTransferConnector, IRemoteEvents
{
    private long _connectionInstance;
    private RemotingFileTransferItems _remotingItems;

    /// <summary>
    /// returns the password for the connection
    /// </summary>
    public string Password => _remotingItems?.ChannelFactory?.Credentials?.Windows.ClientCredential.Password ?? string.Empty;

    /// <summary>
    /// returns false if it's a writEable connection - we do not allow writable connections currently
    /// </summary>
    public bool IsReadOnly => false;

    /// <summary>
    /// The proxy for serving up data to the clients.
    /// </summary>
    public IBulkFileDataRetrieval FileTransferProxy { get; private set; }

    /// <summary>
    /// Get the connection interface from the connection instance as an IRemoteFileTransfer
    /// </summary>
    public IFactory<IRemoteFileTransfer> ConnectionInterface => _remotingItems?.RemoteFactory;

    /// <summary>
    /// Disconnect the connection interface
    /// </summary>
    /// <returns>true - if it's successful</returns>
    public bool Disconnect()
    {
        var retValue = false;
        try
        {
            // Subscribers are told of the disconnect first, on a worker task, before the channel
            // is torn down.
            HasDisconnected();

            if (_remotingItems.IsNotNull())
            {
                _remotingItems.RemoteEvents.HasDataEvent -= HasData;
                _remotingItems.RemoteEvents.HasNewEventsEvent -= HasNewEvents;
                _remotingItems.Dispose();
                _remotingItems = null;
            }

            FileTransferProxy = null;

            retValue = true;
        }
        catch (Exception ex)
        {
            ex.Log("Failed to disconnect");
        }

        return retValue;
    }

    /// <summary>
    /// Test the connection to see if it's up -
    /// </summary>
    /// <returns>true - if the connection seems active</returns>
    public bool IsConnected(string remoteConnectionString)
    {
        // The string comparison ignores case, so addresses differing only in case count as the
        // same connection.
        return remoteConnectionString.IsNotNullOrEmpty()
               && (_remotingItems.IsNotNull())
               && string.Compare(_remotingItems.CurrentConnection, remoteConnectionString, true) == 0
               && TestConnection();
    }

    /// <summary>
    /// private method to test the connection
    /// </summary>
    private bool TestConnection()
    {
        // A folder bulk count of zero over the full time range is what counts as a live
        // connection; a null proxy counts as not connected.
        return FileTransferProxy.IsNotNull() && (FileTransferProxy.GetBulkFileCount(CrashFileTypes.Folder, Guid.Empty, DateTime.MinValue, DateTime.MaxValue) == 0);
    }

    public string ConnectionUserError { get; set; }

    /// <summary>
    /// // Get the correct type of adapter based on if this is an adapter connection
    /// </summary>
    static System.ServiceModel.Channels.Binding GetBinding(bool isAdapter, string connectionString)
    {
        System.ServiceModel.Channels.Binding retValue;
        if (isAdapter)
        {
            // Most-likely file transfer with a Data Adapter
            retValue = new NetTcpBinding("adptLargeMsgBinding");
        }
        else if (connectionString.ToLower().StartsWith("net.pipe:"))
        {
            // Most-likely file transfer with a Calculation Engine running on the local computer
            retValue = new NetNamedPipeBinding("cmsLargePipeBinding");
        }
        else
        {
            // Most-likely file transfer with from a remote CE (non-TCP/IP not yet supported)
            retValue = new NetTcpBinding("cmsLargeMsgBinding");
        }
        return retValue;
    }

    /// <summary>
    /// Connect the connection
    /// </summary>
    /// <param name="remoteConnectionString">the address to connect to</param>
    /// <param name="domain">the domain to connect with</param>
    /// <param name="userName">the username to connect with</param>
    /// <param name="password">the password to connect with</param>
    /// <param name="isAdapter">determines which prefix is used for a remote adapter connection</param>
    /// <param name="isReadOnly">determines if we're connecting in a 'read-only' mode</param>
    /// <returns>true - if it's successful</returns>
    public bool Connect(string remoteConnectionString, string domain, string userName, string password, bool isAdapter = false, bool isReadOnly = false)
    {
        ConnectionUserError = string.Empty;
        var retValue = false;
        try
        {
            // Any previous connection is torn down first so that its event handlers and heartbeat
            // do not stay attached to the new one.
            Disconnect();

            _remotingItems = new RemotingFileTransferItems
            {
                HeartbeatPoller = new DisposablePoller(6000, "Remote File Heartbeat"),
            };
            var adapter = GetBinding(isAdapter, remoteConnectionString);
            var endPointAddress = new EndpointAddress(remoteConnectionString);
            _remotingItems.RemoteEvents.HasDataEvent += HasData;
            _remotingItems.RemoteEvents.HasNewEventsEvent += HasNewEvents;
            // The heartbeat poller is started before the channel is built, so the channel wrapper
            // receives a running poller.
            _remotingItems.HeartbeatPoller.Start();
            _remotingItems.ChannelFactory = new DuplexChannelFactory<IRemoteFileTransfer>(
                new InstanceContext(_remotingItems.RemoteEvents), adapter, endPointAddress);
            // Credentials are only set when a user name is given; otherwise the channel uses the
            // current Windows account.
            if (userName.IsNotNullOrEmpty())
            {
                _remotingItems.ChannelFactory.Credentials.Windows.ClientCredential.Domain = domain;
                _remotingItems.ChannelFactory.Credentials.Windows.ClientCredential.UserName = userName;
                _remotingItems.ChannelFactory.Credentials.Windows.ClientCredential.Password = password;
            }

            _remotingItems.RemoteFactory = new ChannelWrapper<IRemoteFileTransfer>(
                _remotingItems.ChannelFactory, _remotingItems.RemoteEvents, _remotingItems.HeartbeatPoller, string.Empty);
            // Each connection gets a new instance number, so a proxy can be told apart from those
            // of earlier connections.
            _connectionInstance++;
            FileTransferProxy = new RemoteFileTransferProxy(_remotingItems.RemoteFactory, _connectionInstance);

            // The connection string is recorded before testing, so IsConnected can compare against
            // it even when the test fails.
            _remotingItems.CurrentConnection = remoteConnectionString;
            retValue = TestConnection();
            if (!retValue)
            {
                ConnectionUserError += "ConnectionFailed".Translate();
            }
        }
        catch (System.ServiceModel.Security.SecurityNegotiationException ex)
        {
            ex.Log($@"Failed to authenticate the remote connection: {remoteConnectionString}");
            ConnectionUserError += @"ConnectionUnauthorized".Translate();
            // The items are disposed but not cleared, so the next Disconnect will still detach
            // handlers and dispose them.
            _remotingItems.Dispose();
        }
        catch (System.ServiceModel.Security.SecurityAccessDeniedException ex)
        {
            ex.Log($@"Failed to authorize the remote connection: {remoteConnectionString}");
            ConnectionUserError += @"ConnectionUnauthorized".Translate();
            _remotingItems.Dispose();
        }
        catch (Exception ex)
        {
            ex.Log($"Failed to connect to {remoteConnectionString} as " + (userName.IsNotNullOrEmpty() ? $@"{domain}\{userName}" : @"(windows account)"));
            ConnectionUserError += "ConnectionFailed".Translate() + Environment.NewLine + ex.Message;
            _remotingItems.Dispose();
        }

        return retValue;
    }

    #region IRemoteConnectionEvents Members

    public event Action<RemoteHasData> HasDataEvent;

    public event Action<RemoteDataResponse> HasNewEventsEvent;

    public event System.Action HasDisconnectedEvent;
    #endregion IRemoteConnectionEvents Members

    #region IClientEvents Members

    public void HasData(RemoteHasData hasData)
    {
        // Handlers run on a worker task so that the duplex callback thread returns at once;
        // handler failures are logged rather than reaching the channel.
        _ = System.Threading.Tasks.Task.Factory.StartNew(() =>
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

    #endregion IClientEvents Members

    #region IRemoteEvents Interface

    /// <summary>
    /// extends the idea about IClientEvents by allowing
    /// a subscription to server NetWorkEvents
    /// </summary>
    public void HasNewEvents(RemoteDataResponse hasNewEvents)
    {
        _ = System.Threading.Tasks.Task.Factory.StartNew(() =>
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

    /// <summary>
    /// Used to initiate event registration from the server
    /// </summary>
    public void RegisterEvents(IService serviceEvents)
    {
        serviceEvents.Register();
    }

    /// <summary>
    /// This allows a server asking the client that it's still alive
    /// </summary>
    public void HeartBeat()
    {
    }

    #endregion IRemoteEvents Interface

    public int MaxEvents { get; set; } = int.MaxValue;

    public void Dispose()
    {
        Disconnect();
    }

    public void HasDisconnected()
    {
        _ = System.Threading.Tasks.Task.Factory.StartNew(() =>
          {
              try
              {
                  HasDisconnectedEvent?.Invoke();
              }
              catch (Exception ex)
              {
                  ex.Log("Has disconnected Handler".AppendBefore("RemoteFileConnector.cs "));
                  ex.Fault<Exception, InvalidOperationException>();
              }
          });
    }
}
