// Stand-in for the Autofac WCF integration: only the members this project calls. Written from its callers.

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Autofac.Integration.Wcf
{
    /// <summary>
    /// Sets the instance provider of each endpoint that serves the contract, so that WCF asks the
    /// container for service instances instead of calling the service's constructor.
    /// </summary>
    internal sealed class AutofacDependencyInjectionServiceBehavior : IServiceBehavior
    {
        private readonly ILifetimeScope container;

        public AutofacDependencyInjectionServiceBehavior(ILifetimeScope container, Type contractType)
        {
            this.container = container;
            ContractType = contractType;
        }

        public Type ContractType { get; }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // The contracts (name and namespace) of the endpoints that implement ContractType.
            var contracts = serviceDescription.Endpoints
                .Where(e => e.Contract.ContractType != null && ContractType.IsAssignableFrom(e.Contract.ContractType))
                .Select(e => Tuple.Create(e.Contract.Name, e.Contract.Namespace))
                .Distinct()
                .ToList();

            var instanceProvider = new AutofacInstanceProvider(container, ContractType, serviceDescription.ServiceType);
            foreach (var channelDispatcher in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>())
            {
                foreach (var endpointDispatcher in channelDispatcher.Endpoints)
                {
                    if (contracts.Contains(Tuple.Create(endpointDispatcher.ContractName, endpointDispatcher.ContractNamespace)))
                    {
                        endpointDispatcher.DispatchRuntime.InstanceProvider = instanceProvider;
                    }
                }
            }
        }
    }
}
