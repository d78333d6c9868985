using System.IO;
using System.Runtime.Serialization;
using Autofac;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain.DataRecords
{
    [DataContract]
    [ProtoContract]
    public class ProtoLargeFileHeader : Record
    {
        #region members

        private long dataLength;
        private int count;

        #endregion
        #region properties

        [DataMember]
        [ProtoMember(1, DataFormat = DataFormat.FixedSize)]
        public long DataLength
        {
            get { return dataLength; }

            set { dataLength = value; }
        }

        [DataMember]
        [ProtoMember(2, DataFormat = DataFormat.FixedSize)]
        public int Count
        {
            get { return count; }

            set { count = value; }
        }

        #endregion
        #region methods

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ProtoLargeFileHeader>(this);
        }

        /// <summary>   
        /// Returns a string representation of the snapshot header    
        /// </summary>     
        public override string ToString()
        {
            return Id + ", " + DataLength + ", " + Count;
        }

        /// <summary>
        /// The normal method Record.ToStream(Stream, Context) will store this class
        /// using the entire length of the bytes of Length + the size of the serialized header
        /// This method overrides the base method and only uses the serialized size of the header
        /// </summary>
        /// <param name="destination"></param>
        public void ToStream(Stream destination)
        {
            // Copies only Id, DataLength and Count into a fresh instance, so no other state of
            // this record reaches the stream.
            ProtoLargeFileHeader p = new ProtoLargeFileHeader();
            p.Id = this.Id;
            p.DataLength = this.dataLength;
            p.Count = this.count;
            Serializer.SerializeWithLengthPrefix(destination, p, PrefixStyle.Base128);
        }

        public static ProtoLargeFileHeader FromStream(Stream source)
        {
            // Must match the Base128 prefix written by ToStream; returns null when the stream is
            // already at its end.
            return Serializer.DeserializeWithLengthPrefix<ProtoLargeFileHeader>(source, PrefixStyle.Base128);
        }
        #endregion
    }
}
