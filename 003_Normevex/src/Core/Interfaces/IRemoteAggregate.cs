/*
 * Supplies a list of strings, a name and a storage path.
 */
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IRemoteAggregate
    {
        IList<string> Get();
        string GetName();
        string GetStoragePath();
    }
}
