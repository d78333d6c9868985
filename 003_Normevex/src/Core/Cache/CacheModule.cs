/*
 * Registers one shared CacheService with Autofac, along with a self-hosting WCF wrapper for it
 * exposed as an IHostedService.
 */
namespace Normevex.Core.Cache
{
    using Autofac;
    using Normevex.Core.Wcf;

    public class CacheModule : Module 
    {
        public CacheModule(){}
        
        protected override void Load(ContainerBuilder builder)
        {
            // The lambda runs only when CacheService invokes its factory, so
            // OperationContext.Current is read during that client's WCF call, not when the
            // container is built.
            builder.Register(c =>
                new CacheService(() =>
                {
                    //Get the client callback channel
                    return System.ServiceModel.OperationContext.Current.GetCallbackChannel<ICacheServiceEvents>();
                })
        ).As<ICacheService>().SingleInstance();
            builder.RegisterType<SelfHostingWcfService<ICacheService, CacheService>>().As<IHostedService>().SingleInstance();
            
            base.Load(builder);
        }
    }
}
