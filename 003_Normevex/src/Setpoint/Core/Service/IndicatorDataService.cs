/*
 * Turns incoming waveform streams into spectrum amplitudes, one per configured region, and buffers
 * them as fast-trend records until a caller collects them. Start hooks two inputs. A new-database
 * event rebuilds the subscriber list. Each waveform stream is queued on the scheduler, filtered to
 * waveforms that some subscriber depends on, transformed once per distinct dependency set, and
 * reduced to the amplitude at the region's NX line. The subscriber list and the snapshot stream
 * are shared between these paths and guarded by one lock.
 */
using System;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Record = Normevex.Core.Model.Record;
using SchedulerService = Normevex.Core.Threading.SchedulerService;

namespace Setpoint.Core.Service
{
    public class IndicatorDataService: IClientService, IInternalDiagnosticDataProvider
    {
        /// <summary>
        /// Guards both configuration and snapshot, so a database rebuild or a snapshot swap never
        /// overlaps a read or an append.
        /// </summary>
        private object _lock = new object();
        private IStore store;
        private IDataService data;
        private List<MeasurementSubscriber> configuration = new List<MeasurementSubscriber>();
        private List<MeasurementRecordView> waveform_configs = new List<MeasurementRecordView>();
        private IFastFourier fft;
        private SchedulerService schedulerService = new SchedulerService(null);
        /// <summary>
        /// Collects serialized FastTrendData records until the next GetFastTrendDataSnapshot call
        /// swaps it out.
        /// </summary>
        private Stream snapshot = new MemoryStream();

        public IndicatorDataService(IStore store, IDataService data, IFastFourier fft)
        {
            this.store = store;
            this.data = data;
            this.fft = fft;
        }
        /// <summary>
        /// Until a new-database event fills configuration, every waveform is dropped by the filter
        /// in ProcessWaveforms.
        /// </summary>
        public void Start()
        {
            store.NewDatabase += Store_NewDatabase;
            data.SubscribeForWaveformStream(NewWaveforms);
        }

        /// <summary>
        /// Hands the caller the accumulated stream, rewound to the start, and puts a fresh empty
        /// one in its place; records appended afterwards go only into the next snapshot.
        /// </summary>
        public Stream GetFastTrendDataSnapshot(DateTime timestamp, bool getSnapshotImmediately = false)
        {
            lock (_lock)
            {
                var s = snapshot;
                s.Position = 0;
                snapshot = new MemoryStream();
                return s;
            }
        }

        private void Store_NewDatabase()
        {
            try
            {
                lock (_lock)
                {
                    var relationships = store.All(new Relationship()).ToList();
                    var measurements = store.All(new MeasurementRecordView()).ToList();

                    configuration.Clear();

                    // Only spectrum-region measurements become subscribers. Their dependencies are
                    // the child measurements of relationships parented by the region, kept only
                    // when present in the loaded measurements; e.g. children A and B with B absent
                    // gives [A].
                    foreach (var measurement in measurements.Where(m => m.Measurement.TypeId == Measurement.IndicatorSynchronousSpectrumRegionId))
                    {
                        var subscriber = new MeasurementSubscriber
                        {
                            Measurement = measurement,
                            Dependencies = relationships.Where(r => r.ParentId == measurement.Measurement.Id)
                            .Where(r => measurements.Any(m => m.Measurement.Id == r.ChildId))
                            .Select(r => measurements.First(m => m.Measurement.Id == r.ChildId).Measurement).ToList()
                        };
                        if (!subscriber.Dependencies.Any())
                        {
                            Log.AtError(string.Format("{0}: Dependencies list is empty", measurement.Measurement.Name));
                            continue;
                        }

                        configuration.Add(subscriber);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to process config");
            }
        }

        private void NewWaveforms(Stream stream)
        {
            // Queues the work so the stream callback returns without running the transform itself.
            schedulerService.Add(Guid.Empty, () => ProcessWaveforms(stream));
        }

        protected void ProcessWaveforms(Stream stream)
        {
            List<MeasurementSubscriber> subscribers;
            // Copies the list under the lock so a concurrent rebuild cannot change it during
            // iteration.
            lock (_lock)
                subscribers = configuration.ToList();
            var waveforms = stream.ToObjects<Record>().Where(r => r is WaveformData && subscribers.Any(c => c.HasDependency(r.Id)))
                                .Select(r => r as WaveformData).ToList();
            // With no relevant waveforms, nothing is transformed or appended.
            if (waveforms.Count == 0)
                return;

            var transformedWaveforms = new List<Tuple<MeasurementSubscriber,List<DataSample>>>();
            Log.AtDebug($"{subscribers.Count} subscribers");
            foreach (var m in subscribers)
            {
                // In the order of Dependencies, which TransducerInfo follows, not the stream's.
                var dependencies = waveforms.Where(w => m.HasDependency(w.Id)).OrderBy(w => m.Dependencies.FindIndex(d => d.Id == w.Id)).ToList();
                List<DataSample> samples;
                // Regions with the same source waveforms reuse the spectrum already computed, so
                // each waveform set is transformed once per stream.
                var existing = transformedWaveforms.FirstOrDefault(r => r.Item1.Dependencies.Count == m.Dependencies.Count && m.Dependencies.All(d => r.Item1.HasDependency(d.Id)));
                if (existing != null)
                    samples = existing.Item2;
                else
                {
                    samples = fft.Process(dependencies, m.TransducerInfo, 400, WindowingType.None, m.Measurement.Measurement.SubUnit, Unit.HertzId).ToList();
                    
                    transformedWaveforms.Add(Tuple.Create(m, samples));
                }

                DataSample sample;
                // Counts as synchronous when every dependency either lacks MeasurementType meta or
                // has a synchronous one.
                var syncronousSpectrum = m.Dependencies.All(x => !(x.Meta is MeasurementType) || ((MeasurementType)x.Meta).IsSynchronous);
                if (syncronousSpectrum)
                {
                    // Requires a sample whose Frequency equals NX.N exactly; First throws if none
                    // does.
                    sample = samples.First(s => s.Frequency == m.Measurement.NX.N);
                    Log.AtDebug($"first sample A={sample.Double}, f={sample.Frequency}");
                }
                else
                {
                    // Uses the running speed of the phase trigger on the first dependency's parent
                    // channel and picks the nearest bin. E.g. 1800 rpm gives 30 Hz, and N=2 gives
                    // 60 Hz; bins 59.5 and 60.25 differ by 0.5 and 0.25, so 60.25 wins. On ties
                    // the lower index wins.
                    var dependency = m.Dependencies.First();
                    var channel = store.Single<Channel>(dependency.Parent.PhaseTriggerAssociation);
                    var speed = channel.PhaseTrigger.RunningSpeedRpm / 60f; //hz
                    //NX * Speed
                    var freqOfInterest = m.Measurement.NX.N*speed;
                    var diffs = samples.Select(x => Math.Abs(x.Frequency - freqOfInterest)).ToArray();
                    var idxOfInterest = Array.IndexOf(diffs, diffs.Min());
                    sample = samples[idxOfInterest];
                    Log.AtDebug($"speed={speed}; NX={m.Measurement.NX.N}; freqOfInterest={freqOfInterest}; samples[{idxOfInterest}] A={sample.Double}, f={sample.Frequency}");
                }

                AppendToSnapshot(m, sample);
            }
        }

        private void AppendToSnapshot(MeasurementSubscriber m, DataSample sample)
        {
            lock (_lock)
            {
                // Appends one record holding a single value, built from the sample's time and
                // amplitude, under the lock so a concurrent swap cannot take a half-written
                // record.
                new List<Record> { new FastTrendData(
                    m.Measurement.Id,
                    new List<NormevexValue> { new NormevexValue(sample.DateTime, sample.Double, 2u) })}.ToStream(snapshot);
            }
        }
    }
}
