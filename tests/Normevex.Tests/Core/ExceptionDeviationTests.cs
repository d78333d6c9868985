using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Exception deviation rules: a status change, a gap longer than the max span, the narrower
    /// band outside steady state and a phase wrap (the band itself: ExceptionDeviationServiceTests).
    /// </summary>
    public class ExceptionDeviationTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private const uint Valid = (uint)DataStatus.Valid;

        private static List<NormevexValue> Filter(RackExceptionDeviationSetting setting, bool steady, params double[] values)
        {
            var kept = new List<NormevexValue>();
            for (var i = 0; i < values.Length; i++)
            {
                setting.EvaluateExceptionData(steady, kept, new NormevexValue(Start.AddSeconds(i), values[i], Valid));
            }
            return kept;
        }

        [Fact]
        public void StatusChangeGapAverageTransientBandAndPhaseWrapRules()
        {
            // A change of status is kept even inside the band.
            var setting = new RackExceptionDeviationSetting(1f);
            var kept = new List<NormevexValue>();
            setting.EvaluateExceptionData(true, kept, new NormevexValue(Start, 5.0, Valid));
            setting.EvaluateExceptionData(true, kept, new NormevexValue(Start.AddSeconds(1), 5.0, (uint)DataStatus.Inactive));
            Assert.Equal(2, kept.Count);

            // After a gap longer than the max span the kept value is the mean of the values since
            // the last kept one, with no held point before it.
            setting = new RackExceptionDeviationSetting(1f) { ExceptionMaxTimeSpanInSeconds = TimeSpan.FromSeconds(3) };
            kept = Filter(setting, true, 10.0, 10.1, 10.2, 10.3, 10.4);
            Assert.Equal(new[] { 10.0, 10.25 }, kept.Select(v => Math.Round(v.DataValue, 3)));

            // Outside steady state the band is a quarter of the configured one.
            Assert.Equal(new[] { 10.0 }, Filter(new RackExceptionDeviationSetting(1f), true, 10.0, 10.3).Select(v => v.DataValue));
            Assert.Equal(new[] { 10.0, 10.3 }, Filter(new RackExceptionDeviationSetting(1f), false, 10.0, 10.3).Select(v => v.DataValue));

            // A phase jump over 180 degrees adds a point 360 degrees off at the same time.
            setting = new RackExceptionDeviationSetting(1f) { MeasurementTypeId = MeasurementType.PhaseTypeId };
            kept = Filter(setting, true, 350.0, 10.0);
            Assert.Equal(new[] { 350.0, 370.0, 10.0 }, kept.Select(v => v.DataValue));
        }
    }
}
