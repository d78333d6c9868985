/*
 * Announces that reference data has loaded and passes the loaded list to subscribers.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    public interface IReferenceDataProviderEvents : IClientEvents
    {
        event Action<IList<ReferenceData>> LoadedEvent;
        void Loaded(IList<ReferenceData> refData);
    }
}
