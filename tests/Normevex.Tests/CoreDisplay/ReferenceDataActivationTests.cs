using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Converters (compensation) ask whether a reference is active for a time source: a top-level
    /// reference in the shared reference data store carries the time source among its flags.
    /// </summary>
    public class ReferenceDataActivationTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-refdata-" + Guid.NewGuid().ToString("N"));
        private readonly Store store;

        public ReferenceDataActivationTests()
        {
            Directory.CreateDirectory(folder);
            var events = new RepositoryServiceEvents();
            var repository = new MemoryRepositoryService(() => events);
            store = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.ReferenceData, folder, new List<Record> { new ReferenceData() });
            store.Start();
            All.AllStores = new Dictionary<Stores, IStore> { [Stores.ReferenceData] = store };
        }

        public void Dispose()
        {
            All.AllStores = null;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReferenceIsActiveForTheTimeSourcesFlaggedOnATopLevelReference()
        {
            var parent = new ReferenceData { Id = Guid.NewGuid(), Name = "Run-up", Flags = (int)(TimeSources.SlowRoll | TimeSources.GapReference) };
            // A child record holds one channel's override; its flags do not make a reference active.
            var child = new ReferenceData { Id = Guid.NewGuid(), ParentId = parent.Id, Name = "Run-up", Flags = (int)TimeSources.IsInstantaneousOverlay };
            store.AddMany(new List<ReferenceData> { parent, child });

            Assert.True(DataConverterHelpers.IsReferenceDataActivated(TimeSources.SlowRoll));
            Assert.True(DataConverterHelpers.IsReferenceDataActivated(TimeSources.GapReference));
            Assert.False(DataConverterHelpers.IsReferenceDataActivated(TimeSources.IsInstantaneousOverlay));
            Assert.False(DataConverterHelpers.IsReferenceDataActivated(TimeSources.EditReferenceData));
        }
    }
}
