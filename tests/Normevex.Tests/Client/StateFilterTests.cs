using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Setpoint.Core.Repository;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// The machine-state filter: once a database is opened the options are the distinct state
    /// names of every machine ("AllStateNames", ';'-separated), None first and the rest sorted; the
    /// state chosen is the one the trace converters keep, and the State Based toggle's edit is the
    /// one the state colouring reads.
    /// </summary>
    public class StateFilterTests
    {
        private delegate AssetAttribute AttributeLookup(in Guid<IAsset> assetId, string name);

        private delegate object ValueLookup(in Guid<IAsset> assetId, string name, DateTime timestamp, object uom, bool getRaw, IBufferedDataRetrieval dataSource);

        /// <summary>
        /// A provider whose machines carry the given state-name lists (null: no such attribute).
        /// </summary>
        private static Mock<IProvider> Provider(params string[] stateNames)
        {
            var names = stateNames.ToDictionary(_ => new Guid<IAsset>(Guid.NewGuid()), n => n);
            var provider = new Mock<IProvider>();
            provider.Setup(p => p.GetElements(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.Machine))
                .Returns(names.Keys.Select(id => new Location { AssetId = id }).ToList());
            provider.Setup(p => p.GetAttribute(It.Ref<Guid<IAsset>>.IsAny, "AllStateNames"))
                .Returns(new AttributeLookup((in Guid<IAsset> id, string n) => names[id] == null ? null : new AssetAttribute()));
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, "AllStateNames", It.IsAny<DateTime>(), It.IsAny<object>(), It.IsAny<bool>(), It.IsAny<IBufferedDataRetrieval>()))
                .Returns(new ValueLookup((in Guid<IAsset> id, string n, DateTime t, object u, bool r, IBufferedDataRetrieval d) => names[id]));
            return provider;
        }

        private static (StateFilterViewModel, Mock<IProviderEvents>) Create(Mock<IProvider> provider)
        {
            var preferences = new Mock<IGeneralPreferenceViewModel>();
            preferences.Setup(p => p.GlobalPreference).Returns(new GeneralPreference());
            var events = new Mock<IProviderEvents>();
            return (new StateFilterViewModel(preferences.Object, provider.Object, events.Object), events);
        }

        [Fact]
        public void OpeningADatabaseListsTheMachinesDistinctStateNames()
        {
            var (viewModel, events) = Create(Provider("Run;Off", "Trip;Run", null));

            events.Raise(e => e.DatabaseInitializedEvent += null);

            Assert.Equal(new[] { "", "Off", "Run", "Trip" }, viewModel.AvailableStateFilters.Select(s => s.StateName));
            Assert.True(viewModel.IsFilteringPossible);
        }

        [Fact]
        public void WithoutMachinesNoFilteringIsPossible()
        {
            var (viewModel, events) = Create(Provider());

            events.Raise(e => e.DatabaseInitializedEvent += null);

            Assert.Equal(new[] { "" }, viewModel.AvailableStateFilters.Select(s => s.StateName));
            Assert.False(viewModel.IsFilteringPossible);
        }

        [Fact]
        public void TheStateChosenIsTheOneTheStateFilterConverterKeeps()
        {
            // The UI store from the shipped preferences and the general preference view model over
            // it; the State box over that view model. The window binds the State Based toggle before
            // the application's start activates the view model, and reads it again when notified.
            var common = RepositoryService.CommonApplicationDataPath;
            RepositoryService.CommonApplicationDataPath = AppDomain.CurrentDomain.BaseDirectory;
            var events = new RepositoryServiceEvents();
            var store = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, Stores.Ui, string.Empty,
                PreferenceModule.SupportedPreferenceRecordTypes, "preferences.met");
            try
            {
                store.Start();
                All.AllStores = new Dictionary<Stores, IStore> { [Stores.Ui] = store };
                var preferences = new GeneralPreferenceViewModel(store);
                var viewModel = new StateFilterViewModel(preferences, Provider().Object, new Mock<IProviderEvents>().Object);
                var stateBased = preferences.GlobalPreference;
                preferences.PropertyChanged += (_, e) => stateBased = e.PropertyName == "GlobalPreference" ? preferences.GlobalPreference : stateBased;
                preferences.Active = true;
                Assert.True(SpinWait.SpinUntil(() => preferences.Items.Contains(stateBased), TimeSpan.FromSeconds(5)));

                viewModel.SelectedStateFilterOption = new StateFilterOption { Id = Guid.NewGuid(), StateName = "Run" };
                stateBased.IsStateBased = true;

                // The edits are saved on the store's own task.
                Assert.True(SpinWait.SpinUntil(() => GeneralPreference.GetGlobalPreference().IsStateFilterActive && GeneralPreference.GetGlobalPreference().IsStateBased, TimeSpan.FromSeconds(5)));
                var relationship = new Relationship { Id = Guid.NewGuid(), ChildId = Guid.NewGuid(), TypeId = DataReference.HasManyValues };
                var start = new DateTime(2026, 1, 1);
                var trace = new Trace
                {
                    MachineName = "Compressor",
                    Relationships = new List<Relationship> { relationship },
                    ActiveConverterSamples = new[] { "Run", "Off", "Run" }.Select((name, i) => new DataSample(start.AddMinutes(i), i) { State = new State(i, name, 0) }).ToList()
                };
                new StateFilterConverter().Convert(new List<TimeSeriesData> { new TimeSeriesData(relationship, new Range<DateTime>(start, start.AddHours(1)), start) }, trace, null, null);

                // The other state's sample gives way to a gap after the run before it.
                Assert.Equal(new[] { "Run", "Run", null, "Run" }, trace.ActiveConverterSamples.Select(sample => sample?.State.Name));
            }
            finally
            {
                All.AllStores = null;
                RepositoryService.CommonApplicationDataPath = common;
            }
        }

        [Fact]
        public void TheGeneralPreferenceReadsBackWithPeakHoldAndUpdatingTurnedOff()
        {
            // Auto All turns peak hold on; the user then turns it off and stops the updates.
            var preference = new GeneralPreference { Id = Guid.NewGuid(), AutoScaleBehavior = AutoScaleBehaviors.AutoAll };
            preference.UsePeakHold = false;
            preference.IsUpdating = false;

            // The record set form the preferences file and the stores' streams carry.
            var read = new List<GeneralPreference> { preference }.ToStream().ToObjects<GeneralPreference>().Single();

            Assert.Equal(AutoScaleBehaviors.AutoAll, read.AutoScaleBehavior);
            Assert.False(read.UsePeakHold);
            Assert.False(read.IsUpdating);
        }
    }
}
