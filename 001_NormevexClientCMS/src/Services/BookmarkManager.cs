namespace Normevex.Client.CMS.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Core.Domain.CMS;
    using Core.Extensions;
    using Core.Interfaces;
    using Core.Model;
    using CoreDisplay.Interfaces;
    using Setpoint.Core.Domain.CMS;

    /// <summary>
    /// Creates, lists and applies bookmarks. With AF loaded the AF bookmark manager does the work;
    /// otherwise the bookmarks are kept as bookmark locations in the configuration store.
    /// </summary>
    public class BookmarkManager : IBookmarkManager, IBookmarkManagerEvents, IClientService
    {
        #region Fields

        private readonly ITimeService plotTime;
        private readonly IStore configurationStore;
        private readonly IStore applicationStore;
        private readonly IBookmarkManager afBookmarks;
        private readonly IBookmarkManagerEvents afBookmarkEvents;

        #endregion

        #region Constructors and Destructors

        public BookmarkManager(IProvider provider, ITimeService plotTime, IStore configurationStore, IStore applicationStore, IStore intermediateStore,
            IBookmarkManager afBookmarks, IBookmarkManagerEvents afBookmarkEvents)
        {
            this.plotTime = plotTime;
            this.configurationStore = configurationStore;
            this.applicationStore = applicationStore;
            this.afBookmarks = afBookmarks;
            this.afBookmarkEvents = afBookmarkEvents;
        }

        #endregion

        #region Public Events

        public event Action<IList<Location>> UpdatedEvent;

        public event Action<IList<Location>> LocationSelectionChangedEvent;

        #endregion

        #region IClientService Members

        /// <summary>
        /// Passes on the AF bookmark events when AF is loaded; otherwise announces the bookmark
        /// locations added to the configuration store, where Add Bookmark (BookmarkViewModel)
        /// writes its records itself.
        /// </summary>
        public void Start()
        {
            if (afBookmarkEvents.IsNotNull())
            {
                afBookmarkEvents.UpdatedEvent += Updated;
                afBookmarkEvents.LocationSelectionChangedEvent += locations => LocationSelectionChangedEvent?.Invoke(locations);
            }
            else
            {
                configurationStore.Added += records =>
                {
                    var added = records.OfType<Location>().Where(loc => loc.IsBookmarkLocation).ToList();
                    if (added.Any())
                    {
                        Updated(added);
                    }
                };
            }
        }

        #endregion

        #region IBookmarkManagerEvents Members

        public void Updated(IList<Location> updatedBookmarks)
        {
            UpdatedEvent?.Invoke(updatedBookmarks);
        }

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        #endregion

        #region IBookmarkManager Members

        public string CreateBookmark(Location assetLoc, string bookmarkName)
        {
            if (afBookmarks.IsNotNull())
            {
                return afBookmarks.CreateBookmark(assetLoc, bookmarkName);
            }

            var time = plotTime.GetTime(CacheId.Empty);
            var records = new Bookmark(assetLoc).Create(bookmarkName, Location.BuildDefaultLocationArguments(time.Item2.Start, time.Item2.End, time.Item1));
            CreateBookmark(records);
            return bookmarkName;
        }

        public void CreateBookmark(IList<Record> bookmarkRecords)
        {
            if (afBookmarks.IsNotNull())
            {
                afBookmarks.CreateBookmark(bookmarkRecords);
                return;
            }

            configurationStore.Transaction(bookmarkRecords, new List<Record>(), new List<Record>());
            Updated(bookmarkRecords.OfType<Location>().Where(loc => loc.IsBookmarkLocation).ToList());
        }

        public bool DeleteBookmark(Location bookmarkLoc, bool triggerUpdate = true)
        {
            if (afBookmarks.IsNotNull())
            {
                return afBookmarks.DeleteBookmark(bookmarkLoc, triggerUpdate);
            }

            configurationStore.Transaction(new List<Record>(), new List<Record>(), configurationStore.RetrieveBranch(bookmarkLoc).ToList());
            if (triggerUpdate)
            {
                Updated(new List<Location> { bookmarkLoc });
            }

            return true;
        }

        public IList<Location> GetBookmarks()
        {
            return afBookmarks.IsNotNull()
                ? afBookmarks.GetBookmarks()
                : configurationStore.All(new Location()).Where(loc => loc.IsBookmarkLocation).ToList();
        }

        public IList<Location> GetBookmarks(bool isPublic)
        {
            return afBookmarks.IsNotNull()
                ? afBookmarks.GetBookmarks(isPublic)
                : GetBookmarks().Where(loc => loc.IsPublicBookmark == isPublic).ToList();
        }

        public IList<Location> GetBookmarks(Location assetLoc)
        {
            return afBookmarks.IsNotNull()
                ? afBookmarks.GetBookmarks(assetLoc)
                : GetBookmarks().Where(loc => loc.AssetId == assetLoc.AssetId).ToList();
        }

        public IList<Record> GetBookmarkRecords(Location bookmarkLoc)
        {
            return afBookmarks.IsNotNull()
                ? afBookmarks.GetBookmarkRecords(bookmarkLoc)
                : new Bookmark(bookmarkLoc).Retrieve();
        }

        public Location GetThisBookmark(Location bookmarkDefinition)
        {
            return afBookmarks.IsNotNull()
                ? afBookmarks.GetThisBookmark(bookmarkDefinition)
                : GetBookmarks().FirstOrDefault(loc => loc.BookmarkId == bookmarkDefinition.BookmarkId);
        }

        public void RenameBookmark(Location bookmarkLoc, string newBookmarkName)
        {
            if (afBookmarks.IsNotNull())
            {
                afBookmarks.RenameBookmark(bookmarkLoc, newBookmarkName);
                return;
            }

            bookmarkLoc.UserName = newBookmarkName;
            bookmarkLoc.NewBookmarkName = newBookmarkName;
            configurationStore.Update(bookmarkLoc);
            Updated(new List<Location> { bookmarkLoc });
        }

        public void PublishBookmark(Location bookmarkLoc)
        {
            if (afBookmarks.IsNotNull())
            {
                afBookmarks.PublishBookmark(bookmarkLoc);
                return;
            }

            bookmarkLoc.IsPublicBookmark = true;
            configurationStore.Update(bookmarkLoc);
            Updated(new List<Location> { bookmarkLoc });
        }

        /// <summary>
        /// Puts the plots saved with the bookmark into the application store.
        /// </summary>
        public void ProcessBookmark(Location previousContext, Location bookmarkLoc)
        {
            if (afBookmarks.IsNotNull())
            {
                afBookmarks.ProcessBookmark(previousContext, bookmarkLoc);
                return;
            }

            var records = GetBookmarkRecords(bookmarkLoc);
            if (records.Any())
            {
                applicationStore.Transaction(records, new List<Record>(), new List<Record>());
            }
        }

        /// <summary>
        /// The plots saved with the bookmark, put into the application store under the given root
        /// (as ProcessBookmark does) and read back as views; none for a missing bookmark.
        /// </summary>
        public List<PlotRecordView> RetrieveViews(Location bookmarkLoc, Location root)
        {
            if (bookmarkLoc == null)
            {
                return new List<PlotRecordView>();
            }

            ProcessBookmark(root, bookmarkLoc);
            var plotIds = GetBookmarkRecords(bookmarkLoc).OfType<Plot>().Select(p => p.Id).ToList();
            return applicationStore.All(new PlotRecordView()).Where(v => v.Plot != null && plotIds.Contains(v.Plot.Id)).ToList();
        }

        public bool CanPublishBookmarks()
        {
            return afBookmarks.IsNull() || afBookmarks.CanPublishBookmarks();
        }

        public bool CanCreateBookmarks()
        {
            return afBookmarks.IsNull() || afBookmarks.CanCreateBookmarks();
        }

        public bool CanDeleteBookmarks()
        {
            return afBookmarks.IsNull() || afBookmarks.CanDeleteBookmarks();
        }

        public bool CanUpdateBookmarks()
        {
            return afBookmarks.IsNull() || afBookmarks.CanUpdateBookmarks();
        }

        #endregion
    }
}
