/*
 * Declares one lookup returning the attribute list of an asset given its id.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public interface IAdapterDevice
    {
        IList<AssetAttribute> Get(in Guid<IAsset> id);
    }
}
