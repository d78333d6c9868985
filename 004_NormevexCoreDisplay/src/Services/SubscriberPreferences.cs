/*
 * Holds the ids, attribute, unit and relationship order of one subscribed element as an immutable
 * value. Equality compares the element id, parent id, relationship type and order exactly, and the
 * three text fields ignoring case. RelationshipId and RelationshipName take no part in equality.
 * IsSameId tests a Relationship against the same fields. ToCacheId turns the value into a CacheId
 * key.
 */
using System;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Services
{
    public class SubscriberPreferences
    {
        public SubscriberPreferences(Guid elementId, string attributeName, string unitDescription, Guid relationshipId, Guid relationshipTypeId, Guid associatedId, int relationshipOrder, string relationshipName)
        {
            ElementId = elementId;
            AttributeWithEncoding = attributeName;
            UnitName = unitDescription;
            // UnitName and UnitDescription are both set from unitDescription, so they start out
            // equal.
            UnitDescription = unitDescription;
            RelationTypeId = relationshipTypeId;
            RelationshipOrder = relationshipOrder;
            RelationshipId = relationshipId;
            RelationshipName = relationshipName;
            AssociatedId = associatedId;
        }

        public Guid ElementId { get; }
        public Guid AssociatedId { get; }
        public string UnitName { get; }
        public string UnitDescription { get; }
        public Guid RelationTypeId { get; }
        public int RelationshipOrder { get; }
        public Guid RelationshipId { get; }
        public string RelationshipName { get; }

        /// <summary>
        /// Hashing only ElementId keeps the hash consistent with Equals, because equal instances
        /// always share ElementId.
        /// </summary>
        public override int GetHashCode()
        {
            return ElementId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A non-SubscriberPreferences argument becomes null through the cast and compares
            // unequal.
            return AreEqual(this, obj as SubscriberPreferences);
        }

        private static bool AreEqual(SubscriberPreferences a, SubscriberPreferences b)
        {
            // Two nulls are equal here, so the == operator returns true for null == null.
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null)
                return false;

            return
                a.ElementId == b.ElementId &&
                String.Compare(a.AttributeWithEncoding, b.AttributeWithEncoding, StringComparison.OrdinalIgnoreCase) == 0 &&
                String.Compare(a.UnitName, b.UnitName, StringComparison.OrdinalIgnoreCase) == 0 &&
                String.Compare(a.UnitDescription, b.UnitDescription, StringComparison.OrdinalIgnoreCase) == 0 &&
                a.RelationTypeId == b.RelationTypeId &&
                a.RelationshipOrder == b.RelationshipOrder &&
                a.AssociatedId == b.AssociatedId;
        }

        public static bool operator ==(SubscriberPreferences a, SubscriberPreferences b)
        {
            return AreEqual(a, b);
        }

        public static bool operator !=(SubscriberPreferences a, SubscriberPreferences b)
        {
            return !AreEqual(a, b);
        }

        /// <summary>
        /// Returns the attribute text before the first ConfigurationParameter_Delimiter. For
        /// example, "abc" followed by the delimiter and "x" gives "abc". With no delimiter, the
        /// whole AttributeWithEncoding is returned.
        /// </summary>
        public string AttributeName
        {
            get
            {
                string rval = AttributeWithEncoding;

                int positionOfEncodingToken = AttributeWithEncoding.IndexOf(CacheId.ConfigurationParameter_Delimiter);
                if (positionOfEncodingToken >= 0)
                {
                    rval = AttributeWithEncoding.Remove(positionOfEncodingToken);
                }
                return rval;
            }
        }

        public string AttributeWithEncoding { get; }

        public bool IsSameId(Normevex.Core.Domain.Relationship rel, string unitName)
        {
            // A null relationship gives false. The unit name may match either UnitName or
            // UnitDescription, ignoring case. ChildSource is compared with the full
            // AttributeWithEncoding, not with the stripped AttributeName.
            if (rel != null
                && rel.ChildId == ElementId
                && rel.TypeId == RelationTypeId
                && rel.Order == RelationshipOrder
                && rel.ParentId == AssociatedId
                && (String.Compare(unitName, UnitName, StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare(unitName, UnitDescription, StringComparison.OrdinalIgnoreCase) == 0)
                && String.Compare(rel.ChildSource, AttributeWithEncoding, StringComparison.OrdinalIgnoreCase) == 0
            )
            {
                return true;
            }
            return false;
        }

        public CacheId ToCacheId()
        {
            // The cache key carries the full AttributeWithEncoding and UnitName, and an empty
            // string as the last argument.
            return new CacheId(ElementId, AssociatedId, AttributeWithEncoding, UnitName, RelationTypeId, RelationshipOrder, "");
        }
    }
}
