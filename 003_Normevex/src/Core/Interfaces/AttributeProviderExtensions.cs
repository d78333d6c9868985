using System;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public static class AttributeProviderExtensions
    {
        /// <summary>
        /// Returns a specific value from an asset's attribute
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="assetId"></param>
        /// <param name="attributeString"></param>
        /// <param name="timestamp"></param>
        /// <param name="defaultValue"></param>
        /// <param name="uom"></param>
        /// <param name="getRaw"></param>
        /// <param name="dataSource"></param>
        /// <returns></returns>
        public static T GetAttributeValueOrDefault<T>(this IAttributeProvider provider, in Model.Guid<IAsset> assetId, string attributeString, DateTime timestamp = default, T defaultValue = default(T),
            object uom = null, bool getRaw = false, IBufferedDataRetrieval dataSource = null)
        {
            // The value comes back as an object and is not converted.
            var value = provider.GetAttributeValue(assetId, attributeString, timestamp, uom, getRaw, dataSource);

            // Only an exact type match is returned. Null, or a boxed double when T is float, gives
            // defaultValue.
            if (value is T t)
            {
                return t;
            }

            return defaultValue;
        }
    }
}
