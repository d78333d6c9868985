/*
 * Audits the event database one calendar day at a time. It counts each day's events per source,
 * event type and direction, and logs a warning for every group above MaxEventsPerDay. EventAuditor
 * asks the injected IEventDataAuditService first for the overall range and then for each day's
 * events. EventAuditType is the grouping key and is compared through IsSame rather than by
 * equality. Results go only to the log; nothing is stored or returned.
 */
namespace Normevex.Client.CMS.ViewModels.Audit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;

    using Normevex.Client.WpfFramework;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Domain;
    using Normevex.Core.Interfaces;

    public class EventAuditor : ViewModel
    {
        private readonly IEventDataAuditService eventDataService;

        public EventAuditor(IEventDataAuditService eventDataService)
        {
            this.eventDataService = eventDataService;

            this.MaxEventsPerDay = 10; // Not yet made into a user defined parameter

            this.EvaluateEvents = new ParameterlessDelegateCommand(this.ExecuteEvaluateEvents);

            this.NameId = "EventAuditor";
        }

        #region Commands

        #region EvaluateEvents

        public ICommand EvaluateEvents { get; set; }

        #endregion EvaluateEvents

        public int MaxEventsPerDay { get; set; }

        #endregion Commands

        #region Protected Methods

        protected override void ClearData()
        {
        }

        protected override void LoadData()
        {
           
        }



        #endregion Protected Methods
        #region Private Methods

        private void ExecuteEvaluateEvents()
        {
            var eventRange = this.eventDataService.GetEventRange();
            // Days are counted from Start's date at midnight through End's date, so the final
            // partial day, or the one day of a zero span, is included.
            var totalDays = eventRange.End.Date - eventRange.Start.Date;
            long totalEvents = 0;

            // Example: a Start on the 3rd at 22:00 and an End on the 5th at 01:00 give TotalDays
            // 2, so days 0 to 2 query the 3rd, 4th and 5th, each from midnight to the next
            // midnight.
            for (int day = 0; day <= totalDays.TotalDays; day++)
            {
                IDictionary<EventAuditType, int> EventTypeCount = new Dictionary<EventAuditType, int>();
                DateTime startDate = eventRange.Start.Date.AddDays(day);
                DateTime stopDate = eventRange.Start.Date.AddDays(day + 1);

                IList<CmsEventRecordView> thisDaysEvents = this.eventDataService.GetEvents(startDate, stopDate);

                foreach (var evt in thisDaysEvents)
                {
                    EventAuditType auditType = new EventAuditType
                    {
                        Id = evt.Source,
                        EventType = evt.EventType,
                        Direction = evt.EventDirection,
                        CmsEvent = evt
                    };

                    // EventAuditType does not override equality, so the dictionary alone would
                    // treat every instance as new. The linear IsSame search finds the group
                    // instead, and a miss returns a default pair whose Key is null.
                    var key = EventTypeCount.FirstOrDefault(kvp => kvp.Key.IsSame(auditType));

                    // If not found
                    if (key.Key == null) EventTypeCount[auditType] = 1;
                    else
                    {
                        // The first event of a group stays as the key, so its CmsEvent is the one
                        // that ToString reports.
                        var target = key.Key;
                        ++EventTypeCount[target];
                    }
                }

                if (thisDaysEvents.Any()) Log.AtWarning("Event Auditor (Log message only): Found " + thisDaysEvents.Count + " events on " + startDate.Date);

                foreach (var eventType in EventTypeCount)
                {
                    // Only counts strictly above the limit warn, so with the default of 10, a
                    // group of exactly 10 is silent.
                    if (eventType.Value > this.MaxEventsPerDay) Log.AtWarning("Event Auditor (Log message only): Excessive Events found for: " + eventType.Key.ToString() + 
                                " has " + eventType.Value + " occurances from " + startDate + " to " + stopDate);
                }

                // The total counts every event returned for the days queried, whether or not it
                // raised a warning.
                totalEvents += thisDaysEvents.Count;
            }

            Log.AtWarning("Event Auditor (Log message only) Finished: " + totalEvents + " events in database");
        }
        #endregion Private methods
    }

    public class EventAuditType
    {
        public Guid Id { get; set; }

        public EventType EventType { get; set; }

        public Direction Direction { get; set; }

        public CmsEventRecordView CmsEvent { get; set; }

        /// <summary>
        /// CmsEvent is ignored, so events from different records with the same source, type and
        /// direction fall in one group.
        /// </summary>
        public bool IsSame(EventAuditType other)
        {
            return this.Id == other.Id && this.EventType == other.EventType && this.Direction == other.Direction;
        }

        public override string ToString()
        {
            string categories = "";
            // CmsEvent must be set here; each category is followed by ", ", including the last
            // one.
            foreach (var cat in this.CmsEvent.Categories)
            {
                categories += cat.Template + ", ";
            }
            string result = this.CmsEvent.Event.Name + " (" + Id + ")  Type: " + EventType + " Direction: " + Direction + " categories: " + categories;
            return result;
        }
    }
}
