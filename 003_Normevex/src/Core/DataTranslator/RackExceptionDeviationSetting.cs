/*
 * Filters a stream of values so that only significant changes are emitted. EvaluateExceptionData
 * is the per-sample entry point: it zeroes no-data statuses, optionally smooths steady-state input
 * with a running average, and then calls PerformExceptionDeviation. That method emits a sample
 * when its value, status or time gap departs enough from the last emitted one, together with the
 * last held sample before it. For phase measurements it also inserts a wrapped point across jumps
 * above 180 degrees. Several fields persist between calls, so one instance serves one stream fed
 * in time order.
 */
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace Normevex.Core.DataTranslator
{
    using System = global::System;

    public class RackExceptionDeviationSetting : IExceptionDeviation
    {
        /// <summary>
        /// Default rate used to size the running-average window.
        /// </summary>
        public const float FirmwareValuesPerSecond = 12.5f;
        public const double FullCircle = 360;
        public const double DefaultAngle = 180;

        /// <summary>
        /// Samples with these statuses have their value forced to 0 before filtering.
        /// </summary>
        public readonly DataStatus[] FastTrendNoDataStatuses = new DataStatus[] {DataStatus.BelowMinimumAmplitude};
        /// <summary>
        /// Cumulative mean of all samples since the last emitted exception, used when the maximum
        /// time gap is exceeded.
        /// </summary>
        private int valueCount;
        private double valueAvg;

        public RackExceptionDeviationSetting(float exceptionDeviation)
        {
            ExceptionDeviation = exceptionDeviation;

            // The alternate band is a quarter of the main one; for example, 2.0 gives 0.5. Outside
            // steady state the smaller of the two applies.
            AlternateExceptionDeviation = exceptionDeviation / 4;

            // Defaults: a value is emitted at least every hour, and a zero minimum span disables
            // throttling.
            ExceptionMaxTimeSpanInSeconds = new TimeSpan(1, 0, 0);
            ExceptionMinTimeSpanInSeconds = new TimeSpan(0, 0, 0);

            ExceptionValue = null;
            PreviousValue = null;

            IsStepValue = false;

            RunningAverageSeconds = 0;

            ValuesPerSecond = FirmwareValuesPerSecond;
        }

        public TimeSpan ExceptionMinTimeSpanInSeconds { get; set; }
        public TimeSpan ExceptionMaxTimeSpanInSeconds { get; set; }

        public NormevexValue ExceptionValue { get; set; }
        public NormevexValue PreviousValue { get; set; }

        public int RunningAverageSeconds { get; set; }

        public float ExceptionDeviation { get; set; }

        public float AlternateExceptionDeviation { get; set; }

        public bool IsStepValue { get; set; }

        public Guid MeasurementTypeId { get; set; }
        public float ValuesPerSecond { get; set; }

        public void AddValue(NormevexValue value)
        {
            // Incremental mean with the count pre-incremented. For example, an average of 4 over 2
            // samples plus a new 7 gives (8 + 7) / 3 = 5.
            valueAvg = (valueAvg * valueCount + value.DataValue) / ++valueCount;
        }

        /// <summary>
        /// Reset's the running averages.
        /// </summary>
        public void ResetAverage()
        {
            valueCount = 0;
            valueAvg = 0;
        }

        public double GetAverage()
        {
            return valueAvg;
        }

        private int runningAvgCount;
        private double runningAvg;

        private NormevexValue lastValue;

        public double? GetRunningAverage(NormevexValue value)
        {
            if (RunningAverageSeconds <= 0)
            {
                return null;
            }

            // An invalid sample restarts smoothing and produces no average.
            if (!EnumExtensions.HasFlag(value.Status, DataStatus.Valid))
            {
                ResetRunningAverage();
                return null;
            }

            // Window length in samples; for example, 10 seconds * 12.5 = 125.
            var numberOfSamples = System.Convert.ToInt32(System.Math.Ceiling(RunningAverageSeconds * ValuesPerSecond));

            // Once the count reaches the window size it stops growing, so each new sample has
            // weight 1/N. For example, with N = 125, an average of 10 and a new value of 135, the
            // result is (124 * 10 + 135) / 125 = 11.
            runningAvgCount = System.Math.Min((runningAvgCount + 1), numberOfSamples);

            runningAvg = (((runningAvgCount - 1) * runningAvg) + value.DataValue) / runningAvgCount;

            return runningAvg;
        }

        public void ResetRunningAverage()
        {
            runningAvg = 0;
            runningAvgCount = 0;
        }

        public void PerformExceptionDeviation(bool useSteadyStateExceptionDeviation, NormevexValue currentValue,
            out NormevexValue prevValue, out NormevexValue exceptionValue)
        {
            prevValue = null;
            exceptionValue = null;

            if (currentValue.IsNull())
            {
                return;
            }

            var excValue = ExceptionValue;
            var prevVal = PreviousValue;

            // Outside steady state the tighter band is used, so smaller changes are reported.
            var excDev = useSteadyStateExceptionDeviation
                ? ExceptionDeviation
                : System.Math.Min(AlternateExceptionDeviation, ExceptionDeviation);

            var maxTimeTicks = ExceptionMaxTimeSpanInSeconds.Ticks;

            var minTimeTicks = ExceptionMinTimeSpanInSeconds.Ticks;

            // The average is updated before the minimum-time check, so throttled samples still
            // count toward it.
            AddValue(currentValue);

            if (excValue.IsNotNull())
            {
                // Samples within the minimum span of the last exception are dropped entirely, and
                // PreviousValue is not updated either.
                if (System.Math.Abs(currentValue.TimeValue.Ticks - excValue.TimeValue.Ticks) < minTimeTicks)
                {
                    return;
                }
            }

            // Any one condition triggers emission: no prior exception, a value change beyond the
            // band, a status change against the exception or the held value, or a gap beyond the
            // maximum span.
            if (excValue.IsNull() ||
                System.Math.Abs(excValue.DataValue - currentValue.DataValue) > excDev ||
                excValue.Status != currentValue.Status ||
                (prevVal.IsNotNull() && prevVal.Status != currentValue.Status) ||
                System.Math.Abs(currentValue.TimeValue.Ticks - excValue.TimeValue.Ticks) > maxTimeTicks)
            {
                // The held sample just before the change is returned, so the output can show where
                // the old level ended.
                prevValue = prevVal;

                if (excValue.IsNotNull())
                {
                    var timeDiff = System.Math.Abs(currentValue.TimeValue.Ticks - excValue.TimeValue.Ticks);

                    // After a long gap, the emitted value becomes the mean of all samples since
                    // the last exception, including this one, and the held sample is discarded.
                    if (timeDiff > maxTimeTicks)
                    {
                        // Switch to average
                        currentValue.DataValue = GetAverage();

                        prevValue = null;
                    }
                }

                // Change in value
                exceptionValue = currentValue;

                //Update exception value
                ExceptionValue = currentValue;

                //Clean buffer
                PreviousValue = null;

                // Emission starts a new exception period, so the held value and the cumulative
                // mean are cleared.
                ResetAverage();
            }
            else
            {
                // Non-significant samples are only held as the candidate "previous" value.
                PreviousValue = currentValue;
            }
        }

        public void EvaluateExceptionData(bool inSteadyState, IList<NormevexValue> dataOutPoints, NormevexValue currentValue)
        {
            var currValue = currentValue;

            if (currValue.Status.HasAnyFlag(FastTrendNoDataStatuses))
            {
                currValue.DataValue = 0;
            }

            // Calc Running Average, if necessary
            if (inSteadyState && RunningAverageSeconds > 0)
            {
                var avg = GetRunningAverage(currValue);
                if (avg.IsNotNull())
                {
                    currValue.DataValue = System.Convert.ToDouble(avg);
                }
            }
            else
            {
                ResetRunningAverage();
            }

            NormevexValue valSample, valException;

            PerformExceptionDeviation(inSteadyState, currValue, out valSample, out valException);

            // The held sample is added before the exception, keeping dataOutPoints in time order.
            if (valSample.IsNotNull())
            {
                dataOutPoints.Add(valSample);
            }

            // Phase wrap handling. For example, with a last value of 350 and a new exception of
            // 10, the difference of 340 exceeds 180. Because last > new, 10 + 360 = 370 is
            // inserted at the exception's time with the last status, before 10 itself. With a last
            // value of 10 and a new exception of 350, the inserted point is 350 − 360 = −10.
            if (lastValue.IsNotNull()
                && MeasurementType.PhaseTypeId == MeasurementTypeId
                && valException.IsNotNull()
                && (System.Math.Abs(lastValue.DataValue - valException.DataValue) > DefaultAngle))
            {
                var additionalValue = (valException.DataValue + FullCircle);

                if (lastValue.DataValue < valException.DataValue)
                {
                    additionalValue = (valException.DataValue - FullCircle);
                }

                // The wrap point is skipped when the last output point already has the same time,
                // value and status.
                if (dataOutPoints.Count == 0
                    || !(dataOutPoints[dataOutPoints.Count - 1].TimeValue == valException.TimeValue)
                    || !(dataOutPoints[dataOutPoints.Count - 1].DataValue == additionalValue)
                    || !(dataOutPoints[dataOutPoints.Count - 1].Status == lastValue.Status)
                )
                {
                    dataOutPoints.Add(new NormevexValue(valException.TimeValue, additionalValue, lastValue.Status));
                }
            }

            if (valException.IsNotNull())
            {
                dataOutPoints.Add(valException);
            }

            // lastValue follows every input sample, whether or not anything was emitted for it.
            lastValue = currentValue;
        }
    }
}
