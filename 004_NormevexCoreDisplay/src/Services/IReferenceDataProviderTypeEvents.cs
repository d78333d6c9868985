using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// The events of one source of reference data registered under this type; the reference data
    /// provider listens to every one of them.
    /// </summary>
    public interface IReferenceDataProviderTypeEvents : IReferenceDataProviderEvents
    {
    }
}
