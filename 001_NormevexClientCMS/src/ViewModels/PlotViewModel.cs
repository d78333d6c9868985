/*
 * Wraps one Plot for the view. When the view passes in its loaded element through
 * PlotLoadedCommand, PlotUi stores it, rebuilds the context-menu commands from the overridable
 * GetContextMenuCommands and notifies bindings. Reading ContextMenuCommands also builds them
 * lazily.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.ViewModels
{
    public class PlotViewModel : ViewModel<Plot>
    {
        private FrameworkElement plotUi;
        private IList<ICommand> contextMenuCommands;
        private ICommand plotLoadedCommand;

        public PlotViewModel(Plot plot, IStore editStore, ITimeService userTimeService) : base("PlotContext", plot, editStore)
        {
            UserTimeService = userTimeService;
            // Registers a handler that accepts every change, once for each distinct item type
            // found in the plot.
            foreach (var itemType in Plot.GetItems().Select(r => r.GetType()).Distinct())
            {
                RegisterChangeHandler(itemType, (a, b) => true);
            }
        }

        public ITimeService UserTimeService { get; }

        protected FrameworkElement PlotUi
        {
            get => plotUi;
            set
            {
                // Rebuilds only when the element actually changes and is non-null, so setting
                // PlotUi to null keeps the old commands.
                if (Set(ref plotUi, value) && value != null)
                {
                    InitializeContextMenuCommands();
                    Change(nameof(ContextMenuCommands));
                }
            }
        }

        public Plot Plot => Query as Plot;

        public IEnumerable<ICommand> ContextMenuCommands
        {
            get
            {
                // An empty list counts as unbuilt. With the base hook, which returns nothing,
                // every read therefore rebuilds the list.
                if (contextMenuCommands == null || !contextMenuCommands.Any())
                {
                    InitializeContextMenuCommands();
                }

                return contextMenuCommands;
            }
        }

        protected void InitializeContextMenuCommands()
        {
            contextMenuCommands?.Clear();
            contextMenuCommands = new List<ICommand>(GetContextMenuCommands(Plot));
        }

        protected virtual IEnumerable<ICommand> GetContextMenuCommands(Plot plot)
        {
            return Enumerable.Empty<ICommand>();
        }

        public ICommand PlotLoadedCommand
        {
            get
            {
                if (plotLoadedCommand == null)
                {
                    // Assigned through the property setter so that Set raises a change
                    // notification. The command runs only for a non-null element.
                    PlotLoadedCommand = new DelegateCommand<FrameworkElement>(e => e != null, (e) => PlotUi = e);
                }

                return plotLoadedCommand;
            }
            set => Set(ref plotLoadedCommand, value);
        }
    }
}
