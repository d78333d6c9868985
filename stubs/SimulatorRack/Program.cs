// Stand-in for the rack (a device): starts the project's simulator as the rack that the collector
// service reaches at SimulatorRack.Address (App.config), answering from SimulatorRack.set beside
// the program, until the process is ended.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using Setpoint.Core;

namespace SimulatorRack
{
    static class Program
    {
        public static void Main()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var builder = new ContainerBuilder();
            builder.Register(c => new MediaFileTimeIdAdapter()).Named<IFileTimeHelper>("Default");
            builder.Register(c => new ExceptionDeviationHelper()).Named<IExceptionDeviationHelper>("Collection");
            builder.Register(c => new TransientDetectionService()).Named<ITransientDetection>("Collection");
            builder.RegisterModule(new SimulatorRackModule(folder, Path.Combine(folder, "SimulatorRack.set"))
            {
                Address = ConfigurationManager.AppSettings["SimulatorRack.Address"]
            });

            using (var container = builder.Build())
            {
                container.Resolve<IEnumerable<IStore>>().Each(s => ((Store)s).Start());
                container.Resolve<IClientService>().Start();
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
