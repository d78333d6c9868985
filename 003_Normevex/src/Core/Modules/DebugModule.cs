/*
 * Registers diagnostics and memory usage logging as client services, both driven by
 * MemoryUsageLogRate.
 */
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Modules
{
    public class DebugModule : Module
    {
        public int MemoryUsageLogRate { get; set; }

        public DebugModule()
        {
            // The default 30000 is passed as given. The property is read at resolve time, so
            // setting it before the services are resolved changes both of them.
            MemoryUsageLogRate = 30000;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Diagnostics are always logged here, and the counters are kept between logs.
            builder.Register(c => new Diagnostics(MemoryUsageLogRate, false) {LogDiagnostics = true }).As<IClientService>().SingleInstance();
            builder.Register(c => new MemoryUsage(MemoryUsageLogRate)).As<IClientService>().SingleInstance();
        }
    }
}
