using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// Every element below the asset, depth first; the asset itself is not among them.
        /// </summary>
        public static IList<Location> GetElements(this IProvider provider, in Guid<IAsset> rootAssetId)
        {
            var result = new List<Location>();
            var root = provider.GetElement(rootAssetId);
            if (root != null)
            {
                AddDescendants(provider, root, result);
            }

            return result;
        }

        private static void AddDescendants(IProvider provider, Location parent, IList<Location> result)
        {
            foreach (var child in provider.GetChildren(parent) ?? new List<Location>())
            {
                result.Add(child);
                AddDescendants(provider, child, result);
            }
        }

        /// <summary>
        /// Every machine element in the provider's asset tree.
        /// </summary>
        public static IList<Location> GetMachineLocations(this IProvider provider)
        {
            return provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Machine);
        }

        /// <summary>
        /// The machine's state names, read from its ';'-separated "AllStateNames" attribute (for
        /// example "Off;Run;Fault"). Empty when the machine has no such attribute.
        /// </summary>
        public static IEnumerable<string> GetStateNamesForMachine(this IProvider provider, Location machine)
        {
            if (provider.GetAttribute(machine.AssetId, "AllStateNames") is null)
            {
                return Enumerable.Empty<string>();
            }

            var names = provider.GetAttributeValue(machine.AssetId, "AllStateNames", DateTime.UtcNow)?.ToString();
            return names?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>();
        }
    }
}
