/*
 * Builds the records that describe a front-panel setpoint adapter for a given hard-disk location.
 * Get creates one id and builds five attribute groups: enabled, SD, HD, remote data and setpoint
 * connection. It asks each group for its asset attributes under that id, then returns the
 * AdapterDevice record followed by those attributes.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.Serializers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public static class FrontPanelAdapterDevice
    {
        public const string InessPrefix = "FrontPanelIness";

        
        public static IList<Record> Get(string hdLocation)
        {
            // Every record shares this id, which is what links the attributes to the adapter
            // device.
            var creationId = Guid<IAsset>.NewGuid();

            EnabledAttributes ineffAttributes = new EnabledAttributes(InessPrefix, true);
            SdConnectionAttributes sdAttributes = new SdConnectionAttributes("", "", true);
            HdConnectionAttributes hdAttributes = new HdConnectionAttributes(hdLocation, "", true);
            RemoteDataConnectionAttributes remoteAttributes = new RemoteDataConnectionAttributes();
            SetpointDeviceConnectionAttributes setPointAttributes = new SetpointDeviceConnectionAttributes("SETPOINT", "Front Panel", true, false);

            
            var assetAttributes = new List<AssetAttribute>()
            .Append(ineffAttributes.Get(creationId))
            .Append(sdAttributes.Get(creationId))
            .Append(hdAttributes.Get(creationId))
            .Append(remoteAttributes.Get(creationId))
            .Append(setPointAttributes.Get(creationId));


            List<Record> outList = new List<Record>();
            // The device record goes first in the returned list.
            outList.Add(new AdapterDevice() { Id = creationId, DeviceType = "SETPOINT" });
            outList.Append(assetAttributes);
            return outList;
        }
        
    }
}
