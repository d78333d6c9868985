/*
 * Opens a WCF ServiceHost for TService as soon as it is constructed, with service instances
 * supplied through Autofac from the static Container. Without metadata, the endpoints come from
 * the host's configuration, and an appender suffixes the first endpoint's address. With metadata,
 * the host uses a fixed base address on port 8002 and adds an HTTP GET metadata behavior and a mex
 * endpoint. A failed open aborts the host and leaves IsRunning false. Dispose closes the host at
 * once.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Autofac;
using Autofac.Integration.Wcf;
using Normevex.Core.Extensions;

namespace Normevex.Core.Wcf
{
    public static class SelfHostingWcfService
    {
        /// <summary>
        /// This must be set before any host is constructed, because the constructor hands it to the
        /// dependency-injection behavior.
        /// </summary>
        public static IContainer Container { get; set; }
    }

    public sealed class SelfHostingWcfService<TInterface, TService> : IDisposable, IHostedService
    {
        private ServiceHost host;
        /// <summary>
        /// {0} is the last octet of the loopback host, always 1 here, and {1} is the path, which is
        /// the service type name.
        /// </summary>
        private const string baseUri = "http://127.0.0.{0}:8002/{1}";

        public bool IsRunning { get; set; }

        public SelfHostingWcfService(bool exposeWcfMetadata = false, string appender = "")
        {
            IsRunning = true;

            Type type = typeof(TService);

            if (exposeWcfMetadata)
            {
                host = new ServiceHost(type, new Uri(string.Format(baseUri, 1, type.Name)));
            }
            else
            {
                host = new ServiceHost(type);

                if (appender.IsNotNullOrEmpty())
                {
                    // This expects the host's description to hold at least one endpoint.
                    string address = string.Format("{0}/{1}", host.Description.Endpoints[0].Address, appender);
                    host.Description.Endpoints[0].Address = new EndpointAddress(address);
                    host.Description.Endpoints[0].ListenUri = new Uri(address);
                }
            }

            host.AddDependencyInjectionBehavior<TInterface>(SelfHostingWcfService.Container);

            if (exposeWcfMetadata)
            {
                ServiceMetadataBehavior behaves = new ServiceMetadataBehavior
                {
                    HttpGetEnabled = true
                };

                host.Description.Behaviors.Add(behaves);

                Binding mexBinding = MetadataExchangeBindings.CreateMexHttpBinding();
                host.AddServiceEndpoint(typeof(IMetadataExchange), mexBinding, string.Format(baseUri, 1, type.Name + "/mex/"));
            }

            try
            {
                Log.AtInfo($"Starting WCF {type.Name} Service ({host.Description.Endpoints[0].ListenUri})");
                host.Open();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Wcf Host Failed to Open" + e.StackTrace);
                host.Abort();
                // Nulling the host makes Dispose skip it.
                host = null;
                IsRunning = false;
            }
        }

        public void Dispose()
        {
            IsRunning = false;

            if (host != null)
            {
                Log.It(LogAt.Debug, "Disposing of host (" + typeof(TService).Name + ")", () =>
                {
                    // A zero timeout closes the host immediately rather than waiting for calls in
                    // progress.
                    host.Close(TimeSpan.Zero);
                    host = null;
                });
            }
        }
    }
}
