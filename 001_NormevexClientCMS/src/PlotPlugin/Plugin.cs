/*
 * Keeps a set of plots in step with a list of plot ids and routes time-series data and UI
 * refreshes to them. SetContext queues a task that pauses data callbacks for the ids, reloads each
 * plot from EditStore, builds or refreshes its view model, drops plots whose ids are no longer
 * listed, passes the list to every plugin client, and then re-enables callbacks. UpdateData hands
 * data to the plot whose id matches, and UpdateUI runs and times the refresh. LocalPlotContext is
 * shared across threads under _lock, and PlotContext is only changed inside UI.Update delegates.
 * Trace change events turn edits to a trace's current value into manual reference data commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.ViewModels;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using Normevex.Core.Client.Display;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.PlotPlugin
{
    public class Plugin : IClientService, INameId, INotifyPropertyChanged
    {
        /// <summary>
        /// Guards reads and writes of LocalPlotContext, and the removals from PlotContext.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Passed only to AnalysisPlotViewModel instances.
        /// </summary>
        private readonly bool allowCsvExport;
        /// <summary>
        /// Receives the tasks that SetContext builds.
        /// </summary>
        private readonly IScheduler configScheduler = new SingleItemScheduler();
        private ObservableCollection<PlotViewModel> plotContext = new ObservableCollection<PlotViewModel>();

        public Plugin(bool allowCsvExport = false)
        {
            this.allowCsvExport = allowCsvExport;
            // Registers the RemoveReference command binding before the AttributeUpdated binding
            // below.
            SetupCommandHandlers();

            // When an attribute changes, every known plot has its components invalidated.
            UI.AddApplicationCommandBinding(DisplayCommands.AttributeUpdated, (owner, attribute) => OnAttributeUpdated());
        }

        private void OnAttributeUpdated()
        {
            try
            {
                // Iterates a copy, so plots added or removed meanwhile do not break the loop; a
                // null LocalPlotContext throws here and is only logged.
                LocalPlotContext.ToList().Each(p => p.InvalidatePlotComponents());
            }
            catch (Exception e)
            {
                e.Log("Failed to handle attribute changed");
            }
        }

        private void ProcessPlotChanges(IList<Guid> plotIds)
        {
            // LocalPlotContext is replaced with this copy, so later adds and removals through
            // LocalPlotContext go to the same list that is handed to the clients below.
            var currentPlotContext = LocalPlotContext == null ? new List<Plot>() : LocalPlotContext.ToList();
            LocalPlotContext = currentPlotContext;

            foreach (var pid in plotIds)
            {
                // Each id is looked up before it is processed, so an id already present takes the
                // update path and a new id takes the add path.
                var existingPlot = currentPlotContext.FirstOrDefault(p => p.Id == pid);
                AddUpdatePlot(pid, existingPlot);
            }

            // Runs after all adds, so a newly added plot is in the list but is never removed when
            // its id is among plotIds.
            RemovePlots(plotIds);

            try
            {
                PluginClients.Each(pc => pc.SetContextIds(currentPlotContext));
            }
            catch (Exception e)
            {
                e.Log("set data context failed");
            }
        }

        private void RemovePlots(IEnumerable<Guid> plotIds)
        {
            List<Plot> removes;
            lock (_lock)
            {
                // Collects the plots whose id is not in plotIds. For example, with plots A, B and
                // C and ids A and C, only B is removed.
                removes = LocalPlotContext.Where(lp => plotIds.All(pid => lp.Id != pid)).ToList();
            }

            if (removes.Count > 0)
            {
                // The removals happen later, on the UI dispatcher, because they change the
                // PlotContext collection that the UI binds to.
                UI.Update(() =>
                {
                    foreach (var r in removes)
                    {
                        RemovePlot(r);
                    }
                }, "", DispatcherPriority.Normal);
            }
        }

        private void RemovePlot(Plot plot)
        {
            // Detaches the trace handlers first, so a plot being removed no longer raises manual
            // reference commands.
            RemoveContextEvents(new List<Plot> {plot});
            lock (_lock)
            {
                var existingPlotVm = PlotContext.FirstOrDefault(item => item.Query.Id == plot.Id);
                // The plot leaves LocalPlotContext only when a matching view model is found;
                // otherwise it stays in the list.
                if (existingPlotVm != null)
                {
                    PlotContext.Remove(existingPlotVm);
                    existingPlotVm.Dispose();
                    LocalPlotContext.Remove(plot);
                }
            }
        }

        private void AddUpdatePlot(Guid plotId, Plot existingPlot)
        {
            // Fetches the plot record for the id from EditStore. When none is found the method
            // returns early and attaches no trace events.
            var plotView = EditStore.Single(new PlotRecordView
            {
                Id = plotId
            });

            if (plotView == null)
            {
                return;
            }
            plotView.Prepare();

            // A plot id not yet known is added both to the model list and, on the UI thread, as a
            // new view model.
            if (existingPlot == null)
            {
                lock (_lock)
                {
                    LocalPlotContext.Add(plotView.Plot);
                }

                UI.Update(() =>
                {
                    if (plotView.Plot != null)
                    {
                        PlotViewModel pvm;

                        // ZoomTimeline is checked first, so a plot flagged both ZoomTimeline and
                        // analysis gets a ZoomTimelineViewModel.
                        if(plotView.Plot.Type.HasFlag(PlotTypes.ZoomTimeline))
                            pvm = new ZoomTimelineViewModel(plotView.Plot, EditStore, TimeService, EventDataService);
                        else if (plotView.Plot.Type.IsAnalysisPlot())
                            pvm = new AnalysisPlotViewModel(plotView.Plot, EditStore, TimeService, allowCsvExport);
                        else
                            pvm = new PlotViewModel(plotView.Plot, EditStore, TimeService);
                        PlotContext.Add(pvm);
                    }
                }, "", DispatcherPriority.Normal);
                // Queues a UI refresh for this plot id through the data store callback, so the
                // refresh comes from the data store rather than running at once.
                TheDataStore.Callback.ContinueWith(plotId, () => UpdateUI(plotView.Plot), 100);
            }
            else
            {
                // The plot itself is appended to its components, so UpdateComponents receives the
                // plot record along with its component records.
                var plotAndComponents = new List<Record>(plotView.Plot.PlotComponents) {plotView.Plot};
                UI.Update(() => { existingPlot.Title = plotView.Plot.Title; }, "", DispatcherPriority.Normal);
                existingPlot.UpdateComponents(plotAndComponents);

                // ValueData and ZoomTimeline plots refresh right away on the dispatcher; other
                // plot types wait for the data store callback.
                if (existingPlot.Type.HasFlag(PlotTypes.ValueData) ||
                    existingPlot.Type.HasFlag(PlotTypes.ZoomTimeline))
                {
                    UI.Update(() => UpdateUI(existingPlot), "", DispatcherPriority.Normal);
                }
                else
                {
                    TheDataStore.Callback.ContinueWith(plotId, () => UpdateUI(existingPlot), 100);
                }
            }

            // Handlers attach to the traces of the freshly loaded plotView.Plot in both branches,
            // including when an existing plot was updated.
            AddContextEvents(new List<Plot> {plotView.Plot});
        }

        private void SetupCommandHandlers()
        {
            // RemoveReference clears the trace's samples, asks for manual reference data on the
            // referenced asset to be reverted, and clears the current value. CanRemoveReference
            // decides when it is enabled.
            UI.AddApplicationCommandBinding(CmsCommands.RemoveReference, (ownerId, traceObject) =>
            {
                var trace = (Trace) traceObject;
                trace.DataSamples.Clear();
                var dataReference = trace.Relationships.FirstOrDefault(r => r.TypeId == DataReference.HasValue);
                if (dataReference != null)
                {
                    var assetid = dataReference.ChildId;
                    UI.RaiseCommandHandlers(CmsCommands.RevertManualReferenceData, assetid);
                }

                // Setting the value to null does not lead TracePropertyChanged to raise
                // SetManualReferenceData, because that handler acts only on non-null values.
                trace.CurrentDouble = null;
            }, CanRemoveReference);
        }

        /// <summary>
        ///     Updates the data for this context. Analyzes the context to see what pieces of the data changed, preventing
        ///     unnecessary attribution
        /// </summary>
        /// <param name="contextId">the ultimate ownerID of the data retrieved</param>
        /// <param name="data">The TimeSeries retrieved</param>
        public void UpdateData(Guid contextId, IList<TimeSeriesData> data)
        {
            // Empty input is logged and ignored.
            if (!data.Any())
            {
                ("Yo update data with no data").AtError();
                return;
            }

            try
            {
                if (PluginClients.Any())
                {
                    // Clients are told an update is starting before any plot receives data.
                    PluginClients.Each(pc => pc.DataUpdateStarting());
                }

                List<Plot> copy;
                lock (_lock)
                {
                    // Takes a snapshot under the lock, so the data handling runs without holding
                    // it.
                    copy = LocalPlotContext.ToList();
                }

                foreach (var plot in copy)
                {
                    if (plot != null && contextId == plot.Id)
                    {
                        try
                        {
                            // Only plots whose id equals contextId receive the data. A failure in
                            // one plot is logged and the loop moves on to the next.
                            plot.UpdateData(data, false);
                        }
                        catch (Exception e)
                        {
                            e.Log("Plugin Failed to update data");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Overall Plugin Failed to update data");
            }
        }

        public void UpdateUI(Plot context)
        {
            double totalElapsed = 0;
            if (context != null)
            {
                // The timed span runs from here to Log.Lap and covers the dispatch and the
                // clients' completion calls.
                Log.Start("UI Update Time" + context.NameId);
                UI.Update(context.UpdatingUI, "ui update " + context.NameId, DispatcherPriority.Background);
                PluginClients.Each(pc => pc.DataUpdateComplete());
                var elapsed = Log.Lap("UI Update Time" + context.NameId, "ui update " + context.NameId);
                totalElapsed += elapsed;
                Diagnostics.AppendMinMaxAverage(context.NameId + " UI (ms): ", elapsed);
            }
            // A null context leaves the total at 0, so no warning is given. An elapsed time of 250
            // ms, for example, logs the plot type as an integer together with "250 ms".
            if (totalElapsed > 200)
            {
                ("Plot (" + (context != null ? (int) context.Type : 0) + ") is going slow, " + totalElapsed
                 + " ms").AtWarning();
            }
        }

        /// <summary>
        ///     The set context.
        /// </summary>
        /// <param name="updatedContextIds">the updated context ID's from the OuterContext</param>
        public Task SetContext(List<Guid> updatedContextIds)
        {
            // The task is created unstarted; the returned task completes only after
            // configScheduler runs it.
            var task = new Task(() =>
            {
                try
                {
                    // Stop the data services from performing data update on this new context
                    var tasks = new List<Task>();
                    foreach (var id in updatedContextIds)
                    {
                        tasks.Append(TheDataStore.Callback.Disable(id));
                    }

                    // Waits up to 10000 ms for the disable calls and logs an error on timeout, but
                    // continues processing either way.
                    if (!Task.WaitAll(tasks.ToArray(), 10000))
                    {
                        "data tasks failed to complete".AtError();
                    }
                    ProcessPlotChanges(updatedContextIds);
                }
                finally
                {
                    // Runs even when processing throws, re-enabling callbacks for each plot that
                    // is in LocalPlotContext at this point.
                    List<Plot> remaining;
                    lock (_lock)
                    {
                        remaining = LocalPlotContext.ToList();
                    }
                    foreach (var plot in remaining)
                    {
                        TheDataStore.Callback.Enable(plot.Id);
                    }
                }
            });
            configScheduler.Enqueue(task);
            return task;
        }

        private void AddContextEvents(List<Plot> plots)
        {
            try
            {
                foreach (var plot in plots)
                {
                    // Only plots flagged ValueAndDurationInIntervals or ValueData have their
                    // traces watched.
                    if (plot.Type.HasFlag(PlotTypes.ValueAndDurationInIntervals) ||
                        plot.Type.HasFlag(PlotTypes.ValueData))
                    {
                        foreach (var trace in plot.Traces)
                        {
                            //to make sure don't handle packets more than once
                            trace.PropertyChanged -= TracePropertyChanged;
                            // Removing the handler before adding it keeps one subscription per
                            // trace, even when a plot is processed again.
                            trace.PropertyChanged += TracePropertyChanged;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("add context events failed");
            }
        }

        private void RemoveContextEvents(IEnumerable<Plot> plots)
        {
            try
            {
                foreach (var plot in plots)
                {
                    // Uses the same type test as AddContextEvents, so exactly the traces that were
                    // subscribed are detached.
                    if (plot.Type.HasFlag(PlotTypes.ValueAndDurationInIntervals) ||
                        plot.Type.HasFlag(PlotTypes.ValueData))
                    {
                        foreach (var trace in plot.Traces)
                        {
                            trace.PropertyChanged -= TracePropertyChanged;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("remove context events failed");
            }
        }

        private void TracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Change events that carry NotifyPropertyChangedEventArgs are ignored.
            if (e as NotifyPropertyChangedEventArgs != null)
            {
                return;
            }

            var trace = sender as Trace;
            if (trace != null && e.PropertyName == "CurrentDouble")
            {
                try
                {
                    var refRelation = trace.Relationships.FirstOrDefault(r => r.TypeId == DataReference.HasValue);
                    // A trace without a HasValue relationship has no referenced asset, so its
                    // value change is dropped.
                    if (refRelation == null) return;

                    var referredAssetId = Guid<IAsset>.FromRaw(refRelation.ChildId);
                    // A non-null value becomes manual reference data for the referenced asset,
                    // converted to float and carrying the trace's unit.
                    if (trace.CurrentDouble != null)
                    {
                        var refData = new ReferenceData
                        {
                            AssetId = referredAssetId,
                            IsManual = true,
                            ManualReferenceValue = Convert.ToSingle(trace.CurrentDouble),
                            UnitId = trace.UnitId,
                        };
                        UI.RaiseCommandHandlers(CmsCommands.SetManualReferenceData, refData);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to handle trace property changed");
                }
            }
            else if (e.PropertyName == "Active")
            {
                // A change to Active is written back to EditStore in a transaction.
                EditStore.BeginTransaction(s => { s.Update(sender as Trace); });
            }
        }

        public void Start()
        {
            // Hands this plugin to each client; the clients and stores need to be set before this
            // is called.
            PluginClients.Each(pc => pc.Start(this));
        }

        private void CanRemoveReference(Guid id, object t, CanExecuteRoutedEventArgs args)
        {
            var canRemove = false;
            var trace = args.Parameter as Trace;
            if (trace != null)
            {
                var dataReferenceTrace = trace;
                var dataReference =
                    dataReferenceTrace.Relationships.FirstOrDefault(r => r.TypeId == DataReference.HasValue);
                if (dataReference != null)
                {         
                    var elementId = dataReference.ChildId;
                    if (RefDataStore != null)
                    {
                        // The active edit reference is the first entry that has the ReferenceData
                        // flag and an empty ParentId.
                        var allReferences = RefDataStore.All(new ReferenceData()).ToList();
                        var activeEditReference =
                            allReferences.FirstOrDefault(
                                rd => rd.Flags.HasFlag(TimeSources.ReferenceData) && rd.ParentId == Guid.Empty);
                        if (activeEditReference != null)
                        {
                            // Among that entry's children, the first one whose asset matches the
                            // trace's referenced asset decides the result.
                            var rd = allReferences.FirstOrDefault(
                                r => r.ParentId == activeEditReference.Id && r.AssetId == elementId);
                            if (rd != null)
                            {
                                // Removal is allowed only for manual reference data. Every missing
                                // step above leaves the result false.
                                canRemove = rd.IsManual;
                            }
                        }
                    }
                }
            }

            args.CanExecute = canRemove;
        }
        public string NameId { get; set; }
        public IStore EditStore { get; set; }
        public IStore RefDataStore { get; set; }
        /// <summary>
        /// Setting the same collection again raises no change notification.
        /// </summary>
        public ObservableCollection<PlotViewModel> PlotContext
        {
            get
            {
                return plotContext;
            }

            set
            {
                if (plotContext == value)
                {
                    return;
                }

                plotContext = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlotContext)));
            }
        }

        /// <summary>
        /// Returns the plugin client whose NameId matches, or null when none does.
        /// </summary>
        public object this[string name] => PluginClients.FirstOrDefault(c => c.NameId == name);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared across the data, configuration and UI paths, and read under _lock.
        /// </summary>
        public IList<Plot> LocalPlotContext { get; set; }

        public IEnumerable<IPlotContext> PluginClients { get; set; }

        public IStore PreferenceStore { get; set; }

        public ITimeService TimeService { get; set; }

        public IEventDataService EventDataService { get; set; }
    }
}
