/*
 * Maps a PlotTypes value to the relative path of its icon image for a one-way binding. Values that
 * are not a PlotTypes or have no entry get the Trend icon. ConvertBack always returns null.
 */
using Normevex.Core.Domain.CMS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Normevex.CoreDisplay.Controls
{
    public class ContainerImageConverter : IValueConverter
    {
	/// <summary>
	/// Public, mutable field, so callers can add or replace entries. Every path is relative, and
	/// the Piston entry points into the Images folder while the rest use Icons.
	/// </summary>
	public Dictionary<PlotTypes, string> container_map = new Dictionary<PlotTypes, string>
	{
		{PlotTypes.Orbit, "../Windows/Icons/orbit.png"},
		{PlotTypes.OrbitTimebase, "../Windows/Icons/orbittimebase.png"},
		{PlotTypes.Polar, "../Windows/Icons/polar.png"},
		{PlotTypes.ShaftCenterline, "../Windows/Icons/Shaftcenterline.png"},
		{PlotTypes.XYPlot, "../Windows/Icons/XYPlot.png"},
		{PlotTypes.Spectrum, "../Windows/Icons/Spectrum.png"},
		{PlotTypes.Timebase, "../Windows/Icons/Timebase.png"},
		{PlotTypes.Trend, "../Windows/Icons/Trend.png"},
		{PlotTypes.Table, "../Windows/Icons/table.png"},
		{PlotTypes.Bode, "../Windows/Icons/Bode.png"},
		{PlotTypes.Waterfall, "../Windows/Icons/Waterfall.png"},
		{PlotTypes.Cascade, "../Windows/Icons/Cascade.png"},
		{PlotTypes.CrankAngle, "../Windows/Icons/CrankAngle.png"},
		{PlotTypes.DisplacedVolume, "../Windows/Icons/DisplacedVolume.png"},
		{PlotTypes.Piston, "../Windows/Images/Piston.png"},
		{PlotTypes.Airgap, "../Windows/Icons/airgap.png"}
	};

    	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The type test comes before the cast, so a null or foreign value skips the lookup
            // instead of throwing.
            if (value is PlotTypes && container_map.ContainsKey((PlotTypes)value))
            {
                return container_map[(PlotTypes)value];
            }
            // The fallback depends on the Trend entry; removing it makes this lookup throw
            // KeyNotFoundException.
            return container_map[PlotTypes.Trend];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
