/*
 * Runs a value through a list of converters in order, each output becoming the next input, and
 * returns the last result. An empty chain returns UnsetValue. Every step receives the same target
 * type, parameter and culture.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Normevex.Client.CMS.Converters
{
	/// <summary>
	/// Lets converters declared as child elements in XAML fill ChainedConverters.
	/// </summary>
	[ContentProperty("ChainedConverters")]
	public class ConverterChain : IValueConverter
	{
		public Collection<IValueConverter> ChainedConverters { get; } = new Collection<IValueConverter>();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (ChainedConverters.Count == 0)
			{
				return DependencyProperty.UnsetValue;
			}

			object objectToConvert = value;

			foreach (var converter in ChainedConverters)
			{
				objectToConvert = converter.Convert(objectToConvert, targetType, parameter, culture);
			}

			return objectToConvert;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return DependencyProperty.UnsetValue;
		}
	}
}
