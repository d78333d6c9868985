/*
 * Builds rod-load plots for reciprocating throws, one plot per throw. Each plot holds a single
 * container on a force scale, plus the traces that every injected trace factory produces against
 * the x scale chosen by the plot type. RetrievePlots passes BuildPlotsPerThrow to the base
 * GetOrCreateOrUpdate, and BuildOnePlot runs once for each throw. An existing plot of the same
 * type and asset is reused rather than duplicated. Failures for a single throw or a single trace
 * factory are logged and skipped, so the remaining throws and factories still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.CoreDisplay.Factory
{
    public class RecipFactory : BaseFactory
    {
        private PlotTypes type = PlotTypes.RecipCrankAnglePlot;
        public PlotTypes Type
        {
            get { return type; }
            // Keeping RelevantFlags tied to the plot type lets RetrievePlots mask the requested
            // flags down to this factory's own type value.
            private set
            {
                type = value;
                RelevantFlags = (uint)value;
            }
        }
        
        public Guid XScaleTypeId { get; private set; }

        private readonly IEnumerable<ITraceFactory> traceFactories;

        public RecipFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IEnumerable<ITraceFactory> traces,
            IActiveReferenceData references, PlotTypes type) : base(preferenceStore, provider, locationStore, references)
        {
            Type = type;
            traceFactories = traces;
                

            // Only the crank-angle and displaced-volume plot types are accepted, and any other
            // type throws. A constructed factory therefore always holds one of these two types
            // together with its matching x scale id.
            switch (Type)
            {
                case PlotTypes.RecipCrankAnglePlot:
                    XScaleTypeId = ScaleType.RecipCrankAngleId;
                    break;
                case PlotTypes.DisplacementRecipVolumetricPlot:
                    XScaleTypeId = ScaleType.RecipDisplacedVolumeId;
                    break;
                default:
                    throw new ArgumentException(string.Format("Invalid plot type '{0}' ", Type), "type");
            }
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // The builder lambda ignores its argument c and always rebuilds from the throws in
            // locations, the current context and the original plots.
            return GetOrCreateOrUpdate(plotFlags & RelevantFlags,
                c => BuildPlotsPerThrow(locations.Throws, currentContext, originalPlots), originalPlots);
        }

        private IList<Plot> BuildPlotsPerThrow(IEnumerable<Location> recipThrows, Location context, IList<Plot> originalPlots)
        {
            var plots = new List<Plot>();
            foreach (var throww in recipThrows)
            {
                try
                {
                    plots.Append(BuildOnePlot(throww, context, originalPlots));
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to create rod load plot");
                }
            }
            // Every returned plot is stamped with the current context's id, including reused plots
            // whose stored LocationId came from an earlier build.
            plots.ForEach(p => p.LocationId = context.Id);
            return plots;
        }

        public ScaleType ForceScaleType
        {
            get
            {
                switch (Type)
                {
                    case PlotTypes.RecipCrankAnglePlot:
                        return ScaleType.Resolve(ScaleType.CrankAngleForceId);
                    case PlotTypes.DisplacementRecipVolumetricPlot:
                        return ScaleType.Resolve(ScaleType.DisplacedVolumeForceId);
                    default:
                        Log.AtWarning("defaulting to trend force scale type!");
                        return ScaleType.Resolve(ScaleType.ForceId);
                }
            }
        }

        private Plot BuildOnePlot(Location recipThrow, Location context, IList<Plot> originalPlots)
        {
            // Finds an earlier plot of this type for the same asset, so repeated builds update
            // that plot instead of adding another one.
            var plot = GetPlot(originalPlots, Type, recipThrow.AssetId);

            if (plot == null)
            {
                plot = new Plot(Type)
                {
                    Id = Guid.NewGuid(),
                    Types = (int)Type,
                    AssetId = recipThrow.AssetId,
                    LocationId = context.Id,
                    NameId = Type.Name(),
                    Title = recipThrow.NameAndPath,
                    AssetPath = recipThrow.NameAndPath
                };
            }
            // The title is reassigned even on a reused plot, so it always follows the throw's
            // current name and path.
            plot.Title = recipThrow.NameAndPath;

            var forceScaleType = ForceScaleType;
            var forceScale = Scale.CreateFromScaleType(forceScaleType);

            var container = new Container
            {
                Id = Guid.NewGuid(),
                AssetId = recipThrow.AssetId,
                PlotId = plot.Id,
                NameId = "RodLoadContainer",
                NumberOfMajorTicks = 4,
                Type = Type,
                Name = recipThrow.Name,
                Title = recipThrow.NameAndPath,
                ChildId = recipThrow.AssetId,
                Scale = forceScale,
                UnitId = forceScaleType.UnitId
            };

            var traces = new List<Trace>();
            // Each factory may contribute several traces, all drawn against the same x scale. A
            // factory that throws is logged, and the other factories still run.
            foreach (var traceFactory in traceFactories)
            {
                try
                {
                    var xScaleType = ScaleType.Resolve(XScaleTypeId);

                    traces.Append(traceFactory.CreateTraces(recipThrow, xScaleType));

                }
                catch (Exception ex)
                {
                    ex.Log("Failed to build trace");
                }
            }
            // A throw that yields no traces returns null instead of an empty plot, so the
            // container built above is never attached.
            if (traces.Count == 0)
                return null;
            
            plot.PlotComponents.Append(container).Append(traces);
            
            plot.Containers.Add(container);

            container.Traces.Append(traces);


            // A new Palette is created for each plot and queried once per trace in order, so every
            // throw's traces take colours from the same starting sequence.
            var palette = new Palette();
            foreach (var tr in traces)
            {
                tr.AssetName = recipThrow.Name;
                tr.AssetPath = recipThrow.NameAndPath;
                tr.LineColor = palette.Get();
                tr.ContainerId = container.Id;
                plot.PlotComponents.Append(tr.Relationships);
                // An overlay trace is added for each trace only while the overlay switch is on,
                // and it is bound to the same plot and container as the trace.
                if (IsOverlayOn)
                {
                    AddOverlayTrace(plot, container, tr, "OverlayRecipTrace");
                }
            }
            return plot;
        }
    }
}
