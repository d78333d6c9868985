using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// One source of reference data registered under this type; the reference data provider gathers
    /// every one of them.
    /// </summary>
    public interface IReferenceDataProviderType : IReferenceDataProvider
    {
    }
}
