/*
 * Keeps the plots in the current context, plus one optional attached plot, in step with the store,
 * and keeps shared auto-scale ranges consistent across them. The constructor registers handlers
 * that send Plot, Container and Trace property changes either to store writes or to the
 * recomputation of aggregate ranges. Aggregation runs only when the global AutoScaleBehavior is
 * PerScaleType and the container auto-scales Y. Linked containers share a plot type and a scale
 * type id. Switching context copies peak values from the old on-screen containers before the
 * switch, then recomputes the aggregates afterwards. Resetting peak hold handles on-screen
 * containers at once and all other stored containers in a background task.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Normevex.Client.CMS.ViewModels
{
    public class AnalysisPlotsContextViewModel: PlotsContextViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AnalysisPlotsContextViewModel"/> class.
        /// </summary>
        /// <param name="editStore">The edit store.</param>
        /// <param name="preferenceStore">The preference store.</param>
        public AnalysisPlotsContextViewModel(IStore editStore, IStore preferenceStore)
            : base(new Plot(), editStore, preferenceStore)
        {
            // Each handler receives the changed record and the event args and returns a bool for
            // that change.
            RegisterChangeHandler(typeof(Plot), OnPlotChanged);
            RegisterChangeHandler(typeof(Container), OnContainerChanged);
            RegisterChangeHandler(typeof(Trace), OnTraceChanged);

            // Binds the application-wide ResetPeakHold command to this instance so the reset
            // covers every container, not just the visible ones.
            Core.Client.UI.AddApplicationCommandBinding(CmsCommands.ResetPeakHold, ResetPeakHold);
        }

        /// <summary>
        /// On-screen containers are reset on the calling thread. Only the containers found in the
        /// store are passed to UpdateMany, inside the background action.
        /// </summary>
        private void ResetPeakHold(Guid id, object parameter)
        {
            PlotsInCurrentContext.SelectMany(p => p.Containers).Each(c => c.ResetPeakHold());

            // The ids are captured before the task starts, so the background pass skips exactly
            // the containers reset above. For example, with A and B on screen and A, B, C stored,
            // only C is reset and saved there.
            var alreadyUpdatedContainerIds = PlotsInCurrentContext.SelectMany(p => p.Containers).Select(c => c.Id).ToList();

            Task.Factory.StartAction(() =>
            {
                var otherContainersWithPeakHold = Store.All(new Container()).Where(c => !alreadyUpdatedContainerIds.Contains(c.Id)).ToList();
                otherContainersWithPeakHold.Each(c => c.ResetPeakHold());
                Store.UpdateMany(otherContainersWithPeakHold);
            });
        }

        /// <summary>
        /// Non-container senders are ignored. Every path returns true.
        /// </summary>
        private bool OnContainerChanged(Record sender, PropertyChangedEventArgs arg)
        {
            if (!(sender is Container container))
            {
                return true;
            }

            switch (arg.PropertyName)
            {
                case nameof(Container.AmplitudeMaximum):
                case nameof(Container.AmplitudeMinimum):
                    // A change to an amplitude bound persists the container's Scale, not the
                    // container itself.
                    Store.BeginTransaction(s => s.Update(container.Scale));
                    break;
                case nameof(Container.PeakAmplitudeMaximum):
                case nameof(Container.PeakAmplitudeMinimum):
                case nameof(Container.PeakMaximumSpeed):
                    Store.BeginTransaction(s => s.Update(container));
                    break;
                // "Item[]" is the conventional property name for indexer change notifications. It
                // triggers a full recompute of all three aggregates for this container.
                case "Item[]":
                    UpdateAggregateValues(container);
                    break;
            }

            return true;
        }

        /// <summary>
        /// A trace amplitude or speed change recomputes only the matching aggregate on the trace's
        /// container. A change to a scale flag persists the trace itself.
        /// </summary>
        private bool OnTraceChanged(Record sender, PropertyChangedEventArgs arg)
        {
            if (!(sender is Trace trace))
            {
                return true;
            }

            switch (arg.PropertyName)
            {
                case nameof(Trace.AmplitudeMaximum):
                    // GetContainer may return null here. GetPlotToBeAggregated then returns null,
                    // so the update does nothing.
                    UpdateAggregateMaximum(GetContainer(trace));
                    break;
                case nameof(Trace.AmplitudeMinimum):
                    UpdateAggregateMinimum(GetContainer(trace));
                    break;
                case nameof(Trace.MaximumSpeed):
                    UpdateAggregateSpeed(GetContainer(trace));
                    break;
                case nameof(Trace.IsPrimaryScale):
                case nameof(Trace.IsSecondaryScale):
                    Store.Update(trace);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Plots are grouped by type, then their containers by scale type id. The first
        /// auto-scaling container in each group seeds a recompute that spans every linked
        /// container. A group with no auto-scaling container yields null, which
        /// UpdateAggregateValues ignores.
        /// </summary>
        private void UpdateAllAggregateRanges()
        {
            if (GeneralPreference.GetGlobalPreference().AutoScaleBehavior != AutoScaleBehaviors.PerScaleType)
            {
                return;
            }

            foreach (var plotTypeGroup in PlotsInCurrentContext.GroupBy(p => p.Type))
            {
                foreach (var scaleTypeGroup in plotTypeGroup.SelectMany(p => p.Containers).GroupBy(c => c.ScaleType.Id))
                {
                    var updatedContainer = scaleTypeGroup.FirstOrDefault(c => c.IsAutoScalingY());
                    UpdateAggregateValues(updatedContainer);
                }
            }
        }

        /// <summary>
        /// Runs the maximum, minimum and speed recomputes in turn. Each one repeats the same
        /// preference and auto-scale check through GetPlotToBeAggregated.
        /// </summary>
        private void UpdateAggregateValues(Container container)
        {
            if (GeneralPreference.GetGlobalPreference().AutoScaleBehavior != AutoScaleBehaviors.PerScaleType ||
                container == null || !container.IsAutoScalingY())
            {
                return;
            }

            UpdateAggregateMaximum(container);
            UpdateAggregateMinimum(container);
            UpdateAggregateSpeed(container);
        }

        /// <summary>
        /// Searches only the plots in the current context. It returns null for a null container or
        /// for a parent plot outside that context.
        /// </summary>
        private Plot GetPlot(Container container)
        {
            return container == null ? null : PlotsInCurrentContext.SingleOrDefault(p => p.Id == container.ParentId);
        }

        /// <summary>
        /// Resolves the trace's parent container to its plot, then picks the container with the
        /// trace's ContainerId from that plot.
        /// </summary>
        private Container GetContainer(Trace trace)
        {
            if (trace == null)
            {
                return null;
            }

            var plot = GetPlot(trace.Parent);
            return plot?.Containers.SingleOrDefault(c => c.Id == trace.ContainerId);
        }

        /// <summary>
        /// Collects auto-scaling containers with the same scale type id from all in-context plots
        /// of the same plot type. When called after GetPlotToBeAggregated succeeds, the list
        /// contains the updated container itself, so it is never empty and Max/Min cannot throw.
        /// </summary>
        private IList<Container> GetLinkedOnScreenContainers(Plot plot, Container container)
        {
            return PlotsInCurrentContext
                .Where(p => p.Type == plot.Type)
                .SelectMany(p => p.Containers)
                .Where(c => c.ScaleType.Id == container.ScaleType.Id)
                .Where(c => c.IsAutoScalingY())
                .ToList();
        }

        /// <summary>
        /// A null result means "skip aggregation". It covers a null container, a container that
        /// does not auto-scale, a preference other than PerScaleType, and a container whose plot is
        /// outside the current context.
        /// </summary>
        private Plot GetPlotToBeAggregated(Container updatedContainer)
        {
            var aggregationNeeded = updatedContainer != null && updatedContainer.IsAutoScalingY()
                                    && GeneralPreference.GetGlobalPreference().AutoScaleBehavior == AutoScaleBehaviors.PerScaleType;
            if (!aggregationNeeded)
            {
                return null;
            }

            return GetPlot(updatedContainer);
        }

        private void UpdateAggregateMaximum(Container updatedContainer)
        {
            var plot = GetPlotToBeAggregated(updatedContainer);
            if (plot == null)
            {
                return;
            }

            var aggContainers = GetLinkedOnScreenContainers(plot, updatedContainer);
            // For example, linked LocalAmplitudeMaximum values of 5, 12 and 8 give every linked
            // container an AggregateAmplitudeMaximum of 12.
            var amplitudeMax = aggContainers.Max(c => c.LocalAmplitudeMaximum);
            aggContainers.Each(c => c.AggregateAmplitudeMaximum = amplitudeMax);
        }

        private void UpdateAggregateMinimum(Container updatedContainer)
        {
            var plot = GetPlotToBeAggregated(updatedContainer);
            if (plot == null)
            {
                return;
            }

            var linkedOnScreenContainers = GetLinkedOnScreenContainers(plot, updatedContainer);
            // For example, LocalAmplitudeMinimum values of -3, -7 and 0 set
            // AggregateAmplitudeMinimum to -7 on all of them.
            var amplitudeMin = linkedOnScreenContainers.Min(c => c.LocalAmplitudeMinimum);
            linkedOnScreenContainers.Each(c => c.AggregateAmplitudeMinimum = amplitudeMin);
        }

        private void UpdateAggregateSpeed(Container updatedContainer)
        {
            var plot = GetPlotToBeAggregated(updatedContainer);
            if (plot == null)
            {
                return;
            }

            var aggContainers = GetLinkedOnScreenContainers(plot, updatedContainer);
            // The speed aggregate uses the largest LocalMaximumSpeed, in the same way as the
            // amplitude maximum.
            var speedMax = aggContainers.Max(c => c.LocalMaximumSpeed);
            aggContainers.Each(c => c.AggregateMaximumSpeed = speedMax);
        }

        /// <summary>
        /// A Flag (pin/unpin) change persists the plot and raises UpdatePlots inside the same
        /// transaction. Notes, spectral cursors and compressor map scan time are persisted and
        /// return false. Any other property is not persisted and returns true.
        /// </summary>
        private bool OnPlotChanged(Record plot, PropertyChangedEventArgs arg)
        {
            if (arg.PropertyName == nameof(Plot.Flag))
            {
                Store.BeginTransaction(s =>
                {
                    Log.AtDebug("updating pin/unpin for plot", string.Empty);
                    s.Update(plot);
                    Core.Client.UI.RaiseCommandHandlers(CmsCommands.UpdatePlots, null);
                });
            }
            else if (arg.PropertyName == nameof(Plot.Notes) 
                || arg.PropertyName == nameof(Plot.SpectralCursors)
                || arg.PropertyName == nameof(Plot.CompressorMapScanTime))
            {
                Store.BeginTransaction(s => s.Update(plot));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Order matters here. Peak propagation must read the old context, snapshotted by ToList,
        /// before the base class replaces it. Aggregates are recomputed afterwards because the set
        /// of linked containers depends on the new context.
        /// </summary>
        public override void SetContextIds(List<Plot> newPlots)
        {
            PropagatePeakInformation(PlotsInCurrentContext.ToList(), newPlots);
            base.SetContextIds(newPlots);
            UpdateAllAggregateRanges();
        }

        /// <summary>
        /// The targets are the new on-screen containers plus every stored container that is in
        /// neither the old nor the new plots. Old on-screen containers that are not in the new
        /// plots are left untouched.
        /// </summary>
        private void PropagatePeakInformation(IList<Plot> oldOnScreenPlots, IList<Plot> newOnScreenPlots)
        {
            var oldOnScreenContainers = oldOnScreenPlots.SelectMany(c => c.Containers).ToList();
            var newOnScreenContainers = newOnScreenPlots.SelectMany(c => c.Containers).ToList();

            var allContainersOutsideOldAndNewPlots = Store.All(new Container())
                .Where(c => oldOnScreenContainers.All(cOld => cOld.Id != c.Id))
                .Where(c => newOnScreenContainers.All(cNew => cNew.Id != c.Id)).ToList();
            var allPossiblePlotContainers = newOnScreenContainers.Concat(allContainersOutsideOldAndNewPlots).ToList();

            var updatedContainers = new List<Container>();
            foreach (var plotTypeGroup in oldOnScreenPlots.GroupBy(p => p.Type))
            {
                foreach (var scaleTypeGroup in plotTypeGroup.SelectMany(p => p.Containers).GroupBy(c => c.ScaleType.Id))
                {
                    // The first auto-scaling container of each old plot-type and scale-type group
                    // is the source of the peak values. Groups with no such container are skipped.
                    var updatedContainer = scaleTypeGroup.FirstOrDefault(c => c.IsAutoScalingY());
                    if (updatedContainer == null)
                    {
                        continue;
                    }

                    // A target's Type is matched against the plot type key of the group.
                    var containersWithSameTraceTypeAndScaleType = allPossiblePlotContainers.Where(c =>
                                c.Type == plotTypeGroup.Key && c.ScaleType.Id == scaleTypeGroup.Key);
                    foreach (var container in containersWithSameTraceTypeAndScaleType)
                    {
                        // Only containers whose peaks differ are changed and collected. For
                        // example, a target with peak maximum 7 against a source with 10 becomes
                        // 10 and is saved, while a target already at 10 is skipped.
                        if (container.PeakAmplitudeMaximum != updatedContainer.PeakAmplitudeMaximum ||
                            container.PeakAmplitudeMinimum != updatedContainer.PeakAmplitudeMinimum ||
                            container.PeakMaximumSpeed != updatedContainer.PeakMaximumSpeed)
                        {
                            container.PeakAmplitudeMaximum = updatedContainer.PeakAmplitudeMaximum;
                            container.PeakAmplitudeMinimum = updatedContainer.PeakAmplitudeMinimum;
                            container.PeakMaximumSpeed = updatedContainer.PeakMaximumSpeed;
                            updatedContainers.Add(container);
                        }
                    }
                }
            }

            if (updatedContainers.Any())
            {
                // All changed containers are written in a single UpdateMany call, and nothing is
                // written when none changed.
                Store.UpdateMany(updatedContainers);
            }
        }

        /// <summary>
        /// Holds a plot that is shown in addition to the base context plots.
        /// </summary>
        private Plot attachedPlot;
        public Plot AttachedPlot
        {
            get => attachedPlot;
            // Notifications from the previous plot are detached before it is replaced, so its
            // changes stop reaching the handlers. Setting null only detaches, and aggregates are
            // recomputed only when a plot is attached.
            set
            {
                if (attachedPlot != null)
                {
                    DetachChangeNotification(attachedPlot);
                }

                attachedPlot = value;

                if (attachedPlot != null)
                {
                    AttachChangeNotification(value);
                    UpdateAllAggregateRanges();
                }
            }
        }

        /// <summary>
        /// Every lookup in this class goes through this property, so the attached plot takes part
        /// in aggregation, peak reset, peak propagation and GetPlot.
        /// </summary>
        protected override IEnumerable<Plot> PlotsInCurrentContext
        {
            get
            {
                return AttachedPlot != null
                           ? base.PlotsInCurrentContext.Concat(AttachedPlot)
                           : base.PlotsInCurrentContext;
            }
        }
    }
}
