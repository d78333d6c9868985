namespace Normevex.Core.Domain
{
   using System;
   using System.Runtime.Serialization;
   using Normevex.Core.Interfaces;
   using Normevex.Core.Model;
   using ProtoBuf;
   using SubSonic.SqlGeneration.Schema;

   /// <summary>Our traditional unit approach does not allow displaying the range of a unit</summary>
   [DataContract]
   [ProtoContract]
   public class UnitLookup : Record
   {
      /// <summary>The unit set identifier</summary>
      private Guid unitSetId = Guid.Empty;

      /// <summary>The unit identifier</summary>
      private Guid unitId = Guid.Empty;

      /// <summary>The SubUnit Group</summary>
      private UnitGroup subUnitGroup;

      /// <summary>Gets the query.</summary>
      /// <returns>An IQueryableRecord as a collection item</returns>
      protected override IQueryableRecord GetQuery()
      {
         return new RecordQuery<UnitLookup>(this);
      }

      /// <summary>Gets or sets the unit set identifier.</summary>
      /// <value>The unit set identifier.</value>
      [DataMember(Name = "UnitSetId")]
      [ProtoMember(1)]
      public Guid UnitSetId
      {
         get
         {
            return this.unitSetId;
         }

         set
         {
            this.Set(ref this.unitSetId, value, "UnitSetId");
         }
      }

      /// <summary>Gets or sets the unit identifier.</summary>
      /// <value>The unit identifier.</value>
      [DataMember(Name = "UnitId")]
      [ProtoMember(2)]
      public Guid UnitId
      {
         get
         {
            return this.unitId;
         }

         set
         {
            this.Set(ref this.unitId, value, "UnitId");
         }
      }

      /// <summary>Gets or sets the sub unit group.</summary>
      /// <value>The sub unit group.</value>
      [DataMember]
      [SubSonicIgnore]
      [ProtoIgnore]
      public UnitGroup SubUnitGroup
      {
         get { return this.subUnitGroup; }
         set { this.Set(ref this.subUnitGroup, value, "SubUnitGroup"); }
      }

      /// <summary>Gets or sets the sub unit group id.</summary>
      /// <value>The sub unit group id.</value>
      [IgnoreDataMember]
      [ProtoMember(3)]
      public int SubUnitGroupId
      {
         get { return (int)this.SubUnitGroup; }
         // The cast does not check values, so an undefined integer becomes an undefined UnitGroup.
         set { this.SubUnitGroup = (UnitGroup)value; }
      }
   }
}
