/*
 * Builds the setpoint rack's attribute list from seven connection groups appended in a fixed
 * order, then overwrites keyed entries with this instance's values. Constructor arguments fix
 * names, folders and activity flags, while the settable properties are read on each Get call and
 * take effect only if set before it. Every overwrite finds its entry with First, so each key must
 * be supplied by one of the appended groups or InvalidOperationException is thrown.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public class DeviceDefinitionSetpoint : IAdapterDevice
    {
        private readonly string deviceName;
        private readonly string deviceIpAddress;
        private readonly int devicePort;
        private readonly string afServerName;
        private readonly string afDatabaseName;
        private readonly string piServerName;
        private readonly bool afIsActive;
        private readonly string xcFolder;
        private readonly string xcDatabaseName;
        private readonly bool xcIsActive;
        private readonly string ddReadFolder;
        private readonly string ddWriteFolder;
        private readonly string ddDatabaseName;
        private readonly bool ddIsActive;
        private readonly bool remotingIsActive;
        private readonly bool isCollecting;

        /// <summary>
        /// Each parameter is stored as given in its field; here the data diode read folder comes
        /// before the write folder, matching the order the data diode group takes.
        /// </summary>
        public DeviceDefinitionSetpoint(string rackName, string ipAddress, int port, string afServer, string afDatabase, string piServer, bool activeAf, string folder, string database, bool activeXc, string ddReadFolder, string ddWriteFolder, string ddDatabase, bool activeDataDiode, bool activeRemote, bool collecting)
        {
            deviceName = rackName;
            deviceIpAddress = ipAddress;
            devicePort = port;
            afServerName = afServer;
            afDatabaseName = afDatabase;
            piServerName = piServer;
            afIsActive = activeAf;
            xcFolder = folder;
            xcDatabaseName = database;
            xcIsActive = activeXc;
            this.ddReadFolder = ddReadFolder;
            this.ddWriteFolder = ddWriteFolder;
            ddDatabaseName = ddDatabase;
            ddIsActive = activeDataDiode;
            remotingIsActive = activeRemote;
            isCollecting = collecting;

            // Defaulting to empty strings means AFRootPath and PIAlias are written as empty, not
            // null, when they are never set.
            AfRootName = string.Empty;
            PiAlias = string.Empty;
        }
        /// <summary>
        /// When true, Get writes the constructor's IP address and port over the generated entries.
        /// </summary>
        public bool Migration { get; set; }
        public string AfRootName { get; set; }
        public bool IsTestStandMode { get; set; }
        public string PiAlias { get; set; }
        public bool IsReadFromHdEnabled { get; set; }
        public bool IsAdaptiveCompressionEnabled { get; set; }
        public bool IsSetTimeEnabled { get; set; }

        public IList<AssetAttribute> Get(in Guid<IAsset> id)
        {
            // The setpoint group is built with collecting false; CollectionEnabled is overwritten
            // below from isCollecting.
            var setpointConnectionAttributes = new SetpointDeviceConnectionAttributes(DeviceType.Vc8000, deviceName, false, true);
            var deviceCollectionAttributes = new DeviceCollectionAttributes();
            var afConnectionAttributes = new AFConnectionAttributes(afServerName, afDatabaseName, afIsActive);
            // PI is created inactive here, regardless of the AF flag.
            var piConnectionAttributes = new PIConnectionAttributes(piServerName, false);
            var xcConnectionAttributes = new XcConnectionAttributes(xcFolder, xcDatabaseName, xcIsActive);
            var dataDiodeConnectionAttributes = new DataDiodeConnectionAttributes(ddReadFolder, ddWriteFolder, ddDatabaseName, ddIsActive);
            var remotingDataConnectionAttributes = new RemoteDataConnectionAttributes();

            var attributesList = new List<AssetAttribute>()
                           .Append(setpointConnectionAttributes.Get(in id))
                           .Append(deviceCollectionAttributes.Get(in id))
                           .Append(afConnectionAttributes.Get(in id))
                           .Append(piConnectionAttributes.Get(in id))
                           .Append(xcConnectionAttributes.Get(in id))
                           .Append(dataDiodeConnectionAttributes.Get(in id))
                           .Append(remotingDataConnectionAttributes.Get(in id));

            // The constructor's IP address and port reach the list only in migration mode;
            // otherwise the generated DeviceIPAddress and DevicePort values stay.
            if (Migration)
            {
                attributesList.First(att => att.Key == "DeviceIPAddress").SetValue(deviceIpAddress);
                attributesList.First(att => att.Key == "DevicePort").SetValue(devicePort);
            }

            // These eight entries are written on every call, whatever Migration is; a duplicate
            // key would only have its first entry set.
            attributesList.First(att => att.Key == "CollectionEnabled").SetValue(isCollecting);
            attributesList.First(att => att.Key == "AFRootPath").SetValue(AfRootName);
            attributesList.First(att => att.Key == "AFTestStandMode").SetValue(IsTestStandMode);
            attributesList.First(att => att.Key == "PIAlias").SetValue(PiAlias);
            // IsReadFromHdEnabled goes to IsRemoteDataSupported, while remotingIsActive goes to
            // IsRemoteDataSharingEnabled below.
            attributesList.First(att => att.Key == "IsRemoteDataSupported").SetValue(IsReadFromHdEnabled);
            attributesList.First(att => att.Key == "AdaptiveCompressionEnabled").SetValue(IsAdaptiveCompressionEnabled);
            attributesList.First(att => att.Key == "SetTimeEnabled").SetValue(IsSetTimeEnabled);
            attributesList.First(att => att.Key == "IsRemoteDataSharingEnabled").SetValue(remotingIsActive);

            return attributesList;
        }
    }
}
