/*
 * Builds a polar rotor profile with one sample per pole, whose value is the lowest timebase
 * waveform reading at that pole over all revolutions. Convert finds the trace's timebase series
 * and strips the start, end and phase trigger markers. It then reads pole count, leading pole and
 * label direction from the trace's asset channel and counts phase triggers as revolutions.
 * CreatePoleProfile takes the per-pole minima, and AlignProfile rotates them by the hydro
 * channel's angle from the phase trigger. Convert then labels each pole, gives it an angle and
 * replaces NextSamples with the result ordered by angle.
 */
namespace Normevex.CoreDisplay.DataConverters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.CoreDisplay.Interfaces;

    public class RotorProfileWaveformConverter : IDataConverter
    {
        public static double[] CreatePoleProfile(List<NormevexValue> samples, int poleCount, int poleLength, int revs)
        {
            // Each revolution takes an equal share of the samples, and only the first sample of
            // each pole is read per revolution: with 120 samples, 2 revs, 6 poles and poleLength
            // 10, pole 3 of rev 1 reads index 90.
            int samplesPerRev = (samples.Count / revs);
            // Starting at double.MaxValue lets the first Math.Min take the sampled value.
            double[] unaligned = Enumerable.Range(0, poleCount).Select(x => double.MaxValue).ToArray();

            for (int rev = 0; rev < revs; ++rev)
            {
                for (int pole = 0; pole < poleCount; ++pole)
                {
                    int samplePos = ((rev * samplesPerRev) + (pole * poleLength));
                    unaligned[pole] = Math.Min(unaligned[pole], samples[samplePos].DataValue);
                }
            }

            return unaligned;
        }

        public static double[] AlignProfile(double[] unaligned, int poleCount, float angleToPhaseTrigger, bool reversed)
        {
            float unitAngle = (360f / poleCount);
            // Rotation in whole poles: 12 poles and an angle of 65 give 30 per pole, so 2.17,
            // truncated to 2.
            float fPolesFromTrigger = (angleToPhaseTrigger / unitAngle);
            int polesFromTrigger = (int)fPolesFromTrigger;

            // A fractional part above 0.999 is rounded away from zero, so 89.98 / 30 = 2.9993
            // counts as 3 rather than 2.
            if (Math.Abs(fPolesFromTrigger - polesFromTrigger) > 0.999f) // close to whole number
            {
                polesFromTrigger += Math.Sign(fPolesFromTrigger);
            }

            // With 12 poles and 2 poles from the trigger the offset is 10, so ret[0] takes
            // unaligned[10] and ret[2] takes unaligned[0].
            int offset = (poleCount - polesFromTrigger);
            Func<int, int> idx = x => ((offset + x) % poleCount);
            double[] ret = new double[poleCount];

            for (int pole = 0; pole < poleCount; ++pole)
            {
                ret[pole] = unaligned[idx(pole)];
            }

            return ret;
        }

        public bool IsPoleLabelsIncrementing { get; set; }

        public bool IsRotatingForwards { get; set; }

        public int PoleCount { get; set; }

        public int LeadingPole { get; set; }

        public RotorProfileWaveformConverter()
        {
            IsRotatingForwards = true;
        }

        /// <summary>
        /// Returns the hydro channel's angle minus the phase trigger's angle, both as reported by
        /// ChannelReader.
        /// </summary>
        private float GetAngleToPhaseTrigger(IAttributeProvider provider, Guid hydroChanId, Guid ptId)
        {
            ChannelReader cr = new ChannelReader(provider);
            float ptAngle = cr.GetAngle(ptId);
            float hAngle = cr.GetAngle(hydroChanId);
            return (hAngle - ptAngle);
        }

        /// <summary>
        /// Reads the three hydro attributes from the channel, logging and returning false at the
        /// first one that is missing or out of range; PoleCount may already have been overwritten
        /// when it fails.
        /// </summary>
        private bool ReadHydroSetupParameters(IAttributeProvider provider, Guid hydroChanId)
        {
            object count = provider.GetAttributeValue(hydroChanId, "Hydro Pole Count");
            if (!(count is int))
            {
                Log.AtError(string.Format("Hydro channel attribute '{0}' not found", "Hydro Pole Count"));
                return false;
            }

            PoleCount = (int)count;
            if (((int)count) < 1)
            {
                Log.AtError(string.Format("Hydro channel attribute '{0}' must be positive (is {1})", "Hydro Pole Count", PoleCount));
                return false;
            }

            object leadPole = provider.GetAttributeValue(hydroChanId, "Hydro Leading Pole");
            if (!(leadPole is int))
            {
                Log.AtError(string.Format("Hydro channel attribute '{0}' not found", "Hydro Leading Pole"));
                return false;
            }

            if (((int)leadPole) < 1 || ((int)leadPole) > PoleCount)
            {
                Log.AtError(string.Format("Hydro channel attribute '{0}' must be within range 1 to pole count ({1})", "Hydro Leading Pole", PoleCount));
                return false;
            }

            // The attribute is 1-based, and LeadingPole is stored 0-based, so a leading pole of 1
            // becomes 0.
            LeadingPole = ((int)leadPole) - 1;

            object poleLabelsDir = provider.GetAttributeValue(hydroChanId, "Hydro Pole Count Direction");
            // Null, or a value not defined in PoleCountDirectionType, fails the read.
            if (poleLabelsDir == null || !Enum.IsDefined(typeof(PoleCountDirectionType), poleLabelsDir))
            {
                Log.AtError(string.Format("Hydro channel attribute '{0}' not found", "Hydro Pole Count Direction"));
                return false;
            }

            IsPoleLabelsIncrementing = ((PoleCountDirectionType)poleLabelsDir == PoleCountDirectionType.PoleCountIncreasing);

            return true;
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            try
            {
                // Only the timebase waveform series associated with this trace's id is used.
                var timebaseSeries = timeSeriesData.FirstOrDefault(x => x.RelationshipTypeID == DataReference.HasTimebaseWaveform && x.AssociatedId == trace.Id);
                if (timebaseSeries == null) // should never happen
                {
                    return;
                }

                // filter out the waveform markers and pt's
                var timebaseSamples = timebaseSeries.Points.Where(x => (x.IsWaveformEnd == false && x.IsWaveformStart == false && x.IsPhaseTrigger == false)).ToList();

                if (timebaseSamples.Count == 0) // should never happen
                {
                    return;
                }

                // First throws when there is no HasAsset relationship; that and any other
                // exception here is caught at the end and logged.
                var hydroChanRel = trace.Relationships.First(x => (x.TypeId == DataReference.HasAsset)); // should be singular
                if (!ReadHydroSetupParameters(Container.Provider, hydroChanRel.ChildId))
                {
                    return;
                }

                // The phase trigger point id comes from the first channel marker trace in the
                // container.
                var tracePt = container.Traces.First(x => x.IsChannelMarker);
                Guid ptId = tracePt.PointId;

                // Phase trigger points are counted on the unfiltered series, one per revolution.
                int revs = timebaseSeries.Points.Count(x => x.IsPhaseTrigger);
                if (revs < 1)
                {
                    Log.AtError("time series contains no phase trigger data points");
                    return;
                }

                // get metrics
                int poleLength = (timebaseSamples.Count / (revs * PoleCount));
                double[] polesUnaligned = CreatePoleProfile(timebaseSamples, PoleCount, poleLength, revs);
                float angleToPhaseTrigger = GetAngleToPhaseTrigger(Container.Provider, hydroChanRel.ChildId, ptId);

                // align pole profile to correct lead pole
                bool reversed = !IsPoleLabelsIncrementing;
                double[] polesAligned = AlignProfile(polesUnaligned, PoleCount, angleToPhaseTrigger, reversed);

                // create final polar samples
                int direction;
                // Labels step by +1 when forward rotation and incrementing labels agree, and by -1
                // when exactly one of them is reversed.
                if (IsRotatingForwards)
                {
                    direction = IsPoleLabelsIncrementing ? 1 : -1;
                }
                else
                {
                    direction = IsPoleLabelsIncrementing ? -1 : 1;
                }

                double speed = 0.0;
                // The first next sample supplies speed, state and colour for every pole; without
                // one, speed stays 0.
                if (trace.NextSamples != null && trace.NextSamples.Any())
                {
                    var speedSample = trace.NextSamples.First();
                    trace.TraceState = speedSample.State;
                    trace.StateColor = speedSample.DataDotColor;
                    speed = speedSample.Speed;
                }

                double unitPoleAngle = 360.0 / PoleCount;
                var newNextSamples = new List<DataSample>();
                for (int pole = 0; pole < PoleCount; ++pole)
                {
                    int pos = (pole * poleLength);
                    var sample = timebaseSamples[pos].ToDataSample();
                    sample.Double = polesAligned[pole]; // double = profile value

                    // C# % keeps the sign, so a negative label is wrapped: 12 poles, LeadingPole
                    // 0, pole 1 and direction -1 give -1, then 12 - 1 = 11, shown as pole 12.
                    int poleLbl = ((LeadingPole + (pole * direction)) % PoleCount);
                    if (poleLbl < 0)
                    {
                        poleLbl = PoleCount - (direction * poleLbl);
                    }

                    sample.Speed = speed;
                    sample.Description = poleLbl + 1;
                    // Angles run backwards from 0: with 12 poles, pole 0 is at 0, pole 1 at 330
                    // and pole 11 at 30.
                    sample.Frequency = (PoleCount - pole) % PoleCount * unitPoleAngle; // frequency = pole angle
                    newNextSamples.Add(sample);
                }

                // Ordering by angle puts pole 0 first, followed by the highest pole index.
                var orderedNextSamples = newNextSamples.OrderBy(x => x.Frequency).ToList();
                trace.NextSamples = orderedNextSamples;

                // Builds one entry per pole with its angle, label and profile value for the debug
                // log.
                string list = orderedNextSamples.Aggregate(string.Empty, (acc, v) => string.Format("{0}({1}°;{2};{3:F}); ", acc, v.Frequency, v.Description, v.Double));
                string msg = string.Format("{0} state '{1}', speed {2:F0} ({3}, {4}): {5}",
                                           trace.Name,
                                           trace.TraceState,
                                           speed,
                                           IsPoleLabelsIncrementing ? "pole labels incrementing" : "pole labels decrementing",
                                           IsRotatingForwards ? "rotating forwards" : "rotating reverse",
                                           list);
                Log.AtDebug(msg);
            }
            catch (Exception ex)
            {
                Log.AtError(string.Format("Rotor Profile Wfm conversion failed {0}", ex));
            }
        }
    }
}
