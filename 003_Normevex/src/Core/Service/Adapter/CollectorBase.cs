/*
 * Provides the base of a rack data collector built on a poller-driven state machine. The
 * constructor creates the poller, sets up a RackComponentStatus, registers ProcessCollector as the
 * loop body and starts polling. Start and Stop only raise a flag under a lock, and the next poll
 * pass applies it by calling StartInner or StopInner and moving the state. Each pass then handles
 * the InError state or, once initialized, runs Process followed by ProcessData or Configure.
 * Subclasses override the protected Inner methods, while the public wrappers log failures through
 * HandleCollectorException instead of letting them propagate.
 */
using System;
using System.Threading.Tasks;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Collection;

namespace Normevex.Core.Service.Adapter
{
    public class CollectorBase : IComponentStatus, ICollector, IDisposable, ICollectorEvents, IClientEvents
    {
        #region Protected Fields
        /// <summary>
        /// Drives ProcessCollector at the poll rate and is disposed in Dispose before DisposeInner
        /// runs.
        /// </summary>
        public IPoller                       stateMachinePoller;
        protected ISetpointRackRecord        setpointRackService;
        protected ISetpointRackRecordEvents  setpointRackEvents;         
        #endregion

        #region Private Fields
        /// <summary>
        /// DateTime.MinValue marks that no error start time has been recorded yet, and ProcessError
        /// stamps the time on its first pass in error.
        /// </summary>
        private DateTime                     lastErrorTime = DateTime.MinValue;
        /// <summary>
        /// A collector must stay in error for longer than 30 seconds before recovery is attempted.
        /// </summary>
        private TimeSpan                     processErrorTimespan = new TimeSpan(0,0,30);
        private RackComponentStatus          componentStatus;

        /// <summary>
        /// Guards stateChangeRequest and isStartup, which Start and Stop write from callers while
        /// the poller reads them.
        /// </summary>
        private object          _lock = new object();
        private bool            stateChangeRequest;
        private bool            isStartup;
        #endregion

        #region Constructor
        /// <summary>
        /// The poller starts before the configuration event is subscribed, so polling can begin
        /// with the initial state passed in.
        /// </summary>
        public CollectorBase(Guid rackConfigId, 
                             ISetpointRackRecord rackService, 
                             ISetpointRackRecordEvents rackServiceEvents, 
                             string collectorName, 
                             string collectorType, 
                             RackConfigurationState initialState,
                             int pollRate)
        {
            // Create the poller (used for manual events and raising timeouts correctly)
            stateMachinePoller = new Poller(pollRate, "Collection Poller: " + collectorName);

            // Save off for later
            setpointRackService = rackService;
            // May be null, in which case no new-configuration subscription is made.
            setpointRackEvents  = rackServiceEvents;

            // Initialize the component status
            componentStatus = new RackComponentStatus()
            {
                Id               = Guid.NewGuid(),
                AdapterRackRecordId   = rackConfigId,
                Name             = collectorName,
                Type             = collectorType,
                State            = initialState,
                Status           = Convert.ToInt32(DataStatus.OK),
                ErrorString      = String.Empty
            };

            // Start Collector
            stateMachinePoller.Loop(ProcessCollector);
            // From here on, ProcessCollector runs on the poller's schedule until Dispose.
            stateMachinePoller.Start();

            // Subscribe to New Configuration Events
            if(setpointRackEvents != null)
                setpointRackEvents.NewConfigurationEvent += setpointRackEvents_NewConfigurationEvent;
        }
        #endregion

        #region Events
        /// <summary>
        /// A new configuration only queues a startup request, and the restart happens on the next
        /// poll pass. If queueing throws, the collector moves to InError with the exception
        /// message.
        /// </summary>
        protected void setpointRackEvents_NewConfigurationEvent()
        {            
            try
            {
                Start();
            }
            catch(Exception ex)
            {
                ex.Log("Failed to handle new configuration event.");
                SetState(RackConfigurationState.InError, false, ex.Message);
            }
        }
        #endregion

        #region Protected Interface
        protected virtual string GetDisplayName()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Returns "NO ID" when the status object is null, and otherwise returns the collector name
        /// given at construction.
        /// </summary>
        protected virtual string GetId()
        {
            if(!componentStatus.IsNotNull())
                return "NO ID";
            else
                return componentStatus.Name;
        }
        protected virtual Boolean GetIsInitialized()
        {
            throw new NotImplementedException();
        }
        protected virtual DateTime GetTimeInner()
        {
            throw new NotImplementedException();
        }
        protected virtual Boolean CanSetTimeInner()
        {
            return false;
        }                
        protected virtual void StartInner()
        {
            // Do Nothing
        }
        protected virtual void StopInner()
        {
            // Do Nothing
        }
        protected virtual void ConfigureInner()
        {
            // Do Nothing
        }        
        protected virtual void ProcessInner()
        {
            // Do Nothing
        }
        protected virtual void SetErrorState(Exception ex)
        {
            
        }
        /// <summary>
        /// A pending Start or Stop is applied first. Then a Stopped collector does nothing, an
        /// InError collector only runs ProcessError, and an initialized collector that is not
        /// already Processing runs Process. After Process, it runs ProcessData in the Configured,
        /// Partial or Complete states, or Configure in any other state except Configuring.
        /// </summary>
        public void ProcessCollector()
        {
            try
            {
                // Process Any Pending State Change Requests
                lock(_lock)
                {
                    if(stateChangeRequest)
                    {
                        if(isStartup)
                        {
                            // StartInner runs before the state change, so a subclass is started by
                            // the time Created is reported.
                            StartInner();
                            // Forcing Unknown clears a Stopped state, which SetState would
                            // otherwise refuse to leave, and makes Created differ from the current
                            // state so the update is not skipped as a repeat.
                            componentStatus.State = RackConfigurationState.Unknown;
                            SetState(RackConfigurationState.Created);
                        }
                        else
                        {
                            StopInner();
                            SetState(RackConfigurationState.Stopped);
                        }                        
                    }
                    // Cleared on every pass, so each request is applied at most once.
                    stateChangeRequest = false;
                }
                
                //  Check Error State
                RackConfigurationState state = GetStatus().State;
                if(state != RackConfigurationState.Stopped)
                {
                    if(state == RackConfigurationState.InError)
                    {
                        // While in error, no processing or configuring happens. The pass ends
                        // after the recovery check.
                        ProcessError();
                        return;
                    }

                    // If Initialized Complete (assumes Created)
                    Boolean initialized = false;
                    initialized = IsInitialized();
                    // Being in the Processing state prevents a second round from starting.
                    if(initialized == true && state != RackConfigurationState.Processing)
                    {
                        Process();                    

                        //  Normal State Processing
                        switch(state)
                        {
                            case RackConfigurationState.Configured:
                            case RackConfigurationState.Partial:
                            case RackConfigurationState.Complete:                            
                                Log.It("Processing Data: " + DisplayName, () => ProcessData());
                                break;

                            default:
                                // If we haven't been configured, just try to configure
                                if(state != RackConfigurationState.Configuring)
                                    Log.It(LogAt.Info, "Configuring: " + DisplayName, () => Configure());
                                break;
                        }
                    }
                }                
            }
            catch(Exception ex)
            {
                // Exceptions that the wrappers rethrow, such as OutOfMemoryException, end up here.
                HandleRuntimeException(ex);
            }
        }
        /// <summary>
        /// A TimeoutException puts the collector into InError, so ProcessError can retry later. Any
        /// other exception is logged with its stack trace, and the process exits with code 1.
        /// </summary>
        private void HandleRuntimeException(Exception ex)
        {            
            if(ex is System.TimeoutException)
            {
                SetErrorState(ex);
                ex.Log("Failed to process collector");
                SetState(RackConfigurationState.InError, false, ex.Message);
            }
            else
            {
                ex.Log("Fatal Runtime Exception");
                Log.AtError("Stack Trace: " + ex.StackTrace);
                // If we get an uncoughtable exception.... just shutdown hard for now
                System.Environment.Exit(1);
            }
        }
        protected void SetDataLinkParentId(Guid id)
        {
            componentStatus.ParentId = id;
        }
        /// <summary>
        /// Once the status is Stopped, every state change is ignored. It leaves Stopped only when a
        /// startup request first resets the state to Unknown.
        /// </summary>
        protected void SetState(RackConfigurationState state, Boolean isOverwriting = false, String errorMessage = "")
        {
            // We don't want to set a DataLink back to anything, if it's in the stopped state.
            if (componentStatus.State != RackConfigurationState.Stopped)
            {
                
                // The update is skipped only when both the state and the error text match the
                // current ones. For example, a second InError with the same message is ignored,
                // while InError with a new message is recorded.
                if (!(state == componentStatus.State && String.Compare(errorMessage, componentStatus.ErrorString) == 0))
                {
                    Log.AtInfo(this.DisplayName, "Changing state from: "
                            + this.componentStatus.State + " to: "
                            + state + " Message: " + errorMessage);
                    
                    // If the states don't match, do the update!                    
                    BufferedRack.UpdateDataLinkStatus(componentStatus, state, isOverwriting, errorMessage);

                    // If we are now in an error, remember when it started
                    if (this.componentStatus.State == RackConfigurationState.InError)
                        lastErrorTime = DateTime.Now;
                }
            }

        }                
        /// <summary>
        /// A recovery check needs two passes in error. The first pass with no recorded start time
        /// stamps it. A later pass more than 30 seconds after that stamp asks InnerErrorIsResolved,
        /// and on true returns the collector to Created, which restarts configuration. For an error
        /// at t=0s, a pass at t=20s waits, and a pass at t=31s checks.
        /// </summary>
        protected void ProcessError()
        {
            RackConfigurationState state = GetStatus().State;
            if (state == RackConfigurationState.InError)
            {
                // If we have been in an error state for more than a bit
                DateTime now = DateTime.Now;
                if (lastErrorTime != DateTime.MinValue)
                {
                    if (now.Subtract(lastErrorTime) > processErrorTimespan)
                    {
                        // Check to see if the error is resolved.
                        try
                        {
                            if (InnerErrorIsResolved())
                                SetState(RackConfigurationState.Created);
                        }
                        catch(Exception ex)
                        {
                            // When the resolution check fails, the error is only logged. The
                            // collector stays InError and is checked again on later passes.
                            ex.Log("Failed to resolve error");
                        }
                    }
                    
                }
                else
                {
                    lastErrorTime = now;
                }
            }
        }
        protected virtual void ResetInner()
        {
            // Do Nothing
        }
        protected virtual void DisposeInner()
        {
            // Do Nothing
        }
        protected virtual void ReconfigureCollector()
        {
            // Do Nothing
        }
        protected virtual void ProcessDataInner()
        {
            // Do Nothing
        }
        /// <summary>
        /// One update hook serves three callers, and each passes exactly one non-null argument, so
        /// overrides can tell the kind of update by which argument is set.
        /// </summary>
        protected virtual bool UpdateInner(System.Collections.Generic.IList<AdapterDatabase> destinations, 
                                           RackCollectionConfiguration rackConfig,
                                           RackJobConfiguration rackCollectionInfo)
        {
            return false;
        }
        /// <summary>
        /// By default, an error counts as resolved as soon as the 30-second wait has passed.
        /// </summary>
        protected virtual Boolean InnerErrorIsResolved()
        {
            return true;
        }
        protected virtual Boolean IsSupportedInner(Guid rackId, AdapterDatabase destination, System.Collections.Generic.IList<AdapterDatabase> matchingDestinations)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// By default, the collector itself is its component status.
        /// </summary>
        protected virtual IComponentStatus GetComponentStatus()
        {
            return this;
        }
        protected virtual RackComponentStatus GetStatusInner()
        {
            return componentStatus;
        }
        #endregion

        #region Public Interface
        // Component Status
        public String DisplayName
        {
            get
            {
                return GetDisplayName();
            }
        }
        public String Id
        {
            get
            {
                return GetId();
            }
        }
        public IComponentStatus Status
        {
            get
            {
                return GetComponentStatus();
            }
        }
        public Boolean IsAdaptiveCompression { get; set; }
        /// <summary>
        /// A failure while checking initialization puts the collector into InError and returns
        /// false, so ProcessCollector skips processing on that pass.
        /// </summary>
        public Boolean IsInitialized()
        {
            bool ret = false;
            try
            {
                ret = GetIsInitialized();
            }
            catch (Exception ex)
            {
                SetErrorState(ex);
                ex.Log("Failed to initialize collector: " + DisplayName);
                SetState(RackConfigurationState.InError, false, ex.Message);
            }
            return ret;
        }                    
        /// <summary>
        /// Returns false if the subclass check throws.
        /// </summary>
        public Boolean IsSupported(Guid rackId, AdapterDatabase destination, System.Collections.Generic.IList<AdapterDatabase> matchingDestinations)
        {
            Boolean ret = false;
            try
            {
                ret = IsSupportedInner(rackId, destination, matchingDestinations);
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Is Supported");
            }
            return ret;
        }     
        /// <summary>
        /// Start only records the request, and the actual start happens on the next poll pass. If
        /// Stop is called before that pass, it replaces this request.
        /// </summary>
        public void Start()
        {
            // Send a Changing State Request
            lock (_lock)
            {
                stateChangeRequest = true;
                isStartup = true;
            }
        }        
        public void Stop()
        {
            // Send a Changing State Request
            lock (_lock)
            {
                stateChangeRequest = true;
                isStartup = false;
            }
        }
        public void Configure ()
        {
            try
            {
                // The previous error text is cleared before each configuration attempt.
                componentStatus.ErrorString = String.Empty;
                ConfigureInner();                
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Configure");
            }
        }
        public void Process()
        {
            try
            {
                // Do any work before collection begins
                ProcessInner();
            }
            catch(Exception ex)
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
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Process Data");
            }
        }
        public Boolean UpdateDestinations(System.Collections.Generic.IList<AdapterDatabase> destinations)
        {
            Boolean ret = false;
            try
            {
                ret = UpdateInner(destinations, null, null);
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Update Destinations");
            }
            return ret;
        }
        public Boolean UpdateConfiguration(RackCollectionConfiguration rackConfig)
        {
            Boolean ret = false;
            try
            {
                ret = UpdateInner(null, rackConfig, null);
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Update Configuration");
            }
            return ret;
        }
        public Boolean UpdateRackCollection(RackJobConfiguration rackCollectionInfo)
        {
            Boolean ret = false;
            try
            {
                ret = UpdateInner(null, null, rackCollectionInfo);
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Update Rack Collection");
            }
            return ret;

        }
        public void Reset()
        {
            try
            {
                ResetInner();
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Reset");
            }
        }
        public DateTime GetTime()
        {
            DateTime ret = DateTime.MinValue;
            try
            {
                ret = GetTimeInner();
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Get Time");
            }
            return ret;
        }
        public Boolean CanSetTime()
        {
            Boolean ret = false;
            try
            {
                ret = CanSetTimeInner();
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Can Set Time");
            }
            return ret;
        }
        /// <summary>
        /// The poller is disposed before DisposeInner.
        /// </summary>
        public void Dispose()
        {
            // Stop the manual event poller
            stateMachinePoller.Dispose();

            // Call inner implementation
            DisposeInner();
        }
        /// <summary>
        /// Returns null if GetStatusInner throws.
        /// </summary>
        public RackComponentStatus GetStatus()
        {
            RackComponentStatus retVal = null;
            try
            {
                retVal = GetStatusInner();
            }
            catch(Exception ex)
            {
                HandleCollectorException(ex, "Get Status");
            }
            return retVal;

        }
        #endregion

        #region Events Interfaces
        public event Action<DateTime> ProcessedDataTimestampEvent;
        /// <summary>
        /// Handlers run on a thread-pool task, so the caller does not wait. Handlers for different
        /// timestamps may run concurrently or out of order.
        /// </summary>
        public void ProcessedDataTimestamp (DateTime timestamp)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (ProcessedDataTimestampEvent.IsNotNull())
                        ProcessedDataTimestampEvent(timestamp);
                }
                catch(Exception ex)
                {
                    ex.Log(DisplayName, "Failed to handle processed data timestamp event");
                }
            });
        }
        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotImplementedException();
        }
        public void HeartBeat()
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Every failure is logged, and only OutOfMemoryException is rethrown, which reaches the
        /// exit path in HandleRuntimeException when it happens during a poll pass.
        /// </summary>
        protected void HandleCollectorException(Exception ex, String func)
        {            
            ex.Log("Failed to " + func);
            if (ex is OutOfMemoryException)
                throw ex;
        }
    }
}
