/*
 * Generates synthetic waveform records from a sum of cosine components and checks the timing of
 * such records. Create picks random components, and GetSample adds every component's Sample at one
 * index. GetWaveform and GetWaveformPairs put those samples into WaveformData with a type, Status
 * 2 and timestamps measured from FastTrendData.BaseTime. Synchronous records get one timestamp per
 * revolution from FillSyncWaveform, and asynchronous ones get a single timestamp plus the sample
 * rate. TestWaveform is static and reads only a record's timestamps, sample count and DataRate.
 */
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.CommunicationDevice
{

    /// <summary>
    /// One cosine term, and the simulator sums several of these; each term's period comes from its
    /// own sample_rate, not the simulator's.
    /// </summary>
    public class WaveformComponent
    {
        public float speed;

        public float sample_rate;

        private float amplitude;

        private float offset;

        private float phase_offset;

        private float n = 1;

        public WaveformComponent(float speed, float sample_rate, float amplitude, float offset, float phase_offset, float n = 1)
        {
            this.speed = speed;
            this.sample_rate = sample_rate;
            this.amplitude = amplitude;
            this.offset = offset;
            this.phase_offset = phase_offset;
            this.n = n;
        }

        /// <summary>
        /// Evaluates offset + amplitude·cos(2π·n·sample/Period + phase in radians), so the term
        /// repeats every Period/n samples and phase_offset is read as degrees. Example: Period 128,
        /// n 2, phase 0 and sample 32 give cos(π) = −1, so the result is offset − amplitude.
        /// </summary>
        public float Sample(int sample)
        {
            return offset + amplitude * (float) Math.Cos(2 * Math.PI * (n * sample / Period) + phase_offset * Math.PI / 180);
        }

        public float Period { get { return sample_rate; } }
    }

    public class WaveformSimulator
    {

        static Random random = new Random();

        private IEnumerable<WaveformComponent> components;

        private float sample_rate;
        private int speed;

        public WaveformSimulator(float sample_rate, int speed, IEnumerable<WaveformComponent> components)
        {
            this.components = components;
            this.sample_rate = sample_rate;
            this.speed = speed;
        }

        /// <summary>
        /// Adds up every component at the same index; with no components the result is 0.
        /// </summary>
        public float GetSample(int index)
        {
            float result = 0;
            foreach (WaveformComponent component in components)
            {
                result += component.Sample(index);
            }
            return result;
        }

        /// <summary>
        /// Builds two records from one run of sample_count + 32 samples: the first takes the
        /// leading sample_count and the second everything after the first 32. With sample_count 100
        /// the first holds samples 0–99 and the second 32–131, so the second is shifted by 32
        /// samples. Synchronous pairs share timestamps from one clock reading.
        /// </summary>
        public Tuple<WaveformData, WaveformData> GetWaveformPairs(int sample_count, Guid id, Guid id2, bool is_sync)
        {

            List<float> samples = new List<float>();
            int offset = 32;

            (sample_count + offset).Times(i => { samples.Add(GetSample(i)); });

            WaveformData waveform = new WaveformData
            {
                WaveformSamples = samples.Take(sample_count).ToList(),
                InterestingNess = DateTime.UtcNow.Second,
                WaveformType = is_sync ? 2 : 1,
                Id = id,
                Status = 2
            };

            WaveformData waveform2 = new WaveformData
            {
                WaveformSamples = samples.Skip(offset).ToList(),
                InterestingNess = DateTime.UtcNow.Second,
                WaveformType = is_sync ? 2 : 1,
                Id = id2,
                Status = 2
            };

            DateTime time = DateTime.UtcNow;

            if (is_sync)
            {
                FillSyncWaveform(sample_count, waveform, time.Ticks);
                FillSyncWaveform(sample_count, waveform2, time.Ticks);
            }
            else
            {
                waveform.DataRate = sample_rate;
                waveform.TimeStamps = new List<Int64> { time.Subtract(FastTrendData.BaseTime).Ticks };
                waveform2.DataRate = sample_rate;
                waveform2.TimeStamps = new List<Int64> { time.Subtract(FastTrendData.BaseTime).Ticks };
            }

            return Tuple.Create(waveform, waveform2);
        }

        public WaveformData GetWaveform(int sample_count, Guid id, bool isSynchronous)
        {
            var waveform = new WaveformData()
                           {
                               Id = id,
                               Status = 2
                           };

            var samples = new List<float>();
            sample_count.Times(i => { samples.Add(GetSample(i)); });
            waveform.WaveformSamples = samples;
            waveform.InterestingNess = DateTime.UtcNow.Second;
            waveform.WaveformType = isSynchronous ? 2 : 1;
            if(isSynchronous)
            {
                FillSyncWaveform(sample_count, waveform, DateTime.UtcNow.Ticks);
            }
            else
            {
                waveform.DataRate = sample_rate;
                waveform.TimeStamps = new List<Int64> { DateTime.UtcNow.Subtract(FastTrendData.BaseTime).Ticks };
            }
            return waveform;
        }

        /// <summary>
        /// Writes floor(sample_count / sample_rate) + 1 timestamps, one per revolution and spaced 1
        /// / (speed / 60) seconds apart in 100 ns ticks, and stores sample_rate as DataRate.
        /// Example: 1024 samples, sample_rate 128 and speed 3000 give 9 timestamps 200,000 ticks
        /// (20 ms) apart.
        /// </summary>
        private void FillSyncWaveform(int sample_count, WaveformData waveform, Int64 nowTicks)
        {
            float revolution = sample_rate;
            int revolution_count = (int) (sample_count / revolution) + 1;

            waveform.TimeStamps = new List<Int64>();
            waveform.DataRate = revolution;

            Double period_seconds = speed / 60d;

            revolution_count.Times(i =>
            {
                waveform.TimeStamps.Add((Int64) (nowTicks - FastTrendData.BaseTime.Ticks + i / period_seconds * 10000000));
            });

        }

        /// <summary>
        /// Converts a sample index to ticks as sample / sample_rate seconds times 10,000,000;
        /// sample 64 at rate 128 gives 5,000,000 ticks.
        /// </summary>
        public Int64 SampleOffset(int sample)
        {
            return (Int64) (sample / sample_rate * 10000000);
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so speed is 60–9999, there are 1–9 components,
        /// amplitudes are 0.1–1.9, phases 0–358 degrees and synchronous harmonics 1–9. Synchronous
        /// components use a period of 128 samples. Asynchronous components all have n 1 and one
        /// shared period of 1–999, so their sum is a single cosine.
        /// </summary>
        public static WaveformSimulator Create(bool is_sync, float sample_rate)
        {
            float base_frequency = random.Next(1, 1000);
            if (is_sync)
            {
                base_frequency = 128;
            }
            int speed = random.Next(60, 10000); //Speed in RPMs
            int components_count = random.Next(1, 10);

            var components = new List<WaveformComponent>();
            components_count.Times(i =>
                                   {
                                       components.Add(new WaveformComponent(
                                           speed,
                                           base_frequency,
                                           random.Next(1, 20)/10F,
                                           0,
                                           random.Next(0, 359),
                                           is_sync ? random.Next(1, 10) : 1
                                       ));
                                   });
            return new WaveformSimulator(sample_rate, speed, components);


        }

        /// <summary>
        /// Logs an error and returns false when the timing is outside fixed limits. TimeStamps must
        /// not be empty, since First throws on an empty list.
        /// </summary>
        public static Boolean TestWaveform(WaveformData waveformData)
        {
            if(waveformData.IsSynchronous)
            {
                // The allowed span is (sample count / DataRate) / 60 seconds in milliseconds, plus
                // 50; 1024 samples at DataRate 128 give 133 + 50 = 183 ms.
                TimeSpan maxDuration = new TimeSpan(0, 0, 0, 0, (int) ((waveformData.WaveformSamples.Count/waveformData.DataRate)/60*1000) + 50);
                TimeSpan maxInterval = new TimeSpan(0, 0, 0, 0, 66);
                var startDate  = new DateTime(waveformData.TimeStamps.First(), DateTimeKind.Utc);
                var endDate    = new DateTime(waveformData.TimeStamps.Last(), DateTimeKind.Utc);
                var previousTS = startDate;
                // Each gap between consecutive timestamps must be at most 66 ms. Only differences
                // are compared, so the BaseTime offset cancels, and the 9-timestamp, 20 ms example
                // above passes with a 160 ms span.
                foreach(long timestamp in waveformData.TimeStamps.Skip(1))
                {
                    var timestampDate = new DateTime(timestamp, DateTimeKind.Utc);
                    if(timestampDate - previousTS > maxInterval)
                    {
                        Log.AtError(string.Format("Timestamps are outside of limit: {0} - {1} ({3}) > {2}", timestampDate, previousTS, maxInterval, timestampDate - previousTS));
                        return false;
                    }
                    previousTS = timestampDate;
                }
                if(endDate - startDate > maxDuration)
                {
                    Log.AtError(string.Format("Sync Waveform duration is outside of limit: {0} - {1} ({3}) > {2}", endDate, startDate, maxDuration, endDate - startDate));
                    return false;
                }
            }
            else
            {
                TimeSpan maxDuration = new TimeSpan(0, 0, 0, 0, 500);
                var startDate = new DateTime(waveformData.TimeStamps.First(),
                                             DateTimeKind.Utc);
                // Only the first timestamp is used and the end is derived from sample count /
                // DataRate, so 1024 samples need a DataRate of at least 2048 to stay within 500
                // ms.
                var endDate = new DateTime((Int64)(waveformData.TimeStamps.First() + (waveformData.WaveformSamples.Count / (double)waveformData.DataRate) * 10000000),
                                             DateTimeKind.Utc);
                if(endDate - startDate > maxDuration)
                    {
                    Log.AtError(string.Format("Async Waveform duration is outside of limit: {0} - {1} ({3}) > {2}", endDate, startDate, maxDuration, endDate - startDate));
                    return false;
                    }
            }
            return true;
        }
    }
}
