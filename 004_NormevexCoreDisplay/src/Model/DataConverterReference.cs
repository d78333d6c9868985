/*
 * Maps each kind of displayed data, keyed by a fixed Guid, to a display name and an ordered list
 * of IDataConverter instances, and hands these out through GetDataConverters and GetOptions. The
 * static constructor first runs SetupConverters to fill the static list fields. It then builds
 * dataConverterMap from those fields plus four lists created inline, and finally assigns a new
 * instance to Trace.DataConverterProvider. All state is static, so every instance reads the same
 * map and the same converter objects. The map is built once, when the type is first used, and is
 * only read afterwards.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model.Meta;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.Model
{
    /// <summary>
    /// Instances hold no fields of their own. Any instance, including the one handed to Trace,
    /// answers from the same static map, so creating more instances changes nothing.
    /// </summary>
    public class DataConverterReference : IDataConverterProvider, IOption
    {
        /// <summary>
        /// These Guids are the keys of dataConverterMap and the values GetOptions reports. Each
        /// must differ from every other. The dictionary initializer adds them one at a time, and a
        /// repeat would throw inside the static constructor, which leaves the whole type unusable.
        /// Changing a value changes the id that callers must pass to GetDataConverters.
        /// </summary>
        public static readonly Guid UserEventType = new Guid("1DDC4D7D-A4D4-45C1-A9CD-C2A86B528A15");
        public static readonly Guid SyncInterestingnessType = new Guid("8D74910D-497D-427D-AA81-3A7092184246");
        public static readonly Guid AsyncInterestingnessType = new Guid("BE5FD5E9-F6A4-4D9B-BB39-2A6B0BD0FCFA");
        public static readonly Guid TimeLineType = new Guid("0FA2623E-33F3-466C-98A1-4C4B7F3F4446");
        public static readonly Guid TraceType = new Guid("7B5A082F-DC16-498A-9EFD-6E9DC4BF0CE9");
        public static readonly Guid DirectVSpeedType = new Guid("AE3E76CC-5353-4AD8-8192-8AC5A01792F3");
        public static readonly Guid BodeType = new Guid("0587940C-C5CD-4BE8-A0B6-FA9710ECD758");
        public static readonly Guid PolarType = new Guid("0701F892-5F4E-48A4-A0AD-8A8E1C62FE6A");
        public static readonly Guid WaveformFilterType = new Guid("49E7E5C9-EC4D-4BE6-B8CA-3B224083E102");
        public static readonly Guid WaveformFilterCompType = new Guid("FCE2A8DC-9CCA-4101-9FCB-6E5D4AA0436F");
        /// <summary>
        /// The display string for this key is the separate literal "OrbitFitlerType" in the static
        /// constructor. Renaming this field leaves the GetOptions output unchanged unless that
        /// literal is edited as well; the same holds for TimeFitlerType.
        /// </summary>
        public static readonly Guid OrbitFitlerType = new Guid("70C27239-A362-4DAD-B5E1-E15E40B540DE");
        public static readonly Guid OrbitFitlerCompType = new Guid("4E194171-42CB-42E4-822B-08C2B1EDE43B");
        public static readonly Guid SingleValueCompensationType = new Guid("217746DD-3F89-4066-8583-93DB6BF38000");
        public static readonly Guid SingleValueFilterType = new Guid("DEE82642-B45C-47EA-934C-96ADD05801BB");
        public static readonly Guid WaveformType = new Guid("B81DDC45-C704-43A2-A7EB-1199317E3058");
        public static readonly Guid OrbitType = new Guid("FAE4DCA5-D86D-421D-BDE1-DE8884F46959");
        public static readonly Guid WaveformCompType = new Guid("F9C863D5-A9B3-44BA-B504-4854B2C46E2B");
        public static readonly Guid OrbitCompType = new Guid("E3A2F6A2-41DB-4F21-94E1-BAE5E8BA2221");
        public static readonly Guid TimeType = new Guid("AF55DBD5-697D-48BC-A79A-D20DD92DE984");
        public static readonly Guid TimeFitlerType = new Guid("C146BA19-0898-4A6C-9AD4-FCDFFFDFA569");
        public static readonly Guid TimeFilterCompFilter = new Guid("A59EEA36-ED68-4D0D-ADC9-83F34D2E506D");
        public static readonly Guid TimeCompFilter = new Guid("F8DB31FE-796B-4B9E-9D87-CE98C3E5C6A9");
        public static readonly Guid EventType = new Guid("A950A146-B465-4353-BF7A-C94BE06D26F1");
        public static readonly Guid ReferenceType = new Guid("F9294986-33A5-4FDD-B5B2-EF502133EEE6");
        public static readonly Guid MultiSpectrumType = new Guid("63FC215E-A26D-41A9-8EDE-BEA6B95746B3");
        public static readonly Guid MultiSpectrumCompType = new Guid("ACB355E9-50AE-4AA4-8511-5E1B9B8FD0E3");
        public static readonly Guid SpectrumType = new Guid("A0D36DF2-5284-41A7-8089-EC65903FE9C3");
        public static readonly Guid SpectrumCompType = new Guid("FC7AB8ED-DCA2-41C5-9297-BB16195EB5FB");
        public static readonly Guid ShaftCenterlineType = new Guid("45709EFA-BB1D-4EAF-96F7-08A4979EB914");
        public static readonly Guid DataTableType = new Guid("CC07316D-C50E-4114-9B8D-7172C37A1E64");
        /// <summary>
        /// Unlike the other keys, this one is written in lowercase hex. Guid parsing ignores case
        /// and Guid equality compares values, so the map lookup behaves the same.
        /// </summary>
        public static readonly Guid AssetMarkerType = new Guid("71a2f8fa-1728-4989-84f6-dccd60b883d4");
        public static readonly Guid RodloadCrankType = new Guid("42C0010D-9DA3-4963-9081-D7555A355A7E");
        public static readonly Guid RecipTimeType = new Guid("DCABAD02-9695-486B-BC7B-DBF6A9CADF9F");
        public static readonly Guid RecipAdiabaticType = new Guid("464D0ACF-CABD-49B2-8B69-E0EFC3802299");
        public static readonly Guid RecipOffsetTimeType = new Guid("554314B5-2C77-4428-92BF-F96DCF22E80D");
        public static readonly Guid RecipFabricatedTimeType = new Guid("2A488412-F889-42CD-941A-7529F77485D3");
        public static readonly Guid RodPositionType = new Guid("B202DBB2-8A07-4E27-9198-E4DD55A58067");
        public static readonly Guid SpectrumIntegratedCompType = new Guid("01B977A0-BEE4-4ACF-9ABB-354F3F935E12");
        public static readonly Guid MultiSpectrumIntegratedCompType = new Guid("3DB77B0A-9B6D-4EB2-9B0D-CC2E5E38C362");
        public static readonly Guid SpectrumIntegratedType = new Guid("7288294B-BA64-4859-93C8-538FCCE9A143");
        public static readonly Guid MultiSpectrumIntegratedType = new Guid("69F88036-E558-4B59-95F4-E0765FC81EBB");
        public static readonly Guid SurgeCurveType = new Guid("66AFFD5E-13F3-441A-A054-724E36E944AE");
        public static readonly Guid StaticCurveType = new Guid("BC236A9A-6273-45D7-9634-2AF9C9816DD5");
        public static readonly Guid IndicatorCurveType = new Guid("1E89D197-EC12-4AD5-8771-D1D2A7834EF4");
        public static readonly Guid OperatingPointCurveType = new Guid("913D47AC-9298-457C-931C-980207DCCBE2");
        public static readonly Guid AirGapType = new Guid("913D47AC-9298-457C-931C-980207DCCBE3");

        #region ListOfConverters
        /// <summary>
        /// Each field holds one converter pipeline. The fields are null until SetupConverters
        /// assigns them. The static constructor then copies these references into dataConverterMap,
        /// and from that point the map, not the field, decides what callers receive.
        /// </summary>
        private static List<IDataConverter> UserEventConverters;
        private static List<IDataConverter> TimelineConverters;
        private static List<IDataConverter> InterestingConverters;
        private static List<IDataConverter> TrendConverters;
        private static List<IDataConverter> DirectVSpeedConverters;
        private static List<IDataConverter> BodeVectorConverters;
        private static List<IDataConverter> PolarVectorConverters;
        private static List<IDataConverter> waveformFilterConverters;
        private static List<IDataConverter> orbitFilterConverters;
        private static List<IDataConverter> waveformFilterCompConverters;
        private static List<IDataConverter> orbitFilterCompConverters;
        private static List<IDataConverter> waveformConverters;
        private static List<IDataConverter> orbitConverters;
        private static List<IDataConverter> waveformCompConverters;
        private static List<IDataConverter> orbitCompConverters;
        private static List<IDataConverter> timeConverters;
        private static List<IDataConverter> timeFilterConverters;
        private static List<IDataConverter> timeFilterCompConverters;
        private static List<IDataConverter> timeCompConverters;
        private static List<IDataConverter> eventConverters;
        private static List<IDataConverter> referenceConverters;
        private static List<IDataConverter> multiSpectrumConverters;
        private static List<IDataConverter> multiSpectrumCompConverters;
        private static List<IDataConverter> spectrumConverters;
        private static List<IDataConverter> spectrumCompConverters;
        private static List<IDataConverter> shaftCenterlineConverters;
        private static List<IDataConverter> dataTableConverters;
        private static List<IDataConverter> assetMarkerConverters;
        private static List<IDataConverter> rodLoadConverters;
        private static List<IDataConverter> recipTimeConverters;
        private static List<IDataConverter> recipAdiabaticConverters;
        private static List<IDataConverter> recipOffsetTimeConverters;
        private static List<IDataConverter> recipFabricatedTimeConverters;
        private static List<IDataConverter> RodPositionConverters;
        private static List<IDataConverter> spectrumIntegCompConverters;
        private static List<IDataConverter> multiSpectrumIntegCompConverters;
        private static List<IDataConverter> spectrumIntegConverters;
        private static List<IDataConverter> multiSpectrumIntegConverters;
        private static List<IDataConverter> singleValueCompensationConverters;
        private static List<IDataConverter> singleValueFilterConverters;
        private static List<IDataConverter> airgapConverters;
        #endregion

        /// <summary>
        /// Builds every pipeline with fresh converter objects, so two lists with identical contents
        /// still hold separate instances. The static constructor calls it once before building the
        /// map. Because the map keeps the list references it saw at that moment, a later call only
        /// rebinds these fields to new lists. It does not change what GetDataConverters returns. A
        /// List keeps the order written here, so consumers receive the converters in exactly this
        /// sequence.
        /// </summary>
        public static void SetupConverters()
        {
            #region Trend Converters
            // Pipeline used only by TraceType. It has six steps: the remover first and
            // TimeSeriesErrorAndStatusConverter last.
            TrendConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new TrendAdderConverter(),
                new PhaseTrendConverter(),
                new ScaleConverter(),
                new StatusEventConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };
            #endregion

            #region Direct and Special Vibration Converters
            // Same six converter types in the same order as TrendConverters. The one difference is
            // the TrendAdderConverter, which has UseBlankSample and UseStateSamples set to true.
            // Only DirectVSpeedType maps here.
            DirectVSpeedConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new TrendAdderConverter()
                {
                    UseBlankSample = true,
                    UseStateSamples = true
                },
                new PhaseTrendConverter(),
                new ScaleConverter(),
                new StatusEventConverter(),
                new TimeSeriesErrorAndStatusConverter(),
            };
            #endregion

            #region User Event Converters
            // A single converter, mapped only under UserEventType.
            UserEventConverters = new List<IDataConverter>
            {
                new UserEventConverter()
            };
            #endregion

            #region Interestingness Converters
            // This one list object is registered under both SyncInterestingnessType and
            // AsyncInterestingnessType. Both ids therefore return the same list and the same
            // converter objects, and a change made through either id shows up under the other.
            // This is the only ScaleConverter built with the arguments (false, true).
            InterestingConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new PositiveWaveformTickConverter(),
                new ScaleConverter(false, true)
            };
            #endregion

            #region TimeLine Converters
            // Puts MultiplyConverter between the remover and the trend adder. It is the only
            // pipeline that builds StatusEventConverter with an argument,
            // ActiveStatusType.Timeline. The trend, direct, Bode and polar pipelines construct
            // StatusEventConverter without arguments. There is no
            // TimeSeriesErrorAndStatusConverter step.
            TimelineConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new MultiplyConverter(),
                new TrendAdderConverter(),
                new ScaleConverter(),
                new StatusEventConverter(ActiveStatusType.Timeline)
            };
            #endregion

            #region Vector Converters
            // Bode pipeline. It uses PolarCoordinateConverter where the trend pipelines use the
            // trend and phase converters.
            BodeVectorConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new PolarCoordinateConverter(),
                new ScaleConverter(),
                new StatusEventConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };
            // The same five steps as BodeVectorConverters, in the same order, with
            // PolarSpeedReferenceAdder appended last. Because these are new objects, Bode and
            // Polar share no converter instances.
            PolarVectorConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new PolarCoordinateConverter(),
                new ScaleConverter(),
                new StatusEventConverter(),
                new TimeSeriesErrorAndStatusConverter(),
                new PolarSpeedReferenceAdder()
            };
            #endregion

            #region Waveform Converters

            // Filtered waveform: OrbitFilterConverter with no argument, then
            // WaveformBlankBrightConverter(true). The compensated variant below differs only by
            // passing true to OrbitFilterConverter. timeFilterConverters repeats this exact
            // composition.
            waveformFilterConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(),
                new WaveformBlankBrightConverter(true),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Orbit pipelines use OrbitConverter and ScaleConverter(true) in the positions where
            // waveform pipelines use WaveformBlankBrightConverter and the parameterless
            // ScaleConverter. Apart from that, this matches waveformFilterConverters.
            orbitFilterConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(),
                new OrbitConverter(true),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Identical to waveformFilterConverters except that OrbitFilterConverter is built with
            // true.
            waveformFilterCompConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(true),
                new WaveformBlankBrightConverter(true),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Identical to orbitFilterConverters except that OrbitFilterConverter is built with
            // true.
            orbitFilterCompConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(true),
                new OrbitConverter(true),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // WaveformBlankBrightConverter receives false only here and in timeConverters. Every
            // filtered or compensated waveform and time pipeline passes true.
            waveformConverters = new List<IDataConverter>
            {
                new WaveformBlankBrightConverter(false),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // OrbitConverter receives false only here. The filtered, filtered-compensated and
            // compensated orbit pipelines pass true.
            orbitConverters = new List<IDataConverter>
            {
                new OrbitConverter(false),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // CompensationConverter is built without arguments in the waveform, orbit and time
            // pipelines. The compensated spectrum pipelines build it with true.
            waveformCompConverters = new List<IDataConverter>
            {
                new CompensationConverter(),
                new WaveformBlankBrightConverter(true),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Compensated orbit: CompensationConverter replaces the filter step. The remaining
            // three steps match orbitFilterConverters.
            orbitCompConverters = new List<IDataConverter>
            {
                new CompensationConverter(),
                new OrbitConverter(true),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Same types and arguments as waveformConverters, but with separate objects, so
            // TimeType and WaveformType never share converter state.
            timeConverters = new List<IDataConverter>
            {
                new WaveformBlankBrightConverter(false),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Same composition as waveformFilterConverters, built as its own instances for
            // TimeFitlerType.
            timeFilterConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(),
                new WaveformBlankBrightConverter(true),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Same composition as waveformFilterCompConverters, built as its own instances for
            // TimeFilterCompFilter.
            timeFilterCompConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(true),
                new WaveformBlankBrightConverter(true),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Same composition as waveformCompConverters, built as its own instances for
            // TimeCompFilter.
            timeCompConverters = new List<IDataConverter>
            {
                new CompensationConverter(),
                new WaveformBlankBrightConverter(true),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };
            #endregion


            #region Event Converters
            // A single EventDataConverter, mapped only under EventType.
            eventConverters = new List<IDataConverter>
            {
                new EventDataConverter()
            };
            #endregion

            #region Reference Converters
            // Only two steps, the remover and a default TrendAdderConverter. There is no scaling
            // or status step.
            referenceConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new TrendAdderConverter()
            };
            #endregion

            #region Spectrum Converters
            // Same composition as multiSpectrumCompConverters below. The two are kept as separate
            // lists so that each id has its own converter instances.
            multiSpectrumConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new MultipleWaveformFastFourierTransformConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Identical in type and order to multiSpectrumConverters. It has no compensation step,
            // unlike spectrumCompConverters.
            multiSpectrumCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new MultipleWaveformFastFourierTransformConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // CompensationConverter(true) takes the slot that spectrumConverters gives to
            // WaveformAdderConverter, so compensation happens before the Fourier transform step.
            spectrumCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new CompensationConverter(true),
                new FastFourierTransformConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // The adder receives HasSpectralWaveformA, HasSpectralWaveformB and
            // HasSpectralWaveform in that order, with the flags (true, true, false).
            // spectrumIntegConverters repeats exactly this adder. The recip and air gap adders
            // pass (true, false, true) instead.
            spectrumConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new WaveformAdderConverter(new List<Guid>() { DataReference.HasSpectralWaveformA, DataReference.HasSpectralWaveformB, DataReference.HasSpectralWaveform }, true, true, false),
                new FastFourierTransformConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            #endregion

            #region Air Gap Converters
            // Adds only the HasTimebaseWaveform waveform, with the same flags as the recip adders.
            // Three air-gap-specific converters follow. Unlike the spectrum pipelines, this one
            // has no remover, ScaleConverter or TimeSeriesErrorAndStatusConverter.
            airgapConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new List<Guid>() { DataReference.HasTimebaseWaveform }, true, false, true),
                new RotorProfileWaveformConverter(),
                new AirGapChannelTraceConverter(),
                new AirGapLimitConverter()
            };
            #endregion

            #region Shaft Centerline Converters
            // This is the only ScaleConverter built with (true, true). SclSpeedReferenceAdder goes
            // last, the same position PolarSpeedReferenceAdder takes in the polar pipeline.
            shaftCenterlineConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new ShaftCenterlineConverter(),
                new ScaleConverter(true, true),
                new TimeSeriesErrorAndStatusConverter(),
                new SclSpeedReferenceAdder()
            };
            #endregion

            #region Data Table Converters
            // Data table pipeline: sample conversion, vector compensation, then the status step.
            // It has no remover or scaling.
            dataTableConverters = new List<IDataConverter>
            {
                new SingleSampleConverter(),
                new SingleVectorCompensationConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };
            #endregion

            #region Asset Marker Converters
            // Asset marker pipeline with two steps. The trailing comma in the initializer is legal
            // C#.
            assetMarkerConverters = new List<IDataConverter>
            {
                new AssetMarkerConverter(),
                new TimeSeriesErrorAndStatusConverter(),
            };
            #endregion

            #region Recip Converters

            // Rod load pipeline: RecipConverter followed by default scaling and the status step.
            rodLoadConverters = new List<IDataConverter>
            {
                new RecipConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Adds raw timebase waveforms A to D, in that order. WaveformOffsetConverter runs
            // between the adder and XAxisConverter, and there is no status step.
            recipOffsetTimeConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new List<Guid>()
                {
                    DataReference.HasRawTimebaseWaveformA,
                    DataReference.HasRawTimebaseWaveformB,
                    DataReference.HasRawTimebaseWaveformC,
                    DataReference.HasRawTimebaseWaveformD,
                }, true, false, true),
                new WaveformOffsetConverter(),
                new XAxisConverter(),
                new ScaleConverter()
            };

            // Starts with RodPositionOrbitConverter and uses ScaleConverter(true), like the orbit
            // pipelines. It keeps the status step, which the other three recip time pipelines do
            // not have.
            RodPositionConverters = new List<IDataConverter>
            {
                new RodPositionOrbitConverter(),
                new XAxisConverter(),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // The only recip pipeline whose adder also lists HasTimebaseWaveform, placed ahead of
            // raw waveforms A to D.
            recipTimeConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new List<Guid>()
                {
                    DataReference.HasTimebaseWaveform,
                    DataReference.HasRawTimebaseWaveformA,
                    DataReference.HasRawTimebaseWaveformB,
                    DataReference.HasRawTimebaseWaveformC,
                    DataReference.HasRawTimebaseWaveformD,
                }, true, false, true),
                new XAxisConverter(),
                new ScaleConverter()
            };

            // Same adder as the offset pipeline. AdiabaticConverter is inserted after
            // XAxisConverter and before scaling.
            recipAdiabaticConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new List<Guid>()
                {
                    DataReference.HasRawTimebaseWaveformA,
                    DataReference.HasRawTimebaseWaveformB,
                    DataReference.HasRawTimebaseWaveformC,
                    DataReference.HasRawTimebaseWaveformD,
                }, true, false, true),
                new XAxisConverter(),
                new AdiabaticConverter(),
                new ScaleConverter()
            };

            // Same adder and position as the adiabatic pipeline, with SampleReplacerConverter in
            // the slot where AdiabaticConverter sits.
            recipFabricatedTimeConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new List<Guid>()
                {
                    DataReference.HasRawTimebaseWaveformA,
                    DataReference.HasRawTimebaseWaveformB,
                    DataReference.HasRawTimebaseWaveformC,
                    DataReference.HasRawTimebaseWaveformD,
                }, true, false, true),
                new XAxisConverter(),
                new SampleReplacerConverter(),
                new ScaleConverter()
            };
            #endregion

            #region Integrated SpectrumConverters
            // spectrumCompConverters with IntegratedSpectrumConverter inserted after the Fourier
            // transform and before scaling.
            spectrumIntegCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new CompensationConverter(true),
                new FastFourierTransformConverter(),
                new IntegratedSpectrumConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // multiSpectrumCompConverters with IntegratedSpectrumConverter inserted after the
            // multiple-waveform transform. multiSpectrumIntegConverters has the same composition.
            multiSpectrumIntegCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new MultipleWaveformFastFourierTransformConverter(),
                new IntegratedSpectrumConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // spectrumConverters with IntegratedSpectrumConverter inserted after the Fourier
            // transform and before scaling. It uses the same adder ids and flags.
            spectrumIntegConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new WaveformAdderConverter(new List<Guid>() { DataReference.HasSpectralWaveformA, DataReference.HasSpectralWaveformB, DataReference.HasSpectralWaveform }, true, true, false),
                new FastFourierTransformConverter(),
                new IntegratedSpectrumConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Same types and order as multiSpectrumIntegCompConverters, but as separate instances.
            multiSpectrumIntegConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new MultipleWaveformFastFourierTransformConverter(),
                new IntegratedSpectrumConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };
            #endregion

            #region SingleValue Converters
            // A single converter, mapped only under SingleValueCompensationType.
            singleValueCompensationConverters = new List<IDataConverter>
            {
                new SingleValueCompensationConverter(),
            };

            // Amplitude ids A and B and phase ids A and B are passed as two lists in matching
            // order, followed by TimeSources.SynchronousRevolution, 0 and true.
            singleValueFilterConverters = new List<IDataConverter>
            {
                new SingleValueConverter(new List<Guid>() { DataReference.HasAmplitudeA, DataReference.HasAmplitudeB }, new List<Guid>() { DataReference.HasPhaseA, DataReference.HasPhaseB }, TimeSources.SynchronousRevolution, 0, true )
            };
            #endregion
        }

        /// <summary>
        /// Item1 is the display name that GetOptions reports. Item2 is the list that
        /// GetDataConverters returns. The map is assigned once in the static constructor and is
        /// never changed in this class afterwards.
        /// </summary>
        private static IDictionary<Guid, Tuple<string, List<IDataConverter>>> dataConverterMap;

        /// <summary>
        /// Returns the stored list itself, typed as IList, not a copy. A caller that adds or
        /// removes converters changes the result for every later caller of the same id, and for
        /// both interestingness ids. An id not in the map gets a new empty list on each call, so
        /// the result is never null and modifying it affects nothing. For example, TraceType
        /// returns the six-element TrendConverters list.
        /// </summary>
        public IList<IDataConverter> GetDataConverters(Guid converterTypeId)
        {
            if (dataConverterMap.ContainsKey(converterTypeId))
                return dataConverterMap[converterTypeId].Item2;
            else
                return new List<IDataConverter>();
        }

        /// <summary>
        /// Runs once, before the first access to any static member of this type or the first
        /// instance it creates. If anything in it throws, such as a repeated key or a failing
        /// converter constructor, every later use of the type throws TypeInitializationException.
        /// </summary>
        static DataConverterReference()
        {
            // This must come first. Tuple.Create below copies each field's value at that moment,
            // so building the map before this call would store null for every field-based entry.
            SetupConverters();
            // A collection initializer calls Add for each entry, so a repeated key throws
            // ArgumentException here. The display strings are literals that mirror the field
            // names. The four curve ids at the end get lists built inline. Those lists belong to
            // no field, and SetupConverters never rebuilds them.
            dataConverterMap = new Dictionary<Guid, Tuple<string, List<IDataConverter>>>
            {
                {
                    UserEventType,
                    Tuple.Create("UserEventType", UserEventConverters)
                },
                {
                    SyncInterestingnessType,
                    Tuple.Create("SyncInterestingnessType", InterestingConverters)
                },
                {
                    AsyncInterestingnessType,
                    Tuple.Create("AsyncInterestingnessType", InterestingConverters)
                },
                {
                    TimeLineType,
                    Tuple.Create("TimeLineType", TimelineConverters)
                },
                {
                    TraceType,
                    Tuple.Create("TraceType", TrendConverters)
                },
                {
                    DirectVSpeedType,
                    Tuple.Create("DirectVSpeedType", DirectVSpeedConverters)
                },
                {
                    BodeType,
                    Tuple.Create("BodeType", BodeVectorConverters)
                },
                {
                    PolarType,
                    Tuple.Create("PolarType", PolarVectorConverters)
                },
                {
                    WaveformFilterType,
                    Tuple.Create("WaveformFilterType", waveformFilterConverters)
                },
                {
                    WaveformFilterCompType,
                    Tuple.Create("WaveformFilterCompType", waveformFilterCompConverters)
                },
                {
                    OrbitFitlerType,
                    Tuple.Create("OrbitFitlerType", orbitFilterConverters)
                },
                {
                    OrbitFitlerCompType,
                    Tuple.Create("OrbitFitlerCompType", orbitFilterCompConverters)
                },
                {
                    WaveformType,
                    Tuple.Create("WaveformType", waveformConverters)
                },
                {
                    OrbitType,
                    Tuple.Create("OrbitType", orbitConverters)
                },
                {
                    WaveformCompType,
                    Tuple.Create("WaveformCompType", waveformCompConverters)
                },
                {
                    OrbitCompType,
                    Tuple.Create("OrbitCompType", orbitCompConverters)
                },
                {
                    TimeType,
                    Tuple.Create("TimeType", timeConverters)
                },
                {
                    TimeFitlerType,
                    Tuple.Create("TimeFitlerType", timeFilterConverters)
                },
                {
                    TimeFilterCompFilter,
                    Tuple.Create("TimeFilterCompFilter", timeFilterCompConverters)
                },
                {
                    TimeCompFilter,
                    Tuple.Create("TimeCompFilter", timeCompConverters)
                },
                {
                    EventType,
                    Tuple.Create("EventType", eventConverters)
                },
                {
                    ReferenceType,
                    Tuple.Create("ReferenceType", referenceConverters)
                },
                {
                    MultiSpectrumType,
                    Tuple.Create("MultiSpectrumType", multiSpectrumConverters)
                },
                {
                    MultiSpectrumCompType,
                    Tuple.Create("MultiSpectrumCompType", multiSpectrumCompConverters)
                },
                {
                    SpectrumType,
                    Tuple.Create("SpectrumType", spectrumConverters)
                },
                {
                    SpectrumCompType,
                    Tuple.Create("SpectrumCompType", spectrumCompConverters)
                },
                {
                    ShaftCenterlineType,
                    Tuple.Create("ShaftCenterlineType", shaftCenterlineConverters)
                },
                {
                    DataTableType,
                    Tuple.Create("DataTableType", dataTableConverters)
                },
                {
                    AssetMarkerType,
                    Tuple.Create("AssetMarkerType", assetMarkerConverters)
                },
                {
                    RodloadCrankType,
                    Tuple.Create("RodloadCrankType", rodLoadConverters)
                },
                {
                    RecipTimeType,
                    Tuple.Create("RecipTimeType", recipTimeConverters)
                },
                {
                    RecipAdiabaticType,
                    Tuple.Create("RecipAdiabaticType", recipAdiabaticConverters)
                },
                {
                    RecipOffsetTimeType,
                    Tuple.Create("RecipOffsetTimeType", recipOffsetTimeConverters)
                },
                {
                    RecipFabricatedTimeType,
                    Tuple.Create("RecipFabricatedTimeType", recipFabricatedTimeConverters)
                },
                {
                    RodPositionType,
                    Tuple.Create("RodPositionType", RodPositionConverters)
                },
                {
                    SpectrumIntegratedCompType,
                    Tuple.Create("SpectrumIntegratedCompType", spectrumIntegCompConverters)
                },
                {
                    MultiSpectrumIntegratedCompType,
                    Tuple.Create("MultiSpectrumIntegratedCompType", multiSpectrumIntegCompConverters)
                },
                {
                    SpectrumIntegratedType,
                    Tuple.Create("SpectrumIntegratedType", spectrumIntegConverters)
                },
                {
                    MultiSpectrumIntegratedType,
                    Tuple.Create("MultiSpectrumIntegratedType", multiSpectrumIntegConverters)
                },
                {
                    SingleValueCompensationType,
                    Tuple.Create("SingleValueCompensationType", singleValueCompensationConverters)
                },
                {
                    SingleValueFilterType,
                    Tuple.Create("SingleValueFilterType", singleValueFilterConverters)
                },
                {
                    IndicatorCurveType,
                    Tuple.Create("IndicatorCurveType", new List<IDataConverter>
                    {
                        new IndicatorConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                {
                    StaticCurveType,
                    Tuple.Create("StaticCurveType", new List<IDataConverter>
                    {
                        new StaticCurveConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                {
                    SurgeCurveType,
                    Tuple.Create("SurgeCurveType", new List<IDataConverter>
                    {
                        new ArrayLineConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                {
                    OperatingPointCurveType,
                    Tuple.Create("OperatingPointCurveType", new List<IDataConverter>
                    {
                        new CompressorCursorTrailConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                {
                    AirGapType,
                    Tuple.Create("AirGapType", airgapConverters)
                },
            };
            // This assignment happens only when the type is first initialized, so the provider is
            // set on Trace once something first touches DataConverterReference. Any instance
            // behaves the same, because all lookups read static state.
            Trace.DataConverterProvider = new DataConverterReference();
        }

        /// <summary>
        /// Returns a new list on each call, with one (display name, key) pair per map entry. For
        /// example, the TraceType entry becomes ("TraceType", TraceType boxed as object). The order
        /// follows the Dictionary enumeration, which that type does not promise to keep.
        /// </summary>
        public List<Tuple<string, object>> GetOptions()
        {
            // The cast to object is needed because without it Tuple.Create would produce
            // Tuple<string, Guid>. Tuple is a class, so that type does not convert to the declared
            // Tuple<string, object>.
            return dataConverterMap.Select(kv => Tuple.Create(kv.Value.Item1, (object)kv.Key)).ToList();
        }
    }
}
