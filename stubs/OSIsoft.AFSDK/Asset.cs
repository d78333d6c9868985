// Stand-in for the PI AF SDK asset namespace (OSIsoft.AF.Asset): elements, attributes, templates,
// values, enumeration sets, tables and files, all kept in the in-memory server.
// Only the members this project calls. Written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using OSIsoft.AF.Data;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace OSIsoft.AF.Asset
{
    public enum AFElementType
    {
        Any = -1,
        None = 0,
        Other = 1,
        Boundary = 2,
        Container = 3,
        Flow = 4,
        Measurement = 5,
        Node = 6,
        Transfer = 7,
        Asset = 8,
        EventFrame = 9,
    }

    public enum AFValueStatus
    {
        Good = 0,
        Bad = 1,
        Questionable = 2,
        Substituted = 4,
        Uncertain = 8,
    }

    /// <summary>A value with a time stamp and quality.</summary>
    [Serializable]
    public class AFValue : IComparable<AFValue>
    {
        public AFValue()
        {
            Timestamp = AFTime.Now;
        }

        public AFValue(object value)
            : this()
        {
            Value = value;
        }

        public AFValue(object value, AFTime timestamp)
        {
            Value = value;
            Timestamp = timestamp;
        }

        public AFValue(object value, UOM uom)
            : this(value)
        {
            UOM = uom;
        }

        public AFValue(object value, AFTime timestamp, UOM uom)
            : this(value, timestamp)
        {
            UOM = uom;
        }

        public AFValue(object value, AFTime timestamp, UOM uom, AFValueStatus status)
            : this(value, timestamp, uom)
        {
            Status = status;
        }

        public AFValue(AFAttribute attribute, object value, AFTime timestamp)
            : this(value, timestamp)
        {
            Attribute = attribute;
        }

        public AFValue(AFAttribute attribute, object value, AFTime timestamp, UOM uom)
            : this(value, timestamp, uom)
        {
            Attribute = attribute;
        }

        public AFValue(AFAttribute attribute, object value, AFTime timestamp, UOM uom, AFValueStatus status)
            : this(value, timestamp, uom, status)
        {
            Attribute = attribute;
        }

        public object Value { get; set; }

        public AFTime Timestamp { get; set; }

        public UOM UOM { get; set; }

        public AFAttribute Attribute { get; set; }

        public PIPoint PIPoint { get; set; }

        public AFValueStatus Status { get; set; }

        public bool IsGood
        {
            get { return (Status & AFValueStatus.Bad) == 0; }
            set { Status = value ? Status & ~AFValueStatus.Bad : Status | AFValueStatus.Bad; }
        }

        public bool Questionable
        {
            get { return (Status & AFValueStatus.Questionable) != 0; }
            set { Status = value ? Status | AFValueStatus.Questionable : Status & ~AFValueStatus.Questionable; }
        }

        public bool Substituted
        {
            get { return (Status & AFValueStatus.Substituted) != 0; }
            set { Status = value ? Status | AFValueStatus.Substituted : Status & ~AFValueStatus.Substituted; }
        }

        internal static AFValue NoData(AFTime time)
        {
            return new AFValue(new AFEnumerationValue("No Data", 248), time) { Status = AFValueStatus.Bad };
        }

        internal AFValue Copy()
        {
            return (AFValue)MemberwiseClone();
        }

        public double ValueAsDouble() => System.Convert.ToDouble(NumericValue(), CultureInfo.InvariantCulture);

        public float ValueAsSingle() => System.Convert.ToSingle(NumericValue(), CultureInfo.InvariantCulture);

        public int ValueAsInt32() => System.Convert.ToInt32(NumericValue(), CultureInfo.InvariantCulture);

        private object NumericValue()
        {
            if (Value is AFEnumerationValue e)
            {
                return e.Value;
            }

            return Value;
        }

        /// <summary>A copy converted to another unit of the same class.</summary>
        public AFValue Convert(UOM uom)
        {
            var copy = Copy();
            if (uom != null && UOM != null && uom != UOM && ValueStore.TryNumber(Value, out var number) && !(Value is AFEnumerationValue))
            {
                copy.Value = uom.Convert(number, UOM);
            }

            copy.UOM = uom ?? UOM;
            return copy;
        }

        public int CompareTo(AFValue other) => other == null ? 1 : Timestamp.CompareTo(other.Timestamp);

        public override string ToString() => System.Convert.ToString(Value, CultureInfo.CurrentCulture);
    }

    /// <summary>A list of values, sorted by whoever filled it.</summary>
    [Serializable]
    public class AFValues : List<AFValue>
    {
        public AFValues()
        {
        }

        public AFValues(IEnumerable<AFValue> values)
            : base(values)
        {
        }

        public AFValues(int capacity)
            : base(capacity)
        {
        }

        public AFAttribute Attribute { get; set; }

        public PIPoint PIPoint { get; set; }

        public UOM UOM { get; set; }
    }

    /// <summary>One named integer of an enumeration set, or a system state such as "No Data".</summary>
    [Serializable]
    public class AFEnumerationValue
    {
        public AFEnumerationValue(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public int Value { get; set; }

        public string Description { get; set; } = string.Empty;

        public AFEnumerationSet EnumerationSet { get; internal set; }

        public override string ToString() => Name;

        public override bool Equals(object obj) => obj is AFEnumerationValue other && other.Value == Value && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => Value;
    }

    /// <summary>A named set of enumeration values.</summary>
    public class AFEnumerationSet : AFObject, IEnumerable<AFEnumerationValue>
    {
        private readonly List<AFEnumerationValue> values = new List<AFEnumerationValue>();

        public AFEnumerationSet(string name)
            : base(name)
        {
        }

        public int Count
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return values.Count;
                }
            }
        }

        public AFEnumerationValue this[string name]
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return values.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        public AFEnumerationValue this[int index]
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return values[index];
                }
            }
        }

        public AFEnumerationValue Add(string name, int value)
        {
            lock (InMemoryServer.Lock)
            {
                var existing = this[name];
                if (existing != null)
                {
                    existing.Value = value;
                    return existing;
                }

                var item = new AFEnumerationValue(name, value) { EnumerationSet = this };
                values.Add(item);
                return item;
            }
        }

        /// <summary>The value with this number; throws when there is none.</summary>
        public AFEnumerationValue GetByValue(int value)
        {
            lock (InMemoryServer.Lock)
            {
                var found = values.FirstOrDefault(v => v.Value == value);
                if (found == null)
                {
                    throw new ArgumentException("The enumeration set '" + Name + "' has no value " + value + ".");
                }

                return found;
            }
        }

        public static AFNamedCollectionList<AFEnumerationSet> FindEnumerationSets(AFDatabase database, string query, AFSearchField searchField, AFSortField sortField, AFSortOrder sortOrder, int maxCount)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            return Finder.Sort(database.EnumerationSets.Where(s => Finder.Matches(s, query, searchField)), sortField, sortOrder, maxCount);
        }

        public IEnumerator<AFEnumerationValue> GetEnumerator()
        {
            lock (InMemoryServer.Lock)
            {
                return values.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AFEnumerationSets : AFCollection<AFEnumerationSet>
    {
        private readonly AFDatabase database;

        internal AFEnumerationSets(AFDatabase database)
        {
            this.database = database;
        }

        public AFEnumerationSet Add(string name)
        {
            lock (InMemoryServer.Lock)
            {
                var existing = this[name];
                if (existing != null)
                {
                    return existing;
                }

                var set = new AFEnumerationSet(name);
                Add(set);
                return set;
            }
        }

        internal override void OnAdding(AFEnumerationSet item)
        {
            item.Database = database;
        }

        public void Refresh()
        {
        }
    }

    /// <summary>Name matching and sorting shared by the Find methods.</summary>
    internal static class Finder
    {
        public static bool Matches(AFObject item, string query, AFSearchField field)
        {
            if (string.IsNullOrEmpty(query) || query == "*")
            {
                return true;
            }

            switch (field)
            {
                case AFSearchField.Description:
                    return InMemoryServer.Like(item.Description, query);
                case AFSearchField.Categories:
                    return item is AFBaseElement b && b.Categories.Any(c => InMemoryServer.Like(c.Name, query))
                        || item is AFElementTemplate t && t.Categories.Any(c => InMemoryServer.Like(c.Name, query));
                case AFSearchField.Template:
                    return item is AFBaseElement e && e.Template != null && InMemoryServer.Like(e.Template.Name, query);
                default:
                    return InMemoryServer.Like(item.Name, query);
            }
        }

        public static AFNamedCollectionList<T> Sort<T>(IEnumerable<T> items, AFSortField sortField, AFSortOrder sortOrder, int maxCount) where T : AFObject
        {
            lock (InMemoryServer.Lock)
            {
                IEnumerable<T> sorted;
                Func<T, object> key;
                switch (sortField)
                {
                    case AFSortField.ID:
                        key = i => i.ID;
                        break;
                    case AFSortField.Description:
                        key = i => i.Description;
                        break;
                    case AFSortField.StartTime:
                        key = i => (i as AFEventFrame)?.StartTime ?? AFTime.MinValue;
                        break;
                    case AFSortField.EndTime:
                        key = i => (i as AFEventFrame)?.EndTime ?? AFTime.MinValue;
                        break;
                    case AFSortField.Template:
                        key = i => (i as AFBaseElement)?.Template?.Name ?? string.Empty;
                        break;
                    case AFSortField.Type:
                        key = i => i.GetType().Name;
                        break;
                    default:
                        key = i => i.Name;
                        break;
                }

                var comparer = Comparer<object>.Create((a, b) => a is string sa && b is string sb
                    ? string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase)
                    : Comparer<object>.Default.Compare(a, b));
                sorted = sortOrder == AFSortOrder.Descending ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer);
                if (maxCount > 0)
                {
                    sorted = sorted.Take(maxCount);
                }

                return new AFNamedCollectionList<T>(sorted.ToList());
            }
        }
    }

    /// <summary>What elements and event frames share: attributes, a template and categories.</summary>
    public abstract class AFBaseElement : AFObject, IAFTransactable
    {
        private AFElementTemplate template;

        protected AFBaseElement(string name)
            : base(name)
        {
            Attributes = new AFAttributes(this, null);
            Categories = new AFCategories(null);
        }

        public AFAttributes Attributes { get; }

        public AFCategories Categories { get; }

        public IDictionary<string, object> ExtendedProperties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string CategoriesString => string.Join(";", Categories.Select(c => c.Name));

        public AFElementTemplate Template
        {
            get { return template; }
            set
            {
                lock (InMemoryServer.Lock)
                {
                    template = value;
                    value?.Apply(this);
                    IsDirty = true;
                }
            }
        }

        /// <summary>The attribute with no name given in a path, if the template names one.</summary>
        public AFAttribute DefaultAttribute
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    var name = template?.DefaultAttributeName;
                    return string.IsNullOrEmpty(name) ? null : Attributes[name];
                }
            }
        }

        public virtual void Delete()
        {
            lock (InMemoryServer.Lock)
            {
                IsDeleted = true;
                InMemoryServer.RecordChange(this, AFChangeInfoAction.Removed);
            }
        }

        public override void CheckIn()
        {
            if (IsDirty || IsNew)
            {
                InMemoryServer.RecordChange(this, IsNew ? AFChangeInfoAction.Added : AFChangeInfoAction.Updated);
            }

            base.CheckIn();
        }
    }

    /// <summary>An element of the asset hierarchy.</summary>
    public class AFElement : AFBaseElement
    {
        private AFBaseElement parent;

        public AFElement()
            : this(string.Empty)
        {
        }

        public AFElement(string name)
            : base(name)
        {
            Elements = new AFElements(null, this);
            IsNew = true;
        }

        public AFElement(string name, AFElementTemplate template)
            : this(name)
        {
            Template = template;
        }

        public AFElements Elements { get; }

        public AFElement Parent => parent as AFElement;

        internal override AFObject PathParent => (AFObject)parent ?? Database;

        public AFElementType ElementType => Template?.InstanceType == typeof(AFEventFrame) ? AFElementType.EventFrame : AFElementType.Other;

        internal void Attach(AFDatabase database, AFBaseElement newParent)
        {
            Database = database;
            if (parent == null)
            {
                parent = newParent;
            }

            foreach (var child in InMemoryServer.WalkElements(Elements))
            {
                child.Database = database;
            }
        }

        internal void Detach(AFBaseElement oldParent)
        {
            if (parent == oldParent)
            {
                parent = null;
            }
        }

        public override void Delete()
        {
            lock (InMemoryServer.Lock)
            {
                if (parent is AFElement p)
                {
                    p.Elements.Remove(this);
                }
                else
                {
                    Database?.Elements.Remove(this);
                }

                base.Delete();
            }
        }

        public IList<string> GetPaths() => new List<string> { GetPath() };

        private static IEnumerable<AFElement> All(AFDatabase database, AFElement root, bool searchFullHierarchy)
        {
            var start = root == null ? (IEnumerable<AFElement>)database.Elements : root.Elements;
            return searchFullHierarchy ? InMemoryServer.WalkElements(start) : start.ToList();
        }

        public static AFNamedCollectionList<AFElement> FindElements(AFDatabase database, AFElement searchRoot, string query, AFSearchField searchField, bool searchFullHierarchy, AFSortField sortField, AFSortOrder sortOrder, int maxCount)
        {
            lock (InMemoryServer.Lock)
            {
                return Finder.Sort(All(database, searchRoot, searchFullHierarchy).Distinct().Where(e => !e.IsDeleted && Finder.Matches(e, query, searchField)), sortField, sortOrder, maxCount);
            }
        }

        public static AFNamedCollectionList<AFElement> FindElements(AFDatabase database, AFElement searchRoot, string nameFilter, AFCategory category, AFElementTemplate template, AFElementType elementType, bool searchFullHierarchy, AFSortField sortField, AFSortOrder sortOrder, int maxCount)
        {
            lock (InMemoryServer.Lock)
            {
                var found = All(database, searchRoot, searchFullHierarchy).Distinct().Where(e => !e.IsDeleted
                    && InMemoryServer.Like(e.Name, nameFilter)
                    && (category == null || e.Categories.Contains(category.Name))
                    && (template == null || e.Template == template)
                    && (elementType == AFElementType.Any || elementType == AFElementType.None || e.ElementType == elementType));
                return Finder.Sort(found, sortField, sortOrder, maxCount);
            }
        }

        public static AFNamedCollectionList<AFElement> FindElementsByTemplate(AFDatabase database, AFElement searchRoot, AFElementTemplate template, bool includeDerived, AFSortField sortField, AFSortOrder sortOrder, int maxCount)
        {
            lock (InMemoryServer.Lock)
            {
                var found = All(database, searchRoot, true).Distinct().Where(e => !e.IsDeleted
                    && (template == null || e.Template == template || (includeDerived && e.Template != null && e.Template.DerivesFrom(template))));
                return Finder.Sort(found, sortField, sortOrder, maxCount);
            }
        }

        /// <summary>Elements whose extended property of this name holds one of the values (compared as text).</summary>
        public static IDictionary<Guid, AFElement> FindElementsByExtendedProperty(AFDatabase database, string propertyName, IEnumerable values, int maxCount)
        {
            lock (InMemoryServer.Lock)
            {
                var wanted = new HashSet<string>(values.Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
                var found = InMemoryServer.WalkElements(database.Elements).Distinct().Where(e => !e.IsDeleted
                    && e.ExtendedProperties.TryGetValue(propertyName, out var v)
                    && wanted.Contains(Convert.ToString(v, CultureInfo.InvariantCulture)));
                var result = new Dictionary<Guid, AFElement>();
                foreach (var element in Finder.Sort(found, AFSortField.Name, AFSortOrder.Ascending, maxCount))
                {
                    result[element.ID] = element;
                }

                return result;
            }
        }

        public static AFElement FindElement(PISystem system, Guid id)
        {
            return AFObject.FindObject(system, id, typeof(AFElement)) as AFElement;
        }

        /// <summary>Everything is in memory already: nothing to load.</summary>
        public static void LoadElements(IList<AFElement> elements)
        {
        }

        public static void LoadAttributes(IList<AFElement> elements, IList<AFAttributeTemplate> attributeTemplates)
        {
        }
    }

    /// <summary>Child elements of a database or an element.</summary>
    public class AFElements : AFCollection<AFElement>
    {
        private readonly AFDatabase database;
        private readonly AFElement owner;

        internal AFElements(AFDatabase database, AFElement owner)
        {
            this.database = database;
            this.owner = owner;
        }

        private AFDatabase Database => database ?? owner?.Database;

        public AFElement Add(string name)
        {
            return Add(name, null);
        }

        /// <summary>Creates a child; a template gives it its attributes.</summary>
        public AFElement Add(string name, AFElementTemplate template)
        {
            lock (InMemoryServer.Lock)
            {
                if (this[name] != null)
                {
                    throw new InvalidOperationException("An element named '" + name + "' already exists.");
                }

                var element = new AFElement(name);
                Add(element);
                element.Template = template;
                return element;
            }
        }

        internal override void OnAdding(AFElement item)
        {
            item.Attach(Database, owner);
        }

        internal override void OnRemoved(AFElement item)
        {
            item.Detach(owner);
        }
    }

    /// <summary>A template for elements (or event frames).</summary>
    public class AFElementTemplate : AFObject
    {
        public AFElementTemplate(string name)
            : base(name)
        {
            AttributeTemplates = new AFAttributeTemplates(this, null);
            Categories = new AFCategories(null);
        }

        public AFAttributeTemplates AttributeTemplates { get; }

        public AFCategories Categories { get; }

        public AFElementTemplate BaseTemplate { get; set; }

        public Type InstanceType { get; set; } = typeof(AFElement);

        public bool AllowElementToExtend { get; set; } = true;

        public string NamingPattern { get; set; }

        public string DefaultAttributeName { get; set; }

        public IDictionary<string, object> ExtendedProperties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string CategoriesString => string.Join(";", Categories.Select(c => c.Name));

        internal bool DerivesFrom(AFElementTemplate other)
        {
            for (var t = this; t != null; t = t.BaseTemplate)
            {
                if (t == other)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The attribute templates of this template and its bases, nearest first.</summary>
        internal IEnumerable<AFAttributeTemplate> AllAttributeTemplates()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var t = this; t != null; t = t.BaseTemplate)
            {
                foreach (var at in t.AttributeTemplates)
                {
                    if (seen.Add(at.Name))
                    {
                        yield return at;
                    }
                }
            }
        }

        /// <summary>Adds the template's attributes and categories to an element that lacks them.</summary>
        internal void Apply(AFBaseElement target)
        {
            foreach (var at in AllAttributeTemplates())
            {
                at.CreateIn(target.Attributes);
            }

            for (var t = this; t != null; t = t.BaseTemplate)
            {
                foreach (var category in t.Categories)
                {
                    if (!target.Categories.Contains(category.Name))
                    {
                        target.Categories.Add(category);
                    }
                }
            }
        }

        public static AFNamedCollectionList<AFElementTemplate> FindElementTemplates(AFDatabase database, string query, AFSearchField searchField, AFSortField sortField, AFSortOrder sortOrder, int maxCount)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            return Finder.Sort(database.ElementTemplates.Where(t => Finder.Matches(t, query, searchField)), sortField, sortOrder, maxCount);
        }
    }

    public class AFElementTemplates : AFCollection<AFElementTemplate>
    {
        private readonly AFDatabase database;

        internal AFElementTemplates(AFDatabase database)
        {
            this.database = database;
        }

        public AFElementTemplate Add(string name)
        {
            lock (InMemoryServer.Lock)
            {
                if (this[name] != null)
                {
                    throw new InvalidOperationException("An element template named '" + name + "' already exists.");
                }

                var template = new AFElementTemplate(name);
                Add(template);
                return template;
            }
        }

        internal override void OnAdding(AFElementTemplate item)
        {
            item.Database = database;
        }
    }

    /// <summary>The configuration of an attribute's data source (for example a PI point path).</summary>
    public class AFDataReference
    {
        private readonly AFAttribute attribute;
        private string configString = string.Empty;

        internal AFDataReference(AFAttribute attribute, AFPlugIn plugIn)
        {
            this.attribute = attribute;
            PlugIn = plugIn;
        }

        public AFPlugIn PlugIn { get; }

        public string Name => PlugIn?.Name ?? string.Empty;

        public AFAttribute Attribute => attribute;

        /// <summary>For "PI Point": \\server\tag, optionally followed by ;UOM=abbreviation.</summary>
        public string ConfigString
        {
            get { return configString; }
            set
            {
                lock (InMemoryServer.Lock)
                {
                    configString = value ?? string.Empty;
                    UOM = ReadUom() ?? UOM;
                }
            }
        }

        public UOM UOM { get; set; }

        public bool IsPIPoint => string.Equals(Name, "PI Point", StringComparison.OrdinalIgnoreCase);

        /// <summary>The PI point the config string names, or null if it does not exist.</summary>
        public PIPoint PIPoint
        {
            get
            {
                if (!IsPIPoint)
                {
                    return null;
                }

                var path = configString.Split(';')[0].Trim();
                string server = null, tag = path;
                if (path.StartsWith("\\\\"))
                {
                    var rest = path.Substring(2);
                    var slash = rest.IndexOf('\\');
                    if (slash < 0)
                    {
                        return null;
                    }

                    server = rest.Substring(0, slash);
                    tag = rest.Substring(slash + 1);
                }

                if (string.IsNullOrEmpty(tag))
                {
                    return null;
                }

                var piServer = InMemoryServer.GetServer(server);
                return PIPoint.TryFindPIPoint(piServer, tag, out var point) ? point : null;
            }
        }

        private UOM ReadUom()
        {
            foreach (var part in configString.Split(';'))
            {
                var p = part.Trim();
                if (p.StartsWith("UOM=", StringComparison.OrdinalIgnoreCase))
                {
                    var abbreviation = p.Substring(4);
                    return attribute?.PISystem?.UOMDatabase.UOMs[abbreviation];
                }
            }

            return null;
        }
    }

    /// <summary>An attribute of an element, an event frame or another attribute.</summary>
    public class AFAttribute : AFObject
    {
        private readonly ValueStore ownStore = new ValueStore();
        private AFPlugIn plugIn;
        private AFDataReference dataReference;

        internal AFAttribute(string name, AFBaseElement element, AFAttribute parent)
            : base(name)
        {
            Element = element;
            Parent = parent;
            Attributes = new AFAttributes(element, this);
            Categories = new AFCategories(null);
        }

        /// <summary>A stand-alone attribute that reads the given PI point (PI Point data reference).</summary>
        public AFAttribute(PIPoint point)
            : this(point.Name, null, null)
        {
            DataReferencePlugIn = new AFPlugIn("PI Point");
            DataReference.ConfigString = "\\\\" + point.Server.Name + "\\" + point.Name;
        }

        public AFBaseElement Element { get; }

        public AFAttribute Parent { get; }

        public AFAttributes Attributes { get; }

        public AFCategories Categories { get; }

        public string CategoriesString => string.Join(";", Categories.Select(c => c.Name));

        public AFAttributeTemplate Template { get; internal set; }

        public override AFDatabase Database => Element?.Database;

        internal override AFObject PathParent => (AFObject)Parent ?? Element;

        internal override string PathSeparator => "|";

        public Type Type { get; set; } = typeof(object);

        public object TypeQualifier { get; set; }

        public UOM DefaultUOM { get; set; }

        public bool IsHidden { get; set; }

        public bool IsConfigurationItem { get; set; }

        public AFData Data => new AFData(this);

        public AFPlugIn DataReferencePlugIn
        {
            get { return plugIn; }
            set
            {
                lock (InMemoryServer.Lock)
                {
                    plugIn = value;
                    dataReference = value == null ? null : new AFDataReference(this, value);
                }
            }
        }

        public AFDataReference DataReference => dataReference;

        /// <summary>Sets the data reference plug-in by name ("PI Point", "Formula"...) and its config string.</summary>
        public void SetDataReferenceType(string plugInName, string configString)
        {
            lock (InMemoryServer.Lock)
            {
                var plugIn = PISystem?.DataReferencePlugIns.FirstOrDefault(p => string.Equals(p.Name, plugInName, StringComparison.OrdinalIgnoreCase));
                if (plugIn == null)
                {
                    throw new ArgumentException("Unknown data reference '" + plugInName + "'.", nameof(plugInName));
                }

                if (DataReferencePlugIn != plugIn)
                {
                    DataReferencePlugIn = plugIn;
                }

                DataReference.ConfigString = configString;
            }
        }

        /// <summary>The data reference's config string, or empty when there is none.</summary>
        public string ConfigString
        {
            get { return dataReference?.ConfigString ?? string.Empty; }
            set
            {
                if (dataReference != null)
                {
                    dataReference.ConfigString = value;
                }
            }
        }

        /// <summary>The unit values come in: the data reference's, else the default unit.</summary>
        public UOM SourceUOM => dataReference?.UOM ?? DefaultUOM;

        /// <summary>The PI point behind the attribute, when its data reference names an existing one.</summary>
        public PIPoint PIPoint => dataReference?.PIPoint;

        internal bool HasTimeSeries => dataReference != null;

        /// <summary>Where the attribute's values live: its PI point's archive, or its own list.</summary>
        internal ValueStore DataStore => PIPoint?.Store ?? ownStore;

        internal static AFAttribute Resolve(AFObject owner, string attributePath)
        {
            var names = attributePath.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            AFAttribute current = null;
            foreach (var name in names)
            {
                if (current == null)
                {
                    current = (owner as AFBaseElement)?.Attributes[name];
                }
                else
                {
                    current = current.Attributes[name];
                }

                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>Finds "Attr|Sub" relative to an element (or from a full path when relativeTo is null).</summary>
        public static AFAttribute FindAttribute(string path, AFObject relativeTo)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            lock (InMemoryServer.Lock)
            {
                if (path.StartsWith("\\\\") || relativeTo == null)
                {
                    return AFObject.FindObject(path) as AFAttribute;
                }

                var trimmed = path.TrimStart('|');
                var bar = trimmed.IndexOf('|');
                if (path.Contains("\\"))
                {
                    return AFObject.FindObject(path, relativeTo) as AFAttribute;
                }

                if (relativeTo is AFAttribute attribute)
                {
                    return Resolve(null, trimmed) ?? ResolveFrom(attribute, trimmed);
                }

                return Resolve(relativeTo, trimmed);
            }
        }

        private static AFAttribute ResolveFrom(AFAttribute start, string path)
        {
            var current = start;
            foreach (var name in path.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = current?.Attributes[name];
            }

            return current;
        }

        private object DefaultValue()
        {
            if (Template?.DefaultValue != null)
            {
                return Template.DefaultValue;
            }

            if (Type == typeof(string))
            {
                return string.Empty;
            }

            return Type != null && Type.IsValueType ? Activator.CreateInstance(Type) : null;
        }

        /// <summary>The current value (the newest one written).</summary>
        public AFValue GetValue()
        {
            return GetValue(null);
        }

        public AFValue GetValue(UOM desiredUOM)
        {
            lock (InMemoryServer.Lock)
            {
                var value = DataStore.Snapshot();
                if (value == null)
                {
                    value = HasTimeSeries && PIPoint != null ? AFValue.NoData(AFTime.Now) : new AFValue(DefaultValue(), AFTime.Now);
                    if (HasTimeSeries && PIPoint == null && dataReference.IsPIPoint)
                    {
                        value = new AFValue(new AFEnumerationValue("Pt Created", 247), AFTime.Now) { Status = AFValueStatus.Bad };
                    }
                }

                return DataAccess.Tag(value, this, PIPoint, desiredUOM);
            }
        }

        /// <summary>
        /// The value at a time: interpolated from the PI point (or stored history) for an attribute
        /// with a data reference; the current value for a plain configuration attribute.
        /// </summary>
        public AFValue GetValue(AFTime time)
        {
            return GetValue(time, null);
        }

        public AFValue GetValue(AFTime time, UOM desiredUOM)
        {
            lock (InMemoryServer.Lock)
            {
                if (!HasTimeSeries)
                {
                    return GetValue(desiredUOM);
                }

                var value = PIPoint != null && PIPoint.Step ? DataStore.Recorded(time, AFRetrievalMode.AtOrBefore) ?? AFValue.NoData(time) : DataStore.Interpolate(time);
                value.Timestamp = time;
                return DataAccess.Tag(value, this, PIPoint, desiredUOM);
            }
        }

        public void SetValue(AFValue value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            lock (InMemoryServer.Lock)
            {
                var stored = value.Copy();
                stored.Attribute = this;
                if (stored.UOM != null && DefaultUOM != null && stored.UOM != DefaultUOM && ValueStore.TryNumber(stored.Value, out var n) && !(stored.Value is AFEnumerationValue))
                {
                    stored.Value = DefaultUOM.Convert(n, stored.UOM);
                    stored.UOM = DefaultUOM;
                }

                if (!HasTimeSeries)
                {
                    // A configuration value has no history: the new value replaces the old.
                    ownStore.RemoveRange(AFTime.MinValue, AFTime.MaxValue);
                    if (stored.Timestamp < AFTime.Now)
                    {
                        stored.Timestamp = AFTime.Now;
                    }
                }

                DataStore.Write(stored, AFUpdateOption.Replace);
                IsDirty = true;
                if (Element != null)
                {
                    Element.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Sets a value given as an object; the second argument is its unit (a UOM) or, when it is
        /// an AFValue, the value being replaced, which needs no action here.
        /// </summary>
        public void SetValue(object value, object uomOrOldValue)
        {
            var uom = uomOrOldValue as UOM;
            var afValue = value as AFValue;
            if (afValue == null)
            {
                afValue = new AFValue(value, uom);
            }
            else if (uom != null)
            {
                afValue = afValue.Copy();
                afValue.UOM = uom;
            }

            SetValue(afValue);
        }
    }

    /// <summary>Attributes of an element, event frame or attribute.</summary>
    public class AFAttributes : AFCollection<AFAttribute>
    {
        private readonly AFBaseElement element;
        private readonly AFAttribute parent;

        internal AFAttributes(AFBaseElement element, AFAttribute parent)
        {
            this.element = element;
            this.parent = parent;
        }

        /// <summary>Finds by name, or by a relative path "A|B" (a leading "|" is allowed).</summary>
        public new AFAttribute this[string name] => FindByPath(name, a => a.Attributes);

        public new bool Contains(string name) => this[name] != null;

        public AFAttribute Add(string name)
        {
            lock (InMemoryServer.Lock)
            {
                if (base[name] != null)
                {
                    throw new InvalidOperationException("An attribute named '" + name + "' already exists.");
                }

                var attribute = new AFAttribute(name, element, parent);
                Add(attribute);
                return attribute;
            }
        }

        internal AFAttribute AddFromTemplate(AFAttributeTemplate template)
        {
            var attribute = new AFAttribute(template.Name, element, parent) { Template = template };
            template.CopyTo(attribute);
            Add(attribute);
            return attribute;
        }
    }

    /// <summary>A template for an attribute: its name, type, unit, data reference and children.</summary>
    public class AFAttributeTemplate : AFObject
    {
        internal AFAttributeTemplate(string name, AFElementTemplate elementTemplate, AFAttributeTemplate parent)
            : base(name)
        {
            ElementTemplate = elementTemplate;
            Parent = parent;
            AttributeTemplates = new AFAttributeTemplates(elementTemplate, this);
            Categories = new AFCategories(null);
        }

        public AFElementTemplate ElementTemplate { get; }

        public AFAttributeTemplate Parent { get; }

        public AFAttributeTemplates AttributeTemplates { get; }

        public AFCategories Categories { get; }

        public override AFDatabase Database => ElementTemplate?.Database;

        internal override AFObject PathParent => (AFObject)Parent ?? ElementTemplate;

        internal override string PathSeparator => "|";

        public Type Type { get; set; } = typeof(object);

        public object TypeQualifier { get; set; }

        public UOM DefaultUOM { get; set; }

        public object DefaultValue { get; set; }

        public bool IsHidden { get; set; }

        public bool IsConfigurationItem { get; set; }

        public AFPlugIn DataReferencePlugIn { get; set; }

        public string ConfigString { get; set; } = string.Empty;

        internal void CopyTo(AFAttribute attribute)
        {
            attribute.Type = Type;
            attribute.TypeQualifier = TypeQualifier;
            attribute.DefaultUOM = DefaultUOM;
            attribute.IsHidden = IsHidden;
            attribute.IsConfigurationItem = IsConfigurationItem;
            attribute.Description = Description;
            foreach (var category in Categories)
            {
                attribute.Categories.Add(category);
            }

            if (DataReferencePlugIn != null)
            {
                attribute.DataReferencePlugIn = DataReferencePlugIn;
                attribute.DataReference.ConfigString = ConfigString;
            }
        }

        /// <summary>Creates this attribute (and its children) in a collection that lacks it.</summary>
        internal void CreateIn(AFAttributes attributes)
        {
            var attribute = attributes[Name];
            if (attribute == null)
            {
                attribute = attributes.AddFromTemplate(this);
            }

            foreach (var child in AttributeTemplates)
            {
                child.CreateIn(attribute.Attributes);
            }
        }
    }

    public class AFAttributeTemplates : AFCollection<AFAttributeTemplate>
    {
        private readonly AFElementTemplate elementTemplate;
        private readonly AFAttributeTemplate parent;

        internal AFAttributeTemplates(AFElementTemplate elementTemplate, AFAttributeTemplate parent)
        {
            this.elementTemplate = elementTemplate;
            this.parent = parent;
        }

        /// <summary>Finds by name, or by a relative path "A|B" (a leading "|" is allowed).</summary>
        public new AFAttributeTemplate this[string name] => FindByPath(name, a => a.AttributeTemplates);

        public new bool Contains(string name) => this[name] != null;

        public AFAttributeTemplate Add(string name)
        {
            lock (InMemoryServer.Lock)
            {
                if (base[name] != null)
                {
                    throw new InvalidOperationException("An attribute template named '" + name + "' already exists.");
                }

                var template = new AFAttributeTemplate(name, elementTemplate, parent);
                Add(template);
                return template;
            }
        }
    }

    /// <summary>A table kept in the database, holding a DataTable.</summary>
    public class AFTable : AFObject
    {
        public AFTable(string name)
            : base(name)
        {
            Categories = new AFCategories(null);
        }

        public DataTable Table { get; set; } = new DataTable();

        public AFCategories Categories { get; }
    }

    public class AFTables : AFCollection<AFTable>
    {
        private readonly AFDatabase database;

        internal AFTables(AFDatabase database)
        {
            this.database = database;
        }

        public AFTable Add(string name)
        {
            lock (InMemoryServer.Lock)
            {
                var table = new AFTable(name);
                Add(table);
                return table;
            }
        }

        internal override void OnAdding(AFTable item)
        {
            item.Database = database;
        }
    }

    /// <summary>A file stored as an attribute value; the content lives in memory.</summary>
    [Serializable]
    public class AFFile
    {
        private byte[] content = new byte[0];

        public AFFile(AFAttribute owner)
        {
            Owner = owner;
        }

        internal AFAttribute Owner { get; }

        public string Name { get; private set; } = string.Empty;

        /// <summary>Stores the whole stream (from its start when it can seek) under a file name.</summary>
        public void Upload(string fileName, Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                content = memory.ToArray();
            }

            Name = fileName ?? string.Empty;
        }

        /// <summary>The stored content.</summary>
        public Stream Download()
        {
            return new MemoryStream(content, false);
        }

        public void Delete()
        {
            content = new byte[0];
        }

        public override string ToString() => Name;
    }
}
