/*
 * Holds the parts of one remote connection (heartbeat poller, connection name, transfer factory
 * and duplex channel factory) so Dispose can tear them down together. Its data callbacks are empty
 * and its events are not raised here.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter;
using System;
using System.ServiceModel;

namespace Normevex.Core.Service
{
    public sealed class RemotingFileTransferItems : IRemoteEvents, IClientEvents, IDisposable
    {
        public IDisposablePoller HeartbeatPoller { get; set; }

        public string CurrentConnection { get; set; }

        public IRemoteEvents RemoteEvents { get; } = new RemoteEvents();

        public IFactory<IRemoteFileTransfer> RemoteFactory { get; set; }

        public DuplexChannelFactory<IRemoteFileTransfer> ChannelFactory { get; set; }

        /// <summary>
        /// Disposes the poller, then the factory, and aborts the channel factory rather than
        /// closing it. Each reference is nulled so a repeated call skips them, and any exception is
        /// logged and swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                HeartbeatPoller?.Dispose();
                HeartbeatPoller = null;
                CurrentConnection = string.Empty;

                RemoteFactory?.Dispose();
                RemoteFactory = null;

                ChannelFactory?.Abort();
                ChannelFactory = null;
            }
            catch (Exception ex)
            {
                ex.Log(@"Failed to dispose of remote items");
            }
        }

        public event Action<RemoteHasData> HasDataEvent;

        public event Action<RemoteDataResponse> HasNewEventsEvent;

        public void HasData(RemoteHasData hasData)
        {
        }

        public void HasNewEvents(RemoteDataResponse hasNewEvents)
        {
        }

        /// <summary>
        /// Forwards directly to the service's Register call.
        /// </summary>
        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
            throw new NotSupportedException();
        }
    }
}
