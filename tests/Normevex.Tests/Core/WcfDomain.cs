using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// The services host their endpoints as the application configuration names them. The WCF
    /// tests run in one application domain whose configuration names them all on 127.0.0.1 at free
    /// ports (one port per host: Mono's net.tcp hosts do not share a port); values go in and out
    /// through the domain's data. The domain stays loaded: Mono aborts the process when a domain is
    /// unloaded while WCF's pool threads still belong to it, and fewer domains keep its JIT safe.
    /// </summary>
    internal static class WcfDomain
    {
        private static readonly (string Service, string Contract, string Address)[] Services =
        {
            ("Normevex.Core.Repository.RepositoryService", "Normevex.Core.Repository.IRepositoryService", Address("Collector/Repository")),
            ("Normevex.Core.Cache.CacheService", "Normevex.Core.Cache.ICacheService", Address("Collector/Cache")),
            ("Normevex.Core.Service.Adapter.RemoteDataServerProxy", "Normevex.Core.Interfaces.IRemoteDataServer", Address("SetpointDataSource")),
            ("Normevex.Core.Service.Adapter.RemoteDataServerProxyForAdapter", "Normevex.Core.Interfaces.IRemoteDataServer", Address("SetpointDataSourceAdapter")),
            ("Normevex.Core.Service.Adapter.RemoteFileTransferServerProxy", "Normevex.Core.Interfaces.IRemoteFileTransfer", Address("SetpointFileDataSource")),
            ("Normevex.Core.Service.Adapter.RemoteFileTransferServerProxyForAdapter", "Normevex.Core.Interfaces.IRemoteFileTransfer", Address("SetpointFileDataSourceAdapter")),
            ("Normevex.Core.Service.Adapter.RemoteProtocolServiceProxy", "Normevex.Core.CommunicationDevice.IRemoteProtocol", Address("RemoteProtocol")),
        };

        /// <summary>The addresses are drawn in the test's domain and handed to the WCF domain.</summary>
        public static string RepositoryAddress => Shared(0);

        public static string CacheAddress => Shared(1);

        public static string DataSourceAddress => Shared(2);

        public static string FileTransferAddress => Shared(4);

        public static string RemoteProtocolAddress => Shared(6);

        private static string Shared(int service)
        {
            return AppDomain.CurrentDomain.GetData(Services[service].Service) as string ?? Services[service].Address;
        }

        private static readonly Lazy<AppDomain> Domain = new Lazy<AppDomain>(Create);

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Address(string path)
        {
            return $"net.tcp://127.0.0.1:{FreePort()}/{path}";
        }

        private static string Binding(string name)
        {
            return $"<binding name=\"{name}\" maxReceivedMessageSize=\"2147483647\" openTimeout=\"00:00:05\" closeTimeout=\"00:00:01\"><security mode=\"None\"/></binding>";
        }

        private static AppDomain Create()
        {
            var config = Path.Combine(Path.GetTempPath(), "nvx-wcf-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><system.serviceModel>"
                + "<bindings><netTcpBinding>" + Binding("Collector") + Binding("tcpBinding") + Binding("adptLargeMsgBinding") + Binding("secureTcpBinding") + Binding("cmsLargeMsgBinding") + "</netTcpBinding></bindings>"
                + "<behaviors><serviceBehaviors><behavior name=\"\"/></serviceBehaviors></behaviors><services>"
                + string.Concat(Services.Select(s => $"<service name=\"{s.Service}\"><endpoint address=\"{s.Address}\" binding=\"netTcpBinding\" bindingConfiguration=\"{(s.Service.Contains("Adapter.") ? "tcpBinding" : "Collector")}\" contract=\"{s.Contract}\"/></service>"))
                + "</services></system.serviceModel></configuration>");
            var domain = AppDomain.CreateDomain("wcf", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            foreach (var service in Services)
            {
                domain.SetData(service.Service, service.Address);
            }
            return domain;
        }

        /// <summary>Runs the static <paramref name="body"/> in the WCF domain and returns its "result".</summary>
        public static object Run(Action body, params (string Name, object Value)[] data)
        {
            var domain = Domain.Value;
            domain.SetData("result", null);
            foreach (var (name, value) in data)
            {
                domain.SetData(name, value);
            }
            var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
            runner.Run(body.Method.DeclaringType.AssemblyQualifiedName, body.Method.Name);
            return domain.GetData("result");
        }

        private sealed class Runner : MarshalByRefObject
        {
            public void Run(string type, string method)
            {
                // WCF finds a configured contract by its bare name; where Type.GetType misses it,
                // Mono scans every loaded assembly and stops at one with WPF types. Core names it.
                AppDomain.CurrentDomain.TypeResolve += (sender, args) => typeof(Normevex.Core.Model.Record).Assembly.GetType(args.Name) != null ? typeof(Normevex.Core.Model.Record).Assembly : null;
                // The serializer's record types are gathered once, from the assemblies loaded when
                // it first sends a record: here, before a body loads the client or display parts,
                // whose WPF attributes the serializer cannot read.
                Normevex.Core.Model.Record.GetKnownTypes();
                try
                {
                    Type.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    throw new InvalidOperationException(e.InnerException.ToString());
                }
            }
        }
    }
}
