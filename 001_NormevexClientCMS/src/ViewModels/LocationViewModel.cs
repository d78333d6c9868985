/*
 * Shows Location records from a store, filtered by a clause the caller supplies and ordered by
 * UserName. The three static clauses select bookmarks, displayable organisation assets, or
 * searchable folder, project and asset types. The constructor turns on adds, deletes and edits,
 * and binds the delete-location application command to DeleteLocation. DeleteLocation hands the
 * work to a background task. That task deletes the location, calls Restart, then deletes in one
 * transaction the records of the location's branch that are not Location records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Client.CMS.Commands;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Startup = Normevex.Core.Client.Startup;

namespace Normevex.Client.CMS.ViewModels
{
    public class LocationViewModel : ViewModel<Location>
    {
        /// <summary>
        /// Matches only bookmark locations that carry a non-empty bookmark id; the string argument
        /// is ignored here and in the other two clauses.
        /// </summary>
        public static readonly Func<Location, string, bool> BookmarksClause = (location, _) => location.IsBookmarkLocation && location.BookmarkId != Guid.Empty;
      
        /// <summary>
        /// Matches displayable organisation elements that are not bookmarks, leaving out the entry
        /// whose user name is "Setpoint Racks".
        /// </summary>
        public static readonly Func<Location, string, bool> AssetsClause = (location, _) => location.AssetType == NormevexAFElementType.DISPLAYABLE_ORG && !location.IsBookmarkLocation && location.UserName != "Setpoint Racks";

        public static readonly Func<Location, string, bool> AssetForSearchClause = (location, _) =>
        {
            // Folders, projects and assets are accepted; every other element type is rejected.
            switch (location.AssetType)
            {
                case NormevexAFElementType.DISPLAYABLE_FOLDER:
                case NormevexAFElementType.DISPLAYABLE_PROJECT:
                case NormevexAFElementType.DISPLAYABLE_ASSET:
                    return true;
                default:
                    return false;
            }
        };

        public LocationViewModel(IStore store, Func<Location, string, bool> whereClause) : base("Bookmarks", store, false, false,null, whereClause)
        {
            EnableAdds = true;
            EnableDeletes = true;
            EnableEditsAndUpdates = true;
            // Non-Location records and null user names sort under an empty string, so they come
            // first.
            OrderBy = record => (record as Location)?.UserName ?? string.Empty;

            UI.AddApplicationCommandBinding(CmsCommands.DeleteLocationContext, DeleteLocation);
        }

        /// <summary>
        /// Sorting here and again in OnAdded keeps both the first query and later additions in
        /// UserName order.
        /// </summary>
        protected override List<Record> QueryData() => base.QueryData().OrderBy(OrderBy).ToList();

        protected void DeleteLocation(Guid ownerId, object context)
        {
            // Context that is not a Location becomes null, and DeleteBookmark then returns without
            // doing anything.
            Task.Factory.StartNew(() => DeleteBookmark(context as Location));
        }

        private void DeleteBookmark(Location location)
        {
            if (location == null)
            {
                return;
            }

            Store.Delete(location);
            Restart();

            // The branch is read after the location itself was deleted, and Location records are
            // filtered out, so only other record kinds go in the bulk delete.
            var records = Store.RetrieveBranch(location).ToList();
            if (!records.IsNullOrEmpty())
            {
                Store.BeginTransaction(s => s.DeleteMany(records.Where(r => !(r is Location))));
            }
            else
            {
                // Only bookmarks log a warning on an empty branch; other locations with nothing
                // beneath them pass silently.
                if (location.IsBookmarkLocation)
                {
                    Log.AtWarning("Tried to delete bookmark but found no associated records to remove");
                }
            }
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            // Records that are not Location are dropped before the base handler sees them.
            var addedLocations = added.OfType<Location>().OrderBy(OrderBy);
            base.OnAdded(addedLocations);
        }
    }
}
