/*
 * Holds the band-pass filter settings attached to one measurement: an optional high-pass and
 * low-pass stage, each with a corner frequency, a pole count and a double-precision flag.
 * Validation produces four advisories. They flag corners above the measurement type's maximum
 * frequency, corners below a minimum chosen by sub unit, integration or RMS, a low-pass below the
 * type's low-pass minimum, and high and low corners too far apart or inverted. When
 * UseActiveRecord is on, setting either corner on a band pass whose measurement is a first-segment
 * measurement copies the value to the band passes of strongly associated other-segment
 * measurements. Those band passes are then saved and revalidated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

using static System.String;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class BandPass : Record, IChild2, INavigable, IChild3
    {
        /// <summary>
        /// These keys serve both as the advisory's field and rule names and as translation keys for
        /// the message text.
        /// </summary>
        public const string BandPassOutOfRange = "BandPassOutOfRange";
        public const string BandPassOutOfRangeExtended = "BandPassOutOfRangeExtended";
        public const string BandPassUnderRange = "BandPassUnderRange";
        public const string BandPassOverRange = "BandPassOverRange";

        /// <summary>
        /// Normal limit on the ratio between corners: with a high-pass of 1 Hz, a low-pass above
        /// 1000 Hz is flagged.
        /// </summary>
        public const float ThreeOrders = 1000f;
        /// <summary>
        /// Used instead of ThreeOrders when high-pass double precision is set, so a 1 Hz high-pass
        /// allows a low-pass up to 5000 Hz.
        /// </summary>
        public const float ExtendedOrdersCheck = 5000f;
        
        private Guid measurementId = Guid.Empty;
        private bool enableHighPass;
        private float highPassCorner;
        private int highPassPoles;
        private bool enableLowPass;
        private float lowPassCorner;
        private int lowPassPoles;
        private bool isHighPassDoublePrecision;
        private bool isLowPassDoublePrecision;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<BandPass>(this);
        }

        /// <summary>
        /// Each function returns an Advisory whose reason stays empty when its check passes; the
        /// CheckMinimum entry yields null when Measurement does not resolve.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            return new List<Func<IStore, Advisory>>
            {
                store => CheckMaximum(),
                store => CheckMinimum(),
                store => CheckMinimumLowPass(),
                store =>
                    {
                        var reason = Empty;

                        // Only the high-pass flag selects the extended rule, and the advisory is
                        // then keyed BandPassOutOfRangeExtended instead of BandPassOutOfRange.
                        if (isHighPassDoublePrecision)
                        {
                            if (EnableHighPass && EnableLowPass)
                            {
                                // With high 2 Hz and low 12000 Hz, 2 * 5000 = 10000 < 12000, so
                                // the pair is flagged; a high corner of 20 Hz above a low corner
                                // of 10 Hz is flagged too.
                                if ((HighPassCorner * ExtendedOrdersCheck < LowPassCorner) || (HighPassCorner > LowPassCorner))
                                {
                                    reason = BandPassOutOfRangeExtended.Translate();
                                }
                            }

                            return new Advisory(this.Id, BandPassOutOfRangeExtended, reason, BandPassOutOfRangeExtended, typeof(BandPass));
                        }

                        if (EnableHighPass && EnableLowPass)
                        {
                            // With high 0.5 Hz and low 600 Hz, 0.5 * 1000 = 500 < 600, so the pair
                            // is flagged; both stages must be enabled for either test to apply.
                            if ((HighPassCorner * ThreeOrders < LowPassCorner) || (HighPassCorner > LowPassCorner))
                            {
                                reason = BandPassOutOfRange.Translate();
                            }
                        }

                        return new Advisory(this.Id, BandPassOutOfRange, reason, BandPassOutOfRange, typeof(BandPass));
                    }
            };
        }

        /// <summary>
        /// Requires Measurement to resolve and its Meta to be a MeasurementType, because the hard
        /// cast throws otherwise.
        /// </summary>
        private Advisory CheckMaximum()
        {
            MeasurementType measurementType = (MeasurementType)this.Measurement.Meta;

            var reason = Empty;

            // A disabled stage's corner is ignored even if it is out of range.
            if ((EnableHighPass && (HighPassCorner > measurementType.MaximumFrequency)) || (EnableLowPass && (LowPassCorner > measurementType.MaximumFrequency)))
            {
                reason = string.Format(BandPassOverRange.Translate(), measurementType.MaximumFrequency);
            }

            return new Advisory(this.Id, BandPassOverRange, reason, BandPassOverRange, typeof(BandPass));
        }

        /// <summary>
        /// Chooses the minimum frequency. An Smax measurement on a HydroRVWithSmax channel takes
        /// the displacement type's minimum from the Templates store, falling back to its own type.
        /// Otherwise the RMS sub unit uses MinimumRMSFrequency, integrated measurements use
        /// MinimumIntegrationFrequency, and all others use MinimumFrequency.
        /// </summary>
        private Advisory CheckMinimum()
        {
            if (Measurement.IsNotNull())
            {
                if (Measurement.TypeId == Measurement.SmaxTypeId
                    && Measurement.Parent.IsNotNull()
                    && Measurement.Parent.TypeId == Channel.HydroRVWithSmax)
                {
                    // we must get the min frequency value from the Disp measurement
                    var displacmentTypeMeasurement = All.AllStores[Stores.Templates]
                        .All<MeasurementType>(new MeasurementType())
                        .FirstOrDefault(mt => mt.Id == MeasurementType.HydroDisplacementDirectTypeId);
                    if (displacmentTypeMeasurement.IsNotNull())
                    {
                        return CheckMinimum(Measurement.SubUnit.Name().Translate(), displacmentTypeMeasurement.MinimumFrequency);
                    }
                    else
                    {
                        return CheckMinimum(Measurement.SubUnit.Name().Translate(), ((MeasurementType)this.Measurement.Meta).MinimumFrequency);
                    }
                }
                else
                {

                    if (Measurement.SubUnit != SubUnits.RMS)
                    {
                        if (!Measurement.IsIntegrated)
                            return CheckMinimum(Measurement.SubUnit.Name().Translate(),
                                ((MeasurementType) this.Measurement.Meta).MinimumFrequency);
                        else
                            return CheckMinimum("Integrated", ((MeasurementType) this.Measurement.Meta).MinimumIntegrationFrequency);
                    }
                    else
                        return CheckMinimum("RMS", ((MeasurementType) this.Measurement.Meta).MinimumRMSFrequency);
                }
            }
            // Returns no advisory at all when there is no measurement to compare against.
            return null;
        }

        /// <summary>
        /// The kind label is formatted into the translated message after the minimum.
        /// </summary>
        private Advisory CheckMinimum(string kind, float minimum)
        {
            var reason = Empty;

            // For example, with minimum 2 Hz, an enabled high-pass at 1 Hz fails even when the
            // low-pass is fine.
            if ((EnableHighPass && (HighPassCorner < minimum)) || (EnableLowPass && (LowPassCorner < minimum)))
            {
                reason = string.Format(BandPassUnderRange.Translate(), minimum, kind);
            }

            return new Advisory(this.Id, BandPassUnderRange, reason, BandPassUnderRange, typeof(BandPass));
        }

        /// <summary>
        /// Checks only the low-pass stage against the type's dedicated low-pass minimum; the
        /// advisory is keyed "LowPass".
        /// </summary>
        private Advisory CheckMinimumLowPass()
        {
            MeasurementType measurementType = this.Measurement.Meta as MeasurementType;
                   
            var reason = Empty;
                   
            if (EnableLowPass && (LowPassCorner < measurementType.MinimumLowPassFrequency))
            {
                reason = string.Format(BandPassUnderRange.Translate(), measurementType.MinimumLowPassFrequency, "Low Pass");
            }
                   
            return new Advisory(this.Id, "LowPass", reason, "LowPass", typeof(BandPass));
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid MeasurementId
        {
            get { return measurementId; }
            set { this.Set(ref measurementId, value, "MeasurementId"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "MeasurementId")]
        public Measurement Measurement
        {
            get { return this.ResolveFromAttribute(() => this.Measurement, "Measurement"); }
            // Unlike the getter-only resolution in AnalogOutput, an assigned measurement is cached
            // under the same key the getter resolves.
            set { this.Cache(value, "Measurement"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public bool EnableHighPass
        {
            get { return enableHighPass; }

            set
            {
                Set(ref enableHighPass, value, "EnableHighPass");
                // Also raises a change notification for HighPassCorner, so listeners on the corner
                // hear when the high-pass stage is toggled.
                Notify("HighPassCorner");
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public float HighPassCorner
        {
            get { return highPassCorner; }
            set
            {
                Set(ref highPassCorner, value, "HighPassCorner");
                // Propagation happens only in active-record mode and only from a first-segment
                // measurement.
                if (this.UseActiveRecord)
                {
                    Measurement parentMeasurement = this.Store.All(new Measurement()).FirstOrDefault(m => m.Id == this.MeasurementId);
                    if (parentMeasurement.IsNotNull() && parentMeasurement.IsFirstSegmentMeasurement())
                    {
                        List<Record> otherBandPasses = new List<Record>();
                        // Children of strong-association relationships whose parent is this
                        // measurement; the list is materialized before the inner store queries
                        // run.
                        foreach (Guid relatedOtherSegmentGuid in this.Store.All(new Relationship()).Where(r => r.ParentId == parentMeasurement.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())
                        {
                            // Related children that are not other-segment measurements are
                            // skipped.
                            Measurement otherSegment = this.Store.All(new Measurement()).FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());
                            if (otherSegment.IsNotNull())
                            {
                                BandPass otherBandPass = this.Store.All(new BandPass()).FirstOrDefault(bp => bp.MeasurementId == otherSegment.Id);
                                if (otherBandPass.IsNotNull())
                                {
                                    // Assigning re-enters this setter on the other band pass,
                                    // which propagates further only if its own measurement is a
                                    // first-segment one.
                                    otherBandPass.HighPassCorner = value;
                                    otherBandPasses.Add(otherBandPass);
                                }
                            }
                        }
                        if (otherBandPasses.Any())
                        {
                            // The changed band passes are saved in one batch and then revalidated
                            // by the engine.
                            this.Store.UpdateMany(otherBandPasses);
                            this.Engine.Validate(otherBandPasses);
                        }
                    }
                }
            }
        }

        [DataMember]
        [ProtoMember(4)]
        public int HighPassPoles
        {
            get { return highPassPoles; }
            set { Set(ref highPassPoles, value, "HighPassPoles"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public bool EnableLowPass
        {
            get { return enableLowPass; }
            set { Set(ref enableLowPass, value, "EnableLowPass"); }
        }

        [DataMember]
        [ProtoMember(6)]
        public float LowPassCorner
        {
            get { return lowPassCorner; }
            set
            {
                Set(ref lowPassCorner, value, "LowPassCorner");
                // Mirrors the HighPassCorner propagation for the low-pass corner.
                if (this.UseActiveRecord)
                {
                    Measurement parentMeasurement = this.Store.All(new Measurement()).FirstOrDefault(m => m.Id == this.MeasurementId);
                    if (parentMeasurement.IsNotNull() && parentMeasurement.IsFirstSegmentMeasurement())
                    {
                        List<Record> otherBandPasses = new List<Record>();
                        foreach (Guid relatedOtherSegmentGuid in this.Store.All(new Relationship()).Where(r => r.ParentId == parentMeasurement.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())

                        {
                            Measurement otherSegment = this.Store.All(new Measurement()).FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());
                            if (otherSegment.IsNotNull())
                            {
                                BandPass otherBandPass = this.Store.All(new BandPass()).FirstOrDefault(bp => bp.MeasurementId == otherSegment.Id);
                                if (otherBandPass.IsNotNull())
                                {
                                    otherBandPass.LowPassCorner = value;
                                    otherBandPasses.Add(otherBandPass);
                                }
                            }
                        }
                        if (otherBandPasses.Any())
                        {
                            this.Store.UpdateMany(otherBandPasses);
                            this.Engine.Validate(otherBandPasses);
                        }
                    }
                }
            }
        }

        [DataMember]
        [ProtoMember(7)]
        public int LowPassPoles
        {
            get { return lowPassPoles; }
            set { Set(ref lowPassPoles, value, "LowPassPoles"); }
        }

        [DataMember]
        [ProtoMember(8)]
        public bool IsHighPassDoublePrec
        {
            get { return isHighPassDoublePrecision; }
            set { this.Set(ref isHighPassDoublePrecision, value, "IsHighPassDoublePrec"); }
        }

        [DataMember]
        [ProtoMember(9)]
        public bool IsLowPassDoublePrec
        {
            get { return isLowPassDoublePrecision; }
            set { this.Set(ref isLowPassDoublePrecision, value, "IsLowPassDoublePrec"); }
        }

        /// <summary>
        /// Alias for MeasurementId that is not stored separately; writing it writes MeasurementId.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        [Parent(typeof(Measurement))]
        [DualPurpose("MeasurementId")]
        public Guid ParentId
        {
            get { return this.MeasurementId; }
            set
            {
                this.MeasurementId = value;
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId
        {
            // The same for every band pass; unlike AnalogOutput, it carries no number.
            get { return "BandPass"; }
        }

        /// <summary>
        /// Loads the parent from the store by id rather than going through the Measurement
        /// property.
        /// </summary>
        public Record GetParent()
        {
            return this.Store.Single<Measurement>(this.ParentId);
        }
    }
}
