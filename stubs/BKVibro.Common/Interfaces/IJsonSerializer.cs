// Stand-in for the rack vendor's common library (BKVibro.Common.Interfaces): only the members this
// project calls. Written from its callers.
using Newtonsoft.Json;

namespace BKVibro.Common.Interfaces
{
    /// <summary>
    /// Turns JSON text into objects; the MQTT clients and the connector configuration read through it.
    /// </summary>
    public interface IJsonSerializer
    {
        /// <summary>
        /// Reads <paramref name="json"/> as a <typeparamref name="T"/>; null or blank text gives
        /// default(T). A null <paramref name="settings"/> uses the serializer's own.
        /// </summary>
        T Deserialize<T>(string json, JsonSerializerSettings settings = null);
    }
}
