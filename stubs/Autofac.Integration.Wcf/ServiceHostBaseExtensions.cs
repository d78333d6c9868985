// Stand-in for the Autofac WCF integration: only the members this project calls. Written from its callers.

using System;
using System.ServiceModel;

namespace Autofac.Integration.Wcf
{
    /// <summary>
    /// Lets a self-hosted WCF service take its instances from an Autofac container.
    /// </summary>
    public static class ServiceHostBaseExtensions
    {
        /// <summary>
        /// Makes every endpoint of <paramref name="serviceHost"/> whose contract is
        /// <typeparamref name="T"/> resolve its service instances from <paramref name="container"/>.
        /// Call it before the host is opened.
        /// </summary>
        public static void AddDependencyInjectionBehavior<T>(this ServiceHostBase serviceHost, ILifetimeScope container)
        {
            var contractType = typeof(T);
            if (serviceHost == null)
            {
                throw new ArgumentNullException(nameof(serviceHost));
            }
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            var behaviors = serviceHost.Description.Behaviors;
            // A second call for the same contract replaces the first one.
            for (var i = behaviors.Count - 1; i >= 0; i--)
            {
                if (behaviors[i] is AutofacDependencyInjectionServiceBehavior existing && existing.ContractType == contractType)
                {
                    behaviors.RemoveAt(i);
                }
            }
            behaviors.Add(new AutofacDependencyInjectionServiceBehavior(container, contractType));
        }
    }
}
