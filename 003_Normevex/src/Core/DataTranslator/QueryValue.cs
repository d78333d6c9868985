/*
 * Immutable descriptor pairing a database string and key with three capability flags. Equality and
 * hashing use only the string and key, so two instances that differ only in their flags compare
 * equal and land in the same hash bucket.
 */
using System;

namespace Normevex.Core.DataTranslator
{
    public sealed class QueryValue : IEquatable<QueryValue>
    {
        public QueryValue(string databaseString, string databaseKey, bool isEditable = false, bool isTrendable = true, bool isGettable = false)
        {
            LocalDatabaseString = databaseString;
            LocalDatabaseKey = databaseKey;
            IsEditable = isEditable;
            IsTrendable = isTrendable;
            IsGettable = isGettable;
        }

        public string LocalDatabaseString { get; }

        public string LocalDatabaseKey { get; }

        public bool IsEditable { get; }

        public bool IsTrendable { get; }

        public bool IsGettable { get; }

        public override int GetHashCode()
        {
            // `*` binds tighter than `^`, so this is (stringHash * 397) XOR keyHash. Both
            // properties must be non-null here, unlike in Equals, where `==` tolerates nulls.
            return LocalDatabaseString.GetHashCode() * 397 ^ LocalDatabaseKey.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var query = obj as QueryValue;
            return query != null && Equals(query);
        }

        public bool Equals(QueryValue other)
        {
            return other != null && other.LocalDatabaseString == LocalDatabaseString && other.LocalDatabaseKey == LocalDatabaseKey;
        }
    }
}
