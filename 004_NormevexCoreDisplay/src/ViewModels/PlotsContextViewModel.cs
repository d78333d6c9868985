/*
 * Keeps the plots of the current context in step with scale changes that come from two stores.
 * SetContextIds swaps the tracked plot list and moves change notification onto the new plots.
 * Start must then be called to subscribe to the preference store and the base Store, and to mark
 * the view model active. Updated ScaleType records from the preference store are copied into
 * matching container and trace scale types, along with the trace unit ids. Updated Scale records
 * from the base Store are copied into each plot's scales, and then every container refreshes its
 * traces. Both handlers read plots through PlotsInCurrentContext, so a subclass that overrides it
 * changes which plots are touched.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using System.Collections.Generic;
using System;
using Normevex.Core.Client;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Extensions;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Normevex.Client.CMS.PlotPlugin;

namespace Normevex.CoreDisplay.ViewModels
{
    public abstract class PlotsContextViewModel : ViewModel<Plot>, IPlotContext
    {
        /// <summary>
        /// Handlers iterate this property rather than the field, so an override decides which plots
        /// receive scale updates; the base returns the list last set by SetContextIds.
        /// </summary>
        protected virtual IEnumerable<Plot> PlotsInCurrentContext => plotsInCurrentContext;
        /// <summary>
        /// Starts empty, so handlers that fire before SetContextIds find no plots; it is only ever
        /// replaced, in SetContextIds, never changed in place.
        /// </summary>
        private List<Plot> plotsInCurrentContext = new List<Plot>();

        /// <summary>
        /// Source of ScaleType updates; the constructor stores it and Start subscribes to its
        /// Updated event.
        /// </summary>
        private readonly IStore preferenceStore;

        protected PlotsContextViewModel(Plot query, IStore editStore, IStore preferenceStore) : base("Configuration", query, editStore)
        {
            this.preferenceStore = preferenceStore;
        }

        public virtual void SetContextIds(List<Plot> newPlots)
        {
            // Old plots are detached first so they stop raising notifications once they leave the
            // context.
            plotsInCurrentContext.Each(DetachChangeNotification);
            // A null argument leaves an empty list, so the handlers simply loop over nothing.
            plotsInCurrentContext = newPlots ?? new List<Plot>();
            AttachChangeNotification(newPlots);
        }

        public void Start(Plugin commands)
        {
            // Nothing here unsubscribes, so calling Start twice attaches each handler twice and
            // every update is applied twice.
            preferenceStore.Updated += OnScalePreferenceStoreUpdated;
            Store.Updated += OnScaleUpdatedInStore;
            Active = true;
        }

        private void OnScalePreferenceStoreUpdated(IEnumerable<Record> updatedRecords)
        {
            var scaleTypes = updatedRecords.OfType<ScaleType>().ToList();
            // Updates that carry no ScaleType records return without scheduling any UI work.
            if (!scaleTypes.Any()) return;
            // The per-plot changes run inside UI.Update, started through Task.Factory.StartAction,
            // rather than directly in the event handler.
            Task.Factory.StartAction(() => UI.Update(() =>
                                         {
                                             foreach (var plot in PlotsInCurrentContext)
                                             {
                                                 foreach (var container in plot.Containers)
                                                 {
                                                     try
                                                     {
                                                         // SingleOrDefault throws if two updated records
                                                         // share this Id; the catch logs it and only this
                                                         // container's scale type is skipped, while its
                                                         // traces are still processed.
                                                         var scale =
                                                             scaleTypes.SingleOrDefault(
                                                                 s => s.Id == container.ScaleType.Id);
                                                         if (scale != null)
                                                             container.ScaleType.Update(scale);
                                                     }
                                                     catch (Exception ex)
                                                     {
                                                         ex.Log("Failed to update container");
                                                     }
                                                     foreach (var trace in container.Traces)
                                                     {
                                                         try
                                                         {
                                                             // The X axis is matched by XScaleTypeId, and the
                                                             // unit id is copied too so the trace follows the
                                                             // scale type's unit; for example, an update with Id
                                                             // 7 changes only traces whose XScaleTypeId is 7.
                                                             var xScale = scaleTypes.SingleOrDefault(s => s.Id == trace.XScaleTypeId);
                                                             if (xScale != null)
                                                             {
                                                                 trace.XScaleType.Update(xScale);
                                                                 trace.XScaleUnitId = xScale.UnitId;
                                                             }
                                                             // The Y axis is matched through the trace's
                                                             // ScaleType object, and its unit goes to UnitId.
                                                             var yScale =
                                                                 scaleTypes.SingleOrDefault(
                                                                     s => s.Id == trace.ScaleType.Id);
                                                             if (yScale != null)
                                                             {
                                                                 trace.ScaleType.Update(yScale);
                                                                 trace.UnitId = yScale.UnitId;
                                                             }

                                                             trace.SubUnitId = trace.SubUnitId;
                                                         }
                                                         catch (Exception ex)
                                                         {
                                                             ex.Log("Failed to update trace");
                                                         }
                                                     }
                                                 }
                                             }
                                         }));
        }

        private void OnScaleUpdatedInStore(IEnumerable<Record> updatedRecords)
        {
            // This store reports Scale records, unlike the ScaleType records handled from the
            // preference store.
            var updatedScales = updatedRecords.OfType<Scale>().ToList();
            if (!updatedScales.Any()) return;
            Task.Factory.StartAction(() => UI.Update(() =>
                                         {
                                             foreach (var plot in PlotsInCurrentContext)
                                             {
                                                 // Plot scales and component scales are merged, and
                                                 // Distinct drops repeats so a scale held by both is
                                                 // updated once; component scales can be null, which
                                                 // the filter below allows for.
                                                 var scales =
                                                     plot.Scales.Concat(
                                                             plot.ScalableComponents.Select(c => c.Scale))
                                                         .Distinct()
                                                         .ToList();
                                                 // One try per plot: a failure skips the rest of that
                                                 // plot's updates, but the other plots still
                                                 // continue.
                                                 try
                                                 {
                                                     foreach (var updatedScale in updatedScales)
                                                         scales.Where(s => s != null && s.Id == updatedScale.Id)
                                                             .Each(s => s.Update(updatedScale));
                                                     // Each container refreshes its traces only after all
                                                     // matching scales have been updated.
                                                     plot.Containers.Each(c => c.UpdateTracesUI());
                                                 }
                                                 catch (Exception ex)
                                                 {
                                                     ex.Log("Failed to update scales");
                                                 }
                                             }
                                         }));
        }
        public void DataUpdateStarting()
        {
        }

        public void DataUpdateComplete()
        {
        }

        /// <summary>
        /// Explicit interface member that forwards to the inherited NameId in both directions.
        /// </summary>
        string IPlotContext.NameId { get { return NameId; } set { NameId = value; } }
    }
}
