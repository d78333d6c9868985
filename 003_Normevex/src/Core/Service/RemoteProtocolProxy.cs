using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;

using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service
{
   /// <summary>
   /// Remote protocol class provides a client interface to the CDA that hosts the device.
   /// </summary>
   public class RemoteProtocolProxy : IProtocol, IRunnable, IDisposable, IRemoteConnectionEvents, IClientEvents
   {
      #region Members

      /// <summary>
      /// Reference to the currently active remote WCF connection type
      /// </summary>
      protected IFactory<IRemoteProtocol> remoteProtocolService;

      /// <summary>
      /// Unique identifier for this remote protocol service
      /// </summary>
      protected long instanceId;

      /// <summary>
      /// Default items
      /// </summary>
      protected Device device;

      /// <summary>
      /// Remote protocol event interface
      /// </summary>
      protected IRemoteProtocolEvents remoteProtocolEvents;

      /// <summary>
      /// Default operation timeout
      /// </summary>
      protected TimeSpan defaultRemoteTimeout = new TimeSpan(0, 0, 30);

      /// <summary>
      /// Map between messageId and progress action
      /// </summary>
      protected IDictionary<Guid, Action<float>> progressMap = new Dictionary<Guid, Action<float>>();

      /// <summary>
      /// Provide thread synchronization
      /// </summary>
      protected object _lock = new object();      
      #endregion

      #region Constructor

      /// <summary>
      /// CTOR
      /// </summary>
      /// <param name="remoteProtocol"></param>
      /// <param name="remoteEvents"></param>
      /// <param name="defaultTimeout"></param>
      /// <param name="isReadOnly"></param>
      /// <param name="instance"></param>
      public RemoteProtocolProxy(IFactory<IRemoteProtocol> remoteProtocol, IRemoteProtocolEvents remoteEvents, TimeSpan defaultTimeout, bool isReadOnly, long instance)
      {
         remoteProtocolService = remoteProtocol;
         remoteProtocolEvents = remoteEvents;
         defaultRemoteTimeout = defaultTimeout;
         instanceId = instance;
         device = new Device
         {
            Id = Guid.NewGuid(),
            Name = "Remote",
            Status = CommunicationStatus.FoundDevice,
            Service = null,
            ConnectionType = ConnectionType.Ethernet,
            IsReadOnly = isReadOnly
         };

         // A null event source is allowed, in which case write progress is simply never reported.
         if (remoteProtocolEvents.IsNotNull())
         {
            remoteProtocolEvents.HasProtocolResponseEvent += RemoteProtocolEvents_HasProtocolResponseEvent;
         }
      }

      // Pass the progress of a status response on to the progress action
      // registered for its message
      private void RemoteProtocolEvents_HasProtocolResponseEvent(RemoteProtocolEventResponse response)
      {
         // The progress action runs inside the lock, so a slow callback holds up Set's
         // registration and removal for other messages.
         Action<float> progress = null;
         lock (_lock)
         {
            // Responses for unknown or already removed message ids, and ids registered with a null
            // action, are ignored.
            if (progressMap.TryGetValue(response.MessageId, out progress) && progress.IsNotNull())
            {
               progress(response.Progress);
            }
         }
      }

      
      /// <summary>
      /// Raised on a pool thread by HasDisconnected, never on the caller's thread.
      /// </summary>
      public event Action HasDisconnectedEvent;

      public event Action<RemoteProtocolEventResponse> HasProtocolResponseEvent; 
      #endregion

      #region IProtocol

      /// <summary>
      /// A remote device is not played back from a file
      /// </summary>
      public bool Activate(string fileName)
      {
         throw new NotSupportedException();
      }

      public void Deactivate()
      {
      }

      public void Start()
      {
      }

      public void Stop()
      {
      }

      /// <summary>
      /// Ask the remote CDA whether the protocol is active
      /// </summary>
      public bool IsActive
      {
         get
         {
            bool isActive = false;
            try
            {
               // A new proxy is obtained from the factory on each access; only
               // InvalidOperationException faults are unwrapped, other WCF faults propagate as is.
               isActive = remoteProtocolService.Get().IsActive();
            }
            catch (FaultException<InvalidOperationException> ex)
            {
               // The fault is converted to a local exception so callers do not need WCF types;
               // only the message is kept.
               throw new InvalidOperationException(ex.Message);
            }

            return isActive;
         }
      }

      /// <summary>
      /// Device represented by this proxy
      /// </summary>
      public Device Device
      {
         get { return device; }
      }

      /// <summary>
      /// Cancel a message in flight
      /// </summary>
      /// <param name="messageId"></param>
      public void Cancel(Guid messageId)
      {
         try
         {
            var request = new RemoteProtocolCancelRequest{MessageId = messageId};

            // Cancel goes through its own request rather than Set, so it can reach a message still
            // in flight.
            remoteProtocolService.Get().Cancel(request);
         }
         catch (FaultException<InvalidOperationException> ex)
         {
            throw new InvalidOperationException(ex.Message);
         }
      }

      /// <summary>
      /// Activate the transaction
      /// </summary>
      public void BeginTransaction()
      {
         try
         {
            Log.AtInfo("Starting client remote transaction");

            var service = remoteProtocolService.Get();
            service.BeginTransaction();
         }
         catch (FaultException<InvalidOperationException> ex)
         {
            throw new InvalidOperationException(ex.Message);
         }
      }

      /// <summary>
      /// End the transaction
      /// </summary>
      public void EndTransaction()
      {
         try
         {
            Log.AtInfo("Ending client remote transaction");

            var service = remoteProtocolService.Get();
            service.EndTransaction();
         }
         catch (FaultException<InvalidOperationException> ex)
         {
            throw new InvalidOperationException(ex.Message);
         }
      }

      /// <summary>
      /// Dispose of all members
      /// </summary>
      public void Dispose()
      {
         // The disconnect notice is queued before the factory is disposed, so handlers may run
         // after the service is gone.
         HasDisconnected();
         remoteProtocolService.Dispose();
      }

      /// <summary>
      /// Request the specified resource from the remote CDA.
      /// </summary>
      /// <param name="resource"></param>
      /// <returns></returns>
      public Stream Get(Resource resource)
      {
         var buffer = new MemoryStream();
         // A plain get carries no record list and always targets slot 0.
         var getRequest = RemoteProtocolGetRequest.Encode(null, 0, resource);

         buffer = ExtractGetResponse(getRequest);

         return buffer;
      }

      private MemoryStream ExtractGetResponse(RemoteProtocolGetRequest getRequest)
      {
         var buffer = new MemoryStream();
         var service = remoteProtocolService.Get();

         // If the factory yields no proxy, an empty stream is returned instead of an error.
         if (service.IsNotNull())
         {
            try
            {
               var response = service.Get(getRequest);
               // The response is copied locally so the returned stream stays readable after the
               // WCF message is closed.
               buffer = ProcessRemoteResponse(response, getRequest.Resource, Command.Get);
            }
            catch (FaultException<InvalidOperationException> ex)
            {
               throw new InvalidOperationException(ex.Message);
            }
            catch (FaultException<DataMisalignedException> ex)
            {
               // Each known fault type is rethrown as its local counterpart, keeping only the
               // message.
               throw new DataMisalignedException(ex.Message);
            }
            catch (FaultException<DeviceBusyException> ex)
            {
               throw new DeviceBusyException(ex.Message);
            }
            catch (FaultException<SequenceMismatchException> ex)
            {
               throw new SequenceMismatchException(ex.Message);
            }
         }

         return buffer;
      }

      private MemoryStream ProcessRemoteResponse(RemoteProtocolResponse response, Resource resource, Command command)
      {
         var buffer = new MemoryStream();

         // Copy the remote response contents to a local buffer.
         if (response.IsNotNull())
         {
            // A response without a stream still updates the device header, so the sequence number
            // is tracked for both Get and Set.
            if (response.Stream.IsNotNull())
            {
               response.Stream.CopyTo(buffer);
               // Rewound so callers read from the start of the copied data.
               buffer.Position = 0;
            }

            // Process the remote response by conveying it to the device.
            device.ProcessHeader(new PacketHeader
            {
               TargetSlot = 0,
               Command = command,
               Resource = resource,
               ConfigurationSequenceNumber = response.ConfigSequenceNumber
            }, true);
         }

         return buffer;
      }

      /// <summary>
      /// Request the specified resource async this is post operational
      /// </summary>
      /// <param name="resource"></param>
      /// <param name="recordList"></param>
      /// <param name="slot"></param>
      /// <returns></returns>
      public Stream Get(Resource resource, List<Normevex.Core.Model.Record> recordList, int slot = 0)
      {
         var buffer = new MemoryStream();
         // Records are serialized into the request so the remote side can answer for those records
         // in the given slot.
         var getRequest = RemoteProtocolGetRequest.Encode(recordList.ToStream(), slot, resource);

         buffer = ExtractGetResponse(getRequest);
                  
         return buffer;
      }
   

      /// <summary>
      /// Fetch device table.  Protocol will decide whether a has changed request is warranted or the whole
      /// table should be requested.
      /// </summary>
      /// <param name="resource"></param>
      /// <param name="recordList"></param>
      /// <param name="slot"></param>
      /// <param name="canIncrement"></param>
      /// <returns></returns>
      public Stream Get(Resource resource, List<Normevex.Core.Model.Record> recordList, int slot, bool canIncrement)
      {
         // canIncrement is ignored; the remote side always gets the same request as the
         // three-argument Get.
         return Get(resource, recordList, slot); // Just invoke the normal Get method
      }

      /// <summary>
      /// Notifies the device that the connection is no longer active
      /// </summary>
      public void HasDisconnected()
      {
         // Handlers run asynchronously so a slow or throwing subscriber cannot block or break
         // Dispose.
         Task.Factory.StartNew(
            () =>
            {
               try
               {
                  if (HasDisconnectedEvent.IsNotNull())
                  {
                     HasDisconnectedEvent();
                  }
               }
               catch (Exception ex)
               {
                  ex.Log("Has Disconnected: " + instanceId);
               }
            });
      }

      /// <summary>
      /// Set the specified resource on the device.
      /// </summary>
      /// <param name="stream"></param>
      /// <param name="message"></param>
      /// <param name="progress"></param>
      public void Set(Stream stream, Set message, Action<float> progress = null)
      {
         var buffer = new MemoryStream();
         // The input is rewound and copied whole, so the caller's read position does not matter
         // and the caller keeps ownership of its stream.
         stream.Position = 0;
         stream.CopyTo(buffer);
         buffer.Position = 0;
         
         lock(_lock)
         {
            // Registered before the call so progress events arriving during the write find their
            // action; a reused message id replaces the earlier action.
            progressMap[message.MessageId] = progress;
         }
         
         SetInner(buffer, message.Slot, message.Resource, message.MessageId);

         lock (_lock)
         {
            // Skipped if SetInner throws, leaving the entry in the map until the same message id
            // is set again.
            progressMap.Remove(message.MessageId);
         }
      }

      /// <summary>
      /// Function to calculate default timeout based on the passed in resource
      /// </summary>
      /// <param name="resource"></param>
      /// <returns></returns>
      private TimeSpan GetTimeoutForResource(Resource resource)
      {
         // Every resource other than the firmware image uses the timeout passed to the
         // constructor.
         TimeSpan ret = defaultRemoteTimeout; // initialized to default
         switch (resource)
         {
            // Special case for FW update - need to increase from 30sec => 5min due to long transfer
            case Resource.FirmwareImage:
               // A firmware image transfer takes far longer than an ordinary write, so it gets
               // five minutes.
               ret = new TimeSpan(0, 5, 0);
               break;
            default:
               break;
         }

         return ret;
      }

      private void SetInner(MemoryStream stream, int slot, Resource resource, Guid messageId)
      {
         var setRequest = RemoteProtocolSetRequest.Encode(stream, slot, resource, messageId);

         try
         {
            ((IContextChannel)remoteProtocolService.Get()).OperationTimeout = GetTimeoutForResource(resource);

            // The timeout is set on one proxy and the call made on a second Get, so it only takes
            // effect if the factory returns the same channel.
            var response = remoteProtocolService.Get().Set(setRequest);
            ProcessRemoteResponse(response, resource, Command.Set);
         }
         catch (FaultException<InvalidOperationException> ex)
         {
            throw new InvalidOperationException(ex.Message);
         }
         catch (FaultException<DataMisalignedException> ex)
         {
            throw new DataMisalignedException(ex.Message);
         }
         catch (FaultException<DeviceBusyException> ex)
         {
            throw new DeviceBusyException(ex.Message);
         }
         catch (FaultException<SequenceMismatchException> ex)
         {
            throw new SequenceMismatchException(ex.Message);
         }
      }
      /// <summary>
      /// A bare write sends no data, slot 0 and an empty message id, so no progress is ever
      /// reported for it.
      /// </summary>
      public void Set(Resource resource)
      {
         // Send in dummy set values to make it go
         SetInner(null, 0, resource, Guid.Empty);
      }
      #endregion

      #region IClientEvents

      public void RegisterEvents(IService serviceEvents)
      {
         throw new NotSupportedException();
      }

      public void HeartBeat()
      {
         throw new NotSupportedException();
      }

      #endregion
   }
}
