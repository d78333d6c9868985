/*
 * Decides which data source and location the client shows, whether from command-line arguments,
 * from the last session or from later context-change commands. Start parses the arguments with
 * GetArguments into an ArgumentType and a string list, then calls NavigateToStartupArgs or
 * NavigateToPreviousConnection. Both build a startup Location and hand it to
 * ExecuteApplicationContextChanged, which queues a task on ContextChangedScheduler. Under
 * contextLock that task rewrites the shared Context from the incoming Location, Database or Guid.
 * NavigateToLocation then closes the provider if the connection changed, connects through the
 * connector, reconciles Context with the stores and pushes it to TreeViewModel.
 */
namespace Normevex.Client.CMS.Services
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using System.Web;
    using Normevex.Client.CMS.Commands;
    using Normevex.Client.CMS.ViewModels;
    using Normevex.Client.CMS.ViewModels.Connectors;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Threading;
    using Normevex.CoreDisplay.Interfaces;
    using Setpoint.Core;
    using Setpoint.Core.Domain.CMS;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public partial class ApplicationNavigator : IApplicationNavigator, IService, IClientService
    {
        /// <summary>
        /// PIVision is given the value 3, so the members after it continue from there: None is 4
        /// and Report is 5, while DataFile is 0 and Bookmark is 1, and no member has the value 2.
        /// </summary>
        public enum ArgumentType
        {
            /// <summary> Open the data file </summary>
            DataFile,

            /// <summary> Open the bookmark </summary>
            Bookmark,

        /// <summary> Open PI Vision file </summary>
        PIVision = 3,

            /// <summary> Open the previous connection </summary>
            None,

            /// <summary> Open a Report </summary>
            Report
        }

        /// <summary>
        /// Current location; context-change tasks replace it or edit it in place, and
        /// AttemptConnectToDB reads its server, database, credentials and type to connect.
        /// </summary>
        public Location Context { get; set; }

        /// <summary>
        /// Compared with Path.GetExtension results by exact string equality, so ".PVCMS" in upper
        /// case does not match.
        /// </summary>
        public const string PIVisionFileType = ".pvcms";

        private bool isLoaded;
        /// <summary>
        /// Starts true so the navigator reports loading before Start runs; Start and
        /// NavigateToStartupArgs set it back to false when they finish.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Serialises the body of every task built by GetApplicationContextChangedTask, including
        /// the report task that NavigateToStartupArgs starts directly without the scheduler.
        /// </summary>
        private readonly object contextLock = new object();
        private object app;
        /// <summary>
        /// Set in Start; UpdateLocationContext dereferences it, so it must be set before a context
        /// change reaches that step.
        /// </summary>
        public TreeHierarchyViewModel TreeViewModel;
        /// <summary>
        /// Holds the locations being edited; GetStartupContext takes its first location as the
        /// previous session, and CloseConnections empties it.
        /// </summary>
        private readonly IStore editStore;
        private readonly IProvider provider;
        private readonly IConnector connector;
        /// <summary>
        /// Holds saved Database records and bookmark locations; bookmark names are matched against
        /// a location's UserName.
        /// </summary>
        private readonly IStore preferencesStore;
        /// <summary>
        /// Holds the locations that the context-change task and NavigateToLocation search for a
        /// full match or for any CMS location; CloseConnections empties it too.
        /// </summary>
        private readonly IStore locationStore;
        private readonly TimeViewModel timeVm;
        private readonly IBookmarkManager bookmarkManager;
        private readonly IShowMessage showMessage;
        private string rawUrl = string.Empty;

        /// <summary>
        /// Every context change made through ExecuteApplicationContextChanged is enqueued here
        /// rather than run inline.
        /// </summary>
        public readonly IScheduler ContextChangedScheduler;
        /// <summary>
        /// Refreshed on each GetStartupContext call from the first location in editStore, or null
        /// when that store is empty.
        /// </summary>
        public Location PreviousSessionContext;
        public ViewModelConfigurator ViewModelConfigurator { get; set; }

        public ApplicationNavigator(
            IStore store,
            IStore prefStore,
            IBookmarkManager bookmarkManager,
            IStore locationStore,
            IProvider provider,
            ViewModelConfigurator viewModelConfigurator,
            IConnector connector,
            TimeViewModel timeVm,
            IShowMessage showMessage)
        {
            // Gives Context a non-null value with a fresh Id before any navigation, so
            // IsNewConnection compares against this empty location the first time.
            Context = new Location { Id = Guid.NewGuid() };
            ViewModelConfigurator = viewModelConfigurator;

            editStore = store;
            this.provider = provider;
            this.connector = connector;
            preferencesStore = prefStore;
            this.locationStore = locationStore;
            this.timeVm = timeVm;
            this.bookmarkManager = bookmarkManager;
            this.showMessage = showMessage;

            // The command bindings are added only when MainWindowLoaded fires; the context-change
            // command passes its parameter (y) into the scheduled path.
            UI.MainWindowLoaded += () =>
                {
                    UI.AddApplicationCommandBinding(NormevexCommands.ApplicationContextChanged, (x, y) => ExecuteApplicationContextChanged(y));
                    UI.AddApplicationCommandBinding(CmsCommands.LoadTestRunAndSetTimeline, ExecuteLoadTestRunAndSetTimeline);
                };

            ContextChangedScheduler = new SingleItemScheduler();
        }

        public void Start(DisplayApplication app, TreeHierarchyViewModel treeHierarchyViewModel, string[] args)
        {
            isLoading = true;
            this.app = app;
            TreeViewModel = treeHierarchyViewModel;

            Log.AtDebug("Starting up app navigator...");
            // The display starts before the arguments are parsed, so a malformed-URL warning
            // raised inside GetArguments appears after the display has started.
            app.StartDisplayApplication();

            // NavigateToStartupArgs calls GetArguments again, so its side effects (setting rawUrl,
            // warning about a malformed URL, reading a .pvcms file) happen a second time there.
            var arguments = GetArguments(args);

            // Arguments of type None, and bookmark arguments that HasNavigableArgs cannot resolve,
            // fall back to the previous connection; for example "Bookmark=Origin" with no saved
            // bookmark named Origin reopens the last session.
            if (arguments.Item1 != ArgumentType.None && HasNavigableArgs(arguments))
            {
                NavigateToStartupArgs(args);
            }
            else
            {
                NavigateToPreviousConnection();
            }

            // Set once navigation has been requested; the context change itself runs later as a
            // queued task.
            isLoaded = true;
            isLoading = false;
        }

        public Task GetApplicationContextChangedTask(object incoming)
        {
            // The Task is built without being started, so the caller must enqueue it or call Start
            // on it.
            var task = new Task(() =>
            {
                try
                {
                    lock (contextLock)
                    {
                        // Worked out before Context is overwritten below, so the incoming value is
                        // compared with the old context.
                        var isNewConnection = IsNewConnection(incoming);

                        var incomingLocation = incoming as Location;

                        if (incomingLocation != null)
                        {
                            // A blank widget location leaves Context unchanged and skips
                            // navigation entirely.
                            if (incomingLocation.AssetType == NormevexAFElementType.WidgetBlank)
                                return;

                            //we get here if the user right clicked a non-bookmark folder in the markers pane to disable a marker type for the current element
                            if (!isNewConnection && incomingLocation.AssetType == NormevexAFElementType.DisplayPIVisionPage)
                            {
                                // Replaces the sparse incoming location with the stored location
                                // that matches it, so the rest of navigation uses the stored
                                // fields.
                                var fullLocation = locationStore.All<Location>().FirstOrDefault(incomingLocation.SameLocation);

                                if (fullLocation != null)
                                {
                                    incomingLocation = fullLocation;
                                }
                            }

                            Context = incomingLocation.Clone();
                        }
                        else
                        {
                            var incomingConnection = incoming as Database;
                            if (incomingConnection != null)
                            {
                                // Despite its name, this holds only the extension; for example
                                // "C:\d\plant.pvcms" gives ".pvcms".
                                var fullPath = System.IO.Path.GetExtension(incomingConnection.DatabaseName);
                                if (fullPath == PIVisionFileType)
                                {
                                    //for PVCMS the database name is really a file path. Extract and set the actual datasoruce name and server
                                    var pair = GetDataSource(incomingConnection.DatabaseName);
                                    // Only these fields are overwritten; the rest of Context, such
                                    // as its asset id, keeps the values from the previous context.
                                    Context.DBType = DatabaseType.AF;
                                    Context.Server = pair.Item1;
                                    Context.Database = pair.Item2;
                                    Context.DefaultPath = GetDefaultPath(incomingConnection.DatabaseName);
                                }
                                else
                                {
                                    Context.DBType = incomingConnection.Type;
                                    Context.Database = incomingConnection.DatabaseName;
                                    Context.Server = incomingConnection.ServerName;
                                    Context.ConnectionString = incomingConnection.ConnectionString;
                                    Context.RemoteUserName = incomingConnection.DomainName + "\\" + incomingConnection.UserName;
                                    // Clearing DefaultPath lets NavigateToLocation replace the
                                    // context with the root's first asset on a new connection.
                                    Context.DefaultPath = "";
                                }
                            }
                            else
                            {
                                // An element id is looked up on the current provider;
                                // IsNewConnection returns false for these, so the provider is not
                                // closed.
                                if (incoming is Guid || incoming is IGuid)
                                {
                                    Guid rawGuid;
                                    var iguid = incoming as IGuid;

                                    if (iguid != null)
                                        rawGuid = iguid.RawGuid;
                                    else
                                        rawGuid = (Guid) incoming;

                                    var l = provider.GetElement(new Guid<IAsset>(rawGuid));
                                    Context = l.Clone();
                                }
                            }
                        }

                        // Incoming values of any other type leave Context as it is but still
                        // navigate, with isNewConnection false.
                        NavigateToLocation(isNewConnection, incoming);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so the task still completes normally and
                    // any continuation attached to it runs.
                    ex.Log("ApplicationNavigator::ExecuteApplicationContextChanged failed.");
                }
            });

            return task;
        }

        public void ExecuteApplicationContextChanged(object incoming)
        {
            ContextChangedScheduler.Enqueue(GetApplicationContextChangedTask(incoming));
        }

        private Tuple<string, string> GetDataSource(object argument)
        {
            // Example: "\\srv\db\Area" trims to "srv\db\Area" and splits into "srv", "db" and
            // "Area", giving server "srv" and database "db". A path with fewer than two segments
            // throws on pair[1].
            var path = GetAFPath(argument);
            var pair = path.Trim('\\').Split('\\');

            var server = pair[0];
            var database = pair[1];

            return new Tuple<string, string>(server, database);
        }

        private string GetAFPath(object argument)
        {
            var result = string.Empty;
            // A parsed argument tuple supplies its first path directly; a string must name an
            // existing file, which is parsed again through GetArguments; anything else yields an
            // empty string.
            var args = argument as Tuple<ArgumentType, List<string>>;
            if (args != null)
            {
                result = args.Item2.First();
            }
            else if (argument is string && File.Exists(argument.ToString()))
            {
                result = GetArguments(argument.ToString()).Item2.First();
            }

            return result;
        }

        private string GetDefaultPath(string argument)
        {
            var result = string.Empty;

            // The file is parsed again, and only a .pvcms result yields a non-empty default path.
            var args = GetArguments(argument);

            if (args.Item1 == ArgumentType.PIVision)
            {
                result = GetDefaultPath(args);
            }

            return result;
        }

        /// <summary> Get the default asset to navigate to (all of them share a common prefix) </summary>
        /// <param name="arguments">Item1: The argument value, Item2: Item type from pivision</param>
        /// <returns> Asset Id</returns>
        private static string GetDefaultPath(Tuple<ArgumentType, List<string>> arguments)
        {
            // Cast<string> leaves the list unchanged; GetLongestCommonPrefix reads the first
            // element, so an empty list throws.
            var paths = arguments.Item2;
            return GetLongestCommonPrefix(paths.Cast<string>().ToArray());
        }

        private void NavigateToLocation(bool isNewConnection, object incoming)
        {
            try
            {
                if (isNewConnection)
                {
                    // The old provider is handed to CheckProviderCommitSavings while it is still
                    // open and is only closed afterwards, before connecting with the new Context.
                    connector.CheckProviderCommitSavings(false);
                    provider.Close();
                }

                var connection = AttemptConnectToDB(incoming);

                // Null here means the requested connection returned null and the DISCONNECTED
                // fallback also returned null or threw.
                if (connection == null)
                    return; //we are shutting down.

                // The stores are consulted only for a Connected result; any other status goes
                // straight to the final step with Context as it is.
                if (connection.ConnectionStatus == DatabaseConnectionStatus.Connected)
                {
                    // update status in preferences store, so availability services can respond
                    var c = preferencesStore.Single<Database>(connection.Id);
                    // Writes only when a stored record exists and its status differs, so repeated
                    // navigation to a connected source does not rewrite preferences.
                    if (c != null && c.ConnectionStatus != connection.ConnectionStatus)
                    {
                        c.ConnectionStatus = connection.ConnectionStatus;
                        preferencesStore.Update(connection);
                    }

                    var bookmarkLocql = incoming as Location;

                    // Bookmark URL navigation
                    if (bookmarkLocql != null && bookmarkLocql.IsQuickView)
                    {
                        var loc = bookmarkManager.GetThisBookmark((Location)incoming);
                        if (loc == null)
                        {
                            InformUserOfInvalidQuickViewUrl();
                            // With Context null, the final step is skipped and the tree keeps
                            // showing the previous location.
                            Context = null;
                        }
                        else
                        {
                            loc.StartTime = bookmarkLocql.StartTime;
                            loc.EndTime = bookmarkLocql.EndTime;
                            loc.DynamicTime = bookmarkLocql.DynamicTime;
                            loc.Server = bookmarkLocql.Server;
                            loc.Database = bookmarkLocql.Database;
                            Context = loc;
                        }
                    }
                    else if (ReconcileLocationAssetIds(isNewConnection))
                    {
                        Location newContext;
                        // If locationStore holds no CMS location, both branches below fall back to
                        // the root's first asset even when the lookup succeeds.
                        var hasCMSHierarchy = locationStore.All<Location>().FirstOrDefault(x => x.IsCmsLocation);
                        // Bookmark contexts are looked up in the preferences store and other
                        // contexts in the edit store.
                        if (Context.IsBookmarkLocation)
                        {
                            //this.Context is a bookmark
                            newContext = preferencesStore.Single<Location>(Context);
                            if (newContext == null || hasCMSHierarchy == null)
                                newContext = SetContextToRootsFirstAsset();
                        }
                        else
                        {
                            //this.Context is not a bookmark
                            newContext = editStore.Single<Location>(Context);
                            if (newContext == null || hasCMSHierarchy == null)
                                newContext = SetContextToRootsFirstAsset();
                        }

                        Context = newContext;
                    }
                }

                // A cancelled connection also skips the tree update.
                if (Context != null && connection != null && !connection.UserCanceledConnection)
                {
                    // A .pvcms context carries a DefaultPath, so on a new connection it keeps its
                    // own location instead of being reset to the root asset.
                    var specifiedDefaultPath = Context.DefaultPath.IsNotNullOrEmpty();

                    if (isNewConnection && !specifiedDefaultPath)
                    {
                        // Resets Context to the root's first asset only for the incoming kinds
                        // SetNavigationContext recognises.
                        SetNavigationContext(incoming);
                    }

                    UpdateLocationContext();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to NavigateToLocation");
            }
        }

        private Database AttemptConnectToDB(object incoming)
        {
            // Starts as an empty Database so that an exception from the first attempt leaves a
            // non-null object and does not trigger the disconnected fallback below.
            var connection = new Database();
            try
            {
                connection = connector.TryConnectToDatabase(
                    Context.Server, // server name
                    Context.Database, // database name
                    Context.DatabaseDomainName, // domain name
                    Context.DatabaseUserName, // user name
                    Context.ConnectionString, //connection string, non-null only if loading new connection from openfiledialog
                    Context.DBType);
            }
            catch (Exception e)
            {
                e.Log("Database connection failed");
            }

            if (connection == null)
            {
                // Before the fallback connection is made, every record is cleared from the edit
                // and location stores.
                CloseConnections();
                try
                {
                    // throw this db away and make a new one for the EMPTY context
                    var dllPath = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase)).LocalPath;
                    var empty = Path.Combine(dllPath, "DISCONNECTED.cms");
                    //Make an empty test database
                    connection = connector.TryConnectToDatabase(empty, empty, string.Empty, string.Empty, string.Empty, DatabaseType.Test);
                }
                catch (Exception e)
                {
                    e.Log("Failed to connect to empty database");
                }
            }
            else if (connection.ConnectionStatus == DatabaseConnectionStatus.ReAuthenticated)
            {
                //Try the new connection
                connection = connector.TryConnectToDatabase(
                    connection.ServerName, // server name
                    connection.DatabaseName, // database name
                    connection.DomainName, // domain name
                    connection.UserName, // user name
                    connection.ConnectionString, //connection string, non-null only if loading new connection from openfiledialog
                    connection.Type);

                // If the re-authenticated connection points to a different server, database or
                // type than Context, the context may be reset to that source's root asset.
                if (connection.ServerName != Context.Server || connection.DatabaseName != Context.Database || connection.Type != Context.DBType)
                {
                    SetNavigationContext(incoming);
                }
            }
            else if (connection.ConnectionStatus == DatabaseConnectionStatus.Connected)
            {
                //noop
            }
            else
            {
                // Any other status is returned as it is; NavigateToLocation then skips store
                // reconciliation but can still update the tree.
                Log.AtWarning("Failed to connect to database");
            }

            return connection;
        }

        /// <summary>
        /// If context bookmark, preferences store config, locationStore config is null, configure the context from scratch.
        /// </summary>
        /// <param name="incoming"></param>
        private void SetNavigationContext(object incoming)
        {
            // Three kinds of incoming value lead to a reset: any Database, a Test-type Location
            // that is not a bookmark, and the invalid-location case below.
            var isDb = incoming is Database;
            var isCmsLocation = incoming is Location && ((Location)incoming).DBType == DatabaseType.Test && !((Location)incoming).IsBookmarkLocation;

            //[B119174]-we can get here if the user goes offline or selects an invalid database connection string.
            var isInvalidLocation = incoming is Location &&
                                    ((Location)incoming).DBType == DatabaseType.AF &&
                                    ((Location)incoming).Name == string.Empty &&
                                    !((Location)incoming).IsBookmarkLocation &&
                                    !((Location)incoming).IsQuickView &&
                                    ((Location)incoming).AssetType == NormevexAFElementType.CMSDatabaseLocation;

            // Guid ids, bookmarks and other locations leave Context unchanged here.
            if (isDb || isCmsLocation || isInvalidLocation)
            {
                Context = SetContextToRootsFirstAsset();
            }
        }

        private Location SetContextToRootsFirstAsset()
        {
            // Takes the first report-type element under the empty (root) id as the root asset.
            var asset = provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.DisplayPIVisionReport).FirstOrDefault();
            // The time range comes from the root asset before a child is chosen, and it only
            // applies when that asset is a bookmark.
            SetApplicationDataRange(asset);

            // Paragraph elements are skipped, so the first non-paragraph child wins over the root
            // asset itself.
            var child = provider.GetChildren(asset).FirstOrDefault(item => item.AssetType != NormevexAFElementType.DisplayParagraph);
            // The current DBType is stamped onto the chosen target; for example a Test context
            // yields a Test target, so navigation stays on the same source type.
            var context = Context.DBType;
            Location target = null;

            if (child != null)
            {
                target = child;
            }
            else if (asset != null)
            {
                target = asset;
            }

            if (target != null)
            {
                target.DBType = context;
            }

            return target;
        }

        private void SetApplicationDataRange(Location context)
        {
            // Only bookmark locations carry the time arguments read below.
            if (context == null || !context.IsBookmarkLocation)
                return;
            var args = context.GetArgumentsArray().ToArray();
            var initialCursorTime = ViewModelConfigurator.GetTimeValue(args, "Time.DynamicTime");
            var initialEndTime = ViewModelConfigurator.GetTimeValue(args, "Time.EndRange");
            var initialStartTime = ViewModelConfigurator.GetTimeValue(args, "Time.StartRange");

            //initialCursorTime needs to be in range
            if (initialCursorTime < initialStartTime || initialCursorTime > initialEndTime)
                initialCursorTime = initialStartTime.AddHours((initialEndTime - initialStartTime).TotalHours / 2);

            Log.AtInfo("---->Setting Initial Time: " + initialStartTime.ToLocalTime() + " to " + initialEndTime.ToLocalTime() + "Setting Initial Cursor Time: " + initialCursorTime.ToLocalTime());

            // A default DateTime means the argument was missing; the warning is logged and the
            // range is not applied. The check comes after the cursor has already been adjusted.
            if (initialStartTime == default(DateTime) || initialEndTime == default(DateTime))
            {
                Log.AtWarning($"New context with id '{context.AssetId}' contains invalid start time and/or end time." +
                              " This could indicate that the CMS configuration stored within the data source is corrupt.");
                return;
            }

            // The stored times are converted to local time before the time view model receives
            // them.
            timeVm.SetApplicationDataRange(initialCursorTime.ToLocalTime(), new Range<DateTime>(initialStartTime.ToLocalTime(), initialEndTime.ToLocalTime()), TimeSeriesMode.Historical);
        }

        private void UpdateLocationContext()
        {
            TreeViewModel.SetNewLocation(Context);
        }

        /// <summary>
        /// A location or database names a new connection when its server or database differs from
        /// the current context's; an element id stays on the current connection.
        /// </summary>
        private bool IsNewConnection(object incoming)
        {
            switch (incoming)
            {
                case Location location:
                    // Compared with ordinal, case-sensitive string inequality; for example server
                    // "SRV" against "srv", or database "db2" against "db", counts as a new
                    // connection. A null Context also counts as new.
                    return Context == null || location.Server != Context.Server || location.Database != Context.Database;
                case Database database:
                    return Context == null || database.ServerName != Context.Server || database.DatabaseName != Context.Database;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gives the context the asset id the connected source has for its path when the source no
        /// longer knows its stored id. Returns whether there is a context to look up in the stores.
        /// </summary>
        private bool ReconcileLocationAssetIds(bool isNewConnection)
        {
            if (Context == null)
                return false;

            // The path lookup runs only on a new connection, when the context has a path and the
            // source no longer knows its id; if the path is also unknown, AssetId stays as it was.
            if (isNewConnection && Context.NameAndPath.IsNotNullOrEmpty() && provider.GetElement(Context.AssetId) == null)
            {
                var element = provider.GetElement(Context.NameAndPath);
                if (element != null)
                    Context.AssetId = element.AssetId;
            }

            return true;
        }

        private bool HasNavigableArgs(Tuple<ArgumentType, List<string>> arguments)
        {
            var result = false;
            if (arguments.Item1 == ArgumentType.Bookmark)
            {
                // A quick-view URL counts as navigable without checking any store.
                if (arguments.Item2.Any(arg => arg.StartsWith(AFBookmarkManager.AfUrlQuickViewParameter)))
                {
                    // It's a url-based quick view bookmark. Execute the load.
                    return true;
                }
                else
                {
                    // A bookmark name is matched against the UserName of saved bookmark locations;
                    // for example "Bookmark=Origin" arrives here as "Origin".
                    var config = preferencesStore.All<Location>(new Location())
                    .Where(loc => loc.IsBookmarkLocation && loc.UserName == arguments.Item2.First());

                    //if the bookmark name (argument.Item2) can be found in the preferences store, execute load.
                    result = config.Any();
                }
            }
            else if (arguments.Item1 == ArgumentType.DataFile || arguments.Item1 == ArgumentType.PIVision || arguments.Item1 == ArgumentType.Report)
            {
                // Data files, .pvcms files and reports count as navigable without checking that
                // their targets exist; None and unmatched bookmarks stay false.
                result = true;
            }

            return result;
        }

        public bool IsLoading()
        {
            return isLoading;
        }

        public bool IsLoaded() => isLoaded;

        /// <summary>
        /// Checks the settings to see if display of PIVisions (.PVCMS) files are supported
        /// </summary>
        public bool PvcmsEnabled
        {
            get
            {
                // The key is read on every call and matched by exact, case-sensitive comparison.
                var key = ConfigurationManager.AppSettings.AllKeys.FirstOrDefault(x => "CMS.PvcmsEnabled".Equals(x));

                if (key != null && !string.IsNullOrEmpty(ConfigurationManager.AppSettings[key]))
                {
                    bool b;
                    // bool.TryParse ignores case, so "True" and "true" both enable it; a missing,
                    // empty or unparseable value gives false.
                    if (bool.TryParse(ConfigurationManager.AppSettings[key], out b))
                        return b;
                }

                return false;
            }
        }

        public bool NavigateToStartupArgs(string[] args)
        {
            isLoading = true;

            // The arguments are parsed again from the raw strings rather than reused from Start.
            var arguments = GetArguments(args);
            var result = true;

            // The startup context is resolved before the .pvcms check, so a .pvcms file is read
            // even when that support is disabled.
            var context = GetStartupContext(arguments);

            if (!PvcmsEnabled && arguments.Item1 == ArgumentType.PIVision)
            {
                // Requested that we navigate to PIVision
                // Let the user know navigation is not supported

                InformUserOfNotSupportPVCMS();

                isLoading = false;
                return false;
            }
            else if (arguments.Item1 == ArgumentType.Report)
            {
                // Create tasks to sequentially navigate to startup context and generate report
                var contextTask = GetApplicationContextChangedTask(context);
                contextTask.ContinueWith(_ => UI.ExecuteCommandUI(CmsCommands.GenerateReport, arguments.Item2));
                contextTask.Start();

                // Returns without resetting isLoading; when called from Start, Start clears it
                // afterwards.
                return true;
            }

            if (context == null)
            {
                result = false;
            }
            else
            {
                if (arguments.Item1 == ArgumentType.Bookmark || arguments.Item1 == ArgumentType.PIVision)
                {
                    if (arguments.Item2.Any(arg => arg.StartsWith(AFBookmarkManager.AfUrlQuickViewParameter)))
                    {
                        // The quick-view strings were built by GetArguments with these prefixes,
                        // and Replace strips the prefix to leave the raw time expression.
                        var startTimeString = arguments.Item2.First(x => x.StartsWith(AFBookmarkManager.AfUrlStartTimeParameter))
                            .Replace(AFBookmarkManager.AfUrlStartTimeParameter, "");
                        var endTimeString = arguments.Item2.First(x => x.StartsWith(AFBookmarkManager.AfUrlEndTimeParameter))
                            .Replace(AFBookmarkManager.AfUrlEndTimeParameter, "");

                        // A time that matches no suffix falls back to one hour ago for the start
                        // and to now for the end.
                        var startTime = ConvertToTimeWithPiFormat(startTimeString, DateTime.Now.AddHours(-1));
                        var endTime = ConvertToTimeWithPiFormat(endTimeString, DateTime.Now);

                        context.StartTime = startTime;
                        context.EndTime = endTime;
                        // The cursor is placed at the end of the quick-view range.
                        context.DynamicTime = endTime;
                        Log.AtInfo("QuickView startup context: " + context.Name + " Start/End Time" + context.StartTime.ToString() + "_" + context.EndTime.ToString());
                    }
                    else
                    {
                        // Bookmarks that are not quick-view, and .pvcms files, run the time view
                        // model's Now command before the context change.
                        timeVm.Now.Execute("");
                    }
                }

                ExecuteApplicationContextChanged(context);
            }

            isLoading = false;

            return result;
        }

        public static DateTime ConvertToTimeWithPiFormat(String timeStr, DateTime defaultTime) 
        {
            DateTime t = defaultTime;
            // Offsets are applied to DateTime.Now, not to defaultTime; defaultTime is returned
            // only when no suffix matches, for example for "*".
            int intStart = timeStr.IndexOf('*') + 1;

            if (timeStr.EndsWith("s"))
            {
                // The length IndexOf(suffix) - 1 assumes '*' is the first character. Example
                // "*-1h": intStart is 1, 'h' is at 3, Substring(1, 2) gives "-1", so the result is
                // one hour ago.
                string t1 = timeStr.Substring(intStart, timeStr.IndexOf('s') - 1);
                t = DateTime.Now.AddSeconds(Convert.ToInt32(t1));
            }
            if (timeStr.EndsWith("m"))
            {
                string t1 = timeStr.Substring(intStart, timeStr.IndexOf('m') - 1);
                t = DateTime.Now.AddMinutes(Convert.ToInt32(t1));
            }
            if (timeStr.EndsWith("h"))
            {
                string t1 = timeStr.Substring(intStart, timeStr.IndexOf('h') - 1);
                t = DateTime.Now.AddHours(Convert.ToInt32(t1));
            }
            if (timeStr.EndsWith("d"))
            {
                string t1 = timeStr.Substring(intStart, timeStr.IndexOf('d') - 1);
                t = DateTime.Now.AddDays(Convert.ToInt32(t1));
            }
            // For "*-2mo", the "m" check above fails because the string ends in 'o'; here 'm' is
            // at index 3, so "-2" is parsed and two months are subtracted. Non-numeric amounts
            // throw from Convert.ToInt32.
            if (timeStr.EndsWith("mo"))
            {
                string t1 = timeStr.Substring(intStart, timeStr.IndexOf('m') - 1);
                t = DateTime.Now.AddMonths(Convert.ToInt32(t1));
            }

            return t;
        }

        private void InformUserOfInvalidQuickViewUrl()
        {
            // rawUrl holds the URL from the most recent GetArguments call.
            showMessage.RaiseWarning(string.Format(Strings.InvalidQuickViewUrl, rawUrl));
        }

        private void InformUserOfNotSupportPVCMS()
        {
            showMessage.RaiseWarning(Strings.PvcmsNotSupported);
        }

        private Location GetStartupContext(Tuple<ArgumentType, List<string>> arguments = null)
        {
            Location context = null;
            // Refreshes PreviousSessionContext on every call, including calls with arguments.
            PreviousSessionContext = editStore.All<Location>().FirstOrDefault();

            if (arguments != null)
            {
                if (arguments.Item1 == ArgumentType.Bookmark)
                {
                    try
                    {
                        // Handle url based quickview opening
                        if (arguments.Item2.Any(arg => arg.StartsWith(AFBookmarkManager.AfUrlQuickViewParameter)))
                        {
                            // Each First throws if its prefixed entry is missing; the catch logs
                            // it, context stays null, and an empty Location is returned.
                            var serverName = arguments.Item2.First(x => x.StartsWith(AFBookmarkManager.AfUrlServerParameter)).Replace(AFBookmarkManager.AfUrlServerParameter, "");
                            var dbName = arguments.Item2.First(x => x.StartsWith(AFBookmarkManager.AfUrlDatabaseParameter)).Replace(AFBookmarkManager.AfUrlDatabaseParameter, "");
                            var path = arguments.Item2.First(x => x.StartsWith(AFBookmarkManager.AfUrlAssetPathParameter)).Replace(AFBookmarkManager.AfUrlAssetPathParameter, "");
                            var userName = arguments.Item2.First(x => x.StartsWith(AFBookmarkManager.AfUrlQuickViewParameter)).Replace(AFBookmarkManager.AfUrlQuickViewParameter, "");
                            context = new Location
                            {
                                Server = serverName,
                                Database = dbName,
                                Path = path,
                                UserName = userName,
                                IsQuickView = true
                            };
                        }
                        else //no to a quickview url.Attempt to load a preferences store bookmark
                        {
                            var config = preferencesStore.All<Location>(new Location())
                                .Where(loc => loc.IsBookmarkLocation && loc.UserName == arguments.Item2.First());

                            // First throws when no saved bookmark has that name; the exception is
                            // logged and the empty-location fallback applies.
                            context = config.First();
                        }
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to retrieve bookmark context.");
                    }
                }

                if (arguments.Item1 == ArgumentType.DataFile)
                {
                    try
                    {
                        var dataSource = arguments.Item2.First();

                        if (File.Exists(dataSource))
                        {
                            context = Location.Create("Data File", dataSource, "", DatabaseType.Test);

                            // If the new data-file location names the same Database as the
                            // previous session, the previous session's location is reused, keeping
                            // its stored fields.
                            if (PreviousSessionContext != null && PreviousSessionContext.Database == context.Database)
                            {
                                context = PreviousSessionContext;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to retrieve data file context.");
                    }
                }

                if (arguments.Item1 == ArgumentType.PIVision)
                {
                    try
                    {
                        // Server and database come from the first asset path in the .pvcms file,
                        // and the default path is the common prefix of all its paths.
                        var dataSource = GetDataSource(arguments);
                        var defaultPath = GetDefaultPath(arguments);
                        context = Location.Create(dataSource.Item1, dataSource.Item2, defaultPath, DatabaseType.AF);
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to retrieve PI Vision context.");
                    }
                }

                if (arguments.Item1 == ArgumentType.Report)
                {
                    try
                    {
                        // Format: Normevex.Client.exe --GenerateReport Bookmark=Origin
                        var bookmarkListItem = arguments.Item2.FirstOrDefault(listItem => listItem.Contains("Bookmark"));
                        // Split item by '=' to get the name of the bookmark then query the preferences
                        // store for a bookmark with that name
                        var bookmarkArgumentValue = bookmarkListItem.Split('=').Last();
                        var config = preferencesStore.All<Location>(new Location())
                            .Where(loc => loc.IsBookmarkLocation && loc.UserName == bookmarkArgumentValue);
                        context = config.First();
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to retrieve bookmark context.");
                    }
                }
            }
            else if (PreviousSessionContext != null)
            {
                // The previous-session location is returned as the same object held by
                // PreviousSessionContext, and its DefaultPath is cleared in place.
                context = PreviousSessionContext;
                context.DefaultPath = "";
            }
            else
            {
                // Otherwise the first saved Database with a non-empty name becomes a new location
                // with the same connection details.
                var prefDB = preferencesStore.All<Database>().FirstOrDefault(d => d.DatabaseName.IsNotNullOrEmpty());
                if (prefDB != null)
                {
                    context = new Location
                    {
                        Id = Guid.NewGuid(),
                        Server = prefDB.ServerName,
                        Database = prefDB.DatabaseName,
                        ConnectionString = prefDB.ConnectionString,
                        DBType = prefDB.Type,
                        RemoteUserName = prefDB.DomainName + "\\" + prefDB.UserName
                    };
                }
            }

            // The method never returns null; callers receive an empty Location when nothing could
            // be resolved.
            if (context == null)
                context = new Location();

            return context;
        }

        public void NavigateToPreviousConnection()
        {
            // Context is assigned before the change is queued. If Context is still the same object
            // when the task runs, IsNewConnection compares it with itself and returns false, so
            // the provider is not closed and no root-asset reset happens.
            Context = GetStartupContext();

            ExecuteApplicationContextChanged(Context);
        }

        /// <summary>
        /// Returns the longest common prefix to the array of strings
        /// </summary>
        private static string GetLongestCommonPrefix(string[] args)
        {
            // Begins with the length of the first string; each later string can only shorten it to
            // its own length or to its first mismatch.
            var i = args[0].Length;
            for (var j = 1; j < args.Length; j++)
            {
                i = Math.Min(i, args[j].Length);
                for (var k = 0; k < i; k++)
                {
                    if (args[j][k] != args[0][k])
                    {
                        i = k;
                        break;
                    }
                }
            }

            //the longest common prefix 
            var prefix = args[0].Substring(0, i);

            //strip partial paths
            if (i + 1 <= args[0].Length)
            {
                var extendedPrefix = args[0].Substring(0, i + 1);
                var j = 0;
                // If the character just after the prefix is already a backslash, j stays 0 and
                // extendedPrefix is kept with that separator on the end.
                if (extendedPrefix.Last() != '\\')
                {
                    // In the example, the extended prefix ends in "1"; walking back over "1tinU\"
                    // gives j of 6, so "\Unit1" is cut and "\\srv\db\Area" remains, without a
                    // trailing backslash.
                    IEnumerable<char> rvrsd = extendedPrefix.Reverse();
                    foreach (var c in rvrsd)
                    {
                        j++;
                        if (c == '\\')
                        {
                            break;
                        }
                    }
                }

                // When extendedPrefix holds no backslash, j reaches its length and the prefix becomes
                // empty.
                prefix = extendedPrefix.Substring(0, extendedPrefix.Length - j);
            }

            return prefix;
        }

        /// <summary>
        /// Returns the command line string from the filename, if any. 
        /// </summary>
        /// <remarks>Bookmarks are passed in without the extension. The extension was removed since. 
        /// This method checks both the the supported extension as well as the old extensionless format. </remarks>
        /// <param name="args">The args.</param>
        /// <returns>
        /// The command string from the bookmark filename, if any.
        /// </returns>
        public Tuple<ArgumentType, List<string>> GetArguments(params string[] args)
        {
            // No arguments, or an empty first argument, yield None with an empty list.
            if (args.Length < 1 || args.First().IsNullOrEmpty())
            {
                return new Tuple<ArgumentType, List<string>>(ArgumentType.None, new List<string>());
            }

            // Checked before any file test, so any first argument containing "GenerateReport" is
            // treated as a report and keeps all arguments.
            if (args.First().Contains("GenerateReport"))
            {
                return Tuple.Create(ArgumentType.Report, args.ToList());
            }

            string currentFileExtension = string.Empty;
            
            //Testing if the argument is a valid CMS file or not
            if (File.Exists(args.First()))
                currentFileExtension = System.IO.Path.GetExtension(args.First());

            if (currentFileExtension == ".cms" || currentFileExtension == ".cmssd" || currentFileExtension == ".cmsdb")
                return new Tuple<ArgumentType, List<string>>(ArgumentType.DataFile, new List<string>(args));

            // For .pvcms the list holds the distinct asset paths read from the file, not the file
            // path itself.
            if (currentFileExtension == PIVisionFileType)
                return new Tuple<ArgumentType, List<string>>(ArgumentType.PIVision, new List<string>(GetDistinctCoresiteAssets(args.First())));

            //If the string is not file then checking for the QuickView URL
            if (args.First().ToLower().StartsWith("cms://"))
            {
                rawUrl = args.First();
                // A malformed URL is still returned as a Bookmark; HasNavigableArgs then finds no
                // quick-view marker and looks for a saved bookmark named after the URL.
                if (Uri.IsWellFormedUriString(rawUrl.ToLower(), UriKind.Absolute))
                {
                    Log.AtInfo("QuickView URL:" + rawUrl);

                    // Format: cms://<server>/<dbname>/<assetpath>?QuickView=userName&StartTime=*-1h&EndTime=*
                    var quickViewPrefix = "cms";

                    var aoUri = new Uri(rawUrl);
                    if (aoUri.Scheme == quickViewPrefix)
                    {
                        var query = aoUri.Query;
                        // Gets the query string parameters decoded
                        var urlParams = HttpUtility.ParseQueryString(query);

                        // Break the parsed.LocalPath into components and filter empty components
                        var cmsPath = aoUri.LocalPath.Split(new[] { '/', '\\' }).Where(p => p.IsNotNullOrEmpty()).ToList();
                        var server = aoUri.Host;
                        var db = cmsPath[0];
                        var userEncoded = urlParams[AFBookmarkManager.UrlParameterQuickView];
                        // The user name travels in the query in encoded form and is decoded by
                        // AFBookmarkManager.
                        var userName = AFBookmarkManager.Base64UrlDecode(userEncoded);
                        var startTime = urlParams[AFBookmarkManager.UrlParameterStartTime.ToLower()];
                        var endTime = urlParams[AFBookmarkManager.UrlParameterEndTime.ToLower()];

                        // Each value keeps its prefix so later code can find it with StartsWith
                        // and strip it with Replace.
                        var quickviewParams = new List<string>
                        {
                            AFBookmarkManager.AfUrlServerParameter + server,
                            AFBookmarkManager.AfUrlDatabaseParameter + db,
                            AFBookmarkManager.AfUrlAssetPathParameter + aoUri.Host + aoUri.LocalPath,
                            AFBookmarkManager.AfUrlQuickViewParameter + userName,
                            AFBookmarkManager.AfUrlStartTimeParameter + startTime,
                            AFBookmarkManager.AfUrlEndTimeParameter + endTime
                        };

                        return new Tuple<ArgumentType, List<string>>(ArgumentType.Bookmark, quickviewParams);
                    }
                }
                else
                {
                    Log.AtWarning($"Failed to interpret quick view URL {rawUrl}");

                    InformUserOfInvalidQuickViewUrl();

                    return new Tuple<ArgumentType, List<string>>(ArgumentType.Bookmark, new List<string> { rawUrl});
                }
            }
            else //If neither a CMS file nor a URL, its loading a a bookmark
            {
                // Load bookmark by double clicking the bookmark file
                var bookmark = args.First();

                // Files that are tied to the app will start without a .cms extension
                // They will be passed in with the format 'Bookmark=[name of bookmark]'
                if (bookmark.StartsWith("Bookmark="))
                {
                    bookmark = bookmark.Replace("Bookmark=", "");
                }

                Log.AtInfo($"Loading bookmark {bookmark}");
                return new Tuple<ArgumentType, List<string>>(ArgumentType.Bookmark, new List<string> { bookmark });
            }

            return new Tuple<ArgumentType, List<string>>(ArgumentType.None, new List<string>());
        }

        /// <summary>
        ///     Returns a distinct list of asset paths
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string[] GetDistinctCoresiteAssets(string path)
        {
            var result = new List<string>();
            var extension = Path.GetExtension(path).Replace(".", "");

            var text = File.ReadAllText(path);

            // Text before the first double backslash is dropped. Each later piece is cut at '|'
            // and given back its leading "\\"; for example "x\\srv\db\A|p1 \\srv\db\A|p2" yields
            // one distinct path, "\\srv\db\A". A piece without '|' makes Substring throw.
            var pieces = text.Split(new[] { @"\\" }, StringSplitOptions.None);
            foreach (var s in pieces.ToList().Skip(1))
            {
                //each item looks like: \\<server>\<database>/<element path>|path
                //strip out anything after the bar char
                var barIndex = s.IndexOf("|", StringComparison.Ordinal);
                result.Add(@"\\" + s.Substring(0, barIndex));
            }

            return result.Distinct().ToArray();
        }

        private void CloseConnections()
        {
            try
            {
                // Deletes every record of each supported type, one transaction per type, and waits
                // for each to finish; an exception is logged and the remaining types are skipped.
                if (editStore != null && editStore.SupportedRecordTypes != null)
                    foreach (var recordType in editStore.SupportedRecordTypes)
                    {
                        editStore.BeginTransaction(s =>
                        {
                            s.DeleteMany<Record>(s.All<Record>(recordType));
                        }).Wait();
                    }

                if (locationStore != null && locationStore.SupportedRecordTypes != null)
                    foreach (var recordType in locationStore.SupportedRecordTypes)
                    {
                        locationStore.BeginTransaction(s =>
                        {
                            s.DeleteMany<Record>(s.All<Record>(recordType));
                        }).Wait();
                    }
            }
            catch (Exception e)
            {
                e.Log("Failed to close the database connection");
            }
        }

        /// <summary>
        /// Register, HeartBeat and the parameterless Start have empty bodies, so calls made through
        /// the service interfaces do nothing.
        /// </summary>
        public void Register()
        {
        }

        public void HeartBeat()
        {
        }

        public void Start()
        {
        }

        /// <summary>
        /// When the user hits 'Now' in the navigator and selects a list item to navigate to, set the context and start time
        /// </summary>
        public void ExecuteLoadTestRunAndSetTimeline(Guid ownerId, object parameter)
        {
            ExecuteApplicationContextChanged(parameter);
            // The bookmark-time command is raised right after the context change is queued, not
            // after that change has completed.
            UI.RaiseCommandHandlers(CmsCommands.NavigateBookmarkTime, parameter);
        }
    }
}
