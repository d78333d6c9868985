/*
 * Builds the list of locations to plot from a store and exposes that list filtered by asset type.
 * GetSelectedLocationsDescendants starts from the selected locations, then runs each
 * reciprocating-compressor throw through ExpandSelected, which rebuilds the throw's child tree
 * from store locations and provider attributes and reports whether anything under it is selected.
 * CompleteBearings then looks at bearings not yet listed and keeps those that reference a listed
 * asset. Child lists are overwritten on the Location objects the store returned, so anything else
 * holding those objects sees the new trees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.PlotFactory
{
	public class FactoryLocations
	{
		#region Constructor

		public FactoryLocations()
		{
			PlotLocations = new List<Location>();
		}

		#endregion

		/// <summary>
		/// Every grouping property filters this list through a lazy query, so each grouping shows
		/// the list's contents at the time it is enumerated, not at the time the property is read.
		/// </summary>
		public List<Location> PlotLocations { get; }

		#region Asset groups

		public IEnumerable<Location> Points
		{
			get
			{
				return PlotLocations.Where(l =>
				{ return l.AssetType == NormevexAFElementType.Channel || l.AssetType == NormevexAFElementType.PointAttribute; });
			}
		}

		public IEnumerable<Location> Bearings
		{
			get { return PlotLocations.Where(l => l.AssetType == NormevexAFElementType.BearingAsset);	}
		}

		public IEnumerable<Location> Assets
		{
			get { return PlotLocations.Where(l => l.AssetType == NormevexAFElementType.Asset); }
		}

		public IEnumerable<Location> Recips
		{
			// Throws are yielded before cylinders.
			get { return Throws.Concat(Cylinders); }
		}

		public IEnumerable<Location> Throws
		{
			get { return PlotLocations.Where(l => l.AssetType == NormevexAFElementType.ReciprocatingCompressorThrow); }
		}

		public IEnumerable<Location> Cylinders
		{
			get { return PlotLocations.Where(l => l.AssetType == NormevexAFElementType.ReciprocatingCompressorCylinder); }
		}

		#endregion

		#region Location measurement groups


		public IEnumerable<Location> Measurements
		{
			get { return PlotLocations.Where(l => l.AssetType == NormevexAFElementType.Measurement); }
		}

		public IEnumerable<Location> Attributes
		{
			get { return PlotLocations.Where(l => l.AssetType == NormevexAFElementType.Attribute); }
		}

		public IEnumerable<Location> Waveforms
		{
			get { return PlotLocations.Where(l => l.AssetType == NormevexAFElementType.Waveform); }
		}

		#endregion

		#region Static methods

		public static FactoryLocations GetSelectedLocationsDescendants(IStore store, IProvider provider)
		{
			FactoryLocations result = new FactoryLocations();

			// The store's result is read into a list once, so every later pass works on the same
			// Location objects.
			List<Location> allLocations = store.All<Location>(new Location()).ToList();

			// add all the selected items
			result.PlotLocations.Append(allLocations.Where(item => item.IsSelected));

			// find the distinct recips
			IEnumerable<Location> recips = allLocations
				.Where(t => t.AssetType == NormevexAFElementType.ReciprocatingCompressorThrow && ExpandSelected(t, result.PlotLocations, allLocations ,provider))
				.DistinctBy(x => x.AssetId);

			// The Where is lazy, so ExpandSelected runs for each throw in the store only when
			// recips is enumerated here. DistinctBy then keeps the first passing throw for each
			// AssetId, and Contains uses Location's default equality.
			result.PlotLocations.Append(recips.Where(s => !result.PlotLocations.Contains(s)));

			// This runs after the throws are handled, so bearings can match throws and channels
			// added above.
			CompleteBearings(provider, result, allLocations);

			return result;
		}

		private static void CompleteBearings(IAttributeProvider provider, FactoryLocations result, IList<Location> allLocations)
		{
			List<Location> bearingLocations = allLocations.Where(loc =>
			{ 
				// Bearings whose AssetId is already listed, such as a selected bearing, are
				// skipped.
				return loc.AssetType == NormevexAFElementType.BearingAsset 
				&& result.PlotLocations.All(l => l.AssetId != loc.AssetId);
			}).ToList();

			foreach (var bearingAsset in bearingLocations)
			{
				CompleteBearing(provider, result, allLocations, bearingAsset);
			}
		}

		private static void CompleteBearing(IAttributeProvider provider, FactoryLocations result, IEnumerable<Location> allLocations, Location bearing)
		{
			Guid first = Guid.Empty;
			// Attribute values are unboxed as Guid. A null value leaves Guid.Empty, and a value of
			// any other type throws InvalidCastException.
			object firstIdAsObject = provider.GetAttributeValue(bearing.AssetId, "BearingFirstId");
			if (firstIdAsObject != null)
			{
				first = (Guid)firstIdAsObject;
			}

			Guid second = Guid.Empty;
			var secondIdAsObject = provider.GetAttributeValue(bearing.AssetId, "BearingSecondId");
			if (secondIdAsObject != null)
			{
				second = (Guid)secondIdAsObject;
			}

			// The bearing is kept only when one of its two referenced assets is already being
			// plotted. Its children are then every location in the full list that matches either
			// ID, selected or not.
			bool found = result.PlotLocations.Any(p => p.AssetId == first || p.AssetId == second);
			if (found)
			{
				bearing.ChildLocations = new System.Collections.ObjectModel.ObservableCollection<Location>(allLocations.Where(p => p.AssetId == first ||	p.AssetId == second).ToList());

				result.PlotLocations.Add(bearing);
			}
		}

		private static bool ExpandSelected(Location recipThrow, IList<Location> selected, IList<Location> allLocations, IProvider provider)
		{
			bool result = false;

			var alreadyAddedLocations = new List<Location>();

			// Any existing children are replaced by the locations whose ParentId is this throw.
			recipThrow.ChildLocations = new System.Collections.ObjectModel.ObservableCollection<Location>(allLocations.Where(ai => ai.ParentId == recipThrow.AssetId));

			foreach (var c in recipThrow.ChildLocations)
			{
				// Each child gets a fresh list built from its four channel-ID attributes.
				// FindChannel returns null for an ID that has no matching Channel location.
				c.ChildLocations = new System.Collections.ObjectModel.ObservableCollection<Location>();
				// Get the IDs from the AF element attributes
				c.ChildLocations.Append(FindChannel(c.AssetId, "CrankChannelIdProperty", allLocations));
				c.ChildLocations.Append(FindChannel(c.AssetId, "HeadChannelIdProperty", allLocations));
				c.ChildLocations.Append(FindChannel(c.AssetId, "HorizontalChannelIdProperty", allLocations));
				c.ChildLocations.Append(FindChannel(c.AssetId, "VerticalChannelIdProperty", allLocations));

				alreadyAddedLocations.Append(c.ChildLocations);

				// For example, if a throw child's crank channel is selected, the throw counts as
				// selected.
				if (c.ChildLocations.Any(l => l.IsSelected))
				{
					result = true;
				}
			}

			// The compressor element above the throw is looked up to find the channels attached
			// directly to it.
			Location recip = provider.GetElement(provider.GetParent(recipThrow.AssetId));
			var nonRecipChannelsAssociatedWithCompressor = provider.GetChildren(recip)
				.Where(c => c.AssetType == NormevexAFElementType.Channel).ToList();

			// Selected channels that sit directly under the compressor and were not already
			// attached to a throw child are also hung under this throw. Their presence alone makes
			// the throw count as selected.
			IEnumerable<Location> locations = selected.Where(s => alreadyAddedLocations.All(added => added.AssetId != s.AssetId)
			&& nonRecipChannelsAssociatedWithCompressor.Any(channelAssociatedWithCompressor => channelAssociatedWithCompressor.AssetId == s.AssetId)).ToList();

			if (locations.Any())
			{
				result = true;
			}

			recipThrow.ChildLocations.Append(locations);

			return result;
		}

		private static Location FindChannel(in Guid<IAsset> asset, string property, IList<Location> selected)
		{
			// This reads from Container.Provider, not from a provider passed in. A null attribute
			// value falls back to Guid.Empty before the cast.
			Guid id = (Guid)(Container.Provider.GetAttributeValue(asset, property) ?? Guid.Empty);

			Location location = selected.FirstOrDefault(s => s.AssetId == id
			&& s.AssetType == NormevexAFElementType.Channel);

			if (location != null)
			{
				// Template records which attribute located the channel, overwriting any earlier
				// value on that shared Location.
				location.Template = property;

				return location;
			}

			return null;
		}
		#endregion
	}
}
