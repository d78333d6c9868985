using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Get reference data for a specific time source (Rack/Server end of spectrum or NormeVex/Client machines time zone)
    /// </summary>
    public interface IActiveReferenceData
    {
        /// <summary>
        /// Get all reference data for a given time source
        /// </summary>
        /// <param name="kind">The time source</param>
        /// <returns>All reference data that took place within the requested time source</returns>
        ReferenceData Get( TimeSources kind );
    }
}
