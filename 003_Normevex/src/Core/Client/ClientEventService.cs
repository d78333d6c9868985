/*
 * Mirrors stored events onto channel displays. After Start, alarm events and channel-failure
 * events are added to the display of the channel matching their Source, deletions are removed, and
 * acknowledgement updates are applied. All display work goes through UI.Update. The Deleted
 * handler only queues deletions, and ProcessDeleteEvents applies them later on the poller loop.
 * When the display configuration loads, every stored EventView is replayed through the add path so
 * the new displays start filled.
 */
#region Usings

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using Normevex.Core.Model;
#endregion

namespace Normevex.Core.Client
{
    [SuppressMessage("Setpoint.Rules.Custom", "ShouldLog")]
    public class ClientEventService : IClientService
    {
        private const int NumberOfChannelEventsToStore = 2;

        private IStore eventsStore;

        /// <summary>
        /// Hands deleted records from the Deleted handler to the poller loop; ConcurrentQueue lets
        /// both sides use it without a lock.
        /// </summary>
        private ConcurrentQueue<Record> delete_events = new ConcurrentQueue<Record>();

        private IActiveDisplayConfig activeDisplayConfig;

        public ClientEventService(IActiveDisplayConfig activeDisplayConfig, IStore eventsStore, IPoller poller)
        {
            this.eventsStore = eventsStore;
            this.activeDisplayConfig = activeDisplayConfig;

            // The delete loop is registered here, before Start subscribes to Deleted, so until
            // then it finds an empty queue.
            poller.Loop(ProcessDeleteEvents);
        }

        public void Start()
        {
            eventsStore.Added += EventsStore_Added;

            eventsStore.Deleted += EventsStore_Deleted;

            eventsStore.Updated += OnEventAcknowledgementChanged;

            this.activeDisplayConfig.ConfigurationLoaded += activeDisplayConfig_ConfigurationLoaded;
        }

        public void EventsStore_Deleted(IEnumerable<Record> events)
        {
            ActionExceptionHandler.HandleException(() =>
                {
                    events.Each(
                        e => { delete_events.Enqueue(e); });
                }, "ClientEventService", "EventsStore_Deleted");
        }

        private void ProcessDeleteEvents()
        {
            Log.It("Client Event Service Event Store Deleted", () =>
            {
                try
                {
                    int qCount = 0;

                    Record ev = null;
                    // At most 10 deletions are applied per poll; the rest stay queued for the next poll.
                    while (qCount < 10 && delete_events.TryDequeue(out ev))
                    {
                        qCount++;
                        // A record that is not an EventView becomes null here and Filter then
                        // throws; the catch logs this and ends the pass, leaving later items
                        // queued.
                        var eventView = ev as EventView;

                        if (Filter(eventView))
                        {
                            if (this.activeDisplayConfig.IsNotNull())
                            {
                                var channelMatch = this.activeDisplayConfig.GetCorrespondingChannel(eventView.Source);

                                if (channelMatch.IsNotNull() && channelMatch.ChannelDisplay.IsNotNull())
                                {
                                    // Deletes go to the UI thread at Normal priority; channelMatch
                                    // and eventView are declared inside the loop, so each queued
                                    // update keeps its own pair.
                                    UI.Update(() =>
                                    {
                                        channelMatch.ChannelDisplay.DeleteEvent(eventView);

                                    }, "channel display delete", DispatcherPriority.Normal);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    e.Log("ClientEventService::EventStore_Deleted: " + e.Message);
                }

            });
        }

        private bool Filter(EventView eventView)
        {
            // Passes alarm-resource events and any event whose Event is ChannelFailureNotOK; other
            // events never reach a display through the add or delete paths, while acknowledgements
            // skip this check.
            return eventView.EventType == Resource.AlarmEvents ||
                (eventView.Event == EventType.ChannelFailureNotOK);
        }

        private void activeDisplayConfig_ConfigurationLoaded()
        {
            ActionExceptionHandler.HandleException(() =>
            {
                // Loads every stored EventView, passing a new EventView to All, and feeds the
                // result to the add path.
                var events = eventsStore.All<EventView>(new EventView());

                EventsStore_Added(events);
            }, "ClientEventService", "activeDisplayConfig_ConfigurationLoaded");
        }

        private void EventsStore_Added(IEnumerable<Record> eventsAdded)
        {
            try
            {
                foreach (var evt in eventsAdded)
                {
                    // The direct cast throws for any other record type, and the catch then logs it
                    // and skips the rest of the batch.
                    var eventView = (EventView)evt;

                    if (Filter(eventView))
                    {
                        var channelMatch = this.activeDisplayConfig.GetCorrespondingChannel(eventView.Source);

                        if (channelMatch.IsNotNull() && channelMatch.ChannelDisplay.IsNotNull())
                        {
                            // No priority is given here, unlike the delete path.
                            UI.Update(() =>
                            {
                                channelMatch.ChannelDisplay.AddEvent(eventView);

                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to add events to client");
            }
        }

        private void OnEventAcknowledgementChanged(IEnumerable<Record> eventViews)
        {
            // The whole batch runs inside a single UI.Update, unlike adds and deletes, which post
            // one update per event.
            UI.Update(() => ActionExceptionHandler.HandleException(() =>
                {
                    foreach (var eventView in eventViews.Cast<EventView>())
                    {
                        var channelMatch = this.activeDisplayConfig.GetCorrespondingChannel(eventView.Source);
                        if (channelMatch != null && channelMatch.ChannelDisplay.IsNotNull())
                        {
                            channelMatch.ChannelDisplay.AcknowledgeEvent(eventView);
                        }
                    }
                }, "ClientEventService", "OnEventAcknowledgementChanged"));
        }
    }
}
