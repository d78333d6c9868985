/*
 * Builds the spectral band device's attribute list from a PI system device connection named
 * "Spectral Bands", an AF connection and an enabled flag keyed by the "SpectralBand" prefix.
 */
using System.Collections.Generic;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public class DeviceDefinitionSpectralBandService : IAdapterDevice
    {
        public const string Prefix = "SpectralBand";
        private readonly bool isActive;
        private readonly string afServerName;
        private readonly string afDatabaseName;
        private readonly bool isCollecting;

        public DeviceDefinitionSpectralBandService(string afServer, string afDatabase, bool active, bool collecting)
        {
            afServerName = afServer;
            afDatabaseName = afDatabase;
            isActive = active;
            isCollecting = collecting;
        }

        public IList<AssetAttribute> Get(in Guid<IAsset> id)
        {
            // The collecting flag from the constructor goes to the device connection group.
            var deviceConnectionAttributes = new DeviceConnectionAttributes(DeviceType.PiSystem, "Spectral Bands", isCollecting);
            // The AF group is created inactive, whatever server and database are given; the active
            // flag goes only to the enabled group.
            var afConnectionAttributes = new AFConnectionAttributes(afServerName, afDatabaseName, false);
            var enabledAttributes = new EnabledAttributes(Prefix, isActive);

            return new List<AssetAttribute>()
                .Append(deviceConnectionAttributes.Get(in id))
                .Append(afConnectionAttributes.Get(in id))
                .Append(enabledAttributes.Get(in id));
        }
    }
}
