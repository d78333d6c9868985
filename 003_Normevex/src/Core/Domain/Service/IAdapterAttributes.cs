/*
 * Declares two adapter attribute reads: default attributes as five-part tuples, and the attributes
 * under a parent asset id.
 */
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Normevex.Core.Domain.Service
{
    public interface IAdapterAttributes
    {
        IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes();
        IList<AssetAttribute> Get(in Guid<IAsset> parentId);
    }
}
