/*
 * Tells whether a plot type is selected, from exactly two bound values: a Dictionary<PlotTypes,
 * bool> of selections and the PlotTypes to check. A type absent from the dictionary counts as not
 * selected, and any other shape of values gives UnsetValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters
{
	public class  SelectedPlotTypesConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				if (values != null && values.Length == 2)
				{

					if (values[0] is Dictionary<PlotTypes, bool> selectedPlotTypes
						&& values[1] is PlotTypes plotType )
					{
						return selectedPlotTypes.TryGetValue(plotType, out var isSelected) && isSelected; 
					}
				}
			}
			catch (Exception e)
			{
				e.Log("Failed to determine selected plot type group");
			}

			return DependencyProperty.UnsetValue;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
