/*
 * Stores one channel's phase trigger settings (threshold, hysteresis, event ratio and related
 * flags) as a record whose parent is a Channel, reached through ChannelId. It is serialized both
 * as a data contract and with numbered protobuf members; the two enum properties reach protobuf
 * only through int shadow properties. Setting Ratio on an active record first writes the new value
 * to the Speed child of the channel's primary measurement inside a store transaction. Two
 * validations compare the ratio with zero and with the dual channel's trigger. A callback after a
 * Transducer is created recentres an out-of-range threshold within that transducer's OK band.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    [DataContract, ProtoContract]
    public class PhaseTrigger : Record, IChild2, INavigable, IChild3
    {
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<PhaseTrigger>(this);
        }

        /// <summary>
        /// Each validation takes the store and always returns an Advisory; its message stays empty
        /// unless that check's condition is met.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            return new List<Func<IStore, Advisory>>(){MatchingEventRatio, NegativeOrZeroEventRatio};
        }

        private Advisory MatchingEventRatio(IStore store)
        {
            string message = string.Empty;
            if (Parent.DualChannel != null)
            {
                // Takes the first trigger whose parent is the dual channel; if there is none, no
                // message is set.
                var dualChannelParent = store.All(new PhaseTrigger()).FirstOrDefault(p => p.ParentId == Parent.DualChannel.Id);
                // The 0.0001 tolerance absorbs float rounding: ratios 1.0 and 1.00005 pass, while
                // 1.0 and 1.001 give the message.
                if (dualChannelParent != null && Math.Abs(Ratio - dualChannelParent.Ratio) > 0.0001f)
                {
                    message = "MatchingEventRatio".Translate();
                }
            }

            // The advisory is keyed on ParentId with typeof(Channel), so it is reported against
            // the owning channel rather than this trigger.
            return new Advisory(ParentId, "MatchingEventRatio", message, "MatchingEventRatio", typeof(Channel));
        }

        private Advisory NegativeOrZeroEventRatio(IStore store)
        {
            string message = string.Empty;
            // Zero is included, so both 0 and -0.5 give the message.
            if (Ratio <= 0)
            {
                message = "NegativeOrZeroEventRatio".Translate();
            }

            return new Advisory(ParentId, "NegativeOrZeroEventRatio", message, "NegativeOrZeroEventRatio", typeof(Channel));
        }

        /// <summary>
        /// These limits feed the Range attributes on Threshold and Hysteresis below.
        /// </summary>
        public const float MinimumHysteresis = 0.2f;
        public const float MaximumHysteresis = 2.5f;
        public const float MinimumThreshold = -19f;
        public const float MaximumThreshold = 19f;
        public const int SharedChannelNumber = 3;
        public const int MinimumSharedSlot = 3;
        public const int MaximumSharedSlot = 8;

        [DataMember, ProtoMember(1)]
        public Guid ChannelId
        {
            get { return channelId; }
            set { Set(ref channelId, value); }
        }
        private Guid channelId = Guid.Empty;

        [DataMember, ProtoMember(2), Range(MinimumThreshold, MaximumThreshold)]
        public float Threshold
        {
            get { return threshold; }
            set { Set(ref threshold, value); }
        }
        private float threshold;

        [DataMember, ProtoMember(3), Range(MinimumHysteresis, MaximumHysteresis)]
        public float Hysteresis
        {
            get { return hysteresis; }
            set { Set(ref hysteresis, value); }
        }
        private float hysteresis;

        [DataMember, ProtoMember(4)]
        public bool UseAutoThreshold
        {
            get { return useAutoThreshold; }
            set { Set(ref useAutoThreshold, value); }
        }
        private bool useAutoThreshold;

        [DataMember, SubSonicIgnore, ProtoIgnore]
        public TriggerType TriggerType
        {
            get { return triggerType; }
            set { Set(ref triggerType, value); }
        }
        private TriggerType triggerType;

        /// <summary>
        /// TriggerType carries ProtoIgnore and this property carries IgnoreDataMember, so each
        /// serializer writes the trigger type only once: protobuf as int member 5, the data
        /// contract as the enum.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(5)]
        public int TriggerTypeId
        {
            get { return (int)TriggerType; }
            set { TriggerType = (TriggerType)value; }
        }

        /// <summary>
        /// DefaultValue(1f) agrees with the field initializer, so an unset ratio reads as 1.
        /// </summary>
        [DataMember, ProtoMember(6), DefaultValue(1f)]
        public float Ratio
        {
            get { return ratio; }
            // UpdateMeasurements must run before Set, because its "unchanged" check compares the
            // incoming value against the field while it still holds the old ratio.
            set { UpdateMeasurements(value); Set(ref ratio, value); }
        }
        private float ratio = 1f;

        [DataMember, ProtoMember(7), Range(0f, 30f)]
        public float PercentChange
        {
            get { return percentChange; }
            set { Set(ref percentChange, value); }
        }
        private float percentChange;

        [DataMember, ProtoMember(8)]
        public bool IsLocal
        {
            get { return isLocal; }
            set { Set(ref isLocal, value); }
        }
        private bool isLocal;

        [DataMember, ProtoMember(9)]
        public bool EnablePercentChange
        {
            get { return enablePercentChange; }
            set { Set(ref enablePercentChange, value); }
        }
        private bool enablePercentChange;

        [DataMember, ProtoMember(10)]
        public bool IsLeadTransducer
        {
            get { return isLeadTransducer; }
            set { Set(ref isLeadTransducer, value); }
        }
        private bool isLeadTransducer;

        [DataMember, SubSonicIgnore, ProtoIgnore]
        public DirectionOfRotation DirectionOfRotation
        {
            get { return directionOfRotation; }
            set { Set(ref directionOfRotation, value); }
        }
        private DirectionOfRotation directionOfRotation;

        /// <summary>
        /// Same pattern as TriggerTypeId: DirectionOfRotation travels through protobuf as int
        /// member 11.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(11)]
        public int DirectionOfRotationId
        {
            get { return (int)DirectionOfRotation; }
            set { DirectionOfRotation = (DirectionOfRotation)value; }
        }

        [DataMember, ProtoMember(12)]
        public bool IsRecipEventWheel
        {
            get { return isRecipEventWheel; }
            set { Set(ref isRecipEventWheel, value); }
        }
        private bool isRecipEventWheel;

        [DataMember, ProtoMember(13)]
        public bool IsSimulated
        {
            get { return isSimulated; }
            set { Set(ref isSimulated, value); }
        }
        private bool isSimulated;

        [DataMember, ProtoMember(14)]
        public float RunningSpeedRpm
        {
            get { return runningSpeedRpm; }
            set { Set(ref runningSpeedRpm, value); }
        }
        private float runningSpeedRpm;

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore, Value(Name = "ChannelId")]
        public Channel Parent { get { return ResolveFromAttribute(() => Parent); } }
        /// <summary>
        /// ParentId is an alias for ChannelId, so writes go through ChannelId's setter.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore, Parent(typeof(Channel)), DualPurpose("ChannelId")]
        public Guid ParentId
        {
            get { return ChannelId; }
            set { ChannelId = value; }
        }

        private void UpdateMeasurements(float value)
        {
            // Skipped for records that are not active or when the value is unchanged; for example,
            // setting 2 when the ratio is already 2 opens no transaction.
            if (!UseActiveRecord || ratio.Equals(value))
            {
                return;
            }

            Store.BeginTransaction(s =>
            {
                // Only the primary measurement's speed is kept in step; if the channel has none,
                // the transaction does nothing.
                var primaryMeasurement = Parent.MeasurementsConfig.FirstOrDefault(m => m.IsPrimary);
                if (primaryMeasurement != null)
                {
                    // First requires the primary measurement to have at least one Speed child and
                    // throws otherwise.
                    var speed = Store.GetSome<Speed>(Descriptor.Children<Speed>(primaryMeasurement)).First();
                    // This uses the incoming value, since the Ratio property still holds the old
                    // value until Set runs after this method returns.
                    speed.Ratio = value;
                    s.Update(speed);
                }
            });
        }

        [IgnoreDataMember, SubSonicIgnore]
        public object RelativeId { get { return "PhaseTrigger"; } }

        public Record GetParent()
        {
            return Parent;
        }

        /// <summary>
        /// After a Transducer is created, finds the channel using it and that channel's first
        /// trigger, and stops quietly if either is missing.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Transducer))]
        public void DefaultThresholdOnInvalid(Transducer transducer)
        {
            var channel = transducer.Store.All(new Channel()).FirstOrDefault(c => c.TransducerId == transducer.Id);
            if (channel == null) return;

            var trigger = transducer.Store.All(new PhaseTrigger()).FirstOrDefault(pt => pt.ChannelId == channel.Id);
            if (trigger == null) return;

            // The OK bounds are inclusive: a threshold equal to MinimumOK or MaximumOK is kept.
            if (transducer.MaximumOK < trigger.Threshold || transducer.MinimumOK > trigger.Threshold)
            {
                // Midpoint of the OK band; with MinimumOK -10 and MaximumOK 2, a threshold of 5
                // becomes -10 + 12 / 2 = -4.
                trigger.Threshold = transducer.MinimumOK + ((transducer.MaximumOK - transducer.MinimumOK) / 2.0f);
                transducer.Store.Update(trigger);
            }
        }
    }
}
