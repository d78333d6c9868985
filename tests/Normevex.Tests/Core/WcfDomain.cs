using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// The services host their endpoints as the application configuration names them. A WCF test
    /// writes that configuration (127.0.0.1, a free port) and runs in an application domain that
    /// reads it; values go in and out through the domain's data.
    /// </summary>
    internal static class WcfDomain
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the static <paramref name="body"/> in a domain configured by <paramref name="serviceModel"/>.</summary>
        public static object Run(string serviceModel, Action body, params (string Name, object Value)[] data)
        {
            var config = Path.Combine(Path.GetTempPath(), "nvx-wcf-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><system.serviceModel>" + serviceModel + "</system.serviceModel></configuration>");
            var domain = AppDomain.CreateDomain("wcf", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                foreach (var (name, value) in data)
                {
                    domain.SetData(name, value);
                }
                var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                runner.Run(body.Method.DeclaringType.AssemblyQualifiedName, body.Method.Name);
                return domain.GetData("result");
            }
            finally
            {
                // The domain stays loaded: Mono aborts the process when a domain is unloaded while
                // WCF's pool threads still belong to it.
                File.Delete(config);
            }
        }

        private sealed class Runner : MarshalByRefObject
        {
            public void Run(string type, string method)
            {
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
