using System;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// The sensor wired to a channel. The channel names it through its TransducerId, so the
    /// channel holding that id is the transducer's parent.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class Transducer : Record, INamed, ITyped
    {
        private string name = "Transducer";
        private Guid typeId = Guid.Empty;
        private Guid templateId = Guid.Empty;
        private Guid unitId = Guid.Empty;
        private float scaleFactor;
        private float displayScaleFactor;
        private float minimumOK;
        private float maximumOK;
        private float zeroPosition;
        private float orientation;
        private TransducerLocation direction;
        private TransducerPower power;
        private NormalThrustDirection normalThrustDirection;
        private TowardsTransducerVoltageChange towardsTransducerVoltageChange;
        private bool isRestrictedForFunctionalSafety;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Transducer>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, nameof(Name)); }
        }

        /// <summary>
        /// The transducer type (the Meta record).
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public Guid TypeId
        {
            get { return typeId; }
            set { Set(ref typeId, value, nameof(TypeId)); }
        }

        /// <summary>
        /// The template transducer this one was made from.
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        public Guid TemplateId
        {
            get { return templateId; }
            set { Set(ref templateId, value, nameof(TemplateId)); }
        }

        [DataMember]
        [ProtoMember(4)]
        public Guid UnitId
        {
            get { return unitId; }
            set { Set(ref unitId, value, nameof(UnitId)); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "UnitId", IsStatic = true)]
        public Unit Unit
        {
            get { return ResolveFromAttribute(() => Unit, Metadata.Store, "Unit"); }
            set { Cache(value, "Unit"); }
        }

        /// <summary>
        /// Millivolts per engineering unit.
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        public float ScaleFactor
        {
            get { return scaleFactor; }
            set { Set(ref scaleFactor, value, nameof(ScaleFactor)); }
        }

        /// <summary>
        /// The scale factor as shown to the user (a process variable writes its own here).
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public float DisplayScaleFactor
        {
            get { return displayScaleFactor; }
            set { Set(ref displayScaleFactor, value, nameof(DisplayScaleFactor)); }
        }

        /// <summary>
        /// Lowest transducer voltage that still counts as OK.
        /// </summary>
        [DataMember]
        [ProtoMember(7)]
        public float MinimumOK
        {
            get { return minimumOK; }
            set { Set(ref minimumOK, value, nameof(MinimumOK)); }
        }

        /// <summary>
        /// Highest transducer voltage that still counts as OK.
        /// </summary>
        [DataMember]
        [ProtoMember(8)]
        public float MaximumOK
        {
            get { return maximumOK; }
            set { Set(ref maximumOK, value, nameof(MaximumOK)); }
        }

        /// <summary>
        /// Transducer voltage at the zero position.
        /// </summary>
        [DataMember]
        [ProtoMember(9)]
        public float ZeroPosition
        {
            get { return zeroPosition; }
            set { Set(ref zeroPosition, value, nameof(ZeroPosition)); }
        }

        /// <summary>
        /// Mounting angle in degrees.
        /// </summary>
        [DataMember]
        [ProtoMember(10)]
        public float Orientation
        {
            get { return orientation; }
            set { Set(ref orientation, value, nameof(Orientation)); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public TransducerLocation Direction
        {
            get { return direction; }
            set { Set(ref direction, value, nameof(Direction)); }
        }

        [IgnoreDataMember]
        [ProtoMember(11)]
        public int DirectionId
        {
            get { return (int)direction; }
            set { Direction = (TransducerLocation)value; }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public TransducerPower Power
        {
            get { return power; }
            set { Set(ref power, value, nameof(Power)); }
        }

        [IgnoreDataMember]
        [ProtoMember(12)]
        public int PowerId
        {
            get { return (int)power; }
            set { Power = (TransducerPower)value; }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public NormalThrustDirection NormalThrustDirection
        {
            get { return normalThrustDirection; }
            set { Set(ref normalThrustDirection, value, nameof(NormalThrustDirection)); }
        }

        [IgnoreDataMember]
        [ProtoMember(13)]
        public int NormalThrustDirectionId
        {
            get { return (int)normalThrustDirection; }
            set { NormalThrustDirection = (NormalThrustDirection)value; }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public TowardsTransducerVoltageChange TowardsTransducerVoltageChange
        {
            get { return towardsTransducerVoltageChange; }
            set { Set(ref towardsTransducerVoltageChange, value, nameof(TowardsTransducerVoltageChange)); }
        }

        [IgnoreDataMember]
        [ProtoMember(14)]
        public int TowardsTransducerVoltageChangeId
        {
            get { return (int)towardsTransducerVoltageChange; }
            set { TowardsTransducerVoltageChange = (TowardsTransducerVoltageChange)value; }
        }

        /// <summary>
        /// Restricted transducers are not offered on functional-safety modules.
        /// </summary>
        [DataMember]
        [ProtoMember(15)]
        public bool IsRestrictedForFunctionalSafety
        {
            get { return isRestrictedForFunctionalSafety; }
            set { Set(ref isRestrictedForFunctionalSafety, value, nameof(IsRestrictedForFunctionalSafety)); }
        }

        /// <summary>
        /// The channel whose TransducerId is this transducer, or null without a store.
        /// </summary>
        public Record GetParent()
        {
            return Store?.All(new Channel()).FirstOrDefault(c => c.TransducerId == Id);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
