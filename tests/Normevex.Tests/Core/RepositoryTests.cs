using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Autofac;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.Tests.CoreDisplay;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Record repository: the repository service registered by its module keeps one database per
    /// store; records added, updated and deleted are read back, and stay when the store is opened
    /// again. The in-memory repository does the same in memory and notifies registered clients.
    /// </summary>
    public class RepositoryTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-repo-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;

        public RepositoryTests()
        {
            RepositoryService.ApplicationDataPath = folder;
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RepositoryServiceModule());
            container = builder.Build();
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        private static Transducer Probe(string name, float scale)
        {
            return new Transducer { Id = Guid.NewGuid(), Name = name, ScaleFactor = scale };
        }

        private static List<Transducer> All(IRepositoryService repository, Stores store)
        {
            return repository.All(store, new Transducer()).Cast<Transducer>().OrderBy(t => t.Name).ToList();
        }

        [Fact]
        public void RecordsAddedUpdatedAndDeletedAreReadBackAndStayWhenTheStoreIsOpenedAgain()
        {
            var repository = container.Resolve<IRepositoryService>();
            repository.Open(Stores.Configuration, folder);
            repository.Open(Stores.Edit, folder);
            var x = Probe("Brg 1 X", 200f);
            var y = Probe("Brg 1 Y", 200f);
            var spare = Probe("Spare", 100f);

            repository.AddMany(Stores.Configuration, new List<Record> { x, y });
            repository.Add(Stores.Configuration, spare);
            repository.Update(Stores.Configuration, new Transducer { Id = y.Id, Name = "Brg 1 Y", ScaleFactor = 7.87f });
            repository.Delete(Stores.Configuration, spare);
            repository.Open(Stores.Configuration, Path.Combine(folder, "elsewhere"));

            var stored = All(repository, Stores.Configuration);
            Assert.Equal(new[] { "Brg 1 X", "Brg 1 Y" }, stored.Select(t => t.Name));
            Assert.Equal(new[] { 200f, 7.87f }, stored.Select(t => t.ScaleFactor));
            Assert.Equal(7.87f, ((Transducer)repository.Single(Stores.Configuration, new Transducer { Id = y.Id })).ScaleFactor);
            Assert.Empty(All(repository, Stores.Edit));
        }

        [Fact]
        public void InitializeReplacesTheStoreWithItsDefaultsAndUnopenedStoresAndEmptyIdsFault()
        {
            var repository = container.Resolve<IRepositoryService>();
            repository.Open(Stores.Configuration, folder);
            repository.Add(Stores.Configuration, Probe("old", 1f));

            repository.Initialize(Stores.Configuration, new List<Record>(), new List<Record> { Probe("default", 2f) }, folder);
            Assert.Equal(new[] { "default" }, All(repository, Stores.Configuration).Select(t => t.Name));

            Assert.Throws<FaultException>(() => repository.Add(Stores.Trend, Probe("nowhere", 1f)));
            Assert.Throws<FaultException>(() => repository.All(Stores.Trend, new Transducer()));
            Assert.Throws<FaultException>(() => repository.Add(Stores.Configuration, new Transducer { Name = "no id" }));
            Assert.Equal(new[] { "default" }, All(repository, Stores.Configuration).Select(t => t.Name));
        }

        [Fact]
        public void DeletingARecordAlsoDeletesTheRelationshipsThatNameIt()
        {
            var repository = container.Resolve<IRepositoryService>();
            repository.Open(Stores.Configuration, folder);
            var parent = Probe("parent", 1f);
            var child = Probe("child", 1f);
            var link = Relationship.Create(child.Id, Guid.NewGuid(), TimeSources.User);
            link.ParentId = parent.Id;
            repository.AddMany(Stores.Configuration, new List<Record> { parent, child, link });

            repository.Delete(Stores.Configuration, parent);

            Assert.Equal(new[] { "child" }, All(repository, Stores.Configuration).Select(t => t.Name));
            Assert.Empty(repository.All(Stores.Configuration, new Relationship()));
        }

        [Fact]
        public void APlaceHoldersParentIsTheRecordItsRelationshipNames()
        {
            Directory.CreateDirectory(folder);
            var metadata = Metadata.Store;
            try
            {
                var holds = new RelationshipType { Id = Guid.NewGuid(), ParentType = typeof(Transducer), ChildType = typeof(PlaceHolder) };
                Metadata.Store = FileCollectionRangeTests.NewStore(folder, Stores.Templates, new RelationshipType());
                Metadata.Store.Add(holds);
                var store = FileCollectionRangeTests.NewStore(folder, Stores.Configuration, new Transducer(), new PlaceHolder(), new Relationship());
                var parent = Probe("parent", 1f);
                var slot = new PlaceHolder { Id = Guid.NewGuid(), Name = "slot" };
                var link = Relationship.Create(slot.Id, holds.Id, TimeSources.User);
                link.ParentId = parent.Id;
                store.AddMany(new List<Record> { parent, slot, link });

                Assert.Equal("parent", Assert.IsType<Transducer>(store.Single(new PlaceHolder { Id = slot.Id }).GetParent()).Name);
            }
            finally
            {
                Metadata.Store = metadata;
            }
        }

        [Fact]
        public void InMemoryRepositoryKeepsClonesPerStoreAndNotifiesRegisteredClients()
        {
            var events = new RepositoryServiceEvents();
            var repository = new MemoryRepositoryService(() => events);
            var added = new List<Guid>();
            var signal = new CountdownEvent(2);
            events.AddedRecordsEvent += (store, records) => { lock (added) { added.AddRange(records.Select(r => r.Id)); } signal.Signal(); };
            repository.Register();
            var x = Probe("Brg 1 X", 200f);
            var y = Probe("Brg 1 Y", 200f);

            repository.AddMany(Stores.InMemory, new List<Record> { x, y });
            x.ScaleFactor = 1f;
            Assert.Equal(200f, ((Transducer)repository.Single(Stores.InMemory, new Transducer { Id = x.Id })).ScaleFactor);
            repository.Transaction(Stores.InMemory, new List<Record> { Probe("Brg 2 X", 100f) },
                new List<Record> { new Transducer { Id = y.Id, Name = "Brg 1 Y", ScaleFactor = 7.87f } }, new List<Record> { x });

            var stored = All(repository, Stores.InMemory);
            Assert.Equal(new[] { "Brg 1 Y", "Brg 2 X" }, stored.Select(t => t.Name));
            Assert.Equal(new[] { 7.87f, 100f }, stored.Select(t => t.ScaleFactor));
            Assert.Empty(All(repository, Stores.Edit));
            Assert.True(signal.Wait(TimeSpan.FromSeconds(10)));
            Assert.Contains(x.Id, added);
            Assert.Contains(y.Id, added);
            Assert.Throws<FaultException<InvalidOperationException>>(() => repository.AddMany(Stores.InMemory, null));
        }

        [Fact]
        public void ATransactionAskedForWhileTheStoreIsFreezingDoesNotHangTheCaller()
        {
            var events = new RepositoryServiceEvents();
            var store = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events)), events, Stores.InMemory, string.Empty, new List<Record>()) { UseWorkQueueTransactions = true };
            store.Start();
            var running = new ManualResetEventSlim();
            store.BeginTransaction(s => running.Wait());
            store.BeginTransaction(s => { });
            var freezing = new Thread(store.Freeze) { IsBackground = true };
            freezing.Start();
            Thread.Sleep(500);

            var caller = new Thread(() => store.Transaction(s => { })) { IsBackground = true };
            caller.Start();
            Assert.True(caller.Join(TimeSpan.FromSeconds(5)));
            running.Set();
            Assert.True(freezing.Join(TimeSpan.FromSeconds(10)));
        }
    }
}
