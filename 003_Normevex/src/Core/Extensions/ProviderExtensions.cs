using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Lookups built on the asset tree an IProvider serves.
    /// </summary>
    public static class ProviderExtensions
    {
        /// <summary>
        /// The machine element the asset belongs to: the asset itself when it is a machine, else
        /// its nearest machine ancestor. Null when the asset is unknown or has no machine above it.
        /// </summary>
        public static Location FindMachine(this IProvider provider, in Guid<IAsset> assetId)
        {
            var element = provider.GetElement(assetId);
            while (element != null && !provider.IsTypeOf(element, NormevexAFElementType.Machine))
            {
                var parentId = provider.GetParent(element.AssetId);
                element = parentId == Guid<IAsset>.Empty ? null : provider.GetElement(parentId);
            }

            return element;
        }
    }
}
