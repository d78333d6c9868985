/*
 * Saves the current Location as a bookmark made of records and loads a saved bookmark back. Create
 * flags a clone of the context as the bookmark location and adds relationships to other selected
 * locations from the global Locations store. It passes these records through Record.ReassignIds,
 * then fills in names, pin state and "cms:" asset paths. Retrieve loads the branch under the
 * context's BookmarkId, and GetPath builds the paths relative to the context's asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Setpoint.Core.Domain.CMS
{

    public class Bookmark
    {
        /// <summary>
        /// The Location both methods start from; Create reads it and works on a clone, while
        /// Retrieve clears its IsBookmarkLocation flag.
        /// </summary>
        private Location edit_context;

        public Bookmark(Location context)
        {
            edit_context = context;

        }

        public IList<Record> Create(String bookmarkName, String args)
        {
            Location contextLoc = edit_context.Clone();
            // this is all of the stuff we want to keep.
            List<Plot> pins = edit_context.Store.All(new Plot()).Where(p => p.Active && p.IsBookmarkable).ToList();
            List<Record> records = new List<Record>();
            foreach (Plot pin in pins)
            {
                records.Append(edit_context.Store.RetrieveBranch(pin));
            }
            // Converting search results such that they are not automatically pinned
            var searchInfos = Normevex.Core.Client.Helpers.All.AllStores[Stores.Locations].All(new Location())
                                                                                        .Where(loc => loc.IsSelected)
                                                                                        .ToList();
            foreach (var info in searchInfos)
            {
                // The context itself is skipped so it is never linked to itself. Each other
                // selected location gets a new Relationship from the context clone, plus a clone
                // of its own.
                if (info.Id != contextLoc.Id)
                {
                    records.Add(new Relationship() { Id = Guid.NewGuid(), ParentId = contextLoc.Id, ChildId = info.Id });
                    records.Add(info.Clone());
                }
            }

            // The First call below finds the bookmark location by this flag rather than by Id, and
            // it throws if no Location in the reassigned list carries the flag.
            contextLoc.IsBookmarkLocation = true;

            records.Add(contextLoc);

            var newRecords = Record.ReassignIds(records, true).ToList();

            var updateContext = newRecords.OfType<Location>().First(loc => loc.IsBookmarkLocation);
            updateContext.UserName = bookmarkName;
            updateContext.NewBookmarkName = bookmarkName;
            // Pointing BookmarkId at its own Id marks this record as the root that Retrieve later
            // loads from.
            updateContext.BookmarkId = updateContext.Id;
            updateContext.Arguments = args;

            records.OfType<Plot>().Each(p =>
                {
                    p.IsPinned = true;
                    p.LocationId = updateContext.Id;
                    p.AssetPath = GetPath(edit_context.AssetId, p.AssetId, "");
                });

            // The existing ChildSource is passed as the attribute. With a context asset it becomes
            // "cms:" + path + "@" + old value, and without one it stays as it is.
            foreach (Relationship relationship in records.OfType<Relationship>())
            {
                relationship.ChildSource = GetPath(edit_context.AssetId, new Normevex.Core.Model.Guid<IAsset>(relationship.ChildId), relationship.ChildSource);
            }
            
            foreach(Container container in records.OfType<Container>())
            {
                container.AssetPath = GetPath(edit_context.AssetId, container.AssetId, "");
            }

            foreach(Trace trace in records.OfType<Trace>())
            {
                trace.AssetPath = GetPath(edit_context.AssetId, trace.PointId, "");
            }

            return newRecords;
        }

        public IList<Record> Retrieve()
        {
            // The form of this data can be a little odd because the user never saw some of the 'filler' location records because they had other 'dynamic' names.  
            edit_context.IsBookmarkLocation = false;
            // An empty BookmarkId means nothing was saved, so an empty list is returned without a
            // store lookup.
            if (edit_context.BookmarkId != Guid.Empty) {
                var bookmark = new Location() { Id = edit_context.BookmarkId };
                return edit_context.Store.RetrieveBranch(bookmark)
                                                               .Clone()
                                                               .ToList();
            }
            return new List<Record>();
            
        }

        private string GetPath(Normevex.Core.Model.Guid<IAsset> root, Normevex.Core.Model.Guid<IAsset> id, string attribute)
        {
            string source = string.Empty;
            if ((Guid)root == Guid.Empty)
            {
                return attribute;
            }
            else
            {
                try
                {
                    string uri = Container.Provider.GetPath(root, id);
                    // For a UNC-style path the code searches for a later backslash to drop the
                    // leading server and alias parts before the first-backslash trim below.
                    if (uri.StartsWith(@"\\"))
                    {
                        var sec = uri.IndexOf('\\', 2);
                        if (sec >= 0)
                        {
                            var ter = uri.IndexOf('\\', sec + 1);
                            if (ter >= 0)
                            {
                                uri = uri.Substring(ter);
                            }
                        }
                    }
                    var first = uri.IndexOf('\\');
                    var path = first >= 0 ? uri.Substring(first) : uri;
                    source = "cms:" + path;
                    if (!string.IsNullOrEmpty(attribute))
                    {
                        source += "@" + attribute;
                    }
                }
                catch(Exception e)
                {
                    e.Log("Failed to copy uri");
                }
            }
            return source;
        }
    }
}
