/*
 * Builds the attribute list for an export device by appending a device connection group, a file
 * connection group and an enabled flag, the last two keyed by the "Export" prefix, and then
 * optionally overwriting the address entries.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public class DeviceDefinitionHDExporter : IAdapterDevice
    {
        /// <summary>
        /// Shared by the file connection and enabled groups so that their attributes carry the same
        /// prefix.
        /// </summary>
        public const string Prefix = "Export";
        private readonly bool isActive;
        private readonly string deviceName;
        private readonly string folderPath;
        private readonly string databaseName;
        private readonly bool isCollecting;

        public DeviceDefinitionHDExporter(string name, string folder, string database, bool active, bool collecting)
        {
            deviceName = name;
            folderPath = folder;
            databaseName = database;
            isActive = active;
            isCollecting = collecting;
        }

        /// <summary>
        /// Set this before calling Get; if it is left null or empty, the generated address entries
        /// are kept.
        /// </summary>
        public string IpAddress { get; set; }

        public int Port { get; set; }

        public IList<AssetAttribute> Get(in Guid<IAsset> id)
        {
            var deviceConnectionAttributes = new SetpointDeviceConnectionAttributes(DeviceType.Export, deviceName, isCollecting, false);
            var fileConnectionAttributes = new FileConnectionAttributes(Prefix, folderPath, databaseName, false);
            var enabledAttributes = new EnabledAttributes(Prefix, isActive);
            var attributesList = new List<AssetAttribute>()
                                 .Append(deviceConnectionAttributes.Get(in id))
                                 .Append(fileConnectionAttributes.Get(in id))
                                 .Append(enabledAttributes.Get(in id));

            // Only a non-empty IpAddress writes DeviceIPAddress and DevicePort, so Port is
            // otherwise ignored; First throws if no appended group supplies either key.
            if (IpAddress.IsNotNullOrEmpty())
            {
                attributesList.First(att => att.Key == "DeviceIPAddress").SetValue(IpAddress);
                attributesList.First(att => att.Key == "DevicePort").SetValue(Port);
            }

            return attributesList;
        }
    }
}
