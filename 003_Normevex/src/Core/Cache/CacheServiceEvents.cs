/*
 * Receives cache service callbacks and passes cache changes on to local subscribers through
 * CacheChangedEvent. RegisterEvents asks the given service to register, after which the service
 * can call CacheChanged and HeartBeat; HeartBeat does nothing on this side.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Cache
{
    /// <summary>
    /// Implementation of eventing for the cache servic
    /// </summary>
    /// Websites
    /// https://msdn.microsoft.com/en-us/library/system.servicemodel.callbackbehaviorattribute.aspx
    /// https://www.safaribooksonline.com/library/view/advanced-wcf/9781430237570/9781430237570_Ch06.html
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class CacheServiceEvents : ICacheServiceEvents , IClientEvents
    {

        #region Events
        /// <summary>
        /// Raised with the changed Id and its new value.
        /// </summary>
        public event Action<string, object> CacheChangedEvent;
        #endregion

        /// <see cref="IService"/>
        public void RegisterEvents(IService serviceEvents) { serviceEvents.Register(); }

        /// <see cref="ICacheServiceEvents"/>
        public void CacheChanged(string Id, object value)
        {
            // Subscribers run inside a started task, so the callback returns without waiting for
            // them and their exceptions do not reach the caller.
            Task.Factory.StartNew(() =>
            {
                if (CacheChangedEvent != null) CacheChangedEvent(Id, value);
            });
        }

        /// <see cref="ICacheServiceEvents"/>
        public void HeartBeat() { }

    }
}
