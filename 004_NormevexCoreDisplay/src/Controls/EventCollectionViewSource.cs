/*
 * A collection view source that filters event samples by category and severity, switched by three
 * bool properties. Each property that is on adds a predicate, and a sample is shown if any active
 * predicate accepts it. With none on, the filter is removed and every item shows. The filter is
 * rebuilt when any of the properties changes and when the View itself is replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{
    public class EventCollectionViewSource : System.Windows.Data.CollectionViewSource
    {
        /// <summary>
        /// All three flags share the SetFilters callback, which rebuilds the combined filter.
        /// </summary>
        public static readonly DependencyProperty IsDangerProperty =
            DependencyProperty.Register("IsDanger", typeof(bool), typeof(EventCollectionViewSource),
                new UIPropertyMetadata(false, SetFilters));

        public static readonly DependencyProperty IsAlertProperty =
            DependencyProperty.Register("IsAlert", typeof(bool), typeof(EventCollectionViewSource),
                new UIPropertyMetadata(false, SetFilters));

        public static readonly DependencyProperty IsSystemProperty =
            DependencyProperty.Register("IsSystem", typeof(bool), typeof(EventCollectionViewSource),
                new UIPropertyMetadata(false, SetFilters));

        public bool IsDanger
        {
            get { return (bool)this.GetValue(IsDangerProperty); }
            set { this.SetValue(IsDangerProperty, value); }
        }

        public bool IsAlert
        {
            get { return (bool)this.GetValue(IsAlertProperty); }
            set { this.SetValue(IsAlertProperty, value); }
        }

        public bool IsSystem
        {
            get { return (bool)this.GetValue(IsSystemProperty); }
            set { this.SetValue(IsSystemProperty, value); }
        }

        /// <summary>
        /// The predicates must exist before any flag change or View change calls SetFilter, so they
        /// are built here.
        /// </summary>
        public EventCollectionViewSource()
        {
            InitializeFilters();
        }

        private void InitializeFilters()
        {
            // Categories are matched against both the translated template name and the plain key,
            // so either form of a category template counts.
            var alarmEventCategory = "SetpointTemplateName_Category_EventFrameAlarm".Translate();
            var keyedAlarmCategory = "Setpoint.Category.EventFrame.Alarm";

            var systemEventCategory = "SetpointTemplateName_Category_EventFrameSystem".Translate();
            var keyedSystemCategory = "Setpoint.Category.EventFrame.System";

            whereIsDanger = delegate(object o)
            {
                var sample = o as DataSample;

                if (sample == null || sample.Description == null)
                    return false;

                var dataRecordView = sample.Description as CmsEventRecordView;
                // Danger means an alarm-category event with Alert severity, or a forward-direction
                // RawEvent with Low severity.
                return dataRecordView.IsNotNull() && dataRecordView.Categories.Any(cat => cat.Template == alarmEventCategory || cat.Template == keyedAlarmCategory)
                    && (dataRecordView.Severity == EventSeverity.Alert || (dataRecordView.EventType == EventType.RawEvent && dataRecordView.Severity == EventSeverity.Low && dataRecordView.EventDirection == Direction.Forward));
            };

            whereIsAlert = delegate(object o)
            {
                var sample = o as DataSample;

                if (sample == null || sample.Description == null)
                    return false;

                var dataRecordView = sample.Description as CmsEventRecordView;
                // Alert means an alarm-category event with High severity, or a forward-direction
                // SimpleRange with Low severity.
                return dataRecordView.IsNotNull() && dataRecordView.Categories.Any(cat => cat.Template == alarmEventCategory || cat.Template == keyedAlarmCategory)
                    && (dataRecordView.Severity == EventSeverity.High || (dataRecordView.EventType == EventType.SimpleRange && dataRecordView.Severity == EventSeverity.Low && dataRecordView.EventDirection == Direction.Forward));
            };

            whereIsSystem = delegate(object o)
            {
                var sample = o as DataSample;

                if (sample == null || sample.Description == null)
                    return false;

                var dataRecordView = sample.Description as CmsEventRecordView;
                // System events match on category alone, whatever their severity.
                return dataRecordView.IsNotNull() && dataRecordView.Categories.Any(cat => cat.Template == systemEventCategory || cat.Template == keyedSystemCategory);
            };
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property.Name == "View")
            {
                // An empty property name makes GetPredicates read all three flags from their
                // current values.
                SetFilter(string.Empty, false);
            }
        }

        protected static void SetFilters(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Errors are logged, not thrown, so a failed filter change does not break the property
            // change.
            try
            {
                var source = d as EventCollectionViewSource;

                if (source.IsNotNull())
                    source.SetFilter(e.Property.Name, (bool)e.NewValue);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to change property: " + e.Property.Name);
            }
        }

        private IList<Predicate<object>> GetPredicates(string propertyName, bool propertyValue)
        {
            IList<Predicate<object>> predicates = new List<Predicate<object>>();

            // For the property being changed, the value from the change event decides. The other
            // two flags are read from the control.
            if ((propertyName != "IsSystem" && this.IsSystem) || (propertyName == "IsSystem" && propertyValue == true))
                predicates.Add(whereIsSystem);

            if ((propertyName != "IsDanger" && this.IsDanger) || (propertyName == "IsDanger" && propertyValue == true))
                predicates.Add(whereIsDanger);

            if ((propertyName != "IsAlert" && this.IsAlert) || (propertyName == "IsAlert" && propertyValue == true))
                predicates.Add(whereIsAlert);

            return predicates;
        }

        private void SetFilter(string propertyName, bool propertyValue)
        {
            var predicates = GetPredicates(propertyName, propertyValue);

            if (View.IsNotNull())
            {
                // A null filter clears the filtering. Nothing happens while there is no View yet.
                View.Filter = predicates.Count > 0 ? Or(predicates.ToArray()) : null;
            }
        }

        private Predicate<object> Or(params Predicate<object>[] predicates)
        {
            return delegate(object t)
            {
                // Any stops at the first predicate that matches, so checks later in the list are
                // skipped for that item.
                return predicates.Any(predicate => predicate(t));
            };
        }

        private System.Predicate<object> whereIsDanger;
        private System.Predicate<object> whereIsAlert;
        private System.Predicate<object> whereIsSystem;

    }
}
