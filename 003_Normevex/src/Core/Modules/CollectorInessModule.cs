/*
 * Registers one shared Iness collector creator under the name "Iness"; 120000 and 2000 are passed
 * as given.
 */
using Autofac;
using Normevex.Core.Interfaces;
using Setpoint.Core.Service.Adapter.Iness;

namespace Normevex.Core.Modules
{
    public class CollectorInessModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new InessCollectorCreator(120000, 2000)).Named<IServiceCollectorCreator>("Iness").SingleInstance();
        }
    }
}
