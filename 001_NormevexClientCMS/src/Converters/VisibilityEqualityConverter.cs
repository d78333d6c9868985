using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
	/// <summary>
	/// Visibility on equality which only provides Visibility.Visible when the
	/// first item in the bound collection does not match any of the other items, starting from index 1. 
	/// </summary>
	public class VisibilityEqualityConverter : IMultiValueConverter
	{
		/// <see cref="IValueConverter.Convert"/> Returns 'Visibility.Visible' when 'values' is null or empty
		/// or any item differs from the first one; otherwise 'Visibility.Collapsed'.
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// A null or empty values array is treated as visible.
			if (values.IsNullOrEmpty())
			{
				return Visibility.Visible;
			}

			try
			{
				var startingItem = values.First();

				// Evaluate the remaining items in the bound collection for equality with  "startingItem"
				foreach (var item in values.Skip(1))
				{
					// This compares values, so equal boxed values such as two separate boxed
					// ints count as equal.
					if (Equals(startingItem, item))
					{
						continue;
					}

					return Visibility.Visible;
				}
			}
			catch (Exception e)
			{
				// After a failure the element is collapsed.
				e.Log("VisibilityEqualityConverter failed to convert");
			}

			// Also reached when only one value is bound, since there is nothing to differ.
			return Visibility.Collapsed;
		}

		/// <see cref="IValueConverter.ConvertBack"/>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
