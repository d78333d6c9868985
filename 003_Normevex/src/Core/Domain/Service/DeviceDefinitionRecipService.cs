/*
 * Builds the recip scalar device's attribute list from a PI system device connection named "Recip
 * Scalars", an AF connection and an enabled flag keyed by the "RecipScalar" prefix.
 */
using System.Collections.Generic;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public class DeviceDefinitionRecipService : IAdapterDevice
    {
        public const string Prefix = "RecipScalar";
        private readonly bool isActive;
        private readonly string afServerName;
        private readonly string afDatabaseName;
        private readonly bool isCollecting;

        public DeviceDefinitionRecipService(string afServer, string afDatabase, bool active, bool collecting)
        {
            afServerName = afServer;
            afDatabaseName = afDatabase;
            isActive = active;
            isCollecting = collecting;
        }

        public IList<AssetAttribute> Get(in Guid<IAsset> id)
        {
            var deviceConnectionAttributes = new DeviceConnectionAttributes(DeviceType.PiSystem, "Recip Scalars", isCollecting);
            // The AF group is always created inactive, whatever server and database are given;
            // only the enabled group carries the active flag.
            var afConnectionAttributes = new AFConnectionAttributes(afServerName, afDatabaseName, false);
            var enabledAttributes = new EnabledAttributes(Prefix, isActive);

            // No keyed entries are overwritten afterwards, so no lookup can throw here.
            return new List<AssetAttribute>()
                   .Append(deviceConnectionAttributes.Get(in id))
                   .Append(afConnectionAttributes.Get(in id))
                   .Append(enabledAttributes.Get(in id));
        }
    }
}
