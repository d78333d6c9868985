using Normevex.Core;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Recip x-axis converter class for converting crank angle to percentage of displaced volume.
    /// </summary>
    public class RecipXAxisConverter : IDataConverter
    {
        /// <summary>
        /// Converts the existing waveform data to percentage of volume using the connecting rod information.
        /// </summary>
        public virtual void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            if (trace.NextSamples == null)
            {
                return;
            }

            try
            {
                // First throws when there is no Throw relationship or no waveform relationship;
                // the catch below logs the error and leaves NextSamples unconverted.
                var throwRelationship = trace.Relationships.First(r => r.Name == "Throw");

                var sampleRate = System.Convert.ToInt32(config.GetObject("Data Rate",
                    trace.Relationships.First(r =>
                        DataReference.IsRecipWaveformReference(r.TypeId) ||
                        DataReference.IsTimebaseWaveformReference(r.TypeId))));

                var revolutionCount = RecipPreference.GetGlobalPreference().NumberOfRecipRevolutions;

                var throwId = Guid<IAsset>.FromRaw(throwRelationship.ChildId);
                // Missing attributes read as 0, so a zero stroke later divides by zero in the
                // volume percentage.
                var strokeLengthInMeter = (float)(Container.Provider.GetAttributeValue(ref throwId, "Stroke", DateTime.MaxValue, Unit.MeterId) ?? 0f);

                // throwId is rebuilt before each call because it is passed by ref and may be
                // modified.
                throwId = Guid<IAsset>.FromRaw(throwRelationship.ChildId);
                var connectingRodLengthInMeter = (float)(Container.Provider.GetAttributeValue(ref throwId, "ConnectingRodLength", DateTime.MaxValue, Unit.MeterId) ?? 0f);

                var radius = strokeLengthInMeter / 2;
                var bottomDeadCenterX = connectingRodLengthInMeter - radius;

                throwId = Guid<IAsset>.FromRaw(throwRelationship.ChildId);
                var pistonAngleDegree = (float)(Container.Provider.GetAttributeValue(ref throwId, "PistonAngle") ?? 0f);

                // This is the angle per sample. For example, a data rate of 360 gives 1 degree per
                // sample.
                var perSampleAngleDegree = 360d / sampleRate;

                Convert(
                    trace,
                    sampleRate,
                    revolutionCount,
                    strokeLengthInMeter,
                    connectingRodLengthInMeter,
                    radius,
                    bottomDeadCenterX,
                    pistonAngleDegree,
                    perSampleAngleDegree
                );
            }
            catch (Exception e)
            {
                e.Log("Failed to process X Axis converter");
            }
        }

        /// <summary>
        /// Converts the existing waveform data to percentage of volume using the connecting rod information.
        /// </summary>
        /// <param name="trace">Selected waveform trace.</param>
        /// <param name="sampleRate">Number of samples in one revolution.</param>
        /// <param name="numberOfRevolutions">Total revolutions to convert.</param>
        /// <param name="strokeLengthInMeters">Stroke length of the piston in meters.</param>
        /// <param name="connectingRodLengthInMeters">Connecting rod length in meters.</param>
        /// <param name="radius">Radius of the unit in meters.</param>
        /// <param name="bottomDeadCenterX">Bottom dead center(BDC) X-Value.</param>
        /// <param name="pistonAngleDegree">Piston angle in degrees.</param>
        /// <param name="deltaAngleDegree">Arbitrary difference of the calculated crank angle.</param>
        public void Convert(Trace trace, int sampleRate, int numberOfRevolutions, float strokeLengthInMeters,
            float connectingRodLengthInMeters, float radius, float bottomDeadCenterX, float pistonAngleDegree,
            double deltaAngleDegree)
        {
            var i = 0;
            var angleX = 0;
            var revolution = 0;
            var newSamples = new List<DataSample>();

            foreach (var sample in trace.NextSamples.Where(s => s != null))
            {
                // A new revolution starts once the per-revolution counter exceeds sampleRate+1.
                // The loop stops after numberOfRevolutions.
                if (i > sampleRate + 1)
                {
                    if (++revolution >= numberOfRevolutions) break;

                    i = 0;
                }

                // The angle grows from the total sample count (angleX), not from the
                // per-revolution counter, so it keeps rising across revolutions.
                var topDeadCenterAngle = deltaAngleDegree * angleX;

                i++;
                angleX++;

                double newValue;

                if (trace.XScaleTypeId == ScaleType.RecipCrankAngleId)
                {
                    newValue = topDeadCenterAngle - pistonAngleDegree;

                    // Samples before the piston angle are dropped, and the counter is restarted so
                    // the revolution count begins at the first sample kept.
                    if (newValue < 0) { i = 0; continue; }
                }
                else
                {
                    var adjustedTopDeadCenterAngle = topDeadCenterAngle - pistonAngleDegree;

                    if (adjustedTopDeadCenterAngle >= 0)
                    {
                        // Calculate displaced volume at that top dead center angle.
                        newValue = CalculateDisplacedVolumePercentage(
                                radius,
                                connectingRodLengthInMeters,
                                adjustedTopDeadCenterAngle,
                                strokeLengthInMeters,
                                bottomDeadCenterX
                            );

                        // Update Y axis
                        sample.Y = adjustedTopDeadCenterAngle;
                    }
                    else
                    {
                        // Skip the samples which are before the sample specified using piston angle
                        i = 0;
                        continue;
                    }
                }

                // Update TimeOffset/X axis
                sample.TimeOffset = newValue;
                // A clone is added so the kept list does not share instances with the source
                // samples.
                newSamples.Add(sample.Clone());
            }

            TrimTo360(trace, newSamples);

            trace.NextSamples = newSamples;
        }

        /// <summary>
        /// Trims samples to 360 degrees if full revolution is present in the waveform
        /// and interpolates so last sample is 1 degree short of full revolution.
        /// This prevents piston angle waveforms from wrapping back around in value.
        /// </summary>
        /// <param name="trace"></param>
        /// <param name="newSamples"></param>
        private static void TrimTo360(Trace trace, List<DataSample> newSamples)
        {
            // If this whole trace type is not crank angle based, bail
            if (trace.XScaleTypeId != ScaleType.RecipCrankAngleId) return;

            // Removes trailing samples until the last one sits in the first degree of a revolution
            // boundary or below 360. For example, offsets ending at 365 stop there, but a trailing
            // 400 is removed.
            while (newSamples.Count > 0 && Math.DivRem((long)Math.Floor(newSamples.Last().TimeOffset), 360, out var remainder) != 0 && remainder >= 1)
            {
                newSamples.RemoveAt(newSamples.Count - 1);
            }

            // Interpolate the last sample so it is 1 degree short of full revolution
            if (newSamples.Count > 1)
            {
                // The source samples we need to reference
                var target = newSamples[newSamples.Count - 1];
                // At least two samples are needed to interpolate toward the revolution boundary.
                var prev = newSamples[newSamples.Count - 2];

                // Number of full revolutions reached by the target sample
                var samplesDeletedCount = Math.DivRem((long)target.TimeOffset, 360, out var _);

                // For example, a last sample at 360.5 gives 1*360 - 1 = 359. A last sample below
                // 360 gives -1, so the prev check below fails and nothing is added.
                var newLastTimeOffset = (samplesDeletedCount * 360) - 1;

                // No more, the final sample is now the one "1" degree short of resetting
                newSamples.RemoveAt(newSamples.Count - 1);

                // Only add sample if it makes above the number of revolutions
                if (prev.TimeOffset < newLastTimeOffset)
                {
                    // The removed last sample is replaced by a point interpolated at 359 degrees,
                    // so the line stops just short of wrapping around.
                    var final = Core.Client.Helpers.PointInterpolater.InterpolateSampleByRatio(prev, target,
                        prev.TimeOffset, target.TimeOffset, newLastTimeOffset);
                    newSamples.Add(final);
                }
            }
        }

        /// <summary>
        /// Calculates percentages of displaced volume using the crank angle.
        /// </summary>
        /// <param name="radius">Radius of the unit in meters.</param>
        /// <param name="connectingRodLengthInMeters">Connecting rod length in meters.</param>
        /// <param name="adjustedTopDeadCenterAngleDegree">Top dead center angle in degrees adjusted with piston angle.</param>
        /// <param name="strokeLengthInMeters">Stroke length of the piston in meters.</param>
        /// <param name="bottomDeadCenterX">Bottom dead center(BDC) X-Value.</param>
        /// <returns>Percentage of displaced volume for a crank angle.</returns>
        public static double CalculateDisplacedVolumePercentage(float radius, float connectingRodLengthInMeters, double adjustedTopDeadCenterAngleDegree, double strokeLengthInMeters, double bottomDeadCenterX)
        {
            //Bring an adjustedTopDeadCenterAngleDegree of 360 or more back by one revolution.
            if (adjustedTopDeadCenterAngleDegree >= 360)
                adjustedTopDeadCenterAngleDegree -= 360;

            //Calculate the displaced volume.
            var topDeadCenterX = radius * Math.Cos(adjustedTopDeadCenterAngleDegree.ToRadians()) +
                                 Math.Sqrt(connectingRodLengthInMeters * connectingRodLengthInMeters -
                                           radius * radius *
                                           Math.Pow(Math.Sin(adjustedTopDeadCenterAngleDegree.ToRadians()), 2));

            // The result is 0 at an angle of 0 (top dead center) and equals the stroke at 180,
            // provided bottomDeadCenterX is rod length minus radius.
            var convergenceX = strokeLengthInMeters - topDeadCenterX + bottomDeadCenterX;

            // Example: with stroke 0.2, rod 0.5 and angle 90, x = sqrt(0.25 - 0.01) ≈ 0.4899.
            // Convergence is 0.2 - 0.4899 + 0.4 = 0.1101, which gives about 55.05 percent.
            var percentageOfDisplacedVolume = (convergenceX / strokeLengthInMeters) * 100;

            return percentageOfDisplacedVolume;
        }
    }
}
