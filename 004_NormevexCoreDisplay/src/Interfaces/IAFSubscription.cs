/*
 * Lets a client service be pointed at the AF database it works against.
 */
using Normevex.Core.Interfaces;
using OSIsoft.AF;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IAFSubscription : IClientService
    {
        void SetAFDatabase(AFDatabase database);
    }
}
