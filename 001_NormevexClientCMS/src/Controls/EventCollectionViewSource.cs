/*
 * Filters a collection view of data samples by event kind, driven by three boolean dependency
 * properties. Each flag change, and each new View, rebuilds a single Filter that keeps an item
 * when any enabled predicate matches it. With no flag enabled the filter is cleared and every item
 * shows. The predicates only match samples whose Description is an event record view, and each
 * compares category templates against both a string resource and a literal key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Client;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls
{
	public class EventCollectionViewSource : CollectionViewSource
	{
		public EventCollectionViewSource()
		{
			InitializeFilters();
		}

		private void InitializeFilters()
		{
			var alarmEventCategory = Setpoint.Core.Strings.SetpointTemplateName_Category_EventFrameAlarm;
			var keyedAlarmCategory = "Setpoint.Category.EventFrame.Alarm";
			var systemEventCategory = Setpoint.Core.Strings.SetpointTemplateName_Category_EventFrameSystem;
			var keyedSystemCategory = "Setpoint.Category.EventFrame.System";

			// Danger matches an alarm-category event that is Critical, or an unkeyed Info event
			// whose direction is Entering.
			whereIsDanger = o => o is Normevex.Core.Domain.CMS.DataSample dataSample && 
				dataSample.Description is Normevex.Core.Domain.CmsEventRecordView eventView &&
				eventView.Categories.Any(cat => (cat.Template == alarmEventCategory || cat.Template == keyedAlarmCategory) && (eventView.Severity == Normevex.Core.Domain.EventSeverity.Critical 
				|| (eventView.EventType == Normevex.Core.Domain.EventType.Unkeyed && eventView.Severity == Normevex.Core.Domain.EventSeverity.Info && eventView.EventDirection == Normevex.Core.Domain.Direction.Entering)));

			// Alert mirrors danger, with Warning in place of Critical and keyed in place of
			// unkeyed events.
			whereIsAlert = o => o is Normevex.Core.Domain.CMS.DataSample dataSample &&
				dataSample.Description is Normevex.Core.Domain.CmsEventRecordView eventView &&
				eventView.Categories.Any(cat => (cat.Template == alarmEventCategory || cat.Template == keyedAlarmCategory) && (eventView.Severity == Normevex.Core.Domain.EventSeverity.Warning 
				|| (eventView.EventType == Normevex.Core.Domain.EventType.Keyed && eventView.Severity == Normevex.Core.Domain.EventSeverity.Info && eventView.EventDirection == Normevex.Core.Domain.Direction.Entering)));

			// System events match on category alone, and severity and direction are not checked.
			whereIsSystem = o => o is Normevex.Core.Domain.CMS.DataSample dataSample &&
				dataSample.Description is Normevex.Core.Domain.CmsEventRecordView eventView &&
				eventView.Categories.Any(cat => cat.Template == systemEventCategory || cat.Template == keyedSystemCategory);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// When a new View arrives, the empty name matches no flag, so all three flags are read
			// from their current values and the filter is applied to that view.
			if (e.Property.Name == "View")
			{
				SetFilter(string.Empty, false);
			}
		}

		protected static void SetFilters(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				if (d is EventCollectionViewSource source)
				{
					((EventCollectionViewSource)d).SetFilter(e.Property.Name, (bool)e.NewValue);
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so the property change itself does not throw.
				ex.Log($"Failed to change property: {e.Property.Name}");
			}
		}

		public static readonly DependencyProperty IsDangerProperty = DependencyProperty.Register("IsDanger", typeof(bool), typeof(EventCollectionViewSource), new UIPropertyMetadata(false, SetFilters));

		public bool IsDanger
		{
			get { return (bool)GetValue(IsDangerProperty); }
			set { SetValue(IsDangerProperty, value); }
		}

		public static readonly DependencyProperty IsAlertProperty = DependencyProperty.Register("IsAlert", typeof(bool), typeof(EventCollectionViewSource), new UIPropertyMetadata(false, SetFilters));

		public bool IsAlert
		{
			get { return (bool)GetValue(IsAlertProperty); }
			set { SetValue(IsAlertProperty, value); }
		}

		public static readonly DependencyProperty IsSystemProperty = DependencyProperty.Register("IsSystem", typeof(bool), typeof(EventCollectionViewSource), new UIPropertyMetadata(false, SetFilters));

		public bool IsSystem
		{
			get { return (bool)GetValue(IsSystemProperty); }
			set { SetValue(IsSystemProperty, value); }
		}

		private System.Predicate<object> whereIsDanger;

		private Predicate<object> whereIsAlert;

		private Predicate<object> whereIsSystem;

		private IList<Predicate<object>> GetPredicates(string propertyName, bool propertyValue)
		{
			var predicates = new List<Predicate<object>>();
			// The changed flag is judged by the value passed in, and the others by their current
			// properties. For example, with IsSystem already true, setting IsDanger to true yields
			// the system and danger predicates.
			if ((propertyName != "IsSystem" && IsSystem) || (propertyName == "IsSystem" && propertyValue))
			{
				predicates.Add(whereIsSystem);
			}

			if ((propertyName != "IsDanger" && IsDanger) || (propertyName == "IsDanger" && propertyValue))
			{
				predicates.Add(whereIsDanger);
			}

			if ((propertyName != "IsAlert" && IsAlert) || (propertyName == "IsAlert" && propertyValue))
			{
				predicates.Add(whereIsAlert);
			}
			return predicates;
		}

		private void SetFilter(string propertyName, bool propertyValue)
		{
			// Without a view there is nothing to filter, and the View change handler applies the
			// filter once a view exists.
			if (View == null)
			{
				return;
			}
			var predicates = GetPredicates(propertyName, propertyValue);

			View.Filter = predicates.Any() ? Or(predicates) : null;
		}

		private static Predicate<object> Or(IList<Predicate<object>> predicates)
		{
			// Items pass if any predicate accepts them. Any stops at the first match, so predicate
			// order only affects cost.
			Predicate<object> combined = t => predicates.Any(predicate => predicate(t));
			return combined;
		}
	}
}
