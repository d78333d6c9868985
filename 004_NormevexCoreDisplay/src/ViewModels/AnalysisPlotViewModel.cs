/*
 * Supplies the right-click menu for an analysis plot and handles the pin and freeze requests that
 * the menu raises. GetContextMenuCommands lazily yields menu items chosen by the plot's type and
 * by its full-screen, pinned and frozen state. The pin and freeze items flip a flag on the plot,
 * then execute the application-wide CheckPinPlot or FreezePlot command. The constructor binds
 * those two commands to this view model's handlers, binding FreezePlot only when a time service is
 * given, and Dispose removes the same bindings under the same condition. Each handler gathers
 * records and passes them to the store in one Transaction call.
 */
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Tordator.Core.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Normevex.CoreDisplay.ViewModels
{
    public class AnalysisPlotViewModel : PlotViewModel
    {
        #region fields

        /// <summary>
        /// Holds the most recently built pin item. It is replaced each time enumeration of the menu
        /// reaches the pin section.
        /// </summary>
        private ContextMenuCommand<Plot> pinCommand;
        private ContextMenuCommand<Plot> freezeCommand;

        #endregion

        #region constructors
        /// <summary>
        /// FreezePlot is bound only with a time service because the freeze handler reads the
        /// current time from it. CheckPinPlot is bound in every case.
        /// </summary>
        public AnalysisPlotViewModel(Plot plot, IStore editStore, ITimeService userTimeService)
            : base(plot, editStore, userTimeService)
        {
            if (userTimeService.IsNotNull())
            {
                Normevex.Core.Client.UI.AddApplicationCommandBinding(NormevexCommands.FreezePlot, ExecuteFreezeTimePlotCommand);
            }
            Normevex.Core.Client.UI.AddApplicationCommandBinding(NormevexCommands.CheckPinPlot, ExecuteCheckPinPlotCommand);
        }
        #endregion

        #region Commands
        /// <summary>
        /// The setter goes through the base Set helper with a property expression, so a newly built
        /// menu item replaces the old one through the same path as other view model properties.
        /// </summary>
        public ContextMenuCommand<Plot> PinCommand
        {
            get { return pinCommand; }
            set { Set(ref pinCommand, value, () => PinCommand); }
        }

        public ContextMenuCommand<Plot> FreezeCommand
        {
            get { return freezeCommand; }
            set { Set(ref freezeCommand, value, () => FreezeCommand); }
        }
        #endregion

        /// <summary>
        /// This is an iterator, so items, PinCommand and FreezeCommand are built only as the caller
        /// enumerates, not when the method is called. Null entries are yielded between groups of
        /// items.
        /// </summary>
        protected override IEnumerable<ICommand> GetContextMenuCommands(Plot plot)
        {
            // Copy
            yield return new ContextMenuCommand<FrameworkElement>(ApplicationCommands.Copy, true)
            {
                Name = "CopyPlot".Translate(),
                Parameter = PlotUi,
                IconKey = "CameraIcon16",
            };

            // Pin
            PinCommand = new ContextMenuCommand<Plot>(val => !plot.IsFrozen && !plot.IsFullScreen, val =>
             {
                 // The new value is forced false in full screen. For example, IsPinned false with
                 // IsFullScreen true gives false, so this action can never pin a full-screen plot.
                 plot.IsPinned = !plot.IsPinned && !plot.IsFullScreen;
                 // Executes after the flag changes, so every handler bound to CheckPinPlot
                 // receives the plot in its updated state.
                 NormevexCommands.CheckPinPlot.Execute(plot);
             })
            {
                Name = "PinPlot".Translate(),
                Parameter = plot,
                IconKey = "PinIcon16",
                IsCheckedPropertyPath = nameof(Plot.IsPinned)
            };
            // In full screen, PinCommand is still assigned but is not offered in the menu.
            if (!plot.IsFullScreen)
                yield return PinCommand;

            // Freeze
            if (plot.Type == PlotTypes.Trend || plot.Type == PlotTypes.TrendOverlay || plot.Type == PlotTypes.PolarChart || plot.Type == PlotTypes.Spectrum || plot.Type == PlotTypes.Overview)
            {
                // Enabled only while the plot is not pinned, and the pin item is enabled only
                // while the plot is not frozen. The menu therefore cannot make one plot both
                // pinned and frozen.
                FreezeCommand = new ContextMenuCommand<Plot>(val => !plot.IsPinned && !plot.IsFullScreen, value =>
                {
                    plot.IsFrozen = !plot.IsFrozen;
                    // ExecuteFreezeTimePlotCommand reads IsFrozen, so the toggle must come before
                    // this call.
                    NormevexCommands.FreezePlot.Execute(plot);
                })
                {
                    Name = "LockPlot".Translate(),
                    Parameter = plot,
                    IconKey = "TimeLockIcon16",
                    IsCheckedPropertyPath = nameof(Plot.IsFrozen)
                };
                if (!plot.IsFullScreen)
                    yield return FreezeCommand;
            }

            // The checked state binds to this view model's IsFullScreen, not to the plot, because
            // the parameter is the view model itself.
            if (!plot.IsFullScreen)
                // Fullscreen
                yield return new ContextMenuCommand<AnalysisPlotViewModel>(DisplayCommands.FullScreen, true)
                {
                    Name = "Fullscreen".Translate(),
                    Parameter = this,
                    IconKey = "FullscreenIcon16",
                    IsCheckedPropertyPath = nameof(IsFullScreen)
                };


            // Zoom in/out/reset for waterfall plots
            if (plot.Type == PlotTypes.BodePhase || plot.Type == PlotTypes.Waterfall)
            {
                // The zoom group appears only for BodePhase and Waterfall plots.
                yield return null;

                string containerName;
                if (plot.Type == PlotTypes.Waterfall)
                    containerName = "WaterfallContainer";
                else
                    containerName = "CascadeContainer";

                // NameId is matched case-insensitively. When no container matches, all three zoom
                // commands receive Guid.Empty as their parameter.
                var cascadeContainer = plot.PlotComponents.OfType<Container>()
                    .FirstOrDefault(item => item.NameId.Equals(containerName, StringComparison.InvariantCultureIgnoreCase));

                yield return new ContextMenuCommand<Guid>(DisplayCommands.Reset3DView, true)
                {
                    Name = "ResetZoom".Translate(),
                    Parameter = cascadeContainer != null ? cascadeContainer.Id : Guid.Empty,
                    IconKey = "RefreshZoomIcon16",
                };

                yield return new ContextMenuCommand<Guid>(DisplayCommands.ZoomIn3D, true)
                {
                    Name = "ZoomIn".Translate(),
                    Parameter = cascadeContainer != null ? cascadeContainer.Id : Guid.Empty,
                    IconKey = "ZoomInIcon16",
                };
                yield return new ContextMenuCommand<Guid>(DisplayCommands.ZoomOut3D, true)
                {
                    Name = "ZoomOut".Translate(),
                    Parameter = cascadeContainer != null ? cascadeContainer.Id : Guid.Empty,
                    IconKey = "ZoomOutIcon16",
                };
            }


            // Single, Harmonic, Sideband, Difference
            if (plot.Type == PlotTypes.XY || plot.Type == PlotTypes.Overview || plot.Type == PlotTypes.TrendOverlay || plot.Type == PlotTypes.Spectrum)
            {
                // These toggle items are always enabled and only flip one boolean on the plot.
                // Overview, TrendOverlay and Spectrum plots can also get the freeze item above.
                yield return null;

                // Single
                yield return new ContextMenuCommand<Plot>(val => true, val =>
                {
                    plot.Single = !plot.Single;
                })
                {
                    Name = "SingleItemText".Translate(),
                    Parameter = plot,
                    IsCheckedPropertyPath = nameof(Plot.Single),
                };

                // Harmonic and Sideband are offered only for Spectrum, between Single and
                // Difference.
                if ((plot.Type == PlotTypes.Spectrum))
                {
                    // Harmonic
                    yield return new ContextMenuCommand<Plot>(val => true, val =>
                    {
                        plot.Harmonic = !plot.Harmonic;
                    })
                    {
                        Name = "HarmonicItemText".Translate(),
                        Parameter = plot,
                        IsCheckedPropertyPath = nameof(Plot.Harmonic),
                    };

                    // Sideband
                    yield return new ContextMenuCommand<Plot>(val => true, val =>
                    {
                        plot.Sideband = !plot.Sideband;
                    })
                    {
                        Name = "SidebandItemText".Translate(),
                        Parameter = plot,
                        IsCheckedPropertyPath = nameof(Plot.Sideband),
                    };
                }

                // Difference
                yield return new ContextMenuCommand<Plot>(val => true, val =>
                {
                    plot.Difference = !plot.Difference;
                })
                {
                    Name = "DifferenceItemText".Translate(),
                    Parameter = plot,
                    IsCheckedPropertyPath = nameof(Plot.Difference),
                };
            }
            // The settings item always comes last and is disabled when the plot has no valid
            // asset.
            yield return null;

            // Plot settings
            yield return new ContextMenuCommand<Plot>(NormevexCommands.Configure, true)
            {
                Name = "PlotSettings".Translate(),
                Parameter = plot,
                IconKey = "GearIcon16",
                IsEnabled = plot.HasValidAsset,
            };
        }
        #region Command & command handling

        /// <summary>
        /// Handles CheckPinPlot. It adds or modifies nothing; the only possible store change is
        /// deleting the plot.
        /// </summary>
        private void ExecuteCheckPinPlotCommand(Guid id, object parameter)
        {
            // The parameter must be a Plot, because the cast throws otherwise.
            var plot = (Plot)parameter;
            IList<Record> deletedRecords = new List<Record>();
            NotifyOnlyChange(plot, () =>
            {
                // Only an unflagged plot is added to the deletion list. A flagged plot leaves the
                // list empty, so the transaction deletes nothing.
                if (!plot.IsFlagged)
                {
                    deletedRecords.Append(plot.PlotComponents.ToList<Record>());
                    deletedRecords.Add(plot);
                }
            });
            // The argument lists are ordered as added, modified, then deleted records.
            store.Transaction(new List<Record>(), new List<Record>(), deletedRecords);
        }

        /// <summary>
        /// Handles FreezePlot. Freezing stamps the current time window onto each trace's
        /// first-order relationships; unfreezing queues the plot for deletion.
        /// </summary>
        private void ExecuteFreezeTimePlotCommand(Guid id, object parameter)
        {
            var plot = (Plot)parameter;

            // The traces are copied into a list before the relationships are edited inside the
            // callback.
            var traces = plot.Traces.ToList();

            // The current time is read even when unfreezing. Item1 is the current instant and
            // Item2 carries the Start and End of the window.
            var currentTime = UserTimeService.GetTime(CacheId.Empty);

            IList<Record> modifiedRecords = new List<Record>();
            IList<Record> deletedRecords = new List<Record>();

            NotifyOnlyChange(plot, () =>
            {

                // IsFrozen has already been toggled by the menu action, so true here means the
                // plot is being frozen.
                if (plot.IsFrozen)
                {
                    foreach (var trace in traces)
                    {
                        foreach (var relationship in trace.Relationships)
                        {
                            // Relationships with any other Order are neither changed nor saved.
                            if (relationship.Order == 0)
                            {
                                // The marker is searched with an ordinal comparison.
                                var dynIndex = relationship.ChildSource.IndexOf(CacheId.ConfigurationParameter_DynamicTime,
                                                                                StringComparison.Ordinal);
                                if (dynIndex >= 0)
                                {
                                    // Remove with one argument truncates everything from the
                                    // marker onward. Without this step, freezing again would
                                    // append a second time suffix instead of replacing the first.
                                    relationship.ChildSource = relationship.ChildSource.Remove(dynIndex);
                                }

                                // All three times are stored as UTC ticks after their markers. For
                                // example, source S becomes S + DynamicTime marker + now ticks +
                                // StartTime marker + start ticks + EndTime marker + end ticks.
                                relationship.ChildSource +=
                                    CacheId.ConfigurationParameter_DynamicTime + currentTime.Item1.ToUniversalTime().Ticks +
                                    CacheId.ConfigurationParameter_StartTime + currentTime.Item2.Start.ToUniversalTime().Ticks +
                                    CacheId.ConfigurationParameter_EndTime + currentTime.Item2.End.ToUniversalTime().Ticks;

                                modifiedRecords.Add(relationship);
                            }
                        }
                    }

                    // The plot is saved once after all relationships, even when no relationship
                    // had Order 0.
                    modifiedRecords.Add(plot);
                }
                else
                {
                    // The unfreezing path fills the deletion list in the same way as the unflagged
                    // case in the pin handler.
                    deletedRecords.Append(plot.PlotComponents.ToList<Record>());
                    deletedRecords.Add(plot);
                }
            });
            // Relationship edits and the plot go to the store together in a single transaction.
            store.Transaction(new List<Record>(), modifiedRecords, deletedRecords);
        }
        #endregion

        #region Memory management
        /// <summary>
        /// The command bindings are removed under the same time-service condition used to add them,
        /// before the base class is disposed.
        /// </summary>
        public override void Dispose()
        {
            if (UserTimeService.IsNotNull())
            {
                Normevex.Core.Client.UI.RemoveApplicationCommandBinding(NormevexCommands.FreezePlot,
                                                                        ExecuteFreezeTimePlotCommand);
            }
            Normevex.Core.Client.UI.RemoveApplicationCommandBinding(NormevexCommands.CheckPinPlot, ExecuteCheckPinPlotCommand);

            base.Dispose();
        }
        #endregion
    }
}
