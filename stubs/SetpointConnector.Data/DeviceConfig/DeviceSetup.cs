// Stand-in for the rack connector's data library (SetpointConnector.Data.DeviceConfig): only the
// members this project calls. Written from its callers.
using System.Collections.Generic;

namespace SetpointConnector.Data.DeviceConfig
{
    /// <summary>
    /// The stored setup of one device, as the setup client returns it.
    /// </summary>
    public class DeviceSetup
    {
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Empty while the device is not registered.
        /// </summary>
        public string SerialNumber { get; set; } = string.Empty;

        public List<ModuleSetup> Modules { get; set; } = new List<ModuleSetup>();
    }

    /// <summary>
    /// One module of a device setup.
    /// </summary>
    public class ModuleSetup
    {
        public List<ChannelSetup> Channels { get; set; } = new List<ChannelSetup>();
    }

    /// <summary>
    /// One configured channel of a module; callers only check that there is one.
    /// </summary>
    public class ChannelSetup
    {
    }
}
