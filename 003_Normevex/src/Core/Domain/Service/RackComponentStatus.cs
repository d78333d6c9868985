using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// The state of one collector component (the rack link, a file writer...) of a rack.
    /// AdapterRackRecordId is the rack configuration, ParentId the record the status reports on.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class RackComponentStatus : Record
    {
        private Guid adapterRackRecordId = Guid.Empty;
        private Guid parentId = Guid.Empty;
        private string name = string.Empty;
        private string type = string.Empty;
        private RackConfigurationState state;
        private int status;
        private string errorString = string.Empty;
        private int displayOrder;
        private DateTime rackTime = DateTime.MinValue;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<RackComponentStatus>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid AdapterRackRecordId
        {
            get { return adapterRackRecordId; }
            set { Set(ref adapterRackRecordId, value, nameof(AdapterRackRecordId)); }
        }

        [DataMember]
        [ProtoMember(2)]
        public Guid ParentId
        {
            get { return parentId; }
            set { Set(ref parentId, value, nameof(ParentId)); }
        }

        [DataMember]
        [ProtoMember(3)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, nameof(Name)); }
        }

        /// <summary>
        /// The component kind, e.g. "RACK".
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public string Type
        {
            get { return type; }
            set { Set(ref type, value, nameof(Type)); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public RackConfigurationState State
        {
            get { return state; }
            set { Set(ref state, value, nameof(State)); }
        }

        [IgnoreDataMember]
        [ProtoMember(5)]
        public int StateId
        {
            get { return (int)state; }
            set { State = (RackConfigurationState)value; }
        }

        /// <summary>
        /// A DataStatus value.
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public int Status
        {
            get { return status; }
            set { Set(ref status, value, nameof(Status)); }
        }

        [DataMember]
        [ProtoMember(7)]
        public string ErrorString
        {
            get { return errorString; }
            set { Set(ref errorString, value, nameof(ErrorString)); }
        }

        /// <summary>
        /// Sort key among the components (a StatusDisplayOrder value).
        /// </summary>
        [DataMember]
        [ProtoMember(8)]
        public int DisplayOrder
        {
            get { return displayOrder; }
            set { Set(ref displayOrder, value, nameof(DisplayOrder)); }
        }

        /// <summary>
        /// The device clock at the last update.
        /// </summary>
        [DataMember]
        [ProtoMember(9)]
        public DateTime RackTime
        {
            get { return rackTime; }
            set { Set(ref rackTime, value, nameof(RackTime)); }
        }
    }
}
