using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Helpers over records and lists of records: copies, property comparison, asset ids and
    /// length-prefixed streams.
    /// </summary>
    public static class RecordExtensions
    {
        #region Fields

        /// <summary>
        /// Properties of the record plumbing, never compared or printed as record values.
        /// </summary>
        public static readonly IList<string> IgnoreProperties = new List<string>
        {
            "Store",
            "UseActiveRecord",
            "Engine",
            "Meta",
            "Item",
        };

        #endregion Fields

        #region Copies

        /// <summary>
        /// A copy of every record, in order; deep copies share nothing with the originals (the
        /// whole graph is serialized), otherwise each record is copied by Record.Clone.
        /// </summary>
        public static List<T> Clone<T>(this IEnumerable<T> records, bool deep = false) where T : Record
        {
            return records.Select(r => r == null ? null : deep ? r.CloneNet() : r.Clone<T>()).ToList();
        }

        /// <summary>
        /// A copy of the record by Record.Clone, typed as the record is.
        /// </summary>
        public static T Clone<T>(this T record) where T : Record
        {
            return record.Clone<T>();
        }

        /// <summary>
        /// The records together with the records that make each of them up (Record.GetItems).
        /// </summary>
        public static IEnumerable<Record> GetComponents(this IEnumerable<Record> records)
        {
            return records.Where(r => r != null).SelectMany(r => r.GetItems()).Distinct();
        }

        /// <summary>
        /// The first record of exactly the given type; null when there is none.
        /// </summary>
        public static Record FindMatchOfType(this IEnumerable<Record> records, Type type)
        {
            return records.FirstOrDefault(r => r != null && r.GetType() == type);
        }

        #endregion Copies

        #region Comparison

        /// <summary>
        /// True when both are the same record: the same type and Id.
        /// </summary>
        public static bool AreSame(this Record record, Record other)
        {
            return other != null && record.GetType() == other.GetType() && record.Id == other.Id;
        }

        /// <summary>
        /// True when other is of the same type and every stored property (DataMember) holds an
        /// equal value, apart from the properties named in ignoreProperties.
        /// </summary>
        public static bool AllPropertiesAreSame(this Record record, Record other, IList<string> ignoreProperties = null)
        {
            return record.AllPropertiesAreSameWithChangeReport(other, ignoreProperties, null, true);
        }

        /// <summary>
        /// As AllPropertiesAreSame; the names of the properties that differ are added to changed.
        /// </summary>
        public static bool AllPropertiesAreSameWithChangeReport(this Record record, Record other, IList<string> ignoreProperties, IList<string> changed)
        {
            return record.AllPropertiesAreSameWithChangeReport(other, ignoreProperties, changed, false);
        }

        private static bool AllPropertiesAreSameWithChangeReport(this Record record, Record other, IList<string> ignoreProperties, IList<string> changed, bool stopAtFirst)
        {
            if (other == null || record.GetType() != other.GetType())
            {
                return false;
            }

            var same = true;
            foreach (var property in StoredProperties(record.GetType()))
            {
                if (IgnoreProperties.Contains(property.Name) || (ignoreProperties != null && ignoreProperties.Contains(property.Name)))
                {
                    continue;
                }

                if (!ValuesAreSame(property.GetValue(record, null), property.GetValue(other, null)))
                {
                    same = false;
                    changed?.Add(property.Name);
                    if (stopAtFirst)
                    {
                        break;
                    }
                }
            }

            return same;
        }

        private static IEnumerable<PropertyInfo> StoredProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.IsDefined(typeof(DataMemberAttribute), true));
        }

        private static bool ValuesAreSame(object first, object second)
        {
            if (first is IEnumerable firstItems && !(first is string) && second is IEnumerable secondItems)
            {
                return firstItems.Cast<object>().SequenceEqual(secondItems.Cast<object>());
            }

            return Equals(first, second);
        }

        #endregion Comparison

        #region Assets

        /// <summary>
        /// The record's Id as an asset id.
        /// </summary>
        public static Guid<IAsset> AssetId(this Record record)
        {
            return new Guid<IAsset>(record.Id);
        }

        #endregion Assets

        #region Streams

        /// <summary>
        /// The records as one RecordSet with a Base128 length prefix, the form ToObjectsWithLength
        /// reads; the stream is rewound.
        /// </summary>
        public static MemoryStream ToStreamWithLength<T>(this IEnumerable<T> records) where T : Record
        {
            var stream = new MemoryStream();
            records.ToStreamWithLength(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Writes the records as one length-prefixed RecordSet at the stream's position.
        /// </summary>
        public static void ToStreamWithLength<T>(this IEnumerable<T> records, Stream stream) where T : Record
        {
            Serializer.SerializeWithLengthPrefix(stream, new RecordSet { Records = records.Cast<Record>().ToList() }, PrefixStyle.Base128);
        }

        #endregion Streams
    }
}
