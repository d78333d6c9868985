/*
 * A record serialized with protobuf-net that holds a comment text, the Guid of an asset and an
 * attached file's name and raw bytes.
 */
using System;
using System.Runtime.Serialization;
using Normevex.Core.Model;
using ProtoBuf;

namespace Setpoint.Core.Domain.CMS
{
    [ProtoContract]
    public class Annotation : Record
    {
        /// <summary>
        /// Starts as an empty string, so the getter returns "" and not null until a value is
        /// assigned.
        /// </summary>
        private string comment = "";
        [ProtoMember(1)][DataMember]
        public string Comment
        {
            get { return comment; }
            // Assigns through the base Record's Set helper with the name "Comment"; the other
            // properties store their values directly.
            set { this.Set(ref comment, value, "Comment"); }
        }

        [ProtoMember(2)]
        public Guid AssetId { get; set; }

        [ProtoMember(3)]
        public string FileName { get; set; }

        /// <summary>
        /// The byte array is serialized as a packed field.
        /// </summary>
        [ProtoMember(4, Options = MemberSerializationOptions.Packed)]
        public byte[] Data { get; set; }
    }
}
