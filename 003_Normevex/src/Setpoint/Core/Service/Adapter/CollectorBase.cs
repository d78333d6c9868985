/*
 * Runs a collector as a polled state machine. A DisposablePoller calls ProcessCollector on every
 * tick. That call first applies any start or stop request queued by Start, Stop or a
 * new-configuration event. Then, depending on the current RackConfigurationState, it waits,
 * retries after an error, configures or processes data. Subclasses do the real work in the
 * protected virtual Inner hooks, and the public wrappers catch their exceptions and move the
 * collector to InError through SetState. SetState updates componentStatus, publishes it to the
 * rack service and raises HasConfiguredEvent. The request flags are shared between callers and the
 * poller thread under stateChangeRequestLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Collection;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;

namespace Setpoint.Core.Service.Adapter
{
    public class CollectorBase : IComponentStatus, ICollector, ICollectorEvents
    {
        /// <summary>
        /// Minimum wait after the last recorded error before ProcessError asks
        /// InnerErrorIsResolved: an error stamped at time t is first rechecked on the first tick
        /// after t plus 30 s.
        /// </summary>
        private readonly TimeSpan processErrorTimespan = new TimeSpan(0, 0, 30);

        protected readonly ISetpointRackRecord SetpointRackService;
        protected readonly ISetpointRackRecordEvents SetpointRackEvents;

        private readonly object stateChangeRequestLock = new object();
        private readonly IDisposablePoller stateMachinePoller;
        private readonly RackComponentStatus componentStatus;
        private readonly string displayName;
        /// <summary>
        /// Stamped by SetState when the state becomes InError. MinValue means there is no stamp
        /// yet; ProcessError then stamps it itself and waits a full interval.
        /// </summary>
        private DateTime lastErrorTime = DateTime.MinValue;
        /// <summary>
        /// Pending request set by Start or Stop and cleared by the next ProcessCollector, always
        /// under stateChangeRequestLock. isStartup says which kind it is, so if both are called
        /// before a tick only the last one takes effect.
        /// </summary>
        private bool stateChangeRequest;
        private bool isStartup;

        protected CollectorBase(Guid rackConfigId, ISetpointRackRecord rackService, ISetpointRackRecordEvents rackServiceEvents, string collectorName, string collectorType,
            RackConfigurationState initialState, StatusDisplayOrder displayOrder, int pollRate)
        {
            SetpointRackService = rackService;
            SetpointRackEvents = rackServiceEvents;

            // With collectorType X and collectorName Y the display name is X::Y, and the poller is
            // named with it too.
            displayName = collectorType + "::" + collectorName;
            Type = collectorType;

            // Name and Type both get collectorType, and the Id property returns Name, so Id is the
            // type string, not this Guid. The collector starts in initialState with an empty error
            // string.
            componentStatus = new RackComponentStatus
            {
                Id = Guid.NewGuid(),
                AdapterRackRecordId = rackConfigId,
                Name = collectorType,
                Type = collectorType,
                State = initialState,
                DisplayOrder = (int) displayOrder,
                Status = Convert.ToInt32(65538u),
                ErrorString = string.Empty
            };

            // this can be null
            if (pollRate > 0)
            {
                stateMachinePoller = new DisposablePoller(pollRate, displayName);
                // componentStatus is assigned above, so even a very early tick reads a status.
                stateMachinePoller.Loop(ProcessCollector);
                // Starting here means ticks can run before a subclass constructor body has
                // finished, so overrides reached from ProcessCollector may still see subclass
                // fields unset. With pollRate 0 or less nothing polls, and Start or Stop requests
                // are applied only when ProcessCollector is called directly, as Dispose does for a
                // pending stop.
                stateMachinePoller.Start();
            }

            if (SetpointRackEvents != null)
            {
                SetpointRackEvents.NewConfigurationEvent += SetpointRackEventsNewConfigurationEvent;
            }
        }

        /// <summary>
        /// A new configuration only queues a start, and the restart and reconfiguration happen on
        /// the next tick. If queuing throws, the collector goes to InError with the exception
        /// message.
        /// </summary>
        private void SetpointRackEventsNewConfigurationEvent()
        {
            try
            {
                Start();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to handle new configuration event.");

                SetState(RackConfigurationState.InError, false, ex.Message);
            }
        }


        /// <summary>
        /// One step of the state machine. For a fresh start, tick one runs StartInner and sets
        /// Created. If the subclass reports itself initialized, that tick also runs Process and
        /// then Configure, because Created falls in the default branch. Once the subclass reaches
        /// Configured, Partial or Complete, later ticks run Process and then ProcessData. Ticks in
        /// Configuring run only Process, ticks in Processing or Stopped do nothing, and ticks in
        /// InError only try recovery.
        /// </summary>
        public void ProcessCollector()
        {
            try
            {
                lock (stateChangeRequestLock)
                {
                    if (stateChangeRequest)
                    {
                        if (isStartup)
                        {
                            // StartInner and StopInner are not wrapped like the other hooks. An
                            // exception from either reaches HandleRuntimeException below, and
                            // anything other than a timeout ends the process.
                            StartInner();

                            // Setting Unknown first moves the state off Stopped, so the SetState
                            // guard that ignores changes while Stopped lets a restart through, and
                            // the change to Created is logged and published. If the state is
                            // already Created, SetState acts only when the error message differs.
                            if (componentStatus.State != RackConfigurationState.Created)
                            {
                                componentStatus.State = RackConfigurationState.Unknown;
                            }

                            SetState(RackConfigurationState.Created);
                        }
                        else
                        {
                            StopInner();

                            // From here on SetState ignores every state change until a queued
                            // Start is applied.
                            SetState(RackConfigurationState.Stopped);
                        }
                    }

                    // Cleared even when nothing was pending, so each request is applied at most
                    // once.
                    stateChangeRequest = false;
                }

                // The state is read once here. The switch below uses this value, not any state
                // that Process may have set.
                var state = GetStatus().State;

                if (state == RackConfigurationState.Stopped)
                {
                    return;
                }

                if (state == RackConfigurationState.InError)
                {
                    ProcessError();
                    return;
                }

                // A failing initialization check inside IsInitialized sets InError, so the next
                // tick goes to ProcessError.
                if (!IsInitialized() || state == RackConfigurationState.Processing)
                {
                    return;
                }

                Process();

                switch (state)
                {
                    case RackConfigurationState.Configured:
                    case RackConfigurationState.Partial:
                    case RackConfigurationState.Complete:
                        Log.It("Processing Data: " + DisplayName, ProcessData, 10000);
                        break;
                    default:
                        // Configuring means a configuration is already under way, so Configure is
                        // not started again. Any other state not matched above starts one.
                        if (state != RackConfigurationState.Configuring)
                        {
                            Log.It("Configuring: " + DisplayName, Configure, 0);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                HandleRuntimeException(ex);
            }
        }

        /// <summary>
        /// Only timeouts are treated as recoverable: the SetErrorState hook runs, the collector
        /// goes to InError, and ProcessError retries later. Any other exception reaching here logs
        /// its stack trace and terminates the whole process with exit code 1. This includes an
        /// OutOfMemoryException rethrown by HandleCollectorException.
        /// </summary>
        private void HandleRuntimeException(Exception ex)
        {
            if (ex is TimeoutException)
            {
                SetErrorState(ex);
                ex.Log("Failed to process collector");
                SetState(RackConfigurationState.InError, false, ex.Message);
                return;
            }

            ex.Log("Fatal Runtime Exception");

            Log.AtError("Stack Trace: " + ex.StackTrace);

            Environment.Exit(1);
        }

       protected void SetDataLinkParentId(Guid id)
        {
            componentStatus.ParentId = id;
        }

        /// <summary>
        /// Applies a change only when the state differs, the error message differs (compared
        /// ignoring case), or isForced is set, and never while Stopped. The checks after the
        /// BufferedRack update read componentStatus.State, so they act on whatever state that
        /// update left. For example, calling SetState(InError, false, "timeout") twice publishes
        /// and stamps lastErrorTime only once, so a repeated identical error does not restart the
        /// 30 s wait.
        /// </summary>
        protected void SetState(RackConfigurationState state, bool isOverwriting = false, string errorMessage = "", bool isForced = false)
        {
            if (componentStatus.State == RackConfigurationState.Stopped)
            {
                return;
            }

            if ((state != componentStatus.State ||

                string.Compare(errorMessage, componentStatus.ErrorString, true, CultureInfo.CurrentCulture) != 0) || isForced)
            {
                Log.AtInfo("Changing state from: " + componentStatus.State + " to: " + state + " Message: " + errorMessage);

                BufferedRack.UpdateDataLinkStatus(componentStatus, state, isOverwriting, errorMessage);

                if (SetpointRackService.IsNotNull())
                {
                    // Publishes a single Data record keyed by the component Guid. It carries the
                    // numeric status as both Status and Value and is stamped in UTC.
                    var records = new List<Record>
                    {
                        new Data {Id = componentStatus.Id, Status = (uint) componentStatus.Status, Value = componentStatus.Status, TimeStamp = DateTime.UtcNow}
                    };

                    SetpointRackService.SetStatus(records);
                }

                if (componentStatus.State == RackConfigurationState.InError)
                {
                    lastErrorTime = DateTime.UtcNow;
                }

                // HasConfigured raises its event on a task, so handlers do not run under
                // stateChangeRequestLock when this is reached from ProcessCollector.
                if (componentStatus.State == RackConfigurationState.Configured)
                {
                    HasConfigured();
                }
            }
        }

        /// <summary>
        /// Recovery step for InError. If InnerErrorIsResolved returns false, lastErrorTime is not
        /// restamped, so once 30 s have passed the check runs on every following tick. A true
        /// result sets Created, and the next tick configures again. An exception from the check is
        /// only logged.
        /// </summary>
        private void ProcessError()
        {
            if (GetStatus().State != RackConfigurationState.InError)
            {
                return;
            }

            var now = DateTime.UtcNow;

            if (lastErrorTime != DateTime.MinValue)
            {
                if ((now - lastErrorTime) > processErrorTimespan)
                {
                    try
                    {
                        if (InnerErrorIsResolved())
                        {
                            SetState(RackConfigurationState.Created);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to resolve error");
                    }
                }
            }
            else
            {
                lastErrorTime = now;
            }
        }


        protected string GetDisplayName()
        {
            return displayName;
        }

        private string GetId()
        {
            return componentStatus.IsNotNull() ? componentStatus.Name : "NO ID";
        }

        /// <summary>
        /// Default hooks that throw (GetIsInitialized, GetTimeInner, IsSupportedInner) make their
        /// public wrappers put the collector in InError, so a subclass has to override every one of
        /// these it is used through.
        /// </summary>
        protected virtual bool GetIsInitialized()
        {
            throw new NotImplementedException("Is Initialized Not Defined");
        }
        
        protected virtual DateTime GetTimeInner()
        {
            throw new NotImplementedException("Time Inner Not Defined");
        }

        protected virtual bool CanSetTimeInner()
        {
            return false;
        }

        protected virtual void StartInner()
        {
        }

        protected virtual void StopInner()
        {
            
        }
        protected virtual void ConfigureInner()
        {
            
        }

        protected virtual void ProcessInner()
        {
            
        }

        protected virtual void SetErrorState(Exception ex)
        {
            
        }

        protected virtual void ProcessDataInner()
        {
            
        }

        protected virtual bool UpdateInner(AdapterDeviceRecordView deviceConfig)
        {
            return false;
        }

        protected virtual void ResetInner()
        {
            
        }

        /// <summary>
        /// Ends the ProcessCollector loop and disposes the poller; Dispose calls this last.
        /// </summary>
        protected virtual void DisposeInner()
        {
            if (stateMachinePoller.IsNotNull())
            {
                stateMachinePoller.EndLoop(ProcessCollector);
                stateMachinePoller.Dispose();
            }
        }

        /// <summary>
        /// By default the error counts as resolved, so without an override the collector goes back
        /// to Created 30 s after entering InError.
        /// </summary>
        protected virtual bool InnerErrorIsResolved()
        {
            return true;
        }

        protected virtual bool IsSupportedInner(AdapterDeviceRecordView deviceConfig)
        {
            throw new NotImplementedException("Is Supported Not Defined");
        }

        /// <summary>
        /// Status returns this object unless a subclass supplies another IComponentStatus.
        /// </summary>
        protected virtual IComponentStatus GetComponentStatus()
        {
            return this;
        }

        private RackComponentStatus GetStatusInner()
        {
            return componentStatus;
        }

        public string DisplayName
        {
            get
            {
                return GetDisplayName();
            }
        }
        public string Id
        {
          get
          {
              return GetId();
          }
        }
        public string Type { get; }
        public IComponentStatus Status
        {
            get
            {
                return GetComponentStatus();
            }
        }

        public bool IsAdaptiveCompression { get; set; }

        /// <summary>
        /// Returns false on any failure. A failure also runs SetErrorState and sets InError with a
        /// translated message instead of the exception text.
        /// </summary>
        public bool IsInitialized()
        {
            var result = false;

            try
            {
               result =  GetIsInitialized();
            }
            catch (Exception ex)
            {
                SetErrorState(ex);
                ex.Log("Failed to initialize collector: " +DisplayName);

                SetState(RackConfigurationState.InError, false, "AFPIFailedToInitializeConnection".Translate());
            }

            return result;
        }

        public bool IsSupported(AdapterDeviceRecordView device)
        {
            var result = false;
            
            try
            {
               result = IsSupportedInner(device);
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Is Supported");
            }
            return result;
        }

        /// <summary>
        /// Start and Stop only queue a request under the lock, and the poller thread does the work
        /// on its next tick.
        /// </summary>
        public void Start()
        {
            lock (stateChangeRequestLock)
            {
                stateChangeRequest = true;
                isStartup = true;
            }
        }

        public void Stop()
        {
            lock (stateChangeRequestLock)
            {
                stateChangeRequest = true;
                isStartup = false;
            }
        }

        /// <summary>
        /// Clears the error string directly, without SetState. A later SetState with the same state
        /// and an empty message is therefore ignored, while one that carries a message is
        /// published.
        /// </summary>
        public void Configure()
        {
            try
            {
                componentStatus.ErrorString = string.Empty; // reset error string when configuring
                ConfigureInner();
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Configure");
            }
        }

        public void Process()
        {
            try
            {
                ProcessInner();
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Process");
            }
        }

        public void ProcessData()
        {
            try
            {
                ProcessDataInner();
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Process Data");
            }
        }


        public bool Update(AdapterDeviceRecordView deviceConfig)
        {
            var result = false;

            try
            {
                result = UpdateInner(deviceConfig);
                
            }
            catch (Exception ex)
            {
               HandleCollectorException(ex, "Update Collector");
            }
            return result;
        }

        public void Reset()
        {
            
            try
            {
                ResetInner();
                
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Reset");
            }
        }

        /// <summary>
        /// DateTime.MinValue tells the caller that the time could not be read.
        /// </summary>
        public DateTime GetTime()
        {
            var result = DateTime.MinValue;
            try
            {
                result = GetTimeInner();
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Get Time");
            }

            return result;
        }


        public bool CanSetTime()
        {
            var result = false;
            try
            {
                result = CanSetTimeInner();
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Can Set Time");
            }
            return result;
        }

        public void Dispose()
        {
            stateMachinePoller?.Dispose();
            // A stop requested just before (a collector is removed with Stop, then Dispose) is
            // applied here, as the next tick would: StopInner writes what was collected.
            if (stateChangeRequest && !isStartup)
            {
                ProcessCollector();
            }

            if (SetpointRackEvents != null)
            {
                SetpointRackEvents.NewConfigurationEvent -= SetpointRackEventsNewConfigurationEvent;
            }

            // Runs after the event handler is removed, so new-configuration events no longer queue
            // starts.
            DisposeInner();
        }

        public RackComponentStatus GetStatus()
        {
            RackComponentStatus status = null;
            
            try
            {
                status = GetStatusInner();
            }
            catch (Exception ex)
            {
                HandleCollectorException(ex, "Get Status");
            }
            return status;
        }

        // these events are here because we want to actively push data when something is attempting to listen
        public event Action<DateTime> ProcessedDataTimestampEvent;
        public event Action HasConfiguredEvent;

        /// <summary>
        /// Raises the event on a thread-pool task and returns at once. A handler's exception is
        /// logged, not passed back to the caller.
        /// </summary>
        public void ProcessedDataTimestamp(DateTime timestamp)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (ProcessedDataTimestampEvent.IsNotNull())
                    {
                        ProcessedDataTimestampEvent(timestamp);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to handle processed data timestamp event");
                }
            });
        }

        public void HasConfigured()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (HasConfiguredEvent.IsNotNull())
                    {
                        HasConfiguredEvent();
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to handle has configured event");
                }
            });
        }

        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotImplementedException("Register Events Not Defined");
        }

        public void HeartBeat()
        {
            throw new NotImplementedException("HeartBeat Not Defined");
        }

        /// <summary>
        /// Shared catch for the public wrappers. OutOfMemoryException is rethrown to the caller,
        /// and every other exception sets InError with its message, which ProcessError later tries
        /// to clear.
        /// </summary>
        private void HandleCollectorException(Exception ex, string func)
        {
            ex.Log("Failed to " + func);

            if (ex is OutOfMemoryException)
            {
                throw ex;
            }

            SetState(RackConfigurationState.InError, false, ex.Message);
        }
    }
}
