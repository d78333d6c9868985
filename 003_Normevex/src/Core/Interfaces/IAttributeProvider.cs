/*
 * Declares reading, writing and creating asset attributes, each addressed by an asset Guid passed
 * by readonly reference and an attribute name or path. It also resolves paths from an owner,
 * collects the ids of one element type under a root, builds the path from an ancestor to a leaf,
 * and offers CheckIn on an asset.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Model;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Only None is set explicitly, to 0, and the rest count on from it: Formula 1, PIPoint 2,
    /// Attribute 3.
    /// </summary>
    public enum AttributeDataReferenceType
    {
        None=0,
        Formula,
        PIPoint,
        Attribute
    };

    public interface IAttributeProvider
    {
        bool SetAttributeValue(in Guid<IAsset> assetId, string attributeString, object attributeValue, AttributeDataReferenceType dataReferenceType = AttributeDataReferenceType.None, string uom = "");
        /// <summary>
        /// With every default left in place, the timestamp is DateTime.MinValue, no unit or data
        /// source is passed, and getRaw is false.
        /// </summary>
        object GetAttributeValue(in Guid<IAsset> assetId, string attributeString, DateTime timestamp = default, object uom = null, bool getRaw = false, IBufferedDataRetrieval dataSource = null);
        object ResolvePath(IParent owner, string path, string desiredUOM = null);
        /// <summary>
        /// Retrieve guids of the provided type from the root element
        /// </summary>
        /// <param name="rootAssetId">Asset to start at</param>
        /// <param name="elementType">Type to look for</param>
        IList<Guid<IAsset>> GetGuids(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType);
        String GetPath(in Guid<IAsset> ancestorAssetId, in Guid<IAsset> leafAssetId);

        object GetPreferred(in Guid<IAsset> id, string attribute, PreferenceType prefType);
        IList<AssetAttribute> GetAttributes(in Guid<IAsset> assetId, bool returnAll = false, string subAttributeTree = "");
        AssetAttribute GetAttribute(in Guid<IAsset> assetId, string attributeName);

        void SetAttribute(AssetAttribute attribute);

        /// <summary>
        /// Returns a Guid, the same type CreateSubAttribute takes as attributeId.
        /// </summary>
        Guid CreateAttribute(in Guid<IAsset> assetId, string attributeName, Guid unitId, string category = "");

        void CreateSubAttribute(in Guid<IAsset> assetId, Guid attributeId, string subAttributeName, object attributeValue, object typeQualifier = null, string category = "");

        void CheckIn(in Guid<IAsset> assetId);
    }

}
