/*
 * Keeps running sums of values and of their squares, plus a count, so the mean and sample standard
 * deviation come out without storing samples; + merges two accumulators.
 */
using System;

namespace Normevex.Core.Adaptive
{
    public class SampleStatistics
    {
        private double currentSumX;
        private double currentSumSquareX;
        private int currentSumSampleCount;

        public SampleStatistics()
        {
            Reset();
        }

        public void Reset()
        {
            currentSumX = 0;
            currentSumSquareX = 0;
            currentSumSampleCount = 0;
        }

        /// <summary>
        /// Adds right's totals into left and returns that same left object, so left itself is
        /// changed.
        /// </summary>
        public static SampleStatistics operator +(SampleStatistics left, SampleStatistics right)
        {
            left.currentSumSampleCount += right.currentSumSampleCount;
            left.currentSumSquareX += right.currentSumSquareX;
            left.currentSumX += right.currentSumX;

            return left;
        }

        public void AddSample(double value)
        {
            currentSumX += value;
            currentSumSquareX += value * value;
            currentSumSampleCount++;
        }

        // http://stackoverflow.com/questions/895929/how-do-i-determine-the-standard-deviation-stddev-of-a-set-of-values
        public double CalculateStandardDeviation()
        {
            double standardDeviation = 0;
            // With fewer than three samples the result stays 0; otherwise it is the sample
            // variance from the sums, for 1, 2, 3: 14/2 - 36/(2*3) = 1, root 1.
            if (currentSumSampleCount > 2)
            {
                standardDeviation = Math.Sqrt(
                    currentSumSquareX / (currentSumSampleCount - 1) - currentSumX * currentSumX /
                    ((double)(currentSumSampleCount - 1) * currentSumSampleCount));
            }

            return standardDeviation;
        }

        public double CalculateMean()
        {
            // With no samples this is 0/0 in double, giving NaN.
            return currentSumX / currentSumSampleCount;
        }

        public int GetCurrentSumSampleCount()
        {
            return currentSumSampleCount;
        }

    }
}
