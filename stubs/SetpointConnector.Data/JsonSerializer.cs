// Stand-in for the rack connector's data library (SetpointConnector.Data): only the members this
// project calls. Written from its callers.
using BKVibro.Common.Interfaces;
using Newtonsoft.Json;

namespace SetpointConnector.Data
{
    /// <summary>
    /// The JSON serializer handed to the MQTT clients and the connector configuration; Json.NET
    /// does the work.
    /// </summary>
    public class JsonSerializer : IJsonSerializer
    {
        public T Deserialize<T>(string json, JsonSerializerSettings settings = null)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            return settings == null
                ? JsonConvert.DeserializeObject<T>(json)
                : JsonConvert.DeserializeObject<T>(json, settings);
        }
    }
}
