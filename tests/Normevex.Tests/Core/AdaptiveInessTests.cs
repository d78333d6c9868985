using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Service;
using Normevex.Core.Threading;
using Setpoint.Core.Model;
using Setpoint.Core.Service.Adapter.Iness;
using Xunit;
using Record = Normevex.Core.Model.Record;
using Module = Normevex.Core.Domain.Module;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Iness adaptive thresholds: the Iness collector that the collector's module creates, and the
    /// service behind it that raises a channel's threshold from the waveforms the rack buffers.
    /// </summary>
    public class AdaptiveInessTests
    {
        [Fact]
        public void ModuleCreatesAnInessCollectorOnlyForSetpointRacksWithInessEnabled()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new CollectorInessModule());
            using (var container = builder.Build())
            {
                var creator = container.ResolveNamed<IServiceCollectorCreator>("Iness");
                var rack = new TestRack();

                var collectors = creator.Create(Device("SETPOINT", true), rack, null, null, null, null);
                Assert.Equal(InessCollector.Definition, Assert.Single(collectors).Type);

                Assert.Empty(creator.Create(Device("SETPOINT", false), rack, null, null, null, null));
                Assert.Empty(creator.Create(Device("PISYSTEM", true), rack, null, null, null, null));
                collectors.ToList().ForEach(c => c.Dispose());
            }
        }

        [Fact]
        public void ThresholdRisesWithInterestingWaveformsAndIgnoresOldOnes()
        {
            var rack = new TestRack();
            var measurementId = Guid.NewGuid();
            var channel = new Channel { Id = Guid.NewGuid(), ModuleId = Guid.NewGuid(), EnableAdaptiveIness = true, WaveformPercentChangeThreshold = 1f, WaveformCollectionRateSeconds = 1 };
            rack.Config.Add(new Module { Id = channel.ModuleId, SlotNumber = 3 });
            rack.Config.Add(channel);
            rack.Config.Add(new Measurement { Id = measurementId, ChannelId = channel.Id, IsActive = true });
            rack.Config.Add(new Waveform { Id = Guid.NewGuid(), MeasurementId = measurementId });

            var service = new AdaptiveInessService(rack, new Poller(60000, "Iness test"));
            service.Configure();
            Assert.Equal(1f, service.GetWaveformAdaptiveIness(measurementId));

            // An old (carried forward) waveform does not move the threshold.
            rack.AddShot(new DateTime(2026, 1, 1, 0, 0, 10), new WaveformData { Id = measurementId, InterestingNess = 3f, Status = (uint)DataStatus.Old, TimeStamps = new List<long> { 10 * TimeSpan.TicksPerSecond } });
            service.CollectRackData();
            Assert.Equal(1f, service.GetWaveformAdaptiveIness(measurementId));

            rack.AddShot(new DateTime(2026, 1, 1, 0, 0, 20), new WaveformData { Id = measurementId, InterestingNess = 3f, Status = (uint)DataStatus.Valid, TimeStamps = new List<long> { 20 * TimeSpan.TicksPerSecond } });
            service.CollectRackData();
            Assert.Equal(1.1f, service.GetWaveformAdaptiveIness(measurementId), 3);

            // Shots already read are not read again.
            service.CollectRackData();
            Assert.Equal(1.1f, service.GetWaveformAdaptiveIness(measurementId), 3);
        }

        private static AdapterDeviceRecordView Device(string deviceType, bool inessEnabled)
        {
            var device = new AdapterDeviceRecordView { Id = Guid.NewGuid(), Device = new AdapterDevice { DeviceType = deviceType } };
            device.DeviceAttributes = new List<AssetAttribute>
            {
                new AssetAttribute { Key = "FrontPanelInessEnabled" },
                new AssetAttribute { Key = "CollectionEnabled" },
                new AssetAttribute { Key = "AdaptiveCompressionEnabled" }
            };
            device["FrontPanelInessEnabled"] = inessEnabled;
            device["CollectionEnabled"] = true;
            device["AdaptiveCompressionEnabled"] = false;
            return device;
        }
    }
}
