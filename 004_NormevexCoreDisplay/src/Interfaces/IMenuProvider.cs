/*
 * Supplies menu items as locations paired with a float, and raises a change event for each
 * location.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Interfaces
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
