/*
 * Finds the partner of a measurement channel within a flat list of configuration records.
 * GetPairForThisChannel picks one route per channel, based on its module. When MigrateConfig.Check
 * passes for that module against the version constants, implicit pairing is allowed; otherwise
 * only explicit HasPair relationships count. Both routes share GetChannelPair, which first follows
 * HasPair relationships. Only for implicit pairing does it fall back to matching channels by
 * adjacent number, type, trigger and asset path. GetConfiguredChannelPair is a separate lookup
 * based on the PairAB flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Config;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.Client.Helpers
{
    public static class ChannelPairHelper
    {
        /// <summary>
        /// These are passed together to MigrateConfig.Check as major, minor and build. They are
        /// public, static and writable, so changing them shifts which modules take the implicit
        /// route.
        /// </summary>
        public static int VersionMajorChannelPairingChangedToExplicit = 7;
        public static int VersionMinorChannelPairingChangedToExplicit = 15;
        public static int VersionBuildChannelPairingChangedToExplicit = 750;

        private static bool ShouldCheckChannelPairsImplicitly(Channel channel, IList<Record> configRecords)
        {
            if (channel == null)
            {
                return false;
            }

            // A channel whose module is absent from configRecords takes the explicit route.
            var module = configRecords.OfType<Module>().FirstOrDefault(x => x.Id == channel.ModuleId);
            return module.IsNotNull()
                && MigrateConfig.Check(module, VersionMajorChannelPairingChangedToExplicit, VersionMinorChannelPairingChangedToExplicit, VersionBuildChannelPairingChangedToExplicit);
        }

        public static Channel GetConfiguredChannelPair(Channel channel, IList<Record> configRecords)
        {
            Channel pair = null;
            // Both channels must carry PairAB and share a module; an even number pairs with the
            // next number and an odd one with the previous, so 4 pairs with 5 and 5 pairs with 4.
            if (channel != null && channel.PairAB)
            {
                pair = configRecords.OfType<Channel>().FirstOrDefault(x =>
                    x.ModuleId == channel.ModuleId
                    && ((channel.Number % 2 == 0 && x.Number == channel.Number + 1) || (channel.Number % 2 == 1 && x.Number == channel.Number - 1))
                    && x.PairAB);
            }

            return pair;
        }

        public static Channel GetPairForThisChannel(this Channel channel, IList<Record> configRecords, bool oneWayPairing = true)
        {
            if (ShouldCheckChannelPairsImplicitly(channel, configRecords))
            {
                return GetChannelPairImplicitly(channel, configRecords, oneWayPairing);
            }

            return GetChannelPairExplicitly(channel, configRecords, oneWayPairing);
        }

        public static Channel GetChannelPairExplicitly(Channel channel, IList<Record> configRecords, bool oneWayPairing)
        {
            return GetChannelPair(channel, configRecords, oneWayPairing, true);
        }

        public static Channel GetChannelPairImplicitly(Channel channel, IList<Record> configRecords, bool oneWayPairing)
        {
            return GetChannelPair(channel, configRecords, oneWayPairing, false);
        }

        private static Channel GetChannelPair(Channel channel, IList<Record> configRecords, bool oneWayPairing = true, bool isExplicitlyPaired = false)
        {
            if (!channel.IsNotNull())
            {
                return null;
            }

            var pairRelationship = configRecords.OfType<Relationship>()
                .FirstOrDefault(r => r.TypeId == Relationship.HasPair && r.ParentId == channel.Id);
            if (pairRelationship.IsNotNull())
            {
                // A relationship wins even if its child channel is missing from the list; in that
                // case null is returned without trying the other rules.
                return configRecords.OfType<Channel>().FirstOrDefault(c => c.Id == pairRelationship.ChildId);
            }

            // Two-way mode also accepts the channel as the child of a HasPair relationship and
            // returns the parent.
            if (!oneWayPairing)
            {
                pairRelationship = configRecords.OfType<Relationship>()
                    .FirstOrDefault(r => r.TypeId == Relationship.HasPair && r.ChildId == channel.Id);
                if (pairRelationship.IsNotNull())
                {
                    return configRecords.OfType<Channel>().FirstOrDefault(c => c.Id == pairRelationship.ParentId);
                }
            }

            Channel result = null;
            // The explicit route stops here, so without a relationship it returns null.
            if (!isExplicitlyPaired)
            {
                result = configRecords.OfType<Channel>().FirstOrDefault(c => IsPairWorthy(c, channel, oneWayPairing));

                // In one-way mode an implicit match is dropped if either channel already appears
                // in any HasPair relationship. This keeps a channel with an explicit relationship
                // from also being paired by numbering.
                if (result.IsNotNull() && oneWayPairing
                    && configRecords.OfType<Relationship>().Any(r => r.TypeId == Relationship.HasPair
                        && (r.ChildId == channel.Id || r.ParentId == channel.Id || r.ChildId == result.Id || r.ParentId == result.Id)))
                {
                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Only these four types can pair implicitly, because IsPairWorthy requires one of them.
        /// </summary>
        public static bool IsChannelPairSupportedAndSyncd(Guid typeId)
        {
            return typeId == Channel.RadialVibrationChannelType
                || typeId == Channel.ShaftAbsoluteRVChannelType
                || typeId == Channel.DiagnosticProximityChannelType
                || typeId == Channel.HydroRVChannelType;
        }

        /// <summary>
        /// Accepts velocity and acceleration types that implicit pairing rejects.
        /// </summary>
        public static bool IsExplicitlyPairable(Guid typeId)
        {
            return typeId == Channel.RadialVibrationChannelType
                || typeId == Channel.DiagnosticProximityChannelType
                || typeId == Channel.ShaftAbsoluteRVChannelType
                || typeId == Channel.VelocityChannelType
                || typeId == Channel.ShaftAbsoluteVelChannelType
                || typeId == Channel.DiagnosticsVelocityChannelType
                || typeId == Channel.AccelerationChannelType
                || typeId == Channel.DiagnosticsAccelerationChannelType
                || typeId == Channel.HydroRVChannelType
                || typeId == Channel.HydroVelocityChannelType;
        }

        public static bool IsChannelLegacyPairSupported(Guid typeId)
        {
            return typeId == Channel.RadialVibrationChannelType
                || typeId == Channel.ShaftAbsoluteRVChannelType
                || typeId == Channel.ShaftAbsoluteVelChannelType
                || typeId == Channel.DiagnosticProximityChannelType
                || typeId == Channel.HydroRVChannelType
                || typeId == Channel.RVWithSmax
                || typeId == Channel.HydroRVWithSmax;
        }

        /// <summary>
        /// c1 is the candidate and c2 the channel being paired. One-way, only an even c2 finds c1 =
        /// c2 + 1, so 2 finds 3 but 3 finds nothing. Two-way also lets an odd c2 find c1 = c2 - 1,
        /// so 3 finds 2.
        /// </summary>
        private static bool AreChannelNumbersPaired(Channel c1, Channel c2, bool oneWayPairing)
        {
            bool paired = c2.Number % 2 == 0 && c1.Number == c2.Number + 1;
            if (!oneWayPairing && !paired)
            {
                paired = c2.Number % 2 == 1 && c1.Number == c2.Number - 1;
            }

            return paired;
        }

        private static bool IsPairWorthy(Channel c1, Channel c2, bool oneWayPairing)
        {
            // Every check must pass: same non-empty module, paired numbers, the same type from the
            // synchronized list, the same active state, and the same non-empty phase trigger.
            if (!c1.IsNotNull() || !c2.IsNotNull()
                || c1.ModuleId != c2.ModuleId
                || c1.ModuleId == Guid.Empty
                || !AreChannelNumbersPaired(c1, c2, oneWayPairing)
                || c1.TypeId != c2.TypeId
                || !IsChannelPairSupportedAndSyncd(c1.TypeId)
                || c1.IsActive != c2.IsActive
                || c1.PhaseTriggerAssociation == Guid.Empty
                || c1.PhaseTriggerAssociation != c2.PhaseTriggerAssociation)
            {
                return false;
            }

            var trimChars = new[] { ' ', '/', '\\' };
            var firstPath = c1.AssetPath.Replace("*", string.Empty).Replace('/', '\\').Trim(trimChars);
            var secondPath = c2.AssetPath.Replace("*", string.Empty).Replace('/', '\\').Trim(trimChars);

            // Requiring c1 to be active, together with the IsActive equality above, means inactive
            // channels never pair implicitly.
            return string.Compare(firstPath, secondPath, true) == 0 && c1.IsActive;
        }
    }
}
