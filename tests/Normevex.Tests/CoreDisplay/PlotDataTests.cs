using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Moq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;
using Setpoint.Core.Client.Helpers;
using Setpoint.Core.Repository;
using Setpoint.Core.Service;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Plot data: a trace's converters, as the data converter reference hands them out for its
    /// chart type, turn the series a plot receives into the samples it draws.
    /// </summary>
    public class PlotDataTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-plotdata-" + Guid.NewGuid().ToString("N"));

        private readonly Trace trace = new Trace { NameId = "Trace", Relationships = new List<Relationship>() };

        private delegate object ValueLookup(in Guid<IAsset> assetId, string name, DateTime timestamp, object uom, bool getRaw, IBufferedDataRetrieval dataSource);

        public void Dispose()
        {
            All.AllStores = null;
            Container.Provider = null;
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static T Converter<T>(Guid<IDataConverter> chartType)
        {
            return new DataConverterReference().GetDataConverters(chartType).OfType<T>().Single();
        }

        /// <summary>
        /// A series the trace is related to, one point a second from Start plus firstSecond.
        /// </summary>
        private TimeSeriesData Series(Guid typeId, TimeSources source, double firstSecond, params double[] values)
        {
            var relationship = new Relationship { ChildId = Guid.NewGuid(), ParentId = trace.Id, TypeId = typeId, Order = (int)source };
            trace.Relationships.Add(relationship);
            var series = new TimeSeriesData(relationship, new Range<DateTime>(Start, Start.AddMinutes(1)), Start.AddSeconds(firstSecond)) { ClearData = true };
            for (var i = 0; i < values.Length; i++)
            {
                series.Points.Add(new NormevexValue(Start.AddSeconds(firstSecond + i), values[i], (uint)DataStatus.Valid));
            }
            return series;
        }

        /// <summary>
        /// The asset attributes the converters read through the plots' attribute provider.
        /// </summary>
        private static void Attributes(IDictionary<string, object> values)
        {
            var provider = new Mock<IAttributeProvider>();
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, It.IsAny<string>(), It.IsAny<DateTime>(), It.IsAny<object>(), It.IsAny<bool>(), It.IsAny<IBufferedDataRetrieval>()))
                .Returns(new ValueLookup((in Guid<IAsset> id, string name, DateTime t, object u, bool r, IBufferedDataRetrieval d) => values.TryGetValue(name, out var value) ? value : null));
            Container.Provider = provider.Object;
        }

        #region Spectrum

        /// <summary>
        /// The spectrum chain's FFT: its Convert reads the trace's WPF brush, which does not load
        /// under Mono, so the transform is run through its other entry (the same computation
        /// without the trace colours).
        /// </summary>
        private static IList<DataSample> Spectrum(SubUnits subUnits, Guid<Unit> xUnit, double hertz, int count, float rate, int lines = 400, WindowingType window = WindowingType.None)
        {
            var sine = new WaveformData
            {
                Id = Guid.NewGuid(), DataRate = rate, TimeStamps = new List<long> { 0 },
                WaveformSamples = Enumerable.Range(0, count).Select(i => (float)(2 * Math.Sin(2 * Math.PI * hertz * i / rate))).ToList()
            };
            IFastFourier fft = Converter<FastFourierTransformConverter>(DataConverterReference.SpectrumType);
            return fft.Process(new List<WaveformData> { sine }, new List<Tuple<float, OrientationDirection>>(), lines, window, subUnits, xUnit);
        }

        [Fact]
        public void SpectrumOfASinePeaksAtItsFrequencyWithItsAmplitude()
        {
            // 1024 samples a second for a second: 400 lines 1 Hz apart.
            var lines = Spectrum(SubUnits.Peak, Unit.HertzId, 100, 1024, 1024);

            Assert.Equal(Enumerable.Range(0, 401).Select(i => (double)i), lines.Select(l => l.Frequency));
            var peak = lines.OrderByDescending(l => l.Double).First();
            Assert.Equal(100, peak.Frequency);
            Assert.Equal(2, peak.Double, 3);
            Assert.All(lines.Where(l => l != peak), l => Assert.True(l.Double < 0.001));
        }

        [Fact]
        public void SpectrumLinesFollowTheSubUnitTheAxisUnitAndTheLargestPowerOfTwoSamples()
        {
            Assert.Equal(4, Spectrum(SubUnits.PeakToPeak, Unit.HertzId, 100, 1024, 1024).Max(l => l.Double), 3);
            Assert.Equal(2 * 0.707, Spectrum(SubUnits.RMS, Unit.HertzId, 100, 1024, 1024).Max(l => l.Double), 3);

            // On a CPM axis the lines are 60 CPM apart.
            var cpm = Spectrum(SubUnits.Peak, Unit.CPMId, 100, 1024, 1024);
            Assert.Equal(6000, cpm.OrderByDescending(l => l.Double).First().Frequency);

            // 1000 samples: the first 512 are transformed, 200 lines 1000 / 512 Hz apart.
            var short512 = Spectrum(SubUnits.Peak, Unit.HertzId, 125, 1000, 1000);
            Assert.Equal(201, short512.Count);
            Assert.Equal(1000 / 512.0, short512[1].Frequency, 9);
            Assert.Equal(125, short512.OrderByDescending(l => l.Double).First().Frequency, 9);
            Assert.Equal(2, short512.Max(l => l.Double), 3);

            Assert.Empty(Converter<FastFourierTransformConverter>(DataConverterReference.SpectrumType).Process(new List<WaveformData>(), null, 400, WindowingType.None, SubUnits.Peak, Unit.HertzId));
        }

        [Fact]
        public void TwoProbesGiveAFullSpectrumWithTheOrbitsWhirlAtItsAmplitude()
        {
            // Probes at 0 and 90 degrees read 2 cos and 2 sin of 100 Hz: a forward circle of
            // radius 2, one line at +100 Hz and nothing at -100 Hz.
            WaveformData Probe(Func<double, double> wave) => new WaveformData
            {
                Id = Guid.NewGuid(), DataRate = 1024, TimeStamps = new List<long> { 0 },
                WaveformSamples = Enumerable.Range(0, 1024).Select(i => (float)(2 * wave(2 * Math.PI * 100 * i / 1024))).ToList()
            };
            IFastFourier fft = Converter<FastFourierTransformConverter>(DataConverterReference.SpectrumType);
            var info = new List<Tuple<float, OrientationDirection>> { Tuple.Create(0f, OrientationDirection.Clockwise), Tuple.Create(90f, OrientationDirection.Clockwise) };

            var lines = fft.Process(new List<WaveformData> { Probe(Math.Cos), Probe(Math.Sin) }, info, 400, WindowingType.None, SubUnits.Peak, Unit.HertzId);

            Assert.Equal(-400, lines.Min(l => l.Frequency));
            var peak = lines.OrderByDescending(l => l.Double).First();
            Assert.Equal((100, 2), (peak.Frequency, Math.Round(peak.Double, 3)));
            Assert.True(lines.Single(l => l.Frequency == -100).Double < 0.001);
        }

        [Fact]
        public void SpectrumTakesTheLineCountAndWindowItIsAskedFor()
        {
            // 200 of the 400 possible lines, 2 Hz apart; the Hanning window spreads the line at
            // 100 Hz into its neighbours at half its height.
            var lines = Spectrum(SubUnits.Peak, Unit.HertzId, 100, 1024, 1024, 200, WindowingType.Hanning);

            Assert.Equal(201, lines.Count);
            Assert.Equal(new[] { 1.0, 2, 1 }, lines.Where(l => l.Frequency >= 98 && l.Frequency <= 102).Select(l => Math.Round(l.Double, 1)));
        }

        [Fact]
        public void HanningWindowRisesFromZeroAtTheEndsToOneInTheMiddle()
        {
            var fft = Converter<FastFourierTransformConverter>(DataConverterReference.SpectrumType);

            var hanning = fft.GetGenericWindow(WindowingType.Hanning, 5);
            Assert.Equal(new[] { 0, 0.5, 1, 0.5, 0 }, hanning.Select(w => Math.Round(w, 6)));
            Assert.Equal(new[] { 1f, 1, 1, 1, 1 }, fft.GetGenericWindow(WindowingType.None, 5));
        }

        [Fact]
        public void BlackmanHarrisWindowIsSmallButPositiveAtTheEndsAndOneInTheMiddle()
        {
            var window = Converter<FastFourierTransformConverter>(DataConverterReference.SpectrumType).GetGenericWindow(WindowingType.BlackmanHarris, 5);

            // .42659 - .49656 + .076849 at the ends, .42659 - .076849 between, and the sum of all three in
            // the middle.
            Assert.Equal(new[] { 0.00688, 0.34974, 1, 0.34974, 0.00688 }, window.Select(w => Math.Round(w, 5)));
        }

        [Fact]
        public void FullSpectrumCorrectsTheWaveformOfProbesNotAtRightAnglesOnly()
        {
            // The waveform of the probe at 60 degrees is turned to lie at right angles to the one
            // at 0: (2 - 1 * cos 60) / sin 60. A pair at right angles is left as it is.
            double Corrected(double followingAngle)
            {
                var pair = ProbePair.FromProbes(new Probe { Angle = 0, Direction = OrientationDirection.Clockwise }, new Probe { Angle = followingAngle, Direction = OrientationDirection.Clockwise });
                var following = new List<DataSample> { new DataSample(Start, 2) };
                typeof(FastFourierTransformConverter).GetMethod("AdjustWaveformValues", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Converter<FastFourierTransformConverter>(DataConverterReference.SpectrumType), new object[] { pair, following, new List<DataSample> { new DataSample(Start, 1) } });
                return following[0].Double;
            }

            Assert.Equal(1.5 / Math.Sin(Math.PI / 3), Corrected(60), 9);
            Assert.Equal(2, Corrected(90));
        }

        [Fact]
        public void SpectrumAxisAcrossZeroWithAVeryLargeEndIsCentredOnZeroAndCoversIt()
        {
            // A spectrum from -1 to 1e12: the axis is symmetric about zero and reaches the end.
            var scaling = Task.Run(() => AutoScale.Scale(new Interval(-1, 1e12), 5, PlotTypes.Spectrum));

            Assert.True(scaling.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal((-1e12, 1e12), (scaling.Result.Start, scaling.Result.End));
        }

        #endregion

        #region Trend

        [Fact]
        public void TrendSamplesAreTheValuesAtTheirTimesEachWithTheSpeedAtItsTime()
        {
            var values = Series(DataReference.HasValue, TimeSources.None, 0, 1.5, 2.5, 4.0).Points;
            // A value repeated at the same time is dropped.
            values.Insert(1, new NormevexValue(Start, 9, (uint)DataStatus.Valid));
            var speeds = Series(DataReference.HasSpeed, TimeSources.None, 0, 1000, 1200, 1400).Points;

            var samples = TrendAdderConverter.GetDataSamples(speeds, values);

            Assert.Equal(new[] { 1.5, 2.5, 4.0 }, samples.Select(s => s.Double));
            Assert.Equal(new[] { 0.0, 1, 2 }, samples.Select(s => (s.DateTime - Start).TotalSeconds));
            Assert.Equal(new[] { 1000.0, 1200, 1400 }, samples.Select(s => s.Speed));
        }

        [Fact]
        public void ATrailRangeStartsWhereAClearingUpdateAsksAndAnAppendingUpdateKeepsThatStart()
        {
            // The operating point trail sets its range as the trend adder does, with no step
            // ahead of it that sets the trace's clear flag.
            var converter = Converter<CompressorCursorTrailConverter>(DataConverterReference.OperatingPointCurveType);
            var x = Series(DataReference.HasManyNonTransientValuesA, TimeSources.None, 0, 1.5);
            var y = Series(DataReference.HasManyNonTransientValuesB, TimeSources.None, 0, 2.5);
            DateTime[] Update(bool clear, int firstMinute)
            {
                foreach (var series in new[] { x, y })
                {
                    series.ClearData = clear;
                    series.RequestedTimeRange = new Range<DateTime>(Start.AddMinutes(firstMinute), Start.AddMinutes(firstMinute + 1));
                }

                converter.Convert(new List<TimeSeriesData> { x, y }, trace, new Container(), null);
                return new[] { trace.TimeSeriesRange.Start, trace.TimeSeriesRange.End };
            }

            Assert.Equal(new[] { Start, Start.AddMinutes(1) }, Update(true, 0));
            Assert.Equal(new[] { Start, Start.AddMinutes(2) }, Update(false, 1));
            Assert.Equal(new[] { Start.AddMinutes(5), Start.AddMinutes(6) }, Update(true, 5));
        }

        [Fact]
        public void APhaseTrendWithoutNewSamplesKeepsItsOneCurve()
        {
            var phase = Series(DataReference.HasManyPhase, TimeSources.None, 0, 350, 10, 30);
            var converter = Converter<PhaseTrendConverter>(DataConverterReference.TraceType);
            trace.NextSamples = phase.Points.Select(p => new DataSample(p.TimeValue, p.DataValue) { Status = (uint)DataStatus.Valid }).ToList();
            converter.Convert(new List<TimeSeriesData> { phase }, trace, new Container(), null);
            trace.UpdateUI();
            Assert.Equal(new[] { 350.0, 370, 390 }, trace.DataSamples.Select(s => s.Double));

            // A batch that stages no samples leaves the shown curve as it is.
            converter.Convert(new List<TimeSeriesData> { phase }, trace, new Container(), null);
            trace.UpdateUI();
            Assert.Equal(new[] { 350.0, 370, 390 }, trace.DataSamples.Select(s => s.Double));
        }

        #endregion

        #region Shaft centreline

        /// <summary>
        /// The plot's settings for the two probes ("one" reads the A values, "two" the B values).
        /// </summary>
        private static IObjectIndexer Probes(float angleOne, float angleTwo)
        {
            var config = new Mock<IObjectIndexer>();
            config.Setup(c => c["PlotComponents[NameId->one].Orientation"]).Returns(angleOne);
            config.Setup(c => c["PlotComponents[NameId->two].Orientation"]).Returns(angleTwo);
            config.Setup(c => c[It.Is<string>(k => k.EndsWith(".Direction"))]).Returns(OrientationDirection.Clockwise);
            return config.Object;
        }

        private List<DataSample> ShaftCenterline(IObjectIndexer probes, double[] a, double[] b, double bStart = 0.5)
        {
            // The B probe reads bStart seconds (half a second unless given) after the A probe: each
            // reading is paired with the other probe's value interpolated at its time.
            var data = new List<TimeSeriesData> { Series(DataReference.HasManyValuesA, TimeSources.None, 0, a), Series(DataReference.HasManyValuesB, TimeSources.None, bStart, b) };
            Converter<ShaftCenterlineConverter>(DataConverterReference.ShaftCenterlineType).Convert(data, trace, new Container(), probes);
            return trace.NextSamples;
        }

        [Fact]
        public void ShaftCenterlineIsTheGapChangeOfBothProbesFromTheFirstPosition()
        {
            // Probe A at 0 degrees, B at 90: the shaft moves 1 a second towards A and 0.5 towards B.
            var samples = ShaftCenterline(Probes(0, 90), new[] { 5.0, 6, 7, 8 }, new[] { 10.25, 10.75, 11.25, 11.75 });

            Assert.Equal(new[] { 0.5, 1, 1.5, 2, 2.5, 3 }, samples.Select(s => (s.DateTime - Start).TotalSeconds));
            Assert.Equal(new[] { 0.0, 0.5, 1, 1.5, 2, 2.5 }, samples.Select(s => Math.Round(s.Y, 4)));
            Assert.Equal(new[] { 0.0, 0.25, 0.5, 0.75, 1, 1.25 }, samples.Select(s => Math.Round(s.Double, 4)));
            Assert.Equal("", trace.TraceError);
        }

        [Fact]
        public void ShaftCenterlineTurnsToTheFirstProbesAngleAndReportsNonOrthogonalProbes()
        {
            // Probes at 45 and 135 degrees: a move of 1.5 towards A alone lies at 45 degrees.
            var turned = ShaftCenterline(Probes(45, 135), new[] { 5.0, 6, 7 }, new[] { 10.0, 10, 10 }).Last();
            Assert.Equal(1.5 * Math.Sin(Math.PI / 4), turned.Double, 4);
            Assert.Equal(1.5 * Math.Cos(Math.PI / 4), turned.Y, 4);
            Assert.Equal("", trace.TraceError);

            ShaftCenterline(Probes(0, 60), new[] { 5.0, 6 }, new[] { 10.0, 10 });
            Assert.Contains(Strings.NotOrthogonalProbePlacements, trace.TraceError);
        }

        [Fact]
        public void ShaftCenterlineOfProbesReadTogetherHasOneSampleForEachTime()
        {
            var samples = ShaftCenterline(Probes(0, 90), new[] { 5.0, 6, 7 }, new[] { 10.0, 10.5, 11 }, 0);

            Assert.Equal(new[] { 0.0, 1, 2 }, samples.Select(s => (s.DateTime - Start).TotalSeconds));
            Assert.Equal(new[] { 0.0, 1, 2 }, samples.Select(s => Math.Round(s.Y, 4)));
        }

        #endregion

        #region Compensation

        /// <summary>
        /// A reference active for time source A: its waveforms are taken off the B waveforms.
        /// </summary>
        private static ReferenceData ActiveReference()
        {
            return new ReferenceData { Id = Guid.NewGuid(), Name = "Slow roll", Flags = (int)TimeSources.A };
        }

        private Store ReferenceStore(params ReferenceData[] references)
        {
            Directory.CreateDirectory(folder);
            var events = new RepositoryServiceEvents();
            var store = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, Stores.ReferenceData, folder, new List<Record> { new ReferenceData() });
            store.Start();
            All.AllStores = new Dictionary<Stores, IStore> { [Stores.ReferenceData] = store };
            store.AddMany(references.ToList());
            return store;
        }

        private List<DataSample> Compensate(double[] reference, double[] user)
        {
            var data = new List<TimeSeriesData> { Series(DataReference.HasTimebaseWaveform, TimeSources.A, 0, reference), Series(DataReference.HasTimebaseWaveform, TimeSources.B, 600, user) };
            Converter<CompensationConverter>(DataConverterReference.WaveformCompType).Convert(data, trace, new Container(), null);
            return trace.NextSamples;
        }

        [Fact]
        public void CompensatedWaveformIsTheUserWaveformLessTheReferenceSampleBySample()
        {
            ReferenceStore(ActiveReference());

            var samples = Compensate(new[] { 1.0, 2, 4, 8 }, new[] { 11.0, 12, 14, 18, 21, 22, 24, 28 });

            // A user waveform twice the reference's length is compensated a reference length at a time.
            Assert.Equal(new[] { 10.0, 10, 10, 10, 20, 20, 20, 20 }, samples.Select(s => s.Double));
            Assert.Equal(new[] { 600.0, 607 }, new[] { samples.First(), samples.Last() }.Select(s => (s.DateTime - Start).TotalSeconds));
            Assert.Equal("", trace.TraceError);
        }

        [Fact]
        public void WithoutAWholeNumberOfReferenceLengthsOrAnActiveReferenceNothingIsCompensated()
        {
            var store = ReferenceStore(new ReferenceData { Id = Guid.NewGuid(), Name = "Run-up", Flags = (int)TimeSources.SlowRoll });
            Assert.Null(Compensate(new[] { 1.0, 2 }, new[] { 11.0, 12 }));
            Assert.Contains(Strings.NoCompensation + " Trace", trace.TraceError);

            store.AddMany(new List<ReferenceData> { ActiveReference() });
            trace.Relationships.Clear();
            Assert.Null(Compensate(new[] { 1.0, 2, 4, 8 }, new[] { 11.0, 12, 14, 18, 21, 22 }));
            Assert.Contains(Strings.UnequalWaveformLength, trace.TraceError);
        }

        [Fact]
        public void CursorBandCompensationRepeatsTheReferenceOverEveryRevolutionOfTheUser()
        {
            List<DataSample> Revolutions(params double[] values)
            {
                var samples = values.Select((v, i) => new DataSample(Start.AddMilliseconds(i), v)).ToList();
                samples[0].IsPhaseTrigger = true;
                return samples;
            }

            var user = Revolutions(11, 12, 14, 21, 22, 24, 31, 32, 34);
            CompensationConverter.Compensate(Revolutions(1, 2, 4), user);

            Assert.Equal(new[] { 10.0, 10, 10, 20, 20, 20, 30, 30, 30 }, user.Select(s => s.Double));
        }

        [Fact]
        public void InterleavedWaveformsAreTheMarkedRunsWithoutNullSamples()
        {
            DataSample Sample(int second, bool start = false, bool end = false)
            {
                return new DataSample(Start.AddSeconds(second), second) { IsWaveformStart = start, IsWaveformEnd = end };
            }

            // The second run has no end marker: it takes the rest of the stream.
            var stream = new List<DataSample> { Sample(0, start: true), Sample(1), null, Sample(2), Sample(3, end: true), Sample(4, start: true), Sample(5) };
            var waveforms = DataConverterHelpers.ParseMultipleWaveforms(stream);

            Assert.Equal(new[] { new[] { 1.0, 2 }, new[] { 5.0 } }, waveforms.Select(w => w.Select(s => s.Double).ToArray()));
        }

        #endregion

        #region Recip

        /// <summary>
        /// One waveform sample a degree (400 of them, value = sample index) on a throw with its
        /// piston at 30 degrees, 0.2 m stroke and 0.5 m rod, through the recip time chain's x axis.
        /// </summary>
        private List<DataSample> Recip(Guid<ScaleType> xScale)
        {
            Attributes(new Dictionary<string, object> { ["Stroke"] = 0.2f, ["ConnectingRodLength"] = 0.5f, ["PistonAngle"] = 30f });
            trace.Relationships.Add(new Relationship { ChildId = Guid.NewGuid(), Name = "Throw", TypeId = DataReference.HasAsset });
            trace.Relationships.Add(new Relationship { ChildId = Guid.NewGuid(), TypeId = DataReference.HasRecipTimebaseWaveform });
            trace.XScaleTypeId = xScale;
            trace.NextSamples = Enumerable.Range(0, 400).Select(i => new DataSample(Start.AddMilliseconds(i), i)).ToList();
            var config = new Mock<IObjectIndexer>();
            config.Setup(c => c.GetObject("Data Rate", It.IsAny<object>())).Returns(360);

            Converter<RecipXAxisConverter>(DataConverterReference.RecipTimeType).Convert(new List<TimeSeriesData>(), trace, new Container(), config.Object);
            return trace.NextSamples;
        }

        [Fact]
        public void RecipWaveformIsMappedToOneRevolutionOfCrankAngleFromThePiston()
        {
            var samples = Recip(ScaleType.RecipCrankAngleId);

            // Samples before the piston angle are dropped; the revolution ends 1 degree short of 360.
            Assert.Equal(Enumerable.Range(0, 360).Select(i => (double)i), samples.Select(s => Math.Round(s.TimeOffset, 9)));
            Assert.Equal(Enumerable.Range(30, 360).Select(i => (double)i), samples.Select(s => s.Double));
        }

        [Fact]
        public void OnAVolumeAxisEachCrankAngleGivesThePercentOfTheDisplacedVolume()
        {
            var samples = Recip(Guid<ScaleType>.Empty);

            // Top dead centre 0 %, bottom dead centre 100 %; at 90 degrees 0.2 - sqrt(0.25 - 0.01) + 0.4 of 0.2 m.
            Assert.Equal(0, samples[0].TimeOffset, 4);
            Assert.Equal(55.051, samples[90].TimeOffset, 3);
            Assert.Equal(100, samples[180].TimeOffset, 4);
            Assert.Equal(90, samples[90].Y);
        }

        [Fact]
        public void WithoutAStrokeTheAdiabaticCurveLeavesTheMeasuredSamples()
        {
            Attributes(new Dictionary<string, object> { ["BoreDiameterProperty"] = 0.3f, ["HeadIsentropicExponentProperty"] = 1.3f, ["CrankIsentropicExponentProperty"] = 1.3f });
            trace.Relationships.Add(new Relationship { ChildId = Guid.NewGuid(), Name = "Cylinder", TypeId = DataReference.HasAsset });
            trace.Relationships.Add(new Relationship { ChildId = Guid.NewGuid(), Name = "Throw", TypeId = DataReference.HasAsset });
            var measured = new[] { 5.0, 50, 95 }.Select((volume, i) => new DataSample(Start.AddMilliseconds(i), 10 - i) { TimeOffset = volume }).ToList();
            trace.NextSamples = measured;

            Converter<AdiabaticCurveConverter>(DataConverterReference.RecipAdiabaticType).Convert(new List<TimeSeriesData>(), trace, new Container(), null);

            Assert.Same(measured, trace.NextSamples);
        }

        #endregion

        #region Waveforms

        [Fact]
        public void ASynchronousWaveformRunEndsBeforeTheRevolutionThatBreaksIt()
        {
            // Two revolutions of 100 ms, then one of 200 ms that is not continuous with them.
            var samples = new List<NormevexValue>();
            foreach (var ms in new[] { 0, 25, 50, 75, 100, 125, 150, 175, 200, 250, 300, 350, 400 })
            {
                samples.Add(new NormevexValue(Start.AddMilliseconds(ms), ms, (uint)DataStatus.Valid, ms % 100 == 0 && ms != 300));
            }
            var helper = new WaveformDataHelper(CacheId.Empty, true, 40, new List<CacheId>(), new Dictionary<CacheId, object>(), 1) { ContinuousWaveformSampleDeltaPercentTolerance = 0.1f };

            var run = helper.FindContiguousSampleForward(samples, Start);

            Assert.Equal(new[] { 0.0, 25, 50, 75, 100, 125, 150, 175 }, run.Select(v => (v.TimeValue - Start).TotalMilliseconds));
        }

        #endregion

        #region Events

        [Fact]
        public void AnEventMarkerJoinsATraceThatAlreadyHoldsAReferenceMarker()
        {
            trace.DataSamples.Add(new DataSample(Start, 0) { Description = new ReferenceData { Id = Guid.NewGuid(), Name = "Run-up" } });
            var events = Series(DataReference.HasEvent, TimeSources.None, 60, 1);
            events.ClearData = false;
            var alarm = new CmsEventRecordView { Id = Guid.NewGuid() };
            events.Points[0].Description = alarm;

            Converter<EventDataConverter>(DataConverterReference.EventType).Convert(new List<TimeSeriesData> { events }, trace, new Container(), null);

            Assert.Same(alarm, Assert.Single(trace.AddSamples).Description);
        }

        #endregion

        #region Air gap

        [Fact]
        public void AirGapOfEachPoleIsItsSmallestGapOverTheRevolutionsClockwiseFromTheSensor()
        {
            Attributes(new Dictionary<string, object>
            {
                ["Name"] = "Rotor", ["Direction Of Rotation"] = DirectionOfRotation.Clockwise, ["Hydro Pole Count"] = 4, ["Hydro Leading Pole"] = 1,
                ["Hydro Pole Count Direction"] = PoleCountDirectionType.PoleCountIncreasing, ["Orientation"] = 0f, ["Direction"] = OrientationDirection.Clockwise
            });
            trace.Relationships.Add(new Relationship { ChildId = Guid.NewGuid(), TypeId = DataReference.HasAsset });
            // Two revolutions, each opened by a phase trigger, of four poles two samples long.
            var waveform = Series(DataReference.HasTimebaseWaveform, TimeSources.None, 0, double.NaN, 5, 5, 6, 6, 7, 7, 8, 8, double.NaN, 4, 4, 9, 9, 7, 7, 8, 9);
            waveform.Points[0].IsPhaseTrigger = waveform.Points[9].IsPhaseTrigger = true;

            Converter<RotorProfileWaveformConverter>(DataConverterReference.AirGapType).Convert(new List<TimeSeriesData> { waveform }, trace, new Container(), null);

            Assert.Equal(new[] { 0.0, 90, 180, 270 }, trace.NextSamples.Select(s => s.Frequency));
            Assert.Equal(new object[] { 1, 4, 3, 2 }, trace.NextSamples.Select(s => s.Description));
            Assert.Equal(new[] { 4.0, 8, 7, 6 }, trace.NextSamples.Select(s => s.Double));
        }

        [Fact]
        public void AirGapLimitLinesAreTheChannelsDangerAndAlertUnderValues()
        {
            Attributes(new Dictionary<string, object> { ["Danger Under"] = 3.5f, ["Alert Under"] = 4.5f });
            var limit = Converter<AirGapLimitConverter>(DataConverterReference.AirGapType);

            trace.LineStyle = 9;
            limit.Convert(new List<TimeSeriesData>(), trace, new Container(), null);
            Assert.Equal(3.5, Assert.Single(trace.NextSamples).Double);

            trace.LineStyle = 10;
            limit.Convert(new List<TimeSeriesData>(), trace, new Container(), null);
            Assert.Equal(4.5, Assert.Single(trace.NextSamples).Double);
        }

        #endregion

        #region Static curve

        [Fact]
        public void AStaticCurvePairsEachXWithTheYOfTheSameIndex()
        {
            var x = Series(DataReference.HasSingleX, TimeSources.None, 0, 1, 2, 3);
            var y = Series(DataReference.HasSingleY, TimeSources.None, 0, 10, 20, 30);
            x.Points[1] = null;

            Converter<StaticCurveConverter>(DataConverterReference.StaticCurveType).Convert(new List<TimeSeriesData> { x, y }, trace, new Container(), null);

            Assert.Equal(new[] { (1.0, 10.0), (3.0, 30.0) }, trace.NextSamples.Select(s => (s.Double, s.Y)));
        }

        #endregion

        #region Polar

        [Fact]
        public void PolarSpeedMarksFallOnEachBoundaryOfTenRpmThatTheSpeedCrosses()
        {
            // 1239 to 1251 crosses 1240 and 1250; falling from 1250 to 1235 crosses 1240 only, as
            // the 1250 boundary is the sample itself.
            var speeds = new[] { 1239.0, 1251, 1250, 1235 };
            var phases = new[] { 0.0, 240, 240, 0 };
            trace.NextSamples = speeds.Select((speed, i) => new DataSample(Start.AddSeconds(i), 1) { Speed = speed, Y = phases[i], Status = (uint)DataStatus.Valid }).ToList();

            Converter<PolarSpeedReferenceAdder>(DataConverterReference.PolarType).Convert(new List<TimeSeriesData>(), trace, new Container(), null);

            Assert.Equal(new[] { 1239.0, 1240, 1250, 1251, 1250, 1240, 1235 }, trace.NextSamples.Select(s => Math.Round(s.Speed, 4)));
        }

        #endregion
    }
}
