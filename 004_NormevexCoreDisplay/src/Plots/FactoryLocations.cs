/*
 * Builds the set of plant locations used for plotting and trending from a selected context
 * location and a location store, then offers views of that set filtered by asset type.
 * GetLocations is the entry point. It gathers locations of the supported plot types beneath the
 * selected asset, adds the context itself when it is a trend type, and links parents to their
 * children in the result. Bearings also get sensor children, found through two sensor-id
 * attributes read from the attribute provider. CompleteBearings can be called afterwards with a
 * wider location list to bring in bearings that are not yet in the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Plots
{
	public class FactoryLocations
	{
		/// <summary>
		///     Supported location types with Trend business functionality
		///     The order represents the order lower to higher
		/// </summary>
		private static readonly IList<NormevexAFElementType> SupportedTrendTypes = new List<NormevexAFElementType>
		{
			NormevexAFElementType.Measurement,
			NormevexAFElementType.Waveform,
			NormevexAFElementType.TrendTable
		};

		/// <summary>
		///     Supported locations with Plot business functionality
		///     The order represents the order lower to higher
		/// </summary>
		private static readonly IList<NormevexAFElementType> SupportedLocationTypes = new List<NormevexAFElementType>
		{
			NormevexAFElementType.Cylinder,
			NormevexAFElementType.Throw,
			NormevexAFElementType.Bearing,
			NormevexAFElementType.Train
		};

		/// <summary>
		/// Backing list for PlotLocations. Each filtered property reads it at call time, so
		/// replacing it through the setter changes what they return.
		/// </summary>
		private IList<Location> locations;

		private readonly Lazy<List<Location>> points;

		public FactoryLocations()
		{
			locations = new List<Location>();
			// The filter runs on the first read of Points, and that list is then kept, so later
			// changes to locations do not show in Points.
			points     = new Lazy<List<Location>>(() => Create(NormevexAFElementType.Train));
		}

		public IList<Location> PlotLocations
		{
			get { return locations; }
			set { locations = value; }
		}

		private List<Location> Create(NormevexAFElementType type)
		{
			return locations.Where(l => l.AssetType == type).ToList();
		}

		public List<Location> Points => points.Value;

		public IEnumerable<Location> Bearings => locations.Where(l => l.AssetType == NormevexAFElementType.Bearing);

		public IEnumerable<Location> Assets => locations.Where(l => l.AssetType == NormevexAFElementType.Asset);

		public IList<Location> Recips => Throws.ToList().Append(Cylinders);

		public IEnumerable<Location> Throws => locations.Where(l => l.AssetType == NormevexAFElementType.Throw);

		public IEnumerable<Location> Cylinders => locations.Where(l => l.AssetType == NormevexAFElementType.Cylinder);

		public IEnumerable<Location> Measurements => locations.Where(l => l.AssetType == NormevexAFElementType.Measurement);

		public IEnumerable<Location> Attributes => locations.Where(l => l.AssetType == NormevexAFElementType.TrendTable);

		public IEnumerable<Location> Waveforms => locations.Where(l => l.AssetType == NormevexAFElementType.Waveform);

		public static IList<NormevexAFElementType> SupportedPlotLocations => SupportedLocationTypes;

		public static IList<NormevexAFElementType> SupportedTrendLocations => SupportedTrendTypes;

		public static FactoryLocations GetLocations(Location selectedContext, IStore locationStore)
		{
			var result = new FactoryLocations();

			var context = selectedContext;
			// Comparing with false lets a null context skip all work and return an empty result,
			// because a null bool? is not equal to false.
			if (context?.IsBookmarkLocation == false)
			{
				foreach (var supportedType in SupportedPlotLocations)
				{
					// When the context is itself a trend type, this loop stops before any plot
					// type is searched, and only the context is added by the next loop.
					if (SupportedTrendLocations.Contains(context.AssetType)) break;

					result.PlotLocations.Append(GetLocationForType(context.AssetId, supportedType, locationStore));
				}

				foreach (var trendType in SupportedTrendLocations)
				{
					if (context.AssetType == trendType)
						result.PlotLocations.Add(context);
				}

				// A parent's children are the result entries whose ParentId equals its AssetId.
				// Bearings already in the result are completed with add set to false, so they are
				// not added twice.
				foreach (var parent in result.PlotLocations)
				{
					var children = result.PlotLocations
						.Where(child => child.ParentId == parent.AssetId);

					parent.ChildLocations.Append(children);
					if (parent.AssetType == NormevexAFElementType.Bearing)
						CompleteBearing(Core.Domain.CMS.Container.Provider, result, result.PlotLocations, parent, false);
				}
			}

			return result;
		}

		/// <summary>
		/// Depth-first search by asset id. Each step queries the whole store again, once for the
		/// matching locations and once for their children. A location is collected after its
		/// descendants have been visited.
		/// </summary>
		private static List<Location> GetLocationForType(Guid assetId, NormevexAFElementType type, IStore locationStore)
		{
			var result = new List<Location>();

			var primeContexts = locationStore.All(new Location())
			                                 .Where(loc => loc.AssetId == assetId)
			                                 .ToList();

			foreach (var context in primeContexts)
			{
				var children = locationStore.All(new Location())
				                            .Where(loc => loc.ParentId == context.AssetId)
				                            .ToList();
				foreach (var child in children)
				{
					result.Append(GetLocationForType(child.AssetId, type, locationStore));
				}

				if (context.AssetType == type)
					result.Add(context);
			}

			return result;
		}


		/// <summary>
		/// Completes only the bearings in allLocations whose AssetId is not yet in the result. A
		/// bearing joins the result only when one of its sensors is already present there.
		/// </summary>
		public static void CompleteBearings(IAttributeProvider provider, FactoryLocations result, IList<Location> allLocations)
		{
			// Find missing bearing sensors

			var existingBearings = allLocations.Where(loc => loc.AssetType == NormevexAFElementType.Bearing && 
			                                !result.PlotLocations.Any(bear => bear.AssetId == loc.AssetId)).ToList();
			foreach (var bearing in existingBearings)
			{
				CompleteBearing(provider, result, allLocations, bearing, true);
			}
		}

		private static void CompleteBearing(IAttributeProvider provider, FactoryLocations result, IEnumerable<Location> allLocations, Location bearing, bool add)
		{
			// Each sensor id is read as the attribute value at DateTime.MaxValue and cast to Guid
			// only when IsNotNull reports a value.
			var first = Guid.Empty;
			var second = Guid.Empty;

			// Find missing bearing sensors

			var sensorIdAttribute = provider.GetAttributeValue(bearing.AssetId, "BearingFirstId", DateTime.MaxValue);
			if (sensorIdAttribute.IsNotNull())
				first = (Guid) sensorIdAttribute;

			sensorIdAttribute = provider.GetAttributeValue(bearing.AssetId, "BearingSecondId", DateTime.MaxValue);
			if (sensorIdAttribute.IsNotNull())
				second = (Guid) sensorIdAttribute;

			// When either sensor is already plotted, the bearing's children are replaced, not
			// merged, by every location in allLocations that matches either sensor id.
			if (result.PlotLocations.Any(p => p.AssetId == first || p.AssetId == second))
			{
				bearing.ChildLocations =
					new ObservableCollection<Location>(allLocations.Where(p => p.AssetId == first || p.AssetId == second).ToList());
				if (add)
					result.PlotLocations.Add(bearing);
			}
		}
	}
}
