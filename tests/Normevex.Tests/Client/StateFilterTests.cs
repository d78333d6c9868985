using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// The machine-state filter: once a database is opened the options are the distinct state
    /// names of every machine ("AllStateNames", ';'-separated), None first and the rest sorted.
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
    }
}
