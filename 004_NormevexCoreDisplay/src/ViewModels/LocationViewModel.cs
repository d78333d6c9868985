/*
 * Holds a list of Location records filtered by a caller-supplied clause, such as the static
 * bookmark, asset or search predicates, and makes it searchable. Records are ordered by UserName
 * both when queried and when added. The constructor binds two application commands. One deletes a
 * location and its stored records on a background task. The other moves the display range and
 * cursor to a bookmark's saved times.
 */
namespace Normevex.CoreDisplay.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Display;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Client.ViewModels;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    public class LocationViewModel : ViewModel<Location>, ISearchIndex
    {
        #region Construction

        /// <summary>
        /// A bookmark needs both the bookmark flag and a non-empty BookmarkId.
        /// </summary>
        public static readonly Func<Location, bool> BookmarksClause =
                                                    (location) => location.IsBookmarkLocation && location.BookmarkId != Guid.Empty;

        /// <summary>
        /// Asset-typed locations flagged as bookmarks are excluded, so bookmarks are not listed as
        /// assets.
        /// </summary>
        public static readonly Func<Location, bool> AssetsClause =
                                                    (location) => location.AssetType == NormevexAFElementType.Asset && !location.IsBookmarkLocation;

        public static readonly Func<Location, bool> AssetForSearchClause =
                                                    (location) => location.AssetType == NormevexAFElementType.RootAssetElementTemplate || location.AssetType == NormevexAFElementType.GenPurposeNode;

        /// <summary>
        /// Initializes a new instance of the LocationViewModel class.
        /// </summary>
        public LocationViewModel(IStore store, Func<Location, bool> whereClause)
            : base("Bookmarks", store, false, null, whereClause)
        {
            this.EnableAdds = true;
            this.EnableDeletes = true;
            this.EnableEditsAndUpdates = true;

            // Records that are not Locations sort under the empty string, which puts them before
            // any location with a non-empty UserName.
            this.OrderBy = record =>
            {
                var location = record as Location;
                if (location != null)
                {
                    return location.UserName;
                }

                return string.Empty;
            };

            UI.AddApplicationCommandBinding(NormevexCommands.DeleteLocationContext, this.DeleteLocation);
            UI.AddApplicationCommandBinding(NormevexCommands.NavigateBookmarkTime, this.NavigateBookmarkTime);
        }

        #endregion

        protected override List<Record> QueryData()
        {
            // Applies the same UserName ordering to whatever the base query returns.
            return base.QueryData().OrderBy(this.OrderBy).ToList();
        }

        protected void DeleteLocation(Guid ownerId, object context)
        {
            // Deletion runs on a task, off the calling thread; a context that is not a Location
            // becomes null, and DeleteBookmark then does nothing.
            Task.Factory.StartNew(() => this.DeleteBookmark(context as Location));
        }

        protected void NavigateBookmarkTime(Guid ownerId, object context)
        {
            var entry = context as Location;
            if (entry.IsNotNull())
            {
                var start = entry.StartTime;
                var end = entry.EndTime;
                var dynamicTime = entry.DynamicTime;

                // All three times must be set, or the display is left unchanged; the range is set
                // before the cursor, and both use local time.
                if (start != DateTime.MinValue && end != DateTime.MinValue && dynamicTime != DateTime.MinValue)
                {
                    UI.RaiseCommandHandlers(DisplayCommands.SetRange, new Range<DateTime>(start.ToLocalTime(), end.ToLocalTime()));
                    UI.RaiseCommandHandlers(DisplayCommands.SetCursor, (dynamicTime.ToLocalTime()));
                }
            }
        }

        /// <summary>
        /// Removes the bookmark from the bound query
        /// </summary>
        /// <param name="location">the location to remove</param>
        private void DeleteBookmark(Location location)
        {
            if (location.IsNotNull())
            {
                // The location is removed and the query restarted first; records under it are then
                // fetched and the non-Location ones deleted in one transaction.
                Store.Delete(location);
                this.Restart();

                var records = Store.RetrieveBranch(location).ToList();
                if (records.IsNotNull() && records.Any())
                {
                    Store.BeginTransaction(s => s.DeleteMany(records.Where(r => !(r is Location))));
                }
                else
                {
                    // Only bookmark locations log a warning when nothing was found; other
                    // locations pass silently.
                    if (location.IsBookmarkLocation)
                    {
                        Core.Log.AtWarning("Tried to delete bookmark but found no associated records to remove");
                    }
                }
            }
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            // Records that are not Locations are dropped before the base class sees the batch.
            var ordered = added.OfType<Location>().OrderBy(base.OrderBy);
            base.OnAdded(ordered);
        }

        public IEnumerable<SearchResult> GetStaticItems()
        {
            // Returns null, not an empty sequence, so callers must handle null.
            return null;
        }

        public IEnumerable<SearchResult> Find(string text)
        {
            // String.Contains is an ordinal, case-sensitive match, so "pump" does not find "Pump".
            // Bookmarks show as "Load <UserName>", other locations as "Show <Name>", and the
            // location itself is the parameter.
            return this.Items.Cast<Location>().Where(i => i.UserName.Contains(text) || i.NameAndPath.Contains(text))
                .Select(i => new SearchResult
                {
                    Category = "Bookmark",
                    Text = i.IsBookmarkLocation ? "Load " + i.UserName : "Show " + i.Name,
                    Command = i.Command,
                    Icon = "pack://application:,,,/Normevex.Client.CMS;component/Windows/Icons/bookmark.png",
                    Parameter = i,
                }).ToList();
        }
    }
}
