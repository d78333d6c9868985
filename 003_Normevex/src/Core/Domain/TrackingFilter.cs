namespace Normevex.Core.Domain
{
   using System;
   using System.Runtime.Serialization;
   using Normevex.Core.Extensions;
   using Normevex.Core.Interfaces;
   using Normevex.Core.Model;
   using Normevex.Core.Model.Meta;
   using ProtoBuf;
   using SubSonic.SqlGeneration.Schema;

   /// <summary>Used in WebAccess</summary>
   [ProtoContract]
   public class TrackingFilter : Record, INavigable, IChild3, IChild2
   {
      /// <summary>The measurement identifier</summary>
      private Guid measurementId = Guid.Empty;

      /// <summary>The tracking filter</summary>
      private float tracking_filter;

      /// <summary>The normal operating speed</summary>
      private float normal_operating_speed = 0;

      /// <summary>Gets the query.</summary>
      /// <returns>A new Record</returns>
      protected override IQueryableRecord GetQuery()
      {
         return new RecordQuery<TrackingFilter>(this);
      }

      /// <summary>Gets or sets the Measurement's identifier</summary>
      [DataMember]
      [ProtoMember(1)]
      public Guid MeasurementId
      {
         get { return this.measurementId; }
         set { this.Set(ref this.measurementId, value, "MeasurementId"); }
      }

      /// <summary>
      /// Gets or sets the tracking filter.
      /// </summary>
      [DataMember]
      [ProtoMember(2)]
      [Range(3, 5)]
      public float BandwidthFilter
      {
         get { return this.tracking_filter; }
         set { this.Set(ref this.tracking_filter, value, "BandwidthFilter"); }
      }

      /// <summary>
      /// Gets or sets the normal operating speed.
      /// </summary>
      [DataMember]
      [ProtoMember(3)]
      [Range(2400, 18000)]
      public float NormalOperatingSpeed
      {
         get { return this.normal_operating_speed; }
         set { this.Set(ref this.normal_operating_speed, value, "NormalOperatingSpeed"); }
      }

      /// <summary>Gets or sets the identifier of the relative.</summary>
      /// <value>The identifier of the relative.</value>
      [IgnoreDataMember]
      [SubSonicIgnore]
      public object RelativeId { get { return "TrackFilter"; } }

      /// <summary>Gets the Parent.</summary>
      /// <returns>Parent identifier.</returns>
      public Record GetParent()
      {
         // Returns null when the store holds no matching measurement.
         return this.Store.Single<Measurement>(this.MeasurementId);
      }

      /// <summary>Gets or sets the parent identifier.</summary>
      /// <value>The identifier of the parent.</value>
      [SubSonicIgnore]
      [IgnoreDataMember]
      [ProtoIgnore]
      [Parent(typeof(Measurement))]
      [DualPurpose("MeasurementId")]
      public Guid ParentId
      {
         get
         {
            return this.MeasurementId;
         }

         set
         {
            this.MeasurementId = value;
         }
      }
   }
}
