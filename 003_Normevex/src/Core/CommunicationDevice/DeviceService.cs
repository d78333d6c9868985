/*
 * Serializes protocol commands for discovered devices behind a WCF service. Each public read or
 * write is wrapped as an unstarted task and added to one BlockingCollection, and a single
 * background loop runs the tasks one at a time while the caller blocks on the result. Devices are
 * looked up through the discovery object when each task runs. The state machine holds the active
 * device and receives faults. Large stream writes set a shared freeze flag that turns away new
 * queued commands until the write finishes, and progress goes to the registered client event
 * sinks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading.Tasks;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using System.IO;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// PerSession with Multiple concurrency lets calls on a session overlap, so device traffic is
    /// ordered only by the queue below, not by WCF.
    /// </summary>
    [ServiceBehavior(
          InstanceContextMode = InstanceContextMode.PerSession,
          ConcurrencyMode = ConcurrencyMode.Multiple,
          IncludeExceptionDetailInFaults = true,
          MaxItemsInObjectGraph = Int32.MaxValue
          )]
    public class DeviceService : IDeviceService
    {
        #region properties

        private IDiscovery discovery;
        /// <summary>
        /// Holds tasks that are created but not started; only DeQueueingLoop runs them, and adding
        /// after CompleteAdding throws instead of queueing.
        /// </summary>
        private BlockingCollection<Task> messageQueue;
        
        private Task deQueueingTask;
        private DeviceStateMachine stateMachine;
        private Func<IDeviceServiceEvents> events;
        private ConfigurationRetrieve configRetrieve;
        private ClientEventsCollection<IDeviceServiceEvents> clientEventsCollection = new ClientEventsCollection<IDeviceServiceEvents>();
        /// <summary>
        /// Set while a large SetStream transfer is in flight; volatile because EnqueueGuards reads
        /// it outside lockObject from concurrent WCF calls.
        /// </summary>
        private volatile bool freeze_queue;
        /// <summary>
        /// Guards the check-and-set of freeze_queue in FreezeIt.
        /// </summary>
        private object lockObject = new object();

        #endregion

        #region constructor

        public DeviceService(IDiscovery discovery, IStore cache, IStore templateStore, DeviceStateMachine stateMachine, Func<IDeviceServiceEvents> events)
        {
            this.stateMachine = stateMachine;
            // Back reference so the state machine can call into this service.
            stateMachine.Service = this;

            this.discovery = discovery;
            this.events = events;

            messageQueue = new BlockingCollection<Task>();
            
            
            // The consumer loop is already running when discovery.Start is called, so commands
            // queued during discovery startup get processed.
            deQueueingTask = Task.Factory.StartNew(DeQueueingLoop);
            discovery.Start(this);          
            configRetrieve = new ConfigurationRetrieve(cache);
        }
	   
        #endregion

        public void Register()
        {
            // Gets a callback from the events factory and adds it to the collection that
            // SendProgressupdate raises to.
            clientEventsCollection.AddEvent(events());
        }

        public void ForceDisconnect(Guid deviceId, bool hardDisconnect = false)
        {
            Log.AtWarning("Disconnecting device service: " + deviceId);

            // Without hardDisconnect the call only logs; only the hard path reports the device as
            // faulted to the state machine.
            if (hardDisconnect)
            {
                stateMachine.Faulted(deviceId);
            }
        }
        
        public void Cancel(Guid deviceId, Guid id)
        {
            // Cancel goes straight to the protocol instead of through the queue, so it can reach a
            // device while a queued command is still running on the loop.
            discovery.Has(deviceId).Not().Throws<KeyNotFoundException>("Device Id not found, so we are unable to process device service command");
            discovery.Get(deviceId).Cancel(id);
        }

        public Stream GetStreamArgs(Guid deviceId, Resource resource, List<Record> record, int slot = 0)
        {
            // Plain slot reads always allow the increment.
            return GetStreamArguments(deviceId, resource, record, true, slot);
        }

        public Stream GetStreamArguments(Guid deviceId, Resource resource, List<Record> record, bool canIncrement, int slot = 0)
        {
            Stream result = null;
            try
            {
                // Blocks the WCF call until the loop has run the command. A failure arrives
                // wrapped in AggregateException, which HandleProtocolExceptions unwraps, and if
                // the handler returns, null is returned to the caller.
                result = Enqueue(deviceId, proto => proto.Get(resource, record, slot, canIncrement)).Result;
            }
            catch (Exception ex)
            {
                HandleProtocolExceptions(deviceId, ex);
            }
            return result;
        }

        public Stream GetStream(Guid deviceId, Resource resource)
        {
            Stream result = null;
            try
            {
                result = Enqueue(deviceId, proto => proto.Get(resource)).Result;
            }
            catch (Exception ex)
            {
                HandleProtocolExceptions(deviceId, ex);
            }
            return result;
        }

        public Stream GetSlotStream(Guid deviceId, Resource resource, int slot)
        {
            // A slot read carries no records.
            return GetStreamArgs(deviceId, resource, null, slot);
        }

        public void Set(Guid deviceId, Resource resource)
        {
            try
            {
                 Enqueue(deviceId, p => p.Set(resource)).UnwrapWait();
            }
            catch (Exception ex)
            {
                HandleProtocolExceptions(deviceId, ex);
            }
        }

        public void SetStream(Set message)
        {
            try
            {
                // Body is copied into a MemoryStream so its full Length is known for the freeze
                // decision and the transfer works on its own seekable copy.
                Stream stream = new MemoryStream();
                message.Body.CopyTo(stream);
                var needToFreeze = FreezeIt(stream);
                try
                {
                    // EnqueueDirect skips EnqueueGuards, because the freeze check there would turn
                    // away this very transfer once FreezeIt has set freeze_queue.
                    EnqueueDirect(message.DeviceId, p => p.Set(stream, message, progress => SendProgressupdate(message.MessageId, progress))).UnwrapWait();
                }
                finally
                {
                    // Only the call that set the flag clears it, so a write that did not freeze
                    // the queue leaves another transfer's freeze in place.
                    if (needToFreeze)
                        freeze_queue = false;
                }
            }
            catch (Exception ex)
            {
                // DeviceBusyException here comes from the freeze checks, so the message was never
                // queued and is logged as skipped.
                if (ex is DeviceBusyException)
                {
                    Log.AtError("Skipped message: " + message.Resource + " slot: " + message.Slot);
                }
                HandleProtocolExceptions(message.DeviceId, ex);
            }
        }

        private bool FreezeIt(Stream stream)
        {
            var result = false;
            lock (lockObject)
            {
                freeze_queue.Throws<DeviceBusyException>("Device Service Is Busy");

                // Example: a 10000-byte body is sent without freezing, while a 10001-byte body
                // freezes the queue and makes FreezeIt return true. The busy check and the set
                // happen under one lock, so two large writes cannot both pass.
                if (stream.Length > 10000)
                {
                    result = freeze_queue = true;
                }
            }
            return result;
        }

        public void SendProgressupdate(Guid id, float percent)     
        {
            // Raised on a separate task so a slow client callback does not hold up the queued Set
            // that reports the progress.
            Task.Factory.StartAction(() =>
            {
                clientEventsCollection.RaiseEvent(d => d.ProgressUpdate(id, percent));
            });
        }

        private void HandleProtocolExceptions(Guid id, Exception ex)
        {
            // The inner exception is logged as a remote error when it is EndpointNotFoundException
            // and as a USB error otherwise.
            if (ex.InnerException.IsNotNull())
            {
                if (ex.InnerException is EndpointNotFoundException)
                {
                    ex.InnerException.Log("REMOTE FATAL ERROR");
                }
                else
                {
                    ex.InnerException.Log("USB FATAL ERROR");
                }
            }
            

            // An IOException at the top level or one level down marks the device given by id as
            // faulted.
            if (ex is IOException || ex.InnerException.IsNotNull() && ex.InnerException is IOException )  //Exception will be in the inner exception to the DataBuilder, top level will be an execption
            {
                stateMachine.Faulted(id);
            }

            // Blocking on a task's Result surfaces failures as AggregateException, so the endpoint
            // check and the fault chain are applied to the inner exception; the outer exception
            // then goes through the same chain at the end.
            if (ex is AggregateException)
            {
                if (ex.InnerException is EndpointNotFoundException)
                {
                    ex.Log("Handling inner exception by disconnecting");
                    // Targets the active device, or Guid.Empty when there is none; with the soft
                    // default flag this only logs.
                    ForceDisconnect(stateMachine.ActiveDevice.IsNotNull() ?
                                       stateMachine.ActiveDevice.Id : Guid.Empty);
                }
                ex.InnerException.Fault<DataMisalignedException>().Fault<DeviceBusyException>().Fault<SequenceMismatchException>().Fault<Exception, InvalidOperationException>();

            }
            else if (ex is EndpointNotFoundException)
            {
                ex.Log("Handling exception by disconnecting");
                ForceDisconnect(stateMachine.ActiveDevice.IsNotNull() ?
                                       stateMachine.ActiveDevice.Id : Guid.Empty);
            }
            ex.Fault<DataMisalignedException>().Fault<DeviceBusyException>().Fault<SequenceMismatchException>().Fault<Exception, InvalidOperationException>();
        }
        

        /// <summary>
        /// Attempts to change the config if the device is the connected active device
        /// </summary>
        /// <returns>true if a config change was registered</returns>
        public bool ConfigChange(Device device)
        {
            var result = false;
            IDevice activeDevice = GetActiveDevice();
            // A change is accepted only for the active, connected device that does not ignore
            // config sequence changes; for example, a matching Id with a disconnected status only
            // logs the three conditions.
            if (activeDevice.IsNotNull() &&
                activeDevice.Id == device.Id && activeDevice.Status == CommunicationStatus.Connected && !activeDevice.IgnoreConfigSequenceChanges) 
            {
                Log.AtWarning("Queueing Config Change");
                
                // The transaction stays open until the state machine runs the callback that
                // disposes it.
                IDisposable transaction = device.TransactionStart();
                stateMachine.ConfigChange(device, () => transaction.Dispose());
                result = true;

            }
            else if (activeDevice != null)
            {
                Log.AtWarning ("Skipping config change, is device: " + (activeDevice.Id == device.Id) +
                    ", Is Connected: " + (activeDevice.Status == CommunicationStatus.Connected) +
                    ", ignore: " + activeDevice.IgnoreConfigSequenceChanges);
            }
            return result;
        }

        public IDevice GetActiveDevice()
        {
            return stateMachine.IsNotNull() ? stateMachine.ActiveDevice : null;
        }

        public void SetActiveDevice(Device device)
        {
            try
            {
                // A failure from the state machine setter is logged and handled against the new
                // device's Id.
                stateMachine.ActiveDevice = device;
            }
            catch (Exception ex)
            {
                ex.Log("DeviceService.SetActive(...)".AppendBefore("DeviceService.cs "));
                HandleProtocolExceptions(device.Id, ex);
            }
        }

        #region queueing logic

        private Task Enqueue(Guid deviceId, Action<IProtocol> action)
        {
            // The device must be known and the queue not frozen before anything is added.
            EnqueueGuards(deviceId);

            return EnqueueDirect(deviceId, action);
        }

        private Task EnqueueDirect(Guid deviceId, Action<IProtocol> action)
        {
            // The device is resolved when the loop runs the task, not when the task is queued.
            var command = new Task(() => action(discovery.Get(deviceId)));
            messageQueue.Add(command);
            return command;
        }

        private Task<T> Enqueue<T>(Guid  deviceId, Func<IProtocol, T> command)
        {
            EnqueueGuards(deviceId);
            return  EnqueueDirect(deviceId, command);
        }

        private Task<T> EnqueueDirect<T>(Guid deviceId, Func<IProtocol, T> command)
        {
            var task = new Task<T>(() => command(discovery.Get(deviceId)));
            messageQueue.Add(task);
            return task;
        }

        private void EnqueueGuards(Guid deviceId)
        {
            discovery.Has(deviceId).Not().Throws<KeyNotFoundException>("Device Id not found, so we are unable to process device service command");
            freeze_queue.Throws<DeviceBusyException>("Device Service Is Busy");
        }

        private void DeQueueingLoop()
        {
            int lastReportedCount = 0;
            // GetConsumingEnumerable blocks while the queue is empty and ends only after
            // CompleteAdding, once the remaining items are drained.
            foreach (var task in messageQueue.GetConsumingEnumerable())
            {
                // Runs the task on this loop thread. An exception from the command is stored in
                // the task for the waiting caller, so the loop goes on to the next item.
                task.RunSynchronously();
                // Logs only after the count has moved by more than 10 since the last report; e.g.
                // last 0 and count 11 logs and stores 11, and a later count of 0 logs again.
                if (Math.Abs(messageQueue.Count - lastReportedCount) > 10)
                {
                    Log.AtError("Device Queue at " + messageQueue.Count);
                    lastReportedCount = messageQueue.Count;
                }
            }
        }
        #endregion

        #region IService Impl

        public void Retrieve (Guid deviceId, Stores store)	
        {
            var stream = GetStream(deviceId, Resource.MainConfig);
            // An empty configuration read leaves the store untouched.
            if (stream.Length == 0)
                return;
            var received = configRetrieve.Prepare(stream);
            
            // The prepared records go to the store selected by the Stores key in All.AllStores.
            var storage = All.AllStores[store];
            storage.Send(received);
        }

        /// <summary>
        /// The reverse of Retrieve: the records of the given store are written to the device's
        /// main configuration.
        /// </summary>
        public void Send(Guid deviceId, Stores store)
        {
            // Goes through SetStream, so a large configuration freezes the queue; the fresh
            // MessageId tags its progress updates.
            SetStream(new Set { DeviceId = deviceId, MessageId = Guid.NewGuid(), Resource = Resource.MainConfig, Body = All.AllStores[store].Retrieve() });
        }

        /// <summary>
        /// Has no body, so a call only completes the round trip.
        /// </summary>
        public void HeartBeat()
        {

        }

        #endregion

        public void Dispose()
        {
            // Lets the loop finish the queued tasks and exit; later enqueues fail on Add.
            messageQueue.CompleteAdding();
        }

        public void BeginTransaction()
        {
            IDevice device = GetActiveDevice();
            
            if (device.IsNull())
            {
                Log.AtError("Device was null while setting up transaction");  
                return;
            }
            // The device counter is raised before the protocol begins its transaction, and
            // EndTransaction lowers it before ending the protocol transaction.
            device.IncrementTransactionCounter();

            discovery.Get(device.Id).BeginTransaction();
        }

        public void EndTransaction()
        {
            try
            {
                IDevice device = GetActiveDevice();
                if (device.IsNotNull())
                {
                    device.DecrementTransactionCounter();

                    discovery.Get(device.Id).EndTransaction();
                }
                else
                {
                    Log.AtWarning("Ending transaction without an active device...");
                }
            }
            catch (Exception ex)
            {
                ex.Log("end transaction failed");
                // This should be converted directly into a wcf operation exception, so the client can trap this and act on it
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Activates a simulator USB connection.
        /// </summary>
        public bool ActivateSimulator(string filename)
        {
            return discovery.ActivateSimulator(filename);
        }

        public void DeactivateSimulator()
        {
            try
            {
                // Failures here are only logged.
                discovery.DeactivateSimulator();
            }
            catch (Exception e)
            {
                e.Log("Failed to deactivate simulator");
            }
        }
    }
}
