/*
 * GetMenuItems returns a float paired with Location items; the events interface reports single
 * changed Locations.
 */
using Normevex.Core.Domain.CMS;
using System;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IMenuProvider
    {
        Tuple<float, IEnumerable<Location>> GetMenuItems();
    }

    public interface IMenuProviderEvents
    {
        event Action<Location> MenuItemChanged;

    }
}
