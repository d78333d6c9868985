/*
 * Pairs each reference data event with a raising method: the list event carries the updated
 * ReferenceData items, and the item event carries an element Guid.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    public interface IReferenceDataServiceEvents : IClientEvents
    {
        event Action<IList<ReferenceData>> ReferenceDataUpdatedEvent;

        event Action<Guid> ReferenceDataItemUpdatedEvent;

        void ReferenceDataUpdated(IList<ReferenceData> referenceDataList);

        void ReferenceDataItemUpdated(Guid elementId);
    }
}
