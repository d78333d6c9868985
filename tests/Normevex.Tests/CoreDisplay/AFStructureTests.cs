using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using OSIsoft.AF.PI;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// AF structure and data write: the AF manager readies a new AF database from the AF
    /// library beside the program, builds the instrument root, service and rack elements with the
    /// rack's PI points, and the values it writes for the rack read back through the rack element.
    /// (Channels and measurements are not configured here: their tag names go through the WPF-bound
    /// record helpers, which do not load under Mono.)
    /// </summary>
    public class AFStructureTests
    {
        /// <summary>
        /// A rack configured by the AF manager on a new AF server (the template store in folder).
        /// </summary>
        internal static SetpointPiAFManager ConfigureRack(string folder, string server, SystemRecord rack, out Tuple<Guid<IAsset>, string> result)
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Setpoint.Core.Strings));
            Directory.CreateDirectory(folder);
            var events = new RepositoryServiceEvents();
            var store = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, Stores.Templates, folder, new List<Record> { new Unit() });
            store.Start();
            var manager = new SetpointPiAFManager(new CultureInfo("en"), Encoding.Default.CodePage, store, store, new InstrumentResolver(), null, new DataQueue("AF", 10));
            var rackConfig = new RackCollectionConfiguration { Id = Guid.NewGuid(), RackName = rack.RackName, PIServerName = server };
            result = manager.Configure(server, "Setpoint", rackConfig, new List<Record> { rack }, server, "", "", "1.0", "");
            return manager;
        }

        internal static TimeSeriesData RackValue(SystemRecord rack, DateTime time, double value)
        {
            var data = new TimeSeriesData(new CacheId(rack.Id, DataReference.HasData), new Range<DateTime>(time, time), time);
            data.Points.Add(new NormevexValue(time, value, 0));
            return data;
        }

        [Fact]
        public void RackIsBuiltInAFAndAWrittenValueReadsBackThroughItsElement()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nvx-af-" + Guid.NewGuid().ToString("N"));
            var server = "af-" + Guid.NewGuid().ToString("N");
            var rack = new SystemRecord { Id = Guid.NewGuid(), RackName = "RACK1" };
            try
            {
                var manager = ConfigureRack(folder, server, rack, out var result);

                Assert.Equal("RACK1", result.Item2);
                var root = manager.TestDatabase.Elements["InstrumentRoot"];
                var rackElement = root.Elements.Single().Elements["RACK1"];
                Assert.Equal("Rack Configuration", rackElement.Template.Name);
                Assert.Equal(server, rackElement.Attributes["PI Server Name"].GetValue().Value);
                Assert.Equal("RACK1.Instrument.Status.0", rackElement.Attributes["Status"].PIPoint.Name);

                var first = DateTime.UtcNow.AddMinutes(-10);
                manager.WriteData(result.Item1, new List<TimeSeriesData> { RackValue(rack, first, 7), RackValue(rack, first.AddMinutes(5), 42) }, false, false, "test");

                Assert.Equal(42.0, Convert.ToDouble(rackElement.Attributes["Status"].GetValue().Value));
                Assert.Equal(42.0, Convert.ToDouble(PIPoint.FindPIPoint(PIServer.FindPIServer(server), "RACK1.Instrument.Status.0").CurrentValue().Value));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
