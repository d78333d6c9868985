/*
 * Polls an AF database for changed elements and event frames and republishes them as events. Start
 * hands FindChanges to the poller's loop. Each pass checks the subscription flags, asks the
 * database for items changed since the saved cookie, groups them by action, and raises the
 * matching events on task-pool threads. A cookie advances only after its pass completes. Any
 * failure clears the database, so later passes do nothing until SetAFDatabase supplies one again.
 */
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.Time;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Normevex.CoreDisplay.Services
{
    public class AFDatabaseSubscriberService : IAFSubscription, IClientService, IAFSubscriptionEvents, IClientEvents
    {
        /// <summary>
        /// May be null, in which case Start never begins polling.
        /// </summary>
        private readonly IPoller changePoller;
        /// <summary>
        /// Tested against the AFSubscriptionType flags to decide whether element changes, event
        /// frame changes, or both are looked for on each pass.
        /// </summary>
        private readonly uint afSubscriptionType;
        private AFDatabase afDatabase;
        /// <summary>
        /// Starts as the construction time, so the first pass reports only changes made after the
        /// service was created. After that it holds the cookie returned by the last completed
        /// FindChangedItems call.
        /// </summary>
        private object elementCookie;
        private object eventFrameCookie;
        /// <summary>
        /// Caps how many change records a single FindChangedItems call returns for each kind of
        /// item.
        /// </summary>
        private const int MaxChangesToFind = 5000;

        public AFDatabaseSubscriberService(IPoller changePoller, uint subscriptionType)
        {
            this.changePoller = changePoller;
            elementCookie = AFTime.Now;
            eventFrameCookie = AFTime.Now;
            afSubscriptionType = subscriptionType;
        }

        private void FindChanges()
        {
            try
            {
                if (afDatabase != null)
                {
                    // Elements are handled before event frames, so element events are queued first
                    // within a pass.
                    if (afSubscriptionType.HasFlag(AFSubscriptionType.ElementSubscription))
                    {
                        FindElementChanges();
                    }

                    if (afSubscriptionType.HasFlag(AFSubscriptionType.EventFrameSubscription))
                    {
                        FindEventFrameChanges();
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to find changes in AF Database");
                Log.AtError("Suppressing AF subscriber service until next connection.");
                // Clearing the database makes every later pass skip all work. The cookies are left
                // as they were, so once a database is set again, changes are searched from the
                // last completed pass onward.
                SetAFDatabase(null);
            }
        }

        /// <summary>
        /// Within one pass each ID is kept once per action. For example, an element updated three
        /// times appears once in the updated list. An element that was both added and updated
        /// appears in both lists.
        /// </summary>
        private void FindElementChanges()
        {
            // Placeholder only; FindChangedItems overwrites it through the out parameter.
            object cookie = new object();
            IList<AFChangeInfo> elementChanges = new List<AFChangeInfo>();
            IList<AFChangeInfo> elementCreates = new List<AFChangeInfo>();
            IList<AFElement> elementsUpdated = new List<AFElement>();
            IList<AFElement> elementsCreated = new List<AFElement>();
            IList<Guid> elementsDeleted = new List<Guid>();
            foreach (AFChangeInfo change in afDatabase.FindChangedItems(AFIdentity.Element, false, MaxChangesToFind, elementCookie, out cookie))
            {
                switch (change.Action)
                {
                    case AFChangeInfoAction.Added:
                        if (elementCreates.All(c => c.ID != change.ID))
                        {
                            elementCreates.Add(change);
                            // FindObject can yield null for an item that no longer resolves; such
                            // entries are dropped later in ElementsAdded.
                            elementsCreated.Add((AFElement)change.FindObject(afDatabase.PISystem));
                        }

                        break;
                    case AFChangeInfoAction.Removed:
                        if (elementsDeleted.All(c => c != change.ID))
                        {
                            elementsDeleted.Add(change.ID);
                        }

                        break;
                    case AFChangeInfoAction.Updated:
                        if (elementChanges.All(c => c.ID != change.ID))
                        {
                            elementChanges.Add(change);
                            elementsUpdated.Add((AFElement)change.FindObject(afDatabase.PISystem));
                        }

                        break;
                }
            }

            // Events are started in the order updated, deleted, added. Each runs on its own task,
            // though, so handlers can run in any order or at the same time.
            if (elementsUpdated.Count > 0)
            {
                ElementsUpdated(elementsUpdated.Distinct().ToList(), EventArgs.Empty);
            }

            if (elementsDeleted.Count > 0)
            {
                ElementsDeleted(elementsDeleted.Distinct().ToList(), EventArgs.Empty);
            }

            if (elementsCreated.Count > 0)
            {
                ElementsAdded(elementsCreated.Distinct().ToList(), EventArgs.Empty);
            }

            // Saved only after the loop and the event dispatch succeed. If anything above throws,
            // the next pass re-reads the same changes.
            elementCookie = cookie;
        }

        private void FindEventFrameChanges()
        {
            object cookie = new object();
            IList<AFChangeInfo> eventFrameChanges = new List<AFChangeInfo>();
            IList<AFChangeInfo> eventFrameCreates = new List<AFChangeInfo>();
            IList<AFEventFrame> eventFramesUpdated = new List<AFEventFrame>();
            IList<AFEventFrame> eventFramesCreated = new List<AFEventFrame>();

            // Don't track deleted
            if (afDatabase == null)
            {
                // Returning here leaves eventFrameCookie unchanged, covering the case where the
                // database has been cleared.
                return;
            }

            // Removed event frames fall through the switch, so only added and updated ones are
            // reported.
            foreach (AFChangeInfo change in afDatabase.FindChangedItems(AFIdentity.EventFrame, false, MaxChangesToFind, eventFrameCookie, out cookie))
            {
                switch (change.Action)
                {
                    case AFChangeInfoAction.Added:
                        if (eventFrameCreates.All(c => c.ID != change.ID))
                        {
                            eventFrameCreates.Add(change);
                            eventFramesCreated.Add((AFEventFrame)change.FindObject(afDatabase.PISystem));
                        }

                        break;
                    case AFChangeInfoAction.Updated:
                        if (eventFrameChanges.All(c => c.ID != change.ID))
                        {
                            eventFrameChanges.Add(change);
                            eventFramesUpdated.Add((AFEventFrame)change.FindObject(afDatabase.PISystem));
                        }

                        break;
                }
            }

            if (eventFramesUpdated.Count > 0)
            {
                EventFramesUpdated(eventFramesUpdated.Distinct().ToList(), EventArgs.Empty);
            }

            if (eventFramesCreated.Count > 0)
            {
                EventFramesAdded(eventFramesCreated.Distinct().ToList(), EventArgs.Empty);
            }

            eventFrameCookie = cookie;
        }

        public void Start()
        {
            // The poller decides how often FindChanges runs; nothing happens without a poller.
            changePoller?.Loop(FindChanges);
        }

        public event Action<IList<AFElement>, EventArgs> ElementsAddedEvent;

        public event Action<IList<AFElement>, EventArgs> ElementsUpdatedEvent;

        public event Action<IList<Guid>, EventArgs> ElementsDeletedEvent;

        public event Action<IList<AFEventFrame>, EventArgs> EventFramesAddedEvent;

        public event Action<IList<AFEventFrame>, EventArgs> EventFramesUpdatedEvent;

        /// <summary>
        /// The handler runs on a task-pool thread, so exceptions it throws are not caught by
        /// FindChanges. Null entries are filtered out before the list reaches subscribers.
        /// </summary>
        public void ElementsAdded(IList<AFElement> elementList, EventArgs args)
        {
            Task.Factory.StartNew(() =>
            {
                ElementsAddedEvent?.Invoke(elementList.Where(e => e != null).ToList(), args);
            });
        }

        public void ElementsUpdated(IList<AFElement> elementList, EventArgs args)
        {
            Task.Factory.StartNew(() =>
            {
                ElementsUpdatedEvent?.Invoke(elementList.Where(e => e != null).ToList(), args);
            });
        }

        /// <summary>
        /// GUIDs are never null, so the list is only copied.
        /// </summary>
        public void ElementsDeleted(IList<Guid> elementList, EventArgs args)
        {
            Task.Factory.StartNew(() =>
            {
                ElementsDeletedEvent?.Invoke(elementList.ToList(), args);
            });
        }

        public void EventFramesAdded(IList<AFEventFrame> eventFrameList, EventArgs args)
        {
            Task.Factory.StartNew(() =>
            {
                EventFramesAddedEvent?.Invoke(eventFrameList.Where(e => e != null).ToList(), args);
            });
        }

        public void EventFramesUpdated(IList<AFEventFrame> eventFrameList, EventArgs args)
        {
            Task.Factory.StartNew(() =>
            {
                EventFramesUpdatedEvent?.Invoke(eventFrameList.Where(e => e != null).ToList(), args);
            });
        }

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Called when connection has changed and we need to update the database we are watching for AF changes.
        /// </summary>
        /// <param name="database"></param>
        public void SetAFDatabase(AFDatabase database)
        {
            // Passing null stops change detection without resetting the cookies. A new database is
            // then searched from the old cookie positions.
            afDatabase = database;
        }
    }
}
