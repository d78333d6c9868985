/*
 * Keeps the auto-scale aggregate values of on-screen plot containers in step with each other, and
 * persists selected plot and container edits. Change handlers for plots, containers and traces
 * either start store transactions or recompute the aggregate maximum, minimum and speed across
 * linked containers. Linked containers share a plot type and a scale type id and auto-scale Y, and
 * this recomputation runs only when the global auto-scale behavior is AutoAll. On a context
 * switch, peak values from the outgoing containers are copied forward before the base context is
 * replaced, and then the aggregates are recomputed. An optional attached plot is appended to the
 * plots in context for every lookup here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Container = Normevex.Core.Domain.CMS.Container;

namespace Normevex.CoreDisplay.ViewModels
{
    public class AnalysisPlotsContextViewModel : PlotsContextViewModel
    {
        /// <summary>
        /// Plot that is added to the base context's plots for the duration it is set; its change
        /// notifications are attached only while it is held here.
        /// </summary>
        private Plot attachedPlot;

        public AnalysisPlotsContextViewModel(IStore editStore, IStore preferenceStore)
            : base(new Plot(), editStore, preferenceStore)
        {
            // The bool each handler returns goes back to the base class; these handlers return
            // false only for the Notes, SpectralCursors and CompressorMapScanTime plot changes.
            RegisterChangeHandler(typeof(Plot), OnPlotChanged);
            RegisterChangeHandler(typeof(Container), OnContainerChanged);
            RegisterChangeHandler(typeof(Trace), OnTraceChanged);

            // The command handler ignores both its id and its parameter; the reset always covers
            // every container.
            UI.AddApplicationCommandBinding(DisplayCommands.ResetPeakHold, ResetPeakHold);
        }

        private void ResetPeakHold(Guid id, object parameter)
        {
            // On-screen containers are reset on the calling thread, and their ids are captured so
            // the background pass below does not reset them a second time.
            PlotsInCurrentContext.SelectMany(p => p.Containers).Each(c => c.ResetPeakHold());
            var alreadyUpdatedContainerIds

                = PlotsInCurrentContext.SelectMany(p => p.Containers).Select(c => c.Id).ToList();

            // The remaining containers are loaded from the store, reset and written back in a
            // single UpdateMany on a background task.
            Task.Factory.StartAction(() =>
                                         {
                                             var allContainers

                                                 = Store.All(new Container()).Where(
                                                     c =>
                                                     !(alreadyUpdatedContainerIds.Contains(c.Id)))
                                                    .ToList();

                                             allContainers.Each(c => c.ResetPeakHold());

                                             Store.UpdateMany(allContainers);
                                         });
        }

        private bool OnContainerChanged(Record sender, PropertyChangedEventArgs arg)
        {
            // A sender that is not a Container is ignored, and the handler still returns true.
            var container = sender as Container;
            if (container == null)
            {
                return true;
            }

            switch (arg.PropertyName)
            {
                // Changes to the amplitude bounds persist the container's Scale record, not the
                // container itself.
                case "AmplitudeMaximum":
                case "AmplitudeMinimum":
                    Store.BeginTransaction(s => s.Update(container.Scale));
                    break;
                // Changes to the peak values persist the container record itself.
                case "PeakAmplitudeMaximum":
                case "PeakAmplitudeMinimum":
                case "PeakMaximumSpeed":
                    Store.BeginTransaction(s => s.Update(container));
                    break;
                // "Item[]" is the indexer change name used with property-change notification; it
                // is treated as a content change and recomputes all three aggregates.
                case "Item[]":
                    UpdateAggregateValues(container);
                    break;
            }

            return true;
        }

        private bool OnTraceChanged(Record sender, PropertyChangedEventArgs arg)
        {
            var trace = sender as Trace;
            if (trace == null)
            {
                return true;
            }

            // Each local trace value refreshes only the aggregate that depends on it. A null
            // container from GetContainer becomes a no-op in GetPlotToBeAggregated.
            switch (arg.PropertyName)
            {
                case "AmplitudeMaximum":
                    UpdateAggregateMaximum(GetContainer(trace));
                    break;
                case "AmplitudeMinimum":
                    UpdateAggregateMinimum(GetContainer(trace));
                    break;
                case "MaximumSpeed":
                    UpdateAggregateSpeed(GetContainer(trace));
                    break;
            }

            return true;
        }

        /// <summary>
        /// Groups by plot type and then scale type id, and updates one auto-scaling representative
        /// per group, because each UpdateAggregate* method writes to every linked container. For
        /// example, with A(s1, auto), B(s1, auto) and C(s2, not auto), group s1 picks A and updates
        /// both A and B, while group s2 yields null and is skipped.
        /// </summary>
        private void UpdateAllAggregateRanges()
        {
            var behavior = GeneralPreference.GetGlobalPreference().AutoScaleBehavior;
            if (behavior != AutoScaleBehaviors.AutoAll)
            {
                return;
            }

            var plotTypeGroups = PlotsInCurrentContext.GroupBy(p => p.Type);

            foreach (var plotTypeGroup in plotTypeGroups)
            {
                var scaleTypeGroups = plotTypeGroup.SelectMany(p => p.Containers)
                                                   .GroupBy(c => c.ScaleType.Id);

                foreach (var scaleTypeGroup in scaleTypeGroups)
                {
                    var container = scaleTypeGroup.FirstOrDefault(c => c.IsAutoScalingY());
                    UpdateAggregateValues(container);
                }
            }
        }

        /// <summary>
        /// A null container, a container that does not auto-scale Y, or any behavior other than
        /// AutoAll returns without touching any container.
        /// </summary>
        private void UpdateAggregateValues(Container container)
        {
            var behavior = GeneralPreference.GetGlobalPreference().AutoScaleBehavior;

            if (behavior != AutoScaleBehaviors.AutoAll ||
                container == null ||
                !container.IsAutoScalingY())
            {
                return;
            }

            UpdateAggregateMaximum(container);
            UpdateAggregateMinimum(container);
            UpdateAggregateSpeed(container);
        }

        private Plot GetPlot(Container container)
        {
            if (container == null)
            {
                return null;
            }

            // SingleOrDefault allows at most one plot with the container's ParentId; two plots
            // with the same id throw InvalidOperationException.
            return
                PlotsInCurrentContext.SingleOrDefault(
                    p => p.Id == container.ParentId);
        }

        private Container GetContainer(Trace trace)
        {
            if (trace == null)
            {
                return null;
            }

            // The lookup goes through the trace's parent container to its plot, then returns that
            // plot's container whose Id equals trace.ContainerId. That is the instance held in the
            // current context.
            var plot = GetPlot(trace.Parent);
            if (plot == null)
            {
                return null;
            }

            return plot.Containers.SingleOrDefault(c => c.Id == trace.ContainerId);
        }

        private IList<Container> GetLinkedOnScreenContainers(Plot plot, Container container)
        {
            // Searches every plot in context, not just the updated container's own plot. The
            // updated container is included whenever it satisfies the same filters.
            return PlotsInCurrentContext.Where(p => p.Type == plot.Type)
                                        .SelectMany(p => p.Containers)
                                        .Where(
                                            c => c.ScaleType.Id == container.ScaleType.Id)
                                        .Where(c => c.IsAutoScalingY())
                                        .ToList();
        }

        /// <summary>
        /// Returns null, meaning no aggregation, unless the container is non-null, auto-scales Y
        /// and the global behavior is AutoAll. After that, its parent plot must also be in context.
        /// </summary>
        private Plot GetPlotToBeAggregated(Container updatedContainer)
        {
            var behavior = GeneralPreference.GetGlobalPreference().AutoScaleBehavior;

            var shouldAggregatePlots =

                (updatedContainer != null) &&

                (updatedContainer.IsAutoScalingY()) &&

                (behavior == AutoScaleBehaviors.AutoAll);

            if (!shouldAggregatePlots)
            {
                return null;
            }

            return GetPlot(updatedContainer);
        }

        private void UpdateAggregateMaximum(Container updatedContainer)
        {
            var plot = GetPlotToBeAggregated(updatedContainer);
            if (plot == null) return;

            var linkedOnScreenContainers = GetLinkedOnScreenContainers(plot, updatedContainer);
            // Example: linked local maxima of 3, 7.5 and 5 give every linked container an
            // AggregateAmplitudeMaximum of 7.5.
            var amplitudeMax
                = linkedOnScreenContainers.Max(c => (double) c.LocalAmplitudeMaximum);

            linkedOnScreenContainers.Each(c => c.AggregateAmplitudeMaximum = amplitudeMax);
        }

        private void UpdateAggregateMinimum(Container updatedContainer)
        {
            var plot = GetPlotToBeAggregated(updatedContainer);
            if (plot == null) return;

            var linkedOnScreenContainers = GetLinkedOnScreenContainers(plot, updatedContainer);
            // Example: linked local minima of -2 and -10 give every linked container an
            // AggregateAmplitudeMinimum of -10.
            var amplitudeMin = linkedOnScreenContainers.Min(c => (double) c.LocalAmplitudeMinimum);

            linkedOnScreenContainers.Each(c => c.AggregateAmplitudeMinimum = amplitudeMin);
        }

        private void UpdateAggregateSpeed(Container updatedContainer)
        {
            var plot = GetPlotToBeAggregated(updatedContainer);
            if (plot == null) return;

            var linkedOnScreenContainers = GetLinkedOnScreenContainers(plot, updatedContainer);
            // Speed is aggregated with Max, in the same way as the amplitude maximum.
            var speedMax = linkedOnScreenContainers.Max(c => (double) c.LocalMaximumSpeed);

            linkedOnScreenContainers.Each(c => c.AggregateMaximumSpeed = speedMax);
        }

        private bool OnPlotChanged(Record plot, PropertyChangedEventArgs arg)
        {
            if (arg.PropertyName == "Flag")
            {
                // A Flag change is persisted, and the UpdatePlots command is raised inside the
                // same transaction callback.
                Store.BeginTransaction(s =>
                                           {
                                               Log.AtDebug("updating pin/unpin for plot");
                                               s.Update(plot);
                                               UI.RaiseCommandHandlers(
                                                   DisplayCommands.UpdatePlots, null);
                                           });
            }
            else if (arg.PropertyName == "Notes" || arg.PropertyName == "SpectralCursors" ||
                     arg.PropertyName == "CompressorMapScanTime")
            {
                // These three properties are persisted, and this is the only path that reports
                // false.
                Store.BeginTransaction(s => { s.Update(plot); });

                return false;
            }

            return true;
        }

        public override void SetContextIds(List<Plot> newPlots)
        {
            // Peak propagation must read PlotsInCurrentContext before base.SetContextIds replaces
            // it, and the aggregates are recomputed only after the new context is in place.
            PropagatePeakInformation(PlotsInCurrentContext.ToList(), newPlots);
            base.SetContextIds(newPlots);
            UpdateAllAggregateRanges();
        }

        private void PropagatePeakInformation
            (IList<Plot> oldOnScreenPlots, IList<Plot> newOnScreenPlots)
        {
            var oldOnScreenContainers = oldOnScreenPlots.SelectMany(c => c.Containers).ToList();
            var newOnScreenContainers = newOnScreenPlots.SelectMany(c => c.Containers).ToList();

            // Containers from the store that are in neither the old nor the new on-screen set.
            // Containers that were only in the old set are left out of the targets.
            var otherContainers = Store.All(new Container())
                                       .Where(
                                           c => oldOnScreenContainers.All(
                                               cOld => cOld.Id != c.Id))
                                       .Where(
                                           c => newOnScreenContainers.All(
                                               cNew => cNew.Id != c.Id))
                                       .ToList();

            List<Container> onScreenContainers
                = newOnScreenContainers.Concat(otherContainers).ToList();

            var containersToUpdate = new List<Container>();

            // For each (plot type, scale type) group of the old plots, the first container that
            // auto-scales Y supplies the peak values. Groups with no such container copy nothing.
            foreach (var plotTypeGroup in oldOnScreenPlots.GroupBy(p => p.Type))
            {
                foreach (var scaleTypeGroup
                    in plotTypeGroup.SelectMany(p => p.Containers)
                                    .GroupBy(c => c.ScaleType.Id))
                {
                    var oldContainer = scaleTypeGroup.FirstOrDefault(c => c.IsAutoScalingY());

                    if (oldContainer != null)
                    {
                        // Targets are matched by the container's Type against the plot type key,
                        // and by scale type id. Example: an old (Spectrum, s1) source with peaks
                        // 12, -4 and 3 gives those values to every Spectrum/s1 target.
                        var newContainers = onScreenContainers
                                            .Where(c => c.Type == plotTypeGroup.Key)
                                            .Where(
                                                c => c.ScaleType.Id
                                                     == scaleTypeGroup.Key);

                        foreach (var newContainer in newContainers)
                        {
                            newContainer.PeakAmplitudeMaximum

                                = oldContainer.PeakAmplitudeMaximum;

                            newContainer.PeakAmplitudeMinimum

                                = oldContainer.PeakAmplitudeMinimum;

                            newContainer.PeakMaximumSpeed = oldContainer.PeakMaximumSpeed;
                            containersToUpdate.Add(newContainer);
                        }
                    }
                }
            }

            // All copied containers are persisted in one call; the list is empty when no group had
            // an auto-scaling source.
            Store.UpdateMany(containersToUpdate);
        }

        public Plot AttachedPlot
        {
            get
            {
                return attachedPlot;
            }

            set
            {
                // The previous plot is detached before it is replaced, so its edits no longer
                // reach the handlers.
                if (attachedPlot != null)
                {
                    DetachChangeNotification(attachedPlot);
                }

                attachedPlot = value;

                // Setting null only detaches. A new plot is attached and the aggregates are
                // recomputed, because the plot now takes part in PlotsInCurrentContext.
                if (attachedPlot != null)
                {
                    AttachChangeNotification(value);
                    UpdateAllAggregateRanges();
                }
            }
        }

        protected override IEnumerable<Plot> PlotsInCurrentContext
        {
            get
            {
                // The plot set used by every lookup and grouping in this class is the base context
                // combined with AttachedPlot through ConcatUnlessNull.
                return base.PlotsInCurrentContext.ConcatUnlessNull(AttachedPlot);
            }
        }
    }
}
