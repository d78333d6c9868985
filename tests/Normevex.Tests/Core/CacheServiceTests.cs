using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Core.Cache;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Cache service: the cache module hosts the shared cache at its configured endpoint; clients
    /// set and read values through it and registered clients hear of new and changed values (not
    /// of equal ones, nor of new or changed ones set without notification).
    /// </summary>
    public class CacheServiceTests
    {
        private static void HostCacheAndUseIt()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new CacheModule());
            using (var container = builder.Build())
            {
                SelfHostingWcfService.Container = container;
                var host = (SelfHostingWcfService<ICacheService, CacheService>)container.Resolve<IHostedService>();
                var events = new CacheServiceEvents();
                var heard = new List<string>();
                events.CacheChangedEvent += (id, value) => { lock (heard) { heard.Add(id + "=" + value); } };
                // The client is given its binding and address: Mono finds a configured client
                // endpoint's contract by scanning every loaded assembly, which fails once one holds
                // WPF types.
                var channel = new ChannelWrapper<ICacheService>(new DuplexChannelFactory<ICacheService>(new InstanceContext(events), new NetTcpBinding(SecurityMode.None), WcfDomain.CacheAddress),
                    events, new Poller(60000, "Cache heartbeat"));
                try
                {
                    var cache = channel.Get();
                    cache.Set("Speed", 1500);
                    cache.Set("Speed", 1500);
                    cache.Set("Speed", 1800);
                    cache.SetNotify("Load", 0.5, false);
                    cache.Set("Mode", "Run");
                    cache.Remove("Mode");
                    var read = new[] { cache.Get("Speed"), cache.Get("Load"), cache.Get("Mode") };
                    SpinWait.SpinUntil(() => { lock (heard) { return heard.Count >= 3; } }, TimeSpan.FromSeconds(10));
                    Thread.Sleep(200);
                    lock (heard)
                    {
                        heard.Sort(StringComparer.Ordinal);
                        AppDomain.CurrentDomain.SetData("result", new[] { host.IsRunning.ToString(), string.Join(",", read), string.Join(",", heard) });
                    }
                }
                finally
                {
                    // Under Mono a duplex session channel's Close waits out the full timeout.
                    ((ICommunicationObject)channel.Get()).Abort();
                    channel.Release();
                    host.Dispose();
                }
            }
        }

        [Fact]
        public void ClientsShareTheHostedCacheAndHearOfNewAndChangedValues()
        {
            var result = (string[])WcfDomain.Run(HostCacheAndUseIt);

            Assert.Equal(new[] { "True", "1800,0.5,", "Mode=Run,Speed=1500,Speed=1800" }, result);
        }

        [Fact]
        public void AKeySetToNullTakesItsNextValue()
        {
            var cache = new CacheService(() => null);
            cache.Set("Speed", null);
            cache.Set("Speed", 1500);

            Assert.Equal(1500, cache.Get("Speed"));
        }

        [Fact]
        public void AKeyChangedWithoutNotificationIsNotHeard()
        {
            var client = new Mock<ICacheServiceEvents>();
            var cache = new CacheService(() => client.Object);
            cache.Register();
            cache.SetNotify("Load", 0.5, false);
            cache.SetNotify("Load", 0.7, false);

            Assert.Equal(0.7, cache.Get("Load"));
            client.Verify(c => c.CacheChanged(It.IsAny<string>(), It.IsAny<object>()), Times.Never());
        }
    }
}
