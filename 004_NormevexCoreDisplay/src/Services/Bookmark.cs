/*
 * Builds bookmarks from a location and reads them back. Create clones the edit-context location
 * and, for each other selected location, adds a Relationship linking it to the clone plus a clone
 * of that location. It flags the clone as the bookmark location, passes the whole list through
 * Record.ReassignIds, then names the flagged location in the returned list and fills paths with
 * GetPath. Retrieve loads the branch stored under the context's BookmarkId. GetPath turns an asset
 * path under the context's asset root into a "cms:" string, with an optional "@attribute" suffix.
 */
namespace Normevex.CoreDisplay.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    public class Bookmark
    {
        /// <summary>
        /// Location the bookmark is taken from; Create clones it, and Retrieve clears its
        /// IsBookmarkLocation flag.
        /// </summary>
        private readonly Location editContext;

        public Bookmark(Location context)
        {
            editContext = context;
        }

        public IList<Record> Create(string bookmarkName, string args)
        {
            // The bookmark flags and names are set on this clone, not on the edit context itself.
            var newLoc = editContext.Clone();

            var pinnedPlots = ((IStoreQuery)editContext.Store).All<Plot>(new Plot())
                                                       .Where(p => p.Active && p.IsBookmarkable)
                                                       .ToList();

            var retVal = new List<Record>();

            foreach (var p in pinnedPlots)
            {
                retVal.Append(((IStoreQuery)editContext.Store).RetrieveBranch(p));
            }

            // Selected locations come from the global Locations store, not from the context's
            // store.
            var selected = ((IStoreQuery)All.AllStores[Stores.Locations]).All<Location>(new Location())
                                                                    .Where(loc => loc.IsSelected)
                                                                    .ToList();

            foreach (var selItem in selected)
            {
                // A selected location with the clone's Id is skipped, so the bookmark is never
                // linked to itself.
                if (selItem.Id != newLoc.Id)
                {
                    retVal.Add(new Relationship { Id = Guid.NewGuid(), ParentId = newLoc.Id, ChildId = selItem.Id });
                    retVal.Add(selItem.Clone());
                }
            }

            // This flag is how the bookmark location is found again after ReassignIds at the
            // lookup below.
            newLoc.IsBookmarkLocation = true;
            retVal.Add(newLoc);

            var retVal2 = Record.ReassignIds(retVal, true, null).ToList();

            // First throws if no location in the reassigned list carries the flag; BookmarkId then
            // takes the Id the location has in the returned list.
            var contextLoc = retVal2.OfType<Location>().First(loc => loc.IsBookmarkLocation);
            contextLoc.UserName = bookmarkName;
            contextLoc.NewBookmarkName = bookmarkName;
            contextLoc.BookmarkId = contextLoc.Id;
            contextLoc.Arguments = args;

            retVal.OfType<Plot>().Each(p =>
                                       {
                                           p.IsPinned = true;
                                           p.LocationId = contextLoc.Id;
                                           p.AssetPath = this.GetPath(editContext.AssetId, p.AssetId, string.Empty);
                                       });


            // ChildSource is passed as the attribute, so it becomes an "@" suffix, or is kept as
            // is when the context has no asset root.
            foreach (var rel in retVal.OfType<Relationship>())
            {
                rel.ChildSource = this.GetPath(editContext.AssetId, new Guid<IAsset>(rel.ChildId), rel.ChildSource);
            }

            foreach (var container in retVal.OfType<Container>())
            {
                container.AssetPath = this.GetPath(editContext.AssetId, container.AssetId, string.Empty);
            }

            return retVal2;
        }

        public IList<Record> Retrieve()
        {
            editContext.IsBookmarkLocation = false;

            // An empty BookmarkId yields an empty list rather than a store query.
            if (editContext.BookmarkId != Guid.Empty)
            {
                var srcLoc = new Location() { Id = editContext.BookmarkId };
                return ((IStoreQuery)editContext.Store).RetrieveBranch(srcLoc).Clone().ToList();
            }

            return new List<Record>();
        }

        private string GetPath(Guid<IAsset> root, Guid<IAsset> id, string attribute)
        {
            var retVal = string.Empty;
            // With no root asset, the attribute comes back unchanged, which is string.Empty for
            // plots and containers.
            if (root == Guid.Empty)
            {
                retVal = attribute;
            }
            else
            {
                try
                {
                    var path = Container.Provider.GetPath(ref root, ref id);
                    // A path starting with two backslashes loses its first two segments:
                    // "\\a\b\c\d" has a backslash at 3 and then at 5, so it becomes "\c\d". With
                    // fewer segments the path is kept whole.
                    if (path.StartsWith(@"\\"))
                    {
                         // Skip aliases
                        var slash = path.IndexOf('\\', 2);
                        if (slash >= 0)
                        {
                            slash = path.IndexOf('\\', slash + 1);

                            if (slash >= 0)
                            {
                                path = path.Substring(slash);
                            }
                        }
                    }

                    // Everything before the first backslash is dropped, so "X:\c\d" gives "\c\d"
                    // and the result "cms:\c\d"; a path with no backslash is used whole.
                    var ix = path.IndexOf('\\');
                    var relative = ix < 0
                        ? path
                        : path.Substring(ix);


                    retVal = $"cms:{relative}";

                    if (!string.IsNullOrEmpty(attribute))
                    {
                        retVal += $"@{attribute}";
                    }
                }
                catch (Exception e)
                {
                    // On failure the error is logged and string.Empty is returned.
                    e.Log("Failed to copy uri");
                }
            }

            return retVal;
        }
    }
}
