// Stand-in for the PI AF SDK search namespace (OSIsoft.AF.Search): token-based element and event
// frame searches over the in-memory database. Only the members this project calls.
// Written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.Time;

namespace OSIsoft.AF.Search
{
    public enum AFSearchOperator
    {
        Equal = 0,
        NotEqual = 1,
        LessThan = 2,
        LessThanOrEqual = 3,
        GreaterThan = 4,
        GreaterThanOrEqual = 5,
        In = 6,
    }

    public enum AFSearchFilter
    {
        Name = 0,
        Description = 1,
        Category = 2,
        Template = 3,
        ElementTemplate = 4,
        TemplateName = 5,
        Root = 6,
        StartTime = 7,
        EndTime = 8,
        SortField = 9,
        SortBy = 10,
        SortOrder = 11,
        Order = 12,
        ID = 13,
    }

    public enum AFSearchValueType
    {
        Default = 0,
        String = 1,
        Numeric = 2,
        Guid = 3,
        EnumerationSet = 4,
    }

    /// <summary>One condition of a search.</summary>
    public abstract class AFSearchTokenBase
    {
        public AFSearchOperator Operator { get; protected set; }
    }

    /// <summary>A condition on a property (name, template, category, root, times) or a sort option.</summary>
    public class AFSearchFilterToken : AFSearchTokenBase
    {
        public AFSearchFilterToken(AFSearchFilter filter, string value)
            : this(filter, value, AFSearchOperator.Equal)
        {
        }

        public AFSearchFilterToken(AFSearchFilter filter, string value, AFSearchOperator searchOperator)
        {
            Filter = filter;
            Value = value ?? string.Empty;
            Operator = searchOperator;
        }

        public AFSearchFilter Filter { get; }

        public string Value { get; }
    }

    /// <summary>A condition on an attribute value: path "|Attribute", one value or a list (In).</summary>
    public class AFSearchValueToken : AFSearchTokenBase
    {
        public AFSearchValueToken(string attributePath, string[] values, AFSearchValueType valueType = AFSearchValueType.Default)
        {
            AttributePath = attributePath;
            Values = values ?? new string[0];
            Operator = AFSearchOperator.In;
            ValueType = valueType;
        }

        public string AttributePath { get; }

        public string[] Values { get; }

        public AFSearchValueType ValueType { get; }

        internal bool Matches(AFBaseElement item)
        {
            var attribute = item.Attributes[AttributePath.TrimStart('|')];
            if (attribute == null)
            {
                return false;
            }

            var value = attribute.GetValue();
            if (value == null || value.Value == null)
            {
                return false;
            }

            var text = value.Value is AFEnumerationValue e ? e.Name : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            Func<string, int> compare = wanted =>
            {
                if (ValueType == AFSearchValueType.Numeric || (ValueType == AFSearchValueType.Default && !(value.Value is string)))
                {
                    if (ValueStore.TryNumber(value.Value, out var a) && double.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                    {
                        return a.CompareTo(b);
                    }
                }

                if (ValueType == AFSearchValueType.Guid && Guid.TryParse(text, out var g1) && Guid.TryParse(wanted, out var g2))
                {
                    return g1 == g2 ? 0 : 1;
                }

                if (value.Value is AFEnumerationValue ev && int.TryParse(wanted, out var n) && ev.Value == n)
                {
                    return 0;
                }

                return InMemoryServer.Like(text, wanted) ? 0 : string.Compare(text, wanted, StringComparison.OrdinalIgnoreCase);
            };

            switch (Operator)
            {
                case AFSearchOperator.In:
                case AFSearchOperator.Equal:
                    return Values.Any(v => compare(v) == 0);
                case AFSearchOperator.NotEqual:
                    return Values.All(v => compare(v) != 0);
                case AFSearchOperator.LessThan:
                    return compare(Values[0]) < 0;
                case AFSearchOperator.LessThanOrEqual:
                    return compare(Values[0]) <= 0;
                case AFSearchOperator.GreaterThan:
                    return compare(Values[0]) > 0;
                default:
                    return compare(Values[0]) >= 0;
            }
        }
    }

    /// <summary>
    /// A search over elements or event frames of one database. Tokens are ANDed; Name, Category and
    /// Template take '*'/'?' wildcards (an empty value matches all); Template/ElementTemplate match
    /// the template's name or derived templates, TemplateName the template name or path; Root is an
    /// element path (empty = whole database); StartTime/EndTime compare times with the token's
    /// operator; SortField/SortBy and SortOrder/Order set the order.
    /// </summary>
    public abstract class AFSearch<T> : IDisposable where T : AFBaseElement
    {
        private readonly List<AFSearchTokenBase> tokens;

        protected AFSearch(AFDatabase database, string name, IList<AFSearchTokenBase> tokens)
        {
            Database = database ?? throw new ArgumentNullException(nameof(database));
            Name = name;
            this.tokens = tokens?.ToList() ?? new List<AFSearchTokenBase>();
        }

        public AFDatabase Database { get; }

        public string Name { get; }

        public TimeSpan CacheTimeout { get; set; }

        internal abstract IEnumerable<T> Candidates(AFElement root);

        private string FilterValue(params AFSearchFilter[] filters)
        {
            return tokens.OfType<AFSearchFilterToken>().Where(t => filters.Contains(t.Filter)).Select(t => t.Value).FirstOrDefault();
        }

        private List<T> Run()
        {
            lock (InMemoryServer.Lock)
            {
                AFElement root = null;
                var rootPath = FilterValue(AFSearchFilter.Root);
                if (!string.IsNullOrEmpty(rootPath))
                {
                    root = AFObject.FindObject(rootPath, Database) as AFElement;
                    if (root == null)
                    {
                        return new List<T>();
                    }
                }

                var items = Candidates(root).Where(i => !i.IsDeleted).Distinct().Where(i => tokens.All(t => Matches(i, t)));
                var sortText = FilterValue(AFSearchFilter.SortField, AFSearchFilter.SortBy);
                var orderText = FilterValue(AFSearchFilter.SortOrder, AFSearchFilter.Order);
                AFSortField sortField;
                if (!Enum.TryParse(sortText ?? string.Empty, true, out sortField))
                {
                    sortField = AFSortField.Name;
                }

                AFSortOrder sortOrder;
                if (!Enum.TryParse(orderText ?? string.Empty, true, out sortOrder))
                {
                    sortOrder = AFSortOrder.Ascending;
                }

                return Finder.Sort(items, sortField, sortOrder, 0).ToList();
            }
        }

        private static bool Matches(T item, AFSearchTokenBase token)
        {
            if (token is AFSearchValueToken valueToken)
            {
                return valueToken.Matches(item);
            }

            var filter = token as AFSearchFilterToken;
            if (filter == null)
            {
                return true;
            }

            bool result;
            switch (filter.Filter)
            {
                case AFSearchFilter.Name:
                    result = InMemoryServer.Like(item.Name, filter.Value);
                    break;
                case AFSearchFilter.Description:
                    result = InMemoryServer.Like(item.Description, filter.Value);
                    break;
                case AFSearchFilter.Category:
                    result = string.IsNullOrEmpty(filter.Value) || item.Categories.Any(c => InMemoryServer.Like(c.Name, filter.Value));
                    break;
                case AFSearchFilter.Template:
                case AFSearchFilter.ElementTemplate:
                case AFSearchFilter.TemplateName:
                    result = string.IsNullOrEmpty(filter.Value) || TemplateMatches(item.Template, filter.Value);
                    break;
                case AFSearchFilter.ID:
                    result = Guid.TryParse(filter.Value, out var id) && item.ID == id;
                    break;
                case AFSearchFilter.StartTime:
                case AFSearchFilter.EndTime:
                    var frame = item as AFEventFrame;
                    if (frame == null)
                    {
                        return true;
                    }

                    var when = filter.Filter == AFSearchFilter.StartTime ? frame.StartTime : frame.EndTime;
                    if (when.IsEmpty)
                    {
                        when = AFTime.MaxValue;
                    }

                    AFTime limit;
                    if (!AFTime.TryParse(filter.Value, out limit))
                    {
                        return true;
                    }

                    switch (filter.Operator)
                    {
                        case AFSearchOperator.LessThan: return when < limit;
                        case AFSearchOperator.LessThanOrEqual: return when <= limit;
                        case AFSearchOperator.GreaterThan: return when > limit;
                        case AFSearchOperator.GreaterThanOrEqual: return when >= limit;
                        case AFSearchOperator.NotEqual: return when != limit;
                        default: return when == limit;
                    }

                default:
                    // Root and the sort options are not conditions on the item.
                    return true;
            }

            return filter.Operator == AFSearchOperator.NotEqual ? !result : result;
        }

        private static bool TemplateMatches(AFElementTemplate template, string wanted)
        {
            for (var t = template; t != null; t = t.BaseTemplate)
            {
                if (InMemoryServer.Like(t.Name, wanted) || string.Equals(t.GetPath(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public int GetTotalCount()
        {
            return Run().Count;
        }

        public IEnumerable<T> FindObjects(int startIndex = 0, bool fullLoad = false, int pageSize = 0)
        {
            return Run().Skip(Math.Max(0, startIndex)).ToList();
        }

        public void Dispose()
        {
        }
    }

    public class AFElementSearch : AFSearch<AFElement>
    {
        public AFElementSearch(AFDatabase database, string name, IList<AFSearchTokenBase> tokens)
            : base(database, name, tokens)
        {
        }

        internal override IEnumerable<AFElement> Candidates(AFElement root)
        {
            return InMemoryServer.WalkElements(root == null ? Database.Elements : root.Elements);
        }
    }

    public class AFEventFrameSearch : AFSearch<AFEventFrame>
    {
        public AFEventFrameSearch(AFDatabase database, string name, IList<AFSearchTokenBase> tokens)
            : base(database, name, tokens)
        {
        }

        internal override IEnumerable<AFEventFrame> Candidates(AFElement root)
        {
            var frames = Database.EventFrames.ToList();
            return root == null ? frames : frames.Where(f => f.ReferencedElements.Contains(root)).ToList();
        }
    }
}
