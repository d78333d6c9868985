/*
 * Base for views that hold a set of plots and keep their scales in step with two stores.
 * SetContextIds swaps the tracked plots and moves change notification from the old set to the new
 * one. After Start subscribes, ScaleType records from the preference store and Scale records from
 * the edit store are copied onto matching containers, traces and scales. That work is queued on a
 * task and then run through UI.Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.ViewModels
{
    public abstract class PlotsContextViewModel : ViewModel<Plot>, IPlotContext
    {
        protected virtual IEnumerable<Plot> PlotsInCurrentContext => plotsInCurrentContext;
        /// <summary>
        /// Never null after SetContextIds, which substitutes an empty list for null. The handlers
        /// read it through PlotsInCurrentContext, which subclasses can override.
        /// </summary>
        private List<Plot> plotsInCurrentContext = new List<Plot>();
        private readonly IStore preferenceStore;

        protected PlotsContextViewModel(Plot query, IStore editStore, IStore preferenceStore) : base("Configuration", query, editStore)
        {
            this.preferenceStore = preferenceStore;
        }

        public virtual void SetContextIds(List<Plot> newPlots)
        {
            // Detaches from the old plots before the list is replaced, so the plots being dropped
            // are no longer observed.
            plotsInCurrentContext.Each(DetachChangeNotification);
            plotsInCurrentContext = newPlots ?? new List<Plot>();
            AttachChangeNotification(newPlots);
        }

        /// <summary>
        /// Neither store handler is attached until this runs, so no scale updates are applied
        /// before it.
        /// </summary>
        public void Start()
        {
            preferenceStore.Updated += OnScalePreferenceStoreUpdated;
            Store.Updated += OnScaleUpdatedInStore;
            Active = true;
        }

        private void OnScalePreferenceStoreUpdated(IEnumerable<Record> updatedRecords)
        {
            var scaleTypes = updatedRecords.OfType<ScaleType>().ToList();

            // Batches with no ScaleType records return without starting a task.
            if (!scaleTypes.Any())
            {
                return;
            }

            Task.Factory.StartAction(() =>
            {
                UI.Update(() =>
                {
                    foreach (var plot in PlotsInCurrentContext)
                    {
                        foreach (var container in plot.Containers)
                        {
                            try
                            {
                                // SingleOrDefault throws when two records share an Id. The catch
                                // logs it and moves on, so one failing container does not stop the
                                // rest.
                                var pref = scaleTypes.SingleOrDefault(s => s.Id == container.ScaleType.Id);
                                if (pref != null)
                                {
                                    container.ScaleType.Update(pref);
                                }
                            }
                            catch (Exception e)
                            {
                                e.Log("Failed to update container");
                            }

                            foreach (var trace in container.Traces)
                            {
                                try
                                {
                                    // The X and Y scales are matched separately, and each match
                                    // also copies the preference's unit onto the trace. For
                                    // example, a ScaleType whose Id equals XScaleTypeId sets
                                    // XScaleUnitId to its UnitId.
                                    var pref = scaleTypes.SingleOrDefault(s => s.Id == trace.XScaleTypeId);
                                    if (pref != null)
                                    {
                                        trace.XScaleType.Update(pref);
                                        trace.XScaleUnitId = pref.UnitId;
                                    }

                                    pref = scaleTypes.SingleOrDefault(s => s.Id == trace.ScaleType.Id);
                                    if (pref != null)
                                    {
                                        trace.ScaleType.Update(pref);
                                        trace.UnitId = pref.UnitId;
                                    }

                                    trace.SubUnitId = trace.SubUnitId;
                                }
                                catch (Exception e)
                                {
                                    e.Log("Failed to update trace");
                                }
                            }
                        }
                    }
                });
            });
        }

        private void OnScaleUpdatedInStore(IEnumerable<Record> updatedRecords)
        {
            var updatedScales = updatedRecords.OfType<Scale>().ToList();
            if (!updatedScales.Any())
            {
                return;
            }

            foreach (var plot in PlotsInCurrentContext)
            {
                // Each plot gets its own task and UI update, so a failure in one plot is logged
                // without affecting the others.
                Task.Factory.StartAction(() =>
                {
                    UI.Update(() =>
                    {
                        // Scales shared between the plot and its components appear once after
                        // Distinct, so each one is updated once per record.
                        var scales = plot.Scales.Concat(plot.ScalableComponents.Select(c => c.Scale)).Distinct().ToList();
                        try
                        {
                            foreach (var updatedScale in updatedScales)
                            {
                                // Null scales are skipped. An exception here abandons the
                                // remaining updates and the trace refresh for this plot only.
                                scales.Where(s => s != null && s.Id == updatedScale.Id).Each(s =>
                                {
                                    s.Update(updatedScale);
                                });
                            }

                            plot.Containers.Each(c =>
                            {
                                // Traces are refreshed only after all scale values are copied, so
                                // they reflect the updated scales.
                                c.UpdateTracesUI();
                            });
                        }
                        catch (Exception e)
                        {
                            e.Log("Failed to update scales");
                        }
                    });
                });
            }
        }

        public void DataUpdateStarting()
        {
        }

        public void DataUpdateComplete()
        {
        }
    }
}
