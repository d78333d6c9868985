/*
 * Turns a rotor profile waveform into one sample per pole, each holding that pole's lowest value
 * over all revolutions and labelled with a pole number. Convert finds the trace's waveform and
 * hands it to CreateCircularProfileSamples. That method reads the hydro channel settings, builds
 * the per-pole minima with CreatePoleProfile, rotates them with AlignProfile using the sensor
 * angle, and gives each pole a label and an angle. Convert then sorts the poles by angle and
 * stores them either rolled or unrolled in the trace's NextSamples. ReadHydroSetupParameters also
 * records the rotation direction in instance state as it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class RotorProfileWaveformConverter : IDataConverter
    {
        /// <summary>
        /// Chosen at construction; selects whether Convert stores the poles as read or passes them
        /// through ConvertToUnrolled.
        /// </summary>
        private readonly bool isRolledProfile;

        /// <summary>
        /// When true, the sensor angle is read directly from the "Orientation" attribute and cast
        /// to float, instead of coming from GetAngle.
        /// </summary>
        public bool IsForTest = false;

        /// <summary>
        /// Set from the "Direction Of Rotation" attribute: true only when it is Clockwise.
        /// </summary>
        private bool isRotatingForwards = true;

        public RotorProfileWaveformConverter(bool isRolled = true)
        {
            isRolledProfile = isRolled;
        }

        /// <summary>
        /// Reads the channel attributes in a fixed order and returns false at the first one that is
        /// missing or out of range, logging which one. On false, out values read before the failure
        /// keep what was read and later ones stay at the defaults below.
        /// </summary>
        private bool ReadHydroSetupParameters(in IAttributeProvider provider,
            in Guid<IAsset> hydroChanId,
            out string channelName,
            out int poleCount,
            out int leadingPole,
            out bool isPoleLabelsIncrementing)
        {
            channelName = string.Empty;
            poleCount = 0;
            leadingPole = 0;
            isPoleLabelsIncrementing = false;

            var channelNameObj = provider.GetAttributeValue(
                in hydroChanId, "Name");

            if (!(channelNameObj is string))
            {
                Log.AtError($"Hydro channel name '{"Name"}' not found");
                return false;
            }

            channelName = (string)channelNameObj;

            var rotationObj = provider.GetAttributeValue(
                in hydroChanId, "Direction Of Rotation");

            if (!(rotationObj is DirectionOfRotation))
            {
                Log.AtError($"Hydro channel attribute '{"Direction Of Rotation"}' not found");
                return false;
            }

            isRotatingForwards = (DirectionOfRotation)rotationObj == DirectionOfRotation.Clockwise;

            // see LINX function EnvelopeStore.set_channel_details

            var poleCountObj = provider.GetAttributeValue(
                in hydroChanId, "Hydro Pole Count");

            if (!(poleCountObj is int))
            {
                Log.AtError($"Hydro channel attribute '{"Hydro Pole Count"}' not found");
                return false;
            }

            poleCount = (int)poleCountObj;

            if (poleCount < 1)
            {
                Log.AtError($"Hydro channel attribute '{"Hydro Pole Count"}'" +
                    $" must be positive (is {poleCount})");
                return false;
            }

            var leadingPoleObj = provider.GetAttributeValue(
                in hydroChanId, "Hydro Leading Pole");

            if (!(leadingPoleObj is int))
            {
                Log.AtError($"Hydro channel attribute '{"Hydro Leading Pole"}' not found");
                return false;
            }

            // The leading pole is checked as a 1-based label, so with 8 poles only 1 to 8 pass.
            if ((int)leadingPoleObj < 1 || (int)leadingPoleObj > poleCount)
            {
                Log.AtError($"Hydro channel attribute '{"Hydro Leading Pole"}'" +
                    $" must be within range 1 to pole count ({poleCount})");
                return false;
            }

            // Converted to a 0-based index; for example, label 3 becomes 2.
            leadingPole = (int)leadingPoleObj - 1;

            var poleCountDirObj = provider.GetAttributeValue(
                in hydroChanId, "Hydro Pole Count Direction");

            // Rejects null and any value that is not defined in PoleCountDirectionType.
            if (poleCountDirObj == null || !Enum.IsDefined(typeof(PoleCountDirectionType), poleCountDirObj))
            {
                Log.AtError($"Hydro channel attribute '{"Hydro Pole Count Direction"}' not found");
                return false;
            }

            isPoleLabelsIncrementing = (PoleCountDirectionType)poleCountDirObj == PoleCountDirectionType.PoleCountIncreasing;

            return true;
        }

        /// <summary>
        /// For each pole, save the least value in the rotor profile waveform
        /// </summary>
        public static double[] CreatePoleProfile(List<NormevexValue> samples,
            int poleCount, int poleLength, int revs)
        {
            // Integer division, so leftover samples at the end are never read; for example, 1000
            // samples over 3 revolutions gives 333 per revolution.
            var revLength = samples.Count / revs; // full revolution

            // Every pole starts at double.MaxValue so the first Math.Min always takes the sample.
            var profile = Enumerable.Range(0, poleCount).Select(x => double.MaxValue).ToArray();

            for (int r = 0; r < revs; r++)
            {
                for (int i = 0; i < poleCount; i++)
                {
                    // Only the first sample of each pole's slot in each revolution is compared.
                    // For example, with revLength 100 and poleLength 10, revolution 1, pole 2
                    // reads index 120.
                    var j = r * revLength + i * poleLength;
                    // keep the minimum over all revolutions
                    profile[i] = Math.Min(profile[i], samples[j].DataValue);
                }
            }

            return profile;
        }

        /// <summary>
        /// Rotates the profile so it starts at the pole nearest the sensor angle. For example, with
        /// 8 poles (45° each) and an angle of 100°, the offset is 2.22, which truncates to 2. That
        /// gives offset 6, so aligned[0] = unaligned[6] and aligned[2] = unaligned[0].
        /// </summary>
        public static double[] AlignProfile(double[] unaligned,
            int poleCount, float angleSensorToZeroReference, bool reversed)
        {
            var degreesPerPole = 360f / poleCount;

            var poleOffsetFromSensor = angleSensorToZeroReference / degreesPerPole; // 0 <= P <= poleCount
            var poleOffsetRounded = (int)poleOffsetFromSensor;

            // A quotient just under the next whole number, such as 2.9995 from float error, is
            // moved up to 3 rather than truncated to 2.
            if (Math.Abs(poleOffsetFromSensor - poleOffsetRounded) > 0.999f)
            {
                poleOffsetRounded += Math.Sign(poleOffsetFromSensor); // round up
            }

            int offset = poleCount - poleOffsetRounded;

            Func<int, int> wrap = x => (offset + x) % poleCount;
            var aligned = new double[poleCount];

            for (int i = 0; i < poleCount; i++)
            {
                aligned[i] = unaligned[wrap(i)];
            }

            return aligned;
        }

        /// <summary>
        /// Converts Rotor Profile Waveform from firmware to a SP consumable format
        /// </summary>
        public virtual void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            try
            {
                var rotorPWFMTSD = timeSeriesData.FirstOrDefault(x => x.RelationshipTypeID == DataReference.HasTimebaseWaveform && x.AssociatedId == trace.Id);

                if (rotorPWFMTSD == null)
                    return;

                // Get hydro rotor channel from trace
                var hydroRotorChanId = trace.Relationships.First(x => x.TypeId == DataReference.HasAsset).ChildId;
                var hydroRotorChannelGuid = Guid<IAsset>.FromRaw(hydroRotorChanId);

                // Create a samples list that contains the rotor profile
                var samples = CreateCircularProfileSamples(
                    rotorPWFMTSD, trace, in hydroRotorChannelGuid,
                    out string channelName, out float sensorAngle);

                // Order by frequency to ensure its going cw order regardless of loading order
                var orderedSamples = samples.OrderBy(x => x.Frequency).ToList();

                // Roll/unroll samples
                trace.NextSamples = isRolledProfile
                    ? orderedSamples
                    : ConvertToUnrolled(orderedSamples);
            }
            catch (Exception ex)
            {
                Log.AtError($"Rotor Profile Wfm conversion failed {ex}");
            }
        }

        /// <summary>
        /// Given the rotor profile waveform,
        /// create profile waveform version of the signal. This is based on TimeSeriesData header
        /// and subsequenet data sample points.
        /// 
        /// Algorithm:
        /// For each pole: keep the least value over all revolutions.
        /// </summary>
        public List<DataSample> CreateCircularProfileSamples(TimeSeriesData tsd, Trace trace,
            in Guid<IAsset> hydroChannelId, out string channelName, out float sensorAngle)
        {
            var dataSamples = new List<DataSample>();
            channelName = string.Empty;
            sensorAngle = 0f;

            // Waveform start, waveform end and phase-trigger markers are removed, so only measured
            // points are split into poles.
            var allSamples = tsd.Points.Where(x => !x.IsWaveformEnd && !x.IsWaveformStart && !x.IsPhaseTrigger).ToList();

            if (allSamples.Count == 0)
            {
                return dataSamples;
            }

            var provider = Container.Provider;
            if (!ReadHydroSetupParameters(in provider, in hydroChannelId,
                out channelName, out var poleCount, out var leadingPole, out var isPoleLabelsIncrementing))
            {
                return dataSamples;
            }

            // Each phase-trigger marker counts as one revolution.
            int revolutions = tsd.Points.Count(x => x.IsPhaseTrigger);

            if (revolutions < 1)
            {
                Log.AtError($"time series contains no phase trigger data points");
                return dataSamples;
            }

            // For example, 960 samples over 3 revolutions and 32 poles gives 10 samples per pole.
            var poleLength = allSamples.Count / (revolutions * poleCount);

            var profile = CreatePoleProfile(allSamples, poleCount, poleLength, revolutions);
            
            sensorAngle = IsForTest ? (float)Container.Provider.GetAttributeValue(in hydroChannelId, "Orientation", DateTime.Now) : Container.Provider.GetAngle(hydroChannelId);

            var reversed = !isPoleLabelsIncrementing;
            profile = AlignProfile(profile, poleCount, sensorAngle, reversed);

            var aligned = !reversed;
            // +1 steps pole labels upward from the leading pole and -1 steps them downward.
            var orderAsserts = aligned ? 1 : -1;
            double speed = 0;
            uint speedStatus = 2;
            // Speed and state come from the trace's existing NextSamples, read before Convert
            // replaces them; with none, speed is 0 and status 2.
            if (trace.NextSamples?.Any() == true)
            {
                var firstSample = trace.NextSamples.First();
                trace.TraceState = firstSample.State.Name;
                trace.StateColor = firstSample.State.Color.ToString();
                speed = firstSample.Speed;
                speedStatus = firstSample.SpeedStatus;
            }

            const double degreesInCircle = 360;
            var degreesPerPole = degreesInCircle / poleCount;

            for (int p = 0; p < poleCount; p++)
            {
                var r = p * poleLength; // should match revolution index

                // The pole's sample is copied from the first revolution at the start of its slot,
                // and then its value is replaced with the minimum.
                var ds = allSamples[r].ToDataSample(); // based on first revolution
                ds.Double = profile[p];

                // Use pole label offset to handle the index label offset from index radial offset
                var k = (leadingPole + p * orderAsserts) % poleCount;
                if (k < 0)
                {
                    k = poleCount - orderAsserts * k;
                }

                ds.Speed = speed;
                ds.SpeedStatus = speedStatus;
                ds.Description = k + 1;

                // Offset frequency with leading pole
                ds.Frequency = ((poleCount - p) % poleCount) * degreesPerPole;

                dataSamples.Add(ds);
            }

            return dataSamples;
        }

        /// <summary>
        /// Sorts by pole label and emits each pole twice, first as a clone at time offset n and
        /// then as the original at n+1. For example, label 1 spans 0 to 1 and label 2 spans 1 to 2,
        /// giving 2×poleCount samples. The original samples' TimeOffset is changed in place.
        /// </summary>
        private List<DataSample> ConvertToUnrolled(List<DataSample> samples)
        {
            var samplesOrderedByIndex = samples.OrderBy(x => x.Description).ToList();

            var unrolledSamples = new List<DataSample>();
            var timeOffset = 0;
            foreach (var sample in samplesOrderedByIndex)
            {
                var sampleToInsert = sample.Clone();
                sampleToInsert.TimeOffset = timeOffset;

                unrolledSamples.Add(sampleToInsert);

                sample.TimeOffset = timeOffset + 1;

                unrolledSamples.Add(sample);

                timeOffset++;
            }

            return unrolledSamples;
        }
    }
}
