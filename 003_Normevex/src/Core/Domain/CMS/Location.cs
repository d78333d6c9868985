/*
 * Defines a hierarchy location record that is persisted through SubSonic and serialized through
 * both data contracts and protobuf. Typed ids, enums and times are kept in a raw or encoded form
 * for storage (a raw Guid, an int, or UTC ticks inside the Arguments string), with typed views
 * over them. Bookmark and quick-view time settings live in Arguments and are parsed back on each
 * read. Clone copies the record, copying child locations and attributes recursively. GetBranch
 * collects the records that belong under this location, loading repository tables on parallel
 * tasks and filtering them in memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using SubSonic.Repository;
using System.Threading.Tasks;
using Normevex.Core.Domain.CMS;
using ProtoBuf;
using System.Runtime.Serialization;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS {
    [Serializable]
    [DataContract]
    [ProtoContract]
    public partial class Location : Record, IParent, IAssetParent, INavigable, INamed, IDescribed {
        #region Properties

        #region New Commands
        [NonSerialized]
        private ICommand command;

        /// <summary>
        /// Assigned lazily: the first read outside LoadingData picks up the shared
        /// ContextChangedCommand. While LoadingData is true the getter returns whatever was set,
        /// which may be null, and assigns nothing.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore]
        public ICommand Command {
            get {
                if (this.command == null && !this.LoadingData) {
                    this.command = ContextChangedCommand;
                }
                return command;
            }
            set {
                command = value;
            }
        }

        /// <summary>
        /// Static, so every Location shares one instance. It can always execute and passes its
        /// parameter on to ApplicationContextChanged, executed against UI.MainControl.
        /// </summary>
        [NonSerialized]
        static readonly DelegateCommand<object> ContextChangedCommand = new DelegateCommand<object>(_ => true, d => { NormevexCommands.ApplicationContextChanged.Execute(d, UI.MainControl);});
        #endregion

        #region AssetId
        /// <summary>
        /// Raw Guid form of AssetId for the serializers. Its setter writes the field directly, so
        /// it does not go through Set the way the AssetId setter does.
        /// </summary>
        [DataMember, ProtoMember(1)]
        public Guid AssetIdRaw
        {
            get { return assetId.RawGuid; }
            set { assetId = new Guid<IAsset>(value); }
        }
        Guid<IAsset> assetId = Guid<IAsset>.Empty;

        /// <summary>
        /// Typed view over the same field as AssetIdRaw; SubSonic and both serializers ignore it.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember, ProtoIgnore]
        public Guid<IAsset> AssetId {
            get { return assetId; }
            set { Set(ref assetId, value); }
        }
        #endregion

        #region Name
        string name = string.Empty;

        [DataMember, ProtoMember(2)]
        public string Name {
            get { return name; }
            set { Set(ref name, value); }
        }
        #endregion

        #region Path
        string path = string.Empty;

        [DataMember, ProtoMember(3)]
        public string Path {
            get { return path; }
            set { Set(ref path, value); }
        }
        #endregion

        #region IsSelected
        bool isSelected;

        [DataMember, ProtoMember(4)]
        public bool IsSelected {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }
        #endregion

        #region ChildLocations
        [NonSerialized]
        ObservableCollection<Location> childLocations = new ObservableCollection<Location>();

        /// <summary>
        /// The setter replaces the collection reference directly, without Set.
        /// </summary>
        [DataMember, ProtoMember(5)]
        public ObservableCollection<Location> ChildLocations {
            get { return childLocations; }
            set { childLocations = value; }
        }
        #endregion

        #region AssetType
        int assetType;

        /// <summary>
        /// Enum view over the int in assetType; writes go through AssetTypeId so its None rule
        /// applies here too.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public NormevexAFElementType AssetType {
            get { return (NormevexAFElementType)assetType; }
            set { AssetTypeId = (int)value; }
        }

        [DataMember, ProtoMember(6)]
        public int AssetTypeId {
            get { return assetType; }
            set {
                // A None value is stored as Root, so assigning None through either property makes
                // IsRoot true.
                if (value == (int)NormevexAFElementType.None) value = (int)NormevexAFElementType.Root;
                this.assetType = value;
            }
        }
        #endregion

        #region Arguments
        /// <summary>
        /// Cache that GetArgumentsArray rebuilds on each call.
        /// </summary>
        List<string> argumentsArray = new List<string>();

        /// <summary>
        /// Splits Arguments on '#', drops the text before the first '#' and strips double quotes
        /// from each part. For example, x#"a"#b gives [a, b]. An empty Arguments gives an empty
        /// list.
        /// </summary>
        public List<string> GetArgumentsArray() {
            if (arguments.IsNullOrEmpty())
                argumentsArray = new List<string>();
            else
                argumentsArray = arguments.Split('#').Skip(1).Select(item => item.Trim('"')).ToList();

            return argumentsArray;
        }

        string arguments = "";

        [DataMember, ProtoMember(7)]
        public string Arguments {
            get { return arguments; }
            set { arguments = value; }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public string DatabaseDomainName {
            get {
                var domainName = string.Empty;
                if (RemoteUserName.IsNotNullOrEmpty() && RemoteUserName.Contains('\\')) {
                    var userInfo = RemoteUserName.Split('\\');
                    if (userInfo.Length > 1) domainName = userInfo[0];
                }

                return domainName;
            }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public string DatabaseUserName {
            get {
                var databaseUserName = RemoteUserName;
                if (RemoteUserName.IsNotNullOrEmpty() && RemoteUserName.Contains('\\')) {
                    var userInfo = RemoteUserName.Split('\\');
                    if (userInfo.Length > 1) databaseUserName = userInfo[1];
                }

                return databaseUserName;
            }
        }

        string userName = string.Empty;

        [DataMember, ProtoMember(11)]
        public string UserName {
            get {
                // An empty userName is filled from NameAndPath on first read and stored without
                // Set. For example, path Plant\Area with name Pump gives Plant\Area\Pump.
                if (userName.IsNullOrEmpty()) userName = this.NameAndPath.TrimStart('\\');
                return userName;
            }
            set { Set(ref userName, value); }
        }
        #endregion

        #region Server
        string server = string.Empty;

        [DataMember, ProtoMember(13)]
        public string Server {
            get { return server; }
            set { server = value; }
        }
        #endregion

        #region Database
        string database = string.Empty;

        [DataMember, ProtoMember(14)]
        public string Database {
            get { return database; }
            set { database = value; }
        }
        #endregion

        #region DatabaseId
        Guid databaseId = Guid.Empty;

        [DataMember, ProtoMember(15)]
        public Guid DatabaseId {
            get { return databaseId; }
            set { databaseId = value; }
        }
        #endregion

        #region ParentId
        [DataMember, ProtoMember(17)]
        public Guid ParentIdRaw
        {
            get { return parentId.RawGuid; }
            set { parentId = new Guid<IAsset>(value); }
        }

        Guid<IAsset> parentId = Guid<IAsset>.Empty;

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public Guid<IAsset> ParentId {
            get { return parentId; }
            set { parentId = value; }
        }
        #endregion

        #region NameAndPath
        /// <summary>
        /// Joins Path and Name with a backslash and trims backslashes from both ends. An empty path
        /// gives just the name: "\Pump" becomes "Pump".
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public string NameAndPath { get { return (path + "\\" + name).Trim('\\'); } }
        #endregion

        #region IParent Members

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public Guid<IAsset> ChildId {
            get { return this.AssetId; }
        }

        #endregion

        #region IParent Members

        /// <summary>
        /// Explicit IParent form, which returns the typed ChildId as a plain Guid.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        Guid IParent.ChildId {
            get { return this.ChildId; }
        }

        #endregion

        public override string ToString() {
            // Falls back to the literal "Location" when Name is empty.
            if (!Name.IsNullOrEmpty()) return name;
            else return "Location";
        }

        #region Types
        int types;

        [DataMember, ProtoMember(18)]
        public int Types {
            get { return types; }
            set { Set(ref types, value); }
        }
        #endregion

        #region BookmarkId
        Guid bookmarkId = Guid.Empty;

        [DataMember, ProtoMember(19)]
        public Guid BookmarkId {
            get { return bookmarkId; }
            set { bookmarkId = value; }
        }
        #endregion

        #region IsBookmarkLocation

        bool isBookmarkLocation = false;

        [DataMember, ProtoMember(20)]
        public bool IsBookmarkLocation {
            get { return isBookmarkLocation; }
            set { isBookmarkLocation = value; }
        }
        #endregion

        #region IsAutoScaled
        bool isAutoScaled;

        [DataMember, ProtoMember(8)]
        public bool IsAutoScaled {
            get { return isAutoScaled; }
            set { isAutoScaled = value; }
        }
        #endregion

        #region IsDeletable

        /// <summary>
        /// Derived from IsBookmarkLocation or any character in Arguments. Assignments are
        /// discarded.
        /// </summary>
        public bool IsDeletable {
            get { return IsBookmarkLocation || Arguments.Any(); }
            set { /* do nothing */ }
        }
        #endregion

        #region Description
        string description = string.Empty;

        [DataMember, ProtoMember(21)]
        public string Description {
            get { return description; }
            set { description = value; }
        }
        #endregion

        #region RemoteUserName
        string remoteUserName = string.Empty;

        [DataMember, ProtoMember(22)]
        public string RemoteUserName {
            get { return remoteUserName; }
            set { Set(ref remoteUserName, value); }
        }
        #endregion

        #region DefaultPath

        string defaultPath = string.Empty;

        [DataMember, ProtoMember(23)]
        public string DefaultPath {
            get { return defaultPath; }
            set { defaultPath = value; }
        }

        #endregion

        #region LoadingData

        bool loadingData = false;

        /// <summary>
        /// Also gates the lazy assignment of Command. This field is serialized only through its
        /// data member and protobuf field 103.
        /// </summary>
        [DataMember, ProtoMember(103)]
        public bool LoadingData {
            get { return loadingData; }
            set { loadingData = value; }
        }

        #endregion LoadingData

        #region DBType

        DatabaseType dbType;

        /// <summary>
        /// The data contract carries the enum, while protobuf carries DBTypeId (field 105) instead.
        /// </summary>
        [DataMember, ProtoIgnore]
        [SubSonicIgnore]
        public DatabaseType DBType {
            get { return dbType; }
            set { Set(ref dbType, value); }
        }

        /// <summary>
        /// Integer cast of DBType. Writes go through the DBType setter.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(105)]
        public int DBTypeId {
            get { return (int)DBType; }
            set { DBType = (DatabaseType)value; }
        }

        #endregion DBType

        /// <summary>
        /// Uses the backslash-joined NameAndPath, not an id.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public object RelativeId
        {
            get { return NameAndPath; }
        }

        #region Tooltip
        string tooltip = string.Empty;

        [SubSonicIgnore]
        public string Tooltip {
            get { return tooltip; }
            set { tooltip = value; }
        }
        #endregion

        #region RackId
        [SubSonicIgnore]
        public Guid RackId { get; set; }
        #endregion

        #region Start & End & Dynamic Time

        /// <summary>
        /// Parsed from the Time.DynamicTime argument only for bookmarks and quick views. Unlike
        /// StartTime and EndTime, a Root location alone does not enable parsing. In every other
        /// case, and on any parse failure, the result is DateTime.MinValue.
        /// </summary>
        [SubSonicIgnore]
        public DateTime DynamicTime
        {
            get
            {
                var startRange = DateTime.MinValue;
                try
                {
                    // Parse failures are logged by the catch below and leave MinValue as the
                    // result.
                    if (this.IsBookmarkLocation || IsQuickView)
                    {
                        startRange = ViewModelConfigurator.GetTimeValue(GetArgumentsArray().ToArray(), "Time.DynamicTime").ToLocalTime();
                    }
                }
                catch (Exception e) {e.Log("Failed to get dynamic time from bookmark");}

                return startRange;
            }
            set
            {
                // Rebuilds the whole Arguments string from the current StartTime and EndTime plus
                // the new value. Those getters return MinValue for locations that do not parse
                // arguments, so that is what gets written for them.
                this.Arguments = BuildDefaultLocationArguments(this.StartTime, this.EndTime, value);
                this.Notify("DynamicTime");
            }
        }

        /// <summary>
        /// Reads Time.StartRange when the location is a bookmark, the Root or a quick view. The
        /// stored UTC value is converted to local time.
        /// </summary>
        [SubSonicIgnore]
        public DateTime StartTime
        {
            get
            {
                var startRange = DateTime.MinValue;
                try
                {
                    if (this.IsBookmarkLocation || this.AssetType == NormevexAFElementType.Root || IsQuickView)
                    {
                        startRange = ViewModelConfigurator.GetTimeValue(GetArgumentsArray().ToArray(), "Time.StartRange").ToLocalTime();
                    }
                }
                catch (Exception e) {e.Log("Failed to get start time from bookmark");}

                return startRange;
            }
            set
            {
                // Rewrites all three times together, keeping the current EndTime and DynamicTime.
                this.Arguments = BuildDefaultLocationArguments(value, this.EndTime, this.DynamicTime);
                this.Notify("StartTime");
            }
        }

        /// <summary>
        /// Reads Time.EndRange under the same conditions as StartTime, falling back to MinValue.
        /// </summary>
        [SubSonicIgnore]
        public DateTime EndTime
        {
            get
            {
                var endRange = DateTime.MinValue;
                try
                {
                    if (this.IsBookmarkLocation || this.AssetType == NormevexAFElementType.Root || IsQuickView)
                    {
                        endRange = ViewModelConfigurator.GetTimeValue(this.GetArgumentsArray().ToArray(), "Time.EndRange").ToLocalTime();
                    }
                }
                catch (Exception e) {e.Log("Failed to get end time from bookmark");}

                return endRange;
            }
            set
            {
                this.Arguments = BuildDefaultLocationArguments(this.StartTime, value, this.DynamicTime);
                this.Notify("EndTime");
            }
        }

        /// <summary>
        /// Concatenates each CacheId parameter prefix with the time's UTC tick count, in start,
        /// end, dynamic order. The getters read these back with GetTimeValue and convert them to
        /// local time.
        /// </summary>
        public static string BuildDefaultLocationArguments(DateTime startRange, DateTime endRange, DateTime dynamicTime)
        {
            return string.Empty +
                CacheId.ConfigurationParameter_StartTime + startRange.ToUniversalTime().Ticks.ToString() +
                CacheId.ConfigurationParameter_EndTime + endRange.ToUniversalTime().Ticks.ToString() +
                CacheId.ConfigurationParameter_DynamicTime + dynamicTime.ToUniversalTime().Ticks.ToString();
        }
        #endregion

        #region Template
        string template = "";

        [DataMember, ProtoMember(106)]
        public string Template {
            get { return template; }
            set { Set(ref template, value); }
        }
        #endregion

        #region ConnectionString
        string connectionString = "";

        [DataMember, ProtoMember(107)]
        public string ConnectionString {
            get { return connectionString; }
            set { Set(ref connectionString, value); }
        }
        #endregion

        #region Attributes
        ObservableCollection<AssetAttribute> attributes = new ObservableCollection<AssetAttribute>();

        [DataMember, ProtoMember(108)]
        public ObservableCollection<AssetAttribute> Attributes {
            get { return attributes; }
            set { Set(ref attributes, value); }
        }
        #endregion

        #region CategoryStrings
        string categoryStrings = "";

        [DataMember, ProtoMember(109)]
        public string CategoryStrings {
            get { return categoryStrings; }
            set { Set(ref categoryStrings, value); }
        }
        #endregion

        #region IsOnTimeline
        bool isOnTimeline = false;

        [DataMember, ProtoMember(110)]
        public bool IsOnTimeline {
            get { return isOnTimeline; }
            set { Set(ref isOnTimeline, value); }
        }
        #endregion

        #region IsPublicBookmark
        bool isPublicBookmark = false;

        /// <summary>
        /// Reading and writing both require IsBookmarkLocation. Setting true on a non-bookmark
        /// stores false, and that stored false stays if IsBookmarkLocation later becomes true.
        /// IsBookmarkLocation therefore has to be set first for a true value to stick.
        /// </summary>
        [DataMember, ProtoMember(111)]
        public bool IsPublicBookmark
        {
            get { return IsBookmarkLocation && isPublicBookmark; }
            set { Set(ref isPublicBookmark, IsBookmarkLocation && value); }
        }
        #endregion

        #region NewBookmarkName
        string newBookmarkName = string.Empty;

        [DataMember, ProtoMember(112)]
        public string NewBookmarkName {
            get { return newBookmarkName; }
            set { Set(ref newBookmarkName, value); }
        }
        #endregion

        #region ExampleLocation
        /// <summary>
        /// For a diagram, the asset id of the location it is drawn for.
        /// </summary>
        [DataMember, ProtoMember(113)]
        public Guid ExampleLocationRaw
        {
            get { return exampleLocation.RawGuid; }
            set { exampleLocation = new Guid<IAsset>(value); }
        }

        Guid<IAsset> exampleLocation = Guid<IAsset>.Empty;

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public Guid<IAsset> ExampleLocation {
            get { return exampleLocation; }
            set { Set(ref exampleLocation, value); }
        }
        #endregion

        #region IsRoot
        [SubSonicIgnore, ProtoIgnore, IgnoreDataMember]
        public bool IsRoot {
            get { return AssetType == NormevexAFElementType.Root; }
        }
        #endregion

        #region IsCmsLocation
        /// <summary>
        /// A location of the CMS hierarchy: the root, a bearing or a diagram.
        /// </summary>
        [SubSonicIgnore, ProtoIgnore, IgnoreDataMember]
        public bool IsCmsLocation {
            get { return Normevex.Core.Service.CMSHistoricalDatabaseWriter.IsCmsLocationType(this); }
        }

        /// <summary>
        /// The same element of the hierarchy: the same asset id.
        /// </summary>
        public bool SameLocation(Location other) {
            // A null other gives false. Equality is by AssetId, not by the record Id, so two
            // records with different Ids can still match.
            return other != null && other.AssetId == AssetId;
        }
        #endregion

        public bool CanPublish { get; set; }

        public bool CanRename { get; set; }

        public bool CanDelete { get; set; }
        #endregion

        #region IsQuickView
        public bool IsQuickView { get; set; }
        #endregion

        #region Clone

        /// <summary>
        /// Builds a new Location field by field, including Id. Child locations and attributes are
        /// cloned element by element into new collections, so edits to the copy's tree do not reach
        /// the source. Fields not listed in the initializer keep their defaults.
        /// </summary>
        public override T Clone<T>() {
            return (T)(object)new Location {
                Id = Id,
                assetId = assetId,
                name = name,
                path = path,
                isSelected = isSelected,
                childLocations = new ObservableCollection<Location>(childLocations.Select(cl => cl.Clone<Location>())),
                assetType = assetType,
                arguments = arguments,
                userName = userName,
                server = server,
                database = database,
                databaseId = databaseId,
                parentId = parentId,
                types = types,
                bookmarkId = bookmarkId,
                isBookmarkLocation = isBookmarkLocation,
                description = description,
                remoteUserName = remoteUserName,
                defaultPath = defaultPath,
                isAutoScaled = isAutoScaled,

                loadingData = loadingData,
                dbType = dbType,

                template = template,
                connectionString = connectionString,
                attributes = new ObservableCollection<AssetAttribute>(attributes.Select(a => a.Clone<AssetAttribute>())),
                categoryStrings = categoryStrings,
                isOnTimeline = isOnTimeline,
                isPublicBookmark = isPublicBookmark,
                newBookmarkName = newBookmarkName,
            };
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Creates an unsaved location with a fresh Id and the connection settings. The database
        /// type defaults to OSIPI.
        /// </summary>
        public static Location Create(string server, string database, string defaultPath = "", DatabaseType dbType = DatabaseType.OSIPI) {
            return new Location {
                Id = Guid.NewGuid(),
                Server = server,
                Database = database,
                DefaultPath = defaultPath,
                DBType = dbType
            };
        }
        #endregion

        #region Get Methods
        /// <summary>
        /// Queries for this record are typed as Location.
        /// </summary>
        protected override IQueryableRecord GetQuery() {
            return new RecordQuery<Location>(this);
        }
        /// <summary>
        /// Starts with the base branch and adds this location's bookmarkable plots. From those
        /// plots it follows containers, then traces, then relationships that have a trace as
        /// parent, and collects the scales the containers and traces use. It also adds the
        /// relationships whose parent is this location and the locations they point to.
        /// Task.WaitAll throws an AggregateException if any of the loading tasks fails.
        /// </summary>
        public override IList<Record> GetBranch(IRepository repository) {

            // Get List<Record> of locations below this one
            var childLocations = Task.Run(() => base.GetBranch(repository).ToList());
            // Get List<Plot> associated with this location
            var plotTask = Task.Run(() => repository.All<Plot>().Where(p => p.LocationId == this.Id).ToList());
            // Both tasks must finish before their Result values are read.
            Task.WaitAll(childLocations, plotTask);

            var result = childLocations.Result;
            // Only plots marked IsBookmarkable are followed. If there are none, the base branch is
            // returned with no plots or anything below them.
            var plots = plotTask.Result.Where(p => p.IsBookmarkable).ToList();
            // Non-Bookmarkable plots should not get containers, traces, etc.
            if (!plots.Any()) return result;

            // Gather data needed to get Relationships, Containers, Traces, Scales, and Controls below this location
            Task<List<Trace>> traceTask = Task.Run(() => repository.All<Trace>().ToList());
            // Whole tables are loaded here and filtered in memory below.
            Task<List<Relationship>> relationshipTask = Task.Run(() => repository.All<Relationship>().ToList());
            Task<List<Container>> containerTask = Task.Run(() => repository.All<Container>().ToList());
            Task.WaitAll(traceTask, relationshipTask, containerTask);

            var traces = traceTask.Result;
            var allRelationships = relationshipTask.Result;
            var containers = containerTask.Result;
            // Each step filters by the ids from the step before. For example, bookmarkable plot P1
            // keeps container C1 whose PlotId is P1, then trace T1 whose ContainerId is C1, then
            // relationships whose ParentId is T1.
            var plotIds = plots.Select(b => b.Id).ToList();
            var plotContainers = containers.Where(c => plotIds.Contains(c.PlotId)).ToList();
            var containerIds = plotContainers.Select(c => c.Id).ToList();
            var containerTraces = traces.Where(t => containerIds.Contains(t.ContainerId)).ToList();
            var traceIds = containerTraces.Select(t => t.Id).ToList();
            var traceRelationships = allRelationships.Where(r => traceIds.Contains(r.ParentId)).ToList();
            // Scale ids from containers and traces are merged. Distinct means a scale used by both
            // C1 and T1 is fetched once.
            var scaleIds = plotContainers.Select(c => c.ScaleId).Concat(containerTraces.Select(t => t.ScaleId)).Distinct().ToList();

            // Gather Relationships, Containers, Traces, Scales, and Controls below this location
            Task<List<Scale>> scaleTask = Task.Run(() => repository.All<Scale>().Where(s => scaleIds.Any(id => id == s.Id)).ToList());
            // Runs alongside the scale query and reads the full Location table to resolve the
            // ChildId of each relationship.
            Task<List<Record>> relationshipEntries = Task.Run(() => {
                Func<Relationship, bool> isParentNode = r => r.ParentId == this.Id; // Assume Locations are only parents in relationships
                var selectedRelationships = allRelationships.Where(isParentNode).ToList();
                var locations = repository.All<Location>().ToList();
                var selectedPointIds = selectedRelationships.Select(p => p.ChildId).ToList();
                var selectedLocations = locations.Where(loc => selectedPointIds.Contains(loc.Id)).ToList();
                return new List<Record>().Append(selectedRelationships).Append(selectedLocations);
            });

            Task.WaitAll(scaleTask, relationshipEntries);
            // The records are returned in a fixed order: base branch, plots, containers, traces,
            // trace relationships, scales, then this location's relationships and their target
            // locations.
            return result.Append(plots).Append(plotContainers).Append(containerTraces).Append(traceRelationships).Append(scaleTask.Result).Append(relationshipEntries.Result);
        }
        #endregion
    }
}
