using Normevex.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;
using Normevex.Core.Extensions;
using Normevex.Core;
using Normevex.CoreDisplay.Extensions;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Provides interpolation and sampling waveform data
    /// </summary>
    public static class AFDataConverter
    {
        /// <summary>
        /// Returns true if the sample is good and not a special value used for signaling
        /// Phase trigger: -1.234567e+06
        /// Waveform start constant: 810000
        /// </summary>
        public static bool IsGoodWaveformSample(AFValue waveformSample, UOM toUom)
        {
            // A sample has to be good in AF and also not one of the two marker values. Both marker
            // checks compare the value after it is converted into toUom.
            return waveformSample.IsGood && !IsPhaseTrigger(waveformSample, toUom) && !IsWaveformStartConstant(waveformSample, toUom);
        }


        /// <summary>
        /// Performs linear interpolation on waveform samples (Converts from AFValue to Normevex Value)
        /// </summary>
        public static void LinearInterpolateWaveformValues(IList<AFValue> waveformSamples, double average, uint status, int maxSamples, DateTime timeRangeStart, DateTime timeRangeEnd, TimeSeriesData waveformData, UOM storedUom)
        {
            // Reduces the waveform samples to at most about maxSamples points with the average
            // subtracted from each, and writes them into waveformData.Points. timeRangeStart and
            // timeRangeEnd are not used. The grid is built from the first and last sample
            // timestamps.
            IList<NormevexValue> sampledWaveformValues = new List<NormevexValue>();

            if (waveformSamples.Count <= maxSamples)
            {
                //fewer samples than grid points, return all the samples up to max
                bool foundPhaseTrigger = false;
                for (int i = 0; i < waveformSamples.Count; i++)
                {
                    // Marker samples and bad samples are dropped. A phase trigger is not output as
                    // a point; instead it sets the phase flag on the next good sample that follows
                    // it.
                    if (IsGoodWaveformSample(waveformSamples[i], storedUom))
                    {
                        try
                        {
                            sampledWaveformValues.Add(new NormevexValue(waveformSamples[i].Timestamp.ToLocalTime(), waveformSamples[i].ToDouble() - average, status, foundPhaseTrigger));
                            // The flag is only cleared once a point has actually been added. If
                            // the conversion throws, the next good sample still carries the flag.
                            foundPhaseTrigger = false;
                        }
                        catch (Exception e)
                        {
                            e.Log("AFDataConverter::Failed to convert data.");
                        }
                    }
                    else if (IsPhaseTrigger(waveformSamples[i], storedUom))
                    {
                        foundPhaseTrigger = true;
                    }
                }
            }
            else
            {
                AFTime startTime = waveformSamples[0].Timestamp;
                // the range of waveform data is covered by samples. (the grid)
                double gridSpacing = (waveformSamples[waveformSamples.Count - 1].Timestamp.Ticks() - startTime.Ticks()) / (double)maxSamples;

                int sampleIterator = 0;

                AFValue startOfPhase1 = waveformSamples.FirstOrDefault(ws => IsPhaseTrigger(ws, storedUom));

                // IndexOf gives -1 when no trigger exists. That is harmless because startOfPhase1
                // is null in that case and the block below is skipped.
                int startOfPhase1Index = waveformSamples.IndexOf(startOfPhase1);
                // we always have maxSamples
                for (int gridPoint = 0; gridPoint < maxSamples; gridPoint++)
                {
                    // gridPoint here represents the grid, how we space points together
                    AFTime interpolatedSampleTime = new AFTime(startTime.Ticks() + (long)(gridSpacing * gridPoint));

                    // Once the grid time passes the current trigger, a phase marker point is
                    // emitted at the trigger's next sample, and the search moves on to the
                    // following trigger.
                    if (null != startOfPhase1 && startOfPhase1.Timestamp < interpolatedSampleTime)
                    {
                        //location of next start of Phase
                        AFValue nextStartOfPhase1 = waveformSamples[startOfPhase1Index + 1];
                        if (IsGoodWaveformSample(nextStartOfPhase1, storedUom))
                        {
                            try
                            {
                                // The marker point carries the phase-trigger value itself, not a
                                // sample minus the average, so the chart can find the phase start.
                                sampledWaveformValues.Add(new NormevexValue(nextStartOfPhase1.Timestamp.ToLocalTime(), -1234567, status, true));
                            }
                            catch (Exception e)
                            {
                                e.Log("AFDataConverter::Failed to convert data.");
                            }
                        }
                        startOfPhase1 = waveformSamples.Skip(startOfPhase1Index + 1).FirstOrDefault(ws => IsPhaseTrigger(ws, storedUom));
                        // The search starts after the old index because AFValue instances can
                        // compare equal. Plain IndexOf could find an earlier trigger again.
                        startOfPhase1Index = waveformSamples.ToList().IndexOf(startOfPhase1, startOfPhase1Index + 1);
                    }

                    //cache the possible data start time if it has passed our interpolated point.
                    AFValue posDataStart = waveformSamples.Skip(sampleIterator).FirstOrDefault(ws => ws.Timestamp >= interpolatedSampleTime && IsGoodWaveformSample(ws, storedUom));

                    // see if we have this point after where we left off
                    if (null != posDataStart)
                    {
                        // Searching from sampleIterator keeps the scan moving forward only. Each
                        // grid point starts its search where the previous one left off.
                        sampleIterator = waveformSamples.ToList().IndexOf(posDataStart, sampleIterator);

                        if (interpolatedSampleTime == posDataStart.Timestamp)
                        {
                            // we are on the exact timestamp
                            try
                            {
                                sampledWaveformValues.Add(new NormevexValue(posDataStart.Timestamp.ToLocalTime(), posDataStart.ToDouble() - average, status));
                            }
                            catch (Exception e)
                            {
                                e.Log("AFDataConverter::Failed to convert data.");
                            }
                        }
                        else
                        {
                            //need to interpolate
                            // skip back to the last valid waveform sample
                            int posWaveIteratorIndex = sampleIterator - 1;
                            // The loop checks index 0 as well. If no good sample lies before,
                            // there is no anchor and this grid point is skipped.
                            while (posWaveIteratorIndex >= 0 && !IsGoodWaveformSample(waveformSamples[posWaveIteratorIndex], storedUom))
                            {
                                posWaveIteratorIndex--;
                            }

                            if (posWaveIteratorIndex < 0)
                            {
                                continue;
                            }

                            AFValue waveBeforeStart = waveformSamples[posWaveIteratorIndex];
                            try
                            {
                                // This is straight-line interpolation between the previous good
                                // sample and the next one. Example: values 10 and 20 at ticks 0
                                // and 100, with a grid time of 40, give 20 + (10 - 20) × (-60 /
                                // -100) = 14.
                                double interpolatedSample = posDataStart.ToDouble() + (waveBeforeStart.ToDouble() - posDataStart.ToDouble())
                                * (double)((interpolatedSampleTime.Ticks() - posDataStart.Timestamp.Ticks())
                                / (double)(waveBeforeStart.Timestamp.Ticks() - posDataStart.Timestamp.Ticks()));

                                sampledWaveformValues.Add(new NormevexValue(interpolatedSampleTime.ToLocalTime(), interpolatedSample - average, status));
                            }
                            catch (Exception e)
                            {
                                e.Log("AFDataConverter::Failed to convert data.");
                            }
                        }
                    }
                }
            }

            // Points are replaced as a whole. If no sample passes the checks, the list is empty.
            waveformData.Points = sampledWaveformValues;
        }

        /// <summary>
        /// Returns true if the sample value is the special AFValue sample used to designate the start of Phase 1 in waveform data in AF.
        /// Used only for Vibration data, waveform triplet data, etc. For general continuous waveform use IsWaveformStartConstant.
        /// </summary>
        /// <param name="waveformSample"></param>
        /// <param name="toUom"></param>
        /// <returns></returns>
        public static bool IsPhaseTrigger(AFValue waveformSample, UOM toUom)
        {
            if (null != waveformSample && null != toUom)
            {
                try
                {
                    // If the conversion fails, the error is logged and the method returns false,
                    // so the sample counts as ordinary data and not as a trigger.
                    return IsPhaseTrigger(waveformSample.Convert(toUom).ToDouble());
                }
                catch (Exception e)
                {
                    e.Log("AFDataConverter::Failed to convert data.");
                }
            }

            return false;
        }


        /// <summary>
        /// Returns true if the sample value is the special AFValue sample used to designate the start of Phase 1 in waveform data in AF.
        /// Used only for Vibration data, waveform triplet data, etc. For general continuous waveform use IsWaveformStartConstant.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsPhaseTrigger(double value)
        {
            // The half-unit tolerance matches the marker value even after rounding or unit
            // conversion introduces small errors.
            return Math.Abs(value - -1.234567e+06) <= 0.5;
        }

        /// <summary>
        /// Returns true if the sample value is the special AFValue sample used to designate the start of Phase 1 in waveform data in AF.
        /// General continuous waveform uses this, but not for Vibration data, waveform triplet data, etc.
        /// </summary>
        public static bool IsWaveformStartConstant(AFValue waveformSample, UOM toUom)
        {
            if (null != waveformSample && null != toUom)
            {
                try
                {
                    return IsWaveformStartConstant(waveformSample.Convert(toUom).ToDouble());
                }
                catch (Exception e)
                {
                    e.Log("AFDataConverter::Failed to convert data.");
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if the sample value is the special AFValue sample used to designate the start of Phase 1 in waveform data in AF.
        /// General continuous waveform uses this, but not for Vibration data, waveform triplet data, etc.
        /// </summary>
        public static bool IsWaveformStartConstant(double value)
        {
            // The start, end and push constants are separate integer values, and each window is
            // half a unit wide, so the three ranges never overlap.
            return Math.Abs(value - 810000d) <= 0.5;
        }

        public static bool IsWaveformEndConstant(double value)
        {
            return Math.Abs(value - 810001d) <= 0.5;
        }

        public static bool IsWaveformPushConstant(double value)
        {
            return Math.Abs(value - 810002d) <= 0.5;
        }
    }
}
