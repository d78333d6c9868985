/*
 * Waveform is a stored record describing how a measurement's waveform is captured: the owning
 * measurement's id, a sample rate and a waveform length in samples. Its parent measurement and
 * that measurement's channel decide which rates and lengths are offered and checked. The rates
 * come from enumerations picked by whether the measurement type is synchronous (per revolution) or
 * asynchronous (per second). Changing SampleRate under active record re-runs validation on every
 * waveform tied to the same reciprocating throw. GetValidations runs the checks in a fixed order:
 * each pair check first records the partner's id and an error flag, and the paired advisory check
 * after it reads them.
 */
namespace Normevex.Core.Domain.DataRecords
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Windows;
    using Interfaces;
    using Model.Meta;
    using Model;
    using ProtoBuf;
    using SubSonic.SqlGeneration.Schema;
    using Interfaces;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Extensions;
    using Normevex.Core.Model.Meta;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.CommunicationDevice;

    #endregion

    /// <summary>
    /// The record is serialized by data contract and protobuf, with three protobuf-numbered
    /// columns. Helper and display properties are kept out of both serializers and the SubSonic
    /// schema by their ignore attributes.
    /// </summary>
    [Aggregate]
    [DataContract]
    [ProtoContract]
    public class Waveform : Record, INavigable, IAsset
    {
        #region constants

        /// <summary>
        /// String keys, not text. They are passed to StringTable.Get or Translate to fetch messages
        /// and unit labels, and several also serve as the rule or check names passed to Advisory.
        /// </summary>
        public const string
            InvalidSampleRateSelection                      = "InvalidSampleRateSelection",
            ValidSampleRateSelection                        = "ValidSampleRateSelection",
            SampleRateSelectionCheck                        = "SampleRateSelectionCheck",
            RecipAssociatedVibrationSampleRateSelectionCheck= "RecipAssociatedVibrationSampleRateSelectionCheck",
            SelectedSampleRateNotAvailable                  = "SelectedSampleRateNotAvailable",
            AllWaveformsOnThrowMustHaveSameSampleRate       = "AllWaveformsOnThrowMustHaveSameSampleRate",
            InvalidSampleSizeSelection                      = "InvalidSampleSizeSelection",
            InvalidSampleSizeSelectionFrontPanel            = "InvalidSampleSizeSelectionFrontPanel",
            ValidSampleSizeSelection                        = "ValidSampleSizeSelection",
            SampleSizeSelectionCheck                        = "SampleSizeSelectionCheck",
            DoesNotSupportWaveforms                         = "DoesNotSupportWaveforms",
            SupportsWaveformsCheck                          = "SupportsWaveformsCheck",
            SupportsWaveforms                               = "SupportsWaveforms",
            InvalidPairWaveformConfiguration                = "InvalidPairWaveformConfiguration",
            PairedWaveformConfigurationCheck                = "PairedWaveformConfigurationCheck",
            ValidPairedWaveformConfiguration                = "ValidPairedWaveformConfiguration",
            InvalidPairAsyncWaveformConfiguration           = "InvalidPairAsyncWaveformConfiguration",
            PairedAsyncWaveformConfigurationCheck           = "PairedAysncWaveformConfigurationCheck",
            ValidPairedAsyncWaveformConfiguration           = "ValidPairedAsyncWaveformConfiguration",
            Sec                                             = "Sec",
            Revs                                            = "Revolutions",
            FrequencyFormat                                 = "FrequencyFormat",
            OrdersFormatTwoDecimals                         = "OrdersFormatTwoDecimals";

        /// <summary>
        /// Divisor that turns a sample rate into a spectrum span, and a waveform length into a
        /// spectral size. For example, 2560 samples per second gives a span of 1000, and 1024
        /// samples gives a size of 400.
        /// </summary>
        public const float SampleRateToSpanFactor = 2.56f;
        #endregion

        #region parents

        /// <summary>
        /// The owning measurement is fetched lazily from the store by MeasurementId through
        /// Resolve. Assigning it goes through Cache under the same name, so a later read can be
        /// answered without the store lookup.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public Measurement Parent { get { return Resolve(() => Store.Single<Measurement>(MeasurementId), nameof(Parent)); } set { Cache(value, nameof(Parent)); } }

        #endregion

        #region fields

        /// <summary>
        /// Backing fields for the three columns. CollectionDuration reads sampleRate and
        /// waveformLength directly rather than through the properties.
        /// </summary>
        Guid measurementId;
        float sampleRate;
        int waveformLength;

        #endregion

        #region db columns

        [DataMember]
        [ProtoMember(1)]
        public Guid MeasurementId { get { return measurementId; } set { Set(ref measurementId, value, nameof(MeasurementId)); } }

        /// <summary>
        /// Sample count per second for asynchronous measurements, or per revolution for synchronous
        /// ones, going by SampleRateUnit.
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public float SampleRate
        {
            get
            {
                return sampleRate;
            }
            // Besides storing the value, the setter keeps the throw-wide rule current: changing
            // one waveform's rate can make its siblings on the same throw valid or invalid.
            set
            {
                Set(ref sampleRate, value, nameof(SampleRate));

                // Revalidation happens only when active-record mode is on and a store is attached;
                // a plain assignment, such as during deserialization, only stores the value.
                if (UseActiveRecord && Store.IsNotNull())
                {
                    // The channel is the measurement's parent. If the measurement or channel is
                    // missing, nothing is revalidated.
                    var parentChannel = Parent?.Parent;
                    if (parentChannel.IsNotNull())
                    {
                        var associatedRecipThrow = Store.All(new RecipThrow()).FirstOrDefault(r => r.Id == parentChannel.AssociatedRecipId);
                        if (associatedRecipThrow.IsNotNull())
                        {
                            // Picks every waveform in the store, this one included, whose channel
                            // points at the same throw. ToList takes a snapshot first, so the
                            // query is finished before any validation runs.
                            foreach (var waveform in Store.All(new Waveform()).Where(w => w.Parent.Parent.AssociatedRecipId == associatedRecipThrow.Id).ToList())
                            {
                                Engine.Validate(waveform);
                            }
                        }
                    }
                }
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public int WaveformLength { get { return waveformLength; } set { Set(ref waveformLength, value, nameof(WaveformLength)); } }
        #endregion

        #region properties

        /// <summary>
        /// Shows the stored length as the WaveformLength enum. The setter silently ignores any
        /// value not listed in AvailableWaveformLength, leaving the length unchanged.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public WaveformLength SafeWaveformLength { get { return (WaveformLength)waveformLength; }
                                                   set
                                                   {
                                                        if (AvailableWaveformLength.Any(wfl => wfl.Item2 == (int)value)) {
                                                            WaveformLength = (int)value;     
                                                        }
                                                   }
                                                 }

        /// <summary>
        /// Integer view of SampleRate; the getter truncates, so 256.9 reads as 256. Because
        /// &amp;&amp; binds tighter than ||, a value is accepted if it is in
        /// AvailableWaveformSampleRate. It is also accepted if, under active record, the channel is
        /// a vibration channel tied to a recip and the value is in RecipAdditionalSampleRates.
        /// Anything else is dropped without error.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public int SafeWaveformSampleRate2
        {
            get { return (int)SampleRate;}
            set 
            {
                if (AvailableWaveformSampleRate.Any(wfsr => wfsr.Item2 == value) || 
                    UseActiveRecord && Parent.IsNotNull() && Parent.Parent.IsNotNull() &&
                    Channel.IsVibrationChannelAssociatedWithRecip(Store, Parent.Parent) &&
                    MeasurementRecordView.RecipAdditionalSampleRates.Any(wfsr => wfsr.Item2 == value)
                    ) {
                    SampleRate = value;
                }
            }
        }

        /// <summary>
        /// Same gate as SafeWaveformSampleRate2, but the value is typed as the WaveformSampleRates
        /// enum and compared by its integer value.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public WaveformSampleRates SafeWaveformSampleRate
        {
            get { return (WaveformSampleRates) SampleRate; }
            set 
            { 
                if (AvailableWaveformSampleRate.Any(wfsr => wfsr.Item2 == (int)value) ||
                    UseActiveRecord && Parent.IsNotNull() && Parent.Parent.IsNotNull() &&
                    Channel.IsVibrationChannelAssociatedWithRecip(Store, Parent.Parent) &&
                    MeasurementRecordView.RecipAdditionalSampleRates.Any(wfsr => wfsr.Item2 == (int)value)
                    ) {
                    SampleRate = (int)value;
                }
            }
        }

        /// <summary>
        /// Choices as (label, value) tuples built from the WaveformLength enumeration. A value
        /// stored through the setter is cached under the same name that the getter passes to
        /// Resolve.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableWaveformLength
        {
            get {
                return Resolve(() => Enumeration.BuildResult(typeof(WaveformLength), true), nameof(AvailableWaveformLength)); 
            }
            set { Cache(value, nameof(AvailableWaveformLength)); }
        }

        /// <summary>
        /// Pairs each available length with a label giving its spectral size, which is the length
        /// divided by 2.56 and rounded. For example, 2048 gives "800" and 1000 gives
        /// Math.Round(390.625) = "391". The tuple value stays the original length, so a selection
        /// maps straight back to a WaveformLength.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableSpectralSize
        {
            get
            {
                return Resolve(() => { 
                    return AvailableWaveformLength.Select(i=> new Tuple<string,int>(Math.Round(i.Item2/SampleRateToSpanFactor).ToString(), i.Item2));
                }, nameof(AvailableSpectralSize)); 
            }
            set { Cache(value, nameof(AvailableSpectralSize)); }
        }


        /// <summary>
        /// Sample rate choices depend on the parent measurement and its channel type.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableWaveformSampleRate
        {
            get
            {
                // A synchronous measurement on a hydro rotor shape channel or a newer recip
                // channel gets the SyncRecip rates. Other synchronous channels get the full sync
                // list if they support the 720 rate, and the basic sync list if not. A measurement
                // with no meta, or an asynchronous one, gets the async rates.
                return Resolve(() =>
                {
                    IEnumerable<Tuple<string, int>> sampleRates =
                        Parent?.Meta!=null && ((MeasurementType)Parent.Meta).IsSynchronous
                        ? (Parent.Parent.IsHydroRotorShapeChannelType() || Parent.Parent.IsNewerRecipChannelType()
                            ? Enumeration.BuildResult(typeof(WaveformSampleRate_SyncRecip), true)
                            : (Parent.Parent.ChannelTypeSupportsSampleRate720()
                                    ? Enumeration.BuildResult(typeof(WaveformSampleRate_Sync_AllRates), true)
                                    : Enumeration.BuildResult(typeof(WaveformSampleRate_Sync), true)))
                        : Enumeration.BuildResult(typeof(WaveformSampleRate_Async), true);
                    return sampleRates;
                }, nameof(AvailableWaveformSampleRate));
            }
            set
            {
                Cache(value, nameof(AvailableWaveformSampleRate));
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string SampleRateUnit
        {
            // The unit follows the same synchronous test as the rest of the class: samples per
            // revolution when synchronous, otherwise samples per second.
            get 
            {
                if (Parent?.Meta != null && ((MeasurementType)Parent.Meta).IsSynchronous)
                    return "SamplesPerRev".Translate();
                else
                    return "SamplesPerSec".Translate();
            }
            set 
            {
                
            }
        }

        /// <summary>
        /// Length divided by rate. For example, 1024 samples at 256 per second gives "4.00" plus
        /// the Sec text. For a synchronous measurement the same quotient becomes whole revolutions,
        /// truncated, so 1000 / 256 shows 3. A rate of zero gives a non-finite float quotient.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        public string CollectionDuration
        {
            get
            {
                string duration =  string.Format("{0:0.00} {1}", waveformLength / sampleRate, StringTable.Get(Sec));
                if (Parent?.Meta != null && ((MeasurementType)Parent.Meta).IsSynchronous)
                    duration = string.Format("{0} {1}", (int)(waveformLength / sampleRate), StringTable.Get(Revs));

                return duration;
            }
        }

        /// <summary>
        /// Span for the stored rate. The format comes from GetSpectrumSpan.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        public string SpectrumSpan
        {
            get 
            {
                return this.GetSpectrumSpan(this.SampleRate);
            }
        }

        /// <summary>
        /// Divides the given rate by 2.56 and formats it with the FrequencyFormat string, or with
        /// the two-decimal orders format when the measurement is synchronous. For example, 1024
        /// samples per revolution gives 400 orders. Taking the rate as a parameter lets callers
        /// preview a span for a rate that is not yet stored.
        /// </summary>
        public string GetSpectrumSpan(float rate)
        {
            string span = string.Format(StringTable.Get(FrequencyFormat), (rate / SampleRateToSpanFactor));
            if (Parent?.Meta != null && ((MeasurementType)Parent.Meta).IsSynchronous)
                span = string.Format(StringTable.Get(OrdersFormatTwoDecimals), (rate / SampleRateToSpanFactor));
            return span;
        }

        /// <summary>
        /// Set by CheckSyncWaveformWithPair to the id of the partner waveform it found, and read by
        /// CheckPairWithSyncWaveform. Like the other three pair properties, it lacks DataMember, so
        /// neither serializer keeps it.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid SyncWaveformPairId
        {
            get; set;
        }

        /// <summary>
        /// True when the last sync pair check found a partner whose rate or length differs. It is
        /// reset to false at the start of each such check.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool IsSyncWaveformInError
        {
            get; set;
        }

        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid AsyncWaveformPairId
        {
            get; set;
        }

        [ProtoIgnore]
        [SubSonicIgnore]
        public bool IsAsyncWaveformInError
        {
            get; set;
        }

        #endregion

        #region privates

        /// <summary>
        /// Emits an advisory against the partner waveform's id rather than this one, so the
        /// mismatch shows on both waveforms. It relies on CheckSyncWaveformWithPair having run just
        /// before it in GetValidations. Until then the flag is false and the id is whatever was set
        /// earlier.
        /// </summary>
        private Advisory CheckPairWithSyncWaveform(IStore store)
        {
            var message = string.Empty;
            if (this.IsSyncWaveformInError)
            {
                message = StringTable.Get(InvalidPairWaveformConfiguration);
            }
            return new Advisory(this.SyncWaveformPairId, ValidPairedWaveformConfiguration, message, PairedWaveformConfigurationCheck, typeof(Waveform));
        }

        /// <summary>
        /// Async counterpart of CheckPairWithSyncWaveform. It reads the id and flag left by
        /// CheckAsyncWaveformWithPair.
        /// </summary>
        private Advisory CheckPairWithAsyncWaveform(IStore store)
        {
            var message = string.Empty;
            if (this.IsAsyncWaveformInError)
            {
                message = StringTable.Get(InvalidPairAsyncWaveformConfiguration);
            }
            return new Advisory(this.AsyncWaveformPairId, ValidPairedAsyncWaveformConfiguration, message, PairedAsyncWaveformConfigurationCheck, typeof(Waveform));
        }


        /// <summary>
        /// Checks that an asynchronous waveform on an A/B paired channel matches its partner's rate
        /// and length. The error flag is cleared up front so a stale result never survives a
        /// passing run.
        /// </summary>
        private Advisory CheckAsyncWaveformWithPair(IStore store)
        {
            string message = string.Empty;
            this.IsAsyncWaveformInError = false;

            // Only for legacy pairing must both channels share the same non-empty phase trigger
            // association. In all other cases every candidate passes this test.
            Func<bool, MeasurementRecordView, MeasurementRecordView, bool> phaseTriggerEvaluation = (bool checkPhaseTriggerAssociation, MeasurementRecordView candidateView, MeasurementRecordView siblingView) =>
            {
                var status = true;
                if(checkPhaseTriggerAssociation)
                {
                    status = candidateView.Channel.PhaseTriggerAssociation == siblingView.Channel.PhaseTriggerAssociation
                            && candidateView.Channel.PhaseTriggerAssociation != Guid.Empty;
                }

                return status;
            };

            MeasurementType myType = this.Parent?.Meta as MeasurementType;
            if (myType != null && !myType.IsSynchronous)
            {
                var myView = store.All(new MeasurementRecordView()).FirstOrDefault(mrv => mrv.Measurement.Id == this.MeasurementId);
                // Explicit pairing applies when the channel type is explicitly pairable and PairAB
                // is set. Legacy pairing applies when the type supports legacy pairs and is not
                // explicitly paired.
                var isExplicitAbPair = myView != null && ChannelPairHelper.IsExplicitlyPairable(myView.Channel.TypeId) && myView.Channel.PairAB;
                var isLegacyParing = myView != null && ChannelPairHelper.IsChannelLegacyPairSupported(myView.Channel.TypeId) && !isExplicitAbPair;

                if (myView != null && myView.Channel.PairAB)
                {
                    // Partners are adjacent channel numbers: an even number pairs with the next
                    // one up and an odd number with the one below. For example, 4 pairs with 5 and
                    // 5 pairs with 4.
                    var pairChannelNumber = myView.Channel.Number % 2 == 0 ? myView.Channel.Number + 1 : myView.Channel.Number - 1;

                    // The partner must be on the same module, at the computed number and of a
                    // compatible pair type. It must pass the phase trigger test, have a waveform,
                    // and have an asynchronous measurement type. If none matches, no pair id is
                    // set and the check passes.
                    var pairView = store.All(new MeasurementRecordView()).FirstOrDefault(mrv => mrv.Module.Id == myView.Module.Id
                                                                                             && mrv.Channel.Number == pairChannelNumber
                                                                                             && Channel.IsChannelPairTyped(mrv.Channel.TypeId, myView.Channel.TypeId)
                                                                                             && phaseTriggerEvaluation(isLegacyParing, mrv, myView)
                                                                                             && mrv.Waveform.IsNotNull()
                                                                                             && mrv.Measurement.Meta.IsNotNull()
                                                                                             && !((MeasurementType)mrv.Measurement.Meta).IsSynchronous);

                    if (pairView != null)
                    {
                        this.AsyncWaveformPairId = pairView.Waveform.Id;

                        // Both rate and length must be exactly equal; any difference flags this
                        // waveform and fills the message.
                        if (pairView.Waveform.SampleRate != this.SampleRate
                            || pairView.Waveform.WaveformLength != this.WaveformLength)
                        {
                            message = StringTable.Get(InvalidPairAsyncWaveformConfiguration);
                            this.IsAsyncWaveformInError = true;
                        }
                    }
                }
            }
            return new Advisory(this.Id, ValidPairedAsyncWaveformConfiguration, message, PairedAsyncWaveformConfigurationCheck, typeof(Waveform));
        }

        /// <summary>
        /// Same pair logic as CheckAsyncWaveformWithPair, for synchronous measurements. It requires
        /// a synchronous partner and records the result in the sync pair id and flag.
        /// </summary>
        private Advisory CheckSyncWaveformWithPair(IStore store)
        {
            string message = string.Empty;
            this.IsSyncWaveformInError = false;
            Func<bool, MeasurementRecordView, MeasurementRecordView, bool> phaseTriggerEvaluation = (bool checkPhaseTriggerAssociation, MeasurementRecordView candidateView, MeasurementRecordView siblingView) =>
            {
                var status = true;
                if (checkPhaseTriggerAssociation)
                {
                    status = candidateView.Channel.PhaseTriggerAssociation == siblingView.Channel.PhaseTriggerAssociation
                            && candidateView.Channel.PhaseTriggerAssociation != Guid.Empty;
                }

                return status;
            };
            MeasurementType myType = this.Parent?.Meta as MeasurementType;
            if (myType != null && myType.IsSynchronous)
            {
                var myView = store.All(new MeasurementRecordView()).FirstOrDefault(mrv => mrv.Measurement.Id == this.MeasurementId);
                var isExplicitAbPair = myView != null && ChannelPairHelper.IsExplicitlyPairable(myView.Channel.TypeId) && myView.Channel.PairAB;
                var isLegacyParing = myView != null && ChannelPairHelper.IsChannelLegacyPairSupported(myView.Channel.TypeId) && !isExplicitAbPair;

                if (myView != null && myView.Channel.PairAB)
                {
                    // Adjacent-channel rule again: even numbers pair upward, odd numbers downward.
                    var pairChannelNumber = myView.Channel.Number % 2 == 0 ? myView.Channel.Number + 1 : myView.Channel.Number - 1;

                    var pairView = store.All(new MeasurementRecordView()).FirstOrDefault(mrv => mrv.Module.Id == myView.Module.Id
                                                                                             && mrv.Channel.Number == pairChannelNumber
                                                                                             && Channel.IsChannelPairTyped(mrv.Channel.TypeId, myView.Channel.TypeId)
                                                                                             && phaseTriggerEvaluation(isLegacyParing, mrv, myView)
                                                                                             && mrv.Waveform.IsNotNull()
                                                                                             && mrv.Measurement.Meta.IsNotNull()
                                                                                             && ((MeasurementType)mrv.Measurement.Meta).IsSynchronous);

                    if (pairView != null)
                    {
                        this.SyncWaveformPairId = pairView.Waveform.Id;

                        if (pairView.Waveform.SampleRate != this.SampleRate
                            || pairView.Waveform.WaveformLength != this.WaveformLength)
                        {
                            message = StringTable.Get(InvalidPairWaveformConfiguration);
                            this.IsSyncWaveformInError = true;
                        }
                    }
                }
            }
            return new Advisory(this.Id, ValidPairedWaveformConfiguration, message, PairedWaveformConfigurationCheck, typeof(Waveform));
        }

        /// <summary>
        /// Checks the stored rate, truncated to an int, against the full synchronous enumeration or
        /// the async enumeration. This check uses the all-rates sync enum regardless of channel
        /// type, unlike AvailableWaveformSampleRate. The message stays empty when the rate is
        /// defined.
        /// </summary>
        private Advisory CheckSampleRateSelection(IStore store)
        {
            string message = string.Empty;
            if (Parent?.Meta != null && ((MeasurementType)Parent.Meta).IsSynchronous)
            {
                if(!Enum.IsDefined(typeof(WaveformSampleRate_Sync_AllRates), (int)SampleRate))                
                    message = StringTable.Get(InvalidSampleRateSelection);
            }
            else
            {
                if(!Enum.IsDefined(typeof(WaveformSampleRate_Async), (int)SampleRate))                
                    message = StringTable.Get(InvalidSampleRateSelection);
            }
            return new Advisory(this.Id, ValidSampleRateSelection, message, SampleRateSelectionCheck, typeof(Waveform));
        }

        /// <summary>
        /// Warning-level check. A synchronous waveform on a vibration channel tied to a recip must
        /// use one of the recip additional rates, matched within 0.001.
        /// </summary>
        private Advisory CheckRecipAssociatedVibrationSampleRateSelection(IStore store) 
        {
            string message = string.Empty;
            if (Parent.IsNotNull() && Channel.IsVibrationChannelAssociatedWithRecip(store, Parent.Parent)
                  && Parent.Meta.IsNotNull() && ((MeasurementType)Parent.Meta).IsSynchronous
                  && !MeasurementRecordView.RecipAdditionalSampleRates.Any(s => Math.Abs(s.Item2 - SampleRate) < .001) )
                message = RecipAssociatedVibrationSampleRateSelectionCheck.Translate();
            
            return new Advisory(this.Id, "ValidRecipAssociatedSampleRateSelection", message, RecipAssociatedVibrationSampleRateSelectionCheck, 
                                typeof (Waveform), AdvisoryType.Warning);
        }

        /// <summary>
        /// Error-level check against the channel-specific list from AvailableWaveformSampleRate.
        /// The rate is rounded, not truncated, so 255.6 is compared as 256.
        /// </summary>
        private Advisory CheckInvalidWaveformSampleRate(IStore arg)
        {
            string message = string.Empty;
            if (AvailableWaveformSampleRate.All(s => s.Item2 != (int)Math.Round(SampleRate)))
                message = SelectedSampleRateNotAvailable.Translate();

            return new Advisory(Id, "ValidSampleRateSelection", message, "SelectedSampleRateNotAvailable",
                                typeof(Waveform), AdvisoryType.Error);
        }

        /// <summary>
        /// Error-level check: every waveform on the same throw with the same synchronous or
        /// asynchronous type must share this rate. The comparison uses exact float inequality. This
        /// waveform is in the set but equals itself, so only a differing sibling triggers the
        /// message.
        /// </summary>
        private Advisory CheckSameSampleRateForWaveformsOnSameRecipCylinder(IStore store)
        {
            string message = string.Empty;

            if (Parent.IsNotNull() && Parent.Meta.IsNotNull())
            {
                var parentChannel = Parent.Parent;
                if (parentChannel.IsNotNull())
                {
                    // The check is skipped when the channel has no matching throw in the store.
                    var associatedRecipThrow = store.All(new RecipThrow()).FirstOrDefault(r => r.Id == parentChannel.AssociatedRecipId);
                    if (associatedRecipThrow.IsNotNull())
                    {
                        if (((MeasurementType)Parent.Meta).IsSynchronous)
                        {
                            if (store.All(new Waveform()).Where(w => w.Parent.Parent.AssociatedRecipId == associatedRecipThrow.Id && ((MeasurementType)w.Parent.Meta).IsSynchronous)
                                                         .ToList()
                                                         .Any(w => w.SampleRate != this.SampleRate)
                               ) 
                            {
                                message = AllWaveformsOnThrowMustHaveSameSampleRate.Translate();    

                            }
                        }
                        else 
                        {

                            if (store.All(new Waveform()).Where(w => w.Parent.Parent.AssociatedRecipId == associatedRecipThrow.Id && !((MeasurementType)w.Parent.Meta).IsSynchronous)
                                                        .ToList()
                                                        .Any(w => w.SampleRate != this.SampleRate)
                               )
                            {
                                message = AllWaveformsOnThrowMustHaveSameSampleRate.Translate();

                            } 
                        }
                    }
                }
            }
              
            return new Advisory(Id, "RecipAssociatedWaveformsMatchingSampleRate", message, AllWaveformsOnThrowMustHaveSameSampleRate,
                                typeof(Waveform), AdvisoryType.Error);
        }
         

        /// <summary>
        /// Validates the waveform length against the WaveformLength enum and the owning module's
        /// limit. Later steps overwrite the message, so the front panel text replaces the module
        /// text when both apply, and a simulator connection clears everything.
        /// </summary>
        private Advisory CheckSampleSizeSelection(IStore store)
        {
            string message = string.Empty;
            // Module information always comes from the in-memory store, whatever store is passed
            // in.
            var moduleInformations = Core.Client.Helpers.All.AllStores[Stores.InMemory].All(new ModuleInformation());
            int maximumSupportedWaveformLength = ModuleInformation.LegacyMaxWaveformLength;
            ModuleInformation myModuleInformation = null;

            // Find maximumSupportedWaveformLength for this waveform's module
            var myMeasurementRecordView = store.All(new MeasurementRecordView()).FirstOrDefault(mrv => mrv.Measurement.Id == this.MeasurementId);

            if (myMeasurementRecordView.IsNotNull() && myMeasurementRecordView.Module.IsNotNull()) {
                myModuleInformation = moduleInformations.FirstOrDefault(mi => mi.Id == myMeasurementRecordView.Module.Id);
                if (myModuleInformation.IsNotNull()) {
                    maximumSupportedWaveformLength = myModuleInformation.MaximumSupportedWaveformLength;
                }
            }

            // The module limit is applied only when this waveform's module information was found.
            // Otherwise only enum membership is checked.
            if (!Enum.IsDefined(typeof(WaveformLength), this.WaveformLength) || (myModuleInformation.IsNotNull() && this.WaveformLength > maximumSupportedWaveformLength)) {
                message = StringTable.Get(InvalidSampleSizeSelection);
            }

            // Looks up the module entry whose firmware part number equals this fixed value. When
            // it is present, its maximum length caps every waveform.
            ModuleInformation frontPanel = moduleInformations.FirstOrDefault(mi => mi.FirmwarePartNumber == "1356602");

            if (frontPanel.IsNotNull() && this.WaveformLength > frontPanel.MaximumSupportedWaveformLength) {
                message = StringTable.Get(InvalidSampleSizeSelectionFrontPanel);
            }

            // With an active simulator device, any length error is dropped and the check passes.
            if (DeviceSelector.Selector.IsNotNull()
                && DeviceSelector.Selector.ActiveDevice.IsNotNull()
                && DeviceSelector.Selector.ActiveDevice.ConnectionType == ConnectionType.Simulator)
            {
                message = string.Empty;
            }

            return new Advisory(Id, ValidSampleSizeSelection, message, SampleSizeSelectionCheck, typeof(Waveform));
        }

        #endregion

        #region methods

        /// <summary>
        /// Base validations run first, then these nine. Each pair check stays directly before its
        /// paired advisory check, because the second reads the id and flag the first sets.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var customList = new List<Func<IStore, Advisory>>
            {
                CheckSampleRateSelection,
                CheckSampleSizeSelection,
                CheckSyncWaveformWithPair,
                CheckPairWithSyncWaveform,
                CheckAsyncWaveformWithPair,
                CheckPairWithAsyncWaveform,
                CheckRecipAssociatedVibrationSampleRateSelection,
                CheckInvalidWaveformSampleRate,
                CheckSameSampleRateForWaveformsOnSameRecipCylinder
            };
            return base.GetValidations().Append(customList);
        }

        /// <summary>
        /// In the navigation tree a waveform sits under its measurement.
        /// </summary>
        public override INavigable GetParentNode()
        {
            return this.Parent;
        }


        #endregion

        /// <summary>
        /// Every waveform returns the same constant relative id.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public object RelativeId
        {
            get
            {
                return "Waveform";
            }
        }

        /// <summary>
        /// Queries for this record are built as a RecordQuery bound to this instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Waveform>(this);
        }
    }
}
