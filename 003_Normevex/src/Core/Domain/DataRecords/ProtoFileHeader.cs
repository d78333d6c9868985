/*
 * Writes and reads a header holding a record Id and a FileInterpretationType as one
 * length-prefixed protobuf message, so it can lead a stream that carries further content.
 */
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.DataRecords
{
    [DataContract]
    [ProtoContract]
    public class ProtoFileHeader : Record
    {
        private FileInterpretationType interpretationType;

        /// <summary>
        /// The id that can be stored as a member of this data contract.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public int InterpretationTypeId
        {
            // Only this int form is a protobuf member, so the enum travels as its number; the
            // setter casts any int without a range check.
            get
            {
                return (int)this.interpretationType;
            }
            set
            {
                this.InterpretationType = (FileInterpretationType)value;
            }
        }

        /// <summary>
        /// The enumeration equivalent of interpretation type id.
        /// </summary>
        [DataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public FileInterpretationType InterpretationType
        {
            get { return this.interpretationType; }
            set { this.Set(ref interpretationType, value); }
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ProtoFileHeader>(this);
        }

        public void ToStream(Stream destination)
        {
            // A fresh header with only Id and the type is written with a Base128 length prefix,
            // the same prefix style FromStream reads back.
            ProtoFileHeader header = new ProtoFileHeader { Id = this.Id, InterpretationType = this.interpretationType };
            Serializer.SerializeWithLengthPrefix(destination, header, PrefixStyle.Base128);
        }

        public static ProtoFileHeader FromStream(Stream source)
        {
            return Serializer.DeserializeWithLengthPrefix<ProtoFileHeader>(source, PrefixStyle.Base128);
        }
    }
}
