using System;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Provides access to Aggregate Reference data
    /// </summary>
    public interface IAggregateReferenceDataProvider : IReferenceDataProvider, IActiveReferenceData, IReferenceDataProviderEvents
    {
        /// <summary>
        /// Returns the aggregate reference data for the specified asset and time source.
        /// Filters first by time source then by asset name. If no exact match is found,
        /// entries with a similar asset name will be matched, by substring.
        /// </summary>
        /// <param name="assetName">The asset.</param>
        /// <param name="kind">The kind.</param>
        ReferenceData Get(string assetName, TimeSources kind);

        /// <summary>
        /// Event raised when the data has been updated
        /// </summary>
        event Action Changed;
    }
}
