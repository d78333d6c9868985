/*
 * Keeps a two-way lookup between measurement ids and waveform ids, built from the Waveform records
 * in a configuration list and ignoring every other record type. Initialize clears and refills both
 * dictionaries inside one lock, so lookups and the snapshot list see either the old mapping or the
 * new one, never a half-built one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Model;

namespace Normevex.Core.Service.Adapter
{
    public class RackToCMSMap
    {
        /// <summary>
        /// If two waveforms share a measurement id, the later one wins here while both stay in the
        /// reverse map, so the two maps are then not exact inverses.
        /// </summary>
        private readonly IDictionary<Guid, Guid> measurementToWaveformMap = new Dictionary<Guid, Guid>();
        private readonly IDictionary<Guid, Guid> waveformToMeasurementMap = new Dictionary<Guid, Guid>();
        private readonly object _lock = new object();

        public void Clear()
        {
            lock (_lock)
            {
                measurementToWaveformMap.Clear();
                waveformToMeasurementMap.Clear();
            }
        }

        public void Initialize(IList<Record> configRecords)
        {
            lock (_lock)
            {
                // Clear takes the same lock again, which is fine because a C# lock can be
                // re-entered by the thread that holds it.
                Clear();

                // A null list leaves both maps empty rather than throwing.
                if (configRecords != null)
                {
                    foreach (var waveform in configRecords.OfType<Waveform>())
                    {
                        measurementToWaveformMap[waveform.MeasurementId] = waveform.Id;
                        waveformToMeasurementMap[waveform.Id] = waveform.MeasurementId;
                    }
                }
            }
        }

        public bool TryGetMeasurementId(Guid waveformId, out Guid measurementId)
        {
            lock (_lock)
            {
                return waveformToMeasurementMap.TryGetValue(waveformId, out measurementId);
            }
        }

        public bool TryGetWaveformId(Guid measurementId, out Guid waveformId)
        {
            lock (_lock)
            {
                return measurementToWaveformMap.TryGetValue(measurementId, out waveformId);
            }
        }

        /// <summary>
        /// The copy is built under the lock, so callers can enumerate it while the maps are being
        /// rebuilt.
        /// </summary>
        public IList<Tuple<Guid, Guid>> MeasurementToWaveformIdList()
        {
            var measurementToWaveformList = new List<Tuple<Guid, Guid>>();

            lock (_lock)
            {
                foreach (var measurementIdToWaveformPair in measurementToWaveformMap)
                {
                    measurementToWaveformList.Add(Tuple.Create(measurementIdToWaveformPair.Key, measurementIdToWaveformPair.Value));
                }
            }

            return measurementToWaveformList;
        }
    }
}
