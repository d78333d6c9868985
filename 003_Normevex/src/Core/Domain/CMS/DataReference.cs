/*
 * Defines fixed Guid identifiers for kinds of data reference, an English-name lookup for most of
 * them, and predicates that sort a Guid into categories by exact value equality. The Guids are
 * parsed once during type initialization, and the static constructor then fills
 * ReferenceEnglishMap. Callers pass any reference Guid to the Is* methods, which return false for
 * anything they do not list. The categories overlap, so several predicates can be true for the
 * same Guid.
 */
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
namespace Normevex.Core.Domain.CMS
{
    public class DataReference
    {
        /// <summary>
        /// Filled only by the static constructor, mapping each registered Guid to its field name as
        /// text. HasPerformanceCurveXPoints, HasPerformanceCurveYPoints, HasSingleXIndicator,
        /// HasSingleYIndicator, HasIndicatorValue and ResetValue are never added. An indexer lookup
        /// of those throws KeyNotFoundException, while TryGetValue returns false. Only the field
        /// reference is readonly; the dictionary contents can still be changed by any code that
        /// reaches it.
        /// </summary>
        public static readonly Dictionary<Guid, string> ReferenceEnglishMap = new Dictionary<Guid, string>();

        //Static Data Values
        public static readonly Guid HasSingleX = new Guid("DDCE59A6-86E7-4FE7-B13B-07D1D3CF0A62");
        /// <summary>
        /// Each Guid is parsed from its string literal during type initialization. A literal that
        /// Guid cannot parse throws FormatException there, which surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        public static readonly Guid HasSingleY = new Guid("244C22A4-5D92-4CF2-8A10-3CEA19254B7C");
        public static readonly Guid HasValue = new Guid("5EA6693A-C4B3-4D59-8D3E-01497CE0BEF2");
        public static readonly Guid HasSampleSpeed = new Guid("888A3866-C5BB-4C04-9BDB-2E904FA06FF6");

        public static readonly Guid HasPerformanceCurveXPoints = new Guid("D61BE92C-317A-405C-974A-6A45F6DC1F5F");
        public static readonly Guid HasPerformanceCurveYPoints = new Guid("DEE60378-DBAB-4C2A-BDEE-4135766B7B28");

        /// <summary>
        /// These three indicator Guids match none of the Is* methods below, so every predicate
        /// returns false for them.
        /// </summary>
        public static readonly Guid HasSingleXIndicator = new Guid("0526AE0E-D0B3-491E-8A91-C755ACE50646");
        public static readonly Guid HasSingleYIndicator = new Guid("1C1FEA7A-BEFC-4D66-BC76-105C3B39A20B");
        public static readonly Guid HasIndicatorValue = new Guid("70CA5F0B-1CD4-431B-9160-F5EDCCEAC7F2");

        /// <summary>
        /// HasManyValues is a many-static reference and a static data source, but IsTransient
        /// rejects it while accepting the A and B variants.
        /// </summary>
        public static readonly Guid HasManyValues = new Guid("29E71D91-FE54-4C6B-9685-DBDC7CBCCF83");

        /// <summary>
        /// IsPhase matches only HasManyPhase and HasManyPhaseValues; the single HasPhase is classed
        /// as a single-value reference and a static data source instead.
        /// </summary>
        public static readonly Guid HasPhase = new Guid("F0B65B9F-BEAD-4205-ADCD-F74E1C184757");
        public static readonly Guid HasManyPhase = new Guid("FCDB13EA-EEAC-450D-B5F7-7DDF1E0614D0");
        public static readonly Guid HasManyPhaseValues = new Guid("2167001C-80BB-497D-A4A2-42BBFD5BB7FB");

        /// <summary>
        /// HasManyAmplitudes is transient and many-static; HasAmplitude is a single value and a
        /// static data source.
        /// </summary>
        public static readonly Guid HasAmplitude = new Guid("34B12F56-BB94-484E-87E6-6E575CE0042E");
        public static readonly Guid HasManyAmplitudes = new Guid("503B293F-43C6-46EC-8FFE-C774868CA1A1");

        /// <summary>
        /// HasTimebaseWaveform and HasSpectralWaveform are single-value references.
        /// HasManyWaveforms is not, yet IsSpectralWaveformReference still accepts it through
        /// IsManyWaveformReference.
        /// </summary>
        public static readonly Guid HasTimebaseWaveform = new Guid("D451CAFB-B8ED-40C2-85C6-5E6AE56DC1A4");
        public static readonly Guid HasSpectralWaveform = new Guid("F743B4D4-BE36-4378-B221-307510568B31");
        public static readonly Guid HasManyWaveforms = new Guid("77F4F071-FF98-4F44-90E3-1EEB16FD5129");

        /// <summary>
        /// IsSpeed accepts HasSpeed, HasManySpeeds and HasAssociatedSpeed; IsSpeedReference adds
        /// HasFilteredSpeed and HasSampleSpeed to those.
        /// </summary>
        public static readonly Guid HasSpeed = new Guid("4042D89C-A257-4ACB-8E25-933E4AD2276E");
        public static readonly Guid HasManySpeeds = new Guid("094B0D5C-B972-4225-B321-D09E28F8BF70");
        public static readonly Guid HasManyInterestingnesses = new Guid("A814D60C-02E6-45E2-8CAC-45AC9DC13BDF");
        public static readonly Guid HasAssociatedSpeed = new Guid("037F9997-13D6-4A83-9E7D-CD963DA725F3");
        /// <summary>
        /// Parsed from a lower-case literal; Guid parsing ignores case, so equality checks compare
        /// the value, not the spelling.
        /// </summary>
        public static readonly Guid HasRecipTimebaseWaveform = new Guid("87a89f75-6f59-4336-93a2-c2f7984120d1");

        /// <summary>
        /// Being const, this string is compiled into each caller, so callers must be rebuilt after
        /// a change.
        /// </summary>
        public const string ChildSourceScaledData = "ScaledData";

        /// <summary>
        /// No Is* method below matches any Guid from HasData through ResetValue; of these, only
        /// ResetValue is also missing from ReferenceEnglishMap.
        /// </summary>
        public static readonly Guid HasData = new Guid("4B7E8F4B-60EB-4288-B9D8-906363B4AE67");
        public static readonly Guid HasWaveformData = new Guid("9492DFAF-A862-4173-93A2-E066ED8828DC");
        public static readonly Guid HasInterestingness = new Guid("EAE5A361-A627-4B82-B75B-136E5A65F217");
        public static readonly Guid HasStatus = new Guid("C708459C-122D-45A8-AAEB-C596CBC44670");
        public static readonly Guid HasHeartbeat = new Guid("D855579C-FA7C-4F28-A81B-F1279D5DC66D");
        public static readonly Guid HasHeartbeatAttribute = new Guid("3B14981B-1CA2-4381-8DD1-927208E5032B");
        public static readonly Guid HasAlarmEventSequence = new Guid("C0124697-31EC-4620-8E1F-396CD78D2F1C");
        public static readonly Guid HasSystemEventSequence = new Guid("1259041E-9252-412D-9F9B-C4B9B7CB7E44");
        public static readonly Guid HasEvent = new Guid("52DBF9C2-D304-45CD-B27D-52C3EBDBBCBF");
        public static readonly Guid HasReference = new Guid("D25C94D2-7E7A-487D-86BC-906511A251C9");
        public static readonly Guid HasTimestamp = new Guid("70F29111-439A-490F-AAC7-E0D7F3C69ED0");
        public static readonly Guid ResetValue = new Guid("935896DC-65C7-47A5-881C-F2B86ACC7B33");

        /// <summary>
        /// The A/B phase and amplitude Guids are filtered timebase references, single-value
        /// references and static data sources at once.
        /// </summary>
        public static readonly Guid HasPhaseA = new Guid("41B151B4-50F8-4688-8F8E-E302F8BCD7B1");
        public static readonly Guid HasAmplitudeA = new Guid("FE11CF24-32C7-498B-998C-5796770B82F1");
        public static readonly Guid HasPhaseB = new Guid("FC2A5662-4EA4-4BCE-A5F8-6199E11F64E8");
        public static readonly Guid HasAmplitudeB = new Guid("AED12462-A233-4F00-A97D-8E396C55B237");
        public static readonly Guid HasFilteredSpeed = new Guid("2A7F6CF6-9E17-464F-9511-8B468DCAF0D9");
        public static readonly Guid HasTimebaseWaveformA = new Guid("F1E17DB3-3315-439E-BCB7-F0D8322A57FB");
        public static readonly Guid HasTimebaseWaveformB = new Guid("95E555A5-5D5B-4D3B-9BC0-4F4F9E177D41");
        /// <summary>
        /// Raw timebase A and B (with C and D below) make up both the DC-coupled set and the recip
        /// raw set. They are single-value references but not timebase waveform references.
        /// </summary>
        public static readonly Guid HasRawTimebaseWaveformA = new Guid("FA238F17-36C1-4E52-9044-09A7245F5E1C");
        public static readonly Guid HasRawTimebaseWaveformB = new Guid("AF8C4BAC-B700-4A34-AE84-86A3F0162EDE");
        /// <summary>
        /// Spectral A/B and raw spectral A/B are single-value and spectral references.
        /// </summary>
        public static readonly Guid HasSpectralWaveformA = new Guid("3AB0965B-7B20-452E-B47A-1B62143578A2");
        public static readonly Guid HasSpectralWaveformB = new Guid("7BBE3E79-17CE-4577-B0BF-C0BA54AB892E");
        public static readonly Guid HasRawSpectralWaveformA = new Guid("41C8DCA1-9585-42D5-A82F-980A69D32477");
        public static readonly Guid HasRawSpectralWaveformB = new Guid("CFB3B190-DF31-46A3-8B50-534B535757DB");
        /// <summary>
        /// ManyWaveformsA/B are many-waveform, and so spectral, references. ManyValuesA/B are
        /// transient. The non-transient A/B pair is compressor map data and a static data source,
        /// but neither transient nor many-static.
        /// </summary>
        public static readonly Guid HasManyWaveformsA = new Guid("C356853F-047E-440B-80BB-F31ED3C7E535");
        public static readonly Guid HasManyWaveformsB = new Guid("080424B6-9F59-464F-86E3-C475EA6B7BDC");
        public static readonly Guid HasManyValuesA = new Guid("3B8DF49A-17AF-4FA2-AE76-CDB7115E6820");
        public static readonly Guid HasManyValuesB = new Guid("CB34EF37-ABA1-4A11-96FB-90396EA4B873");
        public static readonly Guid HasManyNonTransientValuesA = new Guid("4b08d2f4-156d-4bf5-890b-200daa70581f");
        public static readonly Guid HasManyNonTransientValuesB = new Guid("d9bb427e-f608-4669-853c-baf77e0c2339");
        public static readonly Guid HasRawTimebaseWaveformC = new Guid("3AC98F18-7D13-4128-8305-2DD987602A43");
        public static readonly Guid HasRawTimebaseWaveformD = new Guid("DAFF4C47-F553-4A46-A521-60022E2F501C");

        /// <summary>
        /// HasManyReferences and HasManyAlarmEvents match no predicate; HasManyAnnotations and
        /// HasManyStates are the many-event references and static data sources.
        /// </summary>
        public static readonly Guid HasManyReferences = new Guid("C452844F-935D-40F0-BBE0-4849A598B7FD");
        public static readonly Guid HasManyAlarmEvents = new Guid("3F9E1286-B381-42C1-8175-1C49D8EA3706");
        public static readonly Guid HasManyAnnotations = new Guid("6C0B889A-8AC3-41F7-95FE-31722257C09A");
        public static readonly Guid HasManyStates = new Guid("FCA16806-F6E6-4A3B-BE20-686C6CE59EAE");

        /// <summary>
        /// The test waveforms are the only file data sources and match no other predicate.
        /// </summary>
        public static readonly Guid HasTestWaveformA = new Guid("E627C18E-1CA2-4CE0-9037-7FF8FDE8D766");
        public static readonly Guid HasTestWaveformB = new Guid("8992A958-1708-4AB3-89C9-9491F81D1CCD");

        /// <summary>
        /// HasAttribute is both a single-value reference and a static data source; HasAsset matches
        /// no predicate.
        /// </summary>
        public static readonly Guid HasAttribute = new Guid("8D0ADABE-3E2D-4110-85BE-3F8DE2B2AB40");
        public static readonly Guid HasAsset = new Guid("BAD8BAB8-7943-429F-9D38-A6BEB84FF227");

        /// <summary>
        /// Runs after every static field initializer above, so all Guids already hold their parsed
        /// values when they are added. Dictionary.Add throws ArgumentException on a repeated key,
        /// which would surface as TypeInitializationException. Each Guid must therefore be added
        /// once, and all Guid values must differ.
        /// </summary>
        static DataReference()
        {
            ReferenceEnglishMap.Add(HasSingleX, "HasSingleX");
            ReferenceEnglishMap.Add(HasSingleY, "HasSingleY");
            ReferenceEnglishMap.Add(HasValue, "HasValue");
            ReferenceEnglishMap.Add(HasSampleSpeed, "HasSampleSpeed");
            ReferenceEnglishMap.Add(HasManyValues, "HasManyValues");
            ReferenceEnglishMap.Add(HasPhase, "HasPhase");
            ReferenceEnglishMap.Add(HasManyPhase, "HasManyPhase");
            ReferenceEnglishMap.Add(HasManyPhaseValues, "HasManyPhaseValues");
            ReferenceEnglishMap.Add(HasAmplitude, "HasAmplitude");
            ReferenceEnglishMap.Add(HasManyAmplitudes, "HasManyAmplitudes");
            ReferenceEnglishMap.Add(HasTimebaseWaveform, "HasTimebaseWaveform");
            ReferenceEnglishMap.Add(HasSpectralWaveform, "HasSpectralWaveform");
            ReferenceEnglishMap.Add(HasManyWaveforms, "HasManyWaveforms");
            ReferenceEnglishMap.Add(HasSpeed, "HasSpeed");
            ReferenceEnglishMap.Add(HasManySpeeds, "HasManySpeeds");
            ReferenceEnglishMap.Add(HasManyInterestingnesses, "HasManyInterestingnesses");
            ReferenceEnglishMap.Add(HasAssociatedSpeed, "HasAssociatedSpeed");
            ReferenceEnglishMap.Add(HasData, "HasData");
            ReferenceEnglishMap.Add(HasWaveformData, "HasWaveformData");
            ReferenceEnglishMap.Add(HasInterestingness, "HasInterestingness");
            ReferenceEnglishMap.Add(HasStatus, "HasStatus");
            ReferenceEnglishMap.Add(HasHeartbeat, "HasHeartbeat");
            ReferenceEnglishMap.Add(HasHeartbeatAttribute, "HasHeartbeatAttribute");
            ReferenceEnglishMap.Add(HasAlarmEventSequence, "HasAlarmEventSequence");
            ReferenceEnglishMap.Add(HasSystemEventSequence, "HasSystemEventSequence");
            ReferenceEnglishMap.Add(HasEvent, "HasEvent");
            ReferenceEnglishMap.Add(HasReference, "HasReference");
            ReferenceEnglishMap.Add(HasTimestamp, "HasTimestamp");
            ReferenceEnglishMap.Add(HasPhaseA, "HasPhaseA");
            ReferenceEnglishMap.Add(HasAmplitudeA, "HasAmplitudeA");
            ReferenceEnglishMap.Add(HasPhaseB, "HasPhaseB");
            ReferenceEnglishMap.Add(HasAmplitudeB, "HasAmplitudeB");
            ReferenceEnglishMap.Add(HasFilteredSpeed, "HasFilteredSpeed");
            ReferenceEnglishMap.Add(HasTimebaseWaveformA, "HasTimebaseWaveformA");
            ReferenceEnglishMap.Add(HasTimebaseWaveformB, "HasTimebaseWaveformB");
            ReferenceEnglishMap.Add(HasRawTimebaseWaveformA, "HasRawTimebaseWaveformA");
            ReferenceEnglishMap.Add(HasRawTimebaseWaveformB, "HasRawTimebaseWaveformB");
            ReferenceEnglishMap.Add(HasSpectralWaveformA, "HasSpectralWaveformA");
            ReferenceEnglishMap.Add(HasSpectralWaveformB, "HasSpectralWaveformB");
            ReferenceEnglishMap.Add(HasRawSpectralWaveformA, "HasRawSpectralWaveformA");
            ReferenceEnglishMap.Add(HasRawSpectralWaveformB, "HasRawSpectralWaveformB");
            ReferenceEnglishMap.Add(HasManyWaveformsA, "HasManyWaveformsA");
            ReferenceEnglishMap.Add(HasManyWaveformsB, "HasManyWaveformsB");
            ReferenceEnglishMap.Add(HasManyValuesA, "HasManyValuesA");
            ReferenceEnglishMap.Add(HasManyValuesB, "HasManyValuesB");
            ReferenceEnglishMap.Add(HasManyNonTransientValuesA, "HasManyNonTransientValuesA");
            ReferenceEnglishMap.Add(HasManyNonTransientValuesB, "HasManyNonTransientValuesB");
            ReferenceEnglishMap.Add(HasRawTimebaseWaveformC, "HasRawTimebaseWaveformC");
            ReferenceEnglishMap.Add(HasRawTimebaseWaveformD, "HasRawTimebaseWaveformD");
            ReferenceEnglishMap.Add(HasManyReferences, "HasManyReferences");
            ReferenceEnglishMap.Add(HasManyAlarmEvents, "HasManyAlarmEvents");
            ReferenceEnglishMap.Add(HasTestWaveformA, "HasTestWaveformA");
            ReferenceEnglishMap.Add(HasTestWaveformB, "HasTestWaveformB");
            ReferenceEnglishMap.Add(HasAttribute, "HasAttribute");
            ReferenceEnglishMap.Add(HasAsset, "HasAsset");
            ReferenceEnglishMap.Add(HasManyStates, "HasManyStates");
            ReferenceEnglishMap.Add(HasManyAnnotations, "HasManyAnnotations");
            ReferenceEnglishMap.Add(HasRecipTimebaseWaveform, "HasRecipTimebaseWaveform");
        }

        /// <summary>
        /// Narrower than IsSpeedReference: HasFilteredSpeed and HasSampleSpeed return false here.
        /// </summary>
        public static bool IsSpeed(Guid referenceId)
        {
            return referenceId == HasSpeed || referenceId == HasManySpeeds
                || referenceId == HasAssociatedSpeed;
        }

        /// <summary>
        /// HasManyValues and HasManyPhaseValues return false here. Every Guid that is true here is
        /// also true for IsManyStaticReference and IsStaticDataSource.
        /// </summary>
        public static bool IsTransient(Guid referenceId)
        {
            return referenceId == HasManyPhase || referenceId == HasManyAmplitudes ||
                referenceId == HasManyValuesA || referenceId == HasManyValuesB;
        }

        /// <summary>
        /// The single-phase Guids HasPhase, HasPhaseA and HasPhaseB return false here.
        /// </summary>
        public static bool IsPhase(Guid referenceId)
        {
            return referenceId == HasManyPhase
                || referenceId == HasManyPhaseValues;
        }

        /// <summary>
        /// IsSpectralWaveformReference also calls this, so these three Guids count as spectral too.
        /// </summary>
        public static bool IsManyWaveformReference(Guid referenceId)
        {
            return referenceId == HasManyWaveforms
                || referenceId == HasManyWaveformsA
                || referenceId == HasManyWaveformsB;
        }

        /// <summary>
        /// The raw timebase A–D Guids plus HasRecipTimebaseWaveform; IsRecipRawWaveformReference is
        /// the same set without the last one.
        /// </summary>
        public static bool IsRecipWaveformReference(Guid referenceId)
        {
            return referenceId == HasRawTimebaseWaveformA ||
            referenceId == HasRawTimebaseWaveformB ||
            referenceId == HasRawTimebaseWaveformC ||
            referenceId == HasRawTimebaseWaveformD ||
            referenceId == HasRecipTimebaseWaveform;
        }

        /// <summary>
        /// Same four Guids as IsDCCoupled; the two lists are kept separately, so a change to one
        /// does not reach the other.
        /// </summary>
        public static bool IsRecipRawWaveformReference(Guid referenceId)
        {
            return 
            referenceId == HasRawTimebaseWaveformA ||
            referenceId == HasRawTimebaseWaveformB ||
            referenceId == HasRawTimebaseWaveformC ||
            referenceId == HasRawTimebaseWaveformD;
        }

        /// <summary>
        /// Only the three non-raw timebase Guids; the raw A–D and recip Guids return false here.
        /// </summary>
        public static bool IsTimebaseWaveformReference(Guid referenceId)
        {
            return referenceId == HasTimebaseWaveform ||
                referenceId == HasTimebaseWaveformA ||
                referenceId == HasTimebaseWaveformB;
        }

        /// <summary>
        /// Matches the A/B phase and amplitude Guids, not HasPhase or HasAmplitude.
        /// </summary>
        public static bool IsFilteredTimebaseWaveformReference(Guid referenceId)
        {
            return referenceId == HasPhaseA ||
                referenceId == HasPhaseB ||
                referenceId == HasAmplitudeA ||
                referenceId == HasAmplitudeB;
        }

        /// <summary>
        /// Via IsManyWaveformReference, HasManyWaveforms returns true here even though
        /// IsSingleValueReference returns false for it.
        /// </summary>
        public static bool IsSpectralWaveformReference(Guid referenceId)
        {
            return referenceId == HasSpectralWaveform ||
                referenceId == HasSpectralWaveformA ||
                referenceId == HasSpectralWaveformB ||
                referenceId == HasRawSpectralWaveformA ||
                referenceId == HasRawSpectralWaveformB ||
                IsManyWaveformReference(referenceId);
        }

        /// <summary>
        /// Seven Guids. The non-transient A/B pair is excluded even though IsStaticDataSource
        /// accepts it.
        /// </summary>
        public static bool IsManyStaticReference(Guid referenceId)
        {
            return referenceId == HasManyValues ||
                referenceId == HasManyPhase ||
                referenceId == HasManyPhaseValues ||
                referenceId == HasManyAmplitudes ||
                referenceId == HasManySpeeds ||
                referenceId == HasManyValuesA ||
                referenceId == HasManyValuesB;
        }

        /// <summary>
        /// Covers scalar values and single waveforms alike. Every Guid accepted by
        /// IsTimebaseWaveformReference, IsRecipWaveformReference or
        /// IsFilteredTimebaseWaveformReference is true here. So is every spectral Guid except the
        /// three many-waveform ones.
        /// </summary>
        public static bool IsSingleValueReference(Guid referenceId)
        {
            return referenceId == HasSingleX ||
                referenceId == HasSingleY ||
                referenceId == HasValue ||
                referenceId == HasSampleSpeed ||
                referenceId == HasPhase ||
                referenceId == HasAmplitude ||
                referenceId == HasTimebaseWaveform ||
                referenceId == HasTimebaseWaveformA ||
                referenceId == HasTimebaseWaveformB ||
                referenceId == HasRawTimebaseWaveformA ||
                referenceId == HasRawTimebaseWaveformB ||
                referenceId == HasRawTimebaseWaveformC ||
                referenceId == HasRawTimebaseWaveformD ||
                referenceId == HasSpectralWaveform ||
                referenceId == HasSpectralWaveformA ||
                referenceId == HasSpectralWaveformB ||
                referenceId == HasRawSpectralWaveformA ||
                referenceId == HasRawSpectralWaveformB ||
                referenceId == HasSpeed ||
                referenceId == HasAssociatedSpeed ||
                referenceId == HasPhaseA ||
                referenceId == HasPhaseB ||
                referenceId == HasAmplitudeA ||
                referenceId == HasAmplitudeB ||
                referenceId == HasAttribute ||
                referenceId == HasFilteredSpeed ||
                referenceId == HasRecipTimebaseWaveform;
        }

        /// <summary>
        /// Identical set to IsRecipRawWaveformReference.
        /// </summary>
        public static bool IsDCCoupled(Guid referenceId)
        {
            return referenceId == HasRawTimebaseWaveformA ||
                referenceId == HasRawTimebaseWaveformB ||
                referenceId == HasRawTimebaseWaveformC ||
                referenceId == HasRawTimebaseWaveformD;
        }

        /// <summary>
        /// A superset of IsSpeed, adding HasFilteredSpeed and HasSampleSpeed.
        /// </summary>
        public static bool IsSpeedReference(Guid referenceId)
        {
            return referenceId == HasSpeed
                || referenceId == HasManySpeeds
                || referenceId == HasFilteredSpeed
                || referenceId == HasAssociatedSpeed
                || referenceId == HasSampleSpeed;
        }

        /// <summary>
        /// Every Guid accepted by IsManyStaticReference, IsManyEventReference, IsCompressorMapData
        /// or IsFilteredTimebaseWaveformReference is true here. HasSpeed, HasAssociatedSpeed and
        /// all waveform Guids return false.
        /// </summary>
        public static bool IsStaticDataSource(Guid referenceId)
        {
            return referenceId == HasSingleX ||
                referenceId == HasSingleY ||
                referenceId == HasValue ||
                referenceId == HasSampleSpeed ||
                referenceId == HasPhase ||
                referenceId == HasAmplitude ||
                referenceId == HasPhaseA ||
                referenceId == HasPhaseB ||
                referenceId == HasAmplitudeA ||
                referenceId == HasAmplitudeB ||
                referenceId == HasFilteredSpeed ||
                referenceId == HasManyValues ||
                referenceId == HasManyPhase ||
                referenceId == HasManyPhaseValues ||
                referenceId == HasManyAmplitudes ||
                referenceId == HasManySpeeds ||
                referenceId == HasManyValuesA ||
                referenceId == HasManyValuesB ||
                referenceId == HasAttribute ||
                referenceId == HasManyInterestingnesses ||
                referenceId == HasManyNonTransientValuesA ||
                referenceId == HasManyNonTransientValuesB ||
                referenceId == HasManyAnnotations ||
                referenceId == HasManyStates;
        }

        /// <summary>
        /// These two Guids are also static data sources.
        /// </summary>
        public static bool IsManyEventReference(Guid referenceId)
        {
            return referenceId == HasManyAnnotations ||
                referenceId == HasManyStates;
        }

        public static bool IsFileDataSource(Guid referenceId)
        {
            return referenceId == HasTestWaveformA || referenceId == HasTestWaveformB;
        }

        /// <summary>
        /// The non-transient A/B pair, which IsTransient rejects.
        /// </summary>
        public static bool IsCompressorMapData(Guid referenceId)
        {
            return referenceId == HasManyNonTransientValuesA || referenceId == HasManyNonTransientValuesB;
        }
    }
}
