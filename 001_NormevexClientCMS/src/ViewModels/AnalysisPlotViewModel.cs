/*
 * Builds the right-click menu for one analysis plot and handles the pin and freeze application
 * commands for it. The constructor registers the command handlers and Dispose removes them under
 * the same conditions. GetContextMenuCommands is a lazy iterator whose entries depend on the
 * plot's type, its fullscreen, pinned and frozen state, and its traces. Gauge plots rebuild their
 * menu when their items change. The pin and freeze handlers turn the plot's new state into a store
 * transaction of modified and deleted records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.Client.CMS.Commands;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;
using Normevex.CoreDisplay.ViewModels;
using Trace = Normevex.Core.Domain.CMS.Trace;
using Container = Normevex.Core.Domain.CMS.Container;

namespace Normevex.Client.CMS.ViewModels
{
    public class AnalysisPlotViewModel : PlotViewModel
    {
        private readonly bool allowCsvExport;
        private readonly Plot plot;
        private ContextMenuCommand<Plot> pinCommand;
        private ContextMenuCommand<Plot> freezeCommand;

        /// <summary>
        /// The freeze binding needs a time service, because the freeze handler reads the current
        /// time from it. Dispose checks the same condition, so binding and removal stay paired.
        /// </summary>
        public AnalysisPlotViewModel(Plot plot, IStore editStore, ITimeService userTimeService, bool allowCsvExport = false) : base(plot, editStore, userTimeService)
        {
            this.allowCsvExport = allowCsvExport;
            this.plot = plot;
            if (userTimeService != null)
            {
                UI.AddApplicationCommandBinding(CmsCommands.FreezePlot, ExecuteFreezeTimePlotCommand);
            }

            UI.AddApplicationCommandBinding(CmsCommands.CheckPinPlot, ExecuteCheckPinPlotCommand);
            AttachChangeNotification(plot);
        }

        /// <summary>
        /// On a gauge, the axis submenus list the current traces' units. A change to "Item[]"
        /// therefore rebuilds the commands and raises a change notification so the menu is
        /// refreshed.
        /// </summary>
        protected override void OnChange(object sender, PropertyChangedEventArgs args)
        {
            base.OnChange(sender, args);

            if (plot.Type == PlotTypes.Gauge && args.PropertyName == "Item[]")
            {
                InitializeContextMenuCommands();
                Change("ContextMenuCommands");
            }
        }

        public ContextMenuCommand<Plot> PinCommand { get => pinCommand; set => Set(ref pinCommand, value); }
        public ContextMenuCommand<Plot> FreezeCommand { get => freezeCommand; set => Set(ref freezeCommand, value); }

        /// <summary>
        /// The iterator is lazy. PinCommand and FreezeCommand are only assigned once enumeration
        /// reaches them, and each enumeration replaces them with new instances. Null entries are
        /// yielded between groups, so consumers must accept nulls.
        /// </summary>
        protected override IEnumerable<ICommand> GetContextMenuCommands(Plot plot)
        {
            // Tools
            yield return new ContextMenuCommand<FrameworkElement>(ApplicationCommands.Copy) { Name = Strings.CopyPlot, Parameter = PlotUi, IconKey = "CameraIcon16" };

            // Pin can run only while the plot is not frozen, and freeze only while it is not
            // pinned, so the two states exclude each other. Neither runs in fullscreen.
            PinCommand = new ContextMenuCommand<Plot>(a => !plot.IsFrozen && !plot.IsFullScreen, a =>
                {
                    // The flag is toggled, but it is forced to false while in fullscreen. It is
                    // set before the command runs, so ExecuteCheckPinPlotCommand sees the new
                    // state.
                    plot.IsPinned = !plot.IsPinned && !plot.IsFullScreen;
                    CmsCommands.CheckPinPlot.Execute(plot, UI.MainControl);
                }
            ) { Name = Strings.PinPlot, Parameter = plot, IconKey = "PinIcon16", IsCheckedPropertyPath = nameof(plot.IsPinned) };

            if (!plot.IsFullScreen)
            {
                yield return PinCommand;
            }

            // Free look Time Mode
            if (plot.Type == PlotTypes.Graph || plot.Type == PlotTypes.LineGraph || plot.Type == PlotTypes.XyGraph || plot.Type == PlotTypes.PolarGraph || plot.Type == PlotTypes.CartesianPolarGraph)
            {
                FreezeCommand = new ContextMenuCommand<Plot>(a => !plot.IsPinned && !plot.IsFullScreen, a =>
                    {
                        // The flag is flipped before FreezePlot executes, so
                        // ExecuteFreezeTimePlotCommand branches on the new value. True means the
                        // plot is being frozen.
                        plot.IsFrozen = !plot.IsFrozen;
                        CmsCommands.FreezePlot.Execute(plot, UI.MainControl);
                    }
                ) { Name = Strings.LockPlot, Parameter = plot, IconKey = "TimeLockIcon16", IsCheckedPropertyPath = nameof(plot.IsFrozen) };

                if (!plot.IsFullScreen)
                {
                    yield return FreezeCommand;
                }
            }

            // Fullscreen
            if (!plot.IsFullScreen)
            {
                yield return new ContextMenuCommand<AnalysisPlotViewModel>(CmsCommands.FullScreen) { Name = Strings.Fullscreen, Parameter = this, IconKey = "FullscreenIcon16", IsCheckedPropertyPath = nameof(plot.IsFullScreen) };
            }

            // Waterfall and Cascade Zooming
            if (plot.Type == PlotTypes.CascadeContainer || plot.Type == PlotTypes.WaterfallContainer)
            {
                yield return null;

                string containerName = (plot.Type == PlotTypes.WaterfallContainer ? "WaterfallContainer" : "CascadeContainer");
                // The container is found by NameId, ignoring case. If no container matches, the
                // three 3D zoom commands get Guid.Empty as their parameter.
                var container = plot.PlotComponents.OfType<Container>().FirstOrDefault(item => item.NameId.Equals(containerName, StringComparison.InvariantCultureIgnoreCase));

                yield return new ContextMenuCommand<Guid>(CmsCommands.Reset3DView) { Name = Strings.ResetZoom, Parameter = container?.Id ?? Guid.Empty, IconKey = "RefreshZoomIcon16" };
                yield return new ContextMenuCommand<Guid>(CmsCommands.ZoomIn3D) { Name = Strings.ZoomIn, Parameter = container?.Id ?? Guid.Empty, IconKey = "ZoomInIcon16" };
                yield return new ContextMenuCommand<Guid>(CmsCommands.ZoomOut3D) { Name = Strings.ZoomOut, Parameter = container?.Id ?? Guid.Empty, IconKey = "ZoomOutIcon16" };
            }

            if (plot.Type == PlotTypes.Graph || plot.Type == PlotTypes.Gauge || plot.Type == PlotTypes.XyGraph || plot.Type == PlotTypes.CartesianPolarGraph)
            {
                yield return null;

                // These toggles always run. The menu shows each one checked from the named plot
                // property.
                yield return new ContextMenuCommand<Plot>(a => true, a => plot.Single = !plot.Single) { Name = Strings.SingleItemText, Parameter = plot, IsCheckedPropertyPath = nameof(plot.Single) };

                if (plot.Type == PlotTypes.XyGraph)
                {
                    // toggle harmonic
                    yield return new ContextMenuCommand<Plot>(p => true, p => plot.Harmonic = !plot.Harmonic) { Name = Strings.HarmonicItemText, Parameter = plot, IsCheckedPropertyPath = nameof(plot.Harmonic) };

                    yield return new ContextMenuCommand<Plot>(a => true, a => plot.Sideband = !plot.Sideband) { Name = Strings.SidebandItemText, Parameter = plot, IsCheckedPropertyPath = nameof(plot.Sideband) };
                }

                yield return new ContextMenuCommand<Plot>(a => true, a => plot.Difference = !plot.Difference) { Name = Strings.DifferenceItemText, Parameter = plot, IsCheckedPropertyPath = nameof(plot.Difference) };

                if (plot.Type == PlotTypes.Gauge)
                {
                    yield return null;

                    var subItems = new List<ICommand>();
                    var rightSubItems = new List<ICommand>();

                    foreach (var trace in plot.Traces.Where(t => !t.IsTraceTitleHidden).ToList())
                    {
                        // The label has three cases. A trace with a real unit gets "unit (scale
                        // type)". A unitless trace with a unit set other than none or empty gets
                        // "unit (unit set)". Any other trace gets "unit (capitalized unit name)".
                        var unitName = trace.ScaleType.UnitId != Unit.UnitlessId ? $"{trace.ScaleType.Unit} ({trace.ScaleType})" : trace.ScaleType.UnitSetId != UnitSet.NoUnitSetId && trace.ScaleType.UnitSetId != Guid.Empty ? $"{trace.Unit} ({trace.ScaleType.UnitSet})" : $"{trace.Unit} ({GetDescriptionForUnitless(trace)})";

                        // Traces that share a label produce one entry. The first such trace
                        // becomes the parameter for both the left-axis and right-axis items.
                        if (!subItems.Any(x => ((ContextMenuCommand<Trace>)x).Name == unitName))
                        {
                            subItems.Add(new ContextMenuCommand<Trace>(CmsCommands.SetPrimaryAxis) { Name = unitName, Parameter = trace, IsCheckedPropertyPath = nameof(trace.IsPrimaryScale) });
                            rightSubItems.Add(new ContextMenuCommand<Trace>(CmsCommands.SetSecondaryAxis) { Name = unitName, Parameter = trace, IsCheckedPropertyPath = nameof(trace.IsSecondaryScale) });
                        }
                    }

                    yield return new ContextMenuCommand<Plot>(null) { Name = Strings.LeftAxis, Parameter = plot, SubItems = subItems };

                    // With only one distinct unit there is nothing to place on a second axis. The
                    // right-axis menu is then empty and disabled, and it is enabled only from two
                    // units upward.
                    yield return new ContextMenuCommand<Plot>(null) { Name = Strings.RightAxis, Parameter = plot, SubItems = rightSubItems.Count <= 1 ? new List<ICommand>() : rightSubItems, IsEnabled = rightSubItems.Count > 1 };
                }
            }

            yield return null;

            // CSV export is offered when the constructor allowed it, and for summary plots in
            // every case.
            if (allowCsvExport || plot.Type == PlotTypes.SummaryPlot)
            {
                yield return new ContextMenuCommand<Plot>(CmsCommands.ExportPlotData) { Name = Strings.CreateCSVDocument, Parameter = plot, IconKey = "CsvIcon16", IsEnabled = true };

                yield return null;
            }
            
            if (plot.Type == PlotTypes.XyGraph && !plot.IsFull)
            {
                var isBandpassSupported = false;

                // Bandpass support needs the time service's provider to be a ConnectionService
                // with at least one provider that can support bandpass. In all other cases,
                // including no time service, the item is shown but disabled.
                if (UserTimeService?.GetProvider() is ConnectionService conn)
                {
                    isBandpassSupported = conn.Providers.FirstOrDefault(x => x.CanSupportBandpass) != null;
                }

                yield return new ContextMenuCommand<Plot>(CmsCommands.NewSpectralBand) { Name = Strings.NewSpectralBand, Parameter = plot, IsEnabled = isBandpassSupported };
            }

            // Settings
            yield return new ContextMenuCommand<Plot>(CmsCommands.Configure) { Name = Strings.PlotSettings, Parameter = plot, IconKey = "GearIcon16", IsEnabled = plot.HasValidAsset };
        }

        /// <summary>
        /// Uppercases only the first character and keeps the rest as it is. For example, "rpm"
        /// becomes "Rpm" and "x" becomes "X".
        /// </summary>
        private string GetDescriptionForUnitless(Trace trace)
        {
            var typeName = trace.Unit.Name;
            if (typeName.Length == 1)
            {
                return typeName.ToUpper();
            }

            return typeName[0].ToString().ToUpper() + typeName.Substring(1);
        }

        /// <summary>
        /// Acts on the plot passed in the command parameter, not on the field. An unflagged plot
        /// ends up in the deleted list of the transaction. A flagged plot leads to a transaction
        /// with three empty lists.
        /// </summary>
        private void ExecuteCheckPinPlotCommand(Guid id, object parameter)
        {
            var plot = (Plot)parameter;
            var deletedRecords = new List<Record>();

            NotifyOnlyChange(plot, () =>
            {
                if (!plot.IsFlagged)
                {
                    deletedRecords.Append(plot.PlotComponents.ToList());
                    deletedRecords.Add(plot);
                }
            });

            Store.Transaction(
                new List<Record>(),
                new List<Record>(),
                deletedRecords);
        }

        /// <summary>
        /// The time service is queried before the change block, so every fetch in one freeze gets
        /// the same timestamp.
        /// </summary>
        private void ExecuteFreezeTimePlotCommand(Guid id, object parameter)
        {
            var plot = (Plot) parameter;
            var traces = plot.Traces.ToList();
            // The result pairs a current time (Item1) with a range (Item2). All three are stored
            // as UTC ticks.
            var currentTime = UserTimeService.GetTime(CacheId.Empty);
            var modifiedRecords = new List<Record>();
            var deletedRecords = new List<Record>();

            NotifyOnlyChange(plot, () =>
            {
                if (plot.IsFrozen)
                {
                    // Add dynamic time to fetch the time range prior the currrent time
                    foreach (var trace in traces)
                    {
                        // Only relationships with Order 0 get the time markers. Other
                        // relationships of the trace are left untouched.
                        foreach (var fetch in trace.Relationships.Where(r => r.Order == 0))
                        {
                            // remove the previous time-range
                            var indexOfTime = fetch.ChildSource.IndexOf(CacheId.ConfigurationParameter_DynamicTime, StringComparison.Ordinal);
                            // Remove(index) truncates from the dynamic-time marker to the end,
                            // which also drops the start and end markers after it. Repeated
                            // freezes therefore replace the old range instead of piling up
                            // markers. For example, "src" followed by a marker and an old range
                            // becomes "src" again before the new range is appended.
                            if (indexOfTime >= 0)
                            {
                                fetch.ChildSource = fetch.ChildSource.Remove(indexOfTime);
                            }

                            fetch.ChildSource += CacheId.ConfigurationParameter_DynamicTime + currentTime.Item1.ToUniversalTime().Ticks + CacheId.ConfigurationParameter_StartTime + currentTime.Item2.Start.ToUniversalTime().Ticks + CacheId.ConfigurationParameter_EndTime + currentTime.Item2.End.ToUniversalTime().Ticks;
                            modifiedRecords.Add(fetch);
                        }
                    }

                    // The plot is saved as modified along with its fetches, so its frozen flag is
                    // stored together with the new ranges.
                    modifiedRecords.Add(plot);
                }
                else
                {
                    // Restore Time Mode
                    deletedRecords.Append(plot.PlotComponents.ToList());
                    // Unfreezing puts the plot in the deleted list of the transaction instead of
                    // stripping the time markers from its fetches.
                    deletedRecords.Add(plot);
                }
            });

            Store.Transaction(
                new List<Record>(),
                modifiedRecords,
                deletedRecords);
        }

        /// <summary>
        /// Removes exactly the bindings the constructor added, under the same time-service
        /// condition, before the base class is disposed.
        /// </summary>
        public override void Dispose()
        {
            if (UserTimeService != null)
            {
                UI.RemoveApplicationCommandBinding(CmsCommands.FreezePlot, ExecuteFreezeTimePlotCommand);
            }

            UI.RemoveApplicationCommandBinding(CmsCommands.CheckPinPlot, ExecuteCheckPinPlotCommand);
            base.Dispose();
        }
    }
}
