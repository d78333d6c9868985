/*
 * Two more data-server service types that add no behaviour: each is constructed through
 * RemoteDataServerProxy, so both forward to a target from RemoteDataServerFactory. They differ
 * from the base only as distinct types carrying the same per-session, multi-concurrent service
 * settings.
 */
using System.ServiceModel;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service.Adapter
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
     ConcurrencyMode = ConcurrencyMode.Multiple,
     IncludeExceptionDetailInFaults = true,
     MaxItemsInObjectGraph = int.MaxValue)]
    public class RemoteDataServerProxyForAdapter : RemoteDataServerProxy
    {
        public RemoteDataServerProxyForAdapter()
        {
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
     ConcurrencyMode = ConcurrencyMode.Multiple,
     IncludeExceptionDetailInFaults = true,
     MaxItemsInObjectGraph = int.MaxValue)]
    public class LocalDataServerProxy : RemoteDataServerProxy
    {
        public LocalDataServerProxy()
        {
        }
    }
}
