/*
 * Declares an asset's settable Guid id and a parent's typed child id.
 */
using System;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IAsset
    {
        Guid Id { get; set; }
    }

    public interface IAssetParent
    {
        Guid<IAsset> ChildId { get; }
    }
}
