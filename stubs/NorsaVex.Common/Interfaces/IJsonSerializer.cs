// Stand-in for the NorsaVex common library: only the members this project calls. Written from its callers.

using Newtonsoft.Json;

namespace NorsaVex.Common.Interfaces
{
    /// <summary>
    /// Turns JSON text into objects. The project only holds and calls this interface; the
    /// implementation comes from the connector library that is handed in.
    /// </summary>
    public interface IJsonSerializer
    {
        /// <summary>
        /// Reads <paramref name="json"/> as a <typeparamref name="T"/>; null settings mean the
        /// serializer's defaults.
        /// </summary>
        T Deserialize<T>(string json, JsonSerializerSettings settings = null);
    }
}
