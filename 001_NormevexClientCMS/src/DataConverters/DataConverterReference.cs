/*
 * Maps each converter type id to a display name and an ordered list of IDataConverter instances,
 * built once when the class is first used. The static constructor first runs SetupConverters to
 * fill the static list fields, then builds DataConverterMap from those fields plus four lists
 * created inline, and then registers a new instance as Trace.DataConverterProvider.
 * GetDataConverters looks an id up in that map, and GetOptions turns every entry into a name and
 * id pair. All state is static, so every instance reads the same map and the same list objects.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Serves converter lists by type id (IDataConverterProvider) and lists the known ids with
    /// their names as options (IOption). Instances hold no state of their own; both interface
    /// methods read the shared static map.
    /// </summary>
    public class DataConverterReference : IDataConverterProvider, IOption
    {
        /// <summary>
        /// Type ids used as keys of DataConverterMap. Each of these 51 ids has exactly one map
        /// entry. A caller passing any other id to GetDataConverters gets an empty list back.
        /// </summary>
        public static readonly Guid<IDataConverter> UserEventType = new Guid<IDataConverter>("1DDC4D7D-A4D4-45C1-A9CD-C2A86B528A15");
        public static readonly Guid<IDataConverter> SyncInterestingnessType = new Guid<IDataConverter>("8D74910D-497D-427D-AA81-3A7092184246");
        public static readonly Guid<IDataConverter> AsyncInterestingnessType = new Guid<IDataConverter>("BE5FD5E9-F6A4-4D9B-BB39-2A6B0BD0FCFA");
        public static readonly Guid<IDataConverter> TimeLineType = new Guid<IDataConverter>("0FA2623E-33F3-466C-98A1-4C4B7F3F4446");
        public static readonly Guid<IDataConverter> TraceType = new Guid<IDataConverter>("7B5A082F-DC16-498A-9EFD-6E9DC4BF0CE9");
        public static readonly Guid<IDataConverter> DirectVSpeedType = new Guid<IDataConverter>("AE3E76CC-5353-4AD8-8192-8AC5A01792F3");
        public static readonly Guid<IDataConverter> BodeType = new Guid<IDataConverter>("0587940C-C5CD-4BE8-A0B6-FA9710ECD758");
        public static readonly Guid<IDataConverter> PolarType = new Guid<IDataConverter>("0701F892-5F4E-48A4-A0AD-8A8E1C62FE6A");
        public static readonly Guid<IDataConverter> WaveformFilterType = new Guid<IDataConverter>("49E7E5C9-EC4D-4BE6-B8CA-3B224083E102");
        public static readonly Guid<IDataConverter> WaveformFilterCompType = new Guid<IDataConverter>("FCE2A8DC-9CCA-4101-9FCB-6E5D4AA0436F");
        public static readonly Guid<IDataConverter> OrbitFilterType = new Guid<IDataConverter>("70C27239-A362-4DAD-B5E1-E15E40B540DE");
        public static readonly Guid<IDataConverter> OrbitFilterCompType = new Guid<IDataConverter>("4E194171-42CB-42E4-822B-08C2B1EDE43B");
        public static readonly Guid<IDataConverter> WaveformType = new Guid<IDataConverter>("B81DDC45-C704-43A2-A7EB-1199317E3058");
        public static readonly Guid<IDataConverter> OrbitType = new Guid<IDataConverter>("FAE4DCA5-D86D-421D-BDE1-DE8884F46959");
        public static readonly Guid<IDataConverter> WaveformCompType = new Guid<IDataConverter>("F9C863D5-A9B3-44BA-B504-4854B2C46E2B");
        public static readonly Guid<IDataConverter> OrbitCompType = new Guid<IDataConverter>("E3A2F6A2-41DB-4F21-94E1-BAE5E8BA2221");
        public static readonly Guid<IDataConverter> TimeType = new Guid<IDataConverter>("AF55DBD5-697D-48BC-A79A-D20DD92DE984");
        public static readonly Guid<IDataConverter> TimeFilterType = new Guid<IDataConverter>("C146BA19-0898-4A6C-9AD4-FCDFFFDFA569");
        public static readonly Guid<IDataConverter> TimeFilterCompFilterType = new Guid<IDataConverter>("A59EEA36-ED68-4D0D-ADC9-83F34D2E506D");
        public static readonly Guid<IDataConverter> TimeCompFilterType = new Guid<IDataConverter>("F8DB31FE-796B-4B9E-9D87-CE98C3E5C6A9");
        public static readonly Guid<IDataConverter> EventType = new Guid<IDataConverter>("A950A146-B465-4353-BF7A-C94BE06D26F1");
        public static readonly Guid<IDataConverter> ReferenceType = new Guid<IDataConverter>("F9294986-33A5-4FDD-B5B2-EF502133EEE6");
        public static readonly Guid<IDataConverter> SpectrumType = new Guid<IDataConverter>("A0D36DF2-5284-41A7-8089-EC65903FE9C3");
        public static readonly Guid<IDataConverter> SpectrumIntegratedType = new Guid<IDataConverter>("7288294B-BA64-4859-93C8-538FCCE9A143");
        public static readonly Guid<IDataConverter> SpectrumCompType = new Guid<IDataConverter>("FC7AB8ED-DCA2-41C5-9297-BB16195EB5FB");
        public static readonly Guid<IDataConverter> SpectrumInvalidCompType = new Guid<IDataConverter>("f6bbdbb7-e91e-4ffd-a0f3-d244dbd14a71");
        public static readonly Guid<IDataConverter> SpectrumIntegratedCompType = new Guid<IDataConverter>("01B977A0-BEE4-4ACF-9ABB-354F3F935E12");
        public static readonly Guid<IDataConverter> SpectrumIntegratedInvalidCompType = new Guid<IDataConverter>("7c41288f-8ff8-498c-abca-3c3cbd48a832");
        public static readonly Guid<IDataConverter> MultiSpectrumType = new Guid<IDataConverter>("63FC215E-A26D-41A9-8EDE-BEA6B95746B3");
        public static readonly Guid<IDataConverter> MultiSpectrumIntegratedType = new Guid<IDataConverter>("69F88036-E558-4B59-95F4-E0765FC81EBB");
        public static readonly Guid<IDataConverter> MultiSpectrumCompType = new Guid<IDataConverter>("ACB355E9-50AE-4AA4-8511-5E1B9B8FD0E3");
        public static readonly Guid<IDataConverter> MultiSpectrumIntegratedCompType = new Guid<IDataConverter>("3DB77B0A-9B6D-4EB2-9B0D-CC2E5E38C362");
        public static readonly Guid<IDataConverter> ShaftCenterlineType = new Guid<IDataConverter>("45709EFA-BB1D-4EAF-96F7-08A4979EB914");
        public static readonly Guid<IDataConverter> DataTableType = new Guid<IDataConverter>("CC07316D-C50E-4114-9B8D-7172C37A1E64");
        public static readonly Guid<IDataConverter> ReferenceDataTableType = new Guid<IDataConverter>("F0DCB8D0-B41F-4BB9-B19F-6F19C201C7F8");
        public static readonly Guid<IDataConverter> AssetMarkerType = new Guid<IDataConverter>("71a2f8fa-1728-4989-84f6-dccd60b883d4");
        public static readonly Guid<IDataConverter> RodLoadCrankType = new Guid<IDataConverter>("42C0010D-9DA3-4963-9081-D7555A355A7E");
        public static readonly Guid<IDataConverter> RecipTimeType = new Guid<IDataConverter>("DCABAD02-9695-486B-BC7B-DBF6A9CADF9F");
        public static readonly Guid<IDataConverter> RecipAdiabaticType = new Guid<IDataConverter>("464D0ACF-CABD-49B2-8B69-E0EFC3802299");
        public static readonly Guid<IDataConverter> RecipOffsetTimeType = new Guid<IDataConverter>("554314B5-2C77-4428-92BF-F96DCF22E80D");
        public static readonly Guid<IDataConverter> RecipFabricatedTimeType = new Guid<IDataConverter>("2A488412-F889-42CD-941A-7529F77485D3");
        public static readonly Guid<IDataConverter> RodPositionType = new Guid<IDataConverter>("B202DBB2-8A07-4E27-9198-E4DD55A58067");
        public static readonly Guid<IDataConverter> SurgeCurveType = new Guid<IDataConverter>("66AFFD5E-13F3-441A-A054-724E36E944AE");
        public static readonly Guid<IDataConverter> StaticCurveType = new Guid<IDataConverter>("BC236A9A-6273-45D7-9634-2AF9C9816DD5");
        public static readonly Guid<IDataConverter> IndicatorCurveType = new Guid<IDataConverter>("1E89D197-EC12-4AD5-8771-D1D2A7834EF4");
        public static readonly Guid<IDataConverter> OperatingPointCurveType = new Guid<IDataConverter>("913D47AC-9298-457C-931C-980207DCCBE2");
        public static readonly Guid<IDataConverter> AirGapType = new Guid<IDataConverter>("913D47AC-9298-457C-931C-980207DCCBE3");
        public static readonly Guid<IDataConverter> RotorProfileType = new Guid<IDataConverter>("7dd5c60e-f493-403e-8b7d-3a6351d5d27c");
        public static readonly Guid<IDataConverter> StatorProfileType = new Guid<IDataConverter>("06fd6046-768b-49d6-99f9-7d025a7485c9");
        public static readonly Guid<IDataConverter> RecipCrankAngleType = new Guid<IDataConverter>("B2ABAD02-9695-486B-BC7B-DBF6A9CADF9F");
        public static readonly Guid<IDataConverter> RecipCrankAngleAlarmType = new Guid<IDataConverter>("d695b991-3135-4049-8fda-3f7c82cdc6f5");
        /// <summary>
        /// Converter lists shared by all instances and assigned only in SetupConverters. The static
        /// constructor captures these exact list objects into DataConverterMap. Replacing a field
        /// afterwards does not change what the map serves.
        /// </summary>
        private static List<IDataConverter> userEventConverters;
        private static List<IDataConverter> timelineConverters;
        private static List<IDataConverter> interestingConverters;
        private static List<IDataConverter> trendConverters;
        private static List<IDataConverter> directVSpeedConverters;
        private static List<IDataConverter> bodeVectorConverters;
        private static List<IDataConverter> polarVectorConverters;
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
        private static List<IDataConverter> spectrumInvalidCompConverters;
        private static List<IDataConverter> spectrumCompConverters;
        private static List<IDataConverter> shaftCenterlineConverters;
        private static List<IDataConverter> dataTableConverters;
        private static List<IDataConverter> referenceDataTableConverters;
        private static List<IDataConverter> assetMarkerConverters;
        private static List<IDataConverter> rodLoadConverters;
        private static List<IDataConverter> recipTimeConverters;
        private static List<IDataConverter> recipCrankAngleConverters;
        private static List<IDataConverter> recipCrankAngleAlarmConverters;
        private static List<IDataConverter> recipAdiabaticConverters;
        private static List<IDataConverter> recipOffsetTimeConverters;
        private static List<IDataConverter> recipFabricatedTimeConverters;
        private static List<IDataConverter> rodPositionConverters;
        private static List<IDataConverter> spectrumIntegCompConverters;
        private static List<IDataConverter> multiSpectrumIntegCompConverters;
        private static List<IDataConverter> spectrumIntegConverters;
        private static List<IDataConverter> spectrumIntegInvalidCompConverters;
        private static List<IDataConverter> multiSpectrumIntegConverters;
        private static List<IDataConverter> airGapConverters;
        private static List<IDataConverter> rotorProfileConverters;
        private static List<IDataConverter> statorProfileConverters;

        /// <summary>
        /// Rebuilds every static converter list with fresh converter objects, reading one app
        /// setting along the way. It must run before DataConverterMap is built, because the map
        /// copies the field references at that moment. A later public call reassigns the fields,
        /// but the map keeps serving the lists captured in the static constructor.
        /// </summary>
        public static void SetupConverters()
        {
            // Trend list for TraceType. It is the same as directVSpeedConverters plus
            // MultiStateEnrichmentConverter and StateFilterConverter, placed after
            // PhaseTrendConverter.
            trendConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new TrendAdderConverter(null, false, true),
                new PhaseTrendConverter(),
                new MultiStateEnrichmentConverter(),
                new StateFilterConverter(),
                new ScaleConverter(),
                new StatusEventConverter(ActiveStatusType.Inactive, true, "ValidBrush"),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for DirectVSpeedType. It matches trendConverters without the two state steps.
            directVSpeedConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new TrendAdderConverter(null, false, true),
                new PhaseTrendConverter(),
                new ScaleConverter(),
                new StatusEventConverter(ActiveStatusType.Inactive, true, "ValidBrush"),
                new TimeSeriesErrorAndStatusConverter()
            };

            userEventConverters = new List<IDataConverter>
            {
                new UserEventConverter()
            };

            // Shared by two keys, SyncInterestingnessType and AsyncInterestingnessType, so both
            // ids return this same list object.
            interestingConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new PositiveWaveformTickConverter(),
                new ScaleConverter(false, true)
            };

            // Used for TimeLineType. It is the only list that passes ActiveStatusType.Active to
            // StatusEventConverter, and the only one that adds MultiplyConverter before
            // TrendAdderConverter.
            timelineConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new MultiplyConverter(),
                new TrendAdderConverter(null, false, true),
                new ScaleConverter(),
                new StatusEventConverter(ActiveStatusType.Active, true, "ValidBrush")
            };

            // Used for BodeType. It is identical in composition to polarVectorConverters except
            // that it has no trailing PolarSpeedReferenceAdder.
            bodeVectorConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new PolarCoordinateConverter(),
                new ScaleConverter(),
                new StatusEventConverter(ActiveStatusType.Inactive, true, "ValidBrush"),
                new TimeSeriesErrorAndStatusConverter()
            };

            polarVectorConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new PolarCoordinateConverter(),
                new ScaleConverter(),
                new StatusEventConverter(ActiveStatusType.Inactive, true, "ValidBrush"),
                new TimeSeriesErrorAndStatusConverter(),
                new PolarSpeedReferenceAdder()
            };

            // Used for WaveformFilterType. timeFilterConverters is built with the same converters
            // and arguments, but as separate objects.
            waveformFilterConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(false),
                new WaveformBlankBrightConverter(true),
                new SingleStateConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for OrbitFilterType. It differs from orbitFilterCompConverters only in the
            // false passed to OrbitFilterConverter.
            orbitFilterConverters = new List<IDataConverter> 
            {
                new OrbitFilterConverter(false),
                new OrbitConverter(true),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for WaveformFilterCompType. It matches waveformFilterConverters except that
            // OrbitFilterConverter gets true.
            waveformFilterCompConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(true),
                new WaveformBlankBrightConverter(true),
                new SingleStateConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            orbitFilterCompConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(true),
                new OrbitConverter(true),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for WaveformType. It is the only waveform list whose
            // WaveformBlankBrightConverter gets false, apart from timeConverters, which has the
            // same composition.
            waveformConverters = new List<IDataConverter>
            {
                 new WaveformBlankBrightConverter(false),
                 new SingleStateConverter(),
                 new ScaleConverter(),
                 new TimeSeriesErrorAndStatusConverter()
            };

            // Used for OrbitType. OrbitConverter is built with no argument here, while the filter
            // and comp orbit lists pass true.
            orbitConverters = new List<IDataConverter>
            {
                new OrbitConverter(),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for WaveformCompType. It starts with CompensationConverter(false, false) where
            // the filter variants start with OrbitFilterConverter.
            waveformCompConverters = new List<IDataConverter>
            {
                new CompensationConverter(false,false),
                new WaveformBlankBrightConverter(true),
                new SingleStateConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            orbitCompConverters = new List<IDataConverter>
            {
                new CompensationConverter(false,false),
                new OrbitConverter(true),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for TimeType. Its composition is the same as waveformConverters.
            timeConverters = new List<IDataConverter>
            {
                new WaveformBlankBrightConverter(false),
                new SingleStateConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for TimeFilterType. Its composition is the same as waveformFilterConverters.
            timeFilterConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(false),
                new WaveformBlankBrightConverter(true),
                new SingleStateConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for TimeFilterCompFilterType. Its composition is the same as
            // waveformFilterCompConverters.
            timeFilterCompConverters = new List<IDataConverter>
            {
                new OrbitFilterConverter(true),
                new WaveformBlankBrightConverter(true),
                new SingleStateConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for TimeCompFilterType. Its composition is the same as waveformCompConverters.
            timeCompConverters = new List<IDataConverter>
            {
                new CompensationConverter(false,false),
                new WaveformBlankBrightConverter(true),
                new SingleStateConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            eventConverters = new List<IDataConverter>
            {
                new EventDataConverter()
            };

            // Used for ReferenceType. It holds only the first two steps of the trend list.
            referenceConverters = new List<IDataConverter>()
            {
                new ExistingDataPointsRemoverConverter(),
                new TrendAdderConverter(null, false, true)
            };

            // Used for MultiSpectrumType. multiSpectrumCompConverters has the same composition, so
            // both ids yield the same steps through distinct objects.
            multiSpectrumConverters = new List<IDataConverter>
            {
                 new ExistingDataPointsRemoverConverter(),
                 new MultipleWaveformFastFourierTransformConverter(),
                 new ScaleConverter(),
                 new TimeSeriesErrorAndStatusConverter()
            };

            multiSpectrumCompConverters = new List<IDataConverter>
            {
                 new ExistingDataPointsRemoverConverter(),
                 new MultipleWaveformFastFourierTransformConverter(),
                 new ScaleConverter(),
                 new TimeSeriesErrorAndStatusConverter()
            };

            // Used for SpectrumCompType. Unlike spectrumConverters, it gets its input through
            // CompensationConverter(true, true) and StateConverter rather than
            // WaveformAdderConverter before the FFT step.
            spectrumCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new CompensationConverter(true, true),
                new StateConverter(),
                new FastFourierTransformConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for SpectrumType. WaveformAdderConverter receives the three spectral waveform
            // references in the order A, B, unsuffixed. The only difference from
            // spectrumInvalidCompConverters is its final false argument.
            spectrumConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new WaveformAdderConverter(new [] { DataReference.HasSpectralWaveformA, DataReference.HasSpectralWaveformB, DataReference.HasSpectralWaveform }, true, false, false),
                new FastFourierTransformConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for SpectrumInvalidCompType. It is the same as spectrumConverters but passes
            // true as the last WaveformAdderConverter argument.
            spectrumInvalidCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new WaveformAdderConverter(new [] { DataReference.HasSpectralWaveformA, DataReference.HasSpectralWaveformB, DataReference.HasSpectralWaveform }, true, false, true),
                new FastFourierTransformConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for AirGapType. It shares its first step with the rotor and stator profile
            // lists and passes true to RotorProfileWaveformConverter, where rotorProfileConverters
            // passes false.
            airGapConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new [] { DataReference.HasTimebaseWaveform }, false, true, false),
                new RotorProfileWaveformConverter(true),
                new AirGapChannelTraceConverter(),
                new AirGapLimitConverter()
            };

            rotorProfileConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new [] { DataReference.HasTimebaseWaveform }, false, true, false),
                new RotorProfileWaveformConverter(false),
                new SingleStateConverter(),
                new ScaleConverter(),
            };

            // Default of 3000 passed to StatorProfileConverter when the setting below is absent or
            // null.
            var statorProfileTimezoneTolerance = 3000;
            // Exact, case-sensitive match on the key name. A key differing only in letter case is
            // not found, and the default stays in place.
            var toleranceKey = ConfigurationManager.AppSettings.AllKeys.FirstOrDefault(x => "CMS.DescriptorCollectorTimestampToleranceInMs".Equals(x));
            // A key present with a null value keeps the default.
            if (toleranceKey != null && ConfigurationManager.AppSettings[toleranceKey] != null)
            {
                // A value such as "5000" yields 5000, which is logged and passed on. An empty or
                // non-numeric value makes Convert.ToInt32 throw FormatException, and a value
                // beyond the int range throws OverflowException. When reached through the static
                // constructor, either error surfaces as a TypeInitializationException for this
                // class.
                statorProfileTimezoneTolerance = Convert.ToInt32(ConfigurationManager.AppSettings[toleranceKey]);
                Log.AtInfo($"CMS.DescriptorCollectorTimestampToleranceInMs setting in app.config is {statorProfileTimezoneTolerance}");
            }
            // Used for StatorProfileType. It is built after the tolerance is read, so it holds the
            // configured or default value.
            statorProfileConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new [] { DataReference.HasTimebaseWaveform }, false, true, false),
                new StatorProfileConverter(statorProfileTimezoneTolerance),
                new SingleStateConverter(),
                new ScaleConverter(),
            };

            // Used for ShaftCenterlineType. It ends with SclSpeedReferenceAdder, much as
            // polarVectorConverters ends with PolarSpeedReferenceAdder.
            shaftCenterlineConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new ShaftCenterlineConverter(),
                new ScaleConverter(true, true),
                new TimeSeriesErrorAndStatusConverter(),
                new SclSpeedReferenceAdder()
            };

            // Used for DataTableType. It differs from referenceDataTableConverters by the added
            // SingleVectorCompensationConverter.
            dataTableConverters = new List<IDataConverter>()
            {
                new SingleSampleConverter(),
                new SingleVectorCompensationConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            referenceDataTableConverters = new List<IDataConverter>()
            {
                new SingleSampleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            assetMarkerConverters = new List<IDataConverter>()
            {
                new AssetMarkerConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for RodLoadCrankType.
            rodLoadConverters = new List<IDataConverter>
            {
                 new RecipManufacturedWaveformConverter(),
                 new ScaleConverter(),
                 new TimeSeriesErrorAndStatusConverter()
            };

            // Used for RecipOffsetTimeType. WaveformAdderConverter takes the four raw timebase
            // waveforms A to D, followed by WaveformOffsetConverter.
            recipOffsetTimeConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new []{ DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB, DataReference.HasRawTimebaseWaveformC, DataReference.HasRawTimebaseWaveformD }, false, true, false),
                new WaveformOffsetConverter(),
                new RecipXAxisConverter(),
                new ScaleConverter()
            };

            // Used for RodPositionType. It has no WaveformAdderConverter and starts directly with
            // RodPositionOrbitConverter.
            rodPositionConverters = new List<IDataConverter>
            {
                new RodPositionOrbitConverter(),
                new RecipXAxisConverter(),
                new ScaleConverter(true),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for RecipTimeType. HasRecipTimebaseWaveform is listed ahead of the four raw
            // timebase waveforms.
            recipTimeConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new []{ DataReference.HasRecipTimebaseWaveform, DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB, DataReference.HasRawTimebaseWaveformC, DataReference.HasRawTimebaseWaveformD }, false, true, false), 
                new RecipXAxisConverter(),
                new ScaleConverter()
            };

            // Used for RecipCrankAngleType. It uses the same waveform references as
            // recipTimeConverters but segments by crank angle instead of RecipXAxisConverter.
            recipCrankAngleConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new[]{ DataReference.HasRecipTimebaseWaveform, DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB, DataReference.HasRawTimebaseWaveformC, DataReference.HasRawTimebaseWaveformD }, false, true, false),
                new CrankAngleSegmentsConverter(),
                new ScaleConverter()
            };

            // Used for RecipCrankAngleAlarmType. It has no waveform adding step.
            recipCrankAngleAlarmConverters = new List<IDataConverter>
            {
                new CrankAngleSegmentsAlarmConverter(),
                new ScaleConverter()
            };

            // Used for RecipAdiabaticType. RecipXAxisConverter precedes AdiabaticCurveConverter.
            recipAdiabaticConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new []{ DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB, DataReference.HasRawTimebaseWaveformC, DataReference.HasRawTimebaseWaveformD }, false, true, false),
                new RecipXAxisConverter(),
                new AdiabaticCurveConverter(),
                new ScaleConverter()
            };

            // Used for RecipFabricatedTimeType. It uses only the four raw waveforms and adds
            // SampleReplacerConverter after segmenting.
            recipFabricatedTimeConverters = new List<IDataConverter>
            {
                new WaveformAdderConverter(new []{ DataReference.HasRawTimebaseWaveformA, DataReference.HasRawTimebaseWaveformB, DataReference.HasRawTimebaseWaveformC, DataReference.HasRawTimebaseWaveformD }, false, true, false),
                new CrankAngleSegmentsConverter(),
                new SampleReplacerConverter(),
                new ScaleConverter()
            };

            // Used for SpectrumIntegratedCompType. It is spectrumCompConverters with
            // IntegratedSpectrumConverter inserted right after the FFT step.
            spectrumIntegCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new CompensationConverter(true, true),
                new StateConverter(),
                new FastFourierTransformConverter(),
                new IntegratedSpectrumConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for MultiSpectrumIntegratedCompType. Its composition is the same as
            // multiSpectrumIntegConverters.
            multiSpectrumIntegCompConverters = new List<IDataConverter>
            {
                 new ExistingDataPointsRemoverConverter(),
                 new MultipleWaveformFastFourierTransformConverter(),
                 new Integrated3dSpectrumConverter(),
                 new ScaleConverter(),
                 new TimeSeriesErrorAndStatusConverter()
            };

            // Used for SpectrumIntegratedType. It is spectrumConverters with
            // IntegratedSpectrumConverter after the FFT step.
            spectrumIntegConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new WaveformAdderConverter(new [] { DataReference.HasSpectralWaveformA, DataReference.HasSpectralWaveformB, DataReference.HasSpectralWaveform }, true, false, false),
                new FastFourierTransformConverter(),
                new IntegratedSpectrumConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for SpectrumIntegratedInvalidCompType. It is spectrumInvalidCompConverters with
            // IntegratedSpectrumConverter after the FFT step.
            spectrumIntegInvalidCompConverters = new List<IDataConverter>
            {
                new ExistingDataPointsRemoverConverter(),
                new WaveformAdderConverter(new [] { DataReference.HasSpectralWaveformA, DataReference.HasSpectralWaveformB, DataReference.HasSpectralWaveform }, true, false, true),
                new FastFourierTransformConverter(),
                new IntegratedSpectrumConverter(),
                new ScaleConverter(),
                new TimeSeriesErrorAndStatusConverter()
            };

            // Used for MultiSpectrumIntegratedType. It is multiSpectrumConverters with
            // Integrated3dSpectrumConverter after the FFT step.
            multiSpectrumIntegConverters = new List<IDataConverter>
            {
                 new ExistingDataPointsRemoverConverter(),
                 new MultipleWaveformFastFourierTransformConverter(),
                 new Integrated3dSpectrumConverter(),
                 new ScaleConverter(),
                 new TimeSeriesErrorAndStatusConverter()
            };
        }

        /// <summary>
        /// Id to (display name, converter list) lookup. It is assigned once in the static
        /// constructor and read by both interface methods.
        /// </summary>
        private static readonly IDictionary<Guid<IDataConverter>, Tuple<string, List<IDataConverter>>> DataConverterMap;

        /// <summary>
        /// Runs once before the first use of the class. An exception here, such as a bad tolerance
        /// setting or a duplicate key, leaves the type unusable for the rest of the application
        /// domain.
        /// </summary>
        static DataConverterReference()
        {
            // Must come before the map is built; otherwise every entry below that reads a static
            // field would capture null.
            SetupConverters();
            // Built with a collection initializer, which calls Add, so two entries with keys that
            // compare equal throw ArgumentException. The four curve entries build their lists
            // inline and have no static field, so a later SetupConverters call never touches them.
            DataConverterMap = new Dictionary<Guid<IDataConverter>, Tuple<string, List<IDataConverter>>>
            {
                { UserEventType, Tuple.Create("UserEventType", userEventConverters) },
                { SyncInterestingnessType, Tuple.Create("SyncInterestingnessType", interestingConverters) },
                { AsyncInterestingnessType, Tuple.Create("AsyncInterestingnessType", interestingConverters) },
                { TimeLineType, Tuple.Create("TimeLineType", timelineConverters) },
                { TraceType, Tuple.Create("TraceType", trendConverters) },
                { DirectVSpeedType, Tuple.Create("DirectVSpeedType", directVSpeedConverters) },
                { BodeType, Tuple.Create("BodeType", bodeVectorConverters) },
                { PolarType, Tuple.Create("PolarType", polarVectorConverters) },
                { WaveformFilterType, Tuple.Create("WaveformFilterType", waveformFilterConverters) },
                { WaveformFilterCompType, Tuple.Create("WaveformCompType", waveformFilterCompConverters) },
                { OrbitFilterType, Tuple.Create("OrbitFilterType", orbitFilterConverters) },
                { OrbitFilterCompType, Tuple.Create("OrbitFilterCompType", orbitFilterCompConverters) },
                { WaveformType, Tuple.Create("WaveformType", waveformConverters) },
                { OrbitType, Tuple.Create("OrbitType", orbitConverters) },
                { WaveformCompType, Tuple.Create("WaveformCompType", waveformCompConverters) },
                { OrbitCompType, Tuple.Create("OrbitCompType", orbitCompConverters) },
                { TimeType, Tuple.Create("TimeType", timeConverters) },
                { TimeFilterType, Tuple.Create("TimeFilterType", timeFilterConverters) },
                { TimeFilterCompFilterType, Tuple.Create("TimeFilterCompFilterType", timeFilterCompConverters) },
                { TimeCompFilterType, Tuple.Create("TimeCompFilterType", timeCompConverters) },
                { EventType, Tuple.Create("EventType", eventConverters) },
                { ReferenceType, Tuple.Create("ReferenceType", referenceConverters) },
                { MultiSpectrumType, Tuple.Create("MultiSpectrumType", multiSpectrumConverters) },
                { MultiSpectrumCompType, Tuple.Create("MultiSpectrumCompType", multiSpectrumCompConverters) },
                { SpectrumType, Tuple.Create("SpectrumType", spectrumConverters) },
                { SpectrumInvalidCompType, Tuple.Create("SpectrumInvalidCompType", spectrumInvalidCompConverters) },
                { SpectrumCompType, Tuple.Create("SpectrumCompType", spectrumCompConverters) },
                { ShaftCenterlineType, Tuple.Create("ShaftCenterlineType", shaftCenterlineConverters) },
                { DataTableType, Tuple.Create("DataTableType", dataTableConverters) },
                { ReferenceDataTableType, Tuple.Create("ReferenceDataTableType", referenceDataTableConverters) },
                { AssetMarkerType, Tuple.Create("AssetMarkerType", assetMarkerConverters) },
                { RodLoadCrankType, Tuple.Create("RodLoadCrankType", rodLoadConverters) },
                { RecipTimeType, Tuple.Create("RecipTimeType", recipTimeConverters) },
                { RecipCrankAngleType, Tuple.Create("RecipCrankAngleType", recipCrankAngleConverters) },
                { RecipCrankAngleAlarmType, Tuple.Create("RecipCrankAngleAlarmType", recipCrankAngleAlarmConverters) },
                { RecipAdiabaticType, Tuple.Create("RecipAdiabaticType", recipAdiabaticConverters) },
                { RecipOffsetTimeType,  Tuple.Create("RecipOffsetTimeType", recipOffsetTimeConverters) },
                { RecipFabricatedTimeType,  Tuple.Create("RecipFabricatedTimeType", recipFabricatedTimeConverters) },
                { RodPositionType, Tuple.Create("RodPositionType", rodPositionConverters) },
                { SpectrumIntegratedCompType, Tuple.Create("SpectrumIntegratedCompType", spectrumIntegCompConverters) },
                { MultiSpectrumIntegratedCompType, Tuple.Create("MultiSpectrumIntegratedCompType", multiSpectrumIntegCompConverters) },
                { SpectrumIntegratedType, Tuple.Create("SpectrumIntegratedType", spectrumIntegConverters) },
                { SpectrumIntegratedInvalidCompType, Tuple.Create("SpectrumIntegratedInvalidCompType", spectrumIntegInvalidCompConverters) },
                { MultiSpectrumIntegratedType, Tuple.Create("MultiSpectrumIntegratedType", multiSpectrumIntegConverters) },
                { IndicatorCurveType, Tuple.Create("IndicatorCurveType", new List<IDataConverter>
                    {
                        new IndicatorConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                { StaticCurveType, Tuple.Create("StaticCurveType", new List<IDataConverter>
                    {
                        new StaticCurveConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                { SurgeCurveType, Tuple.Create("SurgeCurveType", new List<IDataConverter>
                    {
                        new ArrayLineConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                { OperatingPointCurveType, Tuple.Create("OperatingPointCurveType", new List<IDataConverter>
                    {
                        new CompressorCursorTrailConverter(),
                        new TimeSeriesErrorAndStatusConverter()
                    })
                },
                { AirGapType, Tuple.Create("AirGapType", airGapConverters) },
                { RotorProfileType, Tuple.Create("RotorProfileType", rotorProfileConverters) },
                { StatorProfileType, Tuple.Create("StatorProfileType", statorProfileConverters) }
            };
            // Placed after the map exists, so the registered provider can answer lookups
            // immediately.
            Trace.DataConverterProvider = new DataConverterReference();
        }

        /// <summary>
        /// Needs no setup because every member reads static state that the static constructor has
        /// already built.
        /// </summary>
        public DataConverterReference() 
        {
        }

        /// <summary>
        /// Returns the ordered converter list for an id, with the id passed by read-only reference.
        /// </summary>
        public IList<IDataConverter> GetDataConverters(in Guid<IDataConverter> converterTypeId)
        {
            // TryGetValue avoids the KeyNotFoundException an indexer would throw for an unknown
            // id.
            if (!DataConverterMap.TryGetValue(converterTypeId, out Tuple<string, List<IDataConverter>> converters))
            {
                // An unknown id yields a new empty list on each call rather than null, so callers
                // can iterate without a null check.
                return new List<IDataConverter>();
            }
            // Returns the stored list object itself rather than a copy. Every caller asking for
            // the same id gets the same instance, and SyncInterestingnessType and
            // AsyncInterestingnessType even share one.
            return converters.Item2;
        }

        /// <summary>
        /// Lists every map entry as a pair of its display name and its id boxed as object, building
        /// a new list on each call.
        /// </summary>
        public List<Tuple<string, object>> GetOptions()
        {
            // Pair order follows Dictionary enumeration, which the Dictionary type does not
            // promise to match insertion order.
            return DataConverterMap.Select(kv => Tuple.Create(kv.Value.Item1, (object)kv.Key)).ToList();
        }
    }
}
