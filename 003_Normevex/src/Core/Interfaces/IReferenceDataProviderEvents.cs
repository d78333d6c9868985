/*
 * Client events carrying loaded reference data through Loaded and LoadedEvent. Unlike the other
 * callback contracts here, neither member is marked as an operation.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    public interface IReferenceDataProviderEvents : IClientEvents
    {
        event Action<IList<ReferenceData>> LoadedEvent;

        void Loaded( IList<ReferenceData> refData );

    }
}
