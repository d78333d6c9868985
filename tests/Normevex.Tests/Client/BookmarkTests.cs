using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Normevex.Client.CMS.Services;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Bookmarks without AF, through the BookmarkManager as CMSModule creates it over the
    /// configuration and application stores: saved bookmark locations are listed (all, by asset,
    /// public or private), renamed, published and deleted. Creating one from the plots on screen
    /// (Bookmark.Create) copies Trace records, which hold WPF brushes and do not load under Mono.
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
            foreach (var store in new[] { Stores.Configuration, Stores.Application })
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
    }
}
