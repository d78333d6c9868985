namespace Normevex.Core.Model
{
    #region Usings

    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model.Meta;
    using Normevex.Core.Repository;
    using ProtoBuf;
    using ProtoBuf.Meta;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;

    #endregion Usings

    /// <summary>
    /// Base of every stored record: an Id, change notification, a cache of resolved related
    /// records, validation, and the hooks the Store and the repository call. A record is "active"
    /// once a Store has handed it out (UseActiveRecord and Store set); only active records resolve
    /// related records and report changes to their Store.
    /// </summary>
    [Serializable]
    [DataContract]
    [ProtoContract]
    [KnownType(nameof(GetKnownTypes))]
    public partial class Record : INotifyPropertyChanged, IDataErrorInfo
    {
        #region Fields

        /// <summary>
        /// Sub-type field numbers start here so they never meet the fields of Record itself.
        /// </summary>
        private const int FirstSubTypeField = 100;

        private static readonly object KnownTypesLock = new object();
        private static List<Type> knownTypes;
        private static IValidationEngine engine;

        private Guid id = Guid.Empty;

        [NonSerialized]
        private IStore store;

        [NonSerialized]
        private ConcurrentDictionary<string, object> resolved = new ConcurrentDictionary<string, object>();

        private string displayName;
        private string displayPath;
        private string designName;
        private string error = string.Empty;

        #endregion Fields

        #region Constructors

        static Record()
        {
            RegisterSubTypes();
        }

        #endregion Constructors

        #region Events

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        /// <summary>
        /// When true, values computed by Resolve are kept until Change or Clear drops them;
        /// otherwise only values given to Cache are kept.
        /// </summary>
        public static bool UseCaching { get; set; }

        [DataMember]
        [ProtoMember(1)]
        public Guid Id
        {
            get { return id; }
            set { Set(ref id, value, "Id"); }
        }

        /// <summary>
        /// The store this record came from; set by the Store when it hands the record out.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public IStore Store
        {
            get { return store; }
            set { store = value; }
        }

        /// <summary>
        /// True once a Store has handed this record out; only then are related records resolved
        /// and changes reported to the Store.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public bool UseActiveRecord { get; set; }

        /// <summary>
        /// The validation engine shared by all records.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public IValidationEngine Engine
        {
            get { return engine; }
            set { engine = value; }
        }

        /// <summary>
        /// The type record (ChannelType for a Channel, MeasurementType for a Measurement, ...) named
        /// by the TypeId of an ITyped record; it is looked up in the metadata store.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public Record Meta
        {
            get { return Resolve(ResolveMeta, "Meta"); }
            set { Cache(value, "Meta"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public virtual string DisplayName
        {
            get { return displayName ?? ((this as INamed)?.Name ?? GetType().Name); }
            set { Set(ref displayName, value, "DisplayName"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public virtual string DisplayPath
        {
            get { return displayPath ?? Store?.GetPath(this, r => r.DisplayName) ?? DisplayName; }
            set { Set(ref displayPath, value, "DisplayPath"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public virtual string DesignName
        {
            get { return designName ?? GetType().Name + ": " + DisplayName; }
            set { Set(ref designName, value, "DesignName"); }
        }

        /// <summary>
        /// The messages of every validation of this record that fails, one a line.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public virtual string Error
        {
            get
            {
                if (error.IsNotNullOrEmpty())
                {
                    return error;
                }

                return string.Join(Environment.NewLine, GetAdvisories().Select(a => a.Message).Where(m => m.IsNotNullOrEmpty()));
            }
            set { error = value ?? string.Empty; }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public string this[string columnName]
        {
            get { return Validate(columnName); }
        }

        #endregion Properties

        #region Change notification

        /// <summary>
        /// Stores the value and raises PropertyChanged when it differs from the old one; an active
        /// record also tells its Store. Returns true when the value changed.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (UseActiveRecord && Store != null)
            {
                Store.Notify(this, value, propertyName);
            }

            return true;
        }

        /// <summary>
        /// Set with the property named by an expression, e.g. () => Name.
        /// </summary>
        protected bool Set<T>(ref T field, T value, Expression<Func<T>> property)
        {
            return Set(ref field, value, ((MemberExpression)property.Body).Member.Name);
        }

        /// <summary>
        /// Raises PropertyChanged with NotifyPropertyChangedEventArgs (as ViewModel.Notify does),
        /// so view models tell it from an edit and do not write the record back.
        /// </summary>
        public void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new NotifyPropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Drops the resolved value kept under the name and raises PropertyChanged for it.
        /// </summary>
        public void Change([CallerMemberName] string propertyName = null)
        {
            Resolved.TryRemove(propertyName, out _);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Drops every resolved value.
        /// </summary>
        public void Clear()
        {
            Resolved.Clear();
        }

        /// <summary>
        /// Raises PropertyChanged for every property.
        /// </summary>
        public void NotifyAll()
        {
            Notify(string.Empty);
        }

        /// <summary>
        /// Gives the store the current value of each property it watches, so the first change
        /// reported afterwards is compared with these values.
        /// </summary>
        public void RegisterNotifyProperties()
        {
            if (Store == null)
            {
                return;
            }

            foreach (var name in Store.GetPropertyWatchList().ToList())
            {
                var property = GetType().GetProperty(name);
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    Store.RegisterInitialNotifyValue(this, property.GetValue(this, null), name);
                }
            }
        }

        /// <summary>
        /// Copies the stored values of a record of the same type into this one, through the
        /// setters so the changes are notified; resolved values are dropped.
        /// </summary>
        public void UpdateProperties(Record source)
        {
            if (source == null || source.GetType() != GetType())
            {
                return;
            }

            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.IsDefined(typeof(DataMemberAttribute), true)))
            {
                property.SetValue(this, property.GetValue(source, null), null);
            }

            Clear();
        }

        #endregion Change notification

        #region Resolving related records

        private ConcurrentDictionary<string, object> Resolved => resolved ?? (resolved = new ConcurrentDictionary<string, object>());

        /// <summary>
        /// Returns the value kept under the key, or runs the resolver when the record is active.
        /// </summary>
        protected T Resolve<T>(Func<T> resolve, [CallerMemberName] string key = null)
        {
            if (Resolved.TryGetValue(key, out var value))
            {
                return (T)value;
            }

            if (!UseActiveRecord)
            {
                return default(T);
            }

            var result = resolve();
            if (UseCaching)
            {
                Resolved[key] = result;
            }

            return result;
        }

        protected IEnumerable<T> Resolve<T>(Func<IEnumerable<T>> resolve, [CallerMemberName] string key = null)
        {
            return Resolve<IEnumerable<T>>(resolve, key);
        }

        /// <summary>
        /// Keeps the value under the key, so Resolve returns it without asking the store.
        /// </summary>
        protected void Cache<T>(T value, [CallerMemberName] string key = null)
        {
            Resolved[key] = value;
            Notify(key);
        }

        /// <summary>
        /// Resolves the record whose Id is held by the property named in the ValueAttribute of the
        /// given property.
        /// </summary>
        protected T ResolveFromAttribute<T>(Expression<Func<T>> property, string key = null) where T : Record, new()
        {
            key = key ?? ((MemberExpression)property.Body).Member.Name;
            return Resolve(() =>
            {
                var relatedId = ValueAttribute.Resolve(property, this, out var isStatic);
                if (relatedId == Guid.Empty)
                {
                    return null;
                }

                var source = isStatic ? Metadata.Store : Store;
                return source?.Single(new T { Id = relatedId });
            }, key);
        }

        /// <summary>
        /// Resolves the record whose Id is held by the property named in the ValueAttribute of the
        /// given property, looked up in the given store.
        /// </summary>
        protected T ResolveFromAttribute<T>(Expression<Func<T>> property, IStore store, string key = null) where T : Record, new()
        {
            key = key ?? ((MemberExpression)property.Body).Member.Name;
            return Resolve(() =>
            {
                var relatedId = ValueAttribute.Resolve(property, this, out _);
                return relatedId == Guid.Empty ? null : store?.Single(new T { Id = relatedId });
            }, key);
        }

        /// <summary>
        /// Resolves a [Has] or [BelongsTo] property: the T records linked to this one by
        /// Relationship records in this record's store, children for Has and parents for BelongsTo.
        /// </summary>
        protected IEnumerable<T> ResolveRelationship<T>(Expression<Func<IEnumerable<T>>> property, string key = null) where T : Record, new()
        {
            var member = ((MemberExpression)property.Body).Member;
            key = key ?? member.Name;
            var belongsTo = member.GetCustomAttributes(typeof(BelongsToAttribute), true).Any();
            return Resolve(() =>
            {
                if (Store == null)
                {
                    return Enumerable.Empty<T>();
                }

                var links = Store.All(new Normevex.Core.Domain.Relationship());
                var ids = new HashSet<Guid>(belongsTo
                    ? links.Where(r => r.ChildId == Id).Select(r => r.ParentId)
                    : links.Where(r => r.ParentId == Id).Select(r => r.ChildId));
                return Store.All(new T()).Where(r => ids.Contains(r.Id)).ToList();
            }, key);
        }

        private Record ResolveMeta()
        {
            var typed = this as ITyped;
            var metaType = GetType().Assembly.GetType(GetType().FullName + "Type");
            if (typed == null || metaType == null || Metadata.Store == null)
            {
                return null;
            }

            var query = (Record)Activator.CreateInstance(metaType);
            query.Id = typed.TypeId;
            return Metadata.Store.Single(query);
        }

        #endregion Resolving related records

        #region Record structure

        /// <summary>
        /// The records that make up this record as stored; a plain record is one item.
        /// </summary>
        public virtual IList<Record> GetItems()
        {
            return new List<Record> { this };
        }

        /// <summary>
        /// The records that go with this one when it is removed or copied.
        /// </summary>
        public virtual IList<Record> GetDependencies()
        {
            return new List<Record> { this };
        }

        public virtual INavigable GetParentNode()
        {
            return null;
        }

        public virtual Record GetRoot()
        {
            return this;
        }

        /// <summary>
        /// A copy of the record's stored values with the same Id; nothing resolved is shared.
        /// </summary>
        public virtual T Clone<T>() where T : Record
        {
            var copy = (Record)MemberwiseClone();
            copy.resolved = new ConcurrentDictionary<string, object>();
            copy.PropertyChanged = null;
            return (T)copy;
        }

        /// <summary>
        /// The text a search matches against: the display name plus the criteria property's value.
        /// </summary>
        public virtual string ToSearchString(string criteria)
        {
            var value = criteria.IsNotNullOrEmpty() ? GetType().GetProperty(criteria)?.GetValue(this, null) : null;
            return DisplayName + " " + value;
        }

        public Type GetRootType()
        {
            return GetRoot()?.GetType();
        }

        /// <summary>
        /// The value at a property path such as "Meta.MaximumChannelPosition"; null when a step is
        /// missing or null.
        /// </summary>
        public T Value<T>(string path)
        {
            object current = this;
            foreach (var name in path.Split('.'))
            {
                var property = current?.GetType().GetProperty(name);
                current = property?.GetValue(current, null);
            }

            return current is T value ? value : default(T);
        }

        /// <summary>
        /// The value at the path named by the attribute of the given type on the property.
        /// </summary>
        public T Value<T>(string property, Type attributeType)
        {
            var meta = GetType().GetProperty(property)?.GetCustomAttributes(attributeType, true).OfType<IMetaValue>().FirstOrDefault();
            return meta == null ? default(T) : Value<T>(meta.Name);
        }

        #endregion Record structure

        #region Hooks

        public virtual void OnLoaded()
        {
        }

        public virtual void OnAdded()
        {
        }

        public virtual void OnUpdated()
        {
        }

        /// <summary>
        /// Gets the record ready to be sent to a device.
        /// </summary>
        public virtual void PrepareFirmware()
        {
        }

        public virtual void PostRecordAdded<T>(T record, Stores store, IRepositoryService repositoryService) where T : Record
        {
        }

        public virtual void PostRecordChanged<T>(T record, Stores store, IRepositoryService repositoryService) where T : Record
        {
        }

        public virtual void PostRecordDeleted<T>(T record, Stores store, IRepositoryService repositoryService) where T : Record
        {
        }

        #endregion Hooks

        #region Validation

        public virtual IList<Func<IStore, Advisory>> GetValidations()
        {
            return new List<Func<IStore, Advisory>>();
        }

        public virtual IList<Func<IStore, Advisory>> GetConsolidatedValidations()
        {
            return new List<Func<IStore, Advisory>>();
        }

        /// <summary>
        /// Runs the record's own validations against its store; records without a store give none.
        /// </summary>
        public IEnumerable<Advisory> GetAdvisories()
        {
            if (Store == null)
            {
                return Enumerable.Empty<Advisory>();
            }

            return GetValidations().Select(v => v(Store)).Where(a => a != null).ToList();
        }

        /// <summary>
        /// The messages of the IValidation attributes on the property that fail, one a line.
        /// </summary>
        public string Validate(string property)
        {
            var info = GetType().GetProperty(property);
            if (info == null)
            {
                return string.Empty;
            }

            var messages = info.GetCustomAttributes(true)
                .OfType<IValidation>()
                .Select(v => v.Validate(this, property))
                .Where(m => m.IsNotNullOrEmpty());
            return string.Join(Environment.NewLine, messages);
        }

        #endregion Validation

        #region Ids

        /// <summary>
        /// Gives every record a new Id and points every Guid property of the records at the new
        /// Ids. With makeNegative the new Ids have the top bit of their first byte set, which marks
        /// them as copies. Properties named in ignoreProperties keep their values.
        /// </summary>
        public static IEnumerable<Record> ReassignIds(IEnumerable<Record> records, bool makeNegative = false, IList<string> ignoreProperties = null)
        {
            var list = records.ToList();
            var map = list.Where(r => r != null).Select(r => r.Id).Distinct().ToDictionary(old => old, old => NewId(makeNegative));
            RemapIds(list, map, ignoreProperties);
            return list;
        }

        /// <summary>
        /// Gives the records new Ids and points the Guid properties of all at them. A pair in
        /// channelMappings maps its first Id to its second instead of to a new Id. With
        /// copyReferences the Ids referred to by the records but held by none of them are mapped
        /// to new Ids as well.
        /// </summary>
        public static IEnumerable<Record> ReassignIds(IEnumerable<Record> records, IEnumerable<Record> all, bool copyReferences = false, IList<Tuple<Guid, Guid>> channelMappings = null)
        {
            var list = records.ToList();
            var map = new Dictionary<Guid, Guid>();
            foreach (var record in list.Where(r => r != null))
            {
                map[record.Id] = Guid.NewGuid();
            }

            if (copyReferences)
            {
                foreach (var reference in list.Where(r => r != null).SelectMany(GuidValues).Where(g => g != Guid.Empty).ToList())
                {
                    if (!map.ContainsKey(reference))
                    {
                        map[reference] = Guid.NewGuid();
                    }
                }
            }

            if (channelMappings != null)
            {
                foreach (var mapping in channelMappings)
                {
                    map[mapping.Item1] = mapping.Item2;
                }
            }

            RemapIds(all.Union(list).ToList(), map, null);
            return list;
        }

        /// <summary>
        /// Replaces oldId by newId in the Id and every Guid property of the records; with
        /// includeReferences false only the Ids are changed.
        /// </summary>
        public static void ReassignId(IEnumerable<Record> records, Guid oldId, Guid newId, bool includeReferences = false)
        {
            var map = new Dictionary<Guid, Guid> { { oldId, newId } };
            if (includeReferences)
            {
                RemapIds(records.ToList(), map, null);
                return;
            }

            foreach (var record in records.Where(r => r != null && r.Id == oldId))
            {
                record.Id = newId;
            }
        }

        private static Guid NewId(bool makeNegative)
        {
            var bytes = Guid.NewGuid().ToByteArray();
            if (makeNegative)
            {
                bytes[3] |= 0x80;
            }

            return new Guid(bytes);
        }

        private static IEnumerable<PropertyInfo> GuidProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(Guid) && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
        }

        private static IEnumerable<Guid> GuidValues(Record record)
        {
            return GuidProperties(record.GetType()).Where(p => p.Name != "Id").Select(p => (Guid)p.GetValue(record, null));
        }

        private static void RemapIds(IEnumerable<Record> records, IDictionary<Guid, Guid> map, IList<string> ignoreProperties)
        {
            foreach (var record in records.Where(r => r != null))
            {
                foreach (var property in GuidProperties(record.GetType()))
                {
                    if (ignoreProperties != null && ignoreProperties.Contains(property.Name))
                    {
                        continue;
                    }

                    var value = (Guid)property.GetValue(record, null);
                    if (map.TryGetValue(value, out var newValue))
                    {
                        property.SetValue(record, newValue, null);
                    }
                }

                record.Clear();
            }
        }

        #endregion Ids

        #region Serialisation

        /// <summary>
        /// Writes the records as one RecordSet in protobuf form.
        /// </summary>
        public static void ToStream(IEnumerable<Record> records, Stream destination)
        {
            Serializer.Serialize(destination, new RecordSet { Records = records.ToList() });
        }

        public static Stream ToStream(IEnumerable<Record> records)
        {
            var memory = new MemoryStream();
            ToStream(records, memory);
            memory.Position = 0;
            return memory;
        }

        /// <summary>
        /// Every record type known to the loaded assemblies, for the DataContractSerializer.
        /// </summary>
        public static IEnumerable<Type> GetKnownTypes()
        {
            lock (KnownTypesLock)
            {
                if (knownTypes == null)
                {
                    knownTypes = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a == typeof(Record).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == typeof(Record).Assembly.GetName().Name))
                        .SelectMany(LoadableTypes)
                        .Where(IsRecordType)
                        .OrderBy(t => t.FullName, StringComparer.Ordinal)
                        .ToList();
                }

                return knownTypes;
            }
        }

        /// <summary>
        /// Tells protobuf-net the sub-types of each record type, so a list of records keeps the
        /// type of each. A sub-type's field number is drawn from its full name, so it does not
        /// depend on which other types are loaded.
        /// </summary>
        private static void RegisterSubTypes()
        {
            var model = RuntimeTypeModel.Default;
            var used = new Dictionary<Type, HashSet<int>>();
            foreach (var type in GetKnownTypes().Where(t => t.IsDefined(typeof(ProtoContractAttribute), false)))
            {
                var baseType = type.BaseType;
                if (baseType != typeof(Record) && !baseType.IsDefined(typeof(ProtoContractAttribute), false))
                {
                    continue;
                }

                if (!used.TryGetValue(baseType, out var numbers))
                {
                    // The base type's own field numbers are taken as well.
                    used[baseType] = numbers = new HashSet<int>(baseType
                        .GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .SelectMany(m => m.GetCustomAttributes(typeof(ProtoMemberAttribute), false).Cast<ProtoMemberAttribute>())
                        .Select(a => a.Tag));
                }

                var field = FirstSubTypeField + (int)(StableHash(type.FullName) % 500000u);
                while (!numbers.Add(field))
                {
                    field++;
                }

                try
                {
                    model[baseType].AddSubType(field, type);
                }
                catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is TypeLoadException)
                {
                    // Its members name an assembly that is not there (WPF under Mono): see IsRecordType.
                }
            }
        }

        private static uint StableHash(string text)
        {
            uint hash = 2166136261;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }

        /// <summary>
        /// A record type whose members name an assembly that is not there (the WPF assemblies
        /// under Mono) cannot be loaded, so it cannot be sent or stored either: it is not known.
        /// </summary>
        private static bool IsRecordType(Type t)
        {
            try
            {
                // A data contract reads the signature of every method: one that names a missing
                // assembly (a WPF property under Mono) leaves the type out as well.
                return t.IsClass && !t.IsGenericTypeDefinition && t != typeof(Record) && typeof(Record).IsAssignableFrom(t)
                    && t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).All(m => m.GetParameters() != null);
            }
            catch (TypeLoadException)
            {
                return false;
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        #endregion Serialisation

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
