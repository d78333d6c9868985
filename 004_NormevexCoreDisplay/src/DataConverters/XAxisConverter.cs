/*
 * Replaces the X values of a reciprocating-machine trace with either crank angle in degrees or,
 * for other scale types, the percentage of stroke displaced. The interface Convert gathers the
 * sample rate, revolution count and throw geometry from config, preferences and the attribute
 * provider. It then hands them to the public overload, which walks trace.NextSamples and gives
 * each sample an angle from a fixed per-sample step. For crank angle, TrimTo360 then cuts the tail
 * at a 360° boundary. Any exception raised while gathering values or converting is logged instead
 * of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    public class XAxisConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Normevex.Core.Interfaces.IObjectIndexer config)
        {
            if (trace.NextSamples.IsNotNull())
            {
                try
                {
                    // First throws when no Cylinder or Throw relationship exists; the catch below
                    // logs it.
                    var cylinderRelationship = trace.Relationships.First(r => r.Name == "Cylinder");
                    var throwRelationship = trace.Relationships.First(r => r.Name == "Throw");
                    // The Data Rate config of the first recip or timebase waveform relationship
                    // gives the points per revolution.
                    var pointsPerRev = System.Convert.ToInt32(config.GetObject(@"Data Rate", trace.Relationships.First(r => DataReference.IsRecipWaveformReference(r.TypeId) || DataReference.IsTimebaseWaveformReference(r.TypeId))));
                    var numRevolutions = ((IStoreQuery)All.AllStores[Stores.Preferences]).All(new RecipPreference()).FirstOrDefault().NumRevolutions;


                    // A missing attribute value becomes 0; stroke and rod length are requested in
                    // meters.
                    var stroke = (float)(Container.Provider.GetAttributeValue(throwRelationship.ChildId, @"Stroke", DateTime.MaxValue, Unit.MeterId, false, null) ?? 0f);
                    var connectingRodLength = (float)(Container.Provider.GetAttributeValue(throwRelationship.ChildId, @"ConnectingRodLength", DateTime.MaxValue, Unit.MeterId, false, null) ?? 0f);

                    // Half the stroke is the crank radius, and rod length minus that radius
                    // follows; the two are passed as the overload's radius and bdc_x arguments.
                    var bdc = stroke / 2;
                    var pistonArea = connectingRodLength - bdc;


                    var clearance = (float)(Container.Provider.GetAttributeValue(cylinderRelationship.ChildId, @"ClearanceProperty", DateTime.MaxValue, null, false, null) ?? 0f);

                    var headEndRodDiameter = (float)(Container.Provider.GetAttributeValue(cylinderRelationship.ChildId, @"HeadRodDiameterProperty", DateTime.MaxValue, Unit.MeterId, false, null) ?? 0f);
                    var boreDiameter = (float)(Container.Provider.GetAttributeValue(cylinderRelationship.ChildId, @"BoreDiameterProperty", DateTime.MaxValue, Unit.MeterId, false, null) ?? 0f);
                    var crankRodDiameter = (float)(Container.Provider.GetAttributeValue(cylinderRelationship.ChildId, @"CrankRodDiameterProperty", DateTime.MaxValue, Unit.MeterId, false, null) ?? 0f);

                    var pistonAngle = (float)(Container.Provider.GetAttributeValue(throwRelationship.ChildId, @"PistonAngle", DateTime.MaxValue, null, false, null) ?? 0f);


                    // Degrees per sample: 360 points per revolution gives 1°, and 180 gives 2°.
                    var divideSamples = 360.0 / pointsPerRev;

                    Convert(trace, pointsPerRev, numRevolutions, stroke, connectingRodLength, bdc, pistonArea, pistonAngle, divideSamples);
                }
                catch (Exception e)
                {
                    e.Log("Failed to process X Axis converter");
                }
            }
        }



        /// <summary>
        /// Each sample's angle is delta_angle_degree times its position among the non-null samples,
        /// minus the piston angle. Samples whose angle is still negative are dropped and reset the
        /// block count. Kept samples are counted in blocks of sample_rate+2, and the loop stops
        /// after num_revs blocks, so sample_rate 360 with num_revs 2 keeps at most 724 samples. The
        /// kept samples are stored as clones in a new list.
        /// </summary>
        public void Convert(Trace trace, int sample_rate, int num_revs, float stroke_length_m, float connecting_rod_length_m, float radius, float bdc_x, float piston_angle_degree, double delta_angle_degree)
        {
            var counter = 0;
            var ticks = 0;
            var revolution = 0;

            var new_samples = new List<DataSample>();
            foreach (var sam in trace.NextSamples.Where(s => s.IsNotNull()))
            {
                // Reached once sample_rate+2 samples have been kept since the last reset.
                if (counter > (sample_rate + 1))
                {
                    if (++ticks >= num_revs)
                    {
                        break;
                    }
                    counter = 0;
                }

                var current_angle = delta_angle_degree * revolution;
                double sample = 0;

                counter++;
                revolution++;
                if (trace.XScaleTypeId == ScaleType.RecipCrankAngleId)
                {
                    // X is the angle past the piston angle. With a 1° step and a piston angle of
                    // 90°, positions 0–89 come out negative and are skipped, so the first kept
                    // sample has X 0.
                    sample = current_angle - piston_angle_degree;
                    if (sample < 0)
                    {
                        counter = 0;
                        continue; /* start over at 0 revolution; */
                    }
                }
                else
                {
                    var volCalc = current_angle - piston_angle_degree;

                    if (volCalc >= 0)
                    {
                        sample = CalculateDisplacedVolumePercentage(radius, connecting_rod_length_m, volCalc, stroke_length_m, bdc_x);
                        // Volume mode stores the crank angle in Y, and the displaced percentage
                        // goes into TimeOffset below.
                        sam.Y = volCalc;
                    }
                    else
                    {
                        counter = 0;
                        continue; /* start over at 0 revolution; */
                    }
                }

                // The source sample itself is modified before it is cloned.
                sam.TimeOffset = sample;
                var clone = sam.Clone();

                new_samples.Add(clone);
            }
            TrimTo360(trace, new_samples, delta_angle_degree);
            trace.NextSamples = new_samples;
        }


        /// <summary>
        /// In crank-angle mode only, cuts the list so it ends just below a multiple of 360°.
        /// Trailing samples are removed while the last offset is at least 360 and at least 1° above
        /// a multiple of 360. The last remaining sample is then removed too, and if the sample
        /// before it lies below that multiple minus 1, a sample interpolated at that angle is
        /// appended. With 2° steps, …718, 720 ends with 718 and an interpolated 719; with 1° steps,
        /// …719, 720 simply ends at 719.
        /// </summary>
        void TrimTo360(Trace trace, List<DataSample> new_samples, double delta_angle_degree)
        {
            if (trace.XScaleTypeId == ScaleType.RecipCrankAngleId)
            {
                long mod90RemainderTime = 0;
                while (new_samples.Count > 0 && (0 != Math.DivRem((long)Math.Floor(new_samples.Last().TimeOffset), 360, out mod90RemainderTime) && mod90RemainderTime >= 1))
                {
                    new_samples.RemoveAt(new_samples.Count - 1);
                }

                if (new_samples.Count > 1)
                {
                    var lastSampleBeforeAngle = new_samples[new_samples.Count - 1];
                    var firstSampleAfterAngle = new_samples[new_samples.Count - 2];
                    // If the last offset is under 360, the multiple is 0 and minCrankAngle becomes
                    // -1, so the last sample is just removed and nothing is added.
                    var multiple90 = Math.DivRem((long)lastSampleBeforeAngle.TimeOffset, 360, out mod90RemainderTime);
                    var minCrankAngle = ((multiple90 * 360) - 1);
                    new_samples.RemoveAt(new_samples.Count - 1);


                    if (firstSampleAfterAngle.TimeOffset < minCrankAngle)
                    {
                        var a360sample = PointInterpolater.InterpolateSampleByRatio(firstSampleAfterAngle, lastSampleBeforeAngle, firstSampleAfterAngle.TimeOffset, lastSampleBeforeAngle.TimeOffset, minCrankAngle);
                        new_samples.Add(a360sample);
                    }
                }
            }
        }

        double GetAngle(Trace trace, DataSample ds, double delta_angle_degree)
        {
            if (trace.XScaleTypeId != ScaleType.RecipCrankAngleId)
            {
                return ds.Y;
            }
            return ds.TimeOffset + delta_angle_degree;
        }

        /// <summary>
        /// Calculates the percentage of displaced piston area. Uses the crank angle equivalent to the starting crank angle step to determine the % portion of the area displaced.
        /// From this the area of the piston displaced is calculated. The % of the displaced area to the entire pistons area is returned.
        /// </summary>
        public double CalculateDisplacedVolumePercentage(float radius, float connecting_rod_length_m, double adjusted_tdc_angle_degree, double stroke_length_m, double bdc_x)
        {
            // 360 is subtracted only once, so angles of 360–719° map to 0–359°.
            if (adjusted_tdc_angle_degree >= 360)
            {
                adjusted_tdc_angle_degree -= 360;
            }

            // y is the crank-center-to-piston-pin distance for crank radius r and rod length L,
            // given by r·cosθ + √(L² − r²sin²θ).
            var y = radius * Math.Cos(adjusted_tdc_angle_degree.ToRadians()) + Math.Sqrt(connecting_rod_length_m * connecting_rod_length_m - radius * radius * Math.Pow(Math.Sin(adjusted_tdc_angle_degree.ToRadians()), 2));

            // When the caller passes r = stroke/2 and bdc_x = L − r, θ=0 gives 0% and θ=180 gives
            // 100%. Example: with stroke 0.2, L 0.5, r 0.1 and bdc_x 0.4, at 90° y = √0.24 ≈
            // 0.490, temp ≈ 0.110, and the result is about 55%.
            var temp = stroke_length_m - y + bdc_x;

            var displace = (temp / stroke_length_m) * 100;
            return displace;
        }
    }
}
