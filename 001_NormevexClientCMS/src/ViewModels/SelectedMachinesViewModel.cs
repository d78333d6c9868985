/*
 * Keeps a flag and an error message in line with how many distinct machines the current selection
 * covers. The handler runs when the selected asset navigator's items change and when the database
 * is initialized. It takes the selected Location items and resolves each through the provider to
 * its machine. It then drops unresolved points and duplicates, and turns the resulting count into
 * ShowSecondMachineStatesPlot (two or more) and Error (more than two).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class SelectedMachinesViewModel : ViewModel<Location>
    {
        public const string NameConst = "SelectedMachines";
        private readonly IProvider provider;
        private readonly IProviderEvents eventsProvider;
        private readonly SelectedAssetNavigatorViewModel selectedAssetsViewModel;
        private bool showSecondMachineStatesPlot;
        public bool ShowSecondMachineStatesPlot
        {
            get => showSecondMachineStatesPlot;
            set => Set(ref showSecondMachineStatesPlot, value);
        }

        private string error;

        public string Error
        {
            get => error;
            set => Set(ref error, value);
        }

        public SelectedMachinesViewModel(SelectedAssetNavigatorViewModel selectedAssetsViewModel, IProvider provider, IProviderEvents eventsProvider, IStore locationStore) : base(NameConst, locationStore, false, false)
        {
            this.selectedAssetsViewModel = selectedAssetsViewModel;
            this.selectedAssetsViewModel.ItemsChanged += SelectedPointsChanged;
            this.provider = provider;
            this.eventsProvider = eventsProvider;
            this.eventsProvider.DatabaseInitializedEvent += EventsProvider_OnDatabaseInitializedEvent;
        }

        private void EventsProvider_OnDatabaseInitializedEvent()
        {
            // Reuses the selection handler with a null sender, so the flag and error are worked
            // out again against the newly initialized data.
            SelectedPointsChanged(null, EventArgs.Empty);
        }

        private void SelectedPointsChanged(object sender, EventArgs e)
        {
            try
            {
                var selectedPoints = selectedAssetsViewModel.Items.OfType<Location>().ToList();
                var selectedMachines = GetSelectedMachines(selectedPoints);
                // Example: three selected points on two distinct machines give a count of 2, so
                // the second plot is shown and Error is empty. Three distinct machines show the
                // plot and also set the error text.
                var showMachineStates = selectedMachines.Count >= 2;
                // Assigns only on a real change, so an unchanged result does not go through the
                // setter again.
                if (showMachineStates != ShowSecondMachineStatesPlot)
                {
                    ShowSecondMachineStatesPlot = showMachineStates;
                }
                Error = selectedMachines.Count > 2 ? Setpoint.Core.Strings.ErrorMessageCannotShowMoreStates : string.Empty;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so ShowSecondMachineStatesPlot and Error keep
                // their previous values.
                ex.Log("Could not determine selected machines elements");
            }
        }

        /// <summary>
        /// Points with no machine are logged at debug level and left out. Distinct collapses
        /// several points that resolve to the same machine, using the Location type's equality.
        /// </summary>
        private IList<Location> GetSelectedMachines(IList<Location> selectedPoints)
        {
            return selectedPoints
                .Select(point =>
                {
                    var machine = provider.FindMachine(point.AssetId);
                    if (machine == null)
                    {
                        Core.Log.AtDebug($"found no stateful machine for {point}");
                    }
                    return machine;
                })
                .Where(m => m != null)
                .Distinct()
                .ToList();
        }
    }
}
