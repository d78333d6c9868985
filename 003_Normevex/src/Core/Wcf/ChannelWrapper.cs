/*
 * Keeps one WCF client channel of type T available, creating it on first use and replacing it once
 * it is faulted or closed. Get holds an upgradeable read lock and escalates to the write lock only
 * inside Create, which checks the channel state again before building anything. The constructor
 * registers HeartBeat with the poller, and each tick calls Get and then the service's HeartBeat,
 * so a dead channel is rebuilt on the next tick. The running flag gates the heartbeat: Stop and
 * ReleaseChannel clear it, Create and Start set it again, and Release also unregisters HeartBeat
 * and closes the factory.
 */
using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Wcf
{
    public sealed class ChannelWrapper<T> : IChannelWrapper, IRunnable, IDisposable, IFactory<T> where T : IService
    {
        private volatile bool running = true;
        private readonly ReaderWriterLockSlim instanceLock = new ReaderWriterLockSlim();
        private ChannelFactory<T> factory;
        private T instance;
        private IClientEvents events;
        private bool lastHeartbeatFailed;
        private readonly IPoller poller;

        public ChannelWrapper(ChannelFactory<T> factory, IClientEvents events, IPoller poller, string appender = "")
        {
            // With an appender, both the endpoint address and the listen URI become the base
            // address followed by "/" and the appender, before any channel is created from the
            // factory.
            if (appender.IsNotNullOrEmpty())
            {
                string address = string.Format("{0}/{1}", factory.Endpoint.Address, appender);
                factory.Endpoint.Address = new EndpointAddress(address);
                factory.Endpoint.ListenUri = new Uri(address);
            }

            this.factory = factory;
            this.events = events;
            this.poller = poller;

            // HeartBeat may run before any caller uses Get, and in that case it creates the first
            // channel itself.
            poller.Loop(HeartBeat);
        }

        public T Get()
        {
            // Only one thread at a time can hold the upgradeable lock, and it lets Create take the
            // write lock without releasing it first.
            instanceLock.EnterUpgradeableReadLock();

            try
            {
                if (ShouldCreateInstance())
                {
                    Create();
                }
            }
            finally
            {
                instanceLock.ExitUpgradeableReadLock();
            }

            return instance;
        }

        /// <summary>
        /// A null instance always needs creating. An instance that is not an ICommunicationObject
        /// is never replaced.
        /// </summary>
        private bool ShouldCreateInstance() => instance != null ? instance is ICommunicationObject comm && (comm.State == CommunicationState.Faulted || comm.State == CommunicationState.Closed) : true;

        public void Release()
        {
            // Events are cleared before the channel is released, so a channel created after this
            // point gets no event registration.
            events = default;
            poller?.EndLoop(HeartBeat);
            ReleaseChannel();

            factory?.Close();
            factory = default;
        }

        private void Create()
        {
            instanceLock.EnterWriteLock();

            try
            {
                // The state is checked again under the write lock, so a channel that became usable
                // in the meantime is kept.
                if (!ShouldCreateInstance())
                {
                    return;
                }

                if (instance is ICommunicationObject commObject)
                {
                    if (commObject.State == CommunicationState.Faulted)
                    {
                        commObject.Abort();
                    }
                    else if (commObject.State == CommunicationState.Closed)
                    {
                        Log.AtWarning("Channel Wrapper found closed wcf channel. Restarting");
                    }
                }

                // A rebuilt channel turns heartbeats back on, after ReleaseChannel has stopped
                // them.
                running = true;
                // After Release the factory is null, so Get then leaves instance unset and returns
                // default.
                if (factory.IsNotNull())
                {
                    instance = factory.CreateChannel();

                    if (events.IsNotNull())
                    {
                        events.RegisterEvents(instance);
                    }
                }
            }
            finally
            {
                instanceLock.ExitWriteLock();
            }
        }

        public void ReleaseChannel()
        {
            instanceLock.EnterWriteLock();

            try
            {
                Stop();

                ICommunicationObject comm = instance as ICommunicationObject;

                try
                {
                    if (instance.IsNotNull())
                    {
                        bool alreadyClosing = comm.State == CommunicationState.Closing || comm.State == CommunicationState.Closed;

                        // The channel is let go for good, so it is aborted; one already closing is
                        // left alone. A close would wait out its whole timeout: a channel that never
                        // opened (its host could not be reached) stays Opening under Mono, and an
                        // open duplex channel's close there waits for its callback receiver to
                        // report finishing, which it never does.
                        if (alreadyClosing == false)
                        {
                            Log.AtInfo("ReleaseChannel::comm.Abort()");
                            comm.Abort();
                        }
                    }

                    // Clearing the instance makes the next Get build a new channel.
                    instance = default;
                }
                catch (Exception e)
                {
                    e.Log("Failed to release channel");
                }
            }
            finally
            {
                instanceLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Only the first failure in a run of communication or socket failures is rethrown; later
        /// ones are swallowed until a success resets the flag. For example, the sequence fail,
        /// fail, ok, fail throws on the first and fourth calls. Other exception types always
        /// propagate.
        /// </summary>
        public void HeartBeat()
        {
            if (running)
            {
                T instance = Get();

                try
                {
                    instance.HeartBeat();
                    lastHeartbeatFailed = false;
                }
                catch (Exception ex) when (ex is CommunicationException || ex is SocketException)
                {
                    if (lastHeartbeatFailed == false)
                    {
                        lastHeartbeatFailed = true;
                        throw;
                    }
                }
            }
        }

        public void Dispose()
        {
            Release();
            instance = default;
            running = false;
        }

        public void Start()
        {
            running = true;
            HeartBeat();
        }

        /// <summary>
        /// This returns an empty string once Release has cleared the factory.
        /// </summary>
        public string NameId() => factory == null ? string.Empty : factory.Endpoint.Address.Uri.ToString();

        public void Stop() => running = false;
    }
}
