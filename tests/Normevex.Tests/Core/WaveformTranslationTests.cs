using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.DataRecords;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Waveform translation: waveforms served as a marker-delimited value series are rebuilt into
    /// the same waveforms, with the end timestamp one sample interval past the last sample.
    /// </summary>
    public class WaveformTranslationTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void WaveformsServedAsValuesAreRebuiltWithTheirSamplesAndTimes()
        {
            var id = Guid.NewGuid();
            var first = new WaveformData
            {
                Id = id, DataRate = 1000f, WaveformType = 1, Status = 1,
                TimeStamps = new List<long> { FastTrendData.ToFirmwareTime(Start) },
                WaveformSamples = new List<float> { 0.5f, -1f, 2f, 0.25f },
                WaveformSize = 4,
            };
            var second = new WaveformData
            {
                Id = id, DataRate = 1000f, WaveformType = 1, Status = 1,
                TimeStamps = new List<long> { FastTrendData.ToFirmwareTime(Start.AddSeconds(10)) },
                WaveformSamples = new List<float> { 3f, 4f },
                WaveformSize = 2,
            };
            var helper = new DataTranslationHelper();

            var values = helper.WaveformToNormevexValuesRange(new List<WaveformData> { first, second });
            var rebuilt = helper.NormevexValuesToWaveforms(id, 1000f, false, values);

            Assert.Equal(2, rebuilt.Count);
            Assert.Equal(first.WaveformSamples, rebuilt[0].WaveformSamples);
            Assert.Equal(second.WaveformSamples, rebuilt[1].WaveformSamples);
            Assert.Equal(new[] { Start, Start.AddMilliseconds(4) }, rebuilt[0].TimeStamps.Select(FastTrendData.FromFirmwareTime));
            Assert.Equal(new[] { Start.AddSeconds(10), Start.AddSeconds(10).AddMilliseconds(2) }, rebuilt[1].TimeStamps.Select(FastTrendData.FromFirmwareTime));
            Assert.Equal(new uint[] { 4, 2 }, rebuilt.Select(w => w.WaveformSize));
            Assert.All(rebuilt, w => Assert.False(w.IsSynchronous));
        }
    }
}
