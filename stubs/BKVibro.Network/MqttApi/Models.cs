// Stand-in for the rack vendor's network library (BKVibro.Network.MqttApi): only the members this
// project calls. Written from its callers.
using System;
using SetpointConnector.Data.DeviceConfig;

namespace BKVibro.Network.MqttApi
{
    /// <summary>
    /// One batch of records from the PI adapter, numbered in sequence.
    /// </summary>
    public class PiAdapterSnapshot
    {
        public ulong SequenceNumber { get; set; }

        /// <summary>
        /// A length-prefixed protobuf record set.
        /// </summary>
        public byte[] SnapshotRecords { get; set; }
    }

    /// <summary>
    /// When the licence service last heard from one device and when it expects it next.
    /// </summary>
    public class LicenseTrackerData
    {
        public DeviceType DeviceType { get; set; }

        public string SerialNumber { get; set; }

        public string Ip { get; set; }

        public DateTime TimeOfLastContact { get; set; }

        public DateTime ExpectedTimeOfNextContact { get; set; }
    }
}
