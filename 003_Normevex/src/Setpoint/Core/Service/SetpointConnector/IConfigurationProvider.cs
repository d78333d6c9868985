namespace Setpoint.Core.Service.SetpointConnector
{
    /// <summary>
    /// Settings read from the factory and customer configuration files.
    /// </summary>
    public interface IConfigurationProvider
    {
        void Load(string path = "", string customerConfigFile = "");

        T GetValue<T>(string inputKey, T defaultReturn);
    }
}
