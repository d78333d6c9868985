// Stand-in for the Autofac WCF integration: only the members this project calls. Written from its callers.

using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Autofac.Integration.Wcf
{
    /// <summary>
    /// Gives WCF its service instances from the container. Each WCF instance context gets its own
    /// child lifetime scope, which is disposed when WCF releases the instance, so per-scope
    /// components live as long as the service instance.
    /// </summary>
    internal sealed class AutofacInstanceProvider : IInstanceProvider
    {
        private readonly ILifetimeScope container;
        private readonly Type contractType;
        private readonly Type serviceType;

        public AutofacInstanceProvider(ILifetimeScope container, Type contractType, Type serviceType)
        {
            this.container = container;
            this.contractType = contractType;
            this.serviceType = serviceType;
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return GetInstance(instanceContext, null);
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            var scope = container.BeginLifetimeScope();
            try
            {
                object instance;
                // The contract is what the modules register; the service type is the fallback.
                if (!scope.TryResolve(contractType, out instance)
                    && (serviceType == null || !scope.TryResolve(serviceType, out instance)))
                {
                    throw new InvalidOperationException(
                        $"The container has no registration for the service contract {contractType.FullName}" +
                        (serviceType == null ? "." : $" or the service type {serviceType.FullName}."));
                }
                var extension = new LifetimeScopeExtension(scope);
                instanceContext.Extensions.Add(extension);
                // Closing the instance context also ends the scope, for hosts that close it
                // without releasing the instance first.
                instanceContext.Closed += (sender, e) => extension.Scope.Dispose();
                return instance;
            }
            catch
            {
                scope.Dispose();
                throw;
            }
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
            var extension = instanceContext.Extensions.Find<LifetimeScopeExtension>();
            if (extension != null)
            {
                instanceContext.Extensions.Remove(extension);
                extension.Scope.Dispose();
            }
        }

        /// <summary>
        /// Carries the lifetime scope of one service instance on its instance context.
        /// </summary>
        private sealed class LifetimeScopeExtension : IExtension<InstanceContext>
        {
            public LifetimeScopeExtension(ILifetimeScope scope)
            {
                Scope = scope;
            }

            public ILifetimeScope Scope { get; }

            public void Attach(InstanceContext owner)
            {
            }

            public void Detach(InstanceContext owner)
            {
            }
        }
    }
}
