/*
 * Keeps each subscriber's SD card status bits in a concurrent map and combines them into one
 * status word that is sent to the connected device. Subscribers register with Subscribe, report
 * bits with UpdateSDCardState and leave with Unsubscribe. Registration and removal run on the
 * queue scheduler, and the caller blocks until they finish. Each update and each new device
 * connection queues a recompute, which ORs six known flags across all subscribers and writes the
 * result as a data record. Start must be called before reconnections resend the state.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using Normevex.Core.CommunicationDevice;
using System.IO;
namespace Normevex.Core.Service
{
    /// <summary>
    /// Class used to store the state for the LED lights. 
    /// Client logic can decide to update state based on states such as Failed, Busy, Locked or Present.
    /// Current logic can't block other states to be updated. 
    /// For example, one module can set Locked to 1 and others be unaware and update to a different state.
    /// Without some logic, the state can change to someting else.
    /// </summary>
    public class LEDLightsStateService : ISDCardState, IClientService
    {
        // Dictionary of all the subscribers that can modify SD card states. The actions or events for these subscribers' update defined somewhere else.
        private readonly ConcurrentDictionary<Guid, UInt32> subscriberStateMap;

        // Schedule service to prevent multiple threads accessing it.
        private readonly SchedulerService schedulerService = new SchedulerService() { ScheduleType = ScheduleType.Queue };

        // New task's ID to prevent overriding or cancelling existing tasks the resource is working on.
        private readonly Guid taskId = Guid.NewGuid();

        /// <summary>
        /// Constructor
        /// </summary>
        public LEDLightsStateService()
        {
            subscriberStateMap = new ConcurrentDictionary<Guid, UInt32>();
        }

        /// <summary>
        /// Recomputes the combined status on the scheduler instead of the caller's thread, so the
        /// caller returns before anything is sent.
        /// </summary>
        private void UpdateLEDState()
        {
            schedulerService.Add(taskId, () =>
                {
                    try
                    {
                        // Starts from zero, so bits other than the six checked below never reach
                        // the device. An empty map sends 0.
                        UInt32 aggregateState = 0;

                        // Each of these lines sets one flag if any subscriber has it. Together
                        // they form a bitwise OR limited to these flags. For example, A = Present
                        // and B = Locked|Busy gives Present|Locked|Busy.
                        aggregateState = subscriberStateMap.Any(sub => sub.Value.HasFlag(DataStatusTwo.SDCardPresent)) ? aggregateState.SetFlag(DataStatusTwo.SDCardPresent) : aggregateState;
                        aggregateState = subscriberStateMap.Any(sub => sub.Value.HasFlag(DataStatusTwo.SDCardLocked)) ? aggregateState.SetFlag(DataStatusTwo.SDCardLocked) : aggregateState;
                        aggregateState = subscriberStateMap.Any(sub => sub.Value.HasFlag(DataStatusTwo.SDCardFailed)) ? aggregateState.SetFlag(DataStatusTwo.SDCardFailed) : aggregateState;
                        aggregateState = subscriberStateMap.Any(sub => sub.Value.HasFlag(DataStatusTwo.SDCardBusy)) ? aggregateState.SetFlag(DataStatusTwo.SDCardBusy) : aggregateState;
                        aggregateState = subscriberStateMap.Any(sub => sub.Value.HasFlag(DataStatusTwo.SDCardOverwriting)) ? aggregateState.SetFlag(DataStatusTwo.SDCardOverwriting) : aggregateState;
                        aggregateState = subscriberStateMap.Any(sub => sub.Value.HasFlag(DataStatusTwo.ComExpressFailure)) ? aggregateState.SetFlag(DataStatusTwo.ComExpressFailure) : aggregateState;

                        SendMessage(aggregateState);
                    }
                    catch (Exception e)
                    {
                        // Failures are logged and swallowed, so the scheduler task ends normally.
                        e.Log("Failed to send message to SD card for state change.");
                    }
                });
        }

        /// <summary>
        /// Does nothing when no device is connected. The state is recomputed and sent from
        /// Selector_ConnectionEstablished once a connection is made.
        /// </summary>
        private  void SendMessage(UInt32 state)
        {
            if (DeviceSelector.Selector.IsConnected)
            {
                var logMessage = Environment.NewLine + "LEDLightsStateService::Updating SD Card status: " + state + Environment.NewLine;

                // Only the Present bit is spelled out here, because the first log line already
                // holds the full numeric value.
                if ((state & (uint)DataStatusTwo.SDCardPresent) == 0)
                {
                    logMessage += "LEDLightsStateService::SD Card Stated Updated: NOT SDCardPresent" + Environment.NewLine;
                }
                else
                {
                    logMessage += "LEDLightsStateService::SD Card Stated Updated: SDCardPresent" + Environment.NewLine;
                }

                Log.AtInfo(logMessage + Environment.NewLine);

                // Wraps the state in a one-record list with a fresh Id and serializes it to a
                // stream for the status resource.
                Stream stream = new System.Collections.Generic.List<Record>()
                {
                    new Data()
                    {
                        Id = System.Guid.NewGuid(),
                        StatusTwo = state,
                        Status = 1u
                    }
                }.ToStream();

                DeviceSelector.Selector.ActiveDevice.SetStream(Resource.CMSSD_STATUS, stream);
            }
        }

        public bool Subscribe(Guid subscriberId)
        {
            var subscribed = false;
            // Signalled from inside the scheduled task, so the method can wait for it and return
            // the value the task set.
            var subscribeDone = new System.Threading.ManualResetEventSlim(false);
      
            try
            {
                schedulerService.Add(taskId, () =>
                {
                    // Overwrites any existing entry, so subscribing again clears that subscriber's
                    // bits. This does not queue a recompute.
                    subscriberStateMap[subscriberId] = 0; // initialize the state.
                    subscribed = true;
                    subscribeDone.Set();
                    return;
                });
                // Blocks until the scheduler runs the task. If Add throws, the wait is skipped and
                // false is returned.
                subscribeDone.Wait();
            }
            catch (Exception e)
            {
                e.Log("Failed to subscribe");
            }

            return subscribed;
        }

        public bool UpdateSDCardState(Guid subscriberId, uint sdCardState)
        {
            var updated = false;

            try
            {
                // Unknown subscribers are ignored and get false, so Subscribe must come first.
                if (subscriberStateMap.ContainsKey(subscriberId))
                {
                    // Written directly on the caller's thread. The concurrent map lets this run
                    // alongside the scheduled reads in UpdateLEDState.
                    subscriberStateMap[subscriberId] = sdCardState;

                    // Each update queues a full recompute from every entry, not just this
                    // subscriber's.
                    UpdateLEDState();

                    updated = true;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to update SD card state");
            }

            return updated;
        }

        public bool Unsubscribe(Guid subscriberId)
        {
            var unsubscribed = false;
            var unsubscribeDone = new System.Threading.ManualResetEventSlim(false);

            try 
            {
                schedulerService.Add(taskId, () =>
                    {
                        if (subscriberStateMap.ContainsKey(subscriberId))
                        {
                            uint throwAwayState = 0;
                            // Gives true only if this call removed the entry. A missing id leaves
                            // false.
                            unsubscribed = subscriberStateMap.TryRemove(subscriberId, out throwAwayState);
                        }
                        // Set outside the if, so the wait also ends for unknown ids.
                        unsubscribeDone.Set();
                    });  
                unsubscribeDone.Wait();
            }
            catch (Exception e)
            {
                e.Log("Failed to unsubscribe");
            }

            return unsubscribed;
        }

        public void Start()
        {
            // Hooks connection events so the combined state is pushed to each newly connected
            // device.
            DeviceSelector.Selector.ConnectionEstablished += Selector_ConnectionEstablished;
        }

        private void Selector_ConnectionEstablished()
        {
            UpdateLEDState();
        }
    }
}
