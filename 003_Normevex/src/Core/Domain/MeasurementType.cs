/*
 * Defines MeasurementType, a stored record that describes one kind of measurement: its name, unit
 * set, default limits, frequency and window bounds, firmware revision and behaviour flags. Each
 * property setter writes its backing field through the inherited Set helper and passes along the
 * property's name. The same values go out through the data contract and protobuf, and each member
 * has a fixed protobuf number. GetBranch adds this type's child relationships to the base branch.
 * AvailableRelationshipInputs builds unsaved Relationship entries from a matching
 * RelationshipType. Static Guids name particular types, and IsWaveformIntegrable checks an id
 * against six of them.
 */
using Autofac;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Linq.Expressions;
using Normevex.Core.Extensions;
using ProtoBuf;

namespace Normevex.Core.Domain
{
  /// <summary>
  /// Protobuf reads stored data by the ProtoMember numbers below, so giving an existing number to a
  /// different member would change how data already written is read back.
  /// </summary>
  [ProtoContract]
  [DataContract]
  public class MeasurementType : Record, IsAddable, IUserScaled, INamed, IDescribed
  {
    /// <summary>
    /// Name and Description start as empty strings rather than null, so a new instance returns text
    /// until a setter assigns something else.
    /// </summary>
    private string name = "";
    private string description = "";
    /// <summary>
    /// Guid references start as Guid.Empty until a setter or deserialization assigns a value.
    /// </summary>
    private Guid unitSetId = Guid.Empty;
    private Guid measurementGroupId = Guid.Empty;
    private bool isMaximumReadOnly;
    private bool isMinimumReadOnly;
    private float defaultMaximum;
    private float defaultMinimum;
    private float minimumFrequency;
    private float maximumFrequency;
    private float minimumRMSFrequency;
    private float minimumIntegrationFrequency;
    /// <summary>
    /// This field backs the IsSynchronous property, and Set is called with the name IsSynchronous
    /// rather than the field's name.
    /// </summary>
    private bool isPhaseTriggerRequired;
    private string viewName = "";
    private float minimumLowPassFrequency;
    private int firmwareMajorRevision;
    private int firmwareMinorRevision;
    private bool isAddable;
    private Guid scaleId = Guid.Empty;
    private Guid integratedScaleId = Guid.Empty;
    private bool isRegion;
    private bool isHeldValue;
    /// <summary>
    /// This one value has two views: RangeCheck as the enum for the data contract, and RangeCheckId
    /// as an int for protobuf.
    /// </summary>
    private RangeChecks rangeCheck;
    private bool isDifferential;
    private float minimumWindow;
    private float maximumWindow;
    private bool isDCCoupled;
    private bool isRectified;

    /// <summary>
    /// Fixed identifiers for particular measurement types, so code can compare a type's Guid
    /// against them, as IsWaveformIntegrable does.
    /// </summary>
    public static readonly Guid RecipImpactTypeId = new Guid("84ca1712-e452-4214-b111-563fda778afb");
    public static readonly Guid DischargePressureTypeId = new Guid("650a477e-7b76-4597-8eaf-4a729aa5f782");
    public static readonly Guid SuctionPressureTypeId = new Guid("1e37340a-3c03-4bad-bc26-0edc37da482d");
    public static readonly Guid NumberOfReverseRotationTypeId = new Guid("bd803818-318e-4f40-8641-9cec9f6d2142");
    public static readonly Guid DigitalStateTypeId = new Guid("6d2f2f24-4913-4446-8ca5-2d1b5c3d500d");
    public static readonly Guid AcousticTypeId = new Guid("3f278d8d-665e-4168-ad56-f7bbc7afec52");
    public static readonly Guid PhaseTypeId = new Guid("265b5ee4-dc4b-405e-98d1-ba6b3c6a2aab");
    public static readonly Guid GapTypeId = new Guid("5f0bba19-f596-41ad-b3c4-00ceff89e480");
    public static readonly Guid VirtualTypeId = new Guid("3dc1a3be-d8ac-4c42-8073-c405e1caf9b4");
    public static readonly Guid VirtualTypeDiagnosticsId = new Guid("7d8e4596-5def-4457-9bf1-ae38d3629444");
    public static readonly Guid Aero1XTrackingFilterBPAccelTypeId = new Guid("114af5a9-a6a8-45bd-a6bf-a7f00f41782f");
    public static readonly Guid RodReversalDegreesTypeId = new Guid("10c26eb2-436c-44e1-b32e-0cda237a4706");
    public static readonly Guid RodPositionPhaseTypeId = new Guid("0d73854d-6e08-4f6f-9e6d-bb8ef4478b69");
    public static readonly Guid CrankAngleTypeId = new Guid("e71d496a-aa85-4982-b35d-62e9a738dec8");
    public static readonly Guid AdaptiveMeasurementTypeId = new Guid("2c3a8d6e-db60-43dc-8ed8-26fa5d340ee0");
    public static readonly Guid MinimumAirGapTypeId = new Guid("f52acf40-3af6-408d-bed9-361928926c2e");
    public static readonly Guid MinimumMagFluxTypeId = new Guid("0b0959b5-1e2e-44da-b88d-1c0c4646f5ae");
    public static readonly Guid MaximumMagFluxTypeId = new Guid("dbd99f02-a1ad-498e-83ce-299b28b533a4");
    public static readonly Guid AverageMagFluxTypeId = new Guid("c914f9d0-92ae-4010-8240-d4f3a1ab43af");
    public static readonly Guid ReverseSpeedType = new Guid("634c5ab0-76a7-4253-8987-219bc2e8d19a");
    public static readonly Guid ReverseSpeedPeakType = new Guid("0c07bd1a-0323-4258-8c69-58480082c31d");
    public static readonly Guid PeakToPeakEccentricityTypeId = new Guid("6348a906-72b0-47c1-bf25-1eed5c827b36");
    public static readonly Guid TriggeredGapTypeId = new Guid("33f275cd-2900-4f0f-b323-b2dc156b205b");
    public static readonly Guid DiffTempTypeId = new Guid("ad34b21a-82f2-489e-b2fd-fc354b8958cd");
    public static readonly Guid AvgTempTypeId = new Guid("ab56fd01-fc98-4215-b7a1-5dd9595a41dd");
    public static readonly Guid CompositeCIDETypeId = new Guid("3db528d6-4dc0-4955-b558-aa945a65caaa");
    public static readonly Guid CompositeDRDETypeId = new Guid("617985c7-6d5f-4981-8e03-04cc1b5f0ae1");
    public static readonly Guid CompositeRDETypeId = new Guid("3fe20927-1ab2-4f9b-beb7-fe97682a193d");
    public static readonly Guid DifferentialExpansionDirectTypeId = new Guid("9ac5f64e-362a-431d-a374-d50c9de1824d");
    public static readonly Guid CaseExpansionDirectTypeId = new Guid("756eef41-40af-4e82-95a1-a1b86a8de90a");
    public static readonly Guid SpeedBTypeId = new Guid("37e772c0-3bef-42d5-a707-78de0cd528e7");
    /// <summary>
    /// The Guid constructor accepts the braced form, so these give the same kind of value as the
    /// unbraced strings around them.
    /// </summary>
    public static readonly Guid BiasTypeId = new Guid("{72be60fa-e850-4ae5-90f8-d8eccb2cd6d2}");
    public static readonly Guid AeroVelocityBandpassTypeId = new Guid("{87f7a55a-2591-47cf-983d-fb2c3fc6b1fb}");
    public static readonly Guid Aero1XTrackingTypeId = new Guid("{9f1d260d-2a34-4fb1-afdc-3974a3b88102}");
    public static readonly Guid BandpassStaticPressureId = new Guid("5d821d59-fdde-4eef-ad26-d975132d7517");
    public static readonly Guid BandpassDynamicPressureId = new Guid("04df4d1e-3afe-4cbe-957f-d51ea050c05b");

    /// <summary>
    /// The six waveform ids below are the only ones IsWaveformIntegrable accepts.
    /// </summary>
    public static readonly Guid HydroDisplacementDirectTypeId = new Guid("f0dfbcb0-3366-4698-a05b-a44c7d324d98");
    public static readonly Guid AsyncWaveformVelocityType = new Guid("21b528e5-3c1e-4967-ba17-281018e2423c");
    public static readonly Guid SyncWaveformVelocityType = new Guid("35e7a963-7d0d-4e36-8aa0-89c125717c28");
    public static readonly Guid AsyncWaveformAccelType = new Guid("93f610e7-5f37-42fd-a806-291fa39f88b7");
    public static readonly Guid SyncWaveformAccelType = new Guid("aeb6bf3f-3fda-46f8-8db7-813ab0692827");
    public static readonly Guid AsyncWaveformGenericDynamicType = new Guid("c7d7ba25-b052-4efe-9d1d-25d528006289");
    public static readonly Guid SyncWaveformGenericDynamicType = new Guid("a5b2e2a4-d9ae-433c-b9b8-d7f6d1de0f02");

    /// <summary>
    /// The string passed to Set matches the property name, so keep the two in step when renaming a
    /// property.
    /// </summary>
    [DataMember()]
    [ProtoMember(1)]
    public string Name { get { return name; } set { Set(ref name, value, "Name"); } }

    [ProtoMember(2)]
    [DataMember()]
    public string Description { get { return description; } set { Set(ref description, value, "Description"); } }

    [ProtoMember(3)]
    [DataMember()]
    public Guid UnitSetId
    {
      get { return unitSetId; }
      set { Set(ref unitSetId, value, "UnitSetId"); }
    }

    /// <summary>
    /// This property is not serialized and has no backing field of its own. The Value attribute
    /// ties it to UnitSetId. The getter resolves the object through ResolveFromAttribute, and the
    /// setter passes the object to Cache under the name UnitSet.
    /// </summary>
    [ProtoIgnore]
    [Value(IsStatic = true, Name = "UnitSetId")]
    [IgnoreDataMember]
    public UnitSet UnitSet { get { return ResolveFromAttribute<UnitSet>(() => UnitSet); } set { Cache(value, "UnitSet"); } }

    [DataMember()]
    [ProtoMember(5)]
    public bool IsMaximumReadOnly { get { return isMaximumReadOnly; } set { Set(ref isMaximumReadOnly, value, "IsMaximumReadOnly"); } }

    [DataMember()]
    [ProtoMember(6)]
    public bool IsMinimumReadOnly { get { return isMinimumReadOnly; } set { Set(ref isMinimumReadOnly, value, "IsMinimumReadOnly"); } }

    [DataMember()]
    [ProtoMember(7)]
    public float DefaultMaximum { get { return defaultMaximum; } set { Set(ref defaultMaximum, value, "DefaultMaximum"); } }

    [DataMember()]
    [ProtoMember(8)]
    public float DefaultMinimum { get { return defaultMinimum; } set { Set(ref defaultMinimum, value, "DefaultMinimum"); } }

    [DataMember()]
    [ProtoMember(9)]
    public float MinimumFrequency { get { return minimumFrequency; } set { Set(ref minimumFrequency, value, "MinimumFrequency"); } }

    [DataMember()]
    [ProtoMember(10)]
    public float MaximumFrequency { get { return maximumFrequency; } set { Set(ref maximumFrequency, value, "MaximumFrequency"); } }

    [DataMember()]
    [ProtoMember(11)]
    public float MinimumRMSFrequency { get { return minimumRMSFrequency; } set { Set(ref minimumRMSFrequency, value, "MinimumRMSFrequency"); } }

    [DataMember()]
    [ProtoMember(12)]
    public float MinimumIntegrationFrequency { get { return minimumIntegrationFrequency; } set { Set(ref minimumIntegrationFrequency, value, "MinimumIntegrationFrequency"); } }

    /// <summary>
    /// The public name IsSynchronous is backed by isPhaseTriggerRequired.
    /// </summary>
    [DataMember()]
    [ProtoMember(13)]
    public bool IsSynchronous { get { return isPhaseTriggerRequired; } set { Set(ref isPhaseTriggerRequired, value, "IsSynchronous"); } }

    [DataMember()]
    [ProtoMember(14)]
    public Guid MeasurementGroupId { get { return measurementGroupId; } set { Set(ref measurementGroupId, value, "MeasurementGroupId"); } }

    [DataMember()]
    [ProtoMember(15)]
    public float MinimumLowPassFrequency { get { return minimumLowPassFrequency; } set { Set(ref minimumLowPassFrequency, value, "MinimumLowPassFrequency"); } }

    [DataMember()]
    [ProtoMember(16)]
    public int FirmwareMajorRevision { get { return firmwareMajorRevision; } set { Set(ref firmwareMajorRevision, value, "FirmwareMajorRevision"); } }

    [DataMember()]
    [ProtoMember(17)]
    public int FirmwareMinorRevision { get { return firmwareMinorRevision; } set { Set(ref firmwareMinorRevision, value, "FirmwareMinorRevision"); } }

    [DataMember()]
    [ProtoMember(18)]
    public bool IsAddable { get { return isAddable; } set { Set(ref isAddable, value, "IsAddable"); } }

    [DataMember()]
    [ProtoMember(19)]
    public string ViewName { get { return viewName; } set { Set(ref viewName, value, "ViewName"); } }

    [DataMember()]
    [ProtoMember(20)]
    public bool IsRegion { get { return isRegion; } set { Set(ref isRegion, value, "IsRegion"); } }

    [DataMember()]
    [ProtoMember(21)]
    public bool IsHeldValue { get { return isHeldValue; } set { Set(ref isHeldValue, value, "IsHeldValue"); } }

    /// <summary>
    /// RangeCheck is left out of SubSonic storage and protobuf. Protobuf carries it as RangeCheckId
    /// instead.
    /// </summary>
    [DataMember()]
    [SubSonicIgnore]
    [ProtoIgnore]
    public RangeChecks RangeCheck { get { return rangeCheck; } set { Set(ref rangeCheck, value, "RangeCheck"); } }

    /// <summary>
    /// The getter casts the enum to int, and the setter casts back and goes through RangeCheck so
    /// that Set still runs. The cast does no range check, so an int such as 99 is stored as
    /// (RangeChecks)99.
    /// </summary>
    [IgnoreDataMember]
    [ProtoMember(22)]
    public int RangeCheckId { get { return (int)RangeCheck; } set { RangeCheck = (RangeChecks)value; } }

    [DataMember()]
    [ProtoMember(23)]
    public bool IsDifferential { get { return isDifferential; } set { Set(ref isDifferential, value, "IsDifferential"); } }

    [DataMember()]
    [ProtoMember(24)]
    public float MinimumWindow { get { return minimumWindow; } set { Set(ref minimumWindow, value, "MinimumWindow"); } }

    [DataMember()]
    [ProtoMember(25)]
    public float MaximumWindow { get { return maximumWindow; } set { Set(ref maximumWindow, value, "MaximumWindow"); } }

    [DataMember()]
    [ProtoMember(26)]
    public Guid ScaleId { get { return scaleId; } set { Set(ref scaleId, value, "ScaleId"); } }

    [DataMember()]
    [ProtoMember(27)]
    public Guid IntegratedScaleId { get { return integratedScaleId; } set { Set(ref integratedScaleId, value, "IntegratedScaleId"); } }

    [DataMember()]
    [ProtoMember(28)]
    public bool IsDCCoupled { get { return isDCCoupled; } set { Set(ref isDCCoupled, value, "IsDCCoupled"); } }

    [DataMember()]
    [ProtoMember(29)]
    public bool IsRectified { get { return isRectified; } set { Set(ref isRectified, value, "IsRectified"); } }

    /// <summary>
    /// Returns a query typed to MeasurementType that is built around this instance.
    /// </summary>
    protected override IQueryableRecord GetQuery()
    {
      return new RecordQuery<MeasurementType>(this);
    }

    /// <summary>
    /// Takes the record list from the base branch and passes to Append on it the Relationship
    /// records whose ParentId equals this record's Id. The same list is then returned.
    /// </summary>
    public override IList<Record> GetBranch(IRepository repository)
    {
      var component = base.GetBranch(repository);

      // All<Relationship>() is filtered with Where on the parent id, so only this type's direct
      // child relationships are included.
      component.Append(repository.All<Relationship>().Where(r => r.ParentId == Id));

      return component;
    }

    /// <summary>
    /// Computed on every read and never stored or serialized. Each read builds a new list of
    /// Relationship objects that have not been saved.
    /// </summary>
    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public List<Relationship> AvailableRelationshipInputs
    {
      get
      {
        var availableRelationshipInputs = new List<Relationship>();
        
        // When UseActiveRecord is false, the list stays empty.
        if ( UseActiveRecord )
        {
          // Loads every RelationshipType into a list and picks the first one whose
          // AssociationInputParentId is this Id and that can have associations. List.Find gives
          // null when none matches.
          var sample = Store.All(new RelationshipType()).ToList().Find( rt => rt.AssociationInputParentId == Id && rt.CanHaveRelationshipAssociation );

          // A null sample leaves the list empty. Otherwise the block runs the number of times
          // given by sample.Maximum, and each run receives a counter.
          sample.IsNotNull().If( () => sample.Maximum.Times( cntr => 
          {
            // Each entry gets a new Guid, so its Id differs on every read of the property. Order
            // takes the raw counter, while the name carries the counter plus one. With DisplayName
            // "Input" and counter 0, Order is 0 and the name is built from "Input" via SpaceAfter
            // and AppendAfter with "1".
            var newRelationship = new Relationship
            {
              Id = Guid.NewGuid(),
              Order = cntr,
              RelationshipType = RelationshipTypes.Association,
              Name = sample.DisplayName.SpaceAfter().AppendAfter( (cntr+1).ToString() ),
              TypeId = sample.Id
            };

            // Entries are added in the order the counter is produced.
            availableRelationshipInputs.Add( newRelationship );

          } ) );

        }

        // The result can be empty, but it is never null.
        return availableRelationshipInputs;
      }
    }

    /// <summary>
    /// Returns true only when typeId equals one of the six async or sync waveform ids for velocity,
    /// acceleration or generic dynamic. Any other id, Guid.Empty included, returns false.
    /// </summary>
    public static bool IsWaveformIntegrable( Guid typeId )
    {
      return typeId == AsyncWaveformVelocityType || typeId == SyncWaveformVelocityType || typeId == AsyncWaveformAccelType || typeId == SyncWaveformAccelType || typeId == AsyncWaveformGenericDynamicType || typeId == SyncWaveformGenericDynamicType;
    }
  }



}
