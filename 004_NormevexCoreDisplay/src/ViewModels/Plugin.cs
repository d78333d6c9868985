/*
 * Keeps the set of displayed plots in step with a list of plot ids and routes time series data and
 * UI refreshes to them. SetContext queues a task on a scheduler; the task disables data callbacks
 * for the given ids, runs ProcessPlotChanges to add, update and drop plots, then re-enables
 * callbacks for the plots that remain. LocalPlotContext holds the Plot models and PlotContext
 * their view models, and one shared lock guards most reads and writes of them off the UI thread.
 * Trace changes on time plots become manual reference data commands or stored edits. Plugin
 * clients receive the plot list, data start and complete notices, and a Start call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Interfaces.Client;
using Normevex.Core.Messages;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.ViewModels
{
    public class Plugin : IClientService
    {
        /// <summary>
        /// Runs the tasks built by SetContext; it is created in the constructor and only SetContext
        /// enqueues work on it.
        /// </summary>
        private readonly IScheduler configScheduler;
        /// <summary>
        /// Guards snapshots and edits of LocalPlotContext and PlotContext made from threads other
        /// than the UI dispatcher.
        /// </summary>
        private readonly object _lock = new object();

        public string NameId { get; set; }

        /// <summary>
        ///     Gets or sets the EditStore.
        /// </summary>
        public IStore EditStore { get; set; }

        /// <summary>
        ///     Gets or sets the reference data store.
        /// </summary>
        public IStore RefDataStore { get; set; }

        /// <summary>
        ///     Gets or sets the PlotContext.
        /// </summary>
        public ObservableCollection<PlotViewModel> PlotContext { get; set; }

        /// <summary>
        /// Returns the first plugin client whose NameId equals name, or null when none matches.
        /// </summary>
        public object this[string name]
        {
            get { return PluginClients.FirstOrDefault(c => c.NameId == name); }
        }

        /// <summary>
        ///     Gets or sets the local plots.
        /// </summary>
        public IList<Plot> LocalPlotContext { get; set; }

        /// <summary>
        ///     Gets or sets the plugin clients.
        /// </summary>
        /// <value>The plugin clients.</value>
        public IEnumerable<IPlotContext> PluginClients { get; set; }

        /// <summary>
        ///     Gets or sets the user preference store.
        /// </summary>
        public IStore PreferenceStore { get; set; }

        /// <summary>
        ///     Gets or sets the TimeService.
        /// </summary>
        public ITimeService TimeService { get; set; }

        /// <summary>
        ///     Gets or sets the event data service.
        /// </summary>
        public IEventDataService EventDataService { get; set; }

        /// <summary>
        ///     Initializes the Plugin
        /// </summary>
        public Plugin()
        {
            // PlotContext must exist before any plot is added, because AddUpdatePlot and
            // RemovePlot use it without a null check.
            configScheduler = new SingleItemScheduler();
            PlotContext = new ObservableCollection<PlotViewModel>();
            SetupCommandHandlers();

            UI.AddApplicationCommandBinding(DisplayCommands.AttributeUpdated, (owner, attribute) => OnAttributeUpdated());
        }

        private void OnAttributeUpdated()
        {
            try
            {
                // Works on a copy so the list can change while components are invalidated; any
                // failure, including a null LocalPlotContext, is logged rather than rethrown.
                LocalPlotContext.ToList().Each(p => p.InvalidatePlotComponents());
            }
            catch(Exception ex)
            {
                ex.Log("Failed to handle attribute changed");
            }
        }

        /// <summary>
        /// Brings the loaded plots in line with plotIds and then gives the resulting list to every
        /// plugin client. Example: with plots A and B loaded and plotIds [B, C], B is updated, C is
        /// added if EditStore holds its record, and A is removed.
        /// </summary>
        private void ProcessPlotChanges(IList<Guid> plotIds)
        {
            Plot existingPlot;

            // Replaces LocalPlotContext with a fresh list, starting empty when it was null; both
            // names then refer to the same list, so plots added by AddUpdatePlot also appear in
            // currentPlotContext.
            var currentPlotContext = LocalPlotContext == null ? new List<Plot>() : LocalPlotContext.ToList();
            LocalPlotContext = currentPlotContext;

            foreach (var pid in plotIds)
            {
                var pid1 = pid;
                existingPlot = currentPlotContext.FirstOrDefault(p => p.Id == pid1);
                AddUpdatePlot(pid, existingPlot);
            }
            // Runs after the adds, and newly added plots have ids in plotIds, so they are kept.
            RemovePlots(plotIds);

            try
            {
                //Flow the plot context list to the plugin before references are updated.
                PluginClients.Each(pc => pc.SetContextIds(currentPlotContext));
            }
            catch (Exception ex)
            {
                ex.Log("set data context failed");
            }
        }

        /// <summary>
        /// Under the lock, picks every loaded plot whose id is not in plotIds, then removes those
        /// plots on the UI dispatcher and returns them.
        /// </summary>
        private List<Plot> RemovePlots(IEnumerable<Guid> plotIds)
        {
            List<Plot> removes;
            lock (_lock)
            {
                removes = LocalPlotContext.Where(lp => plotIds.All(pid => lp.Id != pid)).ToList();
            }

            if (removes.Count > 0)
            {
                UI.Update(() =>
                {
                    foreach (var plot in removes)
                    {
                        RemovePlot(plot);
                    }
                }, "", DispatcherPriority.Normal);
            }

            return removes;
        }

        /// <summary>
        /// Detaches trace handlers first; the view model is removed and disposed, and the plot
        /// dropped from LocalPlotContext, only when a view model with the same id exists.
        /// </summary>
        private void RemovePlot(Plot plot)
        {
            PlotViewModel pl;
            RemoveContextEvents(new List<Plot> { plot });
            lock (_lock)
            {
                pl = PlotContext.FirstOrDefault(item => item.Query.Id == plot.Id);
                if (pl != null)
                {
                    PlotContext.Remove(pl);
                    pl.Dispose();
                    LocalPlotContext.Remove(plot);
                }
            }
        }

        /// <summary>
        /// Loads the plot record for plotId from EditStore; a missing record leaves everything
        /// unchanged. A new plot is added to LocalPlotContext and gets a view model built on the UI
        /// dispatcher, while an existing one takes the fresh title and components. In both cases
        /// UpdateUI is queued through the data store callback for this id and trace handlers are
        /// attached.
        /// </summary>
        private void AddUpdatePlot(Guid plotId, Plot existingPlot)
        {
            var plotView = EditStore.Single(new PlotRecordView { Id = plotId });
            if (plotView == null)
                return;
            plotView.Prepare();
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
                        PlotViewModel plotVm;
                        // ZoomTimeline is tested first, so a type carrying that flag gets a
                        // ZoomTimelineViewModel even if it also counts as an analysis plot.
                        if (plotView.Plot.Type.HasFlag(PlotTypes.ZoomTimeline))
                            plotVm = new ZoomTimelineViewModel(plotView.Plot, EditStore, TimeService, EventDataService);
                        else if (plotView.Plot.Type.IsAnalysisPlot())
                            plotVm = new AnalysisPlotViewModel(plotView.Plot, EditStore, TimeService);
                        else
                        {
                            plotVm = new PlotViewModel(plotView.Plot, EditStore, TimeService);
                        }

                        PlotContext.Add(plotVm);
                    }

                }, "", DispatcherPriority.Normal);
                TheDataStore.Callback.ContinueWith(plotId, () => UpdateUI(plotView.Plot), 100);
            }
            else
            {
                // The plot record itself is passed to UpdateComponents along with its components.
                var components = new List<Record>(plotView.Plot.PlotComponents);
                components.Add(plotView.Plot);
                // Only the title change goes through the UI dispatcher; UpdateComponents runs on
                // the calling thread.
                UI.Update(() => { existingPlot.Title = plotView.Plot.Title; }, "", DispatcherPriority.Normal);
                existingPlot.UpdateComponents(components);
                TheDataStore.Callback.ContinueWith(plotId, () => UpdateUI(existingPlot), 100);
            }

            AddContextEvents(new List<Plot> { plotView.Plot });
        }

        /// <summary>
        /// Binds RemoveReference: executing it clears the trace's samples and current value and
        /// asks for the linked element's manual reference data to be reverted. It can execute only
        /// for a trace whose element has a manual entry under the active edit reference.
        /// </summary>
        private void SetupCommandHandlers()
        {
            UI.AddApplicationCommandBinding(DisplayCommands.RemoveReference,
                (ownerId, traceObject) =>
                {
                    var trace = (Trace)traceObject;
                    //Clearing times is enough to make the app not show the vertical value
                    trace.DataSamples.Clear();
                    var ele = trace.Relationships.FirstOrDefault(r => r.TypeId == DataReference.HasValue);
                    if (ele.IsNotNull())
                    {
                        var child = ele.ChildId;
                        UI.RaiseCommandHandlers(DisplayCommands.RevertManualReferenceData, child);
                    }
                    // If this raises a CurrentDouble change, TracePropertyChanged sends nothing,
                    // because it only builds reference data for a non-null value.
                    trace.CurrentDouble = null;
                },
                (id, t, args) =>
                {
                    var canExec = false;
                    if (args.Parameter is Trace)
                    {
                        var trace = (Trace)args.Parameter;
                        var ele = trace.Relationships.FirstOrDefault(r => r.TypeId == DataReference.HasValue);
                        if (ele.IsNotNull())
                        {
                            var elementId = ele.ChildId;
                            if (RefDataStore.IsNotNull())
                            {
                                var refs = RefDataStore.All(new ReferenceData()).ToList();
                                // The active edit reference is a top-level entry, one with an
                                // empty ParentId, that carries the EditReferenceData flag.
                                var activeEditReference = refs.FirstOrDefault(rd =>
                                    rd.Flags.HasFlag(TimeSources.EditReferenceData) && rd.ParentId == Guid.Empty);
                                if (activeEditReference.IsNotNull())
                                {
                                    // Enabled only when that reference has a child entry for this
                                    // element and the entry is manual; any missing step leaves the
                                    // command disabled.
                                    var validDataRef = refs.FirstOrDefault(rd =>
                                        rd.ParentId == activeEditReference.Id && rd.AssetId == elementId);
                                    if (validDataRef.IsNotNull())
                                        canExec = validDataRef.IsManual;
                                }
                            }
                        }
                    }

                    args.CanExecute = canExec;
                });
        }

        /// <summary>
        /// Passes data to the loaded plot whose id equals contextId, working on a snapshot of
        /// LocalPlotContext. Empty data is logged and ignored before any client is told an update
        /// is starting.
        /// </summary>
        public void UpdateData(Guid contextId, IList<TimeSeriesData> data)
        {
            if (!data.Any())
            {
                Log.AtError("Yo update data with no data");
                return;
            }
            try
            {
                if (PluginClients.Any()) PluginClients.Each(pc => pc.DataUpdateStarting());
                List<Plot> context;
                lock (_lock)
                {
                    context = LocalPlotContext.ToList();
                }

                foreach (var plot in context)
                {
                    if (plot != null && contextId == plot.Id)
                    {
                        try
                        {
                            // A failure in one plot is logged so the loop goes on to the rest.
                            plot.UpdateData(data, false);
                        }
                        catch (Exception ex)
                        {
                            ex.Log("Plugin Failed to update data");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Overall Plugin Failed to update data");
            }
        }

        /// <summary>
        /// Asks the plot to refresh on the UI dispatcher at Background priority, tells every plugin
        /// client the update is complete, and records the elapsed lap. A lap above 200 ms logs a
        /// warning; for example, 250 ms gives "Plot (type) is going slow, 250 ms". A null context
        /// records nothing.
        /// </summary>
        public void UpdateUI(Plot context)
        {
            var dataprep = 0d;
            if (context != null)
            {
                Log.Start("UI Update Time" + context.NameId);
                UI.Update(() => { context.UpdatingUI(); }, "ui update " + context.NameId, DispatcherPriority.Background);
                PluginClients.Each(pc => pc.DataUpdateComplete());
                var lap = Log.Lap("UI Update Time" + context.NameId);
                dataprep += lap;
                Diagnostics.AppendMinMaxAverage(context.NameId + " UI (ms): ", lap);
            }

            if (dataprep > 200)
            {
                var type = context.IsNotNull() ? context.Type : 0;
                Log.AtWarning("Plot (" + type + ") is going slow, " + dataprep + " ms");
            }
        }

        /// <summary>
        /// Builds an unstarted task and hands it to configScheduler, returning it so callers can
        /// wait for the plot changes to be applied.
        /// </summary>
        public Task SetContext(List<Guid> updatedContextIds)
        {
            var task = new Task(() =>
            {
                try
                {
                    var tasks = new List<Task>();
                    foreach (var id in updatedContextIds)
                        tasks.Append(TheDataStore.Callback.Disable(id));

                    // Waits at most 10 seconds; on timeout the error is logged and the plot
                    // changes still run.
                    if (!Task.WaitAll(tasks.ToArray(), 10000))
                    {
                        Log.AtError("data tasks failed to complete");
                    }

                    ProcessPlotChanges(updatedContextIds);
                }
                finally
                {
                    // Runs even when the update throws, so callbacks are re-enabled for every plot
                    // left in LocalPlotContext.
                    List<Plot> remaining;
                    lock (_lock)
                    {
                        remaining = LocalPlotContext.ToList();
                    }
                    foreach (var plot in remaining)
                        TheDataStore.Callback.Enable(plot.Id);
                }
            }
            );
            configScheduler.Enqueue(task);
            return task;
        }

        /// <summary>
        /// Attaches TracePropertyChanged to every trace of time and time-analysis plots; removing
        /// the handler first keeps a plot that is updated again from getting it twice.
        /// </summary>
        private void AddContextEvents(List<Plot> plots)
        {
            try
            {
                foreach (var plot in plots)
                {
                    if (plot.Type.HasFlag(PlotTypes.Time) || plot.Type.HasFlag(PlotTypes.TimeAnalysis))
                    {
                        foreach (var trace in plot.Traces)
                        {
                            trace.PropertyChanged -= TracePropertyChanged;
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

        /// <summary>
        /// Detaches the handler using the same plot type test that attached it, so only traces that
        /// could have it are visited.
        /// </summary>
        private void RemoveContextEvents(IEnumerable<Plot> plots)
        {
            try
            {
                foreach (var plot in plots)
                {
                    if (plot.Type.HasFlag(PlotTypes.Time) || plot.Type.HasFlag(PlotTypes.TimeAnalysis))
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

        public void Register(IEnumerable<RoutedUICommand> commands)
        {
        }

        /// <summary>
        /// A CurrentDouble change, with the name matched ignoring case, on a trace with a HasValue
        /// relationship sends a manual ReferenceData for that element carrying the value as a
        /// float. An Active change saves the trace in an EditStore transaction. Events of type
        /// NotifyPropertyChangedEventArgs are ignored.
        /// </summary>
        private void TracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e is NotifyPropertyChangedEventArgs)
                return;
            var t = sender as Trace;
            if (t.IsNotNull() && String.Compare(e.PropertyName, "CurrentDouble", true) == 0)
            {
                try
                {
                    var ele = t.Relationships.FirstOrDefault(r => r.TypeId == DataReference.HasValue);
                    if (ele.IsNotNull())
                    {
                        var elementId = ele.ChildId;
                        if (t.CurrentDouble.IsNotNull())
                        {
                            var rd = new ReferenceData
                            {
                                AssetId = elementId,
                                IsManual = true,
                                ManualReferenceValue = Convert.ToSingle(t.CurrentDouble),
                                UnitId = t.UnitId
                            };
                            UI.RaiseCommandHandlers(DisplayCommands.SetManualReferenceData, rd);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to handle trace property changed");
                }
            }
            else if (e.PropertyName == "Active")
            {
                EditStore.BeginTransaction(s => s.Update(sender as Trace));
            }
        }

        /// <summary>
        /// Passes this instance to each registered plugin client.
        /// </summary>
        public void Start()
        {
            PluginClients.Each(pc => pc.Start(this));
        }
    }
}
