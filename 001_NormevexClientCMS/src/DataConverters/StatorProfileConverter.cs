/*
 * Builds a stator profile for a trace by taking one first-pole sample from each sensor channel's
 * timebase waveform, placing it at the sensor's compensated clock angle and keeping only sensors
 * whose sample is recent enough. Convert walks the trace's asset relationships and asks
 * GetFirstPoleSamplePerSensor for each channel's sample. It then uses GetNewestFirstPoleTime to
 * find the latest sample time, drops stale samples and stamps the rest with that latest time.
 * HandleSamplesWithMorePlanes finally pulls apart sensors that share an angle, and the result
 * becomes the trace's next samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Setpoint.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    public class StatorProfileConverter : RotorProfileWaveformConverter
    {
        /// <summary>
        /// Maximum gap to the newest first-pole sample; a sample this far or further behind is
        /// reported as missing data rather than plotted.
        /// </summary>
        readonly TimeSpan waveformTolerance;
        public StatorProfileConverter(int waveformToleranceMilliseconds):base(true) {
            this.waveformTolerance = TimeSpan.FromMilliseconds(waveformToleranceMilliseconds);
        }
        public override void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            // Any exception is logged and swallowed, so trace.NextSamples keeps whatever it held
            // before this call.
            try
            {
                // Only timebase waveforms linked to this trace are candidates; each channel
                // relationship below picks its own waveform by id.
                var waveforms = timeSeriesData.Where(x => x.RelationshipTypeID == DataReference.HasTimebaseWaveform && x.AssociatedId == trace.Id)
                    .ToList();
                var chanAssetRelations = trace.Relationships.Where(x => x.TypeId == DataReference.HasAsset)
                    .ToList();

                if (!chanAssetRelations.Any() || !waveforms.Any())
                {
                    return;
                }

                var firstPoleSamples = new List<(string,DataSample)>();

                foreach (var chanRel in chanAssetRelations)
                {
                    var wavelId = new Guid<IAsset>(chanRel.ChildId);
                    // May be null when no waveform has the relationship's child id; it is passed
                    // on unchanged.
                    var tsd = waveforms.FirstOrDefault(x => x.Id == wavelId.RawGuid);

                    var firstPoleSample = GetFirstPoleSamplePerSensor(
                        trace,
                        chanRel,
                        tsd);
                    // Channels without a first-pole sample are skipped, so the list can be shorter
                    // than the relationship count.
                    if(firstPoleSample.HasValue) {
                        firstPoleSamples.Add(firstPoleSample.Value);
                    }
                }

                var timeStamp = GetNewestFirstPoleTime(firstPoleSamples, out DateTime newestFirstPoleTime);
                // False only when no sample had a time after DateTime.MinValue, which includes the
                // case of an empty list.
                if(timeStamp==false) {
                    Log.AtWarning(
                        "Could not find any first pole samples for trace '" + trace.Name + "'. Stator profile data is thus empty.");
                    return;
                }

                var nextSamples = new List<DataSample>(firstPoleSamples.Count);
                // Ordering by TimeOffset, which now holds the clock angle, lays the profile out in
                // angle order.
                foreach (var firstPoleSample in firstPoleSamples.OrderBy(x => x.Item2.TimeOffset))
                {
                    var sensorName = firstPoleSample.Item1;
                    var sample = firstPoleSample.Item2;
                    // Example: with a 500 ms tolerance, a sample 600 ms older than the newest is
                    // dropped while one 300 ms older is kept.
                    if (newestFirstPoleTime - sample.DateTime >= waveformTolerance)
                    {
                        var str = $"{Strings.NoData} {sensorName}";
                        // The Contains check keeps the error text and log entry to one per sensor
                        // name while that text stays in the trace's errors.
                        if (!trace.TraceError.Contains(str))
                        {
                            trace.AppendError(str);
                            Log.AtError($"Received no data from {sensorName} around {newestFirstPoleTime}. The tolerance used is {waveformTolerance} ms.");
                        }
                    }
                    else
                    {
                        // All kept samples share the newest time, so the profile is plotted as one
                        // instant.
                        sample.DateTime = newestFirstPoleTime;
                        nextSamples.Add(sample);
                    }                   
                }

                trace.NextSamples = HandleSamplesWithMorePlanes(nextSamples);
            }
            catch (Exception exception)
            {
                Log.AtError(string.Format("Stator Profile Wfm conversion failed {0}", exception));
            }
        }

        private bool GetNewestFirstPoleTime(List<(string, DataSample)> firstPoleSamples, out DateTime latestTime)
        {
            latestTime = DateTime.MinValue;

            foreach (var tuple in firstPoleSamples)
            {
                var sample = tuple.Item2;
                latestTime = sample.DateTime > latestTime ? sample.DateTime : latestTime;
            }
            return latestTime > DateTime.MinValue;
        }

        private (string,DataSample)? GetFirstPoleSamplePerSensor(Trace trace, Relationship chanRel, TimeSeriesData tsd)
        {
            var chanGuid = new Guid<IAsset>(chanRel.Name);

            var nextSamples = CreateCircularProfileSamples(
                        tsd,
                        trace,
                        chanGuid,
                        out string sensorName,
                        out float clockAngle);

            // remove offset
            clockAngle = AirGapChannelTraceConverter.Compensate(Container.Provider, chanGuid, clockAngle);

            // the first sample is the point in which we will generate the profile. The first sample is the ASCMD_ch_pole.

            var sortedSamples = nextSamples.OrderBy(x => x.Description).ToList();
            DataSample firstPoleSample = sortedSamples.FirstOrDefault();

            if (firstPoleSample == null)
            {
                Log.AtWarning(
                        "First pole data for rotor profile waveform of sensor '" + sensorName + "' was null. This shouldn't happen. Discarding waveform.");
                return null;
            }

            // TimeOffset is reused to carry the compensated clock angle, which the caller sorts
            // and groups by.
            firstPoleSample.TimeOffset = clockAngle;
            firstPoleSample.Description = sensorName + " (" + clockAngle + "°)";

            return (sensorName,firstPoleSample);
        }

        private List<DataSample> HandleSamplesWithMorePlanes(List<DataSample> firstPoleSamples)
        {
            // Handle samples with more planes
            var finalSamples = new List<DataSample>();
            // Samples are grouped by exact clock angle; a group of more than one means several
            // planes measured at the same angle.
            var groupedSamples = firstPoleSamples.GroupBy(x => x.TimeOffset).Select(s => s.ToList()).ToList();
            foreach (var item in groupedSamples)
            {
                if (item.Count == 1)
                {
                    finalSamples.Add(item.FirstOrDefault());
                    continue;
                }

                var index = 0;
                foreach (var dataSample in item)
                {
                    // The first sample in a shared group moves 5 below the angle and every later
                    // one 5 above; for example, two sensors at 90 end up at 85 and 95.
                    dataSample.TimeOffset = index == 0 ? (dataSample.TimeOffset - 5) : (dataSample.TimeOffset + 5);
                    finalSamples.Add(dataSample);
                    index++;
                }
            }

            return finalSamples;
        }
    }
}
