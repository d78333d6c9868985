/*
 * Holds per-position settings of a Channel, keyed by ChannelId: normal thrust direction, ramp
 * angle, crossover, and whether to invalidate above the crossover. Parent resolves the Channel
 * from ChannelId. Both the ramp-angle flag and the validation read that channel's ChannelType
 * metadata, and the validation compares the direction with the first position on the paired dual
 * channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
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
    public class Position : Record, IChild2, IChild3, INavigable
    {
        private Guid channelId = Guid.Empty;

        private NormalThrustDirection normalThrustDirection;
        private float rampAngle;
        private float crossOverFrequency;
        private bool invalidateAboveCrossOver;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Position>(this);
        }

       
        /// <summary>
        /// Returns one validation that always yields an Advisory on NormalThrustDirection, where an
        /// empty message means it passed. It requires Parent to resolve and Parent.Meta to be a
        /// ChannelType, because the direct cast throws otherwise, unlike the as-cast in
        /// ChannelTypeUsesRampAngle.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            return new List<Func<IStore, Advisory>>
            {
               store =>
               {
                   var result = string.Empty;
                   var channelType = (ChannelType)Parent.Meta;
                   // Only dual channel types whose paired channel already has positions are
                   // checked, and the paired channel's first position is the reference.
                   if (channelType.IsDualChannel && Parent.DualChannel.IsNotNull() && Parent.DualChannel.Positions.Any())
                   {
                       switch (channelType.NormalThrustRule)
                       {
                           // Apposed fails when both directions are equal. Same passes its
                           // equality to Unless, whose action sets the failure message.
                           case NormalThrustRules.Apposed:
                               if (Parent.DualChannel.Positions.First().NormalThrustDirection == NormalThrustDirection)
                               {
                                   result = "Upscale Direction must be the oposite of channel B";
                               }

                               break;
                           case NormalThrustRules.Same:
                               (Parent.DualChannel.Positions.First().NormalThrustDirection == NormalThrustDirection).Unless(() =>
                               {
                                   result = "Must be the same";
                               });

                               break;
                       }
                   }

                   return new Advisory(Id, "NormalThrustDirection", result, "Pair", typeof(Channel));
               }
               
            };
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public NormalThrustDirection NormalThrustDirection
        {
            get { return normalThrustDirection; }
            set { Set(ref normalThrustDirection, value); }
        }

        /// <summary>
        /// Persisted int form of NormalThrustDirection, which is itself excluded from SubSonic and
        /// protobuf.
        /// </summary>
        [ProtoMember(1)]
        [IgnoreDataMember]
        public int NormalThrustDirectionId
        {
            get { return (int)NormalThrustDirection; }
            set { NormalThrustDirection = (NormalThrustDirection)value;  }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool ChannelTypeUsesRampAngle
        {
            // False when Parent or its ChannelType metadata is missing. The empty setter ignores
            // assignments, so this is read-only in effect.
            get { 
                var channelType = Parent?.Meta as ChannelType;
                return channelType != null && channelType.UseRampAngle; 
            }
            set { }
        }
        /// <summary>
        /// The 4–70 Range is tied through Metadata to ChannelTypeUsesRampAngle.
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        [Range(4.0f, 70, CheckMetadata = true)]
        [Metadata("ChannelTypeUsesRampAngle")]
        public float RampAngle
        {
            get { return rampAngle; }
            set { Set(ref rampAngle, value); }
        }

        [DataMember]
        [ProtoMember(3)]
        [Range(1, 10)]
        public float CrossOver
        {
            get { return crossOverFrequency; }
            set { Set(ref crossOverFrequency, value); }
        }

        [DataMember]
        [ProtoMember(4)]
        public bool InvalidateAboveCrossOver
        {
            get { return invalidateAboveCrossOver; }
            set { Set(ref invalidateAboveCrossOver, value); }
        }

        [DataMember]
        [ProtoMember(5)]
        public Guid ChannelId
        {
            get { return channelId; }
            set { Set(ref channelId, value); }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "ChannelId")]
        public Channel Parent => ResolveFromAttribute<Channel>(() => Parent);

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        [Parent(typeof(Channel))]
        [DualPurpose("ChannelId")]
        public Guid ParentId
        {
            get { return ChannelId; }
            set { ChannelId = value; }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId => "Position";

        public Record GetParent() { return Store.Single<Channel>(this.ChannelId); }

        public override INavigable GetParentNode() { return Parent; }
    }
}
