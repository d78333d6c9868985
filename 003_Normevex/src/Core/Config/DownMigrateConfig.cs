/*
 * Removes record types from a record list in place, based on the system revision stored for the
 * module. Migrate finds the first configurable module record and matches it by Id in the in-memory
 * store. It then runs each step whose threshold that revision is below, oldest first, so a
 * revision below 1.1 gets both steps.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Domain = Normevex.Core.Domain;
using System.Linq;
using Normevex.Core.Interfaces;
using Normevex.Core.Client.Helpers;
using System.Collections.Generic;

namespace Normevex.Core.Config
{
    public class DownMigrateConfig
    {
        public void Migrate(IList<Record> records)
        {
            var modules = All.AllStores[Stores.InMemory].All(new Domain.ModuleInformation()).ToList();
            // Only the first configurable module decides; with none, the list is left unchanged.
            var module_rec = records.FirstOrDefault(r => r is Domain.Module && ((Domain.Module)r).IsConfigurableModule);
            if (module_rec.IsNotNull())
            {
                var moduleConfiguration = modules.FirstOrDefault(mi => mi.Id == module_rec.Id);
                if (moduleConfiguration.IsNotNull())
                {
                    // Revision 1.5 skips this step, since 1 equals 1 and 5 is not below 1, but
                    // runs the next one, since 1 is below 2.
                    if (Check(moduleConfiguration, 1, 1)) { VersionBefore_1_1(records); }
                    if (Check(moduleConfiguration, 2, 1)) { VersionsBefore_2_1(records); }
                }
            }
        }

        // Removes all speeds
        private void VersionBefore_1_1(IList<Record> records)
        {
            // ToList snapshots the matches so that removing from records does not disturb the
            // enumeration.
            records.Where(r => r is Domain.Speed).ToList().Each(s => records.Remove(s));
        }

        // Remove all position objects and set normal thrust direction for position-based transducers
        private void VersionsBefore_2_1(IList<Record> records)
        {
            var positions = records.OfType<Domain.Position>().ToDictionary(r => r.ChannelId);
            var transducers = records.OfType<Domain.Transducer>().ToDictionary(r => r.Id);

            foreach(var channel in records.OfType<Domain.Channel>()) 
            {
                if(((channel.Meta as Domain.ChannelType)).UseZeroPosition)
                {
                    // Each zero-position channel needs a position and a transducer entry, or the
                    // lookup throws; positions are removed only after this copy has read them.
                    transducers[channel.TransducerId].NormalThrustDirection = positions[channel.Id].NormalThrustDirection;
                }
            }

            positions.Values.Each(p => records.Remove(p)); 
        }

        private bool Check(Domain.ModuleInformation version, int systemMajor, int systemMinor)
        {
            return version.SystemMajorRevision < systemMajor
                || (version.SystemMajorRevision == systemMajor && version.SystemMinorRevision < systemMinor);
        }
    }
}
