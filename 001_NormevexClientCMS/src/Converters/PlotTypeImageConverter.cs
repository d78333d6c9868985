/*
 * Maps a PlotTypes value to the drawing image shown for that plot type. The value picks a resource
 * key from a fixed table, and the key is looked up through UI.TryFindResource. When no resource is
 * found, the key string is returned. Inputs that are not PlotTypes, and plot types missing from
 * the table, get the Trend key string directly, with no resource lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Converters
{
	/// <summary>Provides resource images corresponding to each plot type.</summary>
	public class PlotTypeImageConverter : IValueConverter
	{
		/// <summary>
		/// Plot types absent from this table fall back to the Trend key. The Trend entry must stay,
		/// since the fallback indexes it directly and would throw KeyNotFoundException without it.
		/// </summary>
		private static readonly Dictionary<PlotTypes, string> PlotTypeImageMap = new Dictionary<PlotTypes, string>
		{
			{ PlotTypes.Trend           , "TrendDrawingImage"           },
			{ PlotTypes.DataTable       , "DataTableDrawingImage"       },
			{ PlotTypes.Orbit           , "OrbitDrawingImage"           },
			{ PlotTypes.OrbitTimeBase   , "OrbitTimebaseDrawingImage"   },
			{ PlotTypes.Time            , "TimebaseDrawingImage"        },
			{ PlotTypes.Bode            , "BodeDrawingImage"            },
			{ PlotTypes.Polar           , "PolarDrawingImage"           },
			{ PlotTypes.ShaftCenterline , "ShaftCenterlineDrawingImage" },
			{ PlotTypes.Spectrum        , "SpectrumDrawingImage"        },
			{ PlotTypes.Waterfall       , "WaterfallDrawingImage"       },
			{ PlotTypes.Cascade         , "CascadeDrawingImage"         },
			{ PlotTypes.RecipCrankAngle , "CrankAngleDrawingImage"      },
			{ PlotTypes.RecipDisplacedVolume , "DisplacedVolumeDrawingImage" },
			{ PlotTypes.RecipRodPosition, "RodPositionDrawingImage"     },
			{ PlotTypes.RotorProfile    , "RotorProfileDrawingImage"    },
			{ PlotTypes.StatorProfile   , "StatorProfileDrawingImage"   },
			{ PlotTypes.AirGap          , "AirGapDrawingImage"          },
			{ PlotTypes.CompressorMap   , "CompressorMapDrawingImage"   },
		};
		
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is PlotTypes plotType) || !PlotTypeImageMap.TryGetValue(plotType, out var imageResourceKey))
			{
				// return Trend image key by default
				return PlotTypeImageMap[PlotTypes.Trend];
			}

			// if resource lookup fails, the resource will be provided by the key
			return UI.TryFindResource(imageResourceKey) ?? imageResourceKey;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
