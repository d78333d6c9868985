// Stand-in for the PI AF SDK core namespace (OSIsoft.AF): systems, databases, the object base,
// named collections, categories, security, change tracking and result lists.
// Only the members this project calls. Written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace OSIsoft.AF
{
    /// <summary>The in-process server state shared by every system, database and PI server.</summary>
    internal static class InMemoryServer
    {
        /// <summary>Guards every read and write of the in-memory server state.</summary>
        public static readonly object Lock = new object();

        public static readonly Dictionary<string, PISystem> Systems = new Dictionary<string, PISystem>(StringComparer.OrdinalIgnoreCase);

        public static readonly Dictionary<string, PIServer> Servers = new Dictionary<string, PIServer>(StringComparer.OrdinalIgnoreCase);

        public static readonly List<AFChangeInfo> Changes = new List<AFChangeInfo>();

        public static long ChangeSequence;

        public static string DefaultName => Environment.MachineName;

        public static PISystem GetSystem(string name)
        {
            lock (Lock)
            {
                name = string.IsNullOrEmpty(name) ? DefaultName : name;
                PISystem system;
                if (!Systems.TryGetValue(name, out system))
                {
                    system = new PISystem(name);
                    Systems[name] = system;
                }

                return system;
            }
        }

        public static PIServer GetServer(string name)
        {
            lock (Lock)
            {
                name = string.IsNullOrEmpty(name) ? DefaultName : name;
                PIServer server;
                if (!Servers.TryGetValue(name, out server))
                {
                    server = new PIServer(name);
                    Servers[name] = server;
                }

                return server;
            }
        }

        public static void RecordChange(AFObject item, AFChangeInfoAction action)
        {
            if (item == null || item.Database == null)
            {
                return;
            }

            lock (Lock)
            {
                Changes.Add(new AFChangeInfo(item, action, DateTime.UtcNow, ++ChangeSequence));
            }
        }

        public static IEnumerable<AFObject> Walk(AFDatabase database)
        {
            foreach (var element in database.Elements.ToList())
            {
                foreach (var item in WalkElement(element))
                {
                    yield return item;
                }
            }

            foreach (var frame in database.AllEventFrames.ToList())
            {
                yield return frame;
                foreach (var attribute in WalkAttributes(frame.Attributes))
                {
                    yield return attribute;
                }
            }

            foreach (var template in database.ElementTemplates.ToList())
            {
                yield return template;
            }

            foreach (var table in database.Tables.ToList())
            {
                yield return table;
            }

            foreach (var set in database.EnumerationSets.ToList())
            {
                yield return set;
            }
        }

        public static IEnumerable<AFElement> WalkElements(IEnumerable<AFElement> roots)
        {
            foreach (var element in roots.ToList())
            {
                yield return element;
                foreach (var child in WalkElements(element.Elements))
                {
                    yield return child;
                }
            }
        }

        private static IEnumerable<AFObject> WalkElement(AFElement element)
        {
            yield return element;
            foreach (var attribute in WalkAttributes(element.Attributes))
            {
                yield return attribute;
            }

            foreach (var child in element.Elements.ToList())
            {
                foreach (var item in WalkElement(child))
                {
                    yield return item;
                }
            }
        }

        public static IEnumerable<AFAttribute> WalkAttributes(IEnumerable<AFAttribute> attributes)
        {
            foreach (var attribute in attributes.ToList())
            {
                yield return attribute;
                foreach (var child in WalkAttributes(attribute.Attributes))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Wildcard match used by name filters: '*' any run, '?' any one character, case-insensitive.
        /// An empty or null pattern matches everything.
        /// </summary>
        public static bool Like(string text, string pattern)
        {
            if (string.IsNullOrEmpty(pattern) || pattern == "*")
            {
                return true;
            }

            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text ?? string.Empty, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    /// <summary>Something that can be checked out and checked in.</summary>
    public interface IAFTransactable
    {
        void CheckIn();

        void UndoCheckOut(bool discardChanges);

        bool IsDirty { get; }
    }

    /// <summary>Base of every named object kept by the in-memory server.</summary>
    public abstract class AFObject
    {
        private string name;

        protected AFObject(string name)
        {
            this.name = name ?? string.Empty;
            ID = Guid.NewGuid();
        }

        public Guid ID { get; internal set; }

        public virtual string Name
        {
            get { return name; }
            set
            {
                lock (InMemoryServer.Lock)
                {
                    name = value ?? string.Empty;
                    IsDirty = true;
                }
            }
        }

        public virtual string Description { get; set; } = string.Empty;

        public PISystem PISystem => GetSystem();

        internal virtual PISystem GetSystem() => Database?.PISystem;

        public virtual AFDatabase Database { get; internal set; }

        public bool IsDeleted { get; internal set; }

        public bool IsDirty { get; internal set; }

        public bool IsNew { get; internal set; }

        public virtual Type Identity => GetType();

        /// <summary>Parent in the path hierarchy, if any.</summary>
        internal virtual AFObject PathParent => Database;

        /// <summary>Separator written before this object's name in a path.</summary>
        internal virtual string PathSeparator => "\\";

        public virtual string GetPath()
        {
            var parent = PathParent;
            if (parent == null)
            {
                return "\\\\" + Name;
            }

            return parent.GetPath() + PathSeparator + Name;
        }

        public string GetPath(AFObject relativeTo)
        {
            var full = GetPath();
            var root = relativeTo?.GetPath();
            if (!string.IsNullOrEmpty(root) && full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return full.Substring(root.Length).TrimStart('\\');
            }

            return full;
        }

        public virtual void CheckIn()
        {
            IsDirty = false;
            IsNew = false;
        }

        public virtual void CheckOut()
        {
        }

        public virtual void UndoCheckOut(bool discardChanges)
        {
            IsDirty = false;
        }

        public virtual void ApplyChanges()
        {
        }

        public virtual void Refresh()
        {
        }

        public AFSecurity GetSecurity(AFSecurityItem item)
        {
            return new AFSecurity(item);
        }

        public AFSecurity Security => new AFSecurity(AFSecurityItem.Default);

        public override string ToString() => Name;

        /// <summary>Finds an object from a full path: \\System\Database\Element\Child|Attribute|Child.</summary>
        public static AFObject FindObject(string path)
        {
            return FindObject(path, null);
        }

        public static AFObject FindObject(string path, AFObject relativeTo)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            lock (InMemoryServer.Lock)
            {
                string attributePart = null;
                var bar = path.IndexOf('|');
                var elementPart = path;
                if (bar >= 0)
                {
                    attributePart = path.Substring(bar + 1);
                    elementPart = path.Substring(0, bar);
                }

                AFObject current;
                IEnumerable<string> parts;
                if (elementPart.StartsWith("\\\\"))
                {
                    var segments = elementPart.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length == 0)
                    {
                        return null;
                    }

                    var system = InMemoryServer.Systems.TryGetValue(segments[0], out var s) ? s : null;
                    if (system == null)
                    {
                        return null;
                    }

                    current = system;
                    if (segments.Length > 1)
                    {
                        current = system.Databases[segments[1]];
                        if (current == null)
                        {
                            return null;
                        }
                    }

                    parts = segments.Skip(2);
                }
                else
                {
                    current = relativeTo;
                    parts = elementPart.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (current == null)
                    {
                        return null;
                    }
                }

                foreach (var part in parts)
                {
                    if (current is AFDatabase db)
                    {
                        current = db.Elements[part] ?? (AFObject)db.ElementTemplates[part] ?? db.Tables[part];
                    }
                    else if (current is AFElement el)
                    {
                        current = el.Elements[part];
                    }
                    else
                    {
                        current = null;
                    }

                    if (current == null)
                    {
                        return null;
                    }
                }

                if (attributePart != null)
                {
                    return AFAttribute.Resolve(current, attributePart);
                }

                return current;
            }
        }

        public static AFObject FindObject(PISystem system, Guid id)
        {
            return FindObject(system, id, null);
        }

        public static AFObject FindObject(PISystem system, Guid id, Type type)
        {
            if (system == null)
            {
                return null;
            }

            lock (InMemoryServer.Lock)
            {
                foreach (var db in system.Databases)
                {
                    var found = InMemoryServer.Walk(db).FirstOrDefault(o => o.ID == id && (type == null || type.IsInstanceOfType(o)));
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>A collection of named objects found by name (case-insensitive) or index.</summary>
    public class AFCollection<T> : IList<T>, IList where T : AFObject
    {
        protected readonly List<T> Items = new List<T>();

        public T this[string name]
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// Finds by name, or by a relative path "A|B" (a leading "|" is allowed), each later part
        /// looked up among the children that <paramref name="children"/> gives.
        /// </summary>
        protected T FindByPath(string name, Func<T, AFCollection<T>> children)
        {
            if (name == null)
            {
                return null;
            }

            lock (InMemoryServer.Lock)
            {
                var direct = this[name];
                if (direct != null || !name.Contains("|"))
                {
                    return direct;
                }

                var parts = name.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var current = parts.Length == 0 ? null : this[parts[0]];
                foreach (var part in parts.Skip(1))
                {
                    current = current == null ? null : children(current)[part];
                }

                return current;
            }
        }

        public T this[Guid id]
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return Items.FirstOrDefault(i => i.ID == id);
                }
            }
        }

        public T this[int index]
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return Items[index];
                }
            }

            set
            {
                lock (InMemoryServer.Lock)
                {
                    Items[index] = value;
                }
            }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        public int Count
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return Items.Count;
                }
            }
        }

        public bool IsReadOnly => false;

        bool IList.IsFixedSize => false;

        object ICollection.SyncRoot => InMemoryServer.Lock;

        bool ICollection.IsSynchronized => true;

        public bool Contains(string name) => this[name] != null;

        public bool Contains(Guid id) => this[id] != null;

        public bool Contains(T item)
        {
            lock (InMemoryServer.Lock)
            {
                return item != null && Items.Contains(item);
            }
        }

        public virtual void Add(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (InMemoryServer.Lock)
            {
                if (!Items.Contains(item))
                {
                    OnAdding(item);
                    Items.Add(item);
                }
            }
        }

        internal virtual void OnAdding(T item)
        {
        }

        internal virtual void OnRemoved(T item)
        {
        }

        public virtual bool Remove(T item)
        {
            lock (InMemoryServer.Lock)
            {
                var removed = Items.Remove(item);
                if (removed)
                {
                    OnRemoved(item);
                }

                return removed;
            }
        }

        public bool Remove(string name)
        {
            var item = this[name];
            return item != null && Remove(item);
        }

        public void Clear()
        {
            lock (InMemoryServer.Lock)
            {
                foreach (var item in Items.ToList())
                {
                    Remove(item);
                }
            }
        }

        public int IndexOf(T item)
        {
            lock (InMemoryServer.Lock)
            {
                return Items.IndexOf(item);
            }
        }

        public void Insert(int index, T item)
        {
            lock (InMemoryServer.Lock)
            {
                OnAdding(item);
                Items.Insert(index, item);
            }
        }

        public void RemoveAt(int index)
        {
            lock (InMemoryServer.Lock)
            {
                Remove(Items[index]);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (InMemoryServer.Lock)
            {
                Items.CopyTo(array, arrayIndex);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> copy;
            lock (InMemoryServer.Lock)
            {
                copy = Items.ToList();
            }

            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        int IList.Add(object value)
        {
            Add((T)value);
            return Count - 1;
        }

        bool IList.Contains(object value) => value is T t && Contains(t);

        int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;

        void IList.Insert(int index, object value) => Insert(index, (T)value);

        void IList.Remove(object value)
        {
            if (value is T t)
            {
                Remove(t);
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            lock (InMemoryServer.Lock)
            {
                ((ICollection)Items).CopyTo(array, index);
            }
        }
    }

    /// <summary>A list of named objects returned by the Find methods.</summary>
    public class AFNamedCollectionList<T> : List<T> where T : AFObject
    {
        public AFNamedCollectionList()
        {
        }

        public AFNamedCollectionList(IEnumerable<T> items)
            : base(items)
        {
        }

        public T this[string name] => this.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => this[name] != null;
    }

    /// <summary>The AF servers known to this process.</summary>
    public class PISystems : IEnumerable<PISystem>
    {
        public PISystems()
        {
        }

        public PISystem DefaultPISystem
        {
            get { return InMemoryServer.GetSystem(InMemoryServer.DefaultName); }
            set { }
        }

        public PISystem this[string name] => string.IsNullOrEmpty(name) ? null : InMemoryServer.GetSystem(name);

        public PISystem this[Guid id]
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return InMemoryServer.Systems.Values.FirstOrDefault(s => s.ID == id);
                }
            }
        }

        public int Count
        {
            get
            {
                EnsureDefault();
                lock (InMemoryServer.Lock)
                {
                    return InMemoryServer.Systems.Count;
                }
            }
        }

        public void Refresh()
        {
        }

        public void Refresh(bool force)
        {
        }

        public void DisconnectAll()
        {
            foreach (var system in this)
            {
                system.Disconnect();
            }
        }

        private static void EnsureDefault() => InMemoryServer.GetSystem(InMemoryServer.DefaultName);

        public IEnumerator<PISystem> GetEnumerator()
        {
            EnsureDefault();
            lock (InMemoryServer.Lock)
            {
                return InMemoryServer.Systems.Values.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The server side of an AF system; a PISystem is one.</summary>
    public abstract class AFServer : AFObject
    {
        protected AFServer(string name)
            : base(name)
        {
        }
    }

    /// <summary>Connection details of a system or PI server.</summary>
    public class AFConnectionInfo
    {
        internal AFConnectionInfo(string host)
        {
            Host = host;
        }

        public string Host { get; }

        public bool IsConnected { get; internal set; }
    }

    /// <summary>A data reference plug-in (for example "PI Point" or "Table Lookup").</summary>
    public class AFPlugIn : AFObject
    {
        internal AFPlugIn(string name)
            : base(name)
        {
        }
    }

    /// <summary>One in-memory AF server.</summary>
    public class PISystem : AFServer
    {
        internal PISystem(string name)
            : base(name)
        {
            Databases = new AFDatabases(this);
            UOMDatabase = new UOMDatabase(this);
            ConnectionInfo = new AFConnectionInfo(name);
            DataReferencePlugIns = new List<AFPlugIn>
            {
                new AFPlugIn("PI Point"),
                new AFPlugIn("Table Lookup"),
                new AFPlugIn("Formula"),
                new AFPlugIn("String Builder"),
                new AFPlugIn("URI Builder"),
            };
        }

        internal override PISystem GetSystem() => this;

        public override AFDatabase Database => null;

        internal override AFObject PathParent => null;

        public AFDatabases Databases { get; }

        public UOMDatabase UOMDatabase { get; }

        public AFConnectionInfo ConnectionInfo { get; }

        public IList<AFPlugIn> DataReferencePlugIns { get; }

        public string ServerVersion => "2.10.5.9050";

        public string CurrentUserName => Environment.UserDomainName + "\\" + Environment.UserName;

        public string CurrentUserIdentityString => Environment.UserDomainName + "\\" + Environment.UserName;

        public IEnumerable<string> AliasNames => new[] { Name };

        public void Connect()
        {
            ConnectionInfo.IsConnected = true;
        }

        public void Connect(bool autoPrompt)
        {
            Connect();
        }

        public void Connect(System.Net.NetworkCredential credential)
        {
            Connect();
        }

        public void ConnectWithPrompt()
        {
            Connect();
        }

        public void Disconnect()
        {
            ConnectionInfo.IsConnected = false;
        }

        /// <summary>The server's clock: this machine's.</summary>
        public AFTime ServerTime => AFTime.Now;

        /// <summary>Reads objects from an XML file into a database or the UOM database; see <see cref="XmlExchange"/>.</summary>
        public int ImportXml(object container, PIImportMode mode, string file)
        {
            return XmlExchange.Import(this, container, mode, file);
        }

        /// <summary>Writes a database or the UOM database to an XML file in the form ImportXml reads.</summary>
        public void ExportXml(object container, PIExportMode mode, string file, AFTime startTime, AFTime endTime, object progress)
        {
            XmlExchange.Export(this, container, mode, file);
        }

        public void CheckIn(IList<IAFTransactable> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                item?.CheckIn();
            }
        }

        public override void CheckIn()
        {
            foreach (var db in Databases)
            {
                db.CheckIn();
            }
        }
    }

    /// <summary>The databases of one system.</summary>
    public class AFDatabases : AFCollection<AFDatabase>
    {
        private readonly PISystem system;

        internal AFDatabases(PISystem system)
        {
            this.system = system;
        }

        public AFDatabase DefaultDatabase
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return Items.FirstOrDefault();
                }
            }
        }

        public AFDatabase Add(string name)
        {
            lock (InMemoryServer.Lock)
            {
                var existing = this[name];
                if (existing != null)
                {
                    throw new InvalidOperationException("Database '" + name + "' already exists.");
                }

                var db = new AFDatabase(system, name);
                Add(db);
                return db;
            }
        }

        internal override void OnRemoved(AFDatabase item)
        {
            item.IsDeleted = true;
        }
    }

    /// <summary>One in-memory AF database.</summary>
    public class AFDatabase : AFObject
    {
        private readonly PISystem system;

        internal AFDatabase(PISystem system, string name)
            : base(name)
        {
            this.system = system;
            Elements = new AFElements(this, null);
            ElementTemplates = new AFElementTemplates(this);
            ElementCategories = new AFCategories(this);
            AttributeCategories = new AFCategories(this);
            TableCategories = new AFCategories(this);
            Tables = new AFTables(this);
            EnumerationSets = new AFEnumerationSets(this);
        }

        internal override PISystem GetSystem() => system;

        public override AFDatabase Database => this;

        internal override AFObject PathParent => system;

        public AFElements Elements { get; }

        public AFElementTemplates ElementTemplates { get; }

        public AFCategories ElementCategories { get; }

        public AFCategories AttributeCategories { get; }

        public AFCategories TableCategories { get; }

        public AFTables Tables { get; }

        public AFEnumerationSets EnumerationSets { get; }

        public IDictionary<string, object> ExtendedProperties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal List<AFEventFrame> AllEventFrames { get; } = new List<AFEventFrame>();

        public AFNamedCollectionList<AFEventFrame> EventFrames
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return new AFNamedCollectionList<AFEventFrame>(AllEventFrames.Where(f => !f.IsDeleted));
                }
            }
        }

        public bool HasItemsCheckedOut => false;

        /// <summary>Commits every new or changed element and event frame (recording the change).</summary>
        public override void CheckIn()
        {
            lock (InMemoryServer.Lock)
            {
                foreach (var item in InMemoryServer.Walk(this).OfType<AFBaseElement>().Where(i => i.IsNew || i.IsDirty).ToList())
                {
                    item.CheckIn();
                }

                IsDirty = false;
            }
        }

        public void Refresh(bool force)
        {
        }

        /// <summary>
        /// Changes of one kind recorded after the cookie: a time (AFTime or DateTime) or the cookie
        /// this method handed back. At most maxCount are returned; the new cookie continues from
        /// the last one returned, so the rest come on the next call.
        /// </summary>
        public IList<AFChangeInfo> FindChangedItems(AFIdentity identity, bool searchSandbox, int maxCount, object cookie, out object newCookie)
        {
            lock (InMemoryServer.Lock)
            {
                IEnumerable<AFChangeInfo> pending;
                if (cookie is ChangeCookie c)
                {
                    pending = InMemoryServer.Changes.Where(x => x.Sequence > c.Sequence);
                }
                else
                {
                    var since = cookie is AFTime t ? t.UtcTime : cookie is DateTime d ? d.ToUniversalTime() : DateTime.MinValue;
                    pending = InMemoryServer.Changes.Where(x => x.ChangeTime >= since);
                }

                var found = pending.Where(x => x.Database == this && x.Identity == identity).ToList();
                var result = maxCount > 0 ? found.Take(maxCount).ToList() : found;
                var last = result.Count < found.Count ? result[result.Count - 1].Sequence : InMemoryServer.ChangeSequence;
                newCookie = new ChangeCookie(last);
                return result;
            }
        }

        private sealed class ChangeCookie
        {
            public ChangeCookie(long sequence)
            {
                Sequence = sequence;
            }

            public long Sequence { get; }
        }
    }

    /// <summary>A named category of elements, attributes or tables.</summary>
    public class AFCategory : AFObject
    {
        public AFCategory(string name)
            : base(name)
        {
        }
    }

    /// <summary>A set of categories, found by name.</summary>
    public class AFCategories : AFCollection<AFCategory>
    {
        private readonly AFDatabase database;

        internal AFCategories(AFDatabase database)
        {
            this.database = database;
        }

        public AFCategory Add(string name)
        {
            lock (InMemoryServer.Lock)
            {
                var existing = this[name];
                if (existing != null)
                {
                    return existing;
                }

                // Owned by a database: create there. Owned by an object: use the database's
                // category of that name if it has one.
                var category = new AFCategory(name) { Database = database };
                Add(category);
                return category;
            }
        }
    }

    /// <summary>A kind of object that security applies to.</summary>
    public enum AFSecurityItem
    {
        Default = 0,
        Database = 1,
        Element = 2,
        ElementTemplate = 3,
        EventFrame = 4,
        Category = 5,
        EnumerationSet = 6,
        Table = 7,
        Analysis = 8,
        AnalysisTemplate = 9,
        Transfer = 10,
        NotificationContact = 11,
        NotificationRule = 12,
        UOMDatabase = 13,
        ReferenceType = 14,
        AttributeCategory = 15,
        ElementCategory = 16,
    }

    /// <summary>Access rights.</summary>
    [Flags]
    public enum AFSecurityRights
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        Delete = 8,
        Execute = 16,
        Admin = 32,
        ReadData = 64,
        WriteData = 128,
        Subscribe = 256,
        SubscribeOthers = 512,
        Annotate = 1024,
        All = 0x7FF,
    }

    /// <summary>The rights the current user holds; the in-memory server grants all of them.</summary>
    public class AFSecurity
    {
        internal AFSecurity(AFSecurityItem item)
        {
        }

        public AFSecurityRights SecurityRights => AFSecurityRights.All;

        public bool CanRead => true;

        public bool CanWrite => true;

        public bool CanReadData => true;

        public bool CanWriteData => true;
    }

    public enum AFSortOrder
    {
        Ascending = 0,
        Descending = 1,
    }

    public enum AFSortField
    {
        Name = 0,
        Type = 1,
        Description = 2,
        ID = 3,
        StartTime = 4,
        EndTime = 5,
        Duration = 6,
        Template = 7,
    }

    public enum AFSearchField
    {
        Name = 1,
        Description = 2,
        Categories = 4,
        Template = 8,
    }

    /// <summary>What kind of object a change concerns.</summary>
    public enum AFIdentity
    {
        Element = 1,
        EventFrame = 2,
        Attribute = 3,
        ElementTemplate = 4,
        Database = 5,
        Table = 6,
    }

    public enum AFChangeInfoAction
    {
        None = 0,
        Added = 1,
        Updated = 2,
        Removed = 3,
    }

    /// <summary>One recorded change to a database object.</summary>
    public class AFChangeInfo
    {
        private readonly AFObject item;

        internal AFChangeInfo(AFObject item, AFChangeInfoAction action, DateTime changeTime, long sequence)
        {
            Sequence = sequence;
            this.item = item;
            Action = action;
            ChangeTime = changeTime;
            ID = item.ID;
            Database = item.Database;
            Identity = item is AFEventFrame ? AFIdentity.EventFrame
                : item is AFElementTemplate ? AFIdentity.ElementTemplate
                : item is AFAttribute ? AFIdentity.Attribute
                : item is AFTable ? AFIdentity.Table
                : AFIdentity.Element;
        }

        public AFChangeInfoAction Action { get; }

        public Guid ID { get; }

        public AFIdentity Identity { get; }

        internal DateTime ChangeTime { get; }

        internal long Sequence { get; }

        internal AFDatabase Database { get; }

        public AFObject FindObject(PISystem system)
        {
            return item.IsDeleted ? null : item;
        }
    }

    /// <summary>Errors from a bulk call, by item, plus per-server and per-system errors.</summary>
    public class AFErrors<T>
    {
        public AFErrors()
        {
        }

        public IDictionary<T, Exception> Errors { get; } = new Dictionary<T, Exception>();

        public IDictionary<PIServer, Exception> PIServerErrors { get; } = new Dictionary<PIServer, Exception>();

        public IDictionary<PISystem, Exception> PISystemErrors { get; } = new Dictionary<PISystem, Exception>();

        public bool HasErrors => Errors.Count > 0 || PIServerErrors.Count > 0 || PISystemErrors.Count > 0;
    }

    /// <summary>Results and errors of a bulk call.</summary>
    public class AFListResults<TKey, TResult> : IEnumerable<TResult>
    {
        public AFListResults()
        {
        }

        public IList<TResult> Results { get; } = new List<TResult>();

        public IDictionary<TKey, Exception> Errors { get; } = new Dictionary<TKey, Exception>();

        public IDictionary<PIServer, Exception> PIServerErrors { get; } = new Dictionary<PIServer, Exception>();

        public IDictionary<PISystem, Exception> PISystemErrors { get; } = new Dictionary<PISystem, Exception>();

        public bool HasErrors => Errors.Count > 0 || PIServerErrors.Count > 0 || PISystemErrors.Count > 0;

        public int Count => Results.Count;

        public TResult this[int index] => Results[index];

        public IEnumerator<TResult> GetEnumerator() => Results.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Export flags (callers pass raw numbers).</summary>
    [Flags]
    public enum PIExportMode
    {
        None = 0,
        NoUniqueID = 1,
        AllReferences = 2,
        IncludeUOMDatabase = 256,
        NoValues = 512,
        IncludeDatabase = 1024,
    }

    /// <summary>Import flags.</summary>
    [Flags]
    public enum PIImportMode
    {
        None = 0,
        AllowCreate = 1,
        AllowUpdate = 2,
        AutoCheckIn = 4,
        AllowDelete = 8,
    }
}
