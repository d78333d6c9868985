using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core;

namespace Normevex.Client.CMS.ViewModels
{
    public class StateFilterOption : Record
    {
        /// <summary>
        /// A fixed id keeps the None entry recognizable and distinct from the loaded options, which
        /// get fresh ids.
        /// </summary>
        private static readonly Guid NoneId = new Guid("7f9e9dbd-dfbc-4b8a-a2a7-fe1a13bbab12");
        /// <summary>
        /// Shared sentinel meaning "no filter"; IsFiltering compares against this instance.
        /// </summary>
        public static readonly StateFilterOption None = new StateFilterOption {Id = NoneId, StateName = string.Empty};

        public string StateName { get; set; }

        public override T Clone<T>()
        {
            return (T) (Record) new StateFilterOption
            {
                Id = Id,
                StateName = StateName
            };
        }
    }

    /// <summary>
    /// Offers a filter over every state name known for any machine, with None always listed first.
    /// </summary>
    public sealed class StateFilterViewModel : ViewModel, IDisposable
    {
        private readonly IGeneralPreferenceViewModel generalPreferenceViewModel;
        private readonly IProvider provider;
        private readonly IProviderEvents providerEvents;
        private StateFilterOption selectedStateFilterOption = StateFilterOption.None;

        public StateFilterViewModel(IGeneralPreferenceViewModel generalPreferenceViewModel, IProvider provider, IProviderEvents providerEvents)
        {
            NameId = "StateFilter";
            this.generalPreferenceViewModel = generalPreferenceViewModel;
            this.provider = provider;
            this.providerEvents = providerEvents;
            Items = new ObservableCollection<Record>();
            providerEvents.DatabaseInitializedEvent += OnDatabaseInitialized;
        }

        public void Dispose()
        {
            providerEvents.DatabaseInitializedEvent -= OnDatabaseInitialized;
        }

        private void OnDatabaseInitialized()
        {
            LoadData();
        }

        /// <summary>
        /// The general preference view model the State box writes; the State Based toggle binds to
        /// its global preference.
        /// </summary>
        public IGeneralPreferenceViewModel GeneralPreferences => generalPreferenceViewModel;

        public bool IsFilteringPossible => Items.Any();

        /// <summary>
        /// A selection only counts while options exist, so clearing the items ends filtering even
        /// before the selection is reset.
        /// </summary>
        public bool IsFiltering => IsFilteringPossible && selectedStateFilterOption != StateFilterOption.None;

        /// <summary>
        /// None leads the list; loaded options follow sorted by state name.
        /// </summary>
        public IEnumerable<StateFilterOption> AvailableStateFilters => StateFilterOption.None.ToEnumerable()
            .Concat(Items.OfType<StateFilterOption>().OrderBy(s => s.StateName));

        public StateFilterOption SelectedStateFilterOption
        {
            get => selectedStateFilterOption;
            set
            {
                // Null is mapped to None, so the selection is never null and StateName can be read
                // safely below.
                if (Set(ref selectedStateFilterOption, value ?? StateFilterOption.None, "SelectedStateFilterOption"))
                {
                    Notify(nameof(IsFiltering));
                }
                // Written to the global preference on every set, even when the value is unchanged,
                // so None stores an empty name.
                generalPreferenceViewModel.GlobalPreference.SelectedStateFilter = selectedStateFilterOption.StateName;
            }
        }

        /// <summary>
        /// Rebuilds from scratch; with no machines the list stays empty and filtering becomes
        /// impossible.
        /// </summary>
        protected override void LoadData()
        {
            ClearData();
            var allMachine = provider.GetMachineLocations();
            if (allMachine.IsNullOrEmpty()) return;
            // A state name shared by several machines appears only once, each entry with a new id
            // per load.
            allMachine.SelectMany(m => provider.GetStateNamesForMachine(m)).Distinct()
                .Each(s =>
                {
                    Items.Add(new StateFilterOption {Id = Guid.NewGuid(), StateName = s});
                });
            Notify(nameof(AvailableStateFilters));
            Notify(nameof(IsFilteringPossible));
        }

        protected override void ClearData()
        {
            Items.Clear();
            Notify(nameof(AvailableStateFilters));
            Notify(nameof(IsFilteringPossible));
            // Any earlier selection refers to options that were just removed, so it is reset to
            // None.
            SelectedStateFilterOption = StateFilterOption.None;
        }
    }
}
