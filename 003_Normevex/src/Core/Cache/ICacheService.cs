/*
 * Declares a WCF service contract for a string-keyed object cache with Get, Set and Remove. Its
 * CallbackContract is ICacheServiceEvents, which carries change notices back to connected clients.
 */
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;

namespace Normevex.Core.Cache
{
    [KnownAssembly("Normevex.Core.Cache.ICacheService")]
    [ServiceContract(CallbackContract = typeof(ICacheServiceEvents))]
    public interface ICacheService : IService
    {
        [OperationContract]
        object Get(string Id);

        [OperationContract]
        void SetNotify(string Id, object value, bool notifyClients);

        [OperationContract]
        void Set(string Id, object value);

        [OperationContract]
        void Remove(string Id);

    }
}
