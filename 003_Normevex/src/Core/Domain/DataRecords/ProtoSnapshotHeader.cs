using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Autofac;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain.DataRecords
{
    [DataContract]
    [ProtoContract]
    public class ProtoSnapshotHeader : Record
    {
        #region members

        private DateTime startTime = DateTime.MinValue;
        private DateTime endTime = DateTime.MinValue;
        private long length;
        private uint crc;

        /// <summary>
        /// Not serialized; set by the reader and used only in the warning when a body fails its
        /// check.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public long DataPosition { get; set; }

        #endregion
        #region  properties

        [DataMember]
        [ProtoMember(1)]
        public long Length
        {
            get { return length; }

            set { length = value; }
        }

        /// <summary>
        ///  The time of the first record in the snapshot
        /// </summary>
        /// 
        [DataMember]
        [ProtoMember(2)]
        public DateTime StartTime
        {
            get { return startTime; }
            set
            {
                // Stored times pass through ReconcileDateTime, so a value read back may differ
                // from the one assigned; the protobuf reader also goes through this setter.
                value = TimeAndModeSetting.ReconcileDateTime(value);
                startTime = value;
            }
        }

        /// <summary>
        ///  The time of the last record in the snapshot
        /// </summary>
        /// 
        [DataMember]
        [ProtoMember(3)]
        public DateTime EndTime
        {
            get { return endTime; }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                endTime = value;
            }
        }

        public bool HasCRCChecked { get; set; }

        public bool IsGood { get; set; }

        [DataMember]
        [ProtoMember(4)]
        public uint CRC
        {
            get { return crc; }
            set { crc = value; }
        }

        public IList<Record> SnapshotBody { get; set; }

        #endregion
        #region methods

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ProtoSnapshotHeader>(this);
        }

        /// <summary>    
        ///     Calculates the CRC of the body of the snapshot record, it does not include the header
        /// </summary>     
        public void SetCRC(Stream stream)
        {
            // The CRC covers only the Length bytes of body from the current position; restoring
            // the position lets the caller read or write the body next.
            long currentPosition = stream.Position;

            CRC = CRC32.Calculate(stream, Length);
            stream.Position = currentPosition;
        }

        /// <summary>    
        ///     Calculates the CRC of the body of the snapshot record
        /// </summary>     
        /// <returns>The CRC of the body record</returns> 
        public bool CheckCRC(Stream stream)
        {
            // Skips the check when the stored CRC is zero, the body has already passed, or it was
            // already checked, so the result is cached and a zero CRC leaves IsGood unchanged.
            if (CRC != 0 && !IsGood && !HasCRCChecked)
            {
                // Remember position.
                var currentPosition = stream.Position;

                // Reads Length bytes from the current position, so the stream must sit at the
                // start of the body, just after the header.
                uint crc = CRC32.Calculate(stream, Length);
                // Go back.
                stream.Position = currentPosition;

                // Set before comparing so a failed check is not recomputed and logged again on
                // later calls.
                HasCRCChecked = true;

                IsGood = CRC == crc;
                if ( !IsGood)
                {
                    Log.AtWarning("Bad snapshot found in data: " + this.Id + " at position: " + this.DataPosition);
                }
                return IsGood;
            }
            return IsGood;
        }

        /// <summary>   
        /// Returns a string representation of the snapshot header    
        /// </summary>     
        public override string ToString()
        {
            return Id + ", " + Length + ", " + StartTime + ", " + EndTime;
        }

        /// <summary>
        /// The normal method Record.ToStream(Stream, Context) will store this class
        /// using the entire length of the bytes of Length + the size of the serialized header
        /// This method overrides the base method and only uses the serialized size of the header
        /// </summary>
        /// <param name="destination"></param>
        public void ToStream(Stream destination)
        {
            // The Base128 prefix holds only the header size; the body of Length bytes follows
            // separately and must be written by the caller.
            Serializer.SerializeWithLengthPrefix(destination, this, PrefixStyle.Base128);
        }

        public static ProtoSnapshotHeader FromStream(Stream source)
        {
            // This instance is replaced by the deserialized one; a stream at its end gives null.
            ProtoSnapshotHeader result = new ProtoSnapshotHeader();
            result = Serializer.DeserializeWithLengthPrefix<ProtoSnapshotHeader>(source, PrefixStyle.Base128);
            return result;
        }
 
        #endregion
    }
}
