// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SubSonic.Core.Collections;
using SubSonic.SqlGeneration.Schema;

namespace SubSonic
{
    /// <summary>
    /// How one record type maps to columns. A column is a public instance property with a public
    /// getter and setter, not marked <see cref="SubSonicIgnoreAttribute"/>, whose type is a plain
    /// value (number, bool, char, string, enum, Guid, DateTime, DateTimeOffset, TimeSpan, byte
    /// array, or a nullable of one of these) or a list or array of plain values. Properties of
    /// other types (references to other records, objects) are not columns and are not stored.
    /// The key column is the property named Id.
    /// </summary>
    internal sealed class RecordMap
    {
        private static readonly ConcurrentDictionary<Type, RecordMap> Maps = new ConcurrentDictionary<Type, RecordMap>();

        private RecordMap(Type type)
        {
            Type = type;
            // A property hidden with 'new' appears once per declaring type; the most derived wins.
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name)
                .Select(g => g.OrderByDescending(p => Depth(p.DeclaringType)).First());

            var columns = new List<Column>();
            foreach (var property in properties)
            {
                if (property.GetGetMethod(false) == null || property.GetSetMethod(false) == null)
                {
                    continue;
                }
                if (Attribute.IsDefined(property, typeof(SubSonicIgnoreAttribute), true))
                {
                    continue;
                }
                var column = Column.For(property);
                if (column != null)
                {
                    columns.Add(column);
                }
            }
            Columns = columns;
            Key = columns.FirstOrDefault(c => c.Name == "Id")
                ?? columns.FirstOrDefault(c => string.Equals(c.Name, "Id", StringComparison.OrdinalIgnoreCase));
        }

        public Type Type { get; }

        public IReadOnlyList<Column> Columns { get; }

        /// <summary>Null when the type has no Id column.</summary>
        public Column Key { get; }

        /// <summary>Table name as the SQL text shows it.</summary>
        public string TableName => Type.Name;

        /// <summary>Name under which the store keeps the type's rows.</summary>
        public string StoreName => Type.FullName;

        public static RecordMap For(Type type)
        {
            return Maps.GetOrAdd(type, t => new RecordMap(t));
        }

        /// <summary>Reads the item's columns into a new row.</summary>
        public Row ToRow(object item)
        {
            var values = new Dictionary<string, object>(Columns.Count);
            foreach (var column in Columns)
            {
                values[column.Name] = column.Read(item);
            }
            return new Row(values, Key == null ? null : NormalizeKey(values[Key.Name]));
        }

        /// <summary>Makes a new record from a row; columns the row lacks keep their defaults.</summary>
        public object FromRow(Row row)
        {
            var item = Activator.CreateInstance(Type);
            foreach (var column in Columns)
            {
                if (row.Values.TryGetValue(column.Name, out var value))
                {
                    column.Write(item, value);
                }
            }
            return item;
        }

        /// <summary>The item's key as the store compares it.</summary>
        public object KeyOf(object item)
        {
            if (Key == null)
            {
                throw new InvalidOperationException($"{Type.FullName} has no Id property to use as its key.");
            }
            return NormalizeKey(Key.Read(item));
        }

        /// <summary>
        /// Gives an item whose key is empty a new one: a new Guid for a Guid key, one more than
        /// the largest key in the table for a whole-number key. Other keys are left alone.
        /// </summary>
        public void AssignKeyIfEmpty(object item, RowTable table)
        {
            if (Key == null)
            {
                return;
            }
            var keyType = Key.ValueType;
            var current = Key.Property.GetValue(item, null);
            if (keyType == typeof(Guid))
            {
                if (current == null || (Guid)current == Guid.Empty)
                {
                    Key.Property.SetValue(item, Guid.NewGuid(), null);
                }
            }
            else if (IsWholeNumber(keyType) && !keyType.IsEnum)
            {
                if (current == null || Convert.ToDecimal(current, CultureInfo.InvariantCulture) == 0)
                {
                    long next = 1;
                    if (table != null)
                    {
                        foreach (var row in table.Snapshot())
                        {
                            if (row.Key is long key && key >= next)
                            {
                                next = key + 1;
                            }
                        }
                    }
                    Key.Property.SetValue(item, Convert.ChangeType(next, keyType, CultureInfo.InvariantCulture), null);
                }
            }
        }

        /// <summary>
        /// Keys compare by value: whole numbers as long, a typed id wrapping a Guid (a public Guid
        /// property named RawGuid) as that Guid, anything else as it is.
        /// </summary>
        public static object NormalizeKey(object key)
        {
            if (key == null || key is Guid || key is string)
            {
                return key;
            }
            var type = key.GetType();
            if (IsWholeNumber(type))
            {
                return key is ulong big && big > long.MaxValue ? big : Convert.ToInt64(key, CultureInfo.InvariantCulture);
            }
            var raw = type.GetProperty("RawGuid", BindingFlags.Public | BindingFlags.Instance);
            if (raw != null && raw.PropertyType == typeof(Guid) && raw.GetIndexParameters().Length == 0)
            {
                return raw.GetValue(key, null);
            }
            return key;
        }

        private static bool IsWholeNumber(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                return true;
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        private static int Depth(Type type)
        {
            var depth = 0;
            for (var t = type; t != null; t = t.BaseType)
            {
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// Whether values of <paramref name="type"/> are stored as they are. Enums are stored as
        /// their underlying number.
        /// </summary>
        public static bool IsPlain(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum || type == typeof(string) || type == typeof(byte[]) || type == typeof(decimal)
                || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan))
            {
                return true;
            }
            return type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr);
        }

        /// <summary>
        /// One column: a property and how its value is stored.
        /// </summary>
        internal sealed class Column
        {
            private Column(PropertyInfo property, Type elementType)
            {
                Property = property;
                ElementType = elementType;
            }

            public PropertyInfo Property { get; }

            public string Name => Property.Name;

            /// <summary>The property type without Nullable.</summary>
            public Type ValueType => Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;

            /// <summary>The element type of a list column; null for a plain column.</summary>
            public Type ElementType { get; }

            public static Column For(PropertyInfo property)
            {
                var type = property.PropertyType;
                if (IsPlain(type))
                {
                    return new Column(property, null);
                }
                var element = ListElementType(type);
                return element != null ? new Column(property, element) : null;
            }

            /// <summary>
            /// The element type of an array or list of plain values that can be made again on
            /// loading, or null.
            /// </summary>
            private static Type ListElementType(Type type)
            {
                if (type.IsArray)
                {
                    var arrayElement = type.GetElementType();
                    return type.GetArrayRank() == 1 && IsPlain(arrayElement) ? arrayElement : null;
                }
                var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                    ? type
                    : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
                if (enumerable == null)
                {
                    return null;
                }
                var element = enumerable.GetGenericArguments()[0];
                if (!IsPlain(element))
                {
                    return null;
                }
                if (type.IsAssignableFrom(typeof(List<>).MakeGenericType(element)))
                {
                    return element;
                }
                var collection = typeof(ICollection<>).MakeGenericType(element);
                return !type.IsAbstract && collection.IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null
                    ? element
                    : null;
            }

            /// <summary>The item's value in stored form.</summary>
            public object Read(object item)
            {
                var value = Property.GetValue(item, null);
                if (value == null)
                {
                    return null;
                }
                if (ElementType == null)
                {
                    return ToStored(value);
                }
                return ((IEnumerable)value).Cast<object>().Select(ToStored).ToArray();
            }

            /// <summary>Sets the property from a stored value.</summary>
            public void Write(object item, object stored)
            {
                object value;
                if (ElementType == null)
                {
                    if (!TryFromStored(stored, Property.PropertyType, out value))
                    {
                        return;
                    }
                }
                else
                {
                    if (stored == null)
                    {
                        value = null;
                    }
                    else if (stored is object[] items)
                    {
                        value = MakeList(items);
                    }
                    else
                    {
                        return;
                    }
                }
                Property.SetValue(item, value, null);
            }

            private object MakeList(object[] items)
            {
                var type = Property.PropertyType;
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(ElementType, items.Length);
                    for (var i = 0; i < items.Length; i++)
                    {
                        array.SetValue(TryFromStored(items[i], ElementType, out var element) ? element : Default(ElementType), i);
                    }
                    return array;
                }
                var listType = typeof(List<>).MakeGenericType(ElementType);
                var list = Activator.CreateInstance(type.IsAssignableFrom(listType) ? listType : type);
                var add = typeof(ICollection<>).MakeGenericType(ElementType).GetMethod("Add");
                foreach (var stored in items)
                {
                    var element = TryFromStored(stored, ElementType, out var converted) ? converted : Default(ElementType);
                    add.Invoke(list, new[] { element });
                }
                return list;
            }

            private static object Default(Type type)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            private static object ToStored(object value)
            {
                if (value == null)
                {
                    return null;
                }
                var type = value.GetType();
                if (type.IsEnum)
                {
                    return Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture);
                }
                if (value is byte[] bytes)
                {
                    return bytes.Clone();
                }
                return value;
            }

            private static bool TryFromStored(object stored, Type target, out object value)
            {
                value = null;
                var underlying = Nullable.GetUnderlyingType(target);
                if (stored == null)
                {
                    // A null cannot go into a plain value type: the default stays.
                    return !target.IsValueType || underlying != null;
                }
                var type = underlying ?? target;
                try
                {
                    if (type.IsInstanceOfType(stored))
                    {
                        value = stored is byte[] bytes ? bytes.Clone() : stored;
                    }
                    else if (type.IsEnum)
                    {
                        value = Enum.ToObject(type, Convert.ChangeType(stored, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
                    }
                    else if (stored is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                    {
                        value = Convert.ChangeType(stored, type, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        return false;
                    }
                    return true;
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    return false;
                }
            }
        }
    }
}
