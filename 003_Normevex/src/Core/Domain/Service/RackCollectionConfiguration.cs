using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// Connection settings of one collected device (older configurations; migration turns them
    /// into adapter devices). Its job settings are the RackJobConfiguration with the same
    /// RackConfigurationId.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class RackCollectionConfiguration : Record
    {
        private string rackName = string.Empty;
        private string ipAddress = string.Empty;
        private int port;
        private string deviceType = string.Empty;
        private string xcDatabaseName = string.Empty;
        private string piServerName = string.Empty;
        private string afRackAlias = string.Empty;
        private string rackRootName = string.Empty;
        private bool isJobAware;
        private bool isOfflineRack;
        private bool isReadFromHDEnabled;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<RackCollectionConfiguration>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string RackName
        {
            get { return rackName; }
            set { Set(ref rackName, value, nameof(RackName)); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string IPAddress
        {
            get { return ipAddress; }
            set { Set(ref ipAddress, value, nameof(IPAddress)); }
        }

        [DataMember]
        [ProtoMember(3)]
        public int Port
        {
            get { return port; }
            set { Set(ref port, value, nameof(Port)); }
        }

        /// <summary>
        /// "SETPOINT", "IMPORT", "EXPORT" or "PISYSTEM"; empty in old files means "SETPOINT".
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public string DeviceType
        {
            get { return deviceType; }
            set { Set(ref deviceType, value, nameof(DeviceType)); }
        }

        /// <summary>
        /// The file database the rack's data goes to (a full path for an export device).
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        public string XCDatabaseName
        {
            get { return xcDatabaseName; }
            set { Set(ref xcDatabaseName, value, nameof(XCDatabaseName)); }
        }

        [DataMember]
        [ProtoMember(6)]
        public string PIServerName
        {
            get { return piServerName; }
            set { Set(ref piServerName, value, nameof(PIServerName)); }
        }

        [DataMember]
        [ProtoMember(7)]
        public string AFRackAlias
        {
            get { return afRackAlias; }
            set { Set(ref afRackAlias, value, nameof(AFRackAlias)); }
        }

        [DataMember]
        [ProtoMember(8)]
        public string RackRootName
        {
            get { return rackRootName; }
            set { Set(ref rackRootName, value, nameof(RackRootName)); }
        }

        /// <summary>
        /// The rack runs in test-stand mode.
        /// </summary>
        [DataMember]
        [ProtoMember(9)]
        public bool IsJobAware
        {
            get { return isJobAware; }
            set { Set(ref isJobAware, value, nameof(IsJobAware)); }
        }

        /// <summary>
        /// The data comes from files, not from a live connection.
        /// </summary>
        [DataMember]
        [ProtoMember(10)]
        public bool IsOfflineRack
        {
            get { return isOfflineRack; }
            set { Set(ref isOfflineRack, value, nameof(IsOfflineRack)); }
        }

        [DataMember]
        [ProtoMember(11)]
        public bool IsReadFromHDEnabled
        {
            get { return isReadFromHDEnabled; }
            set { Set(ref isReadFromHDEnabled, value, nameof(IsReadFromHDEnabled)); }
        }
    }
}
