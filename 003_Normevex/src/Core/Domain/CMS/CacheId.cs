/*
 * Defines CacheId, a key for cached items built from a source Id, an AssociatedId, an attribute
 * name, a relationship type Id and a relationship order. Instances come from raw values, from a
 * Relationship or from another CacheId. Equals, GetHashCode, the operators and IsSameId all
 * compare the same five fields, and they match the attribute without case. The stored attribute
 * may carry extra settings after a "#" delimiter. Those settings stay in AttributeWithEncoding,
 * but Attribute removes them, so they never affect equality. RefreshUnit can fill UnitName from
 * the provider's preferred scale.
 */
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;

namespace Normevex.Core.Domain.CMS
{
  [Serializable]
  public sealed class CacheId : Identity, IEquatable<CacheId>
  {
    public static readonly string ConfigurationParameter_Delimiter = "#";
    
    /// <summary>
    /// nameof gives the bare member name, so this builds "#Time.DynamicTime=", a prefix for a
    /// setting stored after the attribute name.
    /// </summary>
    public static readonly string ConfigurationParameter_DynamicTime =
      ConfigurationParameter_Delimiter + "Time." + nameof(Location.DynamicTime) + "=";

    public static readonly string ConfigurationParameter_StartTime =
      ConfigurationParameter_Delimiter + "Time." + nameof(TimeAndModeSetting.StartRange) + "=";

    public static readonly string ConfigurationParameter_EndTime =
      ConfigurationParameter_Delimiter + "Time." + nameof(TimeAndModeSetting.EndRange) + "=";

    public static CacheId Empty = new CacheId(Guid.Empty, Guid.Empty, string.Empty, string.Empty, Guid.Empty, 0);

    /// <summary>
    /// The Unit, RelationshipId and SubscriptionId fields are reset here, and the copy constructor
    /// sets them again afterwards.
    /// </summary>
    public CacheId(Guid id, Guid associatedId, string attribute, string unitName, Guid dataReferenceId, int order, string name = "")
    {
      Id = id;
      Attribute = attribute;
      UnitName = unitName;
      RelationshipTypeId = dataReferenceId;
      RelationshipOrder = order;
      AssociatedId = associatedId;
      RelationshipId = Guid.Empty;
      Name = name;
      SubscriptionId = Guid.Empty;
      Unit = null;
    }

    /// <summary>
    /// The child of the relationship becomes Id and the parent becomes AssociatedId. ChildSource is
    /// used as the attribute.
    /// </summary>
    public CacheId(Relationship rel)
      : this(rel.ChildId, rel.ParentId, rel.ChildSource, string.Empty, rel.TypeId, rel.Order, rel.Name) { }

    public CacheId(Guid id, Guid typeId)
      : this(id, Guid.Empty, string.Empty, string.Empty, typeId, 0) { }

    /// <summary>
    /// The encoded attribute is passed rather than Attribute, so the "#" settings survive the copy.
    /// Name is not a constructor argument here and is set in the body.
    /// </summary>
    public CacheId(CacheId other)
      : this(other.Id, other.AssociatedId, other.AttributeWithEncoding, other.UnitName, other.RelationshipTypeId, other.RelationshipOrder)
    {
      ActiveAssociatedId = other.ActiveAssociatedId;
      RelationshipId = other.RelationshipId;
      SubscriptionId = other.SubscriptionId;
      Unit = other.Unit;
      Name = other.Name;
    }

    public override bool Equals(object obj)
    {
      CacheId other = obj as CacheId;

      return Equals(other);
    }

    /// <summary>
    /// UnitName, Name, Unit, SubscriptionId, RelationshipId and ActiveAssociatedId are left out, so
    /// ids differing only in those fields are equal.
    /// </summary>
    public bool Equals(CacheId other)
    {
      if (other == null)
      {
        return false;
      }

      if (ReferenceEquals(this, other))
      {
        return true;
      }

      if (!Id.Equals(other.Id))
      {
        return false;
      }

      if (!RelationshipTypeId.Equals(other.RelationshipTypeId))
      {
        return false;
      }

      if (RelationshipOrder != other.RelationshipOrder)
      {
        return false;
      }

      if (!AssociatedId.Equals(other.AssociatedId))
      {
        return false;
      }

      return string.Equals(Attribute, other.Attribute, StringComparison.OrdinalIgnoreCase);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // This multiplies by 397 and XORs in each field, using the same five fields and the same
        // case-insensitive comparer as Equals, so equal ids get equal hashes.
        int hashCode = Id.GetHashCode();
        hashCode *= 397;
        hashCode ^= (Attribute != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Attribute) : 0);
        hashCode *= 397;
        hashCode ^= RelationshipTypeId.GetHashCode();
        hashCode *= 397;
        hashCode ^= RelationshipOrder;
        hashCode *= 397;
        hashCode ^= AssociatedId.GetHashCode();
        return hashCode;
      }
    }

    public static bool operator ==(CacheId a, CacheId b)
    {
      // If a is null, the result is true only when b is also null.
      return a?.Equals(b) ?? ReferenceEquals(b, null);
    }

    public static bool operator !=(CacheId a, CacheId b)
    {
      return !(a == b);
    }

    /// <summary>
    /// This checks only Id and AssociatedId, and cid must not be null.
    /// </summary>
    public bool IsSameSourceIds(CacheId cid)
    {
      return cid.Id == Id && cid.AssociatedId == AssociatedId;
    }

    public void RefreshUnit()
    {
      IAttributeProvider ap = Container.Provider;
      // This takes the first preferred scale for this asset and attribute. If the result is not a
      // list of ScaleType or is empty, UnitName stays unchanged.
      ScaleType fst = (ap.GetPreferred(new Core.Model.Guid<IAsset>(Id), Attribute, PreferenceType.Scale) as IList<ScaleType>)?.FirstOrDefault();
      Unit unt = fst?.Unit;

      if (unt != null)
      {
        UnitName = unt.Name;
      }
    }

    public bool IsSameId(TimeSeriesData tsd)
    {
      return tsd != null 
        && tsd.RelationshipTypeID == RelationshipTypeId 
        && tsd.RelationshipOrder == RelationshipOrder 
        && tsd.Id == Id 
        && tsd.AssociatedId == AssociatedId 
        && string.Equals(tsd.Attribute, Attribute, StringComparison.OrdinalIgnoreCase);
    }
    
    public Guid Id { get; set; }
    public Guid RelationshipId { get; set; }

    /// <summary>
    /// The value is cut at the first "#". For example, "Temp#Time.StartRange=5" reads as "Temp",
    /// and a value without "#" is returned unchanged.
    /// </summary>
    public string Attribute
    {
      get
      {
        string attribute = AttributeWithEncoding;
        int polIndex = AttributeWithEncoding.IndexOf(ConfigurationParameter_Delimiter, StringComparison.Ordinal);

        if (polIndex >= 0)
        {
          attribute = AttributeWithEncoding.Remove(polIndex);
        }

        return attribute;
      }

      set => AttributeWithEncoding = value;
    }

    public string AttributeWithEncoding { get; private set; }
    public string UnitName { get; set; }
    public string Name { get; set; }
    public object Unit { get; set; }

    public Guid RelationshipTypeId { get; set; }

    public int RelationshipOrder { get; set; }
    public Guid AssociatedId { get; set; }
    public Guid ActiveAssociatedId { get; set; }

    // Id used to determine which subscriptions this item belongs to
    public Guid SubscriptionId { get; set; }

    public override string ToString()
    {
      // If the relationship type has no English name in the map, its Guid text is shown instead.
      if (!DataReference.ReferenceEnglishMap.TryGetValue(RelationshipTypeId, out string rType))
      {
        rType = RelationshipTypeId.ToString();
      }

      return $"{Id} : {Attribute} : {UnitName} : AssociatedId: {AssociatedId} : {RelationshipTypeId} ({rType})  : {((TimeSources)RelationshipOrder)} : {SubscriptionId}";
    }
  }
}
