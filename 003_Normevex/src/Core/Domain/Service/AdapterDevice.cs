using System.Collections.Generic;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// One device the collector serves (a rack, an importer, an exporter, the preferences...). Its
    /// settings are the AssetAttribute records whose ParentId is the device Id.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class AdapterDevice : Record
    {
        private string deviceType = string.Empty;
        private DeviceType deviceTypeEnum;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AdapterDevice>(this);
        }

        /// <summary>
        /// The device kind by name, as older configurations store it: "SETPOINT", "IMPORT",
        /// "EXPORT", "PISYSTEM".
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public string DeviceType
        {
            get { return deviceType; }
            set
            {
                Set(ref deviceType, value, nameof(DeviceType));
                // The collectors read the kind, which a device given only its older name (as the
                // migration of older racks gives it) takes from that name.
                if (deviceTypeEnum == Service.DeviceType.Unknown && value != null && Kinds.TryGetValue(value, out var kind))
                {
                    DeviceTypeEnum = kind;
                }
            }
        }

        private static readonly Dictionary<string, DeviceType> Kinds = new Dictionary<string, DeviceType>
        {
            { "SETPOINT", Service.DeviceType.Vc8000 },
            { "IMPORT", Service.DeviceType.Import },
            { "EXPORT", Service.DeviceType.Export },
            { "PISYSTEM", Service.DeviceType.PiSystem }
        };

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public DeviceType DeviceTypeEnum
        {
            get { return deviceTypeEnum; }
            set { Set(ref deviceTypeEnum, value, nameof(DeviceTypeEnum)); }
        }

        [IgnoreDataMember]
        [ProtoMember(2)]
        public int DeviceTypeId
        {
            get { return (int)deviceTypeEnum; }
            set { DeviceTypeEnum = (DeviceType)value; }
        }
    }
}
