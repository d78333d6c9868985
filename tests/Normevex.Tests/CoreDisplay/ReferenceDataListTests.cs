using System;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using Xunit;
using static Normevex.Tests.CoreDisplay.FileCollectionRangeTests;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Reference data list: the reference data view model lists the references captured on the
    /// assets of the selected points (not their per-channel children), and follows the selection.
    /// The AF reference data provider keeps the manual children of the references it loads.
    /// </summary>
    public class ReferenceDataListTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-reflist-" + Guid.NewGuid().ToString("N"));

        public ReferenceDataListTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReferencesOfTheSelectedPointsAssetsAreListed()
        {
            var root = Place(NormevexAFElementType.Database, "Plant.cms");
            var train = Place(NormevexAFElementType.Root, "Compressor train", root);
            var pump = Place(NormevexAFElementType.Root, "Feed pump", root);
            var trainPoint = Place(NormevexAFElementType.Measurement, "Brg 1 X", train);
            var pumpPoint = Place(NormevexAFElementType.Measurement, "Brg 3 X", pump);
            var provider = NewRackProvider(folder, root, train, pump, trainPoint, pumpPoint);
            provider.Connect(RackFile("Plant.cms"));
            var locations = NewStore(folder, Stores.Intermediate, new Location());
            trainPoint.IsSelected = true;
            locations.AddMany(new[] { trainPoint, pumpPoint });
            var references = NewStore(folder, Stores.Transient, new ReferenceData(), new ReferenceDataRecordView());
            var runUp = new ReferenceData { Id = Guid.NewGuid(), AssetId = train.AssetId, Name = "Run-up" };
            references.AddMany(new[]
            {
                runUp,
                new ReferenceData { Id = Guid.NewGuid(), AssetId = train.AssetId, ParentId = runUp.Id, Name = "Run-up Brg 1 X" },
                new ReferenceData { Id = Guid.NewGuid(), AssetId = pump.AssetId, Name = "Baseline" },
            });

            var list = new ReferenceDataViewModel(references, locations, "ReferenceDataView", provider, null) { Active = true };
            Assert.Equal(new[] { "Run-up" }, Listed(list, "Run-up"));

            trainPoint.IsSelected = false;
            pumpPoint.IsSelected = true;
            locations.UpdateMany(new[] { trainPoint, pumpPoint });
            Assert.Equal(new[] { "Baseline" }, Listed(list, "Baseline"));
        }

        [Fact]
        public void ReferencesAreListedInTimeOrder()
        {
            var root = Place(NormevexAFElementType.Database, "Plant.cms");
            var train = Place(NormevexAFElementType.Root, "Compressor train", root);
            var point = Place(NormevexAFElementType.Measurement, "Brg 1 X", train);
            var provider = NewRackProvider(folder, root, train, point);
            provider.Connect(RackFile("Plant.cms"));
            var locations = NewStore(folder, Stores.Intermediate, new Location());
            point.IsSelected = true;
            locations.Add(point);
            var references = NewStore(folder, Stores.Transient, new ReferenceData(), new ReferenceDataRecordView());
            references.AddMany(new[]
            {
                new ReferenceData { Id = Guid.NewGuid(), AssetId = train.AssetId, Name = "Run-up", DynamicTimestamp = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc) },
                new ReferenceData { Id = Guid.NewGuid(), AssetId = train.AssetId, Name = "Baseline", DynamicTimestamp = new DateTime(2025, 12, 20, 0, 0, 0, DateTimeKind.Utc) },
            });

            var list = new ReferenceDataViewModel(references, locations, "ReferenceDataView", provider, null) { Active = true };
            Assert.Equal(new[] { "Baseline", "Run-up" }, Listed(list, "Run-up"));
        }

        [Fact]
        public void FileOpensWhenAReferencesAssetIsGone()
        {
            var root = Place(NormevexAFElementType.Database, "Plant.cms");
            var provider = NewRackProvider(folder, root, Place(NormevexAFElementType.Root, "Compressor train", root));
            var references = NewStore(folder, Stores.ReferenceData, new ReferenceData());
            references.Add(new ReferenceData { Id = Guid.NewGuid(), AssetId = Place(NormevexAFElementType.Root, "Old pump", root).AssetId, Name = "Run-up" });
            new RackReferenceDataProvider(references, provider, provider);

            Assert.True(provider.Connect(RackFile("Plant.cms")));
        }

        [Fact]
        public void AManualChildLoadedInAnotherBatchThanItsParentIsKept()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Setpoint.Core.Strings));
            var system = new PISystems()["refs-" + Guid.NewGuid().ToString("N")];
            system.Connect();
            var db = system.Databases.Add("Setpoint");
            var referenceTemplate = db.ElementTemplates.Add("Reference Data");
            var manualTemplate = db.ElementTemplates.Add("Manual Reference Data");
            manualTemplate.BaseTemplate = referenceTemplate;
            manualTemplate.AttributeTemplates.Add("Is Manual");
            manualTemplate.AttributeTemplates.Add("Timestamp byte[ ]");
            var now = DateTime.UtcNow.AddHours(-1);
            var newest = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
            Func<AFElementTemplate, DateTime, AFEventFrame> frame = (template, start) =>
            {
                var ef = new AFEventFrame(db, "Run-up", template);
                ef.SetStartTime(start);
                ef.SetEndTime(start.AddSeconds(1));
                return ef;
            };
            // The child is the newest frame and its parent the oldest: the first batch of 100
            // holds the child and 99 other references, the next one the parent.
            var parent = frame(referenceTemplate, newest.AddHours(-5));
            Enumerable.Range(1, 100).ToList().ForEach(i => frame(referenceTemplate, newest.AddMinutes(-i)));
            var child = frame(manualTemplate, newest);
            child.Attributes["Is Manual"].SetValue(new AFValue { Value = true });
            parent.EventFrames.Add(child);
            var afProvider = new Mock<IAFProvider>();
            afProvider.Setup(p => p.GetServerAndDatabase()).Returns(Tuple.Create<object, object>(system, db));
            afProvider.Setup(p => p.GetATemplate(NormevexAFElementType.ReferenceData)).Returns(referenceTemplate);
            afProvider.Setup(p => p.GetATemplate(NormevexAFElementType.ManualReferenceData)).Returns(manualTemplate);
            afProvider.Setup(p => p.IsSupportedByAfSdk(It.IsAny<float>())).Returns(true);
            var providerEvents = new Mock<IProviderEvents>();
            var references = new AFReferenceDataProvider(afProvider.Object, providerEvents.Object);
            var loaded = new ManualResetEventSlim();
            references.LoadedEvent += list => loaded.Set();

            providerEvents.Raise(p => p.DatabaseInitializedEvent += null);

            Assert.True(loaded.Wait(TimeSpan.FromSeconds(20)));
            Assert.False(child.IsDeleted);
        }

        /// <summary>
        /// The names listed once the view model's query, which runs off the calling thread, has
        /// listed the expected one (or after five seconds).
        /// </summary>
        private static string[] Listed(ReferenceDataViewModel list, string expected)
        {
            for (var i = 0; i < 50 && list.Items.OfType<ReferenceDataRecordView>().All(v => v.RefData.Name != expected); i++)
            {
                Thread.Sleep(100);
            }
            return list.Items.OfType<ReferenceDataRecordView>().Select(v => v.RefData.Name).ToArray();
        }
    }
}
