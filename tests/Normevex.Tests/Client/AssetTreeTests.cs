using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// The navigator's asset tree (TreeHierarchyViewModel) over the locations of the connected
    /// database: the node a new location selects and the bookmark selections and updates it takes.
    /// </summary>
    public class AssetTreeTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-assettree-" + Guid.NewGuid().ToString("N"));
        private readonly Store locations;
        private readonly Store edit;
        private readonly Mock<IProvider> provider = new Mock<IProvider>();
        private readonly Mock<IBookmarkManager> bookmarks = new Mock<IBookmarkManager>();

        public AssetTreeTests()
        {
            Directory.CreateDirectory(folder);
            Store NewStore(Stores key)
            {
                var events = new RepositoryServiceEvents();
                var store = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, key, folder, new List<Record> { new Location() });
                store.Start();
                return store;
            }

            // The locations the tree shows and the one location the client edits, in stores of
            // their own as CMSModule gives them.
            locations = NewStore(Stores.Intermediate);
            edit = NewStore(Stores.Application);
            provider.Setup(p => p.GetAttributes(It.Ref<Guid<IAsset>>.IsAny, It.IsAny<bool>(), It.IsAny<string>())).Returns(new List<AssetAttribute>());
            bookmarks.As<IBookmarkManagerEvents>();
            bookmarks.Setup(b => b.GetBookmarks(It.IsAny<bool>())).Returns(new List<Location>());
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private Location Add(string name, NormevexAFElementType type, Location parent)
        {
            var location = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), ParentId = parent?.AssetId ?? Guid<IAsset>.Empty, Name = name, AssetType = type, Database = "Plant" };
            locations.Add(location);
            return location;
        }

        /// <summary>
        /// The tree as the client creates it, for the "Plant" database; it loads its locations on
        /// the calling thread.
        /// </summary>
        private TreeHierarchyViewModel Tree()
        {
            return new TreeHierarchyViewModel(edit, locations, new Mock<IStore>().Object, new AssetAttributesViewModel(provider.Object, locations), "Tree",
                provider.Object, new Mock<IProviderEvents>().Object, bookmarks.Object, bookmarks.As<IBookmarkManagerEvents>().Object) { ConnectedDatabase = "Plant", UseAsyncQuery = false };
        }

        [Fact]
        public void ANewLocationSelectsItsNodeAndExpandsTheFoldersAboveIt()
        {
            // Two areas of units, each unit holding a pump with a point: the tree shows the areas
            // and their units, all closed but the database.
            var plant = Add("Plant", NormevexAFElementType.Database, null);
            Location unit = null;
            foreach (var area in new[] { "Area A", "Area B" }.Select(name => Add(name, NormevexAFElementType.Folder, plant)))
            {
                unit = Add("Unit " + area.Name, NormevexAFElementType.Folder, area);
                Add("Point", NormevexAFElementType.Point, Add("Pump " + area.Name, NormevexAFElementType.Machine, unit));
            }

            var tree = Tree();
            tree.OrderBy = r => ((Location)r).Name;
            tree.Active = true;
            var areas = tree.AssetsTree.Single().ChildTreeLocations;
            Assert.Equal(new[] { ("Area A", false), ("Area B", false) }, areas.Select(a => (a.Name, a.IsExpanded)));

            tree.SetNewLocation(unit);

            Assert.Equal("Unit Area B", tree.SelectedItem.Name);
            Assert.Same(tree.SelectedItem, areas[1].ChildTreeLocations.Single());
            Assert.Equal(new[] { ("Area A", false), ("Area B", true) }, areas.Select(a => (a.Name, a.IsExpanded)));
        }

        [Fact]
        public void ABookmarkSelectionBeforeAnyTreeIsLoadedChangesNothing()
        {
            var tree = Tree();
            var raised = false;
            tree.LocationSelectionsChanged += (s, e) => raised = true;

            bookmarks.As<IBookmarkManagerEvents>().Raise(b => b.LocationSelectionChangedEvent += null, (IList<Location>)new List<Location> { new Location { Name = "Pump" } });

            Assert.False(raised);
        }

        [Fact]
        public void ABookmarkUpdateWithNoNodeSelectedLeavesTheQuickViewsEmpty()
        {
            var tree = Tree();
            bookmarks.Setup(b => b.GetBookmarks(true)).Returns(new List<Location> { new Location { Name = "Pump", Path = "Plant\\Pump" } });

            bookmarks.As<IBookmarkManagerEvents>().Raise(b => b.UpdatedEvent += null, (IList<Location>)new List<Location>());

            Assert.Empty(tree.QuickViews);
        }
    }
}
