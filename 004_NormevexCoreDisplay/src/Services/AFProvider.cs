/*
 * Connects the display layer to one PI AF database at a time and turns its elements and attributes
 * into application Location and AssetAttribute objects. Public Connect or SetDatabase lead to
 * InitializeDatabase, which runs the private Connect under a write lock, then Initialize (culture,
 * PropertyMap, templates, categories), then ConnectPiServer for rack-referenced PI Data Archives,
 * and finally raises DatabaseInitializedEvent, which starts a background warm-up of the unit
 * cache. Reads go through EnsureConnected and several caches (elements by id, id lists by root and
 * type, units), all emptied by ClearCache whenever the database changes or closes. Attribute keys
 * are translated to AF paths by the culture-specific PropertyMap, and a few command keys are
 * answered before that mapping. Writes go through SetAttributeValue, which raises
 * AttributeUpdatedEvent on a worker task after a successful change.
 */
using Normevex.Core.Client.Display;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Extensions;
using Setpoint.Core;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;
using Guid = System.Guid;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Implements the AF-specific provider interfaces on top of ProviderPreferences and overrides
    /// its protected hooks (GetAttributeToUse, GetUomForAssetAttribute, GetPreferredElement and
    /// others), so the preference logic in the base class resolves attributes and units through AF.
    /// The instance state (db, uomDb, caches, template and category maps) describes exactly one
    /// connected database and is replaced as a whole on reconnect.
    /// </summary>
    public class AFProvider : ProviderPreferences, IAFProviderType, IAFProvider, IProviderType, IProviderEvents, IProviderEventsType
    {
        /// <summary>
        /// Set to true by Initialize and cleared by the first CanSetAttributeValue call, so
        /// AFHelper permission checks receive true only on the first edit check after each
        /// initialization; CanSupportBandpass passes whatever value it holds at that moment.
        /// </summary>
        private bool showErrorLog;
        /// <summary>
        /// Thresholds for IsSupportedByAfSdk, which compares them with AfSdkVersion using &lt;=;
        /// they are floats, so callers should pass these constants rather than computing versions.
        /// </summary>
        public const float AfSDKVersion2017 = 2.09f;
        public const float AfSDKVersion2017R2 = 2.090005f;
        public const float AfSDKVersion2018 = 2.1f;
        public const float AfSDKVersion2018R2 = 2.100005f;

        /// <summary>
        /// When an attribute key contains this marker, GetAttributeValueInner reads from the
        /// element's parent and removes as many leading characters as the marker is long, so
        /// "Parent!Speed" becomes "Speed".
        /// </summary>
        public const string ParentReference = "Parent!";
        /// <summary>
        /// Command keys tested with StartsWith in GetAttributeValueInner before any PropertyMap
        /// translation; they never reach AF attribute lookup.
        /// </summary>
        public const string AssetPath = "!AssetPath";
        public const string ParentBranchCommand = "!ParentBranch";
        public const string AssetName = "!AssetName";

        /// <summary>
        /// When non-empty, GetCulture uses this name instead of the culture read from the database;
        /// it is only consulted while a database is connected.
        /// </summary>
        public string AFCultureOverride { get; set; }
        /// <summary>
        /// Assigned from outside; IsSupportedByAfSdk and GetAfSdkVersion read it, and it stays 0
        /// until set, which makes every positive threshold unsupported.
        /// </summary>
        public float AfSdkVersion { get; set; }
        /// <summary>
        /// When true, IsActive, SetDatabase and ReInitialize report success without opening or
        /// touching an AF database.
        /// </summary>
        public bool WritePiDataOnly { get; set; }

        /// <summary>
        /// Recomputed by Initialize from templateMap: true only when both a Measurement and a
        /// Waveform template were found.
        /// </summary>
        private bool hasMeasurementAndWaveformTemplates = true;
        /// <summary>
        /// Reset to false whenever db is replaced or closed; EnsureConnected refreshes the database
        /// on the first call after that and sets it to true, so later calls skip the refresh.
        /// </summary>
        private bool hasEnsured = false;
        /// <summary>
        /// The connected AF database, or null when disconnected. It is written under the write lock
        /// in Connect and Close, while EnsureConnected takes the read lock only long enough to copy
        /// the reference.
        /// </summary>
        private AFDatabase db;
        private UOMDatabase uomDb;
        /// <summary>
        /// Synthetic root location built lazily by GetRoot; ClearCache nulls it so the next
        /// database supplies its own server and database names.
        /// </summary>
        private Location rootElement;
        /// <summary>
        /// Translates application keys to AF attribute paths and enumeration types. Initialize
        /// replaces it with one built for the database culture; ClearCache resets it to the current
        /// UI culture until the next initialization.
        /// </summary>
        private PropertyMap propertyMap = new PropertyMap(CultureInfo.CurrentCulture);
        /// <summary>
        /// Guards replacement of db in Connect and Close; the default ReaderWriterLockSlim policy
        /// forbids recursion, so code that holds the write lock must not call methods that take the
        /// read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim dbConnectionLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Element type to AF template, filled by InitializeTemplates. Every type that method adds
        /// is present as a key even when no template was found, in which case the value is null;
        /// GetElementType searches this map by value.
        /// </summary>
        private readonly Dictionary<NormevexAFElementType, AFElementTemplate> templateMap =
            new Dictionary<NormevexAFElementType, AFElementTemplate>();

        /// <summary>
        /// Element type to AF element category, filled by InitializeCategories; Generic is stored
        /// with a null value on purpose so GetACategory returns null for it instead of falling
        /// back.
        /// </summary>
        private readonly Dictionary<NormevexAFElementType, AFCategory> categoryMap =
            new Dictionary<NormevexAFElementType, AFCategory>();

        /// <summary>
        /// Memo for GetAttributeUOM keyed by attribute ID, including null results, so each
        /// attribute's unit is worked out once per connection.
        /// </summary>
        private readonly Dictionary<Guid, UOM> attributeIdToUOM = new Dictionary<Guid, UOM>();
        /// <summary>
        /// AFElement cache keyed by element Guid; the key function returns the id itself, and every
        /// lookup in this class uses the region name "GetElement". GetElementsNoCache also seeds it
        /// with bulk-loaded elements.
        /// </summary>
        private readonly Cache<AFElement, Guid, Guid> elementCache = new Cache<AFElement, Guid, Guid>((id, s) => id, 5000, true);

        /// <summary>
        /// Caches GetGuids results. The key is the string form of the root asset id, then the
        /// element type, then the region name passed to Check, so the same root queried for
        /// Measurement and for Waveform is stored separately.
        /// </summary>
        private readonly Cache<IList<Guid<IAsset>>, string, Tuple<Guid<IAsset>, NormevexAFElementType>> guidCache
            = new Cache<IList<Guid<IAsset>>, string, Tuple<Guid<IAsset>, NormevexAFElementType>>((typeTuple, s) => typeTuple.Item1 + typeTuple.Item2.ToString() + s, 5000, true);

        /// <summary>
        /// Caches GetUnitFromUOM results under the lowercased AF unit name followed by its
        /// lowercased abbreviation.
        /// </summary>
        private readonly Cache<Unit, string, string> unitsCache = new Cache<Unit, string, string>((id, s) => id, 100, true);
        /// <summary>
        /// Holds two kinds of entries: unit lookups keyed by lowercased name plus description
        /// (GetUnitOfMeasurement) and per-attribute units keyed by lowercased asset id plus
        /// attribute name (GetUom and PopulateUomCacheInner). It is concurrent because the warm-up
        /// tasks write to it from worker threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> uomCache = new ConcurrentDictionary<string, object>();

        private Database connectionInfo;
        /// <summary>
        /// Database schema version from AFHelper.GetDatabaseVersion at connect time; 0 triggers a
        /// warning dialog, and several branches switch behavior on it (&lt;= 2, &lt; 18, &lt; 19).
        /// </summary>
        private int afDbVersion;
        private readonly IStore locationStore;
        private readonly IAFSubscriptionEvents subscriptionEvents;
        private readonly IAFSubscription subscriptionService;
        /// <summary>
        /// Set for the length of InitializeDatabase; a second call arriving meanwhile returns at
        /// once, and GetGuids returns an empty list while it is set.
        /// </summary>
        private volatile bool isInitializing;
        /// <summary>
        /// Static, so it is shared by every provider instance and rebuilt by whichever instance
        /// last ran InitializeTemplates.
        /// </summary>
        private static readonly List<string> assetTemplateList = new List<string>();

        public static IEnumerable<string> AssetTemplateList => assetTemplateList;

        /// <summary>
        /// The constructor only stores dependencies; it subscribes PopulateUomCache so that every
        /// successful database initialization starts a background unit-cache warm-up.
        /// </summary>
        public AFProvider(IStore preferencesStore, IStore locationStore, IStore templateStore,
            IAFSubscription afSubscriptionService,
            IAFSubscriptionEvents afSubscriptionEvents) : base(preferencesStore, templateStore)
        {
            this.locationStore = locationStore;
            this.subscriptionEvents = afSubscriptionEvents;
            this.subscriptionService = afSubscriptionService;
            DatabaseInitializedEvent += PopulateUomCache;
        }

        public bool IsDebug {get;set; }

        /// <summary>
        /// Hooks the AF subscription events to this provider; calling it twice subscribes the
        /// handlers twice, so each change would then be handled twice. Failures are logged rather
        /// than thrown.
        /// </summary>
        public void Start()
        {
            try
            {
                if (subscriptionEvents != null)
                {
                    subscriptionEvents.ElementsAddedEvent += ElementsAdded;
                    subscriptionEvents.ElementsUpdatedEvent += ElementsUpdated;
                    subscriptionEvents.ElementsDeletedEvent += ElementsDeleted;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to Connect");
            }
        }

        /// <summary>
        /// Runs after a successful Connect. EnsureConnected runs first because Connect leaves
        /// hasEnsured false, so this call refreshes the new database before the culture, templates
        /// and categories are read from it. Returns false when no database is set.
        /// </summary>
        private bool Initialize()
        {
            // ensure that the db is connected
            if (!EnsureConnected())
            {
                return false;
            }

            Log.AtDebug("Initializing AF");
            showErrorLog = true;

            // The PropertyMap must be built from the database culture before anything translates
            // attribute keys, because all later path mapping goes through it.
            propertyMap = new PropertyMap(GetCulture());
            InitializeTemplates();
            InitializeCategories();
            // Reloads enumeration sets from the server so enumeration values read later map to
            // current set definitions.
            db.EnumerationSets.Refresh();
            // Both templates must be present; if either lookup in InitializeTemplates came back
            // null the key still exists, so ContainsKey alone is true whenever both keys were
            // added.
            hasMeasurementAndWaveformTemplates = templateMap.ContainsKey(NormevexAFElementType.Measurement) &&
                          templateMap.ContainsKey(NormevexAFElementType.Waveform);
            return true;
        }

        public event Action DatabaseInitializedEvent;
        public event Action DatabaseClosedEvent;
        public event Action<Guid> AttributeUpdatedEvent;

        /// <summary>
        /// Raises DatabaseInitializedEvent; with no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        public void DatabaseInitialized()
        {
            DatabaseInitializedEvent?.Invoke();
        }

        public void DatabaseClosed()
        {
            DatabaseClosedEvent?.Invoke();
        }

        /// <summary>
        /// Registration is delegated entirely to the passed service; nothing is stored here.
        /// </summary>
        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Raises AttributeUpdatedEvent on a thread-pool task so callers such as SetAttributeValue
        /// and the subscription handler do not wait for listeners; an exception thrown by a
        /// listener stays inside that task.
        /// </summary>
        public void AttributeUpdated(Guid assetId)
        {
            Task.Factory.StartNew(() => AttributeUpdatedEvent?.Invoke(assetId));
        }

        /// <summary>
        /// InitializeDatabase raises DatabaseInitializedEvent on the connecting thread, so the
        /// warm-up is moved to Task.Run to keep connection from waiting on it.
        /// </summary>
        private void PopulateUomCache()
        {
            Task.Run(() => PopulateUomCacheInner());
        }

        /// <summary>
        /// This will return the version of the AF database that we are connected to, not to be confused
        /// with the AFSDK version or supported functionality that is determined by the versions.
        /// </summary>
        /// <returns></returns>
        public int GetVersion() => afDbVersion;

        /// <summary>
        /// Returns true when the running SDK version is at least the required one, for example
        /// AfSdkVersion 2.1f against AfSDKVersion2017 gives true, while 2.09f against
        /// AfSDKVersion2018 gives false.
        /// </summary>
        public bool IsSupportedByAfSdk(float minVersionNeeded)
        {
            return minVersionNeeded <= AfSdkVersion;
        }

        public string GetAfSdkVersion()
        {
            return ApplicationModule.ConvertFloatToVersionString(AfSdkVersion);
        }

        /// <summary>
        /// Precedence is AFCultureOverride, then the culture stored in the database, then the
        /// current culture; without a database the current culture is returned even if an override
        /// is set. An invalid culture name is logged and falls back to the current culture.
        /// </summary>
        public CultureInfo GetCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            if (null != db)
            {
                var dbCultureString = AFCultureOverride;
                if (AFCultureOverride.IsNullOrEmpty())
                    dbCultureString = AFHelper.GetDatabaseCulture(db);
                if (dbCultureString.IsNotNullOrEmpty())
                {
                    try
                    {
                        culture = new CultureInfo(dbCultureString, false);
                    }
                    catch (Exception e)
                    {
                        e.Log($"Failed to set culture: {dbCultureString}");
                        culture = CultureInfo.CurrentCulture;
                    }
                }
            }

            return culture;
        }

        /// <summary>
        /// True only when some Service element carries a "Spectral Band Enabled" attribute and the
        /// current user may create attributes; each missing condition is logged separately.
        /// </summary>
        public bool CanSupportBandpass
        {
            get
            {
                var dbInfo = GetServerAndDatabase();
                // Service elements come through GetGuids with an empty root, so this uses the
                // cached id list and returns false while the provider is disconnected or
                // initializing.
                var hasCorrectProperties = GetAFElements(Normevex.Core.Model.Guid<IAsset>.Empty, NormevexAFElementType.Service).ToList().ConvertAll(e => e as AFElement).Any(e => e != null && e.Attributes.Contains("Spectral Band Enabled"));
                if (!hasCorrectProperties)
                    Log.AtInfo("can not find AF service element with property " + "Spectral Band Enabled");

                var afDb = dbInfo.Item2 as AFDatabase;
                var hasPermissions = AFHelper.CanCreateAttributes(afDb, showErrorLog);
                if(!hasPermissions)
                    Log.AtInfo("current user has insufficient privileges to create AF attributes");

                return hasCorrectProperties && hasPermissions;
            }
        }

        /// <summary>
        /// Uses the PI system's server time only when the database and its connection are present
        /// and connected; otherwise it falls back to the local UTC clock.
        /// </summary>
        public override DateTime GetServerTimeUniversal()
        {
            if (db != null && db.PISystem != null && db.PISystem.ConnectionInfo != null && db.PISystem.ConnectionInfo.IsConnected)
            {
                return db.PISystem.ServerTime.ToUniversalTime();    
            }

            return DateTime.UtcNow;
        }

        public DateTime GetServerTime()
        {
            // Every value read in this class that uses "now" goes through this, so timestamps
            // follow the server clock whenever a connection exists.
            return GetServerTimeUniversal().ToLocalTime();
        }

        /// <summary>
        /// In PI-data-only mode the provider reports itself active without a database; otherwise
        /// active simply means a database is set.
        /// </summary>
        public bool IsActive()
        {
            if (WritePiDataOnly)
            {
                return true;
            }

            return db != null;
        }

        /// <summary>
        /// Everything happens under the write lock so readers never see a half-closed state.
        /// DatabaseClosed is raised while the lock is still held, so its handlers must not call
        /// methods that take the read lock, such as EnsureConnected.
        /// </summary>
        public void Close()
        {
            if (db != null)
            {
                dbConnectionLock.EnterWriteLock();
                try
                {
                    // Reset first so that any later EnsureConnected refreshes again instead of
                    // trusting the old state.
                    hasEnsured = false;
                    db = null;
                    // release current db and close connection
                    if (subscriptionService != null)
                    {
                        // Detaches the subscription service from the closed database.
                        subscriptionService.SetAFDatabase(null);
                    }

                    ClearCache();
                    DatabaseClosed();
                }
                finally
                {
                    dbConnectionLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Stores the connection info even for non-OSIPI types, which is what ConnectionType
        /// reports later; only OSIPI connections are attempted, any other type returns false.
        /// </summary>
        public bool Connect(Database connectionInfo)
        {
            this.connectionInfo = connectionInfo;
            if (connectionInfo.Type == DatabaseType.OSIPI)
            {
                Log.AtDebug(db != null ? "Previous pi connection name: " + db.PISystem.Name + @"\" + db.Name : "No Previous connection");

                Log.AtDebug("Connecting to: " + connectionInfo.ServerName + @"\" + connectionInfo.DatabaseName);
                return SetDatabase(connectionInfo.ServerName, connectionInfo.DatabaseName);
            }

            return false;
        }

        public string GetDatabaseName()
        {
            if (db == null) return string.Empty;
            return db.Name;
        }

        public string GetServerName()
        {
            if (db == null) return string.Empty;
            return db.PISystem.Name;
        }

        public DatabaseType GetSupportedType()
        {
            return DatabaseType.OSIPI;
        }

        /// <summary>
        /// Item1 is the PISystem and Item2 the AFDatabase; both are null while disconnected.
        /// </summary>
        public Tuple<object, object> GetServerAndDatabase()
        {
            return new Tuple<object, object>(db?.PISystem, db);
        }

        /// <summary>
        /// Passes empty domain, user and password, so the private Connect skips explicit
        /// credentials and relies on the current identity or a prompt.
        /// </summary>
        public bool SetDatabase(string serverName, string databaseName)
        {
            if (WritePiDataOnly)
            {
                return true;
            }

            return SetDatabase(serverName, databaseName, "", "", "");
        }

        private bool SetDatabase(string serverName, string databaseName, string domainName, string userName,
            string password)
        {
            return InitializeDatabase(serverName, databaseName, domainName, userName, password);
        }

        /// <summary>
        /// Forces a full reinitialization of the current server and database even though
        /// IsDifferentDB would say nothing changed, which clears all caches and rereads templates;
        /// returns false with no database.
        /// </summary>
        public bool ReInitialize()
        {
            if (WritePiDataOnly)
            {
                return true;
            }

            if(db != null)
            {
                return InitializeDatabase(db.PISystem.Name, db.Name, "", "", "", true);
            }

            return false;
        }

        /// <summary>
        /// Connects and initializes only when the target differs from the current database or
        /// forceInitialize is set; a call for the same database returns true and keeps all caches.
        /// The result is false when connecting or initializing fails, and also when ConnectPiServer
        /// fails.
        /// </summary>
        private bool InitializeDatabase(string serverName, string databaseName, string domainName, string userName,
            string password, bool forceInitialize = false)
        {
            var result = true;

            // Re-entrant calls, for example from event handlers during initialization, return true
            // at once and do nothing.
            if (isInitializing) return result;
            isInitializing = true;

            if (IsDifferentDB(serverName, databaseName) || forceInitialize)
            {
                // only clear cache and initialize if connects, avoiding repeated unnessasary initialize calls and cache resets as 
                // the disconnected store syncs
                ClearCache();

                // Replaces db; on failure db ends up null or partly set and result is false, so
                // Initialize is skipped.
                result = Connect(serverName, databaseName, domainName, userName, password);
                if (result)
                {
                    Log.AtDebug("AF Connection success");
                    result = Initialize();
                    if (result)
                    {
                        // isInitializing is cleared before raising DatabaseInitialized because
                        // handlers (the unit warm-up) call GetGuids, which returns nothing while
                        // the flag is set. The event is raised even when ConnectPiServer failed.
                        result = ConnectPiServer();
                        isInitializing = false;
                        DatabaseInitialized();
                    }
                }
            }

            // Cleared again here for the paths that skipped or failed initialization.
            isInitializing = false;
            return result;
        }

        private bool IsDifferentDB(string serverName, string databaseName)
        {
            // Server and database names are compared case-insensitively, so "SERVER1" and "db"
            // equal "server1" and "DB"; with no database everything counts as different.
            return null == db || String.Compare(db.PISystem.Name, serverName, true) != 0 || String.Compare(db.Name, databaseName, true) != 0;
        }

        /// <summary>
        ///     When connecting to an AF database, it is possible to have multiple PI Data Archive/Asset Server combinations. This
        ///     can be setup through multiple PI Systems, or through the PI Systems.PreferredServers parameter.
        ///     Additionally, a single AF database may have the same exact attribute name referencing different Points - one for
        ///     each archive/asset server pair. This can lead to odd behavior where the updates to the attributes are writing to
        ///     what appears to be the correct Attribute name, but the data type may be different - one will write to one server,
        ///     while the other server will use another server. Research and inquiries have suggested that there is a correlation
        ///     between PI_LoggedOnDirectory tags and the opening of ALL PI Servers configured. So in this case normal AF methods
        ///     do not work - instead it is required to connect to the PI Server before connecting to the AF Database (need
        ///     confirmation????). We need to explictly connect to the PI Servers matching each name in the AF
        ///     Server's PI_LoggedOnDirectory setting.
        /// </summary>
        /// <returns></returns>
        private bool ConnectPiServer()
        {
            // Returns false if any step throws, including the explicit exception for a server that
            // stays disconnected.
            var connected = true;
            try
            {
                // Only logs the configured authentication options.
                foreach (var authOption in PIServers.AuthenticationOptions)
                {
                    Log.AtInfo("Authentication Protocol: " +
                               Enum.GetName(typeof(PIAuthenticationOption), authOption));
                }

                // Lists every Rack element in the database, sorted by ID with no count limit;
                // templateMap always has a Rack key after InitializeTemplates.
                var racks = AFHelper.GetElements(db, templateMap[NormevexAFElementType.Rack], AFSortOrder.Ascending, AFSortField.ID, null, int.MaxValue, this);
                racks.Each(rack =>
                {
                    if (null != rack)
                    {
                        // Reads the rack's "PI Server Name" attribute through the normal
                        // PropertyMap path at current server time; racks without a value are
                        // skipped.
                        var piServerName = GetAttributeValue(rack.Id(), "PI Server Name", GetServerTime());
                        if (piServerName != null)
                        {
                            var server = PIServer.FindPIServer(piServerName.ToString());
                            if (server != null)
                            {
                                try
                                {
                                    // A failed silent connect is logged and retried with an
                                    // interactive prompt.
                                    server.Connect();
                                }
                                catch (Exception e)
                                {
                                    e.Log("Failed to connect to PI Server: " + server.Name);
                                    server.ConnectWithPrompt();
                                }

                                // Throwing here exits the whole loop into the outer catch, so
                                // racks after the failing one are not tried and the method returns
                                // false.
                                if (!server.ConnectionInfo.IsConnected)
                                    throw new PIServerConnectionException(server.Name);
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                e.Log("Failed to ConnectToPiServer");
                connected = false;
            }

            return connected;
        }

        /// <summary>
        /// The database reference is copied under the read lock and refreshed outside it, so a slow
        /// Refresh does not block Connect or Close. Returns false when there is no database; the
        /// refresh happens once per new database, after which the cached hasEnsured is returned.
        /// </summary>
        private bool EnsureConnected()
        {
            dbConnectionLock.EnterReadLock();

            AFDatabase localDb;
            try
            {
                localDb = db;
            }
            finally
            {
                dbConnectionLock.ExitReadLock();
            }

            if (null != localDb && !hasEnsured)
            {
                // A unique key lets Log.Start and Log.Lap time this refresh without clashing with
                // other timings running at the same moment.
                var logGuid = Guid.NewGuid().ToString();
                Log.Start(logGuid);

                localDb.Refresh();
                Log.Lap(logGuid, "Ensure Connected");

                if (!localDb.PISystem.ConnectionInfo.IsConnected)
                {
                    hasEnsured = false;
                }

                hasEnsured = true;
            }
            else if (localDb == null)
            {
                hasEnsured = false;
            }

            return hasEnsured;
        }

        private PISystem GetPiSystem(string serverName)
        {
            // Looks up the PI system by name in the locally known PISystems collection.
            var servers = new PISystems();
            return servers[serverName];
        }

        /// <summary>
        /// Holds the write lock for the whole attempt and sets db to null first, so readers see
        /// either the old state or the new database, never a mix. Each failing check throws into
        /// the catch, which logs the server and database and returns false.
        /// </summary>
        private bool Connect(string serverName, string databaseName, string domainName, string userName,
            string password)
        {
            var result = true;
            Log.AtDebug("AF Provider connecting to DB");
            dbConnectionLock.EnterWriteLock();
            try
            {
                db = null;
                var piServerName = this.GetPiSystem(serverName);

                // Explicit credentials are used only when both user name and password are
                // non-empty.
                if (userName.IsNotNullOrEmpty() && password.IsNotNullOrEmpty())
                {
                    var creds = new NetworkCredential(userName, password, domainName);
                    piServerName.Connect(creds);
                }

                if (null != piServerName)
                {
                    // Connects without credentials when not already connected, and falls back to
                    // an interactive prompt if that throws.
                    if (!piServerName.ConnectionInfo.IsConnected)
                    {
                        try
                        {
                            piServerName.Connect();
                        }
                        catch (Exception)
                        {
                            Log.AtInfo("Retrying with prompt");
                            piServerName.ConnectWithPrompt();
                        }
                    }

                    // The database is chosen only if the server lists it and the connection is up;
                    // otherwise db stays null and the check below throws.
                    if (piServerName.Databases.Contains(databaseName) && piServerName.ConnectionInfo.IsConnected)
                    {
                        db = piServerName.Databases[databaseName];
                        uomDb = piServerName.UOMDatabase;
                        // Refreshes the new database and resets hasEnsured, so the EnsureConnected
                        // call in Initialize refreshes once more.
                        db.Refresh();
                        hasEnsured = false;
                        afDbVersion = AFHelper.GetDatabaseVersion(db);
                        // A version of 0 means no schema version was found; the warning is shown
                        // on the UI thread via UI.Update, and connection continues.
                        if (afDbVersion == 0)
                        {
                            UI.Update(() =>
                                UI.MessageBox.Show(UI.MainControl as Window,
                                string.Format(Setpoint.Core.Strings.PIAFDatabaseNoDbVersion, db.Name),
                                MessageBoxButton.OK, MessageBoxImage.Warning));
                        }
                    }
                }

                // These checks turn each missing piece into an exception so the catch below
                // reports a single message and returns false.
                if (null == db)
                {
                    throw new Exception("AF Database is null");
                }

                if (!db.PISystem.ConnectionInfo.IsConnected)
                {
                    throw new Exception("AF Database is not connected");
                }

                if (null == uomDb)
                {
                    throw new Exception("UOM Database is null");
                }

                // we cannot setup subscription if the connection info is not populated - this is also more accurate to say 
                // that we are connected (we cannot assume that we can connect if our provider.Current.ConnectionInfo failed to connect
                // then we cannot get necessary information to setup the connection) 
                if (!uomDb.PISystem.ConnectionInfo.IsConnected)
                {
                    throw new Exception("UOM Database is not connected");
                }

                // we set these at the end of connection, if we got this far, our db must be available
                if (subscriptionService != null)
                {
                    // Subscriptions are pointed at the new database only after every check has
                    // passed.
                    subscriptionService.SetAFDatabase(db);    
                }
            }
            catch (Exception e)
            {
                Log.AtError($"Failed to connect to AF Database ({serverName}\\{databaseName}): {e.Message}");
                result = false;
            }
            finally
            {
                dbConnectionLock.ExitWriteLock();
            }

            return result;
        }

        /// <summary>
        /// Walks Parent links from the child upward, inserting each at the front, so the list is
        /// ordered root first and ends with the child itself. The leading null becomes the
        /// synthetic root from GetRoot; for C under B under top-level A the result is [root, A, B,
        /// C]. Disconnected calls return an empty list.
        /// </summary>
        public IList<Normevex.Core.Domain.CMS.Location> GetAncestors(Location childElement)
        {
            var result = new List<Location>();
            if (EnsureConnected())
            {
                var e = GetAFElement(childElement.AssetId);
                var hierarchy = new List<AFElement>();
                while (null != e)
                {
                    hierarchy.Insert(0, e);
                    e = e.Parent;
                }

                hierarchy.Insert(0, null);
                foreach (var elementItem in hierarchy)
                {
                    if (null != elementItem)
                    {
                        result.Add(CreateLocation(elementItem.Id()));
                    }
                    else
                    {
                        result.Add(GetRoot());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// An empty AssetId means the root, whose children are the database's top-level elements.
        /// For any other parent, children using the Measurement or Waveform template and
        /// Diagram-typed children are left out.
        /// </summary>
        public IList<Location> GetChildren(Location parentElement)
        {
            var result = new List<Location>();
            if (EnsureConnected())
            {
                if (Guid.Empty == parentElement.AssetId)
                {
                    foreach (var elementItem in db.Elements.Select(x => x.Id()).ToList())
                    {
                        result.Add(CreateLocation(elementItem));
                    }
                }
                else
                {
                    var element = GetAFElement(parentElement.AssetId);
                    var validTemplates = new List<AFElement>();
                    if (element?.Elements != null)
                    {
                        AFElementTemplate mtemplate = null;
                        AFElementTemplate wFormTemplate = null;
                        templateMap.TryGetValue(NormevexAFElementType.Measurement, out mtemplate);
                        templateMap.TryGetValue(NormevexAFElementType.Waveform, out wFormTemplate);
                        // Children are collected only when both the Measurement and Waveform
                        // templates exist; if either is missing no child passes this step and the
                        // result stays empty.
                        if (mtemplate != null && wFormTemplate != null)
                            validTemplates.Append(element.Elements.Where(a => a.Template == null ||
                                !(a.Template.ID == mtemplate.ID || a.Template.ID == wFormTemplate.ID)).ToList());
                        foreach (var elementItem in validTemplates)
                        {
                            if (elementItem != null && 
                                !IsTypeOf(elementItem, NormevexAFElementType.Diagram))
                            {
                                result.Add(CreateLocation(elementItem.Id()));
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Depth-first search for leaf below ancestor (null means the database's top level),
        /// building a backslash path of names. With leaf under A\B, the search finds it in B and
        /// returns "B\Leaf", then "A\B\Leaf"; it returns an empty string when the leaf is not
        /// found.
        /// </summary>
        private string GetDescendentPath(AFElement ancestor, AFElement leaf)
        {
            var result = string.Empty;
            var siblings = null == ancestor ? db.Elements : ancestor.Elements;
            if (siblings.Contains(leaf))
            {
                return leaf.Name;
            }

            foreach (var child in siblings)
            {
                result = GetDescendentPath(child, leaf);

                if (!string.IsNullOrEmpty(result))
                {
                    result = child.Name + "\\" + result;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// The desired unit string is used as both name and description for the UOM lookup, which
        /// returns null while inactive. The value is read at current server time for the owner's
        /// ChildId; any exception is logged and null returned.
        /// </summary>
        public object ResolvePath(IParent owner, string path, string desiredUOM)
        {
            object result = null;
            var desiredUnit = desiredUOM.IsNotNullOrEmpty()
                ? (UOM)GetUnitOfMeasurement(desiredUOM, desiredUOM)
                : null;
            try
            {
                result =
                    GetAttributeValue(Normevex.Core.Model.Guid<IAsset>.FromRaw(owner.ChildId), path, GetServerTime(),
                        desiredUnit);
            }
            catch (Exception e)
            {
                e.Log("Failed to resolve asset");
            }

            return result;
        }

        /// <summary>
        /// Strips the element's own name from the end of its database-relative path. For name
        /// "Pump" and path "Plant\Area\Pump" (15 characters), end is 11, giving "Plant\Area\" and,
        /// after trimming separators, "Plant\Area". The removal is by length only, without checking
        /// the suffix text; an unknown asset gives empty name and path, and nothing is removed.
        /// </summary>
        private string GetPathNoName(in Guid<IAsset> assetId)
        {
            var name = GetName(assetId);
            var path = GetPath(assetId, true);
            var end = path.Length - name.Length;
            if (end < path.Length)
            {
                path = path.Remove(end);
            }

            return path.Trim('/', '\\');
        }

        /// <summary>
        /// withoutDatabaseName asks AF for the path relative to the connected database; otherwise
        /// the full path including server and database is returned. An unknown asset gives an empty
        /// string.
        /// </summary>
        public string GetPath(in Guid<IAsset> assetId, bool withoutDatabaseName = false)
        {
            var path = "";
            var assetElement = GetAFElement(assetId);
            if (assetElement == null) return path;
            if(withoutDatabaseName)
            {
                path = assetElement.GetPath(db);
            }
            else
            {
                path = assetElement.GetPath();
            }

            return path;
        }

        /// <summary>
        /// An unknown leaf gives an empty string; an unknown ancestor falls back to the leaf's full
        /// path instead of a relative one.
        /// </summary>
        public string GetPath(in Guid<IAsset> ancestorAssetId, in Guid<IAsset> leafAssetId)
        {
            var leafElement = GetAFElement(leafAssetId);
            if (leafElement == null) return string.Empty;
            var ancestorElement = GetAFElement(ancestorAssetId);
            return ancestorElement == null ? leafElement.GetPath() : leafElement.GetPath(ancestorElement);
        }

        /// <summary>
        /// Returns an empty string when the asset cannot be found.
        /// </summary>
        public string GetName(in Guid<IAsset> assetId)
        {
            var path = string.Empty;
            var assetElement = GetAFElement(assetId);
            if (assetElement != null)
            {
                path = assetElement.Name;
            }

            return path;
        }

        /// <summary>
        /// Databases below version 19 keep the order in the element description; from version 19 it
        /// is read from the extended property named by SetpointPiAFManager.GetOrderProperty,
        /// falling back to the description when that property is absent.
        /// </summary>
        public string GetMachineOrder(in Guid<IAsset> assetId)
        {
            var path = string.Empty;
            var assetElement = GetAFElement(assetId);
            if (assetElement == null) return path;
            
            if (GetVersion() < 19)
            {
                path = assetElement.Description;
            }
            else
            {
                path = assetElement.ExtendedProperties.TryGetValue(SetpointPiAFManager.GetOrderProperty(), out var orderProperty)
                    ? orderProperty.ToString()
                    : assetElement.Description;
            }

            return path;
        }

        /// <summary>
        /// Public entry point; the read itself is done by GetAttributeValueInner with the given
        /// timestamp, unit and raw flag.
        /// </summary>
        public object GetAttributeValue(in Guid<IAsset> assetId, string attributeString, DateTime timestamp, object uom = null,
            bool getRaw = false, IBufferedDataRetrieval dataSource = null)
        {
            return GetAttributeValueInner(assetId, attributeString, timestamp, uom, getRaw);
        }

        /// <summary>
        /// Order matters here: Parent! switches the element, then path and name commands return
        /// early, then the branch query and the two PI point specials run, and only then is the key
        /// mapped and read from AF. It returns null when no database is set, and DateTime.MaxValue
        /// as timestamp means current server time.
        /// </summary>
        private object GetAttributeValueInner(in Guid<IAsset> assetId, string attributeStringKey, DateTime timestamp, object uom = null,
            bool rawValue = false)
        {
            if (null == db)
            {
                return null;
            }

            if (timestamp == DateTime.MaxValue)
            {
                timestamp = GetServerTime();
            }

            var dbReturnsEnum = false;
            var dbReturnsUnit = false;
            // Element lookup goes straight to the element cache without EnsureConnected, so it
            // relies on db having been checked just above.
            var elementItem = elementCache.Check("GetElement", (Guid)assetId, id => AFElement.FindElement(db.PISystem, id));

            //  If the attribute request has the 'Parent!' flag we need 
            //  to grab the attribute off the parent element instead
            if (attributeStringKey.Contains(ParentReference))
            {
                elementItem = elementItem.Parent;
                // Everything before the marker's length is removed, e.g. "Parent!Speed" reads
                // "Speed" from the parent element.
                attributeStringKey = attributeStringKey.Substring(ParentReference.Length);
            }

            //  the asset path is intended to represent resolving the path to the asset relative to the database,
            //  for exampe \\AFServer\AFDatabase\Element[asset Guid].  it would be ambiguous at best to allow for specifying
            //  a direct asset path, for example \Element - what would that reference?
            if (attributeStringKey.StartsWith(AssetPath))
            {
                // Uses the original assetId, so the path is the requested asset's even when
                // Parent! switched elementItem.
                return GetPath(assetId, true);
            }

            //  a name command should get the name directly off the element, not concatenated to the URI.  so the name will
            //  be the name of the element in AF, not the path to the element
            if (attributeStringKey.StartsWith(AssetName))
            {
                // Returns the name of elementItem, which is the parent when Parent! was given.
                return elementItem.Name;
            }

            object result = null;

            //  if the element is in AF, and the attribute command is to get AF Child elements
            //  of the parent element, we do that here and exit
            if (attributeStringKey.StartsWith(ParentBranchCommand))
            {
                // The category is the text after the last '*', so "!ParentBranch*Bearings" looks
                // for "Bearings"; without a '*' the whole key is used as the category.
                var attributeCategories = new List<string> { attributeStringKey.Split('*').Last() };

                //look for the parent greater branch 
                var parentElement = elementItem.Parent;

                //Atttribute category to find Members in Greater that we need to return                
                var attributeAndSpeedCategories = new List<string> { attributeStringKey.Split('*').Last(), "Setpoint Speed" };
                //Matching element list
                var matchingElements = new List<AFElement>();

                //Dont have any matching elements the datas simply returned if there are any matching                
                if (null!= parentElement?.Elements) //check parent has valid members we should avoid null reference exception
                {
                    foreach (var member in parentElement.Elements)//single element doesn't have elements 
                    {
                        if (ContainsCategory(attributeCategories, member.CategoriesString.Split(';')))
                        {
                            matchingElements.Add(member);//found elements and added into list
                        }
                    }
                }

                //there might be cases when we are in single element and  need to treat self as greater
                if (parentElement != null && ContainsCategory(attributeCategories, parentElement.CategoriesString.Split(';')))
                {
                    // The parent itself is added after its matching children, so it appears last
                    // in the list.
                    matchingElements.Add(parentElement);//found elements and added into list
                }

                // The result is a list of Locations whose Attributes hold only the matching
                // attributes of each element. The method does not return here; later steps keep
                // this result unless a mapped attribute with the same key is found.
                result = matchingElements.ConvertAll(matchingElement =>
                    {
                        //Converting the parent element to location to get the list of it's Attributes
                        var location = ConvertElementToLocation(matchingElement);

                        //Clearing so we can add the matching attributes from the AF Element
                        location.Attributes.Clear();

                        //Looking for attributes to fill our Location with 
                        var elementAttributes = matchingElement.Attributes;
                        foreach(var attribute in elementAttributes)
                        {
                            if(ContainsCategory(attributeAndSpeedCategories, attribute.CategoriesString.Split(';')))
                                location.Attributes.Add(GetAttribute(matchingElement.Id(), attribute.Name));
                        }
                        return location;
                    }
                );
            }

            //  the exception deviation exists in AF, but it's a specific property on the pi point rather than the element - 
            //  which is odd since it's setpoint specific - so we just grab it off the pi point here rather than go through the 
            //  translation
            if ("Exception Deviation" == attributeStringKey)
            {
                // Reads "excdev" straight from the PI point behind the default attribute; failures
                // are logged and the key then goes through normal mapping.
                try
                {
                    if (elementItem.DefaultAttribute != null &&
                        elementItem.DefaultAttribute.PIPoint != null)
                    {
                        var point = elementItem.DefaultAttribute.PIPoint;
                        point.LoadAttributes("excdev");
                        return point.GetAttribute("excdev");
                    }
                }
                catch (Exception e)
                {
                    e.Log("Loading PI Point attribute failed.");
                }
            }

            //  at this time there isn't a good way through the normal paths outlined elsewhere to determine if a piPoint it attributed
            //  to an AF element is an emulated point or not, so we're directly pulling it here specifically
            if ("Is Simulated" == attributeStringKey && elementItem.DefaultAttribute != null)
            {
                // Answers true when the default attribute has no data reference plug-in; elements
                // without a default attribute fall through to normal mapping.
                return null == elementItem.DefaultAttribute.DataReferencePlugIn;
            }

            //need to process string to see if it is asking for the .ID of an element reference attribute, if so, send that to 
            //be resolved, then add back the ID suffix for return here off the returned AFElement.ID
            var attributeString = propertyMap.GetMappedPath(attributeStringKey);
            if (attributeString.EndsWith(".ID"))
            {
                var replaceAttribute = attributeString.Remove(attributeString.Length - ".ID".Length);
                attributeString = propertyMap.GetMappedPath(replaceAttribute);
                dbReturnsEnum = true;
            }
            else if (attributeString.EndsWith(".UNIT_ID"))
            {
                // A ".UNIT_ID" suffix is stripped the same way, and the unit found is turned into
                // an application unit Guid below.
                var replaceAttribute = attributeString.Remove(attributeString.Length - ".UNIT_ID".Length);
                attributeString = propertyMap.GetMappedPath(replaceAttribute);
                dbReturnsUnit = true;
            }

            // Without an explicit unit, keys the map marks as preference-dependent are read in the
            // user's preferred unit from the base class.
            if (uom == null && propertyMap.IsPreferenceDependent(attributeString))
            {
                uom = GetPreferredUnitOfMeasure(assetId, attributeString);
            }

            if (null != elementItem)
            {
                // The mapped string may be a backslash path into child attributes; a missing
                // segment leaves result null.
                var attribute = GetAFAttribute(elementItem, attributeString);
                if (attribute != null)
                {
                    result = GetAFAttributeValue(attribute, timestamp, uom, rawValue, dbReturnsUnit);
                }
            }


            // For unit requests, a string is looked up as a unit name or description, an AF UOM by
            // name then abbreviation, and anything else, null included, becomes Guid.Empty.
            if (dbReturnsUnit && result is string)
            {
                result = GetUnitId((string)result);
            }
            else if (dbReturnsUnit && result is UOM)
            {
                var uomName = ((UOM)result).Name;
                var uomAbbreviation = ((UOM)result).Abbreviation;
                var uomId = GetUnitId(uomName);
                result = uomId == Guid.Empty ? GetUnitId(uomAbbreviation) : uomId;
            }
            else if (dbReturnsUnit)
            {
                result = Guid.Empty;
            }

            // For ".ID" requests, only an AFElement result is replaced by its ID; other results
            // are returned unchanged.
            if (dbReturnsEnum)
            {
                var enumValue = result as AFElement;
                if (enumValue != null)
                {
                    result = enumValue.ID;
                }
            }

            return result;
        }

        private static bool IsAttributeLimitKey(string candidate)
        {
            // These four limit keys are the ones whose values ConvertAFAttributeToAssetAttribute
            // marks as hidden.
            return "Alert Over".Equals(candidate) ||
                   "Danger Over".Equals(candidate) ||
                   "Alert Under".Equals(candidate) ||
                   "Danger Under".Equals(candidate);
        }

        /// <summary>
        /// True when any lookup category equals any AF category exactly and case-sensitively; an
        /// empty lookup list gives false. ["Vibration"] against "Vibration;Setpoint Speed" split on
        /// ';' gives true.
        /// </summary>
        private static bool ContainsCategory(IList<string> lookupCategories, string[] afCategories)
        {
            var foundCategory = false;
            foreach (var catItem in lookupCategories)
            {
                if (afCategories.FirstOrDefault(cat => cat == catItem) != null)
                foundCategory = true;
            }

            return foundCategory;
        }

        /// <summary>
        /// Follows a backslash path, e.g. "Data\Alarm" reads element.Attributes["Data"] and then
        /// its child "Alarm"; the loop stops with null as soon as a segment is missing.
        /// </summary>
        private static AFAttribute GetAFAttribute(AFElement element, string attributeStringMapped)
        {
            AFAttribute result = null;

            //  see if element in attributeString corresponds to an AF element
            //  if not, return null
            var attributeHierarchy = attributeStringMapped.Split(new[] { '\\' });
            if (attributeHierarchy.Length != 0)
            {
                result = element.Attributes[attributeHierarchy[0]];
                var index = 1;
                while (null != result && index < attributeHierarchy.Length)
                {
                    result = result.Attributes[attributeHierarchy[index++]];
                }
            }

            return result;
        }

        /// <summary>
        /// desiredUnit may be an AF UOM or an application Unit, which is converted through its Id.
        /// Bad or missing values give null; otherwise the result is the raw AFValue, its UOM when a
        /// unit id was requested, or the converted value from GetValueForAttribute.
        /// </summary>
        private object GetAFAttributeValue(AFAttribute attribute, DateTime timestamp, object desiredUnit, bool rawValue,
            bool returnAsUnitId)
        {
            object result = null;
            AFValue value;
            if (desiredUnit != null)
            {
                var desiredUOM = desiredUnit as UOM;
                if (desiredUnit is Unit uom)
                    desiredUOM = GetUOMFromUnitId(uom.Id);

                value = attribute.GetValue(new AFTime(timestamp), desiredUOM);
            }
            else
            {
                value = attribute.GetValue(new AFTime(timestamp));
            }


            if (null != value && value.IsGood)
            {
                if (rawValue)
                {
                    result = value;
                }
                else if (returnAsUnitId && value.UOM != null)
                {
                    result = value.UOM;
                }
                else
                {
                    GetValueForAttribute(value, out result);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns Guid.Empty when no matching unit exists.
        /// </summary>
        private Guid GetUnitId(string unitNameOrAbbreviation)
        {
            return GetUnit(unitNameOrAbbreviation).Coalesce((u) => u.Id, Guid.Empty);
        }

        /// <summary>
        /// Matches the translated name or description of each stored unit against the text,
        /// ignoring case with invariant rules, and returns the first match or null.
        /// </summary>
        private Unit GetUnit(string unitNameOrAbbreviation)
        {
            return All.AllStores[Stores.Units].All(new Unit()).FirstOrDefault(u =>
                string.Equals(u.Name.TranslateGeneratedString(GetCulture(), true),
                    unitNameOrAbbreviation, StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(u.Description.TranslateGeneratedString(GetCulture(), true),
                    unitNameOrAbbreviation, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns Guid&lt;IAsset&gt;.Empty for top-level elements and for unknown assets.
        /// </summary>
        public Guid<IAsset> GetParent(in Guid<IAsset> assetId)
        {
            var assetItem = GetAFElement(assetId);
            if (assetItem?.Parent != null)
            {
                return assetItem.Parent.Id();
            }

            return Guid<IAsset>.Empty;
        }

        /// <summary>
        /// For each element type the keys are tried in order, translated into the database culture,
        /// and the first template found by name wins; types with no match are stored with a null
        /// template. The map is cleared first because Dictionary.Add throws on duplicate keys when
        /// this reruns.
        /// </summary>
        private void InitializeTemplates()
        {

            var culture = GetCulture();
            templateMap.Clear();
            templateMap.Add(NormevexAFElementType.Measurement,
                GetTemplate(new List<string>
                {
                    "SetpointTemplateName_Element_Measurement",
                    "TemplateName_Element_Measurement"
                }, culture));

            templateMap.Add(NormevexAFElementType.Waveform,
                GetTemplate(new List<string> {"SetpointTemplateName_Element_Waveform", "TemplateName_Element_Waveform" }, culture));

            templateMap.Add(NormevexAFElementType.Point,
                GetTemplate(new List<string> {"SetpointTemplateName_Element_Point", "TemplateName_Element_Point" }, culture));

            templateMap.Add(NormevexAFElementType.HydroGenerator,
                GetTemplate(new List<string> { "SetpointTemplateName_Element_HydroGenerator", "TemplateName_Element_HydroGenerator" }, culture));

            templateMap.Add(NormevexAFElementType.Event,
                GetTemplate(new List<string>{
                    "SetpointTemplateName_EventFrame_Event",
                    "TemplateName_EventFrame_Event",
                    "SetpointTemplateName_EventFrame_StateEvent"
                }, culture));

            templateMap.Add(NormevexAFElementType.Job,
                GetTemplate(new List<string> { "SetpointTemplateName_EventFrame_Job", "TemplateName_EventFrame_Job" }, culture));

            templateMap.Add(NormevexAFElementType.Alarm,
                GetTemplate(new List<string>{"Normevex.EventFrame.Template.Alarm"}, culture));

            templateMap.Add(NormevexAFElementType.System,
                GetTemplate(new List<string> { "Normevex.EventFrame.Template.System" }, culture));

            templateMap.Add(NormevexAFElementType.ReferenceData,
                GetTemplate(new List<string> { "SetpointTemplateName_EventFrame_ReferenceData", "TemplateName_EventFrame_ReferenceData" }, culture));

            templateMap.Add(NormevexAFElementType.ReferenceDataChild,
                GetTemplate(new List<string> { "SetpointTemplateName_EventFrame_ReferenceDataChild", "TemplateName_EventFrame_ReferenceDataChild" }, culture));

            templateMap.Add(NormevexAFElementType.Rack,
                GetTemplate(new List<string> { "SetpointTemplateName_Element_Rack", "TemplateName_Element_Rack" }, culture));
            // Diagram templates are looked up only for database versions 1 to 17; version 0 and
            // versions from 18 on get no Diagram key.
            if (GetVersion() > 0 && GetVersion() < 18)
            {
                templateMap.Add(NormevexAFElementType.Diagram,
                GetTemplate(new List<string> { "SetpointTemplateName_Element_Diagram", "TemplateName_Element_Diagram" }, culture));
            }
            templateMap.Add(NormevexAFElementType.Bearing,
                GetTemplate(new List<string> { "SetpointTemplateName_Element_Bearing", "TemplateName_Element_Bearing" }, culture));
            //----------- TTA-----------------------//
            templateMap.Add(NormevexAFElementType.Service,
                GetTemplate(new List<string> { "SetpointTemplateName_Element_Service", "TemplateName_Element_Service" }, culture));

            templateMap.Add(NormevexAFElementType.Cylinder,
                GetTemplate(new List<string> { "SetpointTemplateName_Element_Cylinder", "TemplateName_Element_Cylinder" }, culture));

            templateMap.Add(NormevexAFElementType.Throw,
                GetTemplate(new List<string> { "SetpointTemplateName_Element_Throw", "TemplateName_Element_Throw" }, culture));

            templateMap.Add(NormevexAFElementType.Instrument,  GetTemplate(new List<string> { "SetpointTemplateName_Element_InstrumentRoot", "TemplateName_Element_InstrumentRoot" }, culture));
            templateMap.Add(NormevexAFElementType.StatefulMachine,  GetTemplate(new List<string> { "SetpointTemplateName_Element_StatefulMachine", "SetpointTemplateName_Element_StatefulMachine" }, culture));
            templateMap.Add(NormevexAFElementType.Generic,
                GetTemplate(new List<string> {"SetpointTemplateName_Element", "SetpointTemplateName_Element"}, culture));
                        
            /*------ TTA--------------*/
            assetTemplateList.Clear();
            // Rebuilt on each initialization with the translated compressor map template name.
            assetTemplateList.Add("TemplateName_Element_TTA_Compressor_Map".Translate(culture));
        }

        /// <summary>
        /// Each type first tries translated category names, then untranslated keyed names, stopping
        /// at the first category found; types with no match get null.
        /// </summary>
        private void InitializeCategories()
        {
            var culture = GetCulture();
            categoryMap.Clear();
            categoryMap.Add(NormevexAFElementType.Measurement, GetCategory(new List<string> {"SetpointTemplateName_Category_ElementMeasurement", "TemplateName_Category_ElementMeasurement"}, new List<string>(){"Setpoint.Category.Element.Measurement"} , culture));
            categoryMap.Add(NormevexAFElementType.Waveform, GetCategory(new List<string> { "SetpointTemplateName_Category_ElementWaveform", "TemplateName_Category_ElementWaveform" }, new List<string>() { "Setpoint.Category.Element.Waveform" }, culture));
            categoryMap.Add(NormevexAFElementType.Alarm, GetCategory(new List<string> { "SetpointTemplateName_Category_EventFrameAlarm", "TemplateName_Category_EventFrameAlarm" }, new List<string>() { "Setpoint.Category.EventFrame.Alarm" }, culture));
            categoryMap.Add(NormevexAFElementType.System, GetCategory(new List<string> { "SetpointTemplateName_Category_EventFrameSystem", "TemplateName_Category_EventFrameSystem" }, new List<string>() { "Setpoint.Category.EventFrame.System" }, culture));
            categoryMap.Add(NormevexAFElementType.Rack, GetCategory(new List<string> { "SetpointTemplateName_Category_ElementRack", "TemplateName_Category_ElementRack" }, new List<string>() { "Setpoint.Category.Element.Rack" }, culture));
            categoryMap.Add(NormevexAFElementType.Service, GetCategory(new List<string> { "SetpointTemplateName_Category_ElementService", "TemplateName_Category_ElementService" }, new List<string>() { "Setpoint.Category.Element.Service" }, culture));
            categoryMap.Add(NormevexAFElementType.ReferenceData, GetCategory(new List<string> { "SetpointTemplateName_Category_ElementReferenceData", "TemplateName_Category_ElementReferenceData" }, new List<string>() { "Setpoint.Category.Element.ReferenceData" }, culture));
            categoryMap.Add(NormevexAFElementType.Point, GetCategory(new List<string> { "SetpointTemplateName_Category_ElementPoint", "TemplateName_Category_ElementPoint" }, new List<string>() { "Setpoint.Category.Element.Point" }, culture));

            //business objects we want to return an empty attribute set for if we cant find a valid template
            categoryMap.Add(NormevexAFElementType.Generic, null);
        }

        /// <summary>
        /// Returns null for types without a key or with no template found.
        /// </summary>
        public object GetATemplate(NormevexAFElementType elementType)
        {
            templateMap.TryGetValue(elementType, out var result);
            return result;
        }

        /// <summary>
        /// The name is translated into the database culture before the search, as in
        /// InitializeTemplates.
        /// </summary>
        public object GetATemplate(string templateName)
        {
            return GetTemplate(new List<string> { templateName }, GetCulture());
        }

        /// <summary>
        /// Types missing from categoryMap fall back to the Waveform category; Generic has a key
        /// with a null value, so it returns null instead.
        /// </summary>
        public object GetACategory(NormevexAFElementType elementType)
        {
            if (!categoryMap.TryGetValue(elementType, out var result))
            {
                categoryMap.TryGetValue(NormevexAFElementType.Waveform, out result);
            }

            return result;
        }

        /// <summary>
        /// Clears every per-database cache and map; until Initialize runs again, GetElementType
        /// sees an empty template map and reports every element as Generic.
        /// </summary>
        private void ClearCache()
        {
            Log.AtDebug("Clearing AF Cache");
            elementCache.Clear();
            guidCache.Clear();
            uomCache.Clear();
            templateMap.Clear();
            categoryMap.Clear();
            attributeIdToUOM.Clear();
            unitsCache.Clear();
            rootElement = null;
            propertyMap = new PropertyMap(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Relative paths are prefixed with \\server\database, so "\Plant\Pump" becomes
        /// "\\srv\db\Plant\Pump"; a relative path must therefore start with a backslash. A missing
        /// object gives null, and any non-element object fails the cast.
        /// </summary>
        public Location GetElement(string path)
        {
            Location result = null;
            if (EnsureConnected())
            {
                if (!path.StartsWith(@"\\"))
                {
                    path = @"\\" + GetServerName() + @"\" + GetDatabaseName() + path;
                }

                var element = AFObject.FindObject(path);
                result = ConvertElementToLocation((AFElement) element);
            }

            return result;
        }

        /// <summary>
        /// False for a null element; otherwise compares the type resolved from the template chain.
        /// </summary>
        public bool IsTypeOf(AFElement element, NormevexAFElementType elementType)
        {
            var result = false;
            if (element != null)
                result = GetElementType(element) == elementType;

            return result;
        }

        public bool IsTypeOf(Location location, NormevexAFElementType elementType)
        {
            return IsTypeOf(GetAFElement(location.AssetId), elementType);
        }

        /// <summary>
        /// An empty asset id returns the synthetic root; other ids resolve through the element
        /// cache and the location store.
        /// </summary>
        public Location GetElement(in Guid<IAsset> assetId)
        {
            Location result = null;
            if (EnsureConnected())
            {
                if ((Guid)assetId == Guid.Empty)
                {
                    result = GetRoot();
                }
                else
                {
                    var element = elementCache.Check("GetElement", (Guid)assetId,
                        id => AFElement.FindElement(db.PISystem, id));
                    result = ConvertElementToLocation(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null while disconnected; otherwise lookups are cached by id, so repeated calls
        /// avoid FindElement.
        /// </summary>
        public AFElement GetAFElement(in Guid<IAsset> assetId)
        {
            AFElement element = null;
            if (EnsureConnected())
            {
                element = elementCache.Check("GetElement", (Guid)assetId,
                    id => AFElement.FindElement(db.PISystem, id));
            }
            return element;
        }


        /// <summary>
        /// Category matching is a substring test on CategoriesString, so "Pump" also matches an
        /// element in "Pump Station".
        /// </summary>
        public IList<Location> GetElements(in Guid<IAsset> rootAssetId, string categoryOfInterest)
        {
            return GetGuids(rootAssetId, NormevexAFElementType.Generic).Select(x => GetAFElement(x)).ToList().Where(x=>x.CategoriesString.Contains(categoryOfInterest)).Select(ConvertElementToLocation).ToList();
        }

        /// <summary>
        /// For Point requests, locations typed HydroGenerator are dropped from the result.
        /// </summary>
        public IList<Location> GetElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
        {
            var guids = GetGuids(rootAssetId, elementType);
            var result = new List<Location>();
            if (guids != null)
            {
                foreach (var guid in guids)
                {
                    result.Add(GetElement(guid));
                }
            }

            if (elementType == NormevexAFElementType.Point)
            {
                result = result.Where(e => e.AssetType != NormevexAFElementType.HydroGenerator).ToList();
            }

            return result;
        }

        /// <summary>
        /// Same ids as GetElements, returned as raw AFElement objects without conversion to
        /// Location.
        /// </summary>
        public IList<object> GetAFElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
        {
            var guids = GetGuids(rootAssetId, elementType);
            var result = new List<object>();

            foreach (var guid in guids)
            {
                result.Add(GetAFElement(guid));
            }

            return result;
        }

        /// <summary>
        /// Accepts an AFElement or a Location; any other object, including null, gives
        /// Guid&lt;IAsset&gt;.Empty.
        /// </summary>
        public Guid<IAsset> GetId(object element)
        {
            Guid<IAsset> result = Guid<IAsset>.Empty;
            var afElement = element as AFElement;
            if (afElement != null)
            {
                result = new Guid<IAsset>(afElement.ID);
            }
            else
            {
                var location = element as Location;
                if (location != null)
                {
                    result = location.AssetId;
                }
            }

            return result;
        }

        /// <summary>
        /// Prefers a Location already kept in the location store for this asset (skipping
        /// EventFrame entries) and builds one from AF only when none exists; null elements give
        /// null.
        /// </summary>
        private Location ConvertElementToLocation(AFElement element)
        {
            Location result = null;
            if (element != null)
            {
                if (locationStore != null)
                {
                    result = locationStore.All(new Location()).FirstOrDefault(loc =>
                        loc.AssetId == element.ID && loc.AssetType != NormevexAFElementType.EventFrame);
                }

                if (result == null)
                {
                    result = CreateLocation(element.Id());
                }
            }

            return result;
        }

        /// <summary>
        /// Built once per connection; Id and ParentId are fresh random Guids, and AssetId is empty
        /// so GetElement(Empty) maps back to it.
        /// </summary>
        private Location GetRoot()
        {
            if (null == rootElement)
            {
                rootElement = new Location
                {
                    Id = Guid.NewGuid(),
                    AssetId = Guid<IAsset>.Empty,
                    AssetType = NormevexAFElementType.Root,
                    ParentId = Guid<IAsset>.NewGuid(),
                    Database = GetDatabaseName(),
                    Server = GetServerName(),
                    DBType = DatabaseType.OSIPI,
                };
            }

            return rootElement;
        }

        /// <summary>
        /// Every call produces a new Location Id, so two calls for the same asset yield different
        /// Ids with the same AssetId. Unknown assets get type Generic, an empty template name and
        /// empty categories.
        /// </summary>
        private Location CreateLocation(in Guid<IAsset> assetId)
        {
            var assetItem = GetAFElement(assetId);
            return new Location
            {
                Id = Guid.NewGuid(),
                AssetId = assetId,
                ParentId = GetParent(assetId),
                Path = GetPathNoName(assetId),
                Name = GetName(assetId),
                Server = GetServerName(),
                Database = GetDatabaseName(),
                DBType = DatabaseType.OSIPI,
                AssetType = assetItem != null ? GetAssetType(assetItem) : NormevexAFElementType.Generic,
                Template = assetItem.Coalesce((e) => e.Template.Coalesce((t) => t.Name, ""), ""),
                CategoryStrings = assetItem != null ? assetItem.CategoriesString : string.Empty
            };
        }

        /// <summary>
        /// Returns an empty list while disconnected or initializing; otherwise the ids for each
        /// (root, type) pair are computed once and reused until ClearCache.
        /// </summary>
        public IList<Guid<IAsset>> GetGuids(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType)
        {
            Log.Start("GetGuids" + elementType.Name());

            //Bizarre experience where we left an empty method in, and then realized that removing it
            //causes complete database initialization failure
            if (elementType.Equals(NormevexAFElementType.Instrument))
            {
                _ = EnsureConnected() && !isInitializing;
            }

            IList<Guid<IAsset>> result = new List<Guid<IAsset>>();
            if (EnsureConnected() && !isInitializing)
            {
                Log.Lap("GetGuids" + elementType.Name(), "(Connection) AF Load time for " + elementType.Name());
                // The root id is copied to a local because C# lambdas cannot capture an in
                // parameter.
                var localRootAssetId = rootAssetId;
                result = guidCache.Check("GetGuids",
                    Tuple.Create(rootAssetId, elementType),
                    t => GetElementsNoCache(localRootAssetId, elementType));

            }

            return result;
        }

        /// <summary>
        /// Lists elements with no template filter from the whole database, sorted by name
        /// descending, each converted to a Location; disconnected calls return an empty list.
        /// </summary>
        public IList<Normevex.Core.Domain.CMS.Location> InitializeDatabase()
        {
            return EnsureConnected() ?
                AFHelper.GetElements(db, null, 
                AFSortOrder.Descending, AFSortField.Name, null, int.MaxValue, this).Select(ConvertElementToLocation).ToList() :
                new List<Location>();
        }

        /// <summary>
        /// Root returns a single empty id. Other types need a template, or be Generic or Diagram;
        /// the asset itself is included when its own type matches. Bearings follow their two
        /// reference attributes instead of searching below, and all other searches run below the
        /// asset and are then filtered and bulk-loaded.
        /// </summary>
        private IList<Guid<IAsset>> GetElementsNoCache(in Guid<IAsset> assetId, NormevexAFElementType elementType)
        {
            IList<Guid<IAsset>> result = new List<Guid<IAsset>>();

            //  given the way credentials work with the AF connection,
            //  check element visibility here?
            if (!EnsureConnected()) return result;

            var afElement = GetAFElement(assetId);
            var template = (AFElementTemplate)GetATemplate(elementType);
            IList<AFElement> afElements = new List<AFElement>();

            if (elementType == NormevexAFElementType.Root)
            {
                result.Add(Guid<IAsset>.Empty);
            }
            else if (template != null || elementType == NormevexAFElementType.Generic ||
                     elementType == NormevexAFElementType.Diagram)
            {
                if (afElement != null && GetElementType(afElement) == elementType)
                {
                    result.Add(assetId);
                }

                if (IsTypeOf(afElement, NormevexAFElementType.Bearing) &&
                    elementType != NormevexAFElementType.Bearing)
                {
                    string xKey;
                    string yKey;
                    // Databases up to version 2 name the bearing references "X" and "Y"; later
                    // versions use "First" and "Second".
                    if (GetVersion() <= 2)
                    {
                        xKey = propertyMap.GetMappedPath("X");
                        yKey = propertyMap.GetMappedPath("Y");
                    }
                    else
                    {
                        xKey = propertyMap.GetMappedPath("First");
                        yKey = propertyMap.GetMappedPath("Second");
                    }

                    // The reference attributes are expected to hold AFElement values; the search
                    // recurses into each referenced element with the same type.
                    var firstElement = GetAttributeValue(afElement.Id(), xKey, DateTime.Now);
                    if (firstElement != null)
                    {
                        result.Append(GetElementsNoCache(((AFElement)firstElement).Id(), elementType));
                    }

                    var secondElement = GetAttributeValue(afElement.Id(), yKey, DateTime.Now);
                    if (secondElement != null)
                    {
                        result.Append(GetElementsNoCache(((AFElement)secondElement).Id(), elementType));
                    }
                }
                else
                {
                    //  the fields of 'database' and 'element' to AF are mutually exclusive, so using the provider method is safe, should return
                    //  more children than we need, but we are using the security access settings that are applied globally at initialize
                    //  for the provider - to apply security on the query we would need to create another set of child creds to apply to the added
                    //  attributes.
                    afElements.Append(AFHelper.GetElements(db, template, AFSortOrder.Descending, AFSortField.Name, afElement, int.MaxValue, this).ToList());
                    // Generic searches are filtered to elements whose template chain maps to no
                    // known type.
                    if (elementType == NormevexAFElementType.Generic)
                    {
                        afElements = GetNodeElements(afElements);
                    }
                    else if (elementType == NormevexAFElementType.Diagram)
                    {
                        // Up to version 17 diagrams are the parents of elements using the Diagram
                        // template; from version 18 they are elements whose record-id property
                        // equals SetpointPiAFManager.AssetGuid or which carry the is-asset
                        // property.
                        if (GetVersion() > 0 && GetVersion() < 18)
                        {
                            afElements = afElements.ToList().ConvertAll(e => e.Parent);
                        }
                        else
                        {
                            afElements = afElements.Where(e =>
                                e.ExtendedProperties.Any(ep => (string.Compare(ep.Key, SetpointPiAFManager.GetRecordIdProperty(), true) == 0 &&
                                                                Guid.TryParse(ep.Value != null ? ep.Value.ToString() : string.Empty, out Guid val) &&
                                                                val == SetpointPiAFManager.AssetGuid) ||
                                                               (string.Compare(ep.Key, SetpointPiAFManager.GetIsAssetProperty(), true) == 0))
                            ).ToList();
                        }

                    }
                    
                    // Loads the found elements in one bulk call before their attributes are read.
                    AFElement.LoadElements(afElements);
                }
            }

            //  if the template we are looking for is bearing or measurement, we need to get the attributes explicit attributes for display
            //  so that we only send back the configured template attributes
            if (null != template)
            {
                // Bearing searches preload the two reference attributes and both clearance
                // attributes.
                if (elementType == NormevexAFElementType.Bearing)
                {
                    var attributeTemplates = new List<AFAttributeTemplate>();

                    if (afDbVersion <= 2)
                    {
                        var xKey = propertyMap.GetMappedPath("X");
                        var yKey = propertyMap.GetMappedPath("Y");
                        attributeTemplates.Add(template.AttributeTemplates[xKey]);
                        attributeTemplates.Add(template.AttributeTemplates[yKey]);
                    }
                    else
                    {
                        var firstElement = propertyMap.GetMappedPath("First");
                        var secondElement = propertyMap.GetMappedPath("Second");
                        attributeTemplates.Add(template.AttributeTemplates[firstElement]);
                        attributeTemplates.Add(template.AttributeTemplates[secondElement]);
                    }


                    var hBClearanceKey =
                        propertyMap.GetMappedPath("Horizontal Bearing Clearance");
                    var vBClearanceKey =
                        propertyMap.GetMappedPath("Vertical Bearing Clearance");
                    attributeTemplates.Add(template.AttributeTemplates[hBClearanceKey]);
                    attributeTemplates.Add(template.AttributeTemplates[vBClearanceKey]);

                    AFElement.LoadAttributes(afElements, attributeTemplates);
                }
                else if (elementType == NormevexAFElementType.Measurement)
                {
                    // Measurement searches preload the five attributes listed here in one call.
                    var isPrimaryKey = propertyMap.GetMappedPath("Is Primary");
                    var subUnitKey = propertyMap.GetMappedPath("Subunit");
                    var typeKey = propertyMap.GetMappedPath("Measurement Type");
                    var speedRefKey = propertyMap.GetMappedPath("Speed Reference");
                    var measurementCountKey = propertyMap.GetMappedPath("N");

                    var attributeTemplates = new List<AFAttributeTemplate>();
                    attributeTemplates.Add(template.AttributeTemplates[isPrimaryKey]);
                    attributeTemplates.Add(template.AttributeTemplates[subUnitKey]);
                    attributeTemplates.Add(template.AttributeTemplates[typeKey]);
                    attributeTemplates.Add(template.AttributeTemplates[speedRefKey]);
                    attributeTemplates.Add(template.AttributeTemplates[measurementCountKey]);

                    AFElement.LoadAttributes(afElements, attributeTemplates);
                }
            }

            // Seeds the element cache with every loaded element; each lambda captures its own loop
            // variable, so each id maps to its own element.
            foreach (var element in afElements)
            {
                elementCache.Add("GetElement", element.ID, id => element);
            }

            // Appends the found ids after any ids already in result (the asset itself or bearing
            // references).
            result.Append(afElements.Select(e => e.Id()));
            return result;
        }

        /// <summary>
        /// Need to perform some extra filtering when we are getting elements of type 'Generic'
        /// </summary>
        /// We need to remove any diagrams, or services elements that have a node element template
        /// We must explicitly check the categories, otherwise we will end up matching every
        /// node element
        /// <param name="securityClearedElements"></param>
        /// <returns></returns>
        private IList<AFElement> GetNodeElements(IList<AFElement> securityClearedElements)
        {
            // Keeps only elements resolving to Generic, which drops diagrams, services and other
            // typed elements sharing a generic search.
            return securityClearedElements.Where(e => GetElementType(e).Equals(NormevexAFElementType.Generic)).ToList();
        }

        /// <summary>
        /// Searches by translated name and takes at most one template per key; the first key that
        /// finds a template wins, and null means none matched.
        /// </summary>
        private AFElementTemplate GetTemplate(IList<string> templateKeyList, CultureInfo culture)
        {
            AFElementTemplate result = null;

            foreach (var templateKey in templateKeyList)
            {
                var definedTemplate = AFElementTemplate.FindElementTemplates(db, templateKey.Translate(culture),
                    AFSearchField.Name, AFSortField.Name, AFSortOrder.Ascending, 1);
                result = definedTemplate.FirstOrDefault();
                if (null != result)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Translated keys are tried before literal keys; names are compared with CompareTo, which
        /// uses the current culture's comparison rules.
        /// </summary>
        private AFCategory GetCategory(IList<string> translatableCategoryKeyList, IList<string> keyedCategoryKeyList, CultureInfo culture)
        {
            foreach (var categoryKey in translatableCategoryKeyList)
            {
                var result = db.ElementCategories.FirstOrDefault(c => c.Name.CompareTo(categoryKey.Translate(culture)) == 0);
                if (result != null)
                {
                    return result;
                }
            }

            foreach (var categoryKey in keyedCategoryKeyList)
            {
                var result = db.ElementCategories.FirstOrDefault(c => c.Name.CompareTo(categoryKey) == 0);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// AttributeUpdatedEvent is raised only when the inner write reports success.
        /// </summary>
        public bool SetAttributeValue(in Guid<IAsset> assetId, string attributeString, object attributeValue,
            AttributeDataReferenceType dataReferenceType, string uom = "")
        {
            var result = SetAttributeValueInner(assetId, attributeString, attributeValue, dataReferenceType, uom);
            if (result)
            {
                AttributeUpdated(assetId);
            }

            return result;
        }

        /// <summary>
        /// Requires an existing element the user may edit. The key is mapped to an AF attribute
        /// name; when no such attribute exists, the unmapped key is tried as an element property
        /// (Name or Description).
        /// </summary>
        private bool SetAttributeValueInner(in Guid<IAsset> assetId, string attributeString, object attributeValue,
            AttributeDataReferenceType dataReferenceType, string uom = "")
        {
            var elementToUpdate = GetAFElement(assetId);
            if (null == elementToUpdate || !CanSetAttributeValue(elementToUpdate))
            {
                return false;
            }

            var attributeStringMapped = propertyMap.GetMappedPath(attributeString);
            AFAttribute attributeToUpdate = null;
            if (elementToUpdate.Attributes.Contains(attributeStringMapped))
            {
                attributeToUpdate = elementToUpdate.Attributes[attributeStringMapped];
            }

            if (attributeToUpdate == null)
            {
                return UpdateAFElement(assetId, elementToUpdate, attributeString, attributeValue);
            }

            return UpdateAFAttribute(attributeValue, dataReferenceType, uom, elementToUpdate, attributeStringMapped,
                attributeToUpdate);
        }

        /// <summary>
        /// Only "Name" and "Description" are supported; both the AF element and the location from
        /// GetElement are updated, and the element is checked in. Any other name returns false
        /// without changes.
        /// </summary>
        private bool UpdateAFElement(in Guid<IAsset> assetId, AFElement elementToUpdate, string attributeName, object attributeValue)
        {
            if (null == elementToUpdate)
                return false;

            var result = false;
            var location = GetElement(assetId);
            if (location != null)
            {
                switch (attributeName)
                {
                    case "Name":
                        elementToUpdate.Name = attributeValue.ToString();
                        location.Name = attributeValue.ToString();
                        result = true;
                        break;
                    case "Description":
                        elementToUpdate.Description = attributeValue.ToString();
                        location.Description = attributeValue.ToString();
                        result = true;
                        break;
                }
            }

            if (result)
            {
                elementToUpdate.CheckIn();
            }

            return result;
        }

        /// <summary>
        /// Attributes with a data reference get their configuration changed instead of a value: a
        /// formula with the number in brackets, or a PI point path. Other reference kinds are only
        /// logged as a warning and still return true. Plain attributes get a new value in the
        /// requested unit. Any exception is logged and returns false.
        /// </summary>
        private bool UpdateAFAttribute(object attributeValue, AttributeDataReferenceType dataReferenceType,
            string uom, AFElement elementToUpdate, string attributeStringMapped, AFAttribute attributeToUpdate)
        {
            try
            {
                Log.AtDebug(
                    $"Setting {elementToUpdate.GetPath()}\\{attributeStringMapped} to {attributeValue}");

                if (null != attributeToUpdate.DataReferencePlugIn)
                {
                    if (dataReferenceType == AttributeDataReferenceType.Formula)
                    {
                        var valStr = Convert.ToSingle(attributeValue);
                        // The value is formatted with en-US so the decimal separator is always a
                        // dot: 3.14159 becomes "[3.14]", 2.5 becomes "[2.5]" and 7 becomes "[7]".
                        // A value Convert.ToSingle cannot read throws and returns false.
                        var config = "[" + valStr.ToString("0.##", new CultureInfo("en-US")) + "]";
                        SetDataReferenceType(elementToUpdate, attributeToUpdate, "Formula", config, uom);
                    }
                    else if (dataReferenceType == AttributeDataReferenceType.PIPoint)
                    {
                        var config = attributeValue.ToString();
                        SetDataReferenceType(elementToUpdate, attributeToUpdate, "PI Point", config, uom);
                    }
                    else
                    {
                        Log.AtWarning(
                            $"Did not set attribute for {elementToUpdate.GetPath()}\\{attributeStringMapped} to {attributeValue}");
                    }
                }
                else
                {
                    // The unit string is resolved through AssetAttribute to an application unit
                    // and then to an AF UOM; an unknown unit string gives a value with no unit.
                    var unit = new AssetAttribute {UOM = uom}.GetUnit();
                    var desiredUnit = unit != null ? (UOM) GetUnitOfMeasurement(unit.Name, unit.Description) : null;
                    var newAFValue = new AFValue(attributeValue, desiredUnit);

                    var afCulture = GetCulture();
                    IfSetpointEnumReplaceWithAfEnumerationValue(newAFValue, attributeValue, db, afCulture);

                    attributeToUpdate.SetValue(newAFValue);
                    // Only configuration items need an explicit check-in; time-series values are
                    // written by SetValue alone.
                    if (attributeToUpdate.IsConfigurationItem)
                    {
                        elementToUpdate.CheckIn();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.AtError(string.Format("{0}", e), "UpdateAFAttribute");
                return false;
            }
        }

        /// <summary>
        /// For the listed enum types the value is replaced with the matching AF enumeration value
        /// in the database culture; values of any other type stay as passed. The first matching
        /// case wins.
        /// </summary>
        private static void IfSetpointEnumReplaceWithAfEnumerationValue(AFValue dst, object attributeValue,
            AFDatabase db, CultureInfo afCulture)
        {
            //  we are checking AF's version of the enumeration data to see if it does not resolve to null
            //  the AF version of the enum isn't as descriptive, so we'll prefer to return our localized version in those cases
            switch (attributeValue)
            {
                case SubUnits su:
                    dst.Value = AFHelper.GetAFSubUnit(db, su, afCulture);
                    break;
                case SetpointMethod sm:
                    dst.Value = AFHelper.GetSetpointMethod(db, sm, afCulture);
                    break;
                case OrientationDirection od:
                    dst.Value = AFHelper.GetAFOrientationDirection(db, od, afCulture);
                    break;
                case PoleCountDirectionType pct:
                    dst.Value = AFHelper.GetAFPoleCountDirection(db, pct, afCulture);
                    break;
                case DirectionOfRotation dor:
                    dst.Value = AFHelper.GetAFDirectionOfRotation(db, dor, afCulture);
                    break;
                case Direction d:
                    dst.Value = AFHelper.GetAFEventDirection(db, d, afCulture);
                    break;
                case EventSeverity es:
                    dst.Value = AFHelper.GetAFEventSeverity(db, es, afCulture);
                    break;
                case EventType et:
                    dst.Value = AFHelper.GetAFEventType(db, et, afCulture);
                    break;
                case RecipOffsetType ro:
                    dst.Value = AFHelper.GetAFRecipOffsetType(db, ro, afCulture);
                    break;
                case RecipThrowFrameType rtft:
                    dst.Value = AFHelper.GetAFRecipThrowFrameType(db, rtft, afCulture);
                    break;
                case RecipPistonMaterialType rpmt:
                    dst.Value = AFHelper.GetAFRecipPistonMaterialType(db, rpmt, afCulture);
                    break;
                case ShaftReferenceLocation srl:
                    dst.Value = AFHelper.GetAFShaftReferenceLocation(db, srl, afCulture);
                    break;
            }
        }

        private void SetDataReferenceType(AFElement elementToUpdate, AFAttribute attributeToUpdate,
            string dataReferencePlugInName, string configString, string uom)
        {
            // The reference type and configuration are changed on the attribute first, then the
            // owning element is checked in so the change is stored.
            AFHelper.SetDataReferenceType(attributeToUpdate, dataReferencePlugInName, configString, uom);

            AFHelper.CheckInChanges(db, new List<IAFTransactable>() { elementToUpdate });
        }

        /// <summary>
        /// The error-log flag is cleared after the first check, so later permission failures are
        /// not logged again until the next initialization.
        /// </summary>
        private bool CanSetAttributeValue(AFElement element)
        {
            var result = AFHelper.CanSetElementValue(element, showErrorLog);
            showErrorLog = false;
            return result;
        }

        /// <summary>
        /// Added elements need no action here.
        /// </summary>
        private static void ElementsAdded(IList<AFElement> elementList, EventArgs args)
        {
        }

        /// <summary>
        /// Raises an update for each changed element except those whose template is the Service
        /// template, compared by name with the key translated without an explicit culture.
        /// </summary>
        private void ElementsUpdated(IList<AFElement> elementList, EventArgs args)
        {
            foreach (var elementItem in elementList)
            {
                if (elementItem.Template != null && elementItem.Template.Name == "SetpointTemplateName_Element_Service".Translate())
                {
                    continue;
                }

                AttributeUpdated(elementItem.ID);
                Log.AtDebug(string.Format("AFProvider::ElementsUpdated::{0}", elementItem.GetPath()));
            }
        }

        /// <summary>
        /// Deletions are only logged; no cache entry is removed here.
        /// </summary>
        private static void ElementsDeleted(IList<Guid> idList, EventArgs args)
        {
            foreach (var idItem in idList)
            {
                Log.AtDebug(string.Format("AFProvider::ElementsDeleted::{0}", idItem));
            }
        }

        #region Units Of Measure

        /// <summary>
        /// Two units are in the same class when their AF unit classes have the same ID; an unknown
        /// unit gives false.
        /// </summary>
        private bool UnitsAreInSameClass(string unitName, string unitDescription, UOM unitNameTest)
        {
            var desiredUOM = (UOM) GetUnitOfMeasurement(unitName, unitDescription);
            return null != desiredUOM && null != unitNameTest && desiredUOM.Class.ID == unitNameTest.Class.ID;
        }

        /// <summary>
        /// Returns null while inactive or without a unit database. Results, null included, are
        /// cached under lowercased name plus description; two threads missing at once both build
        /// the unit, and the later write wins.
        /// </summary>
        public object GetUnitOfMeasurement(string unitName, string unitDescription)
        {
            object result = null;
            if (IsActive() && uomDb != null)
            {
                var cacheKey = GetUomCacheKey(unitName, unitDescription);
                if (!uomCache.TryGetValue(cacheKey, out result))
                {
                    result = AFUOMBuilder.GetUnitOfMeasure(unitName, unitDescription, uomDb, GetCulture());
                    uomCache[cacheKey] = result;
                }
            }

            return result;
        }

        /// <summary>
        /// The AF unit of the preferred unit for the element's attribute, or null when there is no
        /// preference or AF has no such unit.
        /// </summary>
        private UOM GetAttributePreferredUom(in Guid<IAsset> assetId, Location element, string attribute)
        {
            // Null when the base class has no preferred unit for this attribute or AF has no
            // matching unit.
            var unit = GetPreferredUnitOfMeasure(assetId, attribute);
            return unit == null ? null : GetUnitOfMeasurement(unit.Name, unit.Description) as UOM;
        }

        private static string GetUomCacheKey(string unitName, string unitDescription)
        {
            // Keys are both parts lowercased in the current culture and joined without a
            // separator, so "kg" and "Kilogram" give "kgkilogram"; a null part throws.
            return unitName.ToLower() + unitDescription.ToLower();
        }

        /// <summary>
        /// With no attribute name, the unit comes from the data reference of the element's default
        /// attribute; otherwise the named attribute is used without PropertyMap translation.
        /// Returns false when no unit can be found or the classes differ.
        /// </summary>
        public bool ElementAndUnitInSameClass(string unitName, string unitDescription, in Guid<IAsset> assetId, string uomAttribute = "")
        {
            var result = false;
            var element = GetAFElement(assetId);
            UOM desiredUOM = null;
            if (null != element)
            {
                if (uomAttribute == "")
                {
                    desiredUOM = element.DefaultAttribute != null && element.DefaultAttribute.DataReference != null &&
                                 element.DefaultAttribute.DataReference.UOM != null
                        ? element.DefaultAttribute.DataReference.UOM
                        : null; //NOTE: Do not use default UOM here unless we pass the UOM type we are looking for
                }
                else
                {
                    var attribute = element.Attributes[uomAttribute];
                    if (null != attribute)
                    {
                        desiredUOM = GetAttributeUOM(attribute);
                    }
                }
            }

            if (desiredUOM != null)
            {
                result = UnitsAreInSameClass(unitName, unitDescription, desiredUOM);
            }

            return result;
        }

        /// <summary>
        /// Unit precedence is data reference UOM, then the current value's UOM, then the
        /// attribute's default UOM. The result, null included, is kept per attribute ID, so the
        /// value read happens only on the first call.
        /// </summary>
        private UOM GetAttributeUOM(AFAttribute attribute)
        {
            if (!attributeIdToUOM.TryGetValue(attribute.ID, out var result))
            {
                if (null != attribute.DataReference &&
                    null != attribute.DataReference.UOM)
                {
                    result = attribute.DataReference.UOM;
                }
                else
                {
                    var currentValue = attribute.GetValue();
                    if (null != currentValue && null != currentValue.UOM)
                    {
                        result = currentValue.UOM;
                    }
                    else if (null != attribute.DefaultUOM)
                    {
                        result = attribute.DefaultUOM;
                    }
                    else
                    {
                        result = null;
                    }
                }

                attributeIdToUOM[attribute.ID] = result;
            }

            return result;
        }

        #endregion

        #region Properties and Attributes

        /// <summary>
        /// With no attribute string the element's default attribute is used; otherwise the mapped
        /// name must exist on the element, and a missing name gives null rather than the default.
        /// </summary>
        private AFAttribute GetAFAttributeToUse(AFElement element, string attributeString)
        {
            AFAttribute result = null;

            if (element != null)
            {
                result = element.DefaultAttribute;

                if (attributeString.IsNotNullOrEmpty())
                {
                    result = null;
                    var attributeStringToUse = propertyMap.GetMappedPath(attributeString);
                    if (attributeStringToUse.IsNotNullOrEmpty() &&
                        element.Attributes.Contains(attributeStringToUse))
                    {
                        result = element.Attributes[attributeStringToUse];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the AF attribute's actual name, or an empty string when none applies.
        /// </summary>
        protected override string GetAttributeToUse(in Guid<IAsset> assetId, string attribute)
        {
            var afAttribute = GetAFAttributeToUse(GetAFElement(assetId), attribute);

            if (null == afAttribute)
                return string.Empty;
            return afAttribute.Name;
        }

        /// <summary>
        /// The base class may look up preferences only while the provider is active.
        /// </summary>
        protected override bool CanGetPreferred()
        {
            return IsActive();
        }

        protected override Location GetPreferredElement(in Guid<IAsset> assetId)
        {
            return GetElement(assetId);
        }

        protected override bool GetIsPreferenceDependent(string attribute)
        {
            return propertyMap.IsPreferenceDependent(attribute);
        }

        protected override AssetAttribute GetAssetAttribute(in Guid<IAsset> assetId, string attribute)
        {
            return GetAttribute(assetId, attribute);
        }

        /// <summary>
        /// Returns the AF unit name, or an empty string when the attribute has no unit.
        /// </summary>
        protected override string GetUomForAssetAttribute(in Guid<IAsset> assetId, string attribute)
        {
            var result = string.Empty;
            var uom = GetUom(assetId, attribute);
            if (null != uom)
            {
                result = uom.Name;
            }

            return result;
        }

        /// <summary>
        /// The attribute name is used as an AF path without PropertyMap translation. A cache miss
        /// reads the value at current server time and stores its unit only when one exists, so
        /// attributes without a unit are read again on every call.
        /// </summary>
        private UOM GetUom(in Guid<IAsset> assetId, string attribute)
        {
            var afElement = GetAFElement(assetId);
            if (null != afElement)
            {
                var afAttribute = GetAFAttribute(afElement, attribute);
                if (null != afAttribute)
                {
                    var uomCacheKey = GetUomCacheKey(assetId.ToString(), attribute);
                    if (!uomCache.TryGetValue(uomCacheKey, out var uom))
                    {
                        var afValue = afAttribute.GetValue(GetServerTime());
                        if (afValue != null && afValue.UOM != null)
                        {
                            uomCache[uomCacheKey] = afValue.UOM;
                            return afValue.UOM;
                        }
                    }

                    return (UOM) uom;
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetUomForAssetAttribute, returning the abbreviation instead of the name.
        /// </summary>
        protected override string GetUomAbbreviationForAssetAttribute(in Guid<IAsset> assetId, string attribute)
        {
            var result = string.Empty;
            var uom = GetUom(assetId, attribute);
            if (null != uom)
            {
                result = uom.Abbreviation;
            }

            return result;
        }

        /// <summary>
        /// Finds the stored unit by id and resolves the AF unit from its DisplayName and
        /// Description; unknown ids give null and exceptions are logged, not thrown.
        /// </summary>
        public UOM GetUOMFromUnitId(Guid unitId)
        {
            UOM result = null;
            try
            {
                var unit = All.AllStores[Stores.Units].All(new Unit()).FirstOrDefault(u => u.Id == unitId);

                if (unit != null)
                {
                    result = (UOM) GetUnitOfMeasurement(unit.DisplayName, unit.Description);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to get UOM from unit Id: " + unitId);
            }

            return result;
        }

        /// <summary>
        /// Find the setpoint unit from the already known AF unit.
        /// </summary>
        /// <param name="uom"></param>
        /// <returns></returns>
        public Unit GetUnitFromUOM(UOM uom)
        {
            if(uom == null)
            {
                return null;
            }

            var culture = GetCulture();
            // Cache key parts are the lowercased AF name and abbreviation, matching the key passed
            // to unitsCache below.
            var unitNameAF = uom.Name.ToLower();
            var unitDescriptionAF = uom.Abbreviation.ToLower();

            //if the cache contains the unit data for the given name, return the unit
            //else get the unit using a query and store it in the unit cache for future use.
            return unitsCache.Check("", unitNameAF+ unitDescriptionAF, 
                s => All.AllStores[Stores.Units].All(new Unit()).FirstOrDefault(
                    u => 
                    {
                        // Stored unit strings are translated first; for integrated units, the
                        // integration notation text is cut from the description and the
                        // abbreviation notation from the name, but only when found after the first
                        // character.
                        var unitname = AFUOMBuilder.TranslateUnitString(u.Name, culture);
                        var unitDescription = AFUOMBuilder.TranslateUnitString(u.Description, culture);
                        if (u.IsIntegrated)
                        {
                            var notatedString = "IntegrationUnitNotation".Translate(culture);
                            var abbreviationString = "IntegrationUnitAbbreviationNotation".Translate(culture);

                            var integratedNotationIndex = unitDescription.IndexOf(notatedString);
                            var integratedAbbreviationIndex = unitname.IndexOf(abbreviationString);
                            
                            if (integratedAbbreviationIndex > 0)
                                unitname = unitname.Substring(0, integratedAbbreviationIndex).Trim();
                            if (integratedNotationIndex > 0)
                                unitDescription = unitDescription.Substring(0, integratedNotationIndex).Trim();
                        }
                        // A stored unit matches when its name or description equals the normalized
                        // AF name or abbreviation, ignoring case; the first match is returned and
                        // cached.
                        return 
                            unitname.Equals(unitNameAF.FullNormalize(), StringComparison.OrdinalIgnoreCase) || 
                            unitDescription.Equals(unitNameAF.FullNormalize(), StringComparison.OrdinalIgnoreCase) || 
                            unitname.Equals(unitDescriptionAF.FullNormalize(), StringComparison.OrdinalIgnoreCase) || 
                            unitDescription.Equals(unitDescriptionAF.FullNormalize(), StringComparison.OrdinalIgnoreCase);
                    }));
        }

        /// <summary>
        /// Export-only keys are generated from the AllStates table; any other key is searched among
        /// all attributes, hidden ones included, by its key. Returns null when the asset or
        /// attribute is not found.
        /// </summary>
        public AssetAttribute GetAttribute(in Guid<IAsset> assetId, string attributeName)
        {
            var location = GetElement(assetId);
            if (location == null)
            {
                return null;
            }

            var elementItem = GetAFElement(location.AssetId);
            if (elementItem == null)
            {
                return null;
            }

            if (IsExportSpecific(attributeName))
            {
                return GenerateExportSpecificMachineAttribute(assetId,attributeName);
            }

            var attribute = GetAttributesInner(assetId, true)
                .FirstOrDefault(att => att.Item2.LocalDatabaseKey == attributeName);
            var canEdit = CanSetAttributeValue(elementItem);
            return ProcessAttribute(assetId, location, canEdit, attribute, true);
        }

        /// <summary>
        /// Only these two keys are treated as export-only machine attributes.
        /// </summary>
        private static bool IsExportSpecific(string attributeName)
        {
            return "AllStateNames".Equals(attributeName) ||
                   "AllStateColors".Equals(attributeName);
        }

        /// <summary>
        /// Picks the row field by column index (2 for AllStateNames, 4 for AllStateColors), selects
        /// rows of the "AllStates" table for the machine id, sorts them by State Value, and joins
        /// the chosen fields with ';', e.g. "Idle;Run". Missing machine id, database or table gives
        /// null.
        /// </summary>
        private AssetAttribute GenerateExportSpecificMachineAttribute(in Guid<IAsset> assetId, string key)
        {
            int column;
            if ("AllStateNames".Equals(key)){
                column = 2;
            } else if ("AllStateColors".Equals(key))
            {
                column = 4;
            }
            else
            {
                Log.AtWarning("unsupported machine attribute: " + key);
                return null;
            }

            //is this a string interpretation of a guid, or an actual id pointer?  
            var machineId = GetAttributeValue(assetId, "Machine Id", DateTime.MaxValue) as string;
            if (string.IsNullOrEmpty(machineId))
            {
                Log.AtWarning($"machine attribute {"Machine Id"} not found on machine with asset ID {assetId}");
                return null;
            }

            if(db == null)
            {
                Log.AtWarning("AF database not available");
                return null;
            }

            var allStatesTable = db.Tables["AllStates"];
            if(allStatesTable == null)
            {
                Log.AtWarning("AF table AllStates not available");
                return null;
            }

            var allStatesAFTableAsDataTable = allStatesTable.Table;
            // Single quotes in the id are doubled, so an id like "O'Brien" becomes 'O''Brien' and
            // stays one string literal inside the DataTable filter.
            var filterExpression = $"[Machine Id] = '{machineId.Replace("'", "''")}'";

            var entries = allStatesAFTableAsDataTable.Select(filterExpression, "[State Value] ASC");
            var rows = entries.Select(x => x.ItemArray[column].ToString()).ToArray();
            Log.AtDebug($"{entries.Length} rows matching filter {filterExpression}. " +
                        $"Machine attribute {key} has value {string.Join(";", rows)}");

            return new AssetAttribute
            {
                Id = Guid.NewGuid(),
                Key = key,
                Name = GetPropertyMap().GetMappedPath(key),
                DataType = DataType.StringM,
                StringValue = string.Join(";", rows),
                ParentId = assetId,
                IsHidden = true,
            };
        }

        /// <summary>
        /// Returns an empty list when disconnected or the asset is unknown. Generic elements are
        /// never editable. Read-only Name (non-Generic only) and Description entries are added
        /// before filtering, and subunits are filled in afterwards.
        /// </summary>
        public IList<AssetAttribute> GetAttributes(in Guid<IAsset> assetId, bool returnAll = false, string subAttributeTree = "")
        {
            IList<AssetAttribute> result = new List<AssetAttribute>();
            if (!EnsureConnected())
            {
                return result;
            }

            var location = GetElement(assetId);
            if (location == null)
            {
                return result;
            }

            var elementItem = GetAFElement(location.AssetId);

            if (elementItem == null)
            {
                return result;
            }
            var canEdit = CanSetAttributeValue(elementItem) && location.AssetType != NormevexAFElementType.Generic;

            var localAssetId = assetId;
            var allAtts = GetAttributesInner(assetId, returnAll).Select<Tuple<AFAttribute, QueryValue>, AssetAttribute>((tuple) => ProcessAttribute(localAssetId, location, canEdit, tuple, returnAll)).ToList();
            if (location != null && location.AssetType != NormevexAFElementType.Root)
            {
                if (location.AssetType != NormevexAFElementType.Generic)
                {
                    allAtts.Add(new AssetAttribute()
                    {
                        ParentId = location.AssetId,
                        Key = "Name",
                        Name = propertyMap.GetMappedPath("Name"),
                        StringValue = location.Name,
                        DataType = DataType.StringM,
                        IsReadOnly = true
                    });
                }

                var desp = location.Description;
                // In debug mode the asset id is appended to the description shown to the user.
                if(IsDebug)
                {
                    desp = desp + " (" + location.AssetId + ")";
                }
                allAtts.Add(new AssetAttribute()
                {
                    ParentId = location.AssetId,
                    Key = "Description",
                    Name = propertyMap.GetMappedPath("Description"),
                    StringValue = desp,
                    DataType = DataType.StringM,
                    IsReadOnly = true
                });
            }

            // Filtering by returnAll and the sub-attribute tree is done by the base class after
            // the extra entries were added.
            result = FilterAttributes(returnAll, subAttributeTree, allAtts);

            var bpSubunitProperty = propertyMap.GetMappedPath("BpSubunitProperty");
            var subUnitKey = propertyMap.GetMappedPath("Subunit");

            // Subunit comes from the child attribute named "<attribute name>\<mapped
            // BpSubunitProperty>" when present; otherwise attributes that have a unit take the
            // element's subunit. Both are skipped when the element's subunit is Unknown.
            var subUnitVal = GetSubUnitValue(assetId, subUnitKey);

            foreach (var a in result)
            {
                var subA = string.Format("{0}\\{1}", a.Name, bpSubunitProperty);
                var res = allAtts.FirstOrDefault(x => x.Name == subA);
                if (null != res && subUnitVal != SubUnits.Unknown)
                {
                    a.Subunit = res.GetValue().ToString().Translate();
                }
                else if (!string.IsNullOrEmpty(a.UOM) && subUnitVal != SubUnits.Unknown)
                {
                    a.Subunit = subUnitVal.ToString().Translate();
                }
            }

            return result;
        }

        /// <summary>
        /// Mapped asset types read only their mapped attributes when not all are requested and the
        /// database version is below 19; otherwise every attribute and sub-attribute of the element
        /// is used.
        /// </summary>
        private IList<Tuple<AFAttribute, QueryValue>> GetAttributesInner(in Guid<IAsset> assetId, bool all)
        {
            IList<Tuple<AFAttribute, QueryValue>> result = new List<Tuple<AFAttribute, QueryValue>>();
            var location = GetElement(assetId);
            if (null == location)
            {
                return result;
            }

            var elementItem = GetAFElement(location.AssetId);
            if (null == elementItem)
            {
                return result;
            }

            if (propertyMap.IsAssetTypeMapped(location.AssetType) && !all && GetVersion() < 19)
            {
                result = GetMappedAFAttributes(location);
            }
            else
            {
                result = GetAllAFAttributes(location, all);
            }

            return result;
        }

        /// <summary>
        /// Reads the value 30 seconds before server time. The unit starts as the attribute's source
        /// unit, or the unit of a first raw read when there is none; a preferred unit of the same
        /// class replaces it, and the value is then reread in that unit. Failures are logged and
        /// return null.
        /// </summary>
        private AssetAttribute ProcessAttribute(in Guid<IAsset> assetId, Location element, bool canEdit, Tuple<AFAttribute, QueryValue> att, bool includeHidden)
        {

            if (att == null || (att.Item1.IsHidden && !includeHidden))
            {
                return null;
            }

            try
            {
                var timeToUse = GetServerTime() - new TimeSpan(0, 0, 30);
                var unitOfMeasure = att.Item1.SourceUOM;
                AFValue attributeValue = null;

                if (unitOfMeasure == null)
                {
                    attributeValue = (AFValue)GetAttributeValue(assetId, att.Item2.LocalDatabaseKey, timeToUse, null, true);
                    if (attributeValue != null)
                    {
                        unitOfMeasure = attributeValue.UOM;
                    }
                }

                if (unitOfMeasure != null)
                {
                    var preferredUom = GetAttributePreferredUom(assetId, element, att.Item2.LocalDatabaseKey);
                    // A preferred unit is used only within the same class; a preferred mm/s
                    // replaces a source m/s, while a preferred temperature unit is ignored for a
                    // velocity attribute.
                    if (preferredUom != null && preferredUom != unitOfMeasure && preferredUom.Class == unitOfMeasure.Class)
                    {
                        unitOfMeasure = preferredUom;
                    }
                }

                if (unitOfMeasure != null)
                {
                    attributeValue = (AFValue)GetAttributeValue(assetId, att.Item2.LocalDatabaseKey, timeToUse, unitOfMeasure, true);
                }

                var setpointAttribute = ConvertAFAttributeToAssetAttribute(element, canEdit, att, unitOfMeasure, attributeValue);
                if (setpointAttribute != null)
                {
                    // Data reference name and configuration string are copied for display;
                    // attributes without a data reference get "None".
                    if (attributeValue?.Attribute != null)
                    {
                        var afAttribute = attributeValue.Attribute;
                        if (afAttribute?.DataReference != null)
                        {
                            setpointAttribute.SetConfig(afAttribute.DataReference.Name);
                            setpointAttribute.ConfigString = afAttribute.ConfigString;
                        }
                        else
                        {
                            setpointAttribute.SetConfig("None");
                        }
                    }

                    return setpointAttribute;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get attribute: " + (att.Item1 == null ? "(unknown attribute)" : att.Item1.Name));
            }

            return null;
        }

        /// <summary>
        /// When a supported, non-null value was read, the result is read-only if the attribute is
        /// not editable, the element cannot be edited, or the value did not convert. Otherwise the
        /// attribute's own unit is used, Speed Reference shows the referenced element's path, and
        /// other values are set only for types that can be instantiated.
        /// </summary>
        private AssetAttribute ConvertAFAttributeToAssetAttribute(Location element, bool canEdit,
            Tuple<AFAttribute, QueryValue> att, UOM preferredUom, AFValue value)
        {
            AssetAttribute result;
            var attribute = att.Item1;
            var dataRetrieved = GetValueForAttribute(value, out var realValue);

            if (value != null && value.Value != null && AssetAttribute.IsSupportedType(realValue))
            {
                result = new AssetAttribute
                {
                    Id = att.Item1.ID,
                    UOM = preferredUom?.Abbreviation ?? value.UOM?.Abbreviation ?? string.Empty,
                    Key = att.Item2.LocalDatabaseKey,
                    Name = propertyMap.GetMappedPath(att.Item2.LocalDatabaseKey),
                    ParentId = element.AssetId,
                    IsReadOnly = !att.Item2.IsEditable || !canEdit || !dataRetrieved,
                    IsTrendable = att.Item2.IsTrendable,
                    CategoryStrings = att.Item1.CategoriesString,
                    IsHidden = att.Item1.IsHidden,
                    IsValueHidden = IsAttributeLimitKey(att.Item2.LocalDatabaseKey),
                };
                result.SetValue(realValue);
            }
            else
            {
                var baseUom = attribute.DefaultUOM != null ? attribute.DefaultUOM : attribute.SourceUOM;
                var attributeType = realValue == null ? att.Item1.Type : realValue.GetType();
                result = new AssetAttribute
                {
                    Id = attribute.ID,
                    UOM = baseUom?.Abbreviation ?? "",
                    Key = att.Item2.LocalDatabaseKey,
                    Name = propertyMap.GetMappedPath(att.Item2.LocalDatabaseKey),
                    ParentId = element.AssetId,
                    IsReadOnly = !att.Item2.IsEditable || !canEdit,
                    IsTrendable = att.Item2.IsTrendable,
                    CategoryStrings = att.Item1.CategoriesString,
                    IsHidden = att.Item1.IsHidden,
                    IsValueHidden = IsAttributeLimitKey(att.Item2.LocalDatabaseKey),
                };

                try
                {
                    if (attribute.Name == propertyMap.GetMappedPath("Speed Reference"))
                    {
                        if (value.Value != null)
                        {
                            // The reference is shown as the element's first path, and
                            // ReferenceAssetId points to the referenced element's parent.
                            result.SetValue(((AFElement)value.Value).GetPaths().FirstOrDefault());
                            result.ReferenceAssetId = ((AFElement) value.Value).Parent.Id();
                            result.DataType = DataType.Reference;
                        }
                        else
                        {
                            result.IsHidden = true;
                        }
                    }
                    else if (CanCreateInstance(attributeType))
                    {
                        result.SetValue(realValue);

                        if (attribute.DataReference != null)
                        {
                            result.SetConfig(attribute.DataReference.Name);
                        }
                    }
                }
                catch (Exception)
                {
                    //no need to care
                }
            }

            return result;
        }



        /// <summary>
        /// On Point elements, Direction Of Rotation is hidden unless the channel is a phase
        /// trigger, and Speed Reference is hidden when it is one.
        /// </summary>
        private bool ShouldHideAttribute(AFAttribute afAttribute, Location element, bool isPhaseTrigger)
        {
            return element.AssetType == NormevexAFElementType.Point && ((afAttribute.Name ==
                                                                       propertyMap.GetMappedPath("Direction Of Rotation") &&
                                                                       !isPhaseTrigger) ||
                                                                      (afAttribute.Name ==
                                                                       propertyMap.GetMappedPath("Speed Reference") &&
                                                                       isPhaseTrigger));
        }

        /// <summary>
        /// Value types and classes with a public parameterless constructor qualify.
        /// </summary>
        private static bool CanCreateInstance(Type t)
        {
            return t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null;
        }

        /// <summary>
        /// Returns false for null values. Enumeration values become the mapped enum type by numeric
        /// value, or the value's name when the set has no mapping. Supported types round-trip
        /// through AssetAttribute; anything else is returned as stored. True means the value was
        /// converted to a known type.
        /// </summary>
        private bool GetValueForAttribute(AFValue value, out object result)
        {
            result = null;

            if (value == null)
            {
                return false;
            }

            bool successfullyObtained;
            if (value.Value is AFEnumerationValue val)
            {
                var enumType = propertyMap.GetMappedEnumeration(val.EnumerationSet.Name);
                if (enumType != null)
                {
                    result = Enum.ToObject(enumType, val.Value);
                    successfullyObtained = true;
                }
                else
                {
                    result = val.Name;
                    successfullyObtained = false;
                }
            }
            else if (AssetAttribute.IsSupportedType(value.Value))
            {
                var conversionAttribute = new AssetAttribute();
                conversionAttribute.SetValue(value.Value);
                result = conversionAttribute.GetValue();
                successfullyObtained = true;
            }
            else
            {
                result = value.Value;
                successfullyObtained = false;
            }

            return successfullyObtained;
        }

        /// <summary>
        /// Writes with reference type Attribute, so attributes backed by a data reference only log
        /// a warning; the UI is notified on its thread after a successful write.
        /// </summary>
        public void SetAttribute(AssetAttribute attribute)
        {
            if (EnsureConnected())
            {
                if (SetAttributeValue(attribute.ParentId, attribute.Key, attribute.GetValue(),
                    AttributeDataReferenceType.Attribute, attribute.UOM))
                {
                    UI.Update(() => { UI.RaiseCommandHandlers(DisplayCommands.AttributeUpdated, attribute); });
                }
            }
        }

        /// <summary>
        /// Adds the attribute, attaches the category only when it exists in the database, and sets
        /// the default unit from the unit id (null for unknown ids). Nothing is checked in here;
        /// failures are logged and rethrown.
        /// </summary>
        public Guid CreateAttribute(in Guid<IAsset> assetId, string attributeName, Guid unitId, string category = "")
        {
            try
            {
                var asset = GetAFElement(assetId);
                var afAttribute = asset.Attributes.Add(attributeName);

                var categories = asset.Database.AttributeCategories;
                if(category != string.Empty && categories.Contains(category))
                    afAttribute.Categories.Add(categories[category]);
                afAttribute.DefaultUOM = GetUOMFromUnitId(unitId); //automatically sets value unit to default

                return afAttribute.ID;
            }
            catch (Exception e)
            {
                Log.AtWarning(string.Format("Adding attribute {0} failed: {1} ", attributeName, e.Message));
                throw;
            }
        }

        /// <summary>
        /// The sub-attribute's type is taken from the value's runtime type, so a null value throws;
        /// failures are logged and rethrown. Nothing is checked in here.
        /// </summary>
        public void CreateSubAttribute(in Guid<IAsset> assetId, Guid attributeId, string subAttributeName,
            object attributeValue, object typeQualifier = null, string category = "")
        {
            try
            {
                var asset = GetAFElement(assetId);
                var subAttribute = asset.Attributes[attributeId].Attributes.Add(subAttributeName);
                if (typeQualifier != null)
                {
                    subAttribute.TypeQualifier = typeQualifier;
                }

                subAttribute.Type = attributeValue.GetType();
                subAttribute.SetValue(new AFValue(attributeValue));

                var categories = asset.Database.AttributeCategories;
                if (category != string.Empty && categories.Contains(category))
                    subAttribute.Categories.Add(categories[category]);
            }
            catch (Exception e)
            {
                Log.AtWarning(string.Format("Adding sub attribute {0} failed: {1} ", subAttributeName, e.Message));
                throw;
            }
        }

        /// <summary>
        /// Does nothing when the element cannot be found.
        /// </summary>
        public void CheckIn(in Guid<IAsset> assetId)
        {
            GetAFElement(assetId)?.CheckIn();
        }

        /// <summary>
        /// Returns null while disconnected, so callers must handle a missing map.
        /// </summary>
        public PropertyMap GetPropertyMap()
        {
            PropertyMap result = null;
            if (EnsureConnected())
            {
                result = this.propertyMap;
            }

            return result;
        }

        /// <summary>
        /// Null elements are reported as Generic.
        /// </summary>
        private NormevexAFElementType GetAssetType(AFElement element)
        {
            var result = NormevexAFElementType.Generic;
            if (element != null)
            {
                result = GetElementType(element);
            }

            return result;
        }

        /// <summary>
        /// Walks the element's template and its base templates; the first one found as a value in
        /// templateMap gives the type, e.g. a template derived from the Measurement template gives
        /// Measurement. Without a match the result is Generic.
        /// </summary>
        private NormevexAFElementType GetElementType(AFElement element)
        {
            var result = NormevexAFElementType.Generic;
            var currentTemplate = element.Template;
            while (currentTemplate != null)
            {
                var templateForType= templateMap.FirstOrDefault(s => s.Value == currentTemplate);
                if (templateForType.Value != null)
                {
                    result = templateForType.Key;
                    break;
                }
                else
                {
                    currentTemplate = currentTemplate.BaseTemplate;
                }
            }

            return result;
        }

        /// <summary>
        /// Starts from the map's properties for the asset type, adjusted for Measurement and Point,
        /// and keeps only those whose path exists on the element.
        /// </summary>
        private IList<Tuple<AFAttribute, QueryValue>> GetMappedAFAttributes(Location location)
        {
            IList<Tuple<AFAttribute, QueryValue>> result = new List<Tuple<AFAttribute, QueryValue>>();

            var queryValues = propertyMap.GetMappedAssetProperties(location.AssetType);
            if (location.AssetType == NormevexAFElementType.Measurement)
            {
                queryValues = GetMeasurementMappedAttributes(location, queryValues, this);
            }
            else if (location.AssetType == NormevexAFElementType.Point)
            {
                queryValues = GetPointMappedAttributes(location, queryValues, this);
            }

            var elementItem = GetAFElement(location.AssetId);

            //  this loop cannot return a tuple containing a null AF attribute, or 
            //  some of our utitilites will fault including internal message logging
            foreach (var queryValueItem in queryValues)
            {
                var att = GetAFAttribute(elementItem, queryValueItem.LocalDatabaseString);
                if (att != null)
                {
                    result.Add(Tuple.Create(att, queryValueItem));
                }
            }

            return result;
        }

        /// <summary>
        /// For points, phase-trigger status is found by comparing the Channel Type value with the
        /// translated "Gen_PhaseTrigger". Each kept attribute is editable unless it is in the
        /// DeviceParameter category, keyed by its mapped key when the map names it, and followed by
        /// its sub-attributes.
        /// </summary>
        private IList<Tuple<AFAttribute, QueryValue>> GetAllAFAttributes(Location location, bool all)//need to add ALL so return with hidden ones
        {
            IList<Tuple<AFAttribute, QueryValue>> result = new List<Tuple<AFAttribute, QueryValue>>();
            var afElement = GetAFElement(location.AssetId);
            var isPhaseTrigger = false;
            if (null == afElement)
            {
                return result;
            }

            if (location.AssetType == NormevexAFElementType.Point)
            {
                var channelTypeAtt = afElement.Attributes["Channel Type"];
                isPhaseTrigger = channelTypeAtt != null && channelTypeAtt.GetValue().Value.ToString() ==
                                 "Gen_PhaseTrigger".Translate();
            }

            //  this loop cannot return a tuple containing a null AF attribute, or 
            //  some of our utitilites will fault including internal message logging
            foreach (var att in afElement.Attributes)
            {
                if (!ShouldHideAttribute(att, location, isPhaseTrigger) && (!att.IsHidden || all))
                {
                    var isEditable = !ContainsCategory(new List<string>(){"Setpoint.Category.Attribute.DeviceParameter"}
                        ,att.CategoriesString.Split(';'));

                    var queryAtt = propertyMap.GetMappedAssetProperties(location.AssetType).FirstOrDefault(x => x.LocalDatabaseString == att.Name);
                    var key = queryAtt == null ? att.Name : queryAtt.LocalDatabaseKey;
                    result.Add(Tuple.Create(att,
                        new QueryValue(att.Name, key, isEditable, true)));
                    result.Append(GetSubAttributes(att, all));
                }
            }

            return result;
        }

        /// <summary>
        /// Hidden sub-attributes, and everything below them, are skipped unless all is true. Keys
        /// join only the immediate parent and child names, so C under B under A gets the key "B\C".
        /// </summary>
        private IEnumerable<Tuple<AFAttribute, QueryValue>> GetSubAttributes(AFAttribute baseAttribute, bool all)
        {
            var result = new List<Tuple<AFAttribute, QueryValue>>();
            //  this loop cannot return a tuple containing a null AF attribute, or 
            //  some of our utitilites will fault including internal message logging
            foreach (var att in baseAttribute.Attributes)
            {
                if (!att.IsHidden || all)
                {
                    var attributeKey = baseAttribute.Name + "\\" + att.Name;
                    var isEditable = !ContainsCategory(new List<string>() { "Setpoint.Category.Attribute.DeviceParameter" }
                        , att.CategoriesString.Split(';'));

                    result.Add(Tuple.Create(att,
                        new QueryValue(attributeKey, attributeKey, isEditable, true)));
                    result.Append(GetSubAttributes(att, all));
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Reports NONE until Connect has stored connection info.
        /// </summary>
        public ConnectionType ConnectionType
        {
            get
            {
                var result = ConnectionType.NONE;
                if (null != connectionInfo)
                {
                    result = connectionInfo.GetConnectionType();
                }

                return result;
            }
        }

        #region Async UOM check

        /// <summary>
        /// Asyncronously look up UOM values, and populate the UOM cache because hell is what happens
        /// on the first call to AF.
        /// </summary>
        private void PopulateUomCacheInner()
        {
            // Collects measurement and waveform ids for the whole database through GetGuids, which
            // also fills the id and element caches. Each asset's "Data" attribute is then read on
            // its own task, and the current units are stored under the same keys GetUom uses. When
            // no ids are found the warm-up is skipped with a warning.
            Stopwatch sw = new Stopwatch();

            sw.Start();

            var guidList = new List<Guid<IAsset>>();
            var measIds = this.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Measurement);
            if (measIds == null)
            {
                Log.AtWarning("Failed to retrieve measurement IDs.");
            }
            else
            {
                guidList.AddRange(measIds);
            }

            var waveformIds = this.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Waveform);
            if (waveformIds == null)
            {
                Log.AtWarning("Failed to retrieve waveformIds IDs.");
            }
            else
            {
                guidList.AddRange(waveformIds);
            }

            if (!guidList.Any())
            {
                Log.AtWarning("Populating UOM cache failed. Application might be _very slow_ for AF databases with high latency");
                return;
            }

            var tasks = guidList.Select(assetId =>
                Task.Run(() =>
                {
                    var afElement = GetAFElement(assetId);
                    if (afElement == null)
                        return null;

                    // The literal "Data" is used without PropertyMap translation, matching GetUom
                    // calls made with "Data".
                    var uomCacheKey = GetUomCacheKey(assetId.ToString(), "Data");
                    var attribute = GetAFAttribute(afElement, "Data");
                    if (attribute == null)
                        return null;

                    var currentValue = attribute.GetValue(GetServerTime());
                    if (currentValue.UOM == null)
                        return null;

                    return Tuple.Create(uomCacheKey, currentValue.UOM);
                })).ToArray();

            // If any task throws, WaitAll throws an AggregateException and nothing is added to the
            // cache.
            Task.WaitAll(tasks);

            // add new tuples results into the cache
            tasks.Select(t => t.Result).Where(t => t != null).Each(t => uomCache.TryAdd(t.Item1, t.Item2));

            // Only warm-ups slower than 50 ms are logged.
            if (sw.ElapsedMilliseconds > 50)
            {
                Log.AtInfo(string.Format("Populating UOM cache took {0}ms", sw.ElapsedMilliseconds));
            }
        }

        #endregion
    }
}
