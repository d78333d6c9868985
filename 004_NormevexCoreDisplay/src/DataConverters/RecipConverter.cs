/*
 * Turns recorded cylinder pressure waveforms of a reciprocating machine into force waveforms
 * indexed by crank angle. Convert reads the revolution count from the stored RecipPreference and
 * the samples per revolution from the configured data rate. It then fills the trace's NextSamples
 * according to its NameId: inertial force alone, gas force alone, or, for any other name, their
 * sample-by-sample sum. After the sum, FindRodReversal marks the samples bordering the zero
 * crossings around each revolution's peak. Each produced sample carries its crank angle in degrees
 * as TimeOffset.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class RecipConverter : IDataConverter
    {
        /// <summary>
        /// Standard gravity in m/s², multiplied by the reciprocating mass to give the weight term
        /// that is added only for vertical throws.
        /// </summary>
        const float GRAVITY_M_SQUARED = 9.80665f;
        /// <summary>
        /// Dot size assigned to the samples that border a rod load zero crossing.
        /// </summary>
        const int DOT_SIZE = 9;

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var relevant_series = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).ToList();

            // With no related series the trace is left untouched, including its NextSamples and
            // errors.
            if (relevant_series.Any())
            {
                var num_revs = All.AllStores[Stores.Logical].All<RecipPreference>(new RecipPreference()).FirstOrDefault().NumRevolutions;

                var data_rate = config.GetObject("Data Rate", trace.Relationships.First(r => DataReference.IsRecipWaveformReference(r.TypeId)));

                // The data rate is treated as samples per revolution: each waveform step is 360 /
                // sample_rate degrees, so 360 gives one sample per degree.
                var sample_rate = System.Convert.ToInt32(data_rate);

                if (trace.NameId == "InertialForce")
                {
                    trace.NextSamples = CreateInertialLoadWaveform(trace, config, relevant_series, sample_rate, num_revs);
                }
                else
                {
                    var gasForce = CreateGasForceWaveform(trace, relevant_series, config, sample_rate, num_revs);

                    if (trace.NameId == "GasForce")
                    {
                        trace.NextSamples = gasForce;
                    }
                    else
                    {
                        // The inertial waveform starts at the first gas force crank angle, or 0
                        // when gas force is empty, so that sample i of both lists describes the
                        // same angle before they are added.
                        var inertialLoad = CreateInertialLoadWaveform(trace, config, relevant_series, sample_rate, num_revs, gasForce.Count > 0 ? gasForce[0].TimeOffset : 0);

                        if (inertialLoad.Any())
                        {
                            int i = 0;
                            var newSamples = new List<DataSample>();
                            // Summing runs over gas force and stops when inertial load runs out,
                            // so the result is as long as the shorter list. Each sum keeps the gas
                            // sample's time, angle and speed.
                            foreach (var value in gasForce)
                            {
                                if (i >= inertialLoad.Count)
                                    break;

                                var totalValue = inertialLoad.ElementAt(i).Double + value.Double;

                                newSamples.Add(new DataSample(value.DateTime, totalValue) { TimeOffset = value.TimeOffset, Status = (uint)DataQuality.Good, Speed = value.Speed });

                                i++;
                            }
                            trace.NextSamples = newSamples;

                            // Rod reversal is searched only on the combined waveform, after
                            // NextSamples holds it.
                            FindRodReversal(trace, sample_rate, num_revs);
                        }
                        else
                        {
                            // An empty inertial waveform discards the gas force too, and the null
                            // NextSamples leaves the time range and errors unchanged below.
                            trace.NextSamples = null;
                        }
                    }
                }
                // The time range spans the first to the last sample's DateTime; errors are cleared
                // only when samples were produced.
                if (trace.NextSamples.IsNotNull() && trace.NextSamples.Any())
                {
                    trace.TimeSeriesRange = Range<DateTime>.Create(trace.NextSamples.First().DateTime, trace.NextSamples.Last().DateTime);
                    trace.ClearErrors();
                }
            }
        }

        /// <summary>
        /// Splits NextSamples into num_revs windows of sample_rate samples and finds the maximum
        /// and minimum of each; with 360 samples per revolution the second window is indices 360 to
        /// 719. Zero crossings are looked for around the maximum first. The minimum is tried only
        /// when that fails, and a warning is logged when neither succeeds. Any exception is logged
        /// rather than thrown.
        /// </summary>
        private void FindRodReversal(Trace trace, int sample_rate, int num_revs)
        {
            try
            {
                if (trace.NextSamples.IsNotNull() && trace.NextSamples.Any())
                {
                    for (int i = 0; i < num_revs; i++)
                    {
                        int result_min = 0;
                        int result_max = 0;
                        double max_val = double.MinValue;
                        double min_val = double.MaxValue;
                        bool logged_once = false;
                        for (int j = 0; j < sample_rate; j++)
                        {
                            var index = i * sample_rate + j;
                            if (trace.NextSamples.Count > index)
                            {
                                var sample = trace.NextSamples.ElementAt(index);
                                if (sample.Double < min_val)
                                {
                                    result_min = index;
                                    min_val = sample.Double;
                                }
                                if (sample.Double > max_val)
                                {
                                    result_max = index;
                                    max_val = sample.Double;
                                }
                            }
                            else if (!logged_once)
                            {
                                // A window that runs past the end of the samples is logged once
                                // per revolution, not once per missing index.
                                Log.AtWarning("FindRodReversal - Number Of Revs: " + num_revs + " Sample Rate: " + sample_rate + " Index: " + index + "Sample Count: " + trace.NextSamples.Count);
                                logged_once = true;
                            }
                        }
                        if (!FindZeroCrossings(result_max, trace.NextSamples, i * sample_rate, (i + 1) * sample_rate - 1)
                            && !FindZeroCrossings(result_min, trace.NextSamples, i * sample_rate, (i + 1) * sample_rate - 1))
                        {
                            Log.AtWarning("Could not find zero crossings for rod load");
                        }
                    }
                }
            }
            catch (Exception x)
            {
                x.Log("Failed to find zero crossings");
            }
        }

        /// <summary>
        /// Starting at a peak, finds the nearest sample of opposite sign in each direction and
        /// marks the sample just inside each crossing. Zero counts as the peak's own sign: a
        /// positive peak looks for values below 0, a negative one for values above 0. Example:
        /// values -2, 1, 3, 2, -1 with the peak at index 2 cross backward at index 0, so index 1 is
        /// marked. They cross forward at index 4, so index 3 is marked. Both crossings must be
        /// found for anything to be marked and for true to be returned.
        /// </summary>
        private bool FindZeroCrossings(int start_index, IList<DataSample> data_samples, int min_index, int max_index)
        {
            var result = false;

            if( start_index < data_samples.Count)
            {
                bool positive = data_samples.ElementAt(start_index).Double >= 0;
                bool first_zero_crossing = false;
                bool second_zero_crossing = false;
                int first_cross_index = 0, second_cross_index = 0;

                // The backward scan includes min_index; the forward scan below stops before
                // max_index.
                for (int i = start_index - 1; i >= min_index; i--)
                {
                    if ((positive && data_samples.ElementAt(i).Double < 0) || (!positive && data_samples.ElementAt(i).Double > 0))
                    {
                        first_zero_crossing = true;
                        first_cross_index = i + 1;
                        break;
                    }
                }
                for (int i = start_index + 1; i < max_index; i++)
                {
                    if (i < data_samples.Count)
                    {
                        if ((positive && data_samples.ElementAt(i).Double < 0) || (!positive && data_samples.ElementAt(i).Double > 0))
                        {
                            second_zero_crossing = true;
                            second_cross_index = i - 1;
                            break;
                        }
                    }
                }

                if (first_zero_crossing)
                {
                    if (second_zero_crossing && first_cross_index < data_samples.Count && second_cross_index < data_samples.Count)
                    {
                        data_samples.ElementAt(first_cross_index).Size = DOT_SIZE;
                        data_samples.ElementAt(second_cross_index).Size = DOT_SIZE;
                        result = true;
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Gas force for cylinder one uses waveforms A and B, and the first speed value is copied
        /// onto each of its samples.
        /// </summary>
        private List<DataSample> CreateGasForceWaveform(Trace trace, IList<TimeSeriesData> relevant_series, IObjectIndexer config, int sample_rate, int num_revs)
        {
            var cylinder_pressures = CreateGasForceForCylinder(trace, relevant_series, config, "CylinderOne", sample_rate, num_revs, DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB);

            var speed_series = DataConverterHelpers.FindSpeed(trace, relevant_series);

            if (speed_series.IsNotNull() && speed_series.Any())
            {
                cylinder_pressures.Each(s => s.Speed = speed_series.FirstOrDefault().DataValue);
            }

            try
            {
                // A relationship named CylinderTwo adds that cylinder's C and D waveforms index by
                // index. Samples past cylinder two's length hold cylinder one only, and a failure
                // here is logged and the first list returned.
                if (trace.Relationships.Any(r => r.Name == "CylinderTwo"))
                {
                    var cylinder_two_pressures = CreateGasForceForCylinder(trace, relevant_series, config, "CylinderTwo", sample_rate, num_revs, DataReference.HasRawTimebaseWaveformC, DataReference.HasRawTimebaseWaveformD);

                    int i = 0;
                    foreach (var sample in cylinder_pressures)
                    {
                        if (sample.IsNotNull() && i < cylinder_two_pressures.Count && cylinder_two_pressures.ElementAt(i).IsNotNull())
                        {
                            sample.Double += cylinder_two_pressures.ElementAt(i).Double;
                        }
                        i++;

                    }

                    return cylinder_pressures;
                }
            }
            catch (Exception x)
            {
                x.Log("Failed to add in second cylinder's waveform for gas force");
            }


            return cylinder_pressures;
        }

        /// <summary>
        /// Produces one cylinder's force waveform from its crank and head pressure series, each
        /// scaled by a piston area. Diameters are read in inches and the constant pressure in the
        /// gauge pressure unit. The constant pressure stands in for whichever series is missing.
        /// Any exception is logged and the list built so far is returned.
        /// </summary>
        private List<DataSample> CreateGasForceForCylinder(Trace trace, IList<TimeSeriesData> relevant_series, IObjectIndexer config, string cylinder, int sample_rate, int num_revs, Guid crank_guid, Guid head_guid)
        {
            List<DataSample> cylinder_pressures = new List<DataSample>();

            try
            {
                var constant_pressure = (float)config.TryGetAFProperty(cylinder, "ConstantPressureValueProperty", false, All.AllStores[Stores.Logical].Single<ScaleType>(ScaleType.GaugePressureId).UnitId);
                var head_diameter_in = (float)config.TryGetAFProperty(cylinder, "HeadRodDiameterProperty", false, Unit.InchId);
                var crank_diameter_in = (float)config.TryGetAFProperty(cylinder, "CrankRodDiameterProperty", false, Unit.InchId);
                var bore_diameter_in = (float)config.TryGetAFProperty(cylinder, "BoreDiameterProperty", false, Unit.InchId);
                var piston_angle = (float)(config.TryGetAFProperty("Throw", "PistonAngle", false, Guid.Empty) ?? 0f);

                // Each area is the bore circle minus a rod circle: a 10 in bore with a 2 in rod
                // gives π(25 − 1) ≈ 75.4 in².
                var crank_sectional_area = CalculatePistonCrossArea((bore_diameter_in/2), head_diameter_in / 2);
                var head_sectional_area = CalculatePistonCrossArea((bore_diameter_in/2), crank_diameter_in / 2);
                // Non-positive areas, such as from zero diameters, skip the waveform and leave the
                // list empty.
                if(crank_sectional_area > 0 && head_sectional_area > 0)
                {
                    var cylinder_crank_series = DataConverterHelpers.GetTypeSpecificSeries(relevant_series, crank_guid).FirstOrDefault();
                    var cylinder_head_series = DataConverterHelpers.GetTypeSpecificSeries(relevant_series, head_guid).FirstOrDefault();

                    int num_total_samples = 0;                  
                    // Output is capped at one revolution more than requested before TrimTo360 cuts
                    // the tail; 360 samples per revolution and 2 revolutions allow 1080.
                    int max_sample_count = sample_rate * (num_revs + 1);

                    bool crank_missing = false;
                    bool head_missing = false;
                    if (cylinder_crank_series.IsNull())
                    {
                        crank_missing = true;
                        // The loop length comes from the crank series when present, otherwise from
                        // the head series.
                        num_total_samples = cylinder_head_series.Points.Count();
                    }
                    else if (cylinder_head_series.IsNull())
                    {
                        head_missing = true;
                        num_total_samples = cylinder_crank_series.Points.Count();
                    }
                    else
                    {
                        num_total_samples = cylinder_crank_series.Points.Count();
                    }

                    int num_accepted_samples = 0;
                    double pressure_gain = GetPressureGain();
                    double force_gain = 1 / GetForceGain();
                    double delta_crank_angle = 360.0 / sample_rate;

                    var log_str = $"constant_pressure: {constant_pressure}, head_diameter_in: {head_diameter_in}, crank_diameter_in: {crank_diameter_in}, bore_diameter_in: {bore_diameter_in}, piston_angle: {piston_angle}, pressure_gain: {pressure_gain}, force_gain: {force_gain}";
                    Log.AtDebug(log_str);

                    for (int i = 0; i < num_total_samples; i++)
                    {
                        if(cylinder_pressures.Count() >= max_sample_count)
                        {
                            break;
                        }
                        var cylinder_crank_pressure = 0.0;
                        var cylinder_head_pressure = 0.0;
                        NormevexValue p = null;

                        // When both series exist, p comes from the head series and supplies the
                        // time stamp and marker flags. An index beyond a series leaves p null, and
                        // that sample is skipped.
                        if (crank_missing && i < cylinder_head_series.Points.Count)
                        {
                            p = cylinder_head_series.Points[i];
                            cylinder_head_pressure = head_sectional_area * constant_pressure;
                            cylinder_crank_pressure = crank_sectional_area * p.DataValue;
                        }
                        else if (head_missing && i < cylinder_crank_series.Points.Count)
                        {
                            p = cylinder_crank_series.Points[i];
                            cylinder_crank_pressure = crank_sectional_area * constant_pressure;
                            cylinder_head_pressure = head_sectional_area * p.DataValue;
                        }
                        else if (i < cylinder_crank_series.Points.Count && i < cylinder_head_series.Points.Count)
                        {
                            p = cylinder_head_series.Points[i];
                            cylinder_head_pressure = head_sectional_area * cylinder_crank_series.Points[i].DataValue;
                            cylinder_crank_pressure = crank_sectional_area * p.DataValue;
                        }

                        // Marker points are skipped without advancing num_accepted_samples, so
                        // they take no crank angle step.
                        if(!p.IsNull() && !p.IsWaveformStart && !p.IsWaveformEnd && !p.IsPhaseTrigger)
                        {
                            // The area-weighted pressure difference is multiplied by the gauge
                            // pressure unit's gain and, in the next step, divided by the force
                            // unit's gain.
                            double raw_force_n = (cylinder_head_pressure - cylinder_crank_pressure) * pressure_gain;
                            // Angles are measured from the piston angle, and earlier samples are
                            // dropped while still counted. With 1 degree steps and a piston angle
                            // of 30.5, samples 0 to 30 are dropped and sample 31 is kept at 0.5.
                            var crank_angle = delta_crank_angle * num_accepted_samples - piston_angle;
                            if (crank_angle >= 0)
                            {
                                cylinder_pressures.Add(new DataSample(p.TimeValue, raw_force_n * force_gain) { TimeOffset = crank_angle, Status = (uint)DataQuality.Good });
                            }
                            num_accepted_samples++;
                        }
                        
                    }

                    TrimTo360(cylinder_pressures, delta_crank_angle);
                }
                else
                {
                    Log.AtWarning("Negative cross section area calculated!");
                }
            }
            catch(Exception x)
            {
                x.Log("Failed to append cylinder pressure waveforms to gas force waveform");
            }

            return cylinder_pressures;

        }

        /// <summary>
        /// Drops trailing samples until the last one plus one step lands on a whole multiple of 360
        /// degrees, then drops one more. DivRem returns the quotient and puts the remainder in
        /// result_whole_revs, so the loop runs while at least one revolution is covered and a
        /// remainder is left. With 1 degree steps and offsets 0 to 800, samples 800 down to 720 are
        /// removed. 719 stops the loop because 720 divides evenly, and removing it leaves 0 to 718.
        /// Under one revolution only the final sample is removed.
        /// </summary>
        void TrimTo360(List<DataSample> samples, double delta_crank_angle)
        {
            Int64 result_whole_revs = 0;
            while (samples.Count > 0 && (0 != Math.DivRem((Int64)Math.Floor(samples.Last().TimeOffset + delta_crank_angle), 360, out result_whole_revs) && result_whole_revs >= 1))
            {
                samples.RemoveAt(samples.Count - 1);
            }
            if (samples.Count > 0)
            {
                samples.RemoveAt(samples.Count - 1);
            }
        }

        /// <summary>
        /// Gain of the unit behind the gauge pressure scale type, read from the physical store.
        /// </summary>
        private double GetPressureGain()
        {
            var pressure_unit_id = ScaleType.Resolve(ScaleType.GaugePressureId).UnitId;
            var pressure_unit = All.AllStores[Stores.Physical].Single<Unit>(pressure_unit_id);
            return pressure_unit.Gain;
        }

        /// <summary>
        /// Same lookup for the force scale type; both callers divide by this gain.
        /// </summary>
        private double GetForceGain()
        {
            var pressure_unit_id = ScaleType.Resolve(ScaleType.ForceId).UnitId;
            var pressure_unit = All.AllStores[Stores.Physical].Single<Unit>(pressure_unit_id);
            return pressure_unit.Gain;
        }

        private double CalculatePistonCrossArea(double piston_radius, double rod_radius)
        {
            return (Math.PI * piston_radius * piston_radius) - (Math.PI * rod_radius * rod_radius);
        }

        /// <summary>
        /// Builds the inertial force of the reciprocating parts at machine speed: m·r·ω²·(cos θ +
        /// (r/L)·cos 2θ), plus −g·m for vertical frames. The result is scaled by the newton unit
        /// gain over the force unit gain. Time stamps come from the first of the A and B waveforms
        /// after PointIsNeeded drops markers and points before the piston angle. With no speed the
        /// result is empty, and any exception is logged and the samples made so far returned.
        /// </summary>
        private List<DataSample> CreateInertialLoadWaveform(Trace trace, IObjectIndexer config, IList<TimeSeriesData> timeSeriesData, int sample_rate, int num_revs, double initial_angle = 0)
        {
            var result = new List<DataSample>();
            float gravity_term = 0;

            try
            {
                var speed_series = DataConverterHelpers.FindSpeed(trace, timeSeriesData);
                var relevant_series = DataConverterHelpers.GetSeriesWithTypeIds(timeSeriesData, new List<Guid> { DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB });
                var piston_angle = (float)(config.TryGetAFProperty("Throw", "PistonAngle", false, Guid.Empty) ?? 0f);

                

                if (speed_series.IsNotNull() && speed_series.Any())
                {
                    var newtonPerLbf = All.AllStores[Stores.Physical].Single<Unit>(Unit.NewtonId).Gain;
                    var forceGainUnit = GetForceGain();
                    var gain = (double)newtonPerLbf / forceGainUnit;

                    var recipPartsMass = (float)config.TryGetAFProperty("Throw", "RecipPartsMass", false, Unit.KilogramId);

                    var recipFrameTypeId = config.TryGetAFProperty("Throw", "FrameTypeProperty", false, Guid.Empty);

                    if (RecipThrowFrameType.RecipThrowVertical == (RecipThrowFrameType)recipFrameTypeId)
                    {
                        gravity_term = -GRAVITY_M_SQUARED * recipPartsMass;
                    }

                    var crank_stroke_length = (float)(config.TryGetAFProperty("Throw", "Stroke", false, Unit.MeterId) ?? 0f);
                    var connecting_rod_length = (float)(config.TryGetAFProperty("Throw", "ConnectingRodLength", false, Unit.MeterId) ?? 0f);

                    var rpm = speed_series.FirstOrDefault().DataValue;
                    double crank_radius = crank_stroke_length / 2;
                    // Angular speed in rad/s from rpm: 600 rpm gives 2π·600/60 ≈ 62.8 rad/s.
                    var omega = (2.0 * Math.PI * rpm) / 60.0;

                    double delta_crank_angle = 360.0 / sample_rate;

                    var constant_term = (recipPartsMass) * crank_radius * omega * omega;

                    int samples_in_rev = 0;
                    int num_accepted_samples = 0;
                    int num_revs_done = 0;
                    int num_total_samples = 0;

                    // Where is lazy, so the ref counter passed to PointIsNeeded advances only as
                    // the loop pulls points, and the break below stops the enumeration.
                    foreach (var point in relevant_series.FirstOrDefault().Points.Where(p => PointIsNeeded(p, ref num_total_samples, delta_crank_angle, piston_angle)))
                    {
                        // The revolution check runs before each sample, so the point after
                        // num_revs full revolutions ends the loop: 360 samples and 2 revolutions
                        // give 720 samples.
                        if (samples_in_rev >= sample_rate)
                        {
                            samples_in_rev = 0;
                            num_revs_done++;
                            if (num_revs_done >= num_revs)
                            {
                                break;
                            }
                        }
                        // The angle is not reduced by piston_angle here; initial_angle sets the
                        // starting angle instead.
                        var crank_angle = delta_crank_angle * num_accepted_samples + initial_angle;
                        var raw_force_n = constant_term * (Math.Cos(crank_angle.ToRadians()) + (crank_radius / connecting_rod_length) * Math.Cos(2 * crank_angle.ToRadians())) + gravity_term;
                        result.Add(new DataSample(point.TimeValue, raw_force_n * gain) { TimeOffset = crank_angle, Speed = rpm, Status = (uint)DataQuality.Good });
                        samples_in_rev++;
                        num_accepted_samples++;
                    }
                }
            }
            catch (Exception x)
            {
                x.Log("Failed to generate IL waveform");
            }

            return result;
        }

        /// <summary>
        /// Counts only non-marker points through i, using the value before the increment. It keeps
        /// a point once its angle i·delta reaches piston_angle, so with 1 degree steps and a piston
        /// angle of 30 the first 30 non-marker points are dropped.
        /// </summary>
        private bool PointIsNeeded(NormevexValue p, ref int i, double delta_crank_angle, float piston_angle)
        {
            var result = false;
            if (p.IsNotNull() && !p.IsPhaseTrigger && !p.IsWaveformEnd && !p.IsWaveformStart)
            {                
                double crank_angle = i++ * delta_crank_angle;
                result = crank_angle - piston_angle >= 0;
            }
            return result;
        }
    }
}
