using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Xunit;
using Machine = Setpoint.Core.Domain.Machine;
using Module = Normevex.Core.Domain.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Rack config extraction: the active channels of a rack configuration are placed in an
    /// asset hierarchy: a root, one node per segment of their asset path (shared between channels)
    /// and the channel itself under the node of its last segment.
    /// </summary>
    public class SetpointConfigExtractorTests
    {
        private static Channel Channel(string name, string assetPath, bool active = true, Guid moduleId = default)
        {
            return new Channel { Id = Guid.NewGuid(), Name = name, AssetPath = assetPath, IsActive = active, ModuleId = moduleId };
        }

        [Fact]
        public void ActiveChannelsArePlacedUnderSharedNodesOfTheirAssetPath()
        {
            var x = Channel("Brg 1 X", @"Plant\Pump1");
            var y = Channel("Brg 1 Y", @"\Plant/Pump1*\");
            var config = new List<Record> { x, y, Channel("Spare", @"Plant\Spare", false) };

            var locations = new SetpointConfigExtractor().ExtractGenericConfig(config).OfType<Location>().ToList();

            string ParentName(Location l) => locations.SingleOrDefault(p => p.AssetId == l.ParentId)?.Name;
            Assert.Equal(new[] { string.Empty, "Plant", "Pump1", "Brg 1 X", "Brg 1 Y" }, locations.Select(l => l.Name));
            Assert.Equal(new[] { NormevexAFElementType.Root, NormevexAFElementType.Node, NormevexAFElementType.Node, NormevexAFElementType.Channel, NormevexAFElementType.Channel },
                locations.Select(l => l.AssetType).ToArray());
            Assert.Equal(new[] { null, string.Empty, "Pump1", "Pump1" }, locations.Where(l => l.Name != "Pump1").Select(ParentName));
            Assert.Equal(new[] { x.Id, y.Id }, locations.Skip(3).Select(l => l.AssetId.RawGuid));
        }

        [Fact]
        public void ANodeNamedLikeOneUnderAnotherParentIsAddedUnderItsOwnParent()
        {
            var x = Channel("Motor X", @"Plant\Pump1\Motor");
            var y = Channel("Motor Y", @"Plant\Pump2\Motor");

            var locations = new SetpointConfigExtractor().ExtractGenericConfig(new List<Record> { x, y }).OfType<Location>().ToList();

            Location Parent(Location l) => locations.Single(p => p.AssetId == l.ParentId);
            string Anchor(Channel c) { var node = Parent(locations.Single(l => l.AssetId.RawGuid == c.Id)); return Parent(node).Name + @"\" + node.Name; }
            Assert.Equal(new[] { @"Pump1\Motor", @"Pump2\Motor" }, new[] { x, y }.Select(Anchor));
        }

        [Fact]
        public void PathTokensResolveFromTheChannelAndItsModuleAndMachinesAnchorUnderTheTopSegment()
        {
            var module = new Module { Id = Guid.NewGuid(), SoftwareMajorRevision = 7 };
            var channel = Channel("Brg 1 X", @"Rack %SoftwareMajorRevision%\%Name%\%Unknown%", moduleId: module.Id);
            var config = new List<Record> { module, channel };

            var locations = new SetpointConfigExtractor().ExtractGenericConfig(config).OfType<Location>().ToList();
            Assert.Equal(new[] { string.Empty, "Rack 7", "Brg 1 X", "%Unknown%", "Brg 1 X" }, locations.Select(l => l.Name));

            var machine = new Machine { Id = Guid.NewGuid(), CMSNavigationPath = @"Area\Compressor" };
            var overall = Channel("Overall", @"Plant\Area");
            overall.MachineId = machine.Id;
            Assert.Equal(@"Plant\Area\Compressor", SetpointConfigExtractor.GetMachinePath(machine, new List<Record> { overall }));
            var root = new Location { Id = Guid.NewGuid(), Name = "Plant", AssetType = NormevexAFElementType.InstrumentRoot };
            Assert.Equal(@"Area\Compressor", SetpointConfigExtractor.GetMachinePath(machine, new List<Record> { overall, root }));
        }

        [Fact]
        public void AMachineWithoutAnOverallChannelAnchorsAtItsNavigationPath()
        {
            var machine = new Machine { Id = Guid.NewGuid(), CMSNavigationPath = @"Area\Compressor" };

            Assert.Equal(@"Area\Compressor", SetpointConfigExtractor.GetMachinePath(machine, new List<Record> { Channel("Other", @"Plant\Area") }));
        }
    }
}
