/*
 * Describes a named set of units that is stored and serialized with only its name and a private
 * flag. Fixed ids identify the built-in sets, and two static helpers sort ids into acceleration
 * and velocity families. The units of a set are reached in two steps: UnitLookup records whose
 * UnitSetId equals this Id, then the Unit records whose Id appears in any of those lookups. Both
 * navigation properties hand their setter's value to Cache and build their getter's result through
 * Resolve.
 */
namespace Normevex.Core.Domain
{
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Model.Meta;
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [ProtoContract, DataContract, Serializable]
    public class UnitSet : Normevex.Core.Model.Record, INamed
    {
        /// <summary>
        /// Built-in sets have fixed ids, so code can compare against them directly without a store
        /// lookup.
        /// </summary>
        public static readonly Guid<UnitSet> NoUnitSetId = new Guid<UnitSet>("4ab4c824-7759-4e3c-866d-615d8b28505c");
        public static readonly Guid<UnitSet> TemperatureSetId = new Guid<UnitSet>("d1b88bc8-6440-4b22-809f-ed751b469502");
        public static readonly Guid<UnitSet> PhaseSetId = new Guid<UnitSet>("1efe04d8-2c3a-44a8-8421-4b12f531f23f");
        public static readonly Guid<UnitSet> SpeedSetId = new Guid<UnitSet>("c600ccba-ef5b-43d6-861b-688a7f5b92b0");
        public static readonly Guid<UnitSet> PositionSetId = new Guid<UnitSet>("4e8f9fd0-9e17-4ddd-83ff-14d5705f277e");
        public static readonly Guid<UnitSet> VoltageSetId = new Guid<UnitSet>("a4139458-b023-42ed-b0e6-0b0212feef4e");
        public static readonly Guid<UnitSet> PercentSetId = new Guid<UnitSet>("03c6fedd-44c3-4082-bcd2-69fe09be40ca");
        public static readonly Guid<UnitSet> AccelerationSetId = new Guid<UnitSet>("ee557430-62ff-4d1a-8dc2-125fedb88bf6");
        public static readonly Guid<UnitSet> AccelerationMeasurementsSetId = new Guid<UnitSet>("be5d04b2-b155-48e7-bc77-607a9b2f94d8");
        public static readonly Guid<UnitSet> EnvelopedAccelerationSetId = new Guid<UnitSet>("3a698147-e835-420e-b42c-b70cc632a522");
        public static readonly Guid<UnitSet> RotorAccelerationSetId = new Guid<UnitSet>("9949036d-525d-49ca-9109-801b0039facf");
        public static readonly Guid<UnitSet> DisplacementSetId = new Guid<UnitSet>("5f708877-329c-4479-b56f-0533d303a808");
        public static readonly Guid<UnitSet> ForceSetId = new Guid<UnitSet>("a6d523c6-c303-4ef4-96c9-811120529fc3");
        public static readonly Guid<UnitSet> GaugePressureSetId = new Guid<UnitSet>("737bd1a8-8608-436e-9bd6-29a10b6d24cc");
        public static readonly Guid<UnitSet> VelocitySetId = new Guid<UnitSet>("1fde6921-b04e-4872-b6ad-3713d1e02a48");
        public static readonly Guid<UnitSet> VelocityMeasurementsSetId = new Guid<UnitSet>("510d3452-486d-4c69-bfa5-c2710074b501");
        public static readonly Guid<UnitSet> HydroVelocitySetId = new Guid<UnitSet>("cde2a61f-ccef-4a59-b46a-3ec0f05ec5a0");
        public static readonly Guid<UnitSet> FrequencySetId = new Guid<UnitSet>("1731a06b-db53-4a65-ab97-2f79676edc85");
        public static readonly Guid<UnitSet> OrderSetId = new Guid<UnitSet>("f3fd7053-10e9-4b5c-8278-8102dc12b738");
        public static readonly Guid<UnitSet> ReducedSetId = new Guid<UnitSet>("b5f8b82b-58be-41ac-b26c-37aaf475f525");
        public static readonly Guid<UnitSet> WeightSetId = new Guid<UnitSet>("f4a1fe99-3a8b-4a52-88ff-eb0224e79243");
        public static readonly Guid<UnitSet> LengthSetId = new Guid<UnitSet>("1b50952e-dbc6-441a-bafd-be6c71fe32bf");

        /// <summary>
        /// True for the acceleration unit sets (measured, enveloped and rotor included).
        /// </summary>
        public static bool IsAcceleration(in Guid<UnitSet> unitSetId)
        {
            // Any other id, including NoUnitSetId and VelocitySetId, yields false.
            return unitSetId == AccelerationSetId || unitSetId == AccelerationMeasurementsSetId || unitSetId == EnvelopedAccelerationSetId || unitSetId == RotorAccelerationSetId;
        }

        /// <summary>
        /// True for the velocity unit sets (measured and hydro included).
        /// </summary>
        public static bool IsVelocity(in Guid<UnitSet> unitSetId)
        {
            // Any other id, including AccelerationSetId and NoUnitSetId, yields false.
            return unitSetId == VelocitySetId || unitSetId == VelocityMeasurementsSetId || unitSetId == HydroVelocitySetId;
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<UnitSet>(this);
        }

        /// <summary>
        /// The name starts as an empty string rather than null.
        /// </summary>
        private string name = "";
        [DataMember, ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value); }
        }

        [ProtoMember(2), DataMember]
        public bool IsPrivate
        {
            get { return isPrivate; }
            set { Set(ref isPrivate, value); }
        }
        private bool isPrivate;

        [IgnoreDataMember, ProtoIgnore]
        public IEnumerable<UnitLookup> UnitLookups
        {
            // Filters every UnitLookup in the metadata store down to those whose UnitSetId matches
            // this record's Id.
            get { return this.Resolve(() => Metadata.Store.All(new UnitLookup()).Where(s => s.UnitSetId == Id)); }
            set { Cache(value); }
        }

        [IgnoreDataMember, ProtoIgnore]
        public IEnumerable<Unit> Units
        {
            // Units are filtered rather than lookups, so a unit listed by two lookups still
            // appears once; the predicate reads UnitLookups again for each candidate unit, and
            // ToList materializes the result before it is returned.
            get { return this.Resolve(() => Metadata.Store.All(new Unit()).Where(u => UnitLookups.Any(l => l.UnitId == u.Id)).ToList()); }
            set { Cache(value); }
        }
    }
}
