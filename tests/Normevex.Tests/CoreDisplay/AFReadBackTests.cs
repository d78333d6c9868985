using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// AF read back: values the AF manager wrote for a rack are read by the AF provider (what the
    /// AF data sources and services read through) at the times they were written.
    /// </summary>
    public class AFReadBackTests
    {
        [Fact]
        public void WrittenRackValuesReadBackThroughTheAFProviderAtTheirTimes()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nvx-afrb-" + Guid.NewGuid().ToString("N"));
            var server = "afrb-" + Guid.NewGuid().ToString("N");
            var rack = new SystemRecord { Id = Guid.NewGuid(), RackName = "RACK2" };
            try
            {
                var manager = AFStructureTests.ConfigureRack(folder, server, rack, out var result);
                var first = DateTime.UtcNow.AddMinutes(-10);
                var second = first.AddMinutes(5);
                manager.WriteData(result.Item1, new List<TimeSeriesData> { AFStructureTests.RackValue(rack, first, 7), AFStructureTests.RackValue(rack, second, 9) }, false, false, "test");
                var rackElement = manager.TestDatabase.Elements["InstrumentRoot"].Elements.Single().Elements["RACK2"];

                var provider = new AFProvider(null, null, null, null, null);
                Assert.True(provider.Connect(new Database { ServerName = server, DatabaseName = "Setpoint", Type = DatabaseType.OSIPI }));

                Assert.Equal(7.0, Convert.ToDouble(provider.GetAttributeValue(rackElement.Id(), "RackStatus", first.AddMinutes(1))));
                Assert.Equal(9.0, Convert.ToDouble(provider.GetAttributeValue(rackElement.Id(), "RackStatus", second.AddMinutes(1))));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
