/*
 * Holds a record that refers to one channel by its id.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using Normevex.Core.Interfaces;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [ProtoContract]
    [DataContract]
    public class ChannelReference : Record
    {
        private Guid channelId = Guid.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ChannelReference>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid ChannelId
        {
            get { return channelId; }
            // Unlike the other records' properties, this setter assigns the field directly without
            // calling Set.
            set { channelId = value; }
        }
    }
}
