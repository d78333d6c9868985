using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Starting the CMS client with a quick-view URL (cms://server/database/asset?QuickView=user
    /// &amp;StartTime=..&amp;EndTime=..): the ApplicationNavigator, over the stores CMSModule gives it
    /// (CMSModule itself registers WPF windows and does not run under Mono), connects to the URL's
    /// server and database and opens the bookmark the URL names at the URL's time range; an unknown
    /// bookmark is reported to the user.
    /// </summary>
    public class QuickViewStartTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-quickview-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;
        private readonly Mock<IConnector> connector = new Mock<IConnector>();
        private readonly Mock<IBookmarkManager> bookmarks = new Mock<IBookmarkManager>();
        private readonly Mock<IShowMessage> message = new Mock<IShowMessage>();
        private readonly ApplicationNavigator navigator;

        public QuickViewStartTests()
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            builder.Register(c => new RepositoryServiceEvents()).As<IRepositoryServiceEvents>().SingleInstance();
            builder.Register(c => new MemoryRepositoryService(() => c.Resolve<IRepositoryServiceEvents>())).As<IRepositoryService>().SingleInstance();
            foreach (var store in new[] { Stores.Location, Stores.LayoutUi, Stores.AssetClassificationAttribute })
            {
                builder.Register(c => new Store(new SimpleFactory<IRepositoryService>(c.Resolve<IRepositoryService>(), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()),
                        c.Resolve<IRepositoryServiceEvents>(), store, folder, new List<Record> { new Location(), new Database() }))
                    .Keyed<IStore>(store).As<IStore>().SingleInstance();
            }

            container = builder.Build();
            container.Resolve<IEnumerable<IStore>>().Each(s => ((Store)s).Start());
            connector.Setup(c => c.TryConnectToDatabase(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<DatabaseType>()))
                .Returns((string server, string database, string domain, string user, string connection, DatabaseType type) =>
                    new Database { Id = Guid.NewGuid(), ServerName = server, DatabaseName = database, Type = type, ConnectionStatus = Normevex.Core.Domain.DatabaseConnectionStatus.Connected });
            navigator = new ApplicationNavigator(container.ResolveKeyed<IStore>(Stores.Location), container.ResolveKeyed<IStore>(Stores.LayoutUi), bookmarks.Object,
                container.ResolveKeyed<IStore>(Stores.AssetClassificationAttribute), new Mock<IProvider>().Object, null, connector.Object, null, message.Object);
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        private const string Url = "cms://plant-af/Compressors/Plant/Compressor1?QuickView=b3BlcmF0b3I&StartTime=*-2h&EndTime=*";

        [Fact]
        public void QuickViewUrlOpensItsBookmarkAtTheUrlsTimeRange()
        {
            var saved = new Location { Id = Guid.NewGuid(), UserName = "operator", IsBookmarkLocation = true, Path = "Plant" };
            bookmarks.Setup(b => b.GetThisBookmark(It.Is<Location>(l => l.IsQuickView && l.UserName == "operator" && l.Path == "plant-af/Compressors/Plant/Compressor1")))
                .Returns(saved);
            var before = DateTime.Now;

            Assert.True(navigator.NavigateToStartupArgs(new[] { Url }));

            Assert.True(SpinWait.SpinUntil(() => navigator.Context == saved, TimeSpan.FromSeconds(20)));
            connector.Verify(c => c.TryConnectToDatabase("plant-af", "Compressors", It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<DatabaseType>()));
            Assert.Equal("Compressors", saved.Database);
            Assert.InRange(saved.StartTime, before.AddHours(-2).AddSeconds(-1), DateTime.Now.AddHours(-2));
            Assert.InRange(saved.EndTime, before, DateTime.Now);
            Assert.Equal(saved.EndTime, saved.DynamicTime);
            message.Verify(m => m.RaiseWarning(It.IsAny<string>()), Times.Never);
        }

        [Fact]
        public void QuickViewOfAnUnknownBookmarkWarnsAndKeepsNoContext()
        {
            var warned = new ManualResetEventSlim();
            message.Setup(m => m.RaiseWarning(It.IsAny<string>())).Callback(() => warned.Set());

            navigator.NavigateToStartupArgs(new[] { Url });

            Assert.True(warned.Wait(TimeSpan.FromSeconds(20)));
            Assert.True(SpinWait.SpinUntil(() => navigator.Context == null, TimeSpan.FromSeconds(5)));
        }
    }
}
