/*
 * Builds the preference device's attribute list from seven connection groups appended in a fixed
 * order, then overwrites four keyed entries with this instance's settings. The constructor fixes
 * server, folder and activity values, while the three settable flags are read each time Get runs,
 * so they must be set before calling it.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public class DeviceDefinitionPreference : IAdapterDevice
    {
        private readonly string afServerName;
        private readonly string afDatabaseName;
        private readonly string piServerName;
        private readonly bool afIsActive;
        private readonly string xcFolder;
        private readonly bool xcIsActive;
        private readonly string ddWriteFolder;
        private readonly string ddReadFolder;
        private readonly bool ddIsActive;
        private readonly bool remotingIsActive;

        /// <summary>
        /// The data diode write folder comes before the read folder here, while the data diode
        /// group receives read first and then write.
        /// </summary>
        public DeviceDefinitionPreference(string afServer, string afDatabase, string piServer, bool activeAf, string folder, bool activeXc, string ddWriteFolder, string ddReadFolder, bool activeDataDiode, bool activeRemote)
        {
            afServerName = afServer;
            afDatabaseName = afDatabase;
            piServerName = piServer;
            afIsActive = activeAf;
            xcFolder = folder;
            xcIsActive = activeXc;
            this.ddWriteFolder = ddWriteFolder;
            this.ddReadFolder = ddReadFolder;
            ddIsActive = activeDataDiode;
            remotingIsActive = activeRemote;
        }

        public bool IsTestStandMode { get; set; }
        /// <summary>
        /// Written to the AdaptiveCompressionEnabled key, not to a key named after this property.
        /// </summary>
        public bool IsAdaptiveExceptionDeviationEnabled { get; set; }
        public bool IsSetTimeEnabled { get; set; }

        public IList<AssetAttribute> Get(in Guid<IAsset> id)
        {
            // The setpoint group gets an empty device name and both flags false, and the XC and
            // data diode groups below get empty database names.
            var setpointConnectionAttributes = new SetpointDeviceConnectionAttributes(DeviceType.Preference, "", false, false);
            var deviceCollectionAttributes = new DeviceCollectionAttributes();
            var afConnectionAttributes = new AFConnectionAttributes(afServerName, afDatabaseName, afIsActive);
            // The PI group's active flag is the AF flag, so AF and PI are enabled together.
            var piConnectionAttributes = new PIConnectionAttributes(piServerName, afIsActive);
            var xcConnectionAttributes = new XcConnectionAttributes(xcFolder, "", xcIsActive);
            var dataDiodeConnectionAttributes = new DataDiodeConnectionAttributes(ddReadFolder, ddWriteFolder, string.Empty, ddIsActive);
            var remotingDataConnectionAttributes = new RemoteDataConnectionAttributes();

            var attributesList = new List<AssetAttribute>()
                           .Append(setpointConnectionAttributes.Get(in id))
                           .Append(deviceCollectionAttributes.Get(in id))
                           .Append(afConnectionAttributes.Get(in id))
                           .Append(piConnectionAttributes.Get(in id))
                           .Append(xcConnectionAttributes.Get(in id))
                           .Append(dataDiodeConnectionAttributes.Get(in id))
                           .Append(remotingDataConnectionAttributes.Get(in id));

            // Each lookup uses First, which throws InvalidOperationException if none of the
            // appended groups supplied that key; a duplicate key would only have its first entry
            // set.
            attributesList.First(att => att.Key == "IsRemoteDataSharingEnabled").SetValue(remotingIsActive);
            attributesList.First(att => att.Key == "SetTimeEnabled").SetValue(IsSetTimeEnabled);
            attributesList.First(att => att.Key == "AdaptiveCompressionEnabled").SetValue(IsAdaptiveExceptionDeviationEnabled);

            attributesList.First(att => att.Key == "AFTestStandMode").SetValue(IsTestStandMode);
            return attributesList;
        }
    }
}
