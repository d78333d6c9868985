using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Setpoint.Core.Model;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// The rack as a test fills it: its configuration and the snapshots it has buffered, read
    /// back by time as a rack's buffer answers.
    /// </summary>
    internal class TestRack : ISetpointRackRecord
    {
        private readonly List<SnapshotRecord> shots = new List<SnapshotRecord>();

        public TestRack(params Record[] config)
        {
            Config.AddRange(config);
        }

        public List<Record> Config { get; } = new List<Record>();

        public void AddShot(DateTime time, params Record[] records)
        {
            shots.Add(new SnapshotRecord { SequenceId = (ulong)shots.Count + 1, SnapshotTime = time, SnapshotRecords = records.ToList() });
        }

        public string RackVersion => "1";
        public IList<EventView> GetEvents() => new List<EventView>();
        public IList<Record> GetConfig() => Config.ToList();
        public IList<SnapshotRecord> GetBufferedData(DateTime fromTime, DateTime toTime, int maxCount) => shots.Where(s => s.SnapshotTime > fromTime && s.SnapshotTime <= toTime).Take(maxCount).ToList();
        public int GetBufferedDataCount(DateTime fromTime) => shots.Count(s => s.SnapshotTime > fromTime);
        public void SetSnapshot(IList<Record> dataRecords) { }
        public void SetStatus(IList<Record> statusRecords) { }
        public void FlushBuffer(DateTime upToTime) { }
        public void Register() { }
        public void HeartBeat() { }
    }
}
