using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Normevex.Core.Client;

namespace Normevex.Client.CMS.Converters
{
	/// <summary>
	/// Converts a value to a brush if it exists as a resource.
	/// If the value is null or resource not found the Convert function will return the default brush set in this converter.
	/// </summary>
	public class BrushConverter : IValueConverter
	{
		public BrushConverter()
		{
			UseBoolean = false;
			DefaultBrush = System.Windows.Media.Brushes.Transparent;
		}

		public bool UseBoolean { get; set; }
		public System.Windows.Media.Brush DefaultBrush { get; set; }

		/// <summary>
		/// Converts value to a resource brush or the default brush.
		/// When UseBoolean is false use the value as the brush resource name
		/// When UseBoolean is true use the value to determine whether the parameter is used as the brush resource name
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null value or a lookup that finds no brush yields DefaultBrush, which is
			// Transparent unless set.
			System.Windows.Media.Brush brush = DefaultBrush;
			if (value != null)
			{
				if (!UseBoolean)
				{
					brush = UI.TryFindResource(value) as System.Windows.Media.Brush;
				}
				else if (value is bool && (bool)value)
				{
					// In boolean mode, false, a non-bool value or a failed lookup all fall back to
					// DefaultBrush.
					brush = UI.TryFindResource(parameter) as System.Windows.Media.Brush;
				}
			}
			// TryFindResource or the "as" cast can give null, so the default is applied again
			// here.
			return brush ?? DefaultBrush;
		}

		/// <see cref="IValueConverter.ConvertBack"/>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
