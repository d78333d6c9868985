using System;
using System.IO;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;
using Xunit;
using static Normevex.Tests.CoreDisplay.FileCollectionRangeTests;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Navigation: when the rack provider opens the file the user last had open, the location
    /// service brings the navigation tree it kept in step with the file: places the file now holds
    /// are added, renamed ones take their new name, and places the file no longer holds are removed;
    /// selecting a place then selects the places under it.
    /// </summary>
    public class LocationServiceTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-locations-" + Guid.NewGuid().ToString("N"));

        public LocationServiceTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReopenedFileSyncsTheNavigationTreeAndSelectionReachesThePlacesBelow()
        {
            var root = Place(NormevexAFElementType.Database, "Plant.cms");
            root.Database = "Plant.cms";
            root.Server = "Data File";
            var hall = Place(NormevexAFElementType.Area, "Hall", root);
            var pump = Place(NormevexAFElementType.Location, "Pump", hall);
            var motor = Place(NormevexAFElementType.Location, "Motor", hall);
            var provider = NewRackProvider(folder, root, hall, pump, motor);

            var edits = NewStore(folder, Stores.Application, new Location());
            var locations = NewStore(folder, Stores.Intermediate, new Location());
            var preferences = NewStore(folder, Stores.Configuration, new Database());
            var crash = NewStore(folder, Stores.Processed, new Location());
            edits.Add(root.Clone<Location>());
            preferences.Add(new Database { Id = Guid.NewGuid(), ServerName = "Data File", DatabaseName = "Plant.cms", IsActive = true });
            var oldPump = pump.Clone<Location>();
            oldPump.Name = "Pump A";
            var fan = Place(NormevexAFElementType.Location, "Fan", hall);
            locations.AddMany(new[] { root.Clone<Location>(), hall.Clone<Location>(), oldPump, fan });

            new LocationService(edits, locations, preferences, crash, provider, provider, null).Start();
            Assert.True(provider.Connect(RackFile("Plant.cms")));
            locations.Transaction(s => { });

            var tree = locations.All(new Location()).ToList();
            Assert.Equal(new[] { "Hall", "Motor", "Plant.cms", "Pump" }, tree.Select(l => l.Name).OrderBy(n => n));
            Assert.Equal(oldPump.Id, tree.Single(l => l.Name == "Pump").Id);

            // Selecting the hall selects the places under it.
            var selected = tree.Single(l => l.Name == "Hall");
            selected.IsSelected = true;
            locations.Update(selected);
            for (var i = 0; i < 50 && !locations.All(new Location()).Single(l => l.Name == "Motor").IsSelected; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(new[] { "Hall", "Motor", "Pump" }, locations.All(new Location()).Where(l => l.IsSelected).Select(l => l.Name).OrderBy(n => n));
        }
    }
}
