/*
 * Loads a location store from an asset provider's element hierarchy and keeps it matched to the
 * provider as databases open and close and as elements are renamed. Start subscribes to the
 * provider's database initialized and closed events and to Name changes in the crash store. On
 * initialization, VerifyIsInitialized compares the active database in the preference store with
 * the server location held in the location store. A missing or different server causes a full
 * reload with default point selection; a matching one causes an incremental sync. Closing clears
 * the location store and resets the shared isInitialized flag, so the next initialization runs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.Commands;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Services.GenericAssetStructure;
using Setpoint.Core;

namespace Normevex.Client.CMS.Services
{
    /// <summary>
    /// The LocationService keeps the location stores in sync with the equipment hierarchy of the asset provider.
    /// </summary>
    public partial class LocationService : IClientService
    {
        /// <summary>
        /// Crash store: its Name changes are watched, and for non-File databases it must still hold
        /// the current edit context by Id.
        /// </summary>
        private readonly IStore crashStore;
        private readonly IProvider assetProvider;
        private readonly IProviderEvents assetProviderEvents;

        /// <summary>
        /// locStore holds the loaded hierarchy, editStore's first location is used as the current
        /// context, and preferenceStore supplies the Database records whose IsActive flag picks the
        /// active database.
        /// </summary>
        private readonly IStore locStore;
        private readonly IStore editStore;
        private readonly IStore preferenceStore;

        /// <summary>
        /// Set by VerifyIsInitialized after a reload or sync, and cleared by both database events
        /// so that each event forces a fresh check.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Element types fetched under a root by GetLocationsUnderRoot, with one provider query per
        /// entry, so a type added here affects both full reloads and syncs; Server is not listed
        /// because the server root is added separately.
        /// </summary>
        private readonly IList<NormevexAFElementType> locationTypesToRetrieve = new List<NormevexAFElementType>()
        {
            NormevexAFElementType.Point,
            NormevexAFElementType.Machine,
            NormevexAFElementType.Train,
            NormevexAFElementType.Fft,
            NormevexAFElementType.WaterPump,
            NormevexAFElementType.WasteWaterPump,
            NormevexAFElementType.GasCompressor,
            NormevexAFElementType.CustomMachine,
            NormevexAFElementType.InstrumentTag,
            NormevexAFElementType.Bearing,
            NormevexAFElementType.TextPoint,
            NormevexAFElementType.CalculatedPoint
        };

        public LocationService(IStore editStore, IStore locationStore, IStore prefStore, IStore crashStore, IProvider assetProvider, IProviderEvents assetProviderEvents)
        {
            this.editStore = editStore;
            locStore = locationStore;
            preferenceStore = prefStore;
            this.crashStore = crashStore;

            this.assetProvider = assetProvider;
            this.assetProviderEvents = assetProviderEvents;
        }

        /// <summary>
        /// The crash store notification is keyed to the Name property, so renames there start the
        /// path rewrites below.
        /// </summary>
        public void Start()
        {
            assetProviderEvents.DatabaseInitializedEvent += InitializeDatabase;
            assetProviderEvents.DatabaseClosedEvent += ClosedDatabase;

            crashStore.RegisterPropertyChangedNotification(nameof(Location.Name), NameAttributeUpdated);
        }

        private void NameAttributeUpdated(Guid elementId, string newName)
        {
            // The same element is renamed in all three stores; each store is searched on its own,
            // so a store without that AssetId is left as it was.
            UpdatePaths(elementId, locStore, newName);
            UpdatePaths(elementId, editStore, newName);
            UpdatePaths(elementId, crashStore, newName);
        }

        private static void UpdatePaths(Guid elementId, IStore store, string newName)
        {
            // Every location is loaded once so that the element and its parent (the location whose
            // AssetId equals the element's ParentId) can both be found in memory.
            var allLocs = store.All(new Location()).ToList();
            var locLoc = allLocs.Where(loc => loc.AssetId == elementId).FirstOrDefault();
            var parentLocation = locLoc == null ? null : allLocs.FirstOrDefault(loc => loc.AssetId == locLoc.ParentId);
            
            if (locLoc != null)
            {
                // The renamed location goes into the update batch even when this store has no
                // parent for it and UpdatePath changes nothing.
                var updateLocs = new List<Location> { locLoc };
                locLoc.Name = newName;
                updateLocs.Append(UpdatePath(locLoc, allLocs, parentLocation));

                store.UpdateMany(updateLocs);
            }
        }

        /// <summary>
        /// Sets currentLoc.Path to the parent's NameAndPath and then recurses into each child
        /// (locations whose ParentId is currentLoc's AssetId), passing currentLoc as their parent;
        /// because the path is set before recursing, children read the updated value. For example,
        /// renaming B under A gives B.Path = A.NameAndPath, and each child C of B then gets C.Path
        /// = B.NameAndPath with the new name. Without a parent, nothing changes and an empty list
        /// is returned.
        /// </summary>
        private static IList<Location> UpdatePath(Location currentLoc, IList<Location> locations, Location parentLocation)
        {
            var updatedLocs = new List<Location>();
            if (parentLocation != null)
            {
                var locPath = parentLocation.NameAndPath;
                currentLoc.Path = locPath;
                var children = locations.Where(loc => loc.ParentId == currentLoc.AssetId).ToList();
                foreach (var loc in children)
                {
                    updatedLocs.Append(UpdatePath(loc, locations, currentLoc));
                }

                updatedLocs.Add(currentLoc);
            }

            return updatedLocs;
        }

        public bool UseDebug { get; set; }

        /// <summary>
        /// Clearing the store removes the server location, so the next VerifyIsInitialized finds
        /// none and IsNewConnection reports a new connection, which leads to a full reload.
        /// </summary>
        private void ClosedDatabase()
        {
            Log.It(LogAt.Info, "DatabaseClosed - LocationService", () =>
            {
                // Exceptions are logged and not rethrown from the event handler.
                try
                {
                    isInitialized = false;
                    Log.AtInfo("LocationService closing connection");
                    locStore.Transaction(s => s.DeleteMany(s.All(new Location())));
                }
                catch (Exception e)
                {
                    e.Log("Failed to close location service");
                }
            });
        }

        private void InitializeDatabase()
        {
            Log.It(LogAt.Info, "DatabaseInitialized - LocationService", () =>
            {
                try
                {
                    // Cleared first so that VerifyIsInitialized does not return early and checks
                    // the newly opened database.
                    isInitialized = false;
                    VerifyIsInitialized();
                }
                catch (Exception e)
                {
                    e.Log("Failed to initialize location service");
                }
            });
        }

        /// <summary>
        /// Returns false without doing anything when no preference-store database is active;
        /// otherwise it reloads or syncs and returns true.
        /// </summary>
        private bool VerifyIsInitialized()
        {
            if (isInitialized)
                return isInitialized;

            var activeDatabase = preferenceStore.All(new Database()).FirstOrDefault(db => db.IsActive);
            if (activeDatabase == null)
                return isInitialized;

            // The Server-typed location records which connection was last loaded; its Database and
            // Server are compared with the active database below.
            var databaseConnection = locStore.All(new Location()).FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Server);
            bool needsNewContext = false;
            var currentContext = editStore.All(new Location()).FirstOrDefault();
            // An empty edit store discards the stored server location, which forces a full reload.
            if (currentContext == null)
            {
                Log.AtError("No Locations in edit store!");
                databaseConnection = null;
            }
            else if (activeDatabase.Type != DatabaseType.File)
            {
                // For any database that is not File-typed, the edit context must still exist by Id
                // in the crash store; if it does not, a reload is forced and the context is
                // replaced by the root.
                var currentContextExists = crashStore.All(new Location())
                    .FirstOrDefault(l => l.Id == currentContext.Id);

                if (currentContextExists == null)
                {
                    Log.AtError($"Current context no longer exists in configuration: {currentContext.NameAndPath}");
                    databaseConnection = null;
                    needsNewContext = true;
                }
            }

            // Example: the stored root is on server S with database D1; if the active database is
            // D1 on S the store is synced, and if it is D2 a full reload runs.
            if (IsNewConnection(activeDatabase, databaseConnection))
            {
                MakeNewConnection(needsNewContext);
            }
            else
            {
                Log.AtInfo("location service syncing store and provider");
                SyncStoreWithProvider(databaseConnection);
            }

            // Also set when MakeNewConnection returned early because the provider had no servers,
            // so later calls skip work until the next database event.
            isInitialized = true;

            return isInitialized;
        }

        /// <summary>
        /// Runs a full reload: clears the store, takes the first Server element under the empty
        /// root, loads its hierarchy and marks the default selection.
        /// </summary>
        private void MakeNewConnection(bool forceChangeConnection)
        {
            Log.AtInfo("Location Service Making New Connection");
            // these are removed on OnClosed - but leave incase it has not been canceled
            locStore.Transaction(s => s.DeleteMany(s.All(new Location())));

            var serverIds = assetProvider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Server);
            if (serverIds.Count <= 0)
                return;

            var root = assetProvider.GetElement(serverIds.First());
            // A root with no time range gets the hour ending at the provider's server time; for
            // example, a server time of 10:00 gives 09:00 to 10:00.
            if (root.StartTime == DateTime.MinValue || root.EndTime == DateTime.MinValue)
            {
                var endTime = assetProvider.GetServerTime();
                var startTime = endTime.Subtract(TimeSpan.FromHours(1));

                CoreConfigurationHelper.UpdateRootLocation(root, startTime, endTime);
            }

            UI.RaiseCommandHandlers(CmsCommands.NavigateBookmarkTime, root);

            var currentContext = editStore.All(new Location()).FirstOrDefault();

            // The previous context is kept only when no reload is forced and it belongs to the
            // same database as the new root; otherwise defaults are chosen under the root.
            var allLocations = GetAllLocations(root);
            if (forceChangeConnection ||
                currentContext == null ||
                currentContext.Database != root.Database)
            {
                currentContext = root;
            }

            // Locations are added before defaults are chosen; the chosen locations are the same
            // objects and are written again once IsSelected is set.
            locStore.AddMany(allLocations);

            var newDefaults = SelectDefaultPoints(currentContext, allLocations);
            foreach (var loc in newDefaults)
            {
                Log.AtInfo($"Setting initial selection: {loc.Name}");
            }

            locStore.UpdateMany(newDefaults);
        }

        /// <summary>
        /// Builds the list from the root, the typed elements under it and FillOutHierarchy's walk.
        /// Unless UseDebug is set, instrument tags and everything typed under them are removed by
        /// AssetId, and duplicates by Id are dropped. On an exception, the list built up to that
        /// point is returned without filtering or deduplication.
        /// </summary>
        private List<Location> GetAllLocations(Location root)
        {
            List<Location> allLocs = new List<Location>{ root };

            try
            {
                allLocs.Append(GetLocationsUnderRoot(root.AssetId));
                allLocs.Append(FillOutHierarchy(root, allLocs));

                if (!UseDebug)
                {
                    var instruments = assetProvider.GetElements(root.AssetId, NormevexAFElementType.InstrumentTag);
                    HashSet<Guid<IAsset>> instrumentLocations = new HashSet<Guid<IAsset>>(instruments.Concat(instruments.SelectMany(l => GetLocationsUnderRoot(l.AssetId))).Select(l => l.AssetId));
                    allLocs = allLocs.Where(loc => !instrumentLocations.Contains(loc.AssetId)).ToList();
                }

                return allLocs.DistinctBy(p => p.Id).ToList();
            }
            catch (Exception e)
            {
                e.Log("Failed to get all locations.");
                return allLocs;
            }
        }

        /// <summary>
        /// The in modifier passes the Guid by read-only reference; the provider is queried once per
        /// entry in locationTypesToRetrieve.
        /// </summary>
        private IList<Location> GetLocationsUnderRoot(in Guid<IAsset> root)
        {
            IList<Location> allLocs = new List<Location>();
            foreach (var type in locationTypesToRetrieve)
            {
                var typeLocs = assetProvider.GetElements(root, type);
                allLocs.Append(typeLocs);
            }

            return allLocs;
        }

        /// <summary>
        /// Recursively walks the provider's children from root, descends only into children whose
        /// AssetId is not already in templatedLocations, and adds each visited node after its
        /// descendants, including root itself.
        /// </summary>
        private IList<Location> FillOutHierarchy(Location root, IList<Location> templatedLocations)
        {
            List<Location> addedLocations = new List<Location>();
            var children = assetProvider.GetChildren(root);
            // A null or empty child list ends the recursion at this node.
            if (children != null && children.Count > 0)
            {
                foreach (var childLoc in children)
                {
                    if (templatedLocations.All(loc => loc.AssetId != childLoc.AssetId))
                    {
                        addedLocations.Append(FillOutHierarchy(childLoc, templatedLocations));
                    }
                }
            }

            addedLocations.Add(root);
            return addedLocations;
        }

        /// <summary>
        /// Reports a new connection when there is no stored server location, or when its Database
        /// or Server differs from the active database's DatabaseName or ServerName.
        /// </summary>
        private static bool IsNewConnection(Database databaseConnection, Location rootLoc)
        {
            return rootLoc == null ||
                   rootLoc.Database != databaseConnection.DatabaseName ||
                   rootLoc.Server != databaseConnection.ServerName;
        }

        /// <summary>
        /// Incremental sync: adds provider elements missing locally by AssetId, deletes local
        /// locations the provider no longer returns, and replaces locations whose Name or
        /// Description has changed.
        /// </summary>
        private void SyncStoreWithProvider(Location rootLoc)
        {
            if (rootLoc == null)
                return;

            var elementsInProvider = GetLocationsUnderRoot(rootLoc.AssetId);

            var missingLocations = new List<Location>();
            foreach (var elementInProvider in elementsInProvider)
            {
                // locStore.All is queried once per provider element, so the cost grows with both
                // the provider count and the local count.
                var local = locStore.All(new Location()).FirstOrDefault(l => l.AssetId == elementInProvider.AssetId);
                if (local == null)
                {
                    missingLocations.Add(elementInProvider);
                }
            }

            var deletedLocations = new List<Location>();
            var updatedLocations = new List<Location>();
            foreach (var locationStoredLocally in locStore.All(new Location()))
            {
                var elementFromProvider = assetProvider.GetElement(locationStoredLocally.AssetId);
                // Locations with an empty AssetId are kept even though the provider returns
                // nothing for them.
                if (elementFromProvider == null && locationStoredLocally.AssetId != Guid.Empty)
                {
                    deletedLocations.Add(locationStoredLocally);
                    continue;
                }

                // StreamSet locations are not refreshed from the provider by this sync.
                if (elementFromProvider != null &&
                    locationStoredLocally.AssetType != NormevexAFElementType.StreamSet)
                {
                    if (
                        elementFromProvider.Name != locationStoredLocally.Name ||
                        elementFromProvider.Description != locationStoredLocally.Description)
                    {
                        var updated = elementFromProvider.Clone();
                        // The clone takes the local Id so that the update targets the existing
                        // record.
                        updated.Id = locationStoredLocally.Id;
                        updatedLocations.Add(updated);
                    }
                }
            }

            // The transaction is opened only when something changed; within it, deletes run before
            // adds and updates.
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

        /// <summary>
        /// Chooses the initial selection under context. The first choice is the bearing pair of the
        /// first Machine descendant. Failing that, among the Point and CalculatedPoint descendants
        /// it takes a tacho, then a point with an FFT, then a point with a primary child, and
        /// finally the first point.
        /// </summary>
        private List<Location> SelectDefaultPoints(Location context, IList<Location> availableLocations)
        {
            var selected = new List<Location>();

            // Ordering by Description concatenated with Name keeps the chosen machine the same
            // across reloads of the same hierarchy.
            var testSet = availableLocations.Where(loc => loc.AssetType == NormevexAFElementType.Machine && IsDescendentOf(context, loc, availableLocations)).OrderBy(l => l.Description + l.Name).FirstOrDefault();
            if (testSet != null)
            {
                selected = SelectBearing(testSet, availableLocations);
                if (selected.Any())
                    return selected;
            }

            var pointsToSelectFrom = availableLocations.Where(loc =>
                    (loc.AssetType == NormevexAFElementType.Point || loc.AssetType == NormevexAFElementType.CalculatedPoint) &&
                    IsDescendentOf(context, loc, availableLocations))
                .OrderBy(l => l.Description + l.Name).ToList();

            if (!pointsToSelectFrom.Any())
            {
                return selected;
            }

            bool IsPhase(Location point)
            {
                // Reads the Channel Type attribute at the current UTC time and compares its text
                // with the phase trigger string.
                var channelType = assetProvider.GetAttributeValue(point.AssetId, "Channel Type", DateTime.UtcNow);
                return channelType?.ToString() == Strings.Gen_PhaseTrigger;
            }
            
            // A tacho has a non-null, non-empty Speed Reference ID and is not a phase trigger.
            bool IsTacho(Location point)
            {
                var speedId = assetProvider.GetAttributeValue(point.AssetId, "Speed Reference ID", DateTime.UtcNow);
                return speedId != null && !speedId.Equals(Guid.Empty) && !IsPhase(point);
            }

            bool HasFft(Location p)
            {
                return !IsPhase(p) && assetProvider.GetElements(p.AssetId, NormevexAFElementType.Fft).Any();
            }

            // Each child's Is Primary attribute is converted to bool; a null value converts to
            // false.
            bool HasPrimaryChild(Location p)
            {
                IList<Location> children = assetProvider.GetChildren(p);
                return children.Any(m => Convert.ToBoolean(assetProvider.GetAttributeValue(m.AssetId, "Is Primary", DateTime.UtcNow)));
            }

            // Default select tacho
            var tacho = pointsToSelectFrom.FirstOrDefault(IsTacho);
            selected.Append(tacho);

            // Each fallback runs only when the earlier steps chose nothing.
            if (!selected.Any())
            {
                var fftPoint = pointsToSelectFrom.FirstOrDefault(HasFft);
                if (fftPoint != null) 
                    selected.Add(fftPoint);
            }

            if (!selected.Any())
            {
                var primaryPoint = pointsToSelectFrom.FirstOrDefault(HasPrimaryChild);
                if (primaryPoint != null) 
                    selected.Add(primaryPoint);
            }

            if (!selected.Any())
            {
                selected = pointsToSelectFrom.Take(1).ToList();
            }

            // IsSelected is set on objects from availableLocations, which the caller writes back
            // with UpdateMany.
            foreach (var p in selected)
            {
                p.IsSelected = true;
            }
            
            return selected;
        }

        /// <summary>
        /// Reads BearingFirstId and BearingSecondId from the given machine at the provider's server
        /// time, selects the locations whose AssetId matches, and marks them selected.
        /// </summary>
        private List<Location> SelectBearing(Location bearing, IList<Location> availableLocations)
        {
            List<Location> selected = new List<Location>();

            var first = bearing == null ? null : assetProvider.GetAttributeValue(bearing.AssetId, "BearingFirstId", assetProvider.GetServerTime());
            var second = bearing == null ? null : assetProvider.GetAttributeValue(bearing.AssetId, "BearingSecondId", assetProvider.GetServerTime());

            // The cast requires each attribute value to be a boxed Guid; a value of any other type
            // throws InvalidCastException.
            Guid firstIdLookup = first != null ? (Guid)first : Guid.Empty;
            Guid secondIdLookup = second != null ? (Guid)second : Guid.Empty;

            var firstLoc = availableLocations.FirstOrDefault(loc => loc.AssetId == firstIdLookup);
            var secondLoc = availableLocations.FirstOrDefault(loc => loc.AssetId == secondIdLookup);

            if (firstLoc != null)
            {
                firstLoc.IsSelected = true;
                selected.Add(firstLoc);
            }

            if (secondLoc != null)
            {
                secondLoc.IsSelected = true;
                selected.Add(secondLoc);
            }

            return selected;
        }

        /// <summary>
        /// Handles the crash-store name notification. For a machine, the new name is written onto
        /// the location whose AssetId equals the machine's AssetId, when that location is in the
        /// store. Any other record goes through the path update, but only when
        /// the property is Name.
        /// </summary>
        private void NameAttributeUpdated(Record rec, object propValue, string propName, dynamic config)
        {
            var location = rec as Location;
            if (location == null) 
                return;

            // For a machine, only locStore's copy is renamed; no paths are rewritten and the other
            // stores are not touched.
            if (location.AssetType == NormevexAFElementType.Machine)
            {
                var allLocs = locStore.All(new Location());
                var mach = allLocs.FirstOrDefault(loc => loc.AssetId == location.AssetId);
                if (mach != null)
                {
                    mach.Name = propValue.ToString();
                    locStore.Update(mach);
                }
            }
            else if (propName == "Name")
            {
                // Routes to the Guid overload, which renames and re-paths the element in all three
                // stores.
                NameAttributeUpdated(location.AssetId, propValue.ToString());
            }
        }
    }
}
