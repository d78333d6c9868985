/*
 * Declares events that carry lists of bookmark locations that were updated or whose selection
 * changed; only Updated has a raising method.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IBookmarkManagerEvents : IClientEvents
    {
        event Action<IList<Location>> UpdatedEvent;
        event Action<IList<Location>> LocationSelectionChangedEvent;
        void Updated(IList<Location> updatedBookmarks);
    }
}
