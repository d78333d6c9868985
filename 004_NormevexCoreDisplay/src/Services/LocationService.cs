/*
 * Keeps a store of asset-hierarchy locations in line with an asset provider, and passes selection
 * and name changes along that hierarchy. Start must run first, because it wires every handler: a
 * database-initialized event either rebuilds locStore from the provider or patches it with a diff,
 * and a database-closed event empties it. The isInitialized flag is shared by these paths, so a
 * rebuild or sync happens once per initialized event. Selecting a location in locStore copies its
 * state to descendants, and a rename in crashStore rewrites names and paths in three stores.
 */
using System;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Client;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.CoreDisplay.ViewModels;


namespace Normevex.CoreDisplay.Services
{
    public class LocationService : IClientService
    {
        /// <summary>
        /// Source of rename notifications. Area renames are copied into locStore, and other renames
        /// go out to locStore, editStore and this store.
        /// </summary>
        private readonly IStore crashStore;
        private IProvider assetProvider;
        private readonly object _lock = new object();
        private ITimeService timeService;
        private IProviderEvents assetProviderEvents;
        public IStore locStore;
        public IStore editStore;
        public IStore preferenceStore;

        /// <summary>
        /// Guard for VerifyIsInitialized. It is reset on each database initialized or closed event
        /// and set only after an active database was found and the store was built or synced.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Element types queried, one provider call each, when collecting locations under a root.
        /// Adding a type here widens both the first load and the sync diff.
        /// </summary>
        private IList<NormevexAFElementType> locationTypesToRetrieve = new List<NormevexAFElementType>()
        {
            NormevexAFElementType.Location,
            NormevexAFElementType.Area,
            NormevexAFElementType.Facility,
            NormevexAFElementType.Equipment, 
            NormevexAFElementType.Machine, 
            NormevexAFElementType.Component,
            NormevexAFElementType.Asset,
            NormevexAFElementType.Map, 
            NormevexAFElementType.Instrument, 
            NormevexAFElementType.None,
        };



        /// <summary>
        /// Only stores the dependencies; no handler is attached until Start is called.
        /// </summary>
        public LocationService(IStore editStore, IStore locationStore, IStore prefStore ,IStore crashStore, IProvider assetProvider, IProviderEvents assetProviderEvents, ITimeService timeService)
        {
            this.editStore = editStore;
            this.locStore = locationStore;
            this.preferenceStore = prefStore;
            this.crashStore = crashStore;
            this.assetProvider = assetProvider;
            this.assetProviderEvents = assetProviderEvents;
            this.timeService = timeService;
        }

        public void Start()
        {
            // These handlers fire for the life of the service, and Start attaches a further copy
            // each time it is called.
            assetProviderEvents.DatabaseInitializedEvent += () => InitializeDatabase();
            assetProviderEvents.DatabaseClosedEvent += () => ClosedDatabase();
            // Any IsSelected change on a locStore record is passed down to that record's
            // descendants. Those updates land in the same store and raise this notification again
            // for each changed record.
            locStore.RegisterPropertyChangedNotification("IsSelected", (rec, propValue, propName, oldPropValue) =>
            {
                UpdateLocationSelectedState(new List<Record>() { rec });
            }, false);

            crashStore.RegisterPropertyChangedNotification("Name", (rec, propValue, propName, oldPropValue) =>
            {
                // Area renames only copy the new name onto the locStore record with the same
                // AssetId and Area type; they do not recompute paths.
                if (rec is Location && ((rec as Location).AssetType == NormevexAFElementType.Area))
                {
                    var locations = locStore.All<Location>(new Location {});
                    // Matching uses AssetId plus type, not record Id, because the crashStore and
                    // locStore records are separate objects for the same asset.
                    Location matchedArea = locations.FirstOrDefault(loc => loc.AssetId == (rec as Location).AssetId && loc.AssetType == NormevexAFElementType.Area);
                    if (matchedArea.IsNotNull())
                    {
                        matchedArea.Name = propValue.ToString();
                        locStore.Update<Location>(matchedArea);
                    }
                }
                else if (rec is Location && propName == "Name")
                {
                    // Non-area renames rename the element in all three stores and rebuild the Path
                    // of its subtree in each.
                    NameAttributeUpdated((rec as Location).AssetId, propValue.ToString());
                }
            }, false);
        }

        #region Path Updates
        private void NameAttributeUpdated(Guid elementId, string newName)
        {          
            // Each store is handled on its own, so a store without the element is skipped while
            // the others are still updated.
            UpdatePaths(elementId, locStore, newName);
            UpdatePaths(elementId, editStore, newName);
            UpdatePaths(elementId, crashStore, newName);
        }

        private void UpdatePaths(Guid elementId, IStore store, string newName)
        {
            var locations = store.All<Location>(new Location());
            var locLocations = locations.Where(loc => loc.AssetId == elementId);
            var locLoc = locLocations.FirstOrDefault();
            // The parent is looked up by ParentId in the same store. If the parent is missing,
            // UpdatePath returns nothing and only the name is written.
            var parent = locLoc.IsNotNull() ? locations.FirstOrDefault(loc => loc.AssetId == locLoc.ParentId) : null;

            if (locLoc.IsNotNull())
            {
                var updatedLocations = new List<Location>() { locLoc };
                locLoc.Name = newName;
                // The renamed record itself is in the list already. UpdatePath's results, which
                // hold the renamed record again and its subtree, are passed to Append.
                updatedLocations.Append(UpdatePath(locLoc, locations, parent));
                store.UpdateMany(updatedLocations);
            }
        }

         /// <summary>
         /// Sets currentLoc.Path to the parent's NameAndPath and recurses into children found by
         /// ParentId, with currentLoc as their parent. It returns nothing when parentLocation is
         /// null, so a location with no parent record gets no path change.
         /// </summary>
         private IList<Location> UpdatePath(Location currentLoc, IEnumerable<Location> locations, Location parentLocation)
        {
            var locs = new List<Location>();
            var path = string.Empty;
            if (parentLocation.IsNotNull())
            {
                path = parentLocation.NameAndPath;
                currentLoc.Path = path;

                // Children come from the in-memory list, not the provider. The tree therefore has
                // to be fully loaded in the store for the whole subtree to be repathed.
                var children = locations.Where(loc => loc.ParentId == currentLoc.AssetId).ToList();
                foreach (var child in children)
                {
                    locs.Append(UpdatePath(child, locations, currentLoc));
                }
            
                // Descendants are collected before the current location, so the returned list goes
                // from the leaves upward.
                locs.Add(currentLoc);
            }
            
            return locs;
        }

        #endregion

        public bool UseDebug { get; set; }

        /// <summary>
        /// For each location record, finds its descendants through the provider and forces their
        /// IsSelected to match the record's. Records other than Location are filtered out first.
        /// </summary>
        private void UpdateLocationSelectedState(IEnumerable<Record> records)
        {
            var locationRecords = records.Where(r => r is Location);
            IList<Location> updatedLocations = new List<Location>();
            foreach (Location loc in locationRecords)
            {
                var descendants = this.GetDescendants(loc);
                if (descendants.Count != 0)
                {
                    updatedLocations.Append(this.SetDescendantsSelectedState(loc, descendants, loc.IsSelected));

                    if (updatedLocations.Count > 0)
                    {
                        // The write runs through BeginTransaction on locStore and happens inside
                        // the loop, once per record that has descendants.
                        locStore.BeginTransaction(l => l.UpdateMany(updatedLocations));
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk over provider children, calling GetChildren once per node. For A with
        /// children B and C, and C with child D, the calls cover A, B, C and D.
        /// </summary>
        private List<Location> GetDescendants(Location loc)
        {
            List<Location> kids = new List<Location>();
            IList<Location> children = this.assetProvider.GetChildren(loc);
            kids.Append(children);
            foreach (Location item in children)
            {
                kids.Append(GetDescendants(item));
            }

            return kids;
        }

        /// <summary>
        /// Returns the locStore records under currentLoc whose IsSelected differed from
        /// toggleAncestorsOn, after setting them to toggleAncestorsOn. Location-type elements and
        /// instrument-template records are handled in two passes.
        /// </summary>
        private IList<Location> SetDescendantsSelectedState(Location currentLoc, List<Location> descendants, bool toggleAncestorsOn)
        {
            var allLocations = locStore.All(new Location());
            List<Location> updatedLocations = new List<Location>();
                // The provider lists Location-type elements under currentLoc. Only those whose
                // AssetId also appears among the descendants go on.
                List<Location> locationTable = this.assetProvider.GetElements(currentLoc.AssetId, NormevexAFElementType.Location).ToList().ConvertAll(o => o);
                IEnumerable<Location> childLocations = locationTable.Where(allItem => descendants.Any(descItem => descItem.AssetId == allItem.AssetId));

                childLocations.Each(p =>
                {
                    // The provider object only names the asset. The change is applied to the
                    // matching locStore record so that the store can be updated.
                    var foundLoc = allLocations.FirstOrDefault(l => l.AssetId == p.AssetId);
                    if (foundLoc.IsNotNull())
                    {   
                        // Only records whose state differs from the target are changed and
                        // collected, so records that already match are not written back.
                        if ((toggleAncestorsOn && !foundLoc.IsSelected) || (!toggleAncestorsOn && foundLoc.IsSelected))
                        {
                            foundLoc.IsSelected = !toggleAncestorsOn;
                            foundLoc.IsSelected = toggleAncestorsOn;
                            updatedLocations.Add(foundLoc);
                        }
                    }
                });

                // Records whose Template is in AFProvider.AssetTemplateList are treated as
                // instruments and matched against the descendants by AssetId. They are taken from
                // the store directly, with no provider lookup.
                var instruments = allLocations.Where(aLoc => AFProvider.AssetTemplateList.Contains(aLoc.Template));
                var instrumentsMatched = instruments.Where(allItem => descendants.Any(descItem => descItem.AssetId == allItem.AssetId));
                instrumentsMatched.Each(assetDisplay =>
                {
                    if ((toggleAncestorsOn && !assetDisplay.IsSelected) || (!toggleAncestorsOn && assetDisplay.IsSelected))
                    {
                        assetDisplay.IsSelected = toggleAncestorsOn;
                        updatedLocations.Add(assetDisplay);
                    }                                    
                });
            return updatedLocations;
        }

        /// <summary>
        /// Handler for the provider's closed event. Errors are logged and not rethrown, so a
        /// failure here does not reach the event source.
        /// </summary>
        private void ClosedDatabase()
        {
            Log.It(LogAt.Debug, "DatabaseClosed - LocationService", () =>
            {
                try
                {
                    // Clearing the flag makes the next initialized event rebuild or resync instead
                    // of trusting stale state.
                    isInitialized = false;
                    Log.AtInfo("LocationService closing connection");
                    // Every location is removed from locStore; editStore and crashStore are not
                    // touched.
                    locStore.Transaction(s => s.DeleteMany(s.All(new Location())));
                }
                catch (Exception ex) { ex.Log("Failed to close location service"); }
            });
        }

        /// <summary>
        /// Handler for the provider's initialized event. The flag is cleared first, so
        /// VerifyIsInitialized always does its work for a freshly opened database.
        /// </summary>
        private void InitializeDatabase()
        {
            Log.It(LogAt.Debug, "DatabaseInitialized - LocationService", () =>
            {
                try
                {
                    isInitialized = false;
                    VerifyIsInitialized();
                }
                catch (Exception ex) { ex.Log("Failed to initialize location service"); }
            });
        }

        /// <summary>
        /// Decides between a full rebuild and a diff sync, using the active Database preference and
        /// the Database-type root already in locStore. With no active preference it does nothing
        /// and returns false, so a later call can retry.
        /// </summary>
        private bool VerifyIsInitialized()
        {
            if (!isInitialized)
            {
                var databaseConnection = preferenceStore.All(new Database()).FirstOrDefault(db => db.IsActive);
                if (databaseConnection.IsNotNull())
                {
                    // The root record is the locStore location whose AssetType is Database. Its
                    // Database and Server values are compared with the active preference.
                    Location rootLoc = locStore.All(new Location()).FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Database);
                    // An empty editStore clears rootLoc, which makes IsNewConnection return true
                    // and forces a full rebuild even when the names match.
                    if (editStore.All(new Location()).FirstOrDefault() == null)
                    {
                        Log.AtError("No Locations in edit store!");
                        rootLoc = null;
                    }
                    // Same database and server: the existing store is patched. Otherwise, or with
                    // no root, it is cleared and reloaded.
                    if (IsNewConnection(databaseConnection, rootLoc))
                        MakeNewConnection();
                    else
                    {
                        Log.AtInfo("location service syncing store and provider");
                        SyncStoreWithProvider(rootLoc);
                    }

                    isInitialized = true;
                }
            }

            return isInitialized;
        }

        /// <summary>
        /// Rebuilds locStore from the provider's Database element, then marks default selections.
        /// When the provider returns no Database element, the store is left empty.
        /// </summary>
        private void MakeNewConnection()
        {
            Log.AtInfo("Location Service Making New Connection");
            // The old contents are deleted first, so no records from a previous database remain
            // beside the new ones.
            locStore.Transaction(s => s.DeleteMany(s.All(new Location())));
            // An empty Guid is passed as the parent, and the first Database-type element returned
            // is used as the root.
            var templateElements = this.assetProvider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Database);
            if (templateElements.Count > 0)
            {
                var loc = this.assetProvider.GetElement(templateElements.First());
                // A root with no time range gets a one-hour window ending at the server time. For
                // example, server time 10:00 gives a window from 09:00 to 10:00.
                if (loc.StartTime == DateTime.MinValue || loc.EndTime == DateTime.MinValue)
                {
                    var curTime = assetProvider.GetServerTime();
                    var minTime = curTime.Subtract(new TimeSpan(1, 0, 0));
                    CoreConfigurationHelper.UpdateRootLocation(loc, minTime, curTime);
                }

                UI.RaiseCommandHandlers(NormevexCommands.NavigateBookmarkTime, loc);
                // Keeps the editStore's display location when it belongs to the same database.
                // Otherwise defaults are chosen under the new root.
                var displayLoc = editStore.All(new Location()).FirstOrDefault();

                var allLocations = GetAllLocations(loc);
                if (displayLoc == null || displayLoc.Database != loc.Database)
                {
                    displayLoc = loc;
                }

                // Records are added before default points are chosen, so UpdateMany below updates
                // records already in the store.
                locStore.AddMany(allLocations);
                var defaultPoints = SelectDefaultPoints(displayLoc, allLocations);

                foreach (Location l in defaultPoints)
                {
                    Log.AtInfo("Setting initial selection: " + l.Name);
                }
                locStore.UpdateMany(defaultPoints);
            }
        }

        /// <summary>
        /// Builds the full list: the root, every typed element under it, and the untemplated
        /// branches from FillOutHierarchy. It then removes duplicates by Id, keeping the first.
        /// </summary>
        private List<Location> GetAllLocations(Location root)
        {
            List<Location> foundLocations = new List<Location> { root };

            foundLocations.Append(GetLocationsUnderRoot(root.AssetId, root.DBType));
            foundLocations.Append(FillOutHierarchy(root, foundLocations));

            if (UseDebug)
            {
                foundLocations.GroupBy(p => new { p.Id }).Select(g => g.First()).ToList();
            }
            else
            {
                // Outside debug mode, instrument elements and everything typed under them are left
                // out of the list. They are matched by AssetId.
                var instruments = assetProvider.GetElements(root.AssetId, NormevexAFElementType.Instrument);


                List<Location> instrumentLocations = new List<Location>();
                foreach (Location loc in instruments)
                {
                    instrumentLocations.Add(loc);
                    instrumentLocations.Append(GetLocationsUnderRoot(loc.AssetId, loc.DBType));
                }
                foundLocations = foundLocations.Where(loc => !instrumentLocations.Any(instLoc => instLoc.AssetId == loc.AssetId)).ToList();
            }

            // Deduplication keeps the first occurrence of each Id. Because the root was added
            // first, it keeps its place.
            foundLocations = foundLocations.GroupBy(p => new { p.Id }).Select(g => g.First()).ToList();
            return foundLocations;
        }

        /// <summary>
        /// One provider call per entry in locationTypesToRetrieve. The results are passed to Append
        /// on the list in that type order.
        /// </summary>
        private IList<Location> GetLocationsUnderRoot(Guid<IAsset> root, DatabaseType dbType)
        {
            IList<Location> childFound = new List<Location>();
            foreach (NormevexAFElementType locType in locationTypesToRetrieve)
            {
                IList<Location> newLocations = this.assetProvider.GetElements(root, locType);
                childFound.Append(newLocations);
            }

            return childFound;
        }


        /// <summary>
        /// Returns the root, plus, recursively, the subtrees of children that are not among
        /// templatedLocations. Each node is added after its children, so a result reads from the
        /// leaves toward the root.
        /// </summary>
        private IList<Location> FillOutHierarchy(Location root, IList<Location> templatedLocations)
        {
            // look for all the direct children of the root location
            List<Location> locs = new List<Location>();
            var children = this.assetProvider.GetChildren(root);
            if (children.IsNotNull() && children.Count > 0)
            {
                var rootPath = root.NameAndPath;
                foreach (Location childLoc in children)
                {
                    // a child that is not already among the templated locations has its own hierarchy filled out
                    if (!templatedLocations.Any(loc => loc.AssetId == childLoc.AssetId))
                    {
                        var recommendLocs = this.FillOutHierarchy(childLoc, templatedLocations);
                        locs.Append(recommendLocs);
                    }
                }
            }
            // The root is added even when it has no children, so a leaf call returns a list with
            // one item.
            locs.Add(root);
            return locs;
        }

        /// <summary>
        /// True only if editStore has at least one plot and each distinct plot type that maps in
        /// PlotTypeMap has a selected control preference of that name. Unmapped plot types are
        /// ignored.
        /// </summary>
        private static bool ControlPreferencesMatchEditStore(IStore editStore, IStore preferenceStore)
        {
            var matchesControlPrefs = true;
            var selectedPreferences = preferenceStore.All(new ControlPreference()).Where(cp => cp.IsSelected);

            var curControlPrefPlotTypes = editStore.All(new Plot()).DistinctBy(pl => pl.Type);
            int plotCount = curControlPrefPlotTypes.Count();
            // No plots means the result is false, even though the loop below then never runs.
            if (plotCount == 0)
            {
                matchesControlPrefs = false;
            }
            string controlPreferenceName = string.Empty;

            foreach (Plot plot in curControlPrefPlotTypes)
            {
                if (ControlPreferenceViewModel.PlotTypeMap.TryGetValue(plot.Type, out controlPreferenceName))
                {
                    // Names are compared after ToUpper on both sides. A mapped name "Trend"
                    // therefore matches a selected preference named "TREND".
                    var match = selectedPreferences.FirstOrDefault(cp => cp.Name.ToUpper() == controlPreferenceName.ToUpper());
                    if (match == null)
                    {
                        matchesControlPrefs = false;
                        break;
                    }
                }
            }

            return matchesControlPrefs;
        }

        /// <summary>
        /// Reports a new connection when there is no root, or when the root's Database or Server
        /// differs from the active preference.
        /// </summary>
        private static bool IsNewConnection(Database databaseConnection, Location rootLoc)
        {
            return rootLoc.IsNull() || rootLoc.Database != databaseConnection.DatabaseName || rootLoc.Server != databaseConnection.ServerName;
        }



        /// <summary>
        /// Diffs locStore against the provider under rootLoc: it adds elements missing from the
        /// store, deletes store records the provider no longer has, and replaces records whose name
        /// or description changed. A null root does nothing.
        /// </summary>
        private void SyncStoreWithProvider(Location rootLoc)
        {

            if (rootLoc != null)
            {
                var locationsFromProvider = this.GetLocationsUnderRoot(rootLoc.AssetId, rootLoc.DBType);

                var missingLocations = new List<Location>();
                foreach (var elementInProvider in locationsFromProvider)
                {
                    // Presence is checked by AssetId against a fresh read of locStore for each
                    // provider element.
                    var elementInStore = locStore.All<Location>(new Location()).FirstOrDefault(loc => loc.AssetId == elementInProvider.AssetId);
                    if (elementInStore.IsNull())
                        missingLocations.Add(elementInProvider);
                }

                var deletedLocations = new List<Location>();
                var updatedLocations = new List<Location>();

                var locations = locStore.All(new Location());
                foreach (Location element in locations)
                {
                    // Each store record is looked up in the provider by AssetId. A null result
                    // marks the record as gone.
                    Location modeledLocation = this.assetProvider.GetElement(element.AssetId);
                    if (modeledLocation.IsNull())
                    {
                        // Records with an empty AssetId are kept even when the provider has no
                        // element for them.
                        if (element.AssetId != Guid.Empty)
                        {
                            deletedLocations.Add(element);
                        }
                    }
                    else
                    {
                        // MachineTrain records are never replaced from the provider, even when
                        // their name differs.
                        if (element.AssetType != NormevexAFElementType.MachineTrain)
                        {
                            if (modeledLocation.Name != element.Name || modeledLocation.Description != element.Description)
                            {
                                // The provider copy replaces the record but takes the store's Id,
                                // so UpdateMany targets the existing record and does not add a new
                                // one.
                                var newLoc = modeledLocation.Clone<Location>();
                                newLoc.Id = element.Id;
                                updatedLocations.Add(newLoc);
                            }
                        }
                    }
                }

                // Deletes, adds and updates run together in one transaction, and only when at
                // least one list is non-empty.
                if (missingLocations.Count > 0 || deletedLocations.Count > 0 || updatedLocations.Count > 0)
                {
                    locStore.BeginTransaction(s =>
                    {
                        s.DeleteMany(deletedLocations);
                        s.AddMany(missingLocations);
                        s.UpdateMany(updatedLocations);
                    });
                }
            }
        }

        /// <summary>
        /// Chooses the initial selection under context: bearing points of the first Area, or else a
        /// single Location. Returned records have IsSelected set to true; the caller writes them.
        /// </summary>
        private List<Location> SelectDefaultPoints(Location context, IList<Location> availableLocations)
        {
            List<Location> foundLocations = new List<Location>();

            // Areas and Locations are ordered by Description + Name. For example, Description "A"
            // with Name "Z" gives "AZ", which sorts before "" + "B" = "B".
            var daefaultArea = availableLocations.Where(loc => loc.AssetType == NormevexAFElementType.Area && IsDescendentOf(context, loc, availableLocations)).OrderBy(
                l => l.Description + l.Name).FirstOrDefault(); //start with highest sorted
            if (daefaultArea != null)
            {
                foundLocations = SelectBearing(daefaultArea, availableLocations); //check first machine
            }

            if (!foundLocations.Any())
            {
                // Reached when there is no Area under context or the Area's bearing points were
                // not found.
                var defaultLocations = availableLocations.Where(
                    loc =>
                    loc.AssetType == NormevexAFElementType.Location && IsDescendentOf(context, loc, availableLocations))
                    .OrderBy(
                        l => l.Description + l.Name)
                    .ToList();

                if (defaultLocations.Any())
                {
                    var locationForInstrument =
                        defaultLocations.FirstOrDefault(
                            point =>
                            {
                                // A Location counts for an instrument when its "Speed Reference
                                // ID" attribute, read at the current UTC time, is non-null and not
                                // an empty Guid.
                                var speedReferenceId = assetProvider.GetAttributeValue(point.AssetId, "Speed Reference ID", DateTime.UtcNow) ;
                                return (speedReferenceId != null && !speedReferenceId.Equals(Guid.Empty));
                            });

                    foundLocations.Append(locationForInstrument);

                    if (!foundLocations.Any())
                    {
                        // Fallback: the first Location that has a provider child whose "Is
                        // Primary" attribute converts to true. Failing that, the first Location in
                        // sort order is taken.
                        var definedLocation =
                            defaultLocations.FirstOrDefault(
                                p =>
                                {
                                    var children = assetProvider.GetChildren(p);
                                    return children.Any(m => Convert.ToBoolean(assetProvider.GetAttributeValue(m.AssetId, "Is Primary", DateTime.Now, null)));
                                });
                        if (definedLocation.IsNotNull())
                        {
                            foundLocations.Add(definedLocation);
                        }
                        else
                        {
                            foundLocations = defaultLocations.Take(1).ToList();
                        }
                    }

                    foreach (var loc in foundLocations)
                    {
                        loc.IsSelected = true;
                    }
                }
            }

            return foundLocations;
        }

        /// <summary>
        /// Walks up from child by ParentId through the given list until it reaches possibleParent.
        /// The walk stops at a missing parent, an empty AssetId or a Database-type node. If child
        /// and possibleParent share an AssetId, the result is true at once.
        /// </summary>
        private bool IsDescendentOf(Location possibleParent, Location child, IList<Location> locations)
        {
            var match = possibleParent.AssetId == child.AssetId;
            var currentLoc = child;
            while (!match && 
                   currentLoc.IsNotNull() 
                   && possibleParent.AssetId != currentLoc.AssetId 
                   && currentLoc.AssetId != Guid.Empty 
                   && currentLoc.AssetType != NormevexAFElementType.Database)
            {
                // Example: C has parent B and B has parent A. Checking A against C steps from C to
                // B, which is not a match, then from B to A, which is.
                currentLoc = locations.FirstOrDefault(loc => loc.AssetId == currentLoc.ParentId);
                if (currentLoc.IsNotNull() && currentLoc.AssetId == possibleParent.AssetId)
                {
                    match = true;
                }
            }
            
            return match;
        }
        
        /// <summary>
        /// Reads BearingFirstId and BearingSecondId from the given location at server time and
        /// marks the matching records as selected. Returns zero, one or two records.
        /// </summary>
        private List<Location> SelectBearing(Location bearing, IList<Location> availableLocations)
        {
            var matchingLocations = new List<Location>();

            var firstId = bearing.IsNotNull()
                              ? this.assetProvider.GetAttributeValue(
                                  bearing.AssetId, "BearingFirstId", this.assetProvider.GetServerTime())
                              : null;
            var secondId = bearing.IsNotNull()
                               ? this.assetProvider.GetAttributeValue(
                                   bearing.AssetId, "BearingSecondId", this.assetProvider.GetServerTime())
                               : null;
            // A missing attribute becomes Guid.Empty. A non-null value is cast to Guid directly.
            var firstGuid = firstId.IsNotNull() ? (Guid)firstId : Guid.Empty;
            var secondGuid = secondId.IsNotNull() ? (Guid)secondId : Guid.Empty;

            var firstLocation = availableLocations.FirstOrDefault(loc => loc.AssetId == firstGuid);
            var secondLocation = availableLocations.FirstOrDefault(loc => loc.AssetId == secondGuid);
            if (firstLocation.IsNotNull())
            {
                firstLocation.IsSelected = true;
                matchingLocations.Add(firstLocation);
            }

            if (secondLocation.IsNotNull())
            {
                secondLocation.IsSelected = true;
                matchingLocations.Add(secondLocation);
            }
            // The first bearing comes before the second in the result; a bearing with no matching
            // record is left out.
            return matchingLocations;
            
        }
    }
}
