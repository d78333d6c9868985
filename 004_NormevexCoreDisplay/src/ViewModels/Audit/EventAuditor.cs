/*
 * Audits stored events day by day and reports its findings only as warning log messages. The
 * EvaluateEvents command runs ExecuteEvaluateEvents, which gets the overall event range from the
 * event data service and fetches each calendar day's events. It groups those events by source,
 * event type and direction using EventAuditType.IsSame. For each day it logs the event count and
 * every group that exceeds MaxEventsPerDay, and at the end it logs the grand total. No results are
 * kept in view-model state.
 */
namespace Normevex.CoreDisplay.ViewModels.Audit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;

    public class EventAuditor : ViewModel
    {
        protected IEventDataAuditService eventDataService;

        public EventAuditor(IEventDataAuditService eventDataService)
        {
            this.eventDataService = eventDataService;
            // The threshold is strict: a group with 10 events in one day passes, while 11 gets
            // logged.
            this.MaxEventsPerDay = 10;
            // The command parameter is ignored, and the can-execute predicate always returns true.
            this.EvaluateEvents = new DelegateCommand<string>(s => true, ExecuteEvaluateEvents);
            NameId = "EventAuditor";
        }

        public System.Windows.Input.ICommand EvaluateEvents { get; set; }

        public int MaxEventsPerDay { get; set; }

        #region Public Methods
        protected override void ClearData()
        {
        }

        protected override void LoadData()
        {
        }

        #region private

        private void ExecuteEvaluateEvents(string notUsed)
        {
            var range = this.eventDataService.GetEventRange();
            // Only the date parts are used. A range running from late one evening to early two
            // mornings later gives a diff of 2 days, and so three day windows (i = 0, 1, 2).
            var diff = range.End.Date - range.Start.Date;
            long eventCount = 0;
            // Days start at midnight of range.Start; every calendar day from the date of
            // range.Start through the date of range.End gets its own window, partial days included.
            for (var i = 0; i <= diff.TotalDays; i++)
            {
                // A fresh dictionary is created for each day, so group counts never carry over
                // between windows.
                var auditEventTypeCount = new System.Collections.Generic.Dictionary<EventAuditType, int>();
                var begin = range.Start.Date.AddDays(i);
                var end = range.Start.Date.AddDays(i + 1);

                var cmsEvents = this.eventDataService.GetEvents(begin, end);
                foreach (var cmsEvent in cmsEvents)
                {
                    EventAuditType auditType = new EventAuditType() { Id = cmsEvent.Source, EventType = cmsEvent.EventType, Direction =  cmsEvent.EventDirection, CmsEvent = cmsEvent};
                    // Groups are found by a linear IsSame search rather than a key lookup, so
                    // events that share source, type and direction land under one key.
                    // FirstOrDefault returns a default pair with a null Key when nothing matches.
                    var pair = auditEventTypeCount.FirstOrDefault(kvp => kvp.Key.IsSame(auditType));
                    if (pair.IsNull() || pair.Key == null)
                    {
                        // The first event of a group becomes its key, so that event's CmsEvent
                        // supplies the name and categories in later log text.
                        auditEventTypeCount[auditType] = 1;
                    }
                    else
                    {
                        auditEventTypeCount[pair.Key] = auditEventTypeCount[pair.Key] + 1;
                    }
                }

                if (cmsEvents.Any())
                {
                    Log.AtWarning("Event Auditor (Log message only): Found " + cmsEvents.Count +
                                  " events on " + begin.Date);
                }

                foreach (var kvp in auditEventTypeCount)
                {
                    if (kvp.Value > this.MaxEventsPerDay)
                    {
                        Log.AtWarning("Event Auditor (Log message only): Excessive Events found for: " + kvp.Key.ToString() +
                            " has " + kvp.Value + " occurances from " + begin + " to " + end);
                    }
                }

                // Running total across all days, logged once after the loop.
                eventCount += cmsEvents.Count;
            }

            Log.AtWarning("Event Auditor (Log message only) Finished: " + eventCount + " events in database");
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// Grouping key used by the auditor. CmsEvent is carried only for ToString and plays no part in
    /// IsSame.
    /// </summary>
    public class EventAuditType
    {
        public Guid Id { get; set; }

        public EventType EventType { get; set; }

        public Direction Direction { get; set; }

        public CmsEventRecordView CmsEvent { get; set; }

        public bool IsSame(EventAuditType other)
        {
            // Two events from the same source with the same type and direction match even when
            // they are different CmsEvent records.
            return this.Id == other.Id && this.EventType == other.EventType && this.Direction == other.Direction;
        }

        public override string ToString()
        {
            // Every category template is followed by ", ", so the text ends with a trailing
            // separator. When there are no categories, nothing follows "categories: ".
            var categories = string.Empty;
            foreach (var eventCategory in this.CmsEvent.Categories)
            {
                categories = categories + eventCategory.Template + ", ";
            }
            return this.CmsEvent.Event.Name + " (" + this.Id + ")  " +
                   "Type: " + this.EventType + " " +
                   "Direction: " + this.Direction + " " +
                   "categories: " + categories;
        }
    }
}
