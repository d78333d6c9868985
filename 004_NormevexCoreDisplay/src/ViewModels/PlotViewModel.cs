/*
 * Wraps a Plot for display and builds its context-menu commands lazily. A view executes
 * PlotLoadedCommand with its element, which stores it in PlotUi; a changed, non-null element
 * rebuilds the command list and raises change notification for ContextMenuCommands. The base
 * GetContextMenuCommands yields nothing, so a subclass override supplies the actual entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels
{
    public class PlotViewModel : ViewModel<Plot>
    {
        private FrameworkElement plotUi;
        private IList<ICommand> contextMenuCommands;
        private ICommand plotLoadedCommand;
        
        public PlotViewModel(Plot plot, IStore editStore, ITimeService userTimeService)
            : base("PlotContext", plot, editStore)
        {
            UserTimeService = userTimeService;

            // Record types are collected once, at construction, with Distinct so each type gets a
            // single handler that ignores its arguments and returns true.
            foreach (var type in Plot.GetItems().Select(r => r.GetType()).Distinct())
            {
                RegisterChangeHandler(type, (record, args) => true);
            }
        }

        public ITimeService UserTimeService { get; private set; }

        protected FrameworkElement PlotUi
        {
            get { return plotUi; }
            set
            {
                // The list is rebuilt only when Set returns true and the new element is non-null,
                // so assigning null keeps the existing commands.
                if (Set(ref plotUi, value, () => PlotUi) && value != null)
                {
                    InitializeContextMenuCommands();
                    Change(nameof(ContextMenuCommands));
                }
            }
        }

        public Plot Plot
        {
            // Yields null when Query is not a Plot.
            get { return Query as Plot; }
        }

        public IEnumerable<ICommand> ContextMenuCommands
        {
            get
            {
                // An empty list counts as uninitialized, so with no commands
                // GetContextMenuCommands is called again on every read.
                if (contextMenuCommands == null || !contextMenuCommands.Any())
                {
                    InitializeContextMenuCommands();
                }

                return contextMenuCommands;
            }
        }

        protected void InitializeContextMenuCommands()
        {
            if (contextMenuCommands != null)
            {
                // Clearing empties the old list in place, so a caller still holding the previously
                // returned list sees it become empty.
                contextMenuCommands.Clear();
            }

            contextMenuCommands = new List<ICommand>(GetContextMenuCommands(Plot));
        }

        protected virtual IEnumerable<ICommand> GetContextMenuCommands(Plot plot)
        {
            yield break;
        }

        public ICommand PlotLoadedCommand
        {
            get
            {
                if (plotLoadedCommand == null)
                {
                    // Created through the setter so the first creation raises change notification;
                    // its can-execute rejects a null element.
                    PlotLoadedCommand = new DelegateCommand<FrameworkElement>(e => e != null, e =>
                    {
                        PlotUi = e;
                    });
                }
                return plotLoadedCommand;
            }
            set
            {
                Set(ref plotLoadedCommand, value, () => PlotLoadedCommand);
            }
        }
    }
}
