/*
 * Keeps two bookmark lists for display: locations fetched with isPublic true go in QuickViewList
 * and those fetched with false go in BookmarkList, which is also offered ordered by
 * NewBookmarkName. Both lists are fetched on LoadData and again on every update event from the
 * bookmark service. Each fetch runs on its own task, and the finished collection is swapped in
 * through UI.Update.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class BookmarkManagerViewModel : ViewModel
    {
        private readonly IBookmarkManager bookmarkManager;
        private ObservableCollection<Location> quickViewList = new ObservableCollection<Location>();
        private ObservableCollection<Location> bookmarkList = new ObservableCollection<Location>();

        public BookmarkManagerViewModel(IBookmarkManager bookmarkService, IBookmarkManagerEvents bookmarkServiceEvents)
        {
            NameId = "BookmarkManager";
            bookmarkManager = bookmarkService;
            // Without an events source the lists are loaded only by LoadData and never refreshed.
            if (bookmarkServiceEvents != null)
                bookmarkServiceEvents.UpdatedEvent += BookmarkServiceEvents_UpdatedEvent;
        }

        /// <summary>
        /// The event's location list is ignored; both lists are fetched again from the manager.
        /// </summary>
        private void BookmarkServiceEvents_UpdatedEvent(IList<Location> obj)
        {
            UpdateBookmarkList();
            UpdateQuickViewList();
        }

        private void UpdateQuickViewList()
        {
            Task.Factory.StartAction(() =>
            {
                var quickViewList = GetBookmarks(true);

                UI.Update(() => QuickViewList = quickViewList);
            });
        }

        private void UpdateBookmarkList()
        {
            Task.Factory.StartAction(() =>
            {
                var bookmarkList = GetBookmarks(false);

                UI.Update(() => BookmarkList = bookmarkList);
            });
        }

        /// <summary>
        /// Builds a fresh collection on each call rather than filling the one currently bound.
        /// </summary>
        private ObservableCollection<Location> GetBookmarks(bool isPublic)
        {
            ObservableCollection<Location> bookmarkList = new ObservableCollection<Location>();
            bookmarkList.Append(bookmarkManager.GetBookmarks(isPublic));

            return bookmarkList;
        }
        /// <summary>
        /// Both the private list and the shared list load at start.
        /// </summary>
        protected override void LoadData()
        {
            UpdateBookmarkList();
            UpdateQuickViewList();
        }

        protected override void ClearData()
        {
            // Empties the collections in place, without raising property changes for QuickViewList
            // or BookmarkList.
            quickViewList.Clear();
            bookmarkList.Clear();
        }

        #region Properties

        public ObservableCollection<Location> QuickViewList
        {
            get { return quickViewList; }
            set { Set(ref quickViewList, value); }
        }

        public ObservableCollection<Location> BookmarkList
        {
            get { return bookmarkList; }
            set
            {
                // The sorted view is computed on each read, so it has to be notified whenever the
                // underlying list is replaced.
                if (Set(ref bookmarkList, value))
                {
                    Notify("SortedBookmarkList");
                }
            }
        }

        public IEnumerable<Location> SortedBookmarkList => bookmarkList.OrderBy(b => b.NewBookmarkName);

        #endregion
    }
}
