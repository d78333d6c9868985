/*
 * Holds per-rack job flags tied to one rack collection configuration through RackConfigurationId,
 * which the rack collection view joins on. Queries are plain RecordQuery lookups.
 */
namespace Normevex.Core.Domain.Service {
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;
    using System;
    using System.Runtime.Serialization;

    [ProtoContract]
    public class RackJobConfiguration : Record {
        #region Query

        protected override IQueryableRecord GetQuery() {
            return new RecordQuery<RackJobConfiguration>(this);
        }

        #endregion
        /// <summary>
        /// Stays Guid.Empty until assigned, so a new job matches no configuration in that join.
        /// </summary>
        Guid rackConfigId = Guid.Empty;
        bool isSetRackTimeSuppressed;
        bool isAdaptiveCompression;
        bool isCollecting;

        /// <summary>
        /// ProtoMember numbers 1 to 4 identify fields on the wire, so renumbering them would break
        /// reading previously serialized data.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid RackConfigurationId {
            get { return rackConfigId; }
            set { Set(ref rackConfigId, value); }
        }

        [DataMember]
        [ProtoMember(2)]
        public bool IsCollecting {
            get { return isCollecting; }
            set { Set(ref isCollecting, value); }
        }

        [DataMember]
        [ProtoMember(3)]
        public bool IsAdaptiveCompression {
            get { return isAdaptiveCompression; }
            set { Set(ref isAdaptiveCompression, value); }
        }

        [DataMember]
        [ProtoMember(4)]
        public bool IsSetRackTimeSuppressed {
            get { return isSetRackTimeSuppressed; }
            set { Set(ref isSetRackTimeSuppressed, value); }
        }
    }
}
