/*
 * Picks the brush for a CMS event record row. A state-based brush from StateEventColorConverter
 * wins; otherwise the record's severity selects one of four brushes. Those brushes are looked up
 * once on the main control; if there is no main control or the resource is missing, the resource
 * name string itself is returned instead.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
	public class CmsEventColorConverter : IValueConverter
	{
		public const string DangerBrushName = "dangerBrush";
		public const string AlertBrushName = "alertBrush";
		public const string FaultBrushName = "faultBrush";
		public const string DefaultStatusBrushName = "defaultStatusBrush";

		/// <summary>
		/// Static readonly, so these are resolved once when the type is first used, and resources
		/// changed later are not seen.
		/// </summary>
		private static readonly object DangerBrush = UI.MainControl?.TryFindResource(DangerBrushName) ?? DangerBrushName;
		private static readonly object AlertBrush = UI.MainControl?.TryFindResource(AlertBrushName) ?? AlertBrushName;
		private static readonly object NotOkBrush = UI.MainControl?.TryFindResource(FaultBrushName) ?? FaultBrushName;
		private static readonly object DefaultBrush = UI.MainControl?.TryFindResource(DefaultStatusBrushName) ?? DefaultStatusBrushName;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var cmsEventRecordView = value as CmsEventRecordView;

			if (cmsEventRecordView == null)
			{
				return DependencyProperty.UnsetValue;
			}

			try
			{
				// color the event by state, if applicable
				if (StateEventColorConverter.TryConvertToBrush(cmsEventRecordView, out var stateBrush))
				{
					return stateBrush;
				}

				// Otherwise color according to severity
				switch (cmsEventRecordView.Severity)
				{
					case EventSeverity.Danger:
						return DangerBrush;
					case EventSeverity.Alert:
						return AlertBrush;
					case EventSeverity.NotOk:
						return NotOkBrush;
					// Any severity other than Danger, Alert or NotOk gets the default status
					// brush.
					default:
						return DefaultBrush;
				}
			}
			catch (Exception error)
			{
				// Exceptions from the state lookup or the severity read are logged, and control
				// falls through to UnsetValue so the binding uses its fallback or default.
				error.Log($"Failed to determine event color from '{value}'");
			}

			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return DependencyProperty.UnsetValue;
		}
	}
}
