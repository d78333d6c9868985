using System;
using System.Linq;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Adaptive
{
    /// <summary>
    /// Adapts a measurement's exception deviation: each recalculation period the deviation is
    /// scaled by the ratio of the samples kept per minute to the target rate, so a measurement
    /// that passes too much data gets a wider band. It never falls below the configured value.
    /// </summary>
    public class ExceptionDeviationTracker
    {
        private readonly float initialExceptionDeviation;
        private readonly TimeSpan recalculationPeriod;
        private readonly int targetSamplesPerMinute;
        private DateTime? periodStart;
        private int samplesKept;

        public ExceptionDeviationTracker(Guid measurementId, float initialExceptionDeviation, float currentExceptionDeviation,
            int recalculationRateInMinutes, int targetSamplesPerMinute)
        {
            MeasurementId = measurementId;
            this.initialExceptionDeviation = initialExceptionDeviation;
            CurrentExceptionDeviation = currentExceptionDeviation;
            recalculationPeriod = TimeSpan.FromMinutes(recalculationRateInMinutes);
            this.targetSamplesPerMinute = targetSamplesPerMinute;
        }

        public Guid MeasurementId { get; private set; }

        public float CurrentExceptionDeviation { get; private set; }

        /// <summary>
        /// Counts the samples that passed the filter. Data taken during a transient is not
        /// counted, since more data is wanted then.
        /// </summary>
        public void ProcessData(IFastTrend dataIn, IFastTrend dataOut, bool isTransient)
        {
            if (dataIn == null || dataIn.Count == 0)
            {
                return;
            }

            var lastTime = dataIn.GetLast().TimeValue;
            if (!periodStart.HasValue)
            {
                periodStart = dataIn.GetFirst().TimeValue;
            }

            if (!isTransient && dataOut != null)
            {
                samplesKept += dataOut.GetAll().Count(v => v.IsPhysicalValue);
            }

            var elapsed = lastTime - periodStart.Value;
            if (elapsed >= recalculationPeriod && elapsed.TotalMinutes > 0 && targetSamplesPerMinute > 0)
            {
                var samplesPerMinute = samplesKept / elapsed.TotalMinutes;
                CurrentExceptionDeviation = Math.Max(initialExceptionDeviation,
                    (float)(CurrentExceptionDeviation * samplesPerMinute / targetSamplesPerMinute));
                periodStart = lastTime;
                samplesKept = 0;
            }
        }
    }
}
