/*
 * Looks up reference data for one kind of time source.
 */
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.Services
{
    public interface IActiveReferenceData
    {
        ReferenceData Get(TimeSources kind);
    }
}
