/*
 * Describes a kind of measurement channel as a stored and serializable record: limits for channel
 * and slot positions and alarm delays, display flags, firmware revision and dual-channel settings.
 * Each stored value lives in a private field behind a property whose setter goes through the Set
 * extension. Each such property also carries a DataContract member and a fixed protobuf tag. The
 * two enum properties are excluded from protobuf and SubSonic and travel instead as int Id
 * properties that cast to and from the enum. GetBranch extends the base branch with Relationship
 * records parented by this record, and two relationship properties are resolved or cached by name.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
	// Virtual Backing Fields
	[ProtoContract]
	public class ChannelType : Record, INamed
	{
		// Constructors

		public ChannelType()
		{
		}

		#region Special Channel Type properties
		/// <summary>
		/// Fixed ids of particular channel types, meant for comparison with a record's Id. Being
		/// static, they belong to no instance and are neither persisted nor serialized with one.
		/// </summary>
		public static Guid SHAFT_ABS_RV = new Guid("c08eb006-1308-499e-9e2d-a846d6ab82f2");
		public static Guid SHAFT_ABS_VEL = new Guid("0db3e331-52ce-4ae2-858c-3631370f88a3");
		public static Guid REB_ACCEL_TYPE = new Guid("63ee3b4e-8677-4a62-a5db-75ad3addc71f");
		public static Guid REB_TRACKING_TYPE = new Guid("b6c418c0-b30e-4b6c-8659-a117b58407df");

		/// <summary>
		/// IsNonXyPairable below matches only AxialPositionType; the sync variant has its own id
		/// and does not match it.
		/// </summary>
		public static Guid AxialPositionType = new Guid("7635b193-cd25-4084-8f49-f54708ba68b1");
		public static Guid AxialPositionWithSyncType = new Guid("fb15bb8f-f012-4795-abd3-65e6c9c0722d");
		public static Guid AxialPositionTemplateId = new Guid("0cdffefe-0d7b-48f1-9876-32b4f87f8765");

		public static Guid DifferentialExpansionCompositeInputA = new Guid("c3893e49-fabe-47f8-a70e-f807dd733feb");
		public static Guid DifferentialExpansionCompositeInputB = new Guid("4a7c9e8f-2dc4-43f4-b75c-698fd1d80698");
		public static Guid DifferentialExpansionSingle = new Guid("0b621753-60fa-4b4d-a79c-d5315d4bdd7f");

		public static Guid MagneticFluxType = new Guid("d9e6c34e-77b8-406f-8e76-ba0c46c5933c");
		#endregion

		// Fields 1-19

		private string name = "Channel Type";
		/// <summary>
		/// Backing fields for protobuf tags 1 to 19. The tag numbers on the properties must stay
		/// stable, because changing or reusing one makes data already serialized with the old tags
		/// read into the wrong member.
		/// </summary>
		private float maximumChannelPosition;
		private float minimumChannelPosition;
		private float maximumSlotPosition;
		private float minimumSlotPosition;
		private TransducerCategory category;
		private float minimumAlarmTimeDelay;
		private float maximumAlarmTimeDelay;
		private float defaultMeasurementRange;
		private bool useZeroPosition;
		private bool showTransducerOrientation;
		private bool showScaleFactor;
		private int firmwareMajorRevision;
		private int firmwareMinorRevision;
		private bool hasPhaseTriggerAssociation;
		private bool useRampAngle;
		private bool usePercentChange;
		private bool useCrossOver;
		private string viewName = string.Empty;

		/// <summary>
		/// Supplies the query object for this record type, built around this instance.
		/// </summary>
		protected override IQueryableRecord GetQuery()
		{
			return new RecordQuery<ChannelType>(this);
		}

		public override IList<Record> GetBranch(IRepository repository)
		{
			// Starts from the branch the base class collects, then adds to it every Relationship
			// whose ParentId equals this record's Id, meaning links where this channel type is the
			// parent. The list passed to Append is the one returned.
			IList<Record> result = base.GetBranch(repository);
			result.Append<Record>(from r in repository.All<Relationship>()
					  where r.ParentId == Id
				select r);
			return result;
		}

		/// <summary>
		/// Maximum ratio of STRS wire length/leadlength.
		//  Common use case these days is to use 1 (One).
		/// </summary>
		[DataMember, ProtoMember(1)]
		public float MaximumChannelPosition
		{
			get { return maximumChannelPosition; }
			set { this.Set(ref maximumChannelPosition, value, "MaximumChannelPosition"); }
		}

		/// <summary>
		/// Minimum ratio of STRS wire revolutions/lead length.
		/// </summary>
		[DataMember, ProtoMember(2)]
		public float MinimumChannelPosition
		{
			get { return minimumChannelPosition; }
			set { this.Set(ref minimumChannelPosition, value, "MinimumChannelPosition"); }
		}

		/// <summary>
		/// Maximum ratio of STRS mechanical travel/lead length.
		/// </summary>
		[DataMember, ProtoMember(3)]
		public float MaximumSlotPosition
		{
			get { return maximumSlotPosition; }
			set { this.Set(ref maximumSlotPosition, value, "MaximumSlotPosition"); }
		}

		/// <summary>
		/// Minimum ratio of STRS mechanical travel/lead length.
		/// </summary>
		[DataMember, ProtoMember(4)]
		public float MinimumSlotPosition
		{
			get { return minimumSlotPosition; }
			set { this.Set(ref minimumSlotPosition, value, "MinimumSlotPosition"); }
		}

		/// <summary>
		/// The enum form used by DataContract serialization. It is hidden from SubSonic and
		/// protobuf, so storage and protobuf see only TransducerCategoryId.
		/// </summary>
		[DataMember]
		[SubSonicIgnore]
		[ProtoIgnore]
		public TransducerCategory TransducerCategory
		{
			get { return category; }
			set { this.Set(ref category, value); }
		}

		[IgnoreDataMember]
		[ProtoMember(5)]
		public int TransducerCategoryId
		{
			// Plain casts in both directions, with no range check: setting TransducerCategoryId to
			// 3 stores (TransducerCategory)3 even if no enum member has that value. The setter
			// goes through TransducerCategory, so both forms share the single field category.
			get { return (int)category; }
			set { this.TransducerCategory = (TransducerCategory)value; }
		}

		/// <summary>
		/// Starts as "Channel Type" until a value is assigned or deserialized, unlike viewName,
		/// which starts empty.
		/// </summary>
		[DataMember, ProtoMember(6)]
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				this.Set(ref name, value);
			}
		}

		/// <summary>
		/// The least amount, in seconds, to wait before an alarm will activate.
		/// </summary>
		[DataMember, ProtoMember(7)]
		public float MinimumAlarmTimeDelay
		{
			get { return minimumAlarmTimeDelay; }
			set { this.Set(ref minimumAlarmTimeDelay, value, "MinimumAlarmTimeDelay"); }
		}

		/// <summary>
		/// The greatest amount, in seconds, to wait before an alarm will activate.
		/// </summary>
		[DataMember, ProtoMember(8)]
		public float MaximumAlarmTimeDelay
		{
			get { return maximumAlarmTimeDelay; }
			set { this.Set(ref maximumAlarmTimeDelay, value, "MaximumAlarmTimeDelay"); }
		}

		[DataMember, ProtoMember(9)]
		public float DefaultMeasurementRange
		{
			get { return defaultMeasurementRange; }
			set { this.Set(ref defaultMeasurementRange, value, "DefaultMeasurementRange"); }
		}

		[DataMember, ProtoMember(10)]
		public bool UseZeroPosition
		{
			get { return useZeroPosition; }
			set { this.Set(ref useZeroPosition, value, "UseZeroPosition"); }
		}

		[DataMember, ProtoMember(11)]
		public bool ShowTransducerOrientation
		{
			get { return showTransducerOrientation; }
			set { this.Set(ref showTransducerOrientation, value, "ShowTransducerOrientation"); }
		}

		[DataMember, ProtoMember(12)]
		public bool ShowScaleFactor
		{
			get { return showScaleFactor; }
			set { this.Set(ref showScaleFactor, value, "ShowScaleFactor"); }
		}

		[DataMember, ProtoMember(13)]
		public int FirmwareMajorRevision
		{
			get { return firmwareMajorRevision; }
			set { this.Set(ref firmwareMajorRevision, value, "FirmwareMajorRevision"); }
		}

		[DataMember, ProtoMember(14)]
		public int FirmwareMinorRevision
		{
			get { return firmwareMinorRevision; }
			set { this.Set(ref firmwareMinorRevision, value, "FirmwareMinorRevision"); }
		}

		[DataMember, ProtoMember(15)]
		public bool HasPhaseTriggerAssociation
		{
			get { return hasPhaseTriggerAssociation; }
			set { this.Set(ref hasPhaseTriggerAssociation, value, "HasPhaseTriggerAssociation"); }
		}

		[DataMember, ProtoMember(16)]
		public bool UseRampAngle
		{
			get { return useRampAngle; }
			set { this.Set(ref useRampAngle, value, "UseRampAngle"); }
		}

		[DataMember, ProtoMember(17)]
		public bool UsePercentChange
		{
			get { return usePercentChange; }
			set { this.Set(ref usePercentChange, value, "UsePercentChange"); }
		}

		[DataMember, ProtoMember(18)]
		public bool UseCrossOver
		{
			get { return useCrossOver; }
			set { this.Set(ref useCrossOver, value, "UseCrossOver"); }
		}


		[DataMember, ProtoMember(19)]
		public string ViewName
		{
			get { return viewName; }
			set { this.Set(ref viewName, value); }
		}

		/// <summary>
		/// Uses the same split as TransducerCategory: the enum is visible to DataContract only, and
		/// protobuf tag 20 carries its int form through NormalThrustRuleId.
		/// </summary>
		private NormalThrustRules normalThrustRule;

		[DataMember]
		[SubSonicIgnore]
		[ProtoIgnore]
		public NormalThrustRules NormalThrustRule
		{
			get { return normalThrustRule; }
			set { this.Set(ref normalThrustRule, value); }
		}

		[IgnoreDataMember]
		[ProtoMember(20)]
		public int NormalThrustRuleId
		{
			// Unchecked casts; an int with no matching NormalThrustRules member is kept as is.
			get { return (int)normalThrustRule; }
			set { NormalThrustRule = (NormalThrustRules)value; }
		}

		/// <summary>
		/// Backing fields for tags 21 to 26, which continue the numbering after 20.
		/// </summary>
		private bool isDualChannel;
		private bool canHaveXYPair;
		private bool matchingTransducer;
		private float processingWeight;
		private float dualZeroPositionTolerance;
		private bool isVirtual;

		[DataMember]
		[ProtoMember(21)]
		public bool IsDualChannel
		{
			get { return isDualChannel; }
			set { this.Set(ref isDualChannel, value, "IsDualChannel"); }
		}

		[DataMember]
		[ProtoMember(22)]
		public bool CanHaveXYPair
		{
			get { return canHaveXYPair; }
			set { this.Set(ref canHaveXYPair, value, "CanHaveXYPair"); }
		}

		/// <summary>
		/// A static check on an id alone, independent of any instance's CanHaveXYPair flag. It
		/// returns true only for AxialPositionType; for example, passing AxialPositionWithSyncType
		/// returns false.
		/// </summary>
		public static bool IsNonXyPairable(Guid channelTypeId)
		{
			return channelTypeId == AxialPositionType;
		}

		[DataMember]
		[ProtoMember(23)]
		public bool MatchingTransducer
		{
			get { return matchingTransducer; }
			set { this.Set(ref matchingTransducer, value, "MatchingTransducer"); }
		}

		[DataMember]
		[ProtoMember(24)]
		public float ProcessingWeight
		{
			get { return processingWeight; }
			set { this.Set(ref processingWeight, value, "ProcessingWeight"); }
		}

		[DataMember]
		[ProtoMember(25)]
		public float DualZeroPositionTolerance
		{
			get { return dualZeroPositionTolerance; }
			set { this.Set(ref dualZeroPositionTolerance, value, "DualZeroPositionTolerance"); }
		}

		[DataMember]
		[ProtoMember(26)]
		public bool IsVirtual
		{
			get { return isVirtual; }
			set { this.Set(ref isVirtual, value, "IsVirtual"); }
		}
		#region Model Relationships

		/// <summary>
		/// Related records are not serialized. The getter resolves them through
		/// ResolveRelationship, with a lambda naming this same property, and the setter caches a
		/// supplied collection under the property's name string.
		/// </summary>
		[Has]
		[IgnoreDataMember]
		public IEnumerable<TransducerType> AvailableTransducerTypes
		{
			get { return this.ResolveRelationship(() => AvailableTransducerTypes); }
			set { this.Cache(value, "AvailableTransducerTypes"); }
		}

		/// <summary>
		/// Follows the same resolve-or-cache pattern as AvailableTransducerTypes, keyed by
		/// "AddableMeasurementTypes".
		/// </summary>
		[Has]
		[IgnoreDataMember]
		public IEnumerable<MeasurementType> AddableMeasurementTypes
		{
			get { return this.ResolveRelationship(() => AddableMeasurementTypes); }
			set { this.Cache(value, "AddableMeasurementTypes"); }
		}
		#endregion
	}
}
