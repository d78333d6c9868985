/*
 * Holds the nX settings of an amplitude measurement: an N rounded to the revs-per-vector step, the
 * linked amplitude and phase measurement ids, and a below-minimum-amplitude (BMA) threshold kept
 * both in millivolts and in engineering units. The two BMA setters convert into each other through
 * the parent measurement's transducer. bmaCurrentAlteredType records which setter started a
 * change, so the converted write-back stops after one hop instead of recursing. The static warning
 * flag and custom-BMA dictionary are shared by all NX instances, and AssociatePhase links a new
 * measurement's NX to a sibling phase measurement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [ProtoContract]
    public class NX : Record, INavigable, IChild3, IChild2
    {
        public const float DefaultBelowMinimumAmplitudeLowerValue = 5f;
        public const float DefaultBelowMinimumAmplitudeUpperValue =7f;
        public const float BMAConversionFactorFromLowerValueToUpperValue = 1.4f;
        public const float BMALowerValueMinimumRange = 0.01f;
        public const float BMALowerValueMaximumRange = 100f;
        /// <summary>
        /// The upper range limits follow from the lower ones: 0.01 × 1.4 = 0.014 and 100 × 1.4 =
        /// 140.
        /// </summary>
        public const float BMAUpperValueMinimumRange = BMALowerValueMinimumRange * BMAConversionFactorFromLowerValueToUpperValue;
        public const float BMAUpperValueMaximumRange = BMALowerValueMaximumRange * BMAConversionFactorFromLowerValueToUpperValue;
        public const float BMASetToDefaultRange = BMALowerValueMinimumRange;

        /// <summary>
        /// Static, so once any instance has shown the BMA warning box, no instance shows it again
        /// while this stays true.
        /// </summary>
        public static bool bmaHasShownWarning = false;
        /// <summary>
        /// Keyed by record Id; holds whether the last millivolt value assigned to that record
        /// differed from the 5 mV default.
        /// </summary>
        public static Dictionary<Guid, bool> bmaHasCustomBmaDict = new Dictionary<Guid, bool>();

        private Guid amplitudeId = Guid.Empty;

        private Guid phaseId = Guid.Empty;
        private int revsPerVector = 100;
        private float n;
        private bool hasSetDefaultbmaLowerValueEngineeringUnit;
        private float bmaLowerValueEngineeringUnit;
        private float bmaLowerValueMillivolt = DefaultBelowMinimumAmplitudeLowerValue;
        private bmaAlteredType bmaCurrentAlteredType;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<NX>(this);
        }
     
        [DataMember]
        [ProtoMember(1)]
        [Range(0.01f, 15.99f)]
        public float N
        {
            get { return n; }
            set
            {
                var fraction = 0F;

                // The step is 1/RevsPerVectorId passed through ToDecimals(2). With RevsPerVectorId
                // 0 the step stays 0, so FractionalRound stores 0 whatever was assigned.
                if (RevsPerVectorId != 0)
                {
                    fraction = (1F / RevsPerVectorId).ToDecimals(2);
                }

                Set(ref n, FractionalRound(value, fraction));
            }
        }

        /// <summary>
        /// Rounds val to the nearest multiple of fraction. For example, 2.347 with fraction 0.01
        /// gives Math.Round(234.7) = 235, so 2.35. Math.Round rounds an exact midpoint to even, and
        /// a zero fraction or zero val yields 0.
        /// </summary>
        public float FractionalRound(float val, float fraction)
        {
            if (fraction == 0F || val==0F)
                return 0F;

            return (float)(Math.Round((val / fraction)) * fraction);
        }


        [DataMember]
        [ProtoMember(2)]
        public Guid AmplitudeId
        {
            get { return amplitudeId; }
            set { Set(ref amplitudeId, value); }
        }

        [DataMember]
        [ProtoMember(3)]
        public Guid PhaseId
        {
            get { return phaseId; }
            set { Set(ref phaseId, value); }
        }
       

        [DataMember]
        [ProtoMember(4)]
        [DefaultValue(100)]
        public int RevsPerVectorId
        {
            get { return revsPerVector; }
            set { Set(ref revsPerVector, value); }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        [MinimumFeatureRevision(3, 50, RevsPerVector.Twenty)]
        public RevsPerVector RevsPerVector
        {
            get { return (RevsPerVector)(this.revsPerVector); }
            set
            {
                RevsPerVectorId = (int)value;
                Notify("RevsPerVector");
                
            }
        }
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        [DefaultValue(0F)]
        public float BmaLowerValueEngineeringUnit
        {
            get {
                
              if (UseActiveRecord)
              {
                    // On the first read with an active record and a zero value, the getter flags
                    // the change as mV-started and computes the engineering value of 5 mV. The
                    // setter reached from bmaMvToEng then returns the state to Waiting.
                    if  (bmaLowerValueEngineeringUnit == 0F && !hasSetDefaultbmaLowerValueEngineeringUnit)
                    {
                        hasSetDefaultbmaLowerValueEngineeringUnit = true;
                        bmaCurrentAlteredType = bmaAlteredType.mV;
                        bmaMvToEng(DefaultBelowMinimumAmplitudeLowerValue);
                    }
              }
                return bmaLowerValueEngineeringUnit;
            }

            set {


                Set(ref bmaLowerValueEngineeringUnit, value);
        
                // A write caused by bmaMvToEng finds mV and only resets the state to Waiting. A
                // direct write finds Waiting and converts to millivolts.
                switch (bmaCurrentAlteredType)
                {
                    case bmaAlteredType.mV:
                        bmaCurrentAlteredType = bmaAlteredType.Waiting;
                        break;

                    case bmaAlteredType.Waiting:
                        // A zero entry resets the millivolt side to the 5 mV default instead of
                        // converting. The millivolt setter sees engUnit and does not recompute
                        // this value.
                        if  (value == 0F && bmaCurrentAlteredType == bmaAlteredType.Waiting)
                        {
                            bmaCurrentAlteredType = bmaAlteredType.engUnit;
                            BmaLowerValueMillivolt = DefaultBelowMinimumAmplitudeLowerValue;
                        } else if (bmaCurrentAlteredType == bmaAlteredType.Waiting)
                        {
                            bmaCurrentAlteredType = bmaAlteredType.engUnit;
                            bmaEngToMv(value);
                        }
                        break;
                }
         
            }
           
        }

        /// <summary>
        /// Divides value by the transducer scale factor, then applies
        /// ConvertSlopeBackToCurrentUnit; for example, 5 mV with scale factor 10 gives 0.5 before
        /// unit conversion. Nothing happens without an active record or when the Measurement found
        /// by ParentId is missing.
        /// </summary>
        private void bmaMvToEng(float value)
        {

            if (UseActiveRecord)
            {
                var measurement = Store.Single<Measurement>(ParentId);
                if (measurement != null)
                {
                    var transducer = Store.Single<Transducer>(measurement.Parent.TransducerId);
                    var scaleFactor = transducer.ScaleFactor;
                    var millvolt = (value) / scaleFactor;
                    BmaLowerValueEngineeringUnit = transducer.Unit.ConvertSlopeBackToCurrentUnit(millvolt);
                }
            }
        }

        /// <summary>
        /// Inverse of bmaMvToEng: value × scale factor, then ConvertSlope. For example, 0.5 with
        /// scale factor 10 gives 5 before conversion, and the result is written through the
        /// millivolt setter.
        /// </summary>
        private void bmaEngToMv(float value)
        {
            if (UseActiveRecord)
            {
                var measurement = Store.Single<Measurement>(ParentId);
                if (measurement != null)
                {
                    var transducer = Store.Single<Transducer>(measurement.Parent.TransducerId);
                    var scaleFactor = transducer.ScaleFactor;
                    var enginetoMillivolt = (value)*scaleFactor;
                    BmaLowerValueMillivolt = transducer.Unit.ConvertSlope(enginetoMillivolt);
                }
            }
        }

        [DataMember]
        [ProtoMember(6)]
        [DefaultValue(DefaultBelowMinimumAmplitudeLowerValue)]
        [Range(BMALowerValueMinimumRange, BMALowerValueMaximumRange)]
        public float BmaLowerValueMillivolt
        {
            get
            {
                return bmaLowerValueMillivolt;
            }
            set
            {

                // The custom flag is taken from the incoming value before the snap below, so 5.005
                // is recorded as custom even though 5 is stored. Records with an empty Id are not
                // tracked.
                if (bmaHasCustomBmaDict.ContainsKey(this.Id) && this.Id != Guid.Empty)
                {
                    bmaHasCustomBmaDict[this.Id] = (value != DefaultBelowMinimumAmplitudeLowerValue);
                }
                else if (this.Id != Guid.Empty)
                {
                    bmaHasCustomBmaDict.Add(this.Id, (value != DefaultBelowMinimumAmplitudeLowerValue));
                }

                // Values within 0.01 of 5 are snapped to the exact default. Float drift from the
                // engineering-unit round trip therefore still counts as default for the warning
                // check.
                if (value >= 4.99F && value <= 5.01F)
                {
                    value = DefaultBelowMinimumAmplitudeLowerValue;
                }
                
                Set(ref bmaLowerValueMillivolt, value);
                // engUnit means this write came from bmaEngToMv, so the state is only reset.
                // Waiting means a direct edit, so the value is converted. If bmaMvToEng skips
                // conversion, the state stays mV and the next engineering write only resets it.
                switch (bmaCurrentAlteredType)
                {
                    case bmaAlteredType.engUnit:
                        bmaCurrentAlteredType = bmaAlteredType.Waiting;
                        break;

                    case bmaAlteredType.Waiting:
                        bmaCurrentAlteredType = bmaAlteredType.mV;
                        bmaMvToEng(value);
                        break;
                }
                // The warning needs a saved record (non-empty Id), a phase link, an active record
                // and a non-default value. It is not shown while the static flag is already set.
                if (this.Id != Guid.Empty && !bmaHasShownWarning)
                {
                    if (value != DefaultBelowMinimumAmplitudeLowerValue && this.PhaseId != Guid.Empty)
                    {

                        if (this.UseActiveRecord)
                        {
                        
                                bmaHasShownWarning = true;
                                MessageBox.Show("BmaWarningBody".Translate(), "BmaWarningTitle".Translate());
                            
                           
                        }
                    }
                } 
           
            }
        }

        [DataMember]
        [ProtoMember(7)]
        [DefaultValue(DefaultBelowMinimumAmplitudeUpperValue)]
        [Range(BMAUpperValueMinimumRange, BMAUpperValueMaximumRange)]
        public float BmaUpperValueMillivolt
        {
            get
            {
                // Always computed from the lower value as lower × 1.4, for example 5 mV gives 7
                // mV. The empty setter ignores assignments, including deserialized ones.
                return this.bmaLowerValueMillivolt * BMAConversionFactorFromLowerValueToUpperValue;
            }
            set
            {
               
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId => "NX";

        public Record GetParent() { return Store.Single<Measurement>(this.AmplitudeId); }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        [Parent(typeof(Measurement))]
        [DualPurpose("AmplitudeId")]
        public Guid ParentId
        {
            get { return this.AmplitudeId; }
            set { this.AmplitudeId = value; }
        }

      
        /// <summary>
        /// Runs after a Measurement is created. It finds the NX whose AmplitudeId is that
        /// measurement, then the first other measurement under the same parent whose Name contains
        /// "nX" (case-sensitive), and stores it as PhaseId. The NX is written back only when the
        /// phase changes, and both lookups read every record of their type.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Measurement))]
        public void AssociatePhase(Measurement amplitudeMeasurement)
        {
            var amplitudeNx = amplitudeMeasurement.Store.All(new NX()).FirstOrDefault(n => n.AmplitudeId == amplitudeMeasurement.Id);
            if (amplitudeNx != null)
            {
                var match = amplitudeMeasurement.Store.All(new Measurement()).FirstOrDefault(m =>
                    m.ParentId == amplitudeMeasurement.ParentId &&
                    m.Name.Contains("nX") &&
                    m.Id != amplitudeMeasurement.Id);
                if (match != null && match.Id != amplitudeNx.PhaseId)
                {
                    amplitudeNx.PhaseId = match.Id;
                    amplitudeMeasurement.Store.Update(amplitudeNx);
                }
            }
        }

        public enum bmaAlteredType
        {
            Waiting,
            mV,
            engUnit
        }
    }
}
