using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Collection;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// The adapter rack's buffer: snapshots the buffered rack hands it are numbered in order,
    /// read back by time and sequence, announced to listeners, and kept until they are archived.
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
            rack.SetSnapshot(Values(40, channelB));

            Assert.Equal(3ul, buffer.GetCurrentSequenceNumber());
            Assert.Equal(new[] { 2ul, 3ul }, rack.GetBufferedData(Start, DateTime.MaxValue, int.MaxValue).Select(s => s.SequenceId));
            Assert.Equal(new[] { 2ul }, rack.GetBufferedData(Start, DateTime.MaxValue, 1).Select(s => s.SequenceId));
            Assert.Equal(2, rack.GetBufferedDataCount(Start));
            Assert.Equal(2ul, buffer.GetRecords(2).SequenceId);
            Assert.Equal(Start.AddSeconds(40), buffer.GetTime());
            Assert.Equal(new[] { channelA, channelB }, announced[0].Item1);
            Assert.Equal(Start.AddSeconds(20), announced[1].Item2);

            // Archived snapshots are dropped; one not yet archived stays, however old.
            rack.FlushBuffer(Start.AddSeconds(20));
            Assert.Equal(3ul, buffer.GetRecords(1).SequenceId);
            rack.SetSnapshot(Values(400, channelA));
            Assert.Equal(new[] { 3ul, 4ul }, buffer.GetBufferedData(DateTime.MinValue, DateTime.MaxValue, int.MaxValue).Select(s => s.SequenceId));
            Assert.Null(buffer.GetRecords(5));
        }

        private static IList<Record> Values(int second, params Guid[] ids)
        {
            return ids.Select(id => (Record)new Data { Id = id, Value = second, TimeStamp = Start.AddSeconds(second) }).ToList();
        }
    }
}
