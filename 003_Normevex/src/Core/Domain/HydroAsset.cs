/*
 * Describes a hydro asset record that belongs to a Module through ModuleId and is serialized both
 * as a data contract and with protobuf member numbers 1 to 7. Each property setter passes the
 * field, the new value and the property name to Set. GetValidations hands out three checks that
 * read the current property values, and two of them also read the store. Each check returns an
 * Advisory tied to this record's Id and a property name, and its message stays empty when the rule
 * holds.
 */
namespace Normevex.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using Interfaces;
    using Normevex.Core.Client;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Model.Meta;
    using ProtoBuf;
    using SubSonic.SqlGeneration.Schema;

    [DataContract]
    [ProtoContract]
    public class HydroAsset : Record, IChild2, IViewSelectable, Normevex.Core.Interfaces.INamed
    {
        /// <summary>
        /// Check id used for the PoleCount advisory, paired with the string table key that holds
        /// its message.
        /// </summary>
        public const string PoleCountCheck = "PoleCountCheck";
        public const string InvalidPoleCountId = "InvalidPoleCount";

        public const string LeadingPoleCheck = "LeadingPoleCheck";
        public const string InvalidLeadingPoleId = "InvalidLeadingPole";


        /// <summary>
        /// Used twice, as the advisory check id and as the key passed to Translate for the message.
        /// </summary>
        public const string MultipleHydroAssetWithSameNameError = "MultipleHydroAssetWithSameNameError";
        private int hydroAssetSensorCount;
        private int poleCount;
        private int leadingPole;
        private PoleCountDirectionType poleCountDirectionWithRotation;
        private int number;

        protected override IQueryableRecord GetQuery()
        {
            // Builds a RecordQuery bound to this instance.
            return new RecordQuery<HydroAsset>(this);
        }

        [DataMember]
        [IllegalCharacters(@"` * ' "" ; [ ] { } \ ? |", "Name")]
        [ProtoMember(1)]
        public string Name
        {
            get { return hydroName; }
            set { Set(ref hydroName, value, "Name"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public int HydroAssetSensorCount
        {
            get { return hydroAssetSensorCount; }
            set { Set(ref hydroAssetSensorCount, value, "HydroAssetSensorCount"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public int PoleCount
        {
            get { return poleCount; }
            set { Set(ref poleCount, value, "PoleCount"); }
        }

        [DataMember]
        [ProtoMember(4)]
        public int LeadingPole
        {
            get { return leadingPole; }
            set { Set(ref leadingPole, value, "LeadingPole"); }
        }


        /// <summary>
        /// Kept out of all three serializers; its value is stored only through the integer
        /// PoleCountDirection.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public PoleCountDirectionType PoleCountDirectionWithRotation
        {
            get { return poleCountDirectionWithRotation; }
            set { Set(ref poleCountDirectionWithRotation, value, "PoleCountDirectionWithRotation"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public int PoleCountDirection
        {
            // The enum is exposed as its underlying integer, so a stored value round-trips by cast
            // in both directions.
            get { return (int)PoleCountDirectionWithRotation; }
            set { PoleCountDirectionWithRotation = (PoleCountDirectionType)value; }
        }

        [DataMember]
        [ProtoMember(6)]
        public int Number
        {
            get { return number; }
            set { Set(ref number, value, "Number"); }
        }

        [DataMember]
        [ProtoMember(7)]
        public Guid ModuleId
        {
            get { return moduleId; }
            set { Set(ref moduleId, value, "ModuleId"); }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so the TrimEnd calls in the name check can
        /// run on a new record.
        /// </summary>
        private string hydroName = "";
        private Guid moduleId = Guid.Empty;


        /// <summary>
        /// The checks run in this order, and each returns its own Advisory.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            return new List<Func<IStore, Advisory>>
            {
                CheckPoleCount,
                CheckLeadingPole,
                CheckUniqueHydroGeneratorName
            };
        }

        /// <summary>
        /// Checks that the PoleCount is a positive even number
        /// </summary>
        private Advisory CheckPoleCount(IStore store)
        {
            var message = string.Empty;

            // Rejects zero, negatives and odd values, so 12 passes while 7 and 0 fail.
            if (PoleCount <= 0 || SubSonic.Extensions.Numeric.IsOdd(PoleCount))
            {
                message = StringTable.Get(InvalidPoleCountId);
            }

            return new Advisory(
                Id,
                "PoleCount",
                message,
                PoleCountCheck,
                typeof(HydroAsset)
            );
        }

        /// <summary>
        /// Checks that the Leading Pole is bigger than 0 and not bigger than the PoleCount
        /// </summary>
        private Advisory CheckLeadingPole(IStore store)
        {
            var message = string.Empty;
            // When PoleCount is not positive, the leading pole is not judged here, because
            // CheckPoleCount already reports that case.
            if (PoleCount > 0)
            {
                // The valid range is 1 to PoleCount inclusive, so with PoleCount 8 a LeadingPole
                // of 8 passes while 0 and 9 fail.
                if (LeadingPole <= 0 || LeadingPole > PoleCount)
                    message = StringTable.Get(InvalidLeadingPoleId);
            }

            return new Advisory(
                Id,
                "LeadingPole",
                message,
                LeadingPoleCheck,
                typeof(HydroAsset)
            );
        }

        private Advisory CheckUniqueHydroGeneratorName(IStore store)
        {
            var message = string.Empty;
            if (store.IsNotNull())
            {
                // Passes a new HydroAsset to All and materializes the result, so Any below runs
                // over an in-memory list.
                var hydroGeneratorsInStore = store.All(new HydroAsset()).ToList();
                if (hydroGeneratorsInStore.IsNotNull())
                {
                    // Skips this record by Id, then compares names exactly after trimming trailing
                    // whitespace only, so "G1" and "G1 " clash while " G1" and "g1" do not.
                    if (hydroGeneratorsInStore.Any(ha => ha.Id != this.Id && ha.Name.TrimEnd() == this.Name.TrimEnd()))
                        message = MultipleHydroAssetWithSameNameError.Translate();
                }
            }

            return new Advisory(
                Id,
                "Name",
                message,
                MultipleHydroAssetWithSameNameError,
                typeof(HydroAsset)
            );
        }

        #region IChild Members

        /// <summary>
        /// Aliases ModuleId and is not serialized itself, since ModuleId already travels as member
        /// 7.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Parent(typeof(Module))]
        [DualPurpose("ModuleId")]
        public Guid ParentId
        {
            get { return ModuleId; }
            set { ModuleId = value; }
        }

        #endregion

        #region IViewSelectable Members

        /// <summary>
        /// Plain auto-property kept out of every serializer, so it is never persisted.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ViewName { get; set; }

        #endregion
    }
}
