using System;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Xunit;
using static Normevex.Tests.CoreDisplay.FileCollectionRangeTests;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Reference data list: the reference data view model lists the references captured on the
    /// assets of the selected points (not their per-channel children), and follows the selection.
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
