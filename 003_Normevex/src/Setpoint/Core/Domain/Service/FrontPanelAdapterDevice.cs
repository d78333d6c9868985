/*
 * Builds the record set for a front panel device. All records are tied to one freshly generated
 * id: a Vc8000 AdapterDevice plus asset attributes for enablement, SD connection, HD connection,
 * remote data and Setpoint device connection. The HD connection attributes are given the caller's
 * historic data location. Each call produces a new id, so two calls describe two distinct devices.
 */
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Setpoint.Core.Domain.Service
{
    public static class FrontPanelAdapterDevice
    {
        public const string InessPrefix = "FrontPanelIness";

        /// <summary>
        ///     Gets the front panel adapter device
        /// </summary>
        /// <param name="hdLocation">The root folder location of the historc data</param>
        /// <returns>The front panel AdapterDevice and its Asset Attributes</returns>
        public static IList<Record> Get(string hdLocation)
        {
            // One id is shared by the device and every attribute, which is what links the
            // attributes to this AdapterDevice.
            var parentAssetId = Guid<IAsset>.NewGuid();
            // The prefix constant is passed into the enablement attributes.
            var enabledAttributes = new EnabledAttributes(InessPrefix, true);
            var sdConnectionAttributes = new SdConnectionAttributes("", "", true);
            var hdConnectionAttributes = new HdConnectionAttributes(hdLocation, "", true);
            var remoteDataConnectionAttributes = new RemoteDataConnectionAttributes();
            var setpointDeviceConnectionAttributes =
                new SetpointDeviceConnectionAttributes(DeviceType.Vc8000, "Front Panel", true, false);

            var assetAttributes = new List<AssetAttribute>()
                .Append(enabledAttributes.Get(parentAssetId))
                .Append(sdConnectionAttributes.Get(parentAssetId))
                .Append(hdConnectionAttributes.Get(parentAssetId))
                .Append(remoteDataConnectionAttributes.Get(parentAssetId))
                .Append(setpointDeviceConnectionAttributes.Get(parentAssetId));

            // The device record is placed first in the result list, ahead of the asset attributes.
            var result = new List<Record>
            {
                new AdapterDevice
                {
                    Id = parentAssetId,
                    DeviceTypeEnum = DeviceType.Vc8000
                }
            };

            result.Append(assetAttributes);

            return result;
        }
    }
}
