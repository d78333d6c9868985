/*
 * Holds the WCF objects behind one remote connection: the heartbeat poller, the connection string,
 * the wrapped channel factory, the duplex channel factory, and a callback object created in the
 * constructor. Dispose tears these down in that order and nulls each, so a second call skips them;
 * any failure is logged instead of thrown.
 */
using System;
using System.ServiceModel;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Wcf;

namespace Normevex.Core.Service
{
    /// <summary>
    /// A class to store all the objects necessary to communicate over WCF
    /// </summary>
    public class RemotingItems : IRemoteEvents, IDisposable
    {
        public IDisposablePoller heartbeatPoller { get; set; }
        public string? currentConnection { get; set; }
        public IFactory<IRemoteDataServer> remoteFactory { get; set; }
        public DuplexChannelFactory<IRemoteDataServer> channelFactory { get; set; }
        public IRemoteEvents remoteEvents { get; private set; }



        public RemotingItems()
        {
            // Created up front so callers can subscribe to its events and pass it as the duplex
            // callback instance before any factory exists.
            remoteEvents = new RemoteEvents();
        }



        public void Dispose()
        {
            try
            {
                if (heartbeatPoller.IsNotNull())
                {
                    heartbeatPoller.Dispose();
                    heartbeatPoller = null;
                }

                // Reset to empty, so a later comparison against a real connection string no longer
                // matches.
                currentConnection = string.Empty;

                if (remoteFactory.IsNotNull())
                {
                    remoteFactory.Dispose();
                    remoteFactory = null;
                }

                if (channelFactory.IsNotNull())
                {
                    // Abort ends the factory at once, without the graceful close exchange with the
                    // server.
                    channelFactory.Abort();
                    channelFactory = null;
                }

            }
            catch (Exception e)
            {
                e.Log("Failed to dispose of remote items");
            }
        }



        #region IRemoteEvents Members

        public event Action<RemoteHasData>? HasDataEvent;
        public event Action<RemoteDataResponse>? HasNewEventsEvent;

        /// <summary>
        /// Left empty: server callbacks reach the object in remoteEvents, not this one.
        /// </summary>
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
        #endregion
    }
}
