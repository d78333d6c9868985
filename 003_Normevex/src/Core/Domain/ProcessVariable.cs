/*
 * Maps a process-variable input range onto a transducer's full-scale range. The input range runs
 * from BottomScaleInput to TopScaleInput, scaled by UMMInputConversion, and the linear mapping
 * yields the transducer's display scale factor and zero position. Update writes both values into a
 * Transducer. The Channel AfterCreate callback finds the first ProcessVariable under the channel's
 * transducer, calls Update and persists the transducer. Unit and UnitSetAnalogIn resolve from the
 * metadata store, while Transducer resolves through TransducerId.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class ProcessVariable : Record, IChild2, INavigable, IChild3
    {
        private Guid transducerId = Guid.Empty;
        public static readonly Guid DefaultTransducer = new Guid("0d8522b3-6816-4c55-a17d-eb0d9e2c05a9");

        public static readonly Guid DefaultAnalogInUnit = Guid.Parse("f5b50034-ffc6-468d-8468-40ad41253378");

        private float bottomScaleInput;
        private float topScaleInput;
        private float bottomFullScale;
        private float topFullScale;
        private static readonly Guid TMM_PV_TransducerType = Guid.Parse("d5affb7b-88e3-41d1-9542-77b7e637b700");
        private Guid unitIdScaleInput = Guid.Empty;
        private float ummInputConversion;
        [SubSonicIgnore]
        public static Guid UnitSetIdAnalogIn => new Guid("7e895fa1-7316-4eae-87e5-624c1c52a987");

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ProcessVariable>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid TransducerId
        {
            get { return transducerId; }
            set { Set(ref transducerId, value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "TransducerId")]
        public Transducer Transducer
        {
            get => ResolveFromAttribute<Transducer>(() => this.Transducer);
            set => Cache(value);
        }

        [DataMember]
        [ProtoMember(2)]

        public float BottomScaleInput
        {
            get { return bottomScaleInput; }
            set { Set(ref bottomScaleInput, value); }
        }

        [DataMember]
        [ProtoMember(3)]

        public float TopScaleInput
        {
            get { return topScaleInput; }
            set { Set(ref topScaleInput, value); }
        }

        [DataMember]
        [ProtoMember(4)]
        [UnitAssociation("UnitId", Source = "Transducer")]
        public float BottomFullScale
        {
            get { return bottomFullScale; }
            set { Set(ref bottomFullScale, value); }
        }

        [DataMember]
        [ProtoMember(5)]
        [UnitAssociation("UnitId", Source = "Transducer")]
        public float TopFullScale
        {
            get { return topFullScale; }
            set { Set(ref topFullScale, value); }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public float ScaleFactor
        {
            // Divides the input span by the unconverted full-scale span. For example, inputs 4 and
            // 20, UMMInputConversion 1 and full scale 0 to 100 give (20 − 4) / 100 = 0.16. Equal
            // full-scale values divide by zero and give infinity or NaN.
            get
            {
                var displayUnitFactor = 1.0f;
                return ((TopScaleInput * (displayUnitFactor * UMMInputConversion)) - (BottomScaleInput * (displayUnitFactor * UMMInputConversion))) / (TopFullScale - BottomFullScale);
            }
            set { }
        }


        /// <summary>
        /// Same ratio as ScaleFactor, but both full-scale values first pass through
        /// transducer.Unit.Convert. It therefore differs from the displayed factor whenever the
        /// unit conversion is not identity.
        /// </summary>
        private float BaseScaleFactor(Transducer transducer)
        {
            var displayUnitFactor = 1.0f;
            return ((TopScaleInput * (displayUnitFactor * UMMInputConversion)) - (BottomScaleInput * (displayUnitFactor * UMMInputConversion))) /
                        (transducer.Unit.Convert(TopFullScale) - transducer.Unit.Convert(BottomFullScale));
        }

        /// <summary>
        /// Takes the bottom input minus the converted bottom full scale times the base factor,
        /// divided by 1000. With the example above and an identity conversion, this gives (4 − 0 ×
        /// 0.16) / 1000 = 0.004.
        /// </summary>
        private float ZeroPosition(Transducer transducer)
        {
            return ((BottomScaleInput * UMMInputConversion) -
                    (transducer.Unit.Convert(BottomFullScale) * BaseScaleFactor(transducer)))/1000;
        }

        /// <summary>
        /// DisplayScaleFactor gets the unconverted ScaleFactor, while the zero position uses the
        /// converted base factor. The transducer is changed in memory only, so callers must store
        /// it.
        /// </summary>
        public void Update(Transducer transducer)
        {
            transducer.DisplayScaleFactor = this.ScaleFactor;
            var newZeroPosition = ZeroPosition(transducer);
            // For this transducer type the division by 1000 in ZeroPosition is undone, so the
            // example gives 4 instead of 0.004.
            if (transducer.TypeId == TMM_PV_TransducerType)
            {
                newZeroPosition = newZeroPosition * 1000;
            }
            transducer.ZeroPosition = newZeroPosition;
        }

        [DataMember]
        [ProtoMember(8)]
        public Guid UnitIdScaleInput
        {
            get { return unitIdScaleInput; }
            set { Set(ref unitIdScaleInput, value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "UnitIdScaleInput", IsStatic = true)]
        public Unit Unit
        {
            get => ResolveFromAttribute<Unit>(() => this.Unit, Metadata.Store);
            set => Cache(value);
        }
        
        [DataMember]
        [ProtoMember(11)]

        public float UMMInputConversion
        {
            get { return ummInputConversion;}
            set { Set(ref ummInputConversion, value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "UnitSetIdAnalogIn", IsStatic = true)]
        public UnitSet UnitSetAnalogIn
        {
            get => ResolveFromAttribute<UnitSet>(() => this.UnitSetAnalogIn, Metadata.Store);
            set { }
        }

        /// <summary>
        /// Works on the first ProcessVariable found under the channel's transducer, which need not
        /// be this instance. Nothing happens when the channel, its transducer or that process
        /// variable is missing.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Channel))]
        [UsedImplicitly]
        public void UpdateScaleFactorAndZeroPositionForPV(Channel chan)
        {
            if (chan.IsNotNull())
            {
                var transducer = chan.Store.Single<Transducer>(chan.TransducerId);

                if (transducer.IsNotNull())
                {
                    var pv = transducer.Store.GetSome<ProcessVariable>(Descriptor.Children<ProcessVariable>(transducer)).FirstOrDefault();
                    if (pv.IsNotNull())
                    {
                        pv.Update(transducer);

                        transducer.Store.Update(transducer);
                    }
                }
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [Parent(typeof(Transducer))]
        [DualPurpose("TransducerId")]
        public Guid ParentId
        {
            get { return TransducerId; }
            set { TransducerId = value; }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId => "ProcessVariable";

        public Record GetParent() { return Store.Single<Transducer>(ParentId); }
    }
}
