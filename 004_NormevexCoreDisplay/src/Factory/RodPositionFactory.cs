/*
 * Builds rod position plots for reciprocating compressor cylinders. RetrievePlots masks the
 * requested flags to the rod position bit and passes BuildRecip, along with the existing plots, to
 * the base GetOrCreateOrUpdate. BuildRecip keeps cylinders whose asset has both horizontal and
 * vertical channel id attributes. For each one, it has the orbit timebase factory build a plot
 * from those two channels, starting from any matching existing plot that GetPlot finds.
 */
using Autofac;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Plots;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.PlotFactory;


namespace Normevex.CoreDisplay.Factory
{
    public class RodPositionFactory : BaseFactory
    {
        /// <summary>
        /// Created in the constructor with the same provider, stores and references, so the rod
        /// position plot itself is built by the orbit timebase code.
        /// </summary>
        private readonly RodPositionOrbitTimebaseFactory orbitFactory;
        public RodPositionFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            // RetrievePlots ANDs incoming flags with this single bit, so a request without
            // RodPosition passes zero flags to the base.
            RelevantFlags = (uint)PlotTypes.RodPosition;
            orbitFactory = new RodPositionOrbitTimebaseFactory(provider, preferenceStore, locationStore, references);
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            return GetOrCreateOrUpdate(plotFlags & RelevantFlags, (c) =>
            { return BuildRecip(origPlots, locations.Recips, currentContext); }, origPlots);
        }

        private IList<Plot> BuildRecip(IList<Plot> originalPlots, IList<Location> recipLocations, Location context)
        {
            // Get recips
            List<Location> locationsToCheck = new List<Location>();
            foreach (Location loc in recipLocations)
            {
                // Cylinder locations are taken directly; any other asset type is handed on through
                // its child locations.
                if (loc.AssetType == NormevexAFElementType.ReciprocatingCompressorCylinder)
                {
                    locationsToCheck.Add(loc);
                }
                else
                {
                    locationsToCheck.Append(loc.ChildLocations);
                }
            }
            List<Plot> retVal = new List<Plot>();
            foreach (Location recipLocation in locationsToCheck)
            {
                List<Plot> locationPlots = new List<Plot>();
                // A location that is not a cylinder, or lacks either channel attribute, gets no
                // plot, so BuildRodPositionPlot only runs when both ids were present at the server
                // time of this check.
                if (ContainsRodPosition(recipLocation) == true)
                {
                    try
                    {
                        Plot rodPositionPlot = BuildRodPositionPlot(originalPlots, recipLocation, context);                      // Build the rod position plot
                        if (rodPositionPlot.IsNotNull() == true)
                            locationPlots.Add(rodPositionPlot);
                    }
                    catch (Exception err) { err.Log("Faild to create rod position plot"); }                           // A bad horizontal channel id so just ignore
                }
                retVal.Append(locationPlots);
            }
            // Plots are tied to the display context, not to the cylinder they came from.
            retVal.ForEach((p) => { p.LocationId = context.Id; });
            return retVal;
        }

        private bool ContainsRodPosition(Location recipLocation)
        {
            // Both attributes are read at the current server time, so the answer can change
            // between calls.
            if (recipLocation.AssetType == NormevexAFElementType.ReciprocatingCompressorCylinder &&
                AssetProvider.GetAttributeValue(recipLocation.AssetId, "HorizontalChannelIdProperty", AssetProvider.GetServerTime()).IsNotNull() &&
                AssetProvider.GetAttributeValue(recipLocation.AssetId, "VerticalChannelIdProperty", AssetProvider.GetServerTime()).IsNotNull())
                return true;
            return false;
        }

        private Plot BuildRodPositionPlot(IList<Plot> originalPlots, Location recipCylinder, Location context)
        {
            Plot returnValue = null;
            object obj = AssetProvider.GetAttributeValue(recipCylinder.AssetId, "HorizontalChannelIdProperty", AssetProvider.GetServerTime());
            // A missing attribute becomes Guid.Empty, which makes the check below skip plot
            // creation and return null.
            Guid horizontalChannelId = obj.IsNotNull() ? (Guid)obj : Guid.Empty;
            obj = AssetProvider.GetAttributeValue(recipCylinder.AssetId, "VerticalChannelIdProperty", AssetProvider.GetServerTime());
            Guid verticalChannelId = obj.IsNotNull() ? (Guid)obj : Guid.Empty;
            if (horizontalChannelId != Guid.Empty && verticalChannelId != Guid.Empty)
            {
                Location horizontalDirectionChannel = AssetProvider.GetElement((Guid<IAsset>)horizontalChannelId);
                Location verticalDirectionChannel = AssetProvider.GetElement((Guid<IAsset>)verticalChannelId);
                Plot orbitPlot = GetPlot(originalPlots, PlotTypes.RodPosition, recipCylinder.AssetId, "");
                returnValue = orbitFactory.BuildOrbits(orbitPlot, recipCylinder, horizontalDirectionChannel, verticalDirectionChannel, PlotTypes.RodPosition, false);
            }
            return returnValue;
        }
    }
}
