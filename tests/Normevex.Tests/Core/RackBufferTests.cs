using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Moq;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// The adapter rack's buffer: snapshots the buffered rack hands it are numbered and timed in
    /// the order they come, read back by time and sequence, announced to listeners, and kept until
    /// they are archived.
    /// </summary>
    public class RackBufferTests
    {
        private static readonly DateTime Start = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void SnapshotsAreNumberedReadBackAnnouncedAndFlushed()
        {
            var buffer = new RackBuffer(new Poller(3600000, "DataTime Poller"), null, null, null) { MaxMinutesToBuffer = 1 };
            var rack = new BufferedRackFrontPanel(Guid.NewGuid(), buffer, RackConfigurationState.Created, new Poller(60000, "Rack"));
            var announced = new List<Tuple<IList<Guid>, DateTime>>();
            buffer.HasNewDataEvent += (ids, time) => announced.Add(Tuple.Create(ids, time));
            var channelA = Guid.NewGuid();
            var channelB = Guid.NewGuid();
            Assert.False(buffer.HasTime());

            rack.SetSnapshot(Values(0, channelA, channelB));
            rack.SetSnapshot(Values(20, channelA));
            Assert.Equal(Start.AddSeconds(20), buffer.GetTime());
            // A collector's status, timed now, comes before the rack's next value, which is
            // older: a collector that fetched up to the status still gets that value.
            rack.SetStatus(new List<Record> { new Data { Id = Guid.NewGuid(), TimeStamp = DateTime.UtcNow } });
            var status = buffer.GetRecords(3);
            rack.SetSnapshot(Values(40, channelB));

            Assert.Equal(4ul, buffer.GetCurrentSequenceNumber());
            Assert.Equal(new[] { 4ul }, rack.GetBufferedData(status.SnapshotTime, DateTime.MaxValue, int.MaxValue).Select(s => s.SequenceId));
            var first = buffer.GetRecords(1).SnapshotTime;
            Assert.Equal(new[] { 2ul, 3ul, 4ul }, rack.GetBufferedData(first, DateTime.MaxValue, int.MaxValue).Select(s => s.SequenceId));
            Assert.Equal(new[] { 2ul }, rack.GetBufferedData(first, DateTime.MaxValue, 1).Select(s => s.SequenceId));
            Assert.Equal(3, rack.GetBufferedDataCount(first));
            Assert.Equal(2ul, buffer.GetRecords(2).SequenceId);
            Assert.Equal(new[] { channelA, channelB }, announced[0].Item1);
            Assert.Equal(Start.AddSeconds(20), announced[1].Item2);

            // Archived snapshots are dropped; one not yet archived stays, however old.
            rack.FlushBuffer(buffer.GetRecords(2).SnapshotTime);
            Assert.Equal(3ul, buffer.GetRecords(1).SequenceId);
            rack.SetSnapshot(Values(400, channelA));
            Assert.Equal(new[] { 3ul, 4ul, 5ul }, buffer.GetBufferedData(DateTime.MinValue, DateTime.MaxValue, int.MaxValue).Select(s => s.SequenceId));
            Assert.Null(buffer.GetRecords(6));
        }

        [Fact]
        public void ANamedRackThatStopsAnsweringGoesIntoError()
        {
            var buffer = new RackBuffer(new Poller(3600000, "DataTime Poller"), null, null, null);
            var setpointRack = new Mock<ISetpointRack>();
            setpointRack.Setup(r => r.GetConfig()).Returns(() => new List<Record> { new SystemRecord { Id = Guid.NewGuid(), RackName = "Turbine" } }.ToStream());
            setpointRack.Setup(r => r.GetSnapshot(It.IsAny<SnapshotId>())).Throws(new CommunicationException("rack gone"));
            var baseRack = new Mock<IRack>();
            baseRack.Setup(r => r.RackVersion).Throws(new CommunicationException("rack gone"));
            var protocols = new DeviceProtocols
            {
                DeviceProtocolFactory = new SimpleFactory<ISetpointRack>(setpointRack.Object),
                DeviceProtocolBaseFactory = new SimpleFactory<IRack>(baseRack.Object),
                DeviceProtocolEvents = new SetpointRackEvents()
            };
            Action poll = null;
            var poller = new Mock<IPoller>();
            poller.Setup(p => p.Loop(It.IsAny<Action>())).Callback<Action>(a => poll = a);
            var rack = new BufferedRackAdapter(Guid.NewGuid(), protocols, buffer, buffer, buffer, buffer, null, null, RackConfigurationState.Created, poller.Object, 1000);

            // The rack answers with its configuration, then neither its snapshots nor its version.
            rack.Start();
            poll();

            Assert.Equal("Turbine", rack.RackName);
            Assert.Equal(RackConfigurationState.InError, rack.GetStatus().State);
        }

        private static IList<Record> Values(int second, params Guid[] ids)
        {
            return ids.Select(id => (Record)new Data { Id = id, Value = second, TimeStamp = Start.AddSeconds(second) }).ToList();
        }
    }
}
