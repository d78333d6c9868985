/*
 * Holds the pieces of a single remote file-transfer connection: heartbeat poller, connection
 * string, channel wrapper, channel factory and the callback sink. Dispose stops the poller, clears
 * the connection string, disposes the wrapper and aborts the factory, logging any failure instead
 * of throwing.
 */
using System;
using System.ServiceModel;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter;

namespace Normevex.Core.Services
{
    public class RemotingFileTransferItems : IRemoteEvents, IDisposable
    {
        public RemotingFileTransferItems()
        {
            // Created once here with a private setter, so subscriptions made on it stay valid for
            // the whole lifetime of these items.
            remoteEvents = new RemoteEvents();
        }

        public IPoller heartbeatPoller { get; set; }
        public string currentConnection { get; set; }
        public IFactory<IRemoteFileTransfer> remoteFactory { get; set; }
        public DuplexChannelFactory<IRemoteFileTransfer> channelFactory { get; set; }
        public IRemoteEvents remoteEvents { get; private set; }


        #region IDisposable
        public void Dispose()
        {
            try
            {
                if (heartbeatPoller.IsNotNull())
                {
                    heartbeatPoller.Dispose();
                    heartbeatPoller = null;
                }

                // Emptied so a later case-insensitive comparison against any non-empty connection
                // string fails.
                currentConnection = string.Empty;
                if (remoteFactory.IsNotNull())
                {
                    remoteFactory.Dispose();
                    remoteFactory = null;
                }
                if (channelFactory.IsNotNull())
                {
                    // Abort closes the factory immediately instead of waiting for a graceful
                    // close.
                    channelFactory.Abort();
                    channelFactory = null;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to dispose of remote items");
            }
        }
        #endregion

        #region IRemoteEvents EventHandler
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
            throw new NotSupportedException();
        }
        #endregion

    }
}
