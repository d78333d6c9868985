/*
 * Builds the full attribute set for an import device by combining six attribute groups under one
 * parent id. The constructor only stores settings, and Get creates every group fresh on each call,
 * so each call yields new attribute Ids.
 */
using System.Collections.Generic;

using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public class DeviceDefinitionAFImporter : IAdapterDevice
    {
        /// <summary>
        /// Serves as the type string of the enabled group, giving the key "AfImporterEnabled".
        /// </summary>
        public const string Prefix = "AfImporter";

        private readonly bool isActive;
        private readonly string afServerName;
        private readonly string afDatabaseName;
        private readonly string piServerName;
        private readonly string fileName;
        private readonly bool isCollecting;

        public DeviceDefinitionAFImporter(string afServer, string afDatabase, string piServer, string file, bool active, bool collecting)
        {
            afServerName = afServer;
            afDatabaseName = afDatabase;
            piServerName = piServer;
            fileName = file;
            isActive = active;
            isCollecting = collecting;
        }

        public IList<AssetAttribute> Get(in Guid<IAsset> id)
        {
            // Only the enabled row takes isActive, and only the collection row takes isCollecting.
            // The AF, PI, XC and data diode groups are always created inactive, and the XC and
            // data diode groups get the file name as their database name with empty folders.
            var dconn = new DeviceConnectionAttributes(DeviceType.Import, "Import Device", isCollecting);
            var enabled = new EnabledAttributes(Prefix, isActive);
            var afconnect = new AFConnectionAttributes(afServerName, afDatabaseName, false);
            var piconnect = new PIConnectionAttributes(piServerName, false);
            var xcconn = new XcConnectionAttributes(string.Empty, fileName, false);
            var ddconn = new DataDiodeConnectionAttributes(string.Empty, string.Empty, fileName, false);
            // The data diode group is appended before the XC group, the reverse of the order in
            // which they are created.
            return new List<AssetAttribute>()
                .Append(dconn.Get(id))
                .Append(enabled.Get(id))
                .Append(afconnect.Get(id))
                .Append(piconnect.Get(id))
                .Append(ddconn.Get(id))
                .Append(xcconn.Get(id));
        }
    }
}
