/*
 * Shows one plot in a separate full-screen window by working through the store. The command
 * deep-clones the chosen plot under new ids and marks the clone as full screen. In one transaction
 * it inserts the clone and deletes any earlier full-screen plots. When a single plot view model is
 * then added to the plugin's plot context during full-screen mode, the handler closes the open
 * window, selects the new plot, attaches it to the context view model and opens a window placed
 * like the last one. Closing a window clears the selection and, unless the close is part of that
 * replacement, deletes every full-screen plot.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels
{
    public class FullScreenPlotViewModel : PageViewModel
    {
        private readonly AnalysisPlotsContextViewModel plotsContextViewModel;

        private bool isFullScreen;
        private PlotViewModel selected;
        /// <summary>
        /// Last window shown; its placement is copied to the next one, and it is reset to null only
        /// on a real close.
        /// </summary>
        private Window activeWindow;

        /// <summary>
        /// True only while OnFullScreenPlotAdded closes the old window, so that ClearFullScreen
        /// leaves store records, the attached plot and activeWindow in place.
        /// </summary>
        private volatile bool recreatingWindow;

        public FullScreenPlotViewModel(AnalysisPlotsContextViewModel plotsContextViewModel, Plugin plugin, IStore store, IProvider provider,
            TreeHierarchyViewModel treeHierarchyViewModel, IDataStore dataStore, string nameId)
            : base(plugin, PlotTypesExtensions.AnalysisPlotTypes, store, null, provider, treeHierarchyViewModel, dataStore, nameId)
        {
            this.plotsContextViewModel = plotsContextViewModel;

            // The plot view model is taken from the control's Content, falling back to its
            // DataContext; ExecuteFullScreen ignores anything else.
            FullScreen = new DelegateCommand<ContentControl>(item => true, item => ExecuteFullScreen(item?.Content as PlotViewModel ?? item?.DataContext));
            ExitFullScreen = new ParameterlessDelegateCommand(ExecuteExitFullScreen);

            UI.AddApplicationCommandBinding(CmsCommands.FullScreen, (_, args) => ExecuteFullScreen(args));

            Plugin.PlotContext.CollectionChanged += OnFullScreenPlotAdded;
        }

        public ICommand FullScreen { get; set; }
        public ICommand ExitFullScreen { get; set; }

        public bool IsFullScreen { get { return isFullScreen; } set { Set(ref isFullScreen, value, "IsFullScreen"); } }

        public PlotViewModel Selected
        {
            get
            {
                return selected;
            }
            set
            {
                var prevPlot = selected?.Plot;
                // Only when Set reports a change, the previously selected plot and all its
                // components are deleted from the store, including when the selection becomes
                // null.
                if (Set(ref selected, value, "Selected") && prevPlot != null)
                {
                    Store.DeleteMany(prevPlot.ToEnumerable().Concat(prevPlot.PlotComponents));
                }
            }
        }

        private static Window MainWindow
        {
            get { return UI.MainControl as Window; }
        }

        protected override bool PlotIsRelevant(Plot plot)
        {
            // This page shows only plots flagged as full screen.
            return base.PlotIsRelevant(plot) && plot.IsFullScreen;
        }

        private void ExecuteFullScreen(object args)
        {
            var selectedPlotViewModel = args as PlotViewModel;
            // The main window's DataContext is needed later to create the full-screen window, so
            // nothing is cloned without it.
            if (selectedPlotViewModel == null || MainWindow.DataContext == null)
            {
                return;
            }

            var clonedPlot = DeepClone(selectedPlotViewModel.Plot);
            clonedPlot.IsFullScreen = true;
            // The clone is pinned unless it is frozen.
            clonedPlot.IsPinned = !clonedPlot.IsFrozen;
            var newPlotRecords = clonedPlot.PlotComponents.ConcatUnlessNull(clonedPlot);

            var fullScreenPlots = Store.All(new Plot()).Where(p => p.IsFullScreen).ToList();
            var fullScreenPlotRecords = fullScreenPlots.Concat(fullScreenPlots.SelectMany(p => p.PlotComponents)).ToList();
            // The insertion of the clone and the deletion of the previous full-screen plots and
            // their components happen in a single transaction.
            Store.Transaction(newPlotRecords, new List<Record>(), fullScreenPlotRecords, false);

            UI.Update(() => IsFullScreen = true);
        }

        private void OnFullScreenPlotAdded(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions matter, and only once full-screen mode is on.
            if (e.Action != NotifyCollectionChangedAction.Add || !IsFullScreen)
            {
                return;
            }

            var newPlotViewModels = e.NewItems.OfType<PlotViewModel>().ToList();
            // Exactly one new plot view model is expected; zero or several abort without opening a
            // window.
            if (newPlotViewModels.Count != 1)
            {
                Log.AtError("Got " + newPlotViewModels.Count + " new instances of PlotViewModel, but should be exactly 1! " +
                    "Aborting fullscreen operation.");
                return;
            }

            var newPlotViewModel = newPlotViewModels.Single();

            plotsContextViewModel.AttachedPlot = newPlotViewModel.Plot;

            // Brackets the close so a ClearFullScreen raised by the old window during this call
            // skips its cleanup.
            recreatingWindow = true;
            UI.CloseDialog<IFullScreenPlotWindow>();
            recreatingWindow = false;

            // Through the Selected setter, any plot that is still selected is deleted from the
            // store.
            UI.Update(() => Selected = newPlotViewModel);

            // The new window gets the main window's DataContext.
            var window = UI.GetShowWindow<IFullScreenPlotWindow>(MainWindow.DataContext) as Window;

            if (window == null)
            {
                Log.AtError("Could not create full screen window"); 
                return;
            }
            
            // Copies position, size and state from the previous window when one exists; the first
            // window keeps its default placement.
            window.Loaded += (a, b) =>
            {
                if (activeWindow == null)
                {
                    return;
                }

                window.Left = activeWindow.Left;
                window.Top = activeWindow.Top;
                window.Width = activeWindow.Width;
                window.Height = activeWindow.Height;
                window.WindowState = activeWindow.WindowState;
            };
            // Closing the window in any way, including ExitFullScreen, leads to ClearFullScreen.
            window.Closed += ClearFullScreen;
            window.Show();
            activeWindow = window;
        }

        private void ClearFullScreen(object sender, EventArgs e)
        {
            UI.Update(() =>
            {
                Selected = null;
                IsFullScreen = false;
            });

            if (!recreatingWindow)
            {
                plotsContextViewModel.AttachedPlot = null;

                // Deletes every full-screen plot in the store, not only the one that was shown,
                // along with their components.
                var previousFullScreenPlots = Store.All(new Plot()).Where(p => p.IsFullScreen).ToList();
                Store.DeleteMany(previousFullScreenPlots.Concat(previousFullScreenPlots.SelectMany(p => p.PlotComponents)));
                activeWindow = null;
            }
        }

        private void ExecuteExitFullScreen()
        {
            activeWindow?.Close();
        }

        private static Plot DeepClone(Plot origPlot)
        {
            // The plot's branch is fetched from its own store, and ReassignIds runs over the whole
            // branch before any collection is rebuilt.
            var recordsToClone = origPlot.Store.RetrieveBranch(origPlot).ToList();
            Record.ReassignIds(recordsToClone, recordsToClone);

            // Single throws when the branch holds zero or several plots.
            var clonedPlot = recordsToClone.OfType<Plot>().Single();
            clonedPlot.Containers = new ObservableCollection<Container>(recordsToClone.OfType<Container>());
            // Components are every record in the branch except the plot itself.
            clonedPlot.PlotComponents = new ObservableCollection<Record>(recordsToClone.Except(clonedPlot.ToEnumerable()));
            foreach (var container in clonedPlot.ContainerPlotComponents)
            {
                // Each container's traces and each trace's relationships are rebuilt from the
                // cloned records by matching ParentId against the cloned ids.
                container.Traces = new ManualObservableCollection<Trace>(clonedPlot.Traces.Where(t => t.ParentId == container.Id));
                foreach (var trace in container.Traces)
                {
                    trace.Relationships = new List<Relationship>(clonedPlot.Relationships.Where(r => r.ParentId == trace.Id));
                }
            }

            return clonedPlot;
        }

        protected override void OnDeleted(IEnumerable<Record> deleted)
        {
            // Deleted records are passed straight to Delete.
            Delete(deleted);
        }
    }
}
