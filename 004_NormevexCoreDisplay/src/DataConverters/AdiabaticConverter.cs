/*
 * Replaces a trace's samples with a closed pressure–volume loop built from two curves of the form
 * P·V^k = constant. Convert picks the non-null samples with the smallest and largest TimeOffset.
 * It treats those offsets as swept-volume percentages and their Double values as pressures, and
 * passes them to CalculateSamplesForCurve with the higher-pressure sample as the discharge point.
 * That method reads cylinder and throw geometry and the isentropic exponent through
 * Container.Provider. It then walks pressure down from discharge to suction along one curve and
 * back up along the other. The new list replaces NextSamples only when it is non-empty, and any
 * exception is only logged, leaving the trace as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    public class AdiabaticConverter : IDataConverter
    {
        public void Convert(
            IList<TimeSeriesData> timeSeriesData, Trace trace,
            Container container, IObjectIndexer config)
        {
            // There is nothing to reshape without input samples, so a null or empty list leaves
            // the trace untouched.
            if (trace.NextSamples.IsNotNull() && trace.NextSamples.Count > 0)
            {
                try
                {
                    // Get the input values.
                    DataSample min_time_sample = trace.NextSamples.FirstOrDefault(s => s.IsNotNull()).Clone();
                    DataSample max_time_sample = trace.NextSamples.FirstOrDefault(s => s.IsNotNull()).Clone();

                    foreach (var sample in trace.NextSamples.Where(s => s.IsNotNull()))
                    {
                        // Strict comparisons keep the first sample found when several share the
                        // same smallest or largest TimeOffset.
                        if (sample.TimeOffset < min_time_sample.TimeOffset)
                            min_time_sample = sample.Clone();
                        if (sample.TimeOffset > max_time_sample.TimeOffset)
                            max_time_sample = sample.Clone();
                    }

                    Log.AtInfo(trace.Description + " min volume #" + min_time_sample.Double + "#" +
                               min_time_sample.TimeOffset + "#" + min_time_sample.Y);
                    Log.AtInfo(trace.Description + " max volume #" + max_time_sample.Double + "#" +
                               max_time_sample.TimeOffset + "#" + max_time_sample.Y);

                    {
                        // order the samples by the double value between min and max.
                        List<DataSample> trace_next_samples = null;

                        // The sample with the higher pressure (Double) becomes the discharge
                        // point. When it sits at the minimum offset the head-end curve is built,
                        // otherwise the crank-end curve with mirrored offsets. For example, a min
                        // sample with Double 10 and a max sample with Double 2 selects the head
                        // curve with 10 as discharge.
                        if (min_time_sample.Double > max_time_sample.Double)
                            trace_next_samples = CalculateSamplesForCurve(config, min_time_sample, max_time_sample,
                                min_time_sample.TimeOffset, max_time_sample.TimeOffset, trace, true);
                        else
                            trace_next_samples = CalculateSamplesForCurve(config, max_time_sample, min_time_sample,
                                min_time_sample.TimeOffset, max_time_sample.TimeOffset, trace, false);

                        // An empty result, from a non-positive exponent or from discharge not
                        // being above suction, keeps the original samples.
                        if (trace_next_samples.Count() > 0)
                            trace.NextSamples = trace_next_samples;
                    }
                }
                catch (Exception e)
                {
                    // Errors from the calculation end here and are only logged. This includes
                    // First finding no Cylinder or Throw relationship.
                    e.Log("Failed to process Adiabatic Converter");
                }
            }
        }

        /// <summary>
        /// Returns the loop in drawing order: the discharge point, roughly 512 samples down to
        /// suction pressure, roughly 512 back up to discharge, and a closing copy of the first
        /// point. An empty list means the loop could not be built.
        /// </summary>
        private List<DataSample> CalculateSamplesForCurve(IObjectIndexer config, DataSample discharge_pressure_sample, DataSample suction_pressure_sample,
            double min_swept_volume_percent, double max_swept_volume_percent, Trace trace, bool is_head_channel_curve)
        {

            // result_samples
            List<DataSample> results = new List<DataSample>();

            Relationship channel_relationship = trace.Relationships.First(r => r.Name == "Cylinder");
            Relationship throw_relationship = trace.Relationships.First(r => r.Name == "Throw");

            // get the values from the property table in AF
            float exponent_value = 0;
            // Missing attributes default to 0. Stroke and diameters are requested in meters, while
            // clearance and the exponents are read without a unit.
            float stroke = (float)(Container.Provider.GetAttributeValue(throw_relationship.ChildId, "Stroke", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);
            float clearance_volume = (float)(Container.Provider.GetAttributeValue(channel_relationship.ChildId, "ClearanceProperty", DateTime.MaxValue) ?? 0.0f);
            float head_rod_diameter = (float)(Container.Provider.GetAttributeValue(channel_relationship.ChildId, "HeadRodDiameterProperty", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);
            float crank_rod_diameter = (float)(Container.Provider.GetAttributeValue(channel_relationship.ChildId, "CrankRodDiameterProperty", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);
            float bore_diameter = (float)(Container.Provider.GetAttributeValue(channel_relationship.ChildId, "BoreDiameterProperty", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);

            // head_area is the swept volume of the bore, stroke times circle area. For example,
            // stroke 0.1 and bore 0.2 give 0.1 × π × 0.04 / 4 ≈ 0.00314.
            double head_area = stroke * (Math.PI * Math.Pow(bore_diameter, 2) / 4);

            if (is_head_channel_curve)
            {
                exponent_value = (float)(Container.Provider.GetAttributeValue(channel_relationship.ChildId, "HeadIsentropicExponentProperty", DateTime.MaxValue) ?? 0.0f);
                // Only the chosen side's rod diameter is subtracted, and only when it is set, so a
                // zero diameter leaves the full bore volume.
                if (head_rod_diameter > 0.0f)
                    head_area -= stroke * (Math.PI * Math.Pow(head_rod_diameter, 2) / 4);
            }
            else
            {
                exponent_value = (float)(Container.Provider.GetAttributeValue(channel_relationship.ChildId, "CrankIsentropicExponentProperty", DateTime.MaxValue) ?? 0.0f);
                if (crank_rod_diameter > 0.0f)
                    head_area -= stroke * (Math.PI * Math.Pow(crank_rod_diameter, 2) / 4);
            }

            // Without a positive exponent the power law cannot be solved, so the empty list is
            // returned.
            if (exponent_value > 0)
            {
                // calculate the volumes.
                double compensate = (clearance_volume / 100.0) * head_area;

                // Percent offsets become absolute volumes. For example, with clearance 10 and
                // offset 0, vx1 = 0.1 × head_area.
                double vx1 = ((min_swept_volume_percent / 100.0) * head_area) + compensate;
                double vx2 = ((max_swept_volume_percent / 100.0) * head_area) + compensate;
  
                double p1 = discharge_pressure_sample.Double;
                double p2 = suction_pressure_sample.Double;

                // Each side is the constant of one curve: right_side passes through (vx1, p1) for
                // the first loop, and left_side passes through (vx2, p2) for the second.
                double right_side = (p1 * Math.Pow(vx1, exponent_value));
                double left_side = (p2 * Math.Pow(vx2, exponent_value));

                // samples needed for formula
                int samples_needed = 512;

                // The pressure span is divided into 512 steps. A zero or negative step means
                // discharge is not above suction, and a zero step would make the loops below never
                // advance, so nothing is built.
                double y_step = ((p1 - p2) / samples_needed);
                if (y_step <= 0)
                    return results;

                // solve px algorithm
                double p_x = Math.Pow(right_side / p1, 1.0f / exponent_value);

                DataSample sample_section_1 = discharge_pressure_sample.Clone();
                // Converts an absolute volume back to a percent of swept volume: remove clearance,
                // divide by swept volume, then multiply by 100.
                sample_section_1.TimeOffset = (((p_x - compensate) / head_area) * 100.0);

                // Crank-end offsets are mirrored so that 0 and 100 swap ends; for example, 30
                // becomes 70.
                if (is_head_channel_curve == false)
                    sample_section_1.TimeOffset = 100 - sample_section_1.TimeOffset;

                sample_section_1.Double = p1;

                results.Add(sample_section_1);

                // Each added sample gets 1000 more ticks (0.1 ms) than the one before, giving
                // distinct timestamps that increase in drawing order.
                long tick_counter = 1000;

                // calc from 512 samples for Discharge -> Suction
                for (double y_value = p1 - y_step; y_value >= p2; y_value -= y_step)
                {
                    // Worked step with k = 1, p1 = 10, clearance 10 and offset 0: right_side = 10
                    // × 0.1A, so at y_value 5 p_x = 0.2A and the offset is (0.2A − 0.1A) / A × 100
                    // = 10. The loop stops once y_value falls below p2, so rounding decides
                    // whether exact suction pressure is reached.
                    p_x = Math.Pow(right_side / y_value, 1.0f / exponent_value);

                    DataSample sample_section = discharge_pressure_sample.Clone();
                    sample_section.TimeOffset = (((p_x - compensate) / head_area) * 100.0);
                    sample_section.DateTime = sample_section.DateTime.AddTicks(tick_counter);

                    if (is_head_channel_curve == false)
                        sample_section.TimeOffset = 100 - sample_section.TimeOffset;

                    sample_section.Double = y_value;

                    results.Add(sample_section);

                    tick_counter += 1000;
                }

                // The return path starts exactly at p2 and climbs along the curve through (vx2,
                // p2) up to p1.
                for(double y_value = p2; y_value <= p1; y_value += y_step)
                {
                    p_x = Math.Pow(left_side / y_value, 1.0f / exponent_value);

                    DataSample sample_section = suction_pressure_sample.Clone();
                    sample_section.TimeOffset = (((p_x - compensate) / head_area) * 100.0);
                    sample_section.DateTime = sample_section.DateTime.AddTicks(tick_counter);

                    if (!is_head_channel_curve)
                        sample_section.TimeOffset = 100 - sample_section.TimeOffset;

                    sample_section.Double = y_value;

                    results.Add(sample_section);

                    tick_counter += 1000;
                }

                // A copy of the discharge point, timestamped after all others, closes the loop
                // back to its start.
                DataSample sample_section_last = sample_section_1.Clone();
                sample_section_last.DateTime = sample_section_last.DateTime.AddTicks(tick_counter);
                results.Add(sample_section_last);
            }

            // The list is empty here when the exponent was not positive.
            return results;
        }
    }
}
