/*
 * Used as an attribute on a service class or contract interface, this contract behavior puts one
 * DataContractResolver, built from a type name, into the serializer behavior of every operation.
 * It runs from the binding-parameter hook and from both the client and dispatch hooks, so
 * whichever side applies the contract gets the same resolver. Running it more than once only
 * repeats the same assignments.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Normevex.Core;

namespace Normevex.Core.Wcf
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class KnownAssemblyAttribute : Attribute, IContractBehavior
    {
        private readonly DataContractResolver resolver;

        /// <summary>
        /// The resolver is built once per attribute instance and shared by every operation of the
        /// contract.
        /// </summary>
        public KnownAssemblyAttribute(string typeName) => resolver = new AssemblyDataContractResolver(typeName);

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            ApplyResolver(contractDescription);
        }

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            ApplyResolver(contractDescription);
        }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            ApplyResolver(contractDescription);
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }

        private void ApplyResolver(ContractDescription contract)
        {
            foreach (OperationDescription operation in contract.Operations)
            {
                DataContractSerializerOperationBehavior behavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();

                // An operation without a DataContract serializer behavior gets one, so the
                // resolver always has somewhere to go.
                if (behavior == null)
                {
                    behavior = new DataContractSerializerOperationBehavior(operation);
                    operation.Behaviors.Add(behavior);
                }

                behavior.DataContractResolver = resolver;
                // This lifts the item limit so that large object graphs are not rejected during
                // serialization.
                behavior.MaxItemsInObjectGraph = int.MaxValue;
            }
        }
    }
}
