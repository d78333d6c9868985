/*
 * Declares notifications for AF elements that are added, updated or deleted, and for event frames
 * that are added or updated. Each event has a matching method with the same name and arguments,
 * which is the entry point used to raise it.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IAFSubscriptionEvents : IClientEvents
        {
            event Action<IList<AFElement>, EventArgs> ElementsAddedEvent;
            event Action<IList<AFElement>, EventArgs> ElementsUpdatedEvent;
            /// <summary>
            /// Deletions carry only the element ids as Guids, not AFElement objects.
            /// </summary>
            event Action<IList<Guid>, EventArgs> ElementsDeletedEvent;
            event Action<IList<AFEventFrame>, EventArgs> EventFramesAddedEvent;
            event Action<IList<AFEventFrame>, EventArgs> EventFramesUpdatedEvent;

            void ElementsAdded(IList<AFElement> elementList, EventArgs args);
            void ElementsUpdated(IList<AFElement> elementList, EventArgs args);
            void ElementsDeleted(IList<Guid> idList, EventArgs args);
            void EventFramesAdded(IList<AFEventFrame> eventFrameList, EventArgs args);
            void EventFramesUpdated(IList<AFEventFrame> eventFrameList, EventArgs args);
        }
}
