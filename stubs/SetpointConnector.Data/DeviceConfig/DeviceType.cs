// Stand-in for the rack connector's data library (SetpointConnector.Data.DeviceConfig): only the
// members this project calls. Written from its callers.
namespace SetpointConnector.Data.DeviceConfig
{
    /// <summary>
    /// Kind of device behind the connector, as its setups and licence tracker report it.
    /// </summary>
    public enum DeviceType
    {
        VCM,
        VCM3,
        Wireless,
        BKWBox,
    }
}
