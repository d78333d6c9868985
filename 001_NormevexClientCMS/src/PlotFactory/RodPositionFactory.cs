/*
 * Builds rod position plots for the cylinder locations drawn from the factory's Recips locations.
 * RetrievePlots masks the incoming flags to the rod position flags and hands BuildRecip to
 * GetOrCreateOrUpdate. BuildRecip gathers cylinders, keeps those whose asset has both a horizontal
 * and a vertical channel id attribute, and builds a plot for each. The orbit itself is built by a
 * RodPositionOrbitTimebaseFactory that the constructor creates and the factory keeps for its
 * lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;

namespace Normevex.Client.CMS.PlotFactory
{
    public class RodPositionFactory : BaseFactory
    {
        /// <summary>
        /// Turns a cylinder and its two channel elements into an orbit plot, and is built with the
        /// same provider, stores and references as this factory.
        /// </summary>
        private readonly RodPositionOrbitTimebaseFactory orbitFactory;
        public RodPositionFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            RelevantFlags = PlotFlags.RodPositionPlots;
            orbitFactory = new RodPositionOrbitTimebaseFactory(provider, preferenceStore, locationStore, references);
        }


        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {

            // Masking with RelevantFlags ignores any flags for other plot kinds that come in here,
            // and the Recips sequence becomes a list before the build runs.
            return GetOrCreateOrUpdate(plotFlags & RelevantFlags, _ => { return BuildRecip(originalPlots, locations.Recips.ToList(), currentContext); }, originalPlots);
        }
        private IList<Plot> BuildRecip(IList<Plot> originalPlots, IList<Location> recipLocations, Location context)
        {
            var recipCylinders = new List<Location>();
            foreach (var location in recipLocations)
            {
                // Cylinder locations are collected as they are, while other asset types go through
                // their child locations instead.
                if (location.AssetType == NormevexAFElementType.Cylinder)
                    recipCylinders.Add(location);
                else
                    recipCylinders.Append(location.ChildLocations);
            }

            var plots = new List<Plot>();
            foreach (var recipCylinder in recipCylinders)
            {
                var pressurePlot = new List<Plot>();
                if (ContainsRodPosition(recipCylinder))
                {
                    // A failure on one cylinder is logged and swallowed, so the remaining
                    // cylinders still get plots.
                    try
                    {
                        var plot = BuildRodPositionPlot(originalPlots, recipCylinder);
                        if (plot != null)
                            pressurePlot.Add(plot);
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to create rod position plot");
                    }

                }
                plots.Append(pressurePlot);
            }
            // Each returned plot carries the current context's id rather than the cylinder's own
            // id.
            plots.ForEach(p => p.LocationId = context.Id);
            return plots;
        }
        private bool ContainsRodPosition(Location recipLocation)
        {
            // Only cylinders qualify, and both channel id attributes must be non-null at the
            // current server time; the vertical one is read only after the horizontal one is
            // found.
            if (recipLocation.AssetType == NormevexAFElementType.Cylinder)
            {
                var horizontal_id = AssetProvider.GetAttributeValue(recipLocation.AssetId, "HorizontalChannelIdProperty", AssetProvider.GetServerTime());
                if (horizontal_id != null)
                {
                    var vertical_id = AssetProvider.GetAttributeValue(recipLocation.AssetId, "VerticalChannelIdProperty", AssetProvider.GetServerTime());
                    return vertical_id != null;
                }
            }

            return false;
        }

        private Plot BuildRodPositionPlot(IList<Plot> originalPlots, Location recipCylinder)
        {
            Plot plot = null;
            var horizontalId = AssetProvider.GetAttributeValue(recipCylinder.AssetId, "HorizontalChannelIdProperty", AssetProvider.GetServerTime());
            // A null attribute maps to the empty id, which the check below treats as missing.
            var horizontalGuid = horizontalId != null ? Guid<IAsset>.FromRaw((Guid)horizontalId) : Guid<IAsset>.Empty;

            var verticalId = AssetProvider.GetAttributeValue(recipCylinder.AssetId, "VerticalChannelIdProperty", AssetProvider.GetServerTime());
            var verticalGuid = verticalId != null ? Guid<IAsset>.FromRaw((Guid)verticalId) : Guid<IAsset>.Empty;

            if (horizontalGuid != Guid.Empty && verticalGuid != Guid.Empty)
            {
                var horizontalLocation = AssetProvider.GetElement(horizontalGuid);
                var verticalLocation = AssetProvider.GetElement(verticalGuid);

                // An existing rod position plot for this cylinder is looked up in originalPlots so
                // it can be updated. BuildOrbits receives it with both channel elements and syncs
                // the waveforms by speed.
                var rodPositionPlot = GetPlot(originalPlots, PlotTypes.RodPosition, recipCylinder.AssetId);

                plot = orbitFactory.BuildOrbits(rodPositionPlot, recipCylinder, horizontalLocation, verticalLocation, PlotTypes.RodPosition, WaveformSyncType.BySpeed);
            }

            // The result stays null when either id is empty, and BuildRecip then adds nothing for
            // this cylinder.
            return plot;
        }
    }
}
