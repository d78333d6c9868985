// Stand-in for the rack vendor's network library (BKVibro.Network.Clients.Mqtt): only the members
// this project calls. Written from its callers. There is no broker here: connecting always fails.
using System.Threading.Tasks;

namespace BKVibro.Network.Clients.Mqtt
{
    /// <summary>
    /// The MQTT link to a broker. It is configured through <see cref="ConfigurationBuilder"/>, but
    /// it never connects.
    /// </summary>
    public class MqttNetworkClientWrapper
    {
        public MqttNetworkClientWrapper()
        {
            ConfigurationBuilder = new MqttClientConfigurationBuilder();
        }

        public MqttClientConfigurationBuilder ConfigurationBuilder { get; }

        /// <summary>
        /// The settings given so far through <see cref="ConfigurationBuilder"/>.
        /// </summary>
        public MqttClientConfiguration Configuration
        {
            get { return ConfigurationBuilder.Configuration; }
        }

        /// <summary>
        /// Always false: no broker is reachable.
        /// </summary>
        internal bool IsConnected
        {
            get { return false; }
        }

        /// <summary>
        /// Tries to reach the broker; the attempt always fails, so the result is false.
        /// </summary>
        public Task<bool> Connect()
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Nothing is connected, so there is nothing to close.
        /// </summary>
        public Task Disconnect()
        {
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Broker settings of one client.
    /// </summary>
    public class MqttClientConfiguration
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public int Timeout { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool UseTls { get; set; }
    }

    /// <summary>
    /// Fluent setter for <see cref="MqttClientConfiguration"/>; every call returns the builder.
    /// </summary>
    public class MqttClientConfigurationBuilder
    {
        internal MqttClientConfiguration Configuration { get; } = new MqttClientConfiguration();

        public MqttClientConfigurationBuilder WithHost(string host)
        {
            Configuration.Host = host;
            return this;
        }

        public MqttClientConfigurationBuilder WithPort(int port)
        {
            Configuration.Port = port;
            return this;
        }

        public MqttClientConfigurationBuilder WithTimeout(int timeout)
        {
            Configuration.Timeout = timeout;
            return this;
        }

        public MqttClientConfigurationBuilder WithCredentials(string username, string password)
        {
            Configuration.Username = username;
            Configuration.Password = password;
            return this;
        }

        public MqttClientConfigurationBuilder WithTls()
        {
            Configuration.UseTls = true;
            return this;
        }
    }
}
