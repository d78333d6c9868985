using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Setpoint.Core.Extensions;
using Normevex.Core.Domain;

namespace Normevex.Core.DataTranslator
{
    /// <summary>
    /// Splits a series of samples into alternating transient and steady time ranges; a window is
    /// transient when its max minus min exceeds a threshold.
    /// </summary>
    public class TransientDetectionService : Interfaces.ITransientDetection
    {
        public int TransientWindowInSeconds { get; set; }
        public float TransientDetectionSpeedSlowLimit { get; set; }
        public float TransientDetectionSpeedSlow { get; set; }
        public float TransientDetectionSpeedMediumLimit { get; set; }
        public float TransientDetectionSpeedMediumPercent { get; set; }
        public float TransientDetectionSpeedFastPercent { get; set; }

        public TransientDetectionService()
        {
            // Defaults: 30 s window; below 7500 the threshold is a fixed 5, up to 60000 it is 0.2%
            // of max, above that 0.4% of max.
            TransientWindowInSeconds = 30;
            TransientDetectionSpeedSlowLimit = 7500f;
            TransientDetectionSpeedSlow = 5f;
            TransientDetectionSpeedMediumLimit = 60000;
            TransientDetectionSpeedMediumPercent = 0.002f;
            TransientDetectionSpeedFastPercent = 0.004f;
        }

        public IList<Tuple<bool, DateTime, DateTime>> GetTransientRanges(IList<NormevexValue> values, float limitOverride)
        {
            IList<Tuple<bool, DateTime, DateTime>> result = new List<Tuple<bool, DateTime, DateTime>>();
            // For each new sample continue processing transience:
            try
            {
                // Null samples are dropped before processing; any exception is logged and the
                // ranges found so far (normally the empty list) are returned.
                Log.It(LogAt.Debug, "Find Transient Regions...", () => result = FindTransientWindows(values.Where(mv => mv.IsNotNull()).ToList(), limitOverride));

            }
            catch (Exception ex)
            {
                ex.Log("Failed to collect transients for these samples: " + values.Count);
            }

            return result;
        }

        private bool IsTransient(double minValue, double maxValue, float limitOverride)
        {
            // A nonzero limitOverride replaces the speed-dependent threshold; only exactly zero
            // selects the computed one.
            return (maxValue - minValue) > (limitOverride == 0 ? GetTransientDelta(minValue, maxValue) : limitOverride);
        }

        /// <summary>
        /// Threshold chosen by the window minimum but scaled by the maximum, e.g. min 8000, max
        /// 8020 gives 8020 * 0.002 = 16.04, so a spread of 20 is transient.
        /// </summary>
        private double GetTransientDelta(double minValue, double maxValue)
        {
            double transientDelta = TransientDetectionSpeedSlow;
            // if min is > 60000, the transient delta is (.004 * max)
            // if min is > 7500, the transient delta is (.002 * max)
            if (minValue > TransientDetectionSpeedMediumLimit)
            {
                transientDelta = maxValue*TransientDetectionSpeedFastPercent;
            }
            else if (minValue > TransientDetectionSpeedSlowLimit)
            {
                transientDelta = maxValue*TransientDetectionSpeedMediumPercent;
            }


            return transientDelta;
        }

        // Create enumerable of states and then actual transition spans based on specified window.
        // this is where all the actual processing happens:
        // 1. Find list of 'all entering states'
        // 2. Filter down to list of transient ranges, which is a list of times & is transient
        private IList<Tuple<bool, DateTime, DateTime>> FindTransientWindows(IList<NormevexValue> metValues, float limitOverride)
        {
            IList<Tuple<bool, DateTime, DateTime>> transientTimeRanges = new List<Tuple<bool, DateTime, DateTime>>();
            if (metValues.Count > 0)
            {
                var enteringStateTimes = CreateEnteringStates(metValues, limitOverride);
                Log.AtDebug("Processing entering state times: " + enteringStateTimes.Count);

                transientTimeRanges = CreateTransientRanges(enteringStateTimes);
            }

            return transientTimeRanges;
        }

        /// <summary>
        /// Produces one entry per input sample: whether the window starting at that sample is
        /// transient, its start time, and the min and max samples seen.
        /// </summary>
        private IList<Tuple<bool, DateTime, NormevexValue, NormevexValue>> CreateEnteringStates(IList<NormevexValue> metValues, float limitOverride)
        {
            IList<Tuple<bool, DateTime, NormevexValue, NormevexValue>> enteringStateTimes = new List<Tuple<bool, DateTime, NormevexValue, NormevexValue>>();
            for (int i = 0; i < metValues.Count; i++)
            {
                // Establish the start time, and min/max values to create the appropriate window
                DateTime startSampleTime = metValues[i].TimeValue;
                var minValue = metValues[i];
                var maxValue = metValues[i];
                bool stateRemainsUntilTransient;
                int j = i + 1;
                // The window grows until it turns transient, reaches the window width, hits an
                // invalid sample, or runs out of samples; the transient check runs before each new
                // sample is added.
                for (stateRemainsUntilTransient = false;
                    j < metValues.Count && !IsTransient(minValue.DataValue, maxValue.DataValue, limitOverride) && !stateRemainsUntilTransient;
                    j++)
                {
                    var currentSample = metValues[j];
                    if (currentSample.IsValid())
                    {
                        /******** START - Change the current sample if needed to fit window ********/
                        // If the next value is currently TransientWindowInSeconds away from the start,
                        // we need to interpolate to move that point out so the set is exactly TransientWindowInSeconds seconds wide.
                        if (metValues[j].TimeValue > startSampleTime.AddTicks(TimeSpan.TicksPerSecond * TransientWindowInSeconds))
                        {
                            // Setting this ends the loop after this sample, so nothing past the
                            // window edge is examined.
                            stateRemainsUntilTransient = true; // Force exit on next iteration of loop
                            // New encountered value occurs after the current time + TransientWindowInSeconds.
                            // Interpolate between the current and the last value to build a new one to end the loop
                            // Time values get truncated
                            currentSample = new NormevexValue(startSampleTime.AddTicks(TimeSpan.TicksPerSecond * TransientWindowInSeconds),
                                                      PointInterpolater.Interpolate(metValues[j - 1].TimeValue.Ticks,
                                                                                    metValues[j - 1].DataValue,
                                                                                    metValues[j].TimeValue.Ticks,
                                                                                    metValues[j].DataValue,
                                                                                    startSampleTime.AddTicks(TimeSpan.TicksPerSecond * TransientWindowInSeconds).Ticks),
                                                      (uint)DataStatus.Valid);
                        }
                        /******** END - Change the current sample if needed to fit window ********/

                        // Update the min & max values as we go
                        if (minValue.DataValue > currentSample.DataValue)
                        {
                            // else-if: one sample can only move min or max, which is enough
                            // because min and max start from the same first sample.
                            minValue = currentSample;
                        }
                        else if (maxValue.DataValue < currentSample.DataValue)
                        {
                            maxValue = currentSample;
                        }
                    }
                    else
                    {
                        // Else quit adding to the window and process this one
                        stateRemainsUntilTransient = true;
                    }
                }

                // output: (isTransient, start, min, max)
                enteringStateTimes.Add(Tuple.Create(IsTransient(minValue.DataValue, maxValue.DataValue, limitOverride), 
                                                    startSampleTime,
                                                    minValue, 
                                                    maxValue));
            }

            return enteringStateTimes;
        }

        // Input:   A time-sorted tuple of all entering states, w/ true/falseness (No removed values)
        // Process: Filters out the transient values and sets the ranges for Transient periods
        // Output:  Collection of start/end ranges for Transient periods sorted by time ascending
        private IList<Tuple<bool, DateTime, DateTime>> CreateTransientRanges(IList<Tuple<bool, DateTime, NormevexValue, NormevexValue>> enteringStateTimes)
        {
            // create aggregate tuple of transient values with ranges based on the enteringStateTimes
            IList<Tuple<bool, DateTime, DateTime>> transientRanges = new List<Tuple<bool, DateTime, DateTime>>();
            if (enteringStateTimes.Count > 0)
            {
                var firstTime = enteringStateTimes[0].Item2;
                var lastTime = enteringStateTimes[enteringStateTimes.Count - 1].Item2;

                // i is advanced only by the inner loops, so each branch must move it forward to
                // end the outer loop.
                for (int i = 0; i < enteringStateTimes.Count; )
                {
                    if (enteringStateTimes[i].Item1)
                    {
                        // This is a State of Entering a Range
                        var clampedStart = enteringStateTimes[i].Item2;
                        // Without a following steady entry the transient range runs to the last
                        // sample time.
                        var clampedEnd = lastTime;

                        // Loop to find each time where we flip back to Non-Transient state
                        for (var j = i; j < enteringStateTimes.Count && enteringStateTimes[j].Item2 <= clampedEnd; )
                        {
                            // "Pop" the Transient State off the top of the stack
                            for (i = j; i < enteringStateTimes.Count && enteringStateTimes[i].Item1; i++) {}

                            if (i < enteringStateTimes.Count)
                            {
                                // The range extends one window past the first steady entry,
                                // because the window starting just before it still saw the change.
                                clampedEnd = enteringStateTimes[i].Item2.AddTicks(TimeSpan.TicksPerSecond * TransientWindowInSeconds);
                            }

                            
                            // Advance J in case the else condition is entered on next iteration
                            for (j = i; j < enteringStateTimes.Count && !enteringStateTimes[j].Item1; j++)
                            {
                                
                            }
                        }

                        // Both ends are clamped to the last sample time so ranges never extend
                        // past the data.
                        transientRanges.Add(Tuple.Create(true, clampedStart.Min(lastTime), clampedEnd.Min(lastTime)));
                        // Each State of Entering a Range kills the end of the last one.
                        firstTime = clampedEnd;
                    }
                    else
                    {
                        // All the non-entering ranges are Non-Transient until we see the start of an entering range
                        var clampedStart = firstTime;
                        var clampedEnd = lastTime;

                        // Was already pointing to a starter-state (Pop the Transient State off the top of the stack)
                        for (; i < enteringStateTimes.Count && !enteringStateTimes[i].Item1; i++) { }

                        if (i < enteringStateTimes.Count)
                        {
                            clampedEnd = enteringStateTimes[i].Item2;
                        }
                        // Add the remaining non-transient states
                        transientRanges.Add(Tuple.Create(false, clampedStart.Min(lastTime), clampedEnd.Min(lastTime)));
                    }
                }
            }

            Log.AtDebug("Found transients: " + transientRanges.Count);
            return transientRanges;
        }


        /// <summary>
        /// Reports whether any window starting in [startTime, endTime) is transient, along with the
        /// lowest min and highest max across those windows; with none in range the outputs keep
        /// their sentinel values.
        /// </summary>
        public bool IsTransient(IList<NormevexValue> values, DateTime startTime, DateTime endTime, float limitOverride, out NormevexValue minValueInWindow, out NormevexValue maxValueInWindow)
        {
            var ret = false;
            // Sentinels: the first window in range always replaces both.
            minValueInWindow = new NormevexValue(DateTime.MaxValue, double.MaxValue, (uint)DataStatus.Valid);
            maxValueInWindow = new NormevexValue(DateTime.MinValue, double.MinValue, (uint)DataStatus.Valid);
            // Build one list comprised of all state changes to states
            var stateChanges = CreateEnteringStates(values.Where(v => v.IsNotNull() && v.IsValid()).ToList(), limitOverride);

            // For each range, if the range falls within the time range specified does it contain a state change?
            for (var i = 0; i < stateChanges.Count; i++)
            {
                // Check the time range (item2)
                bool state = stateChanges[i].Item1;
                DateTime st = stateChanges[i].Item2;
                NormevexValue windowMin = stateChanges[i].Item3;
                NormevexValue windowMax = stateChanges[i].Item4;
                if (st >= startTime && st < endTime)
                {
                    ret |= state;
                    if (windowMin.DataValue < minValueInWindow.DataValue)
                    {
                        minValueInWindow = windowMin;
                    }
                    if (windowMax.DataValue > maxValueInWindow.DataValue)
                    {
                        maxValueInWindow = windowMax;
                    }
                }
            }

            return ret;
        }
    }
}
