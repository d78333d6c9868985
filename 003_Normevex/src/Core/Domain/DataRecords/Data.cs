/*
 * Holds one measured sample: a float value, a timestamp and two 32-bit status words, serializable
 * through ProtoBuf and DataContract and queryable as a Record. The timestamp is normalized
 * whenever it is assigned, and Clone copies the raw fields.
 */
namespace Normevex.Core.Domain.DataRecords
{
	using Extensions;
	using Interfaces;
	using Model;
	using System;
	using System.Runtime.Serialization;
	using SubSonic.SqlGeneration.Schema;

    [ProtoBuf.ProtoContract]
    public class Data : Record, IRecordTime
    {
        private uint status;
        private float dataValue;
        private DateTime timestamp;
        private uint statusTwo;

        [ProtoBuf.ProtoMember(1)]
        [DataMember]
        [SubSonicIgnore]
        public uint Status
        {
            get => this.status;
            set => Set(ref this.status, value);
        }

        [ProtoBuf.ProtoMember(2)]
        [DataMember]
        public float Value
        {
            get => this.dataValue;
            set
            {
                this.dataValue = value;
                this.Change();
            }
        }

        [ProtoBuf.ProtoMember(3)]
        [DataMember]
        public DateTime TimeStamp
        {
            get => this.timestamp;
            set
            {
				// Every assigned time passes through ReconcileDateTime before it is stored, so the
				// getter returns the reconciled value rather than the raw input.
				value = TimeAndModeSetting.ReconcileDateTime(value);
                Set(ref this.timestamp, value);
            }
        }

        [ProtoBuf.ProtoMember(4)]
        [DataMember]
        [SubSonicIgnore]
        public uint StatusTwo
        {
            get => this.statusTwo;
            set => Set(ref this.statusTwo, value);
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Data>(this);
        }

        public override string ToString()
        {
            // Both status words print as eight hex digits, so a Status of 26 appears as 0000001A.
            return this.Id + ", " + this.Value + ", " + this.Status.ToString("X8") + ", " + this.StatusTwo.ToString("X8");
        }

        public DateTime GetRecordTime(bool isLatest)
        {
            // The isLatest flag is not used, and a Utc-kind timestamp comes back unchanged.
            return this.TimeStamp.ToUniversalTime();
        }

        public override T Clone<T>()
        {
            // Fields are copied directly rather than through the setters, so the timestamp is not
            // reconciled again and no Set or Change call runs. The as cast yields null when T is
            // not compatible with Data.
            return new Data { Id = Id, status = status, dataValue = dataValue, timestamp = timestamp, statusTwo = statusTwo } as T;
        }
    }
}
