using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Setpoint.Core.Domain.CMS;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Bookmarks without AF, through the BookmarkManager as CMSModule creates it over the
    /// configuration and application stores: saved bookmark locations are listed (all, by asset,
    /// public or private), renamed, published and deleted, and listed by name for Select Bookmark.
    /// Creating one from the plots on screen (Bookmark.Create) copies Trace records, which hold WPF
    /// brushes and do not load under Mono, so the one made here has no plot.
    /// </summary>
    public class BookmarkTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-bookmark-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;

        public BookmarkTests()
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            builder.Register(c => new RepositoryServiceEvents()).As<IRepositoryServiceEvents>().SingleInstance();
            builder.Register(c => new MemoryRepositoryService(() => c.Resolve<IRepositoryServiceEvents>())).As<IRepositoryService>().SingleInstance();
            foreach (var store in new[] { Stores.Configuration, Stores.Application, Stores.AssetClassificationAttribute })
            {
                builder.Register(c => new Store(new SimpleFactory<IRepositoryService>(c.Resolve<IRepositoryService>(), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()),
                        c.Resolve<IRepositoryServiceEvents>(), store, folder, new List<Record> { new Location() }))
                    .Keyed<IStore>(store).As<IStore>().SingleInstance();
            }

            container = builder.Build();
            container.Resolve<IEnumerable<IStore>>().Each(s => ((Store)s).Start());
        }

        public void Dispose()
        {
            All.AllStores = null;
            container.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SavedBookmarksAreListedRenamedPublishedAndDeleted()
        {
            var configuration = container.ResolveKeyed<IStore>(Stores.Configuration);
            var application = container.ResolveKeyed<IStore>(Stores.Application);
            var manager = new BookmarkManager(null, null, configuration, application, null, null, null);
            IList<Location> updated = null;
            manager.UpdatedEvent += locations => updated = locations;
            var assetId = Guid.NewGuid();
            var bookmark = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(assetId), UserName = "Before overhaul", IsBookmarkLocation = true };
            var other = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), UserName = "Pump 2", IsBookmarkLocation = true };

            manager.CreateBookmark(new List<Record> { bookmark, other, new Location { Id = Guid.NewGuid(), UserName = "Pump 1" } });
            Assert.Equal(2, updated.Count);
            Assert.Equal(new[] { "Before overhaul", "Pump 2" }, manager.GetBookmarks().Select(b => b.UserName).OrderBy(n => n));
            var saved = Assert.Single(manager.GetBookmarks(new Location { AssetId = new Guid<IAsset>(assetId) }));

            manager.RenameBookmark(saved, "After overhaul");
            manager.PublishBookmark(saved);
            var published = Assert.Single(manager.GetBookmarks(true));
            Assert.Equal("After overhaul", published.UserName);
            Assert.Equal("Pump 2", Assert.Single(manager.GetBookmarks(false)).UserName);

            Assert.True(manager.DeleteBookmark(published));
            Assert.Equal("Pump 2", Assert.Single(manager.GetBookmarks()).UserName);
        }

        /// <summary>
        /// Select Bookmark's list (the active BookmarkManagerViewModel, as DisplayApplication
        /// starts it over the started manager) holds the saved bookmarks, and one that Add Bookmark
        /// writes while it is shown: BookmarkViewModel.CreateBookmark adds the records that
        /// Bookmark.Create makes of the edited location to the configuration store itself, with the
        /// locations selected in the navigator's store (the client's locations store, with the
        /// stores put into All.AllStores as the application module puts them).
        /// </summary>
        [Fact]
        public void SelectBookmarkListsSavedAndAddedBookmarksByName()
        {
            var configuration = container.ResolveKeyed<IStore>(Stores.Configuration);
            var manager = new BookmarkManager(null, null, configuration, container.ResolveKeyed<IStore>(Stores.Application), null, null, null);
            manager.Start();
            manager.CreateBookmark(new List<Record> { Named("Pump 2") });
            var bookmarks = new BookmarkManagerViewModel(manager, manager);

            bookmarks.Active = true;
            Assert.True(SpinWait.SpinUntil(() => bookmarks.SortedBookmarkList.Any(), TimeSpan.FromSeconds(10)));
            All.AllStores = container.Resolve<IEnumerable<IStore>>().ToDictionary(s => s.StoreType);
            container.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute).Add(new Location { Id = Guid.NewGuid(), Name = "Motor DE", IsSelected = true });
            var edit = container.ResolveKeyed<IStore>(Stores.Application);
            edit.Add(new Location { Id = Guid.NewGuid(), Name = "Compressor" });
            var records = new Bookmark(edit.All(new Location()).Single()).Create("Before overhaul", string.Empty);
            configuration.BeginTransaction(s => s.AddMany(records));
            Assert.True(SpinWait.SpinUntil(() => bookmarks.SortedBookmarkList.Count() == 2, TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "Before overhaul", "Pump 2" }, bookmarks.SortedBookmarkList.Select(b => b.UserName));
            Assert.Equal("Motor DE", records.OfType<Location>().Single(l => !l.IsBookmarkLocation).Name);
        }

        /// <summary>
        /// A link in a new bookmark to a selected location takes the provider's full path less its
        /// server and database alias.
        /// </summary>
        [Fact]
        public void BookmarkLinksSkipServerAndDatabaseAlias()
        {
            var provider = new Mock<IAttributeProvider>();
            provider.Setup(p => p.GetPath(It.Ref<Guid<IAsset>>.IsAny, It.Ref<Guid<IAsset>>.IsAny)).Returns(@"\\PISRV\Plant\Area\Pump");
            Normevex.Core.Domain.CMS.Container.Provider = provider.Object;
            All.AllStores = container.Resolve<IEnumerable<IStore>>().ToDictionary(s => s.StoreType);
            container.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute).Add(new Location { Id = Guid.NewGuid(), Name = "Pump", IsSelected = true });
            var edit = container.ResolveKeyed<IStore>(Stores.Application);
            edit.Add(new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), Name = "Area" });
            try
            {
                var records = new Bookmark(edit.All(new Location()).Single(l => l.Name == "Area")).Create("Pump", string.Empty);
                Assert.Equal(@"cms:\Area\Pump", records.OfType<Normevex.Core.Domain.Relationship>().Single().ChildSource);
            }
            finally
            {
                Normevex.Core.Domain.CMS.Container.Provider = null;
            }
        }

        /// <summary>
        /// A bookmark location as Bookmark.Create makes it.
        /// </summary>
        private static Location Named(string name)
        {
            var id = Guid.NewGuid();
            return new Location { Id = id, BookmarkId = id, UserName = name, NewBookmarkName = name, IsBookmarkLocation = true };
        }
    }
}
