/*
 * Gives the three air-gap measurement types calculated for hydro-generator channels fixed
 * identities and metadata. IsDescriptorChannel decides whether a channel carries these calculated
 * descriptors, and GetSlotName maps its channel type to a slot name. GetMeasurementId derives a
 * repeatable Guid for each channel and type pair, and GetMeasurementType builds the
 * MeasurementType record with a position scale and unit set. All lookup tables are static and
 * keyed by the Guid fields declared first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;

namespace Setpoint.Core.Service.Adapter
{
    public class CalculatedDescriptor
    {
        /// <summary>
        /// Static initializers run in textual order, so these Guids must stay above the
        /// dictionaries that use them as keys; otherwise those entries would be built with
        /// Guid.Empty.
        /// </summary>
        public static readonly Guid MinimumAirGapTypeId = new Guid("A8DD767A-C160-4F8C-BAFC-CF53942E2FF5");
        public static readonly Guid MaximumAirGapTypeId = new Guid("F06DA63B-415A-4F60-8C2F-ABAB32AEE75E");
        public static readonly Guid AverageAirGapTypeId = new Guid("681599F9-31D4-4DBB-9AD4-24574D863A18");

        public static readonly Guid HydroGeneratorChannelTypeId = new Guid("77981397-31DE-40DE-93A1-4B62142A7AB1");

        private static readonly IDictionary<Guid, string> MutableMeasurementNames = new Dictionary<Guid, string>
        {
            { MinimumAirGapTypeId, "Air Gap Minimum" },
            { MaximumAirGapTypeId, "Air Gap Maximum" },
            { AverageAirGapTypeId, "Air Gap Average" }
        };

        /// <summary>
        /// A read-only view over the private dictionary rather than a copy, so callers cannot add
        /// names; it is separate from MeasurementTypeNames, which GetMeasurementType reads.
        /// </summary>
        public static readonly IDictionary<Guid, string> MeasurementNames =
            new ReadOnlyDictionary<Guid, string>(MutableMeasurementNames);

        private static readonly IList<Guid> DescriptorChannelTypeId = new List<Guid>
        {
            HydroGeneratorChannelTypeId
        };

        private static readonly IDictionary<Guid, string> DescriptorSlotName = new Dictionary<Guid, string>
        {
            { HydroGeneratorChannelTypeId,  "CalculatedDescriptors.Hydro"  }
        };

        private static readonly IDictionary<Guid, Normevex.Core.Model.Guid<ScaleType>> ScaleTypeIds = new Dictionary<Guid, Normevex.Core.Model.Guid<ScaleType>>
        {
            { MinimumAirGapTypeId, ScaleType.PositionId },
            { MaximumAirGapTypeId, ScaleType.PositionId },
            { AverageAirGapTypeId, ScaleType.PositionId }
        };

        private static readonly IDictionary<Guid, string> MeasurementTypeNames = new Dictionary<Guid, string>
        {
            { MinimumAirGapTypeId, "Air Gap Minimum" },
            { MaximumAirGapTypeId, "Air Gap Maximum" },
            { AverageAirGapTypeId, "Air Gap Average" }
        };

        public static bool IsDescriptorChannel(Channel channel)
        {
            return channel != null && DescriptorChannelTypeId.Contains(channel.TypeId);
        }

        public static string GetSlotName(Guid channelTypeId)
        {
            // The indexer throws KeyNotFoundException for any channel type not in
            // DescriptorSlotName, so a channel should pass IsDescriptorChannel first.
            return DescriptorSlotName[channelTypeId];
        }

        public static Guid GetMeasurementId(Guid channelId, Guid measurementTypeId)
        {
            // The text forms of the two Guids are concatenated and hashed with the deterministic
            // hash below, and the hash seeds Random. A seeded Random gives a repeatable byte
            // sequence, so the same channel and type give the same Guid on each call without it
            // being stored.
            return ToGuid(new Random((channelId + "" + measurementTypeId).GetDeterministicHashCode()));
        }

        public static MeasurementType GetMeasurementType(Guid typeId)
        {
            // Only type ids present in both the name table and the scale table are built; any
            // other id returns null.
            if (!MeasurementTypeNames.ContainsKey(typeId) || !ScaleTypeIds.ContainsKey(typeId))
            {
                return null;
            }

            var measurementType = new MeasurementType
            {
                Id = typeId,
                Name = MeasurementTypeNames[typeId]
            };
            measurementType.ScaleId = ScaleTypeIds[typeId];
            measurementType.UnitSetId = UnitSet.PositionSetId;
            return measurementType;
        }

        private static Guid ToGuid(Random random)
        {
            var guidBytes = new byte[16];
            random.NextBytes(guidBytes);
            return new Guid(guidBytes);
        }
    }

    public static class StringExtensions
    {
        public static int GetDeterministicHashCode(this string str)
        {
            // unchecked lets the shifts and the final multiply wrap on overflow instead of
            // throwing in a checked build. string.GetHashCode can differ between processes, which
            // would change every derived measurement id.
            unchecked
            {
                int hash1 = (5381 << 16) + 5381;
                int hash2 = hash1;

                // Even-indexed characters feed hash1 and odd-indexed ones feed hash2. For "abc",
                // hash1 takes 'a' and 'c' and hash2 takes 'b', and the loop breaks at i=2 because
                // that is the last index. An empty string skips the loop and returns the mix of
                // the two starting values.
                for (int i = 0; i < str.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ str[i];
                    if (i == str.Length - 1)
                        break;
                    hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
                }

                return hash1 + (hash2 * 1566083941);
            }
        }
    }
}
