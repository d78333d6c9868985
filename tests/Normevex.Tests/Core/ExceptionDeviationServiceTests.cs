using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Setpoint.Core.Service;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Exception deviation service: a collector's record list comes back with the other records
    /// first, then each fast trend filtered by its measurement's setting (values inside the band are
    /// held back, a value leaving it is kept with the last value held before it); trends without a
    /// setting pass unchanged and trends filtered down to nothing are dropped.
    /// </summary>
    public class ExceptionDeviationServiceTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        private static FastTrendData Trend(Guid id, int firstSecond, params double[] values)
        {
            return new FastTrendData(id, values.Select((v, i) => new NormevexValue(Start.AddSeconds(firstSecond + i), v, (uint)DataStatus.Valid)).ToList());
        }

        [Fact]
        public void RecordListIsFilteredPerMeasurementAndEmptiedTrendsAreDropped()
        {
            var pump = Guid.NewGuid();
            var fan = Guid.NewGuid();
            var service = new ExceptionDeviationService(null, null, null, null, "test") { IsActive = true };
            service.Initialize(new List<Record>(), false);
            service.SetMeasurementException(pump, new RackExceptionDeviationSetting(1f));

            var header = new ProtoFileHeader();
            var result = service.ProcessAllData(new List<Record>
            {
                Trend(pump, 0, 10.0, 10.2, 10.4, 12.0),
                header,
                Trend(fan, 0, 1.0, 1.1),
                Trend(pump, 4, 12.1, 12.2),
            });

            Assert.Equal(3, result.Count);
            Assert.Same(header, result[0]);
            var pumpOut = (FastTrendData)result[1];
            Assert.Equal(pump, pumpOut.Id);
            Assert.Equal(new[] { 10.0, 10.4, 12.0 }, pumpOut.GetAll().Select(v => Math.Round(v.DataValue, 3)));
            Assert.Equal(new[] { Start, Start.AddSeconds(2), Start.AddSeconds(3) }, pumpOut.GetAll().Select(v => v.TimeValue));
            var fanOut = (FastTrendData)result[2];
            Assert.Equal(fan, fanOut.Id);
            Assert.Equal(new[] { 1.0, 1.1 }, fanOut.GetAll().Select(v => Math.Round(v.DataValue, 3)));
        }

        [Fact]
        public void UninitializedServiceRefusesAndInactiveServicePassesTheListThrough()
        {
            var service = new ExceptionDeviationService(null, null, null, null, "test");
            var data = new List<Record> { Trend(Guid.NewGuid(), 0, 10.0, 10.1) };

            Assert.Throws<InvalidOperationException>(() => service.ProcessAllData(data));

            service.Initialize(new List<Record>(), false);
            Assert.Same(data, service.ProcessAllData(data));
        }

        [Fact]
        public void AConfigurationReloadWaitsForTheSampleBeingJudgedBeforeItChangesTheTransientState()
        {
            var channel = new Channel { Id = Guid.NewGuid() };
            var speed = new Measurement { Id = Guid.NewGuid(), ChannelId = channel.Id, Index = 99, TypeId = Measurement.SpeedTypeId };
            var pump = new Measurement { Id = Guid.NewGuid(), ChannelId = channel.Id };
            var detector = new Mock<ITransientDetection>();
            NormevexValue min, max;
            var detecting = detector.Setup(d => d.IsTransient(It.IsAny<IList<NormevexValue>>(), It.IsAny<DateTime>(), It.IsAny<DateTime>(), It.IsAny<float>(), out min, out max));
            detecting.Returns(true);
            var service = new ExceptionDeviationService(null, null, null, detector.Object, "test") { IsActive = true };
            service.Initialize(new List<Record> { channel, speed }, false);
            service.ProcessFastTrendData(new List<IFastTrend> { Trend(speed.Id, 0, 100.0) });

            // While the next speed sample is judged, a reload that maps the pump to the speed runs.
            var reload = new Thread(() => service.Initialize(new List<Record> { channel, speed, pump }, false));
            var pumpTransientMidSample = false;
            detecting.Callback(() =>
            {
                reload.Start();
                reload.Join(500);
                pumpTransientMidSample = service.IsTransient(pump.Id);
            });
            service.ProcessFastTrendData(new List<IFastTrend> { Trend(speed.Id, 1, 100.0) });
            reload.Join();

            Assert.False(pumpTransientMidSample);
            Assert.True(service.IsTransient(pump.Id));
        }
    }
}
