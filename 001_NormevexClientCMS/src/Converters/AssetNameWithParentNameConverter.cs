/*
 * Builds a short label from a chart value's trace asset path, keeping only its last two segments
 * split on an apostrophe or backslash, so "Site\Pump\Bearing" becomes "Pump\Bearing". Input that
 * is not a ChartValueDisplay gives an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Converters
{
	public class AssetNameWithParentNameConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var chartValueDisplay = value as ChartValueDisplay;

			if (chartValueDisplay == null)
			{
				return string.Empty;
			}

			var fullAssetPath = chartValueDisplay.Trace?.AssetPath ?? string.Empty;

			var lastSlashIndex = fullAssetPath.LastIndexOfAny(new[] {'\'', '\\'});

			// A path with no separator (index -1), or whose only separator is its first character
			// (index 0), is returned whole.
			if (lastSlashIndex <= 0)
			{
				return fullAssetPath;
			}

			var traceName = fullAssetPath.Substring(lastSlashIndex + 1);
			var parentFullPath = fullAssetPath.Substring(0, lastSlashIndex);

			lastSlashIndex = parentFullPath.LastIndexOfAny(new[] { '\'', '\\' });

			// With a single separator left of the name, the parent is everything before it.
			var parentName = lastSlashIndex >= 0 ? parentFullPath.Substring(lastSlashIndex + 1) : parentFullPath;

			return string.Format("{0}\\{1}", parentName, traceName);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return System.Windows.DependencyProperty.UnsetValue;
		}
	}
}
