using System;
using System.ServiceModel;

using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

// Container for remote protocol items and connection type
namespace Normevex.Core.Service
{
   /// <summary>
   /// ProtocolItem contains the group of items necessary for remote protocol communication
   /// </summary>
   public class RemotingProtocolItems : IDisposable
   {
      /// <summary>
      /// Default CTOR
      /// </summary>
      public RemotingProtocolItems()
      {

      }

      #region Properties
      /// <summary>
      /// Poller to query for connectivity health
      /// </summary>
      public IDisposablePoller heartbeatPoller { get; set; }

      /// <summary>
      /// Remote connection provider type
      /// </summary>
      public string currentConnection { get; set; }

      /// <summary>
      /// Factory to create proxies to the Remote Protocol inteface
      /// </summary>
      public IFactory<IRemoteProtocol> remoteFactory { get; set; }

      /// <summary>
      /// Duplex channel factory to create proxies to the Remote Protocol inteface
      /// </summary>
      public DuplexChannelFactory<IRemoteProtocol> channelFactory { get; set; }

      /// <summary>
      /// Remote protocol is receiving callback events
      /// </summary>
      public IRemoteProtocolEvents remoteEvents { get; set; }
      #endregion

      /// <summary>
      /// Dispose of all members
      /// </summary>
      public void Dispose()
      {
         // Any exception stops the remaining steps, so later members may be left set; the failure
         // is only logged, never rethrown.
         try
         {
            if (heartbeatPoller.IsNotNull())
            {
               // The poller is disposed first so it stops querying health before the factories it
               // may depend on go away.
               heartbeatPoller.Dispose();
               heartbeatPoller = null;
            }

            currentConnection = string.Empty;

            if (remoteFactory.IsNotNull())
            {
               remoteFactory.Dispose();
               remoteFactory = null;
            }

            if (channelFactory.IsNotNull())
            {
               // Abort is used rather than Close, so disposal never waits on a graceful shutdown
               // of a faulted or busy channel.
               channelFactory.Abort();
               channelFactory = null;
            }

            // Only the reference is dropped; the event source is not disposed here.
            remoteEvents = null;
         }
         catch (Exception ex)
         {
            ex.Log("Failed to dispose of remote protocol items");
         }
      }
   }
}
