/*
 * Registers a repository service and a self-hosted WCF service for it in an Autofac container,
 * each as one shared instance. The repository service gets a callback-channel factory, a config
 * migration delegate and a work queue.
 */
using Autofac;
using Normevex.Core.Config;
using Normevex.Core.Wcf;
using System.ServiceModel;

namespace Normevex.Core.Repository
{
    public class RepositoryServiceModule : Module
    {
        public const string RepositoryChannelWrapper = "RepositoryChannelWrapper";
        public const string RepositoryEvents = "RepositoryEvents";

        /// <summary>
        /// Used both as the repository registration name and as the hosting service's second
        /// argument.
        /// </summary>
        public string Appender { get; set; }

        public RepositoryServiceModule()
        {
            Appender = string.Empty;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // The callback channel is fetched through a delegate, because OperationContext.Current
            // exists only while a WCF call is running.
            builder.Register(c => new RepositoryService(
                () => OperationContext.Current.GetCallbackChannel<IRepositoryServiceEvents>(),
                l => new MigrateConfig().Migrate(l),
                new WorkQueue("Repo Notifications")))
                .As<IRepositoryService>()
                .Named<IRepositoryService>(Appender)
                .SingleInstance();

            builder.Register(c=> new SelfHostingWcfService<IRepositoryService, RepositoryService>(false, Appender))
                .As<IHostedService>()
                .SingleInstance();

            base.Load(builder);
        }
    }
}
