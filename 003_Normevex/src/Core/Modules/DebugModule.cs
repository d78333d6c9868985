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
            // Diagnostics and memory usage share this rate; 30000 milliseconds means a log every
            // 30 seconds, if the rate is in milliseconds.
            MemoryUsageLogRate = 30000;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Diagnostics are logged with the flags passed as shown.
            builder.Register(c => new Diagnostics(MemoryUsageLogRate, false, true, false, null, null, false) {LogDiagnostics = true }).As<IClientService>().SingleInstance();
            builder.Register(c => new MemoryUsage(MemoryUsageLogRate)).As<IClientService>().SingleInstance();
        }
    }
}
