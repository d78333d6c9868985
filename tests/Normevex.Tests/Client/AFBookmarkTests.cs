using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Bookmarks with AF, through the AF bookmark manager as AFDataModule creates it over the AF
    /// provider: a bookmark and the plot saved with it are kept in the AF database, listed (all,
    /// by asset, public or private), renamed and published there, and deleted; with no database
    /// open nothing is listed or deleted.
    /// </summary>
    public class AFBookmarkTests
    {
        [Fact]
        public void BookmarksAreKeptListedChangedAndDeletedInTheAFDatabase()
        {
            var database = new PISystems()["nvx-bookmarks"].Databases.Add("Plant " + Guid.NewGuid().ToString("N"));
            var provider = new Mock<IAFProvider>();
            provider.Setup(p => p.GetServerAndDatabase()).Returns(Tuple.Create<object, object>(database.PISystem, database));
            var manager = new AFBookmarkManager(provider.Object, null);
            IList<Location> updated = null;
            manager.UpdatedEvent += locations => updated = locations;
            var assetId = new Guid<IAsset>(Guid.NewGuid());
            var bookmark = new Location { Id = Guid.NewGuid(), AssetId = assetId, UserName = "Before overhaul", IsBookmarkLocation = true };
            bookmark.BookmarkId = bookmark.Id;
            var plot = new Plot { Id = Guid.NewGuid(), AssetId = assetId, LocationId = bookmark.Id, Title = "Pump 1 trend" };

            manager.CreateBookmark(new List<Record> { bookmark, plot });

            Assert.Equal(bookmark.BookmarkId, Assert.Single(updated).BookmarkId);
            Assert.Equal("Before overhaul", Assert.Single(manager.GetBookmarks(new Location { AssetId = assetId })).UserName);
            Assert.Equal("Pump 1 trend", manager.GetBookmarkRecords(bookmark).OfType<Plot>().Single().Title);
            manager.RenameBookmark(bookmark, "After overhaul");
            manager.PublishBookmark(bookmark);
            Assert.Empty(manager.GetBookmarks(false));
            Assert.Equal("After overhaul", Assert.Single(manager.GetBookmarks(true)).UserName);
            Assert.Single(database.Elements[AFBookmarkManager.BookmarksElementName].Elements);

            Assert.True(manager.DeleteBookmark(bookmark));
            Assert.Empty(manager.GetBookmarks());
            Assert.False(manager.DeleteBookmark(bookmark));
        }

        [Fact]
        public void WithNoDatabaseNothingIsListedOrDeleted()
        {
            var manager = new AFBookmarkManager(new Mock<IAFProvider>().Object, null);

            Assert.Empty(manager.GetBookmarks());
            Assert.Empty(manager.GetBookmarkRecords(new Location { BookmarkId = Guid.NewGuid() }));
            Assert.False(manager.DeleteBookmark(new Location { BookmarkId = Guid.NewGuid() }));
            Assert.False(manager.CanCreateBookmarks());
        }
    }
}
