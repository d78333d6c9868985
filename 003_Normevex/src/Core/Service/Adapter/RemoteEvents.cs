/*
 * Acts as a WCF callback object: calls to HasData and HasNewEvents raise the matching .NET events
 * on new tasks, so the WCF call returns without waiting for handlers. ConcurrencyMode.Multiple
 * allows callbacks to arrive concurrently, and because each runs in its own task, handlers may see
 * them out of order.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service.Adapter
{
    [CallbackBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RemoteEvents : IRemoteEvents, IClientEvents
    {
        public void RegisterEvents(IService repository)
        {
            repository.Register();
        }

        public void HeartBeat()
        {
            // HeartBeat is not handled by this class; calling it always throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public event Action<RemoteHasData> HasDataEvent;
        public event Action<RemoteDataResponse> HasNewEventsEvent;

        public void HasData(RemoteHasData hasData)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasDataEvent?.Invoke(hasData);
                }
                catch (Exception e)
                {
                    // Handler exceptions are caught inside the task, logged with a file-name
                    // prefix, then passed to Fault.
                    e.Log("Has Data Handler".AppendBefore("RemoteEvents.cs "));
                    e.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        public void HasNewEvents(RemoteDataResponse hasNewEvents)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (HasNewEventsEvent != null)
                    {
                        HasNewEventsEvent(hasNewEvents);
                    }
                }
                catch (Exception e)
                {
                    e.Log("Has New Events Handler".AppendBefore("RemoteEvents.cs "));
                    e.Fault<Exception, InvalidOperationException>();
                }
            });
        }
    }
}
