/*
 * Holds the pieces of one remote connection, namely heartbeat poller, connection name, server
 * factory and duplex channel factory, and releases them in Dispose. Dispose disposes the poller
 * and factory, aborts the channel factory and nulls each, so a second call skips them; any
 * exception is logged rather than thrown. HasData and HasNewEvents do nothing.
 */
using System;
using System.ServiceModel;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    public sealed class RemotingItems : IRemoteEvents, IClientEvents, IDisposable
    {
        public RemotingItems()
        {
            RemoteEvents = new Core.Service.Adapter.RemoteEvents();
        }

        public IDisposablePoller HeartbeatPoller { get; set; }
        public string CurrentConnection { get; set; }
        public IFactory<IRemoteDataServer> RemoteFactory { get; set; }
        public DuplexChannelFactory<IRemoteDataServer> ChannelFactory { get; set; }
        public IRemoteEvents RemoteEvents { get; }

        public void Dispose()
        {
            try
            {
                if (HeartbeatPoller != null)
                {
                    HeartbeatPoller.Dispose();
                    HeartbeatPoller = null;
                }

                // One try covers every step, so an exception from the poller's Dispose leaves the
                // connection name and both factories untouched.
                CurrentConnection = string.Empty;

                if (RemoteFactory != null)
                {
                    RemoteFactory.Dispose();
                    RemoteFactory = null;
                }

                if (ChannelFactory != null)
                {
                    ChannelFactory.Abort();
                    ChannelFactory = null;
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to dispose of remote items");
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
        #region IClientEvents

        /// <summary>
        /// Delegates registration to the given service; serviceEvents must not be null.
        /// </summary>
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
