/*
 * Builds, from one snapshot's records, the earliest and latest time for each record id, plus
 * overall bounds stored under Guid.Empty. The constructor does the whole scan once, and the
 * getters only read the two maps. Dispose clears both maps and the snapshot's record list and
 * resets the snapshot time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Setpoint.Core.Model;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;

namespace Normevex.Core.Service
{
    public sealed class SnapshotRecordMetaData : IDisposable
    {
        private IDictionary<Guid, DateTime> minTimeMap = new Dictionary<Guid, DateTime>();
        private IDictionary<Guid, DateTime> maxTimeMap = new Dictionary<Guid, DateTime>();

        public SnapshotRecordMetaData(SnapshotRecord snapshotRecord)
        {
            Snapshot = snapshotRecord;
            Initialize(snapshotRecord);
        }

        public SnapshotRecord Snapshot { get; }
        public CrashFileTypes SnapshotType { get; set; }

        private void Initialize(SnapshotRecord snapshotRec)
        {
            minTimeMap = new Dictionary<Guid, DateTime>();
            maxTimeMap = new Dictionary<Guid, DateTime>();

            var globalMax = DateTime.MinValue;
            var globalMin = DateTime.MaxValue;

            foreach (Record rec in snapshotRec.SnapshotRecords)
            {
                var id = rec.Id;
                // EventView records all share the Guid.Empty key, so their entries are replaced by
                // the overall bounds written after the loop.
                if (rec is EventView) id = Guid.Empty;

                // An id keeps the min time of the first of its records that reports one; later
                // records with that id do not change it.
                if (!minTimeMap.Keys.Contains(id))
                {
                    var minT = ((IRecordTime)(object)rec).GetRecordTime(false);
                    if (minT != DateTime.MaxValue)
                    {
                        minTimeMap[id] = minT;
                        if (globalMin > minT) globalMin = minT;
                    }
                }

                // The max time is overwritten by each later record with this id, so the last valid
                // time wins, not the largest.
                var maxT = ((IRecordTime)(object)rec).GetRecordTime(true);
                if (maxT != DateTime.MinValue)
                {
                    maxTimeMap[id] = maxT;
                }

                if (globalMax < maxT)
                    globalMax = maxT;
            }

            // With no records, Guid.Empty still gets MaxValue as its min and MinValue as its max.
            minTimeMap[Guid.Empty] = globalMin;
            maxTimeMap[Guid.Empty] = globalMax;
        }

        /// <summary>
        /// Ids come from the min map, so an id whose records gave only a max time is not listed.
        /// </summary>
        public IList<Guid> GetIds()
        {
            return minTimeMap.Keys.ToList();
        }

        public bool HasId(Guid id)
        {
            return minTimeMap.Keys.Contains(id);
        }

        public DateTime GetMinTime(Guid id)
        {
            // An unknown id yields MaxValue, the same value GetRecordTime uses when there is no
            // min time.
            if (!minTimeMap.TryGetValue(id, out DateTime minT))
                minT = DateTime.MaxValue;
            return minT;
        }
        public DateTime GetMaxTime(Guid id)
        {
            if (!maxTimeMap.TryGetValue(id, out DateTime maxT))
                maxT = DateTime.MinValue;
            return maxT;
        }

        public void Dispose()
        {
            Snapshot.SnapshotTime = DateTime.MinValue;
            minTimeMap.Clear();
            maxTimeMap.Clear();
            if (Snapshot.IsNotNull())
                Snapshot.SnapshotRecords.Clear();
        }
    }
}
