/*
 * Defines a bearing record that can be serialized as a data contract, as protobuf and through
 * SubSonic mapping. Channel references are kept as typed Guid<IAsset> ids, while plain-Guid twins
 * carry them through serialization. Every backing field is written through Set from the Record
 * base. The enum location travels to protobuf as an int, and ParentId is a second name for
 * ModuleId. GetQuery returns a RecordQuery over the instance.
 */
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using Normevex.Core.Model.Meta;
using SubSonic.SqlGeneration.Schema;
using ProtoBuf;

namespace Normevex.Core.Domain.CMS
{
    [DataContract]
    [ProtoContract]
    public class Bearing : Record, IChild2, IAsset, INamed
    {
        [DataMember]
        [ProtoMember(1)]
        public Guid FirstChannelIdRaw
        {
            get { return FirstChannelId.RawGuid; }
            set { FirstChannelId = new Guid<IAsset>(value); }
        }

        /// <summary>
        /// Kept out of every serializer and out of SubSonic mapping; FirstChannelIdRaw carries its
        /// value instead.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid<IAsset> FirstChannelId { get { return firstChannelId; } set { Set(ref firstChannelId, value); } }
        private Guid<IAsset> firstChannelId = Guid<IAsset>.Empty;

        /// <summary>
        /// Navigation property linked to FirstChannelId by the Value attribute and never
        /// serialized. The getter hands Resolve a lambda naming this property, and the setter
        /// passes the given channel to Cache.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "FirstChannelId")]
        public Channel FirstChannel { get { return Resolve(() => FirstChannel); } set { Cache(value); } }

        [DataMember]
        [ProtoMember(2)]
        public Guid SecondChannelIdRaw
        {
            get { return SecondChannelId.RawGuid; }
            set { SecondChannelId = new Guid<IAsset>(value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid<IAsset> SecondChannelId { get { return secondChannelId; } set { Set(ref secondChannelId, value); } }
        private Guid<IAsset> secondChannelId = Guid<IAsset>.Empty;

        /// <summary>
        /// Same shape as FirstChannel, but the getter calls ResolveFromAttribute rather than
        /// Resolve.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "SecondChannelId")]
        public Channel SecondChannel { get { return ResolveFromAttribute(() => SecondChannel); } set { Cache(value); } }

        /// <summary>
        /// The UnitAssociation attribute pairs this value with HorizontalBearingClearanceUnitId by
        /// property name. Renaming either side means updating the string.
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        [UnitAssociation("HorizontalBearingClearanceUnitId")]
        public float HorizontalBearingClearance { get => horizontalBearingClearance; set => Set(ref horizontalBearingClearance, value); }
        private float horizontalBearingClearance;

        [DataMember]
        [ProtoMember(4)]
        [UnitAssociation("VerticalBearingClearanceUnitId")]
        public float VerticalBearingClearance { get => verticalBearingClearance; set => Set(ref verticalBearingClearance, value); }
        private float verticalBearingClearance;

        [DataMember]
        [ProtoMember(5)]
        public string Name { get { return name; } set { Set(ref name, value); } }
        private string name = String.Empty;

        [DataMember]
        [ProtoMember(6)]
        [ScaleType("")]
        public Guid HorizontalBearingClearanceUnitId { get => horizontalBearingClearanceUnitId; set => Set(ref horizontalBearingClearanceUnitId, value); }
        private Guid horizontalBearingClearanceUnitId = Guid.Empty;

        [DataMember]
        [ProtoMember(7)]
        [ScaleType("")]
        public Guid VerticalBearingClearanceUnitId { get => verticalBearingClearanceUnitId; set => Set(ref verticalBearingClearanceUnitId, value); }
        private Guid verticalBearingClearanceUnitId = Guid.Empty;

        [DataMember]
        [ProtoMember(8)]
        public string MachineOrientation { get { return machineOrientation; } set { Set(ref machineOrientation, value); } }
        private string machineOrientation = String.Empty;

        /// <summary>
        /// The data contract sends the enum itself, while protobuf and SubSonic skip it.
        /// ShaftReferenceLocationId carries the value for protobuf.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ShaftReferenceLocation ShaftReferenceLocation { get => shaftReferenceLocation; set => Set(ref shaftReferenceLocation, value); }
        private ShaftReferenceLocation shaftReferenceLocation;

        /// <summary>
        /// Protobuf tag 9 stores the enum as its underlying int. The setter casts with no range
        /// check, so reading 7 stores (ShaftReferenceLocation)7 even if no member has that value.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(9)]
        public int ShaftReferenceLocationId { get => (int)ShaftReferenceLocation; set => ShaftReferenceLocation = (ShaftReferenceLocation)value; }

        [DataMember]
        [ProtoMember(10)]
        public Guid ModuleId { get => moduleId; set => Set(ref moduleId, value); }
        private Guid moduleId = Guid.Empty;

        [DataMember]
        [ProtoMember(11)]
        public float PlotDistance { get => plotDistance; set => Set(ref plotDistance, value); }
        private float plotDistance;

        [DataMember]
        [ProtoMember(12)]
        public Guid PlotDistanceUnitId { get => plotDistanceUnitId; set => Set(ref plotDistanceUnitId, value); }
        private Guid plotDistanceUnitId = Guid.Empty;

        [DataMember]
        [ProtoMember(13)]
        public int MachineOrder { get => machineOrder; set => Set(ref machineOrder, value); }
        private int machineOrder;

        /// <summary>
        /// One-based view of the zero-based MachineOrder, and never serialized. MachineOrder 0
        /// shows as 1, and entering 3 stores 2.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public int MachineOrderUI { get => MachineOrder + 1; set => MachineOrder = value - 1; }

        [DataMember]
        [ProtoMember(14)]
        public float OuterRaceBallPassFrequency { get => outerRaceBallPassFrequency; set => Set(ref outerRaceBallPassFrequency, value); }
        private float outerRaceBallPassFrequency;

        [DataMember]
        [ProtoMember(15)]
        public float InnerRaceBallPassFrequency { get => innerRaceBallPassFrequency; set => Set(ref innerRaceBallPassFrequency, value); }
        private float innerRaceBallPassFrequency;

        [DataMember]
        [ProtoMember(16)]
        public float BallSpinFrequency { get => ballSpinFrequency; set => Set(ref ballSpinFrequency, value); }
        private float ballSpinFrequency;

        [DataMember]
        [ProtoMember(17)]
        public float TwiceBallSpinFrequency { get => twiceBallSpinFrequency; set => Set(ref twiceBallSpinFrequency, value); }
        private float twiceBallSpinFrequency;

        [DataMember]
        [ProtoMember(18)]
        public string Manufacturer { get => manufacturer; set => Set(ref manufacturer, value); }
        private string manufacturer = String.Empty;

        [DataMember]
        [ProtoMember(19)]
        public string Model { get => model; set => Set(ref model, value); }
        private string model = String.Empty;


        #region Children & Parent memebers

        /// <summary>
        /// Alias for ModuleId, so reading or writing either reads or writes the same field. The
        /// attributes mark Module as the parent type and name ModuleId as the shared column.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Parent(typeof(Module))]
        [DualPurpose("ModuleId")]
        public Guid ParentId { get { return ModuleId; } set { ModuleId = value; } }

        #endregion

        /// <summary>
        /// Builds a RecordQuery typed to Bearing around this instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Bearing>(this);
        }

    }
}
