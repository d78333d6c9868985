/*
 * Declares bookmark handling over CMS locations: creating, listing, renaming, publishing, deleting
 * and processing bookmarks, with a permission check for each kind of change.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IBookmarkManager
    {
        string CreateBookmark(Location assetLoc, string bookmarkName);
        void CreateBookmark(IList<Core.Model.Record> bookmarkRecords);
        /// <summary>
        /// triggerUpdate defaults to true, so the update runs unless the caller passes false.
        /// </summary>
        bool DeleteBookmark(Location bookmarkLoc, bool triggerUpdate = true);

        IList<Location> GetBookmarks();
        IList<Location> GetBookmarks(bool isPublic);
        IList<Location> GetBookmarks(Location assetLoc);
        IList<Core.Model.Record> GetBookmarkRecords(Location bookmarkLoc);

        Location GetThisBookmark(Location bookmarkDefinition);

        void RenameBookmark(Location bookmarkLoc, string newBookmarkName);
        void PublishBookmark(Location bookmarkLoc);
        /// <summary>
        /// Takes the previous context location as well as the bookmark to process.
        /// </summary>
        void ProcessBookmark(Location previousContext, Location bookmarkLoc);

        bool CanPublishBookmarks();
        bool CanCreateBookmarks();
        bool CanDeleteBookmarks();
        bool CanUpdateBookmarks();
    }
}
