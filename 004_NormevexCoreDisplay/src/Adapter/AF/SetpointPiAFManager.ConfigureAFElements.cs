/*
 * Creates or updates the AF elements and values for one rack's configuration records. It covers
 * reciprocating throws and cylinders, the machine state table, bearings, asset nodes, stateful
 * machines, channels, phase triggers and the instrument root. Most methods read afElementMap,
 * which maps ids to AF elements, and collect the AFValues returned by per-item Configure helpers
 * into one list. ConfigureAFChannelsAsync splits channels into groups by asset path and runs each
 * group on its own task, each working on a private copy of the map. New elements go back into
 * afElementMap only after every task has finished. ConfigureAFPhaseTriggers removes the channels
 * it configures from the list the caller passes in.
 */
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.Search;
using Normevex.Core.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core.Domain;
using Normevex.CoreDisplay.Extensions;
using Normevex.Core.Model;
using Setpoint.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core;
using Normevex.Core.Extensions;
using Setpoint.Core.Domain;
using Machine = Setpoint.Core.Domain.Machine;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Service;
using System.ServiceModel;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public partial class SetpointPiAFManager : IAFManager, IAFManagerEvents
    {
        /// <summary>
        /// For each throw, finds its cylinders (matched by ThrowId, sorted by VerboseName) and its
        /// channels. A channel belongs to the throw through an IsRecipAssociated relationship in
        /// which the throw is the child and the channel the parent. Each cylinder is configured
        /// once against one chosen channel. Then every related channel is configured with the
        /// throw's head element, and allRelatedChannels collects each of those channels.
        /// </summary>
        private IList<AFValue> ConfigureThrowsAndCylinders(IList<Record> configRecords, SystemRecord rackRecord, PIServer piServer,
                                                            string rootPath, IDictionary<Guid, AFElement> afElementMap,
                                                            IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap, IList<AFElement> assetNodes,
                                                            IList<Channel> channels, out IList<Channel> allRelatedChannels)
        {
            var result = new List<AFValue>();
            allRelatedChannels = new List<Channel>();

            var rack = GetElement(rackRecord.Id, afElementMap);


            var throws = configRecords.OfType<RecipThrow>().ToList();
            var cylinders = configRecords.OfType<RecipCylinder>().ToList();
            var relationships = configRecords.OfType<Relationship>().Where(x => x.TypeId == Relationship.IsRecipAssociated).ToList();

            foreach (var aThrow in throws)
            {
                // Reset for each throw but shared by its cylinders: ConfigureRecip takes it by
                // ref, so whatever it holds after the last cylinder is what the channel loop below
                // passes to ConfigureChannel.
                AFElement headEl = null;
                var theseCylinders = cylinders.Where(x => x.ThrowId == aThrow.Id).OrderBy(x => x.VerboseName).ToArray();

                Core.Log.AtError($"throw {aThrow.VerboseName} has related cylinders: {theseCylinders.Length}");

                var relatedChannelIds = relationships.Where(x => x.ChildId == aThrow.Id).Select(x => x.ParentId).ToList();

                Core.Log.AtError($"throw {aThrow.VerboseName} has related channels: {relatedChannelIds.Count}");

                // Sorting by AssetPath makes FirstOrDefault below pick the same fallback channel
                // for the same configuration; the list is empty when no relationship names this
                // throw.
                var theseChannels = channels.Where(x => relatedChannelIds.Contains(x.Id)).OrderBy(x => x.AssetPath).ToList();

                foreach (var cyl in theseCylinders)
                {
                    var pressureChannel = theseChannels.FirstOrDefault();

                    // Picks the first non-empty id in the order crank, head, vertical, horizontal,
                    // then the first related channel. Example: crank empty and head = H gives H.
                    // With all four empty and no related channels the result is Guid.Empty, and
                    // the cylinder is skipped.
                    var selectedChannelId =
                        cyl.CrankChannelId != Guid.Empty ? cyl.CrankChannelId :
                        cyl.HeadChannelId != Guid.Empty ? cyl.HeadChannelId :
                        cyl.VerticalChannelId != Guid.Empty ? cyl.VerticalChannelId :
                        cyl.HorizontalChannelId != Guid.Empty ? cyl.HorizontalChannelId :
                        pressureChannel?.Id ?? Guid.Empty;

                    if (selectedChannelId == Guid.Empty)
                    {
                        Core.Log.AtError("throw " + aThrow.VerboseName + " has no related channels (no pressure, no rod position and no vibration)");
                        continue;
                    }

                    // Searched in the full channels list, not just theseChannels, so a cylinder's
                    // own channel id may point outside the throw's relationships; an id with no
                    // matching channel skips the cylinder.
                    var qc = channels.FirstOrDefault(x => x.Id == selectedChannelId);

                    if (qc == null)
                    {
                        Core.Log.AtError($"throw {aThrow.VerboseName} has relationship to channel id {selectedChannelId}, but found no such channel in configuration");
                        continue;
                    }

                    Core.Log.AtInfo("throw " + aThrow.VerboseName + " to be created at channel asset path " + qc.AssetPath);

                    // Fresh for each cylinder; ConfigureRecip can fill it by ref and it is then
                    // handed to ConfigureRecipCylinder, so the two calls must stay in this order.
                    AFElement pressureElement = null;

                    result.Append(ConfigureRecip(qc, rackRecord, aThrow, cyl, configRecords, rack, rootPath, assetNodes, afElementMap,
                        ref pressureElement, ref headEl));
                    result.Append(ConfigureRecipCylinder(cyl, rackRecord, configRecords, pressureElement, headEl, rack, rootPath, qc, assetNodes, afElementMap));
                }

                // Runs after the cylinder loop so headEl carries what the cylinders produced; a
                // channel related to two throws is configured, and added to allRelatedChannels,
                // once per throw.
                foreach (var qc in theseChannels)
                {
                    var qcElement = GetElement(qc.Id, afElementMap);

                    // Stays null when the channel has no speed reference measurement.
                    AFElement speedElement = null;
                    var speedMeasurement = qc.GetSpeedReferenceMeasurement(configRecords);
                    if (speedMeasurement != null)
                    {
                        speedElement = GetElement(speedMeasurement.Id, afElementMap);
                    }                    

                    var channelResult = ConfigureChannel(
                        qc,
                        rackRecord, configRecords,
                        qcElement, rack, speedElement, rootPath, piServer, assetNodes,
                        afElementMap, piTagMap, headEl);

                    result.Append(channelResult);

                    allRelatedChannels.Add(qc);
                }
            }
            return result;
        }
        private static bool IsOverallChannel(Channel c)
        {
            // Case-sensitive prefix test; a null Name throws NullReferenceException.
            return c.Name.StartsWith("Overall");
        }
        /// <summary>
        /// Writes one row per machine state into the state table, with five string columns keyed by
        /// rack name and state through AFHelper.GetExistState. Existing rows are updated in place
        /// and missing ones are added.
        /// </summary>
        private void ConfigureAFTable(AFDatabase database, string rackName, List<MachineState> allStates)
        {
            AFTable table = AFHelper.CreateAfTable(TestDatabase, SetpointPiAFManager.StateTable);
            // Set by any added row, or by an update that UpdateAfTableRow reports as a change.
            bool hadChanges = false;
            foreach (MachineState state in allStates)
            {
                DataRow existingRow = AFHelper.GetExistState(table, rackName, state);
                List<Tuple<string, string>> attributes = new List<Tuple<string, string>>()
                {
                    new Tuple<string, string>("Rack Name", rackName),
                    new Tuple<string, string>("Machine Id", state.MachineId.ToString()),
                    new Tuple<string, string>("State Name", state.StateName),
                    new Tuple<string, string>("State Value", state.Number.ToString()),
                    new Tuple<string, string>("State Color", state.Color.ToString())
                };
                if (existingRow != null)
                {
                    if (AFHelper.UpdateAfTableRow(existingRow, attributes))
                        hadChanges = true;
                }
                else
                {
                    AFHelper.AddAfTableRow(table, attributes);
                    hadChanges = true;
                }
            }
            // Check-in needs both pending edits on the database and a change made here. Example:
            // every row already exists and each update returns false, so the method returns
            // without CheckIn.
            if (!database.IsDirty || !hadChanges)
                return;
            database.CheckIn();
        }
        /// <summary>
        /// For each channel, looks up its paired channel through
        /// GetPairForThisChannel(configRecords, true). A bearing is configured only when both
        /// channels already have elements in afElementMap; otherwise the channel is skipped
        /// silently.
        /// </summary>
        private IList<AFValue> ConfigureAFBearings(IList<Record> configRecords, SystemRecord rackRecord, IDictionary<Guid, AFElement> afElementMap,
                                               IList<AFElement> bearingList, List<Channel> channels)
        {
            IList<AFValue> result = new List<AFValue>();
            foreach (Channel probeChannel in channels)
            {
                Channel sensorChannel = probeChannel.GetPairForThisChannel(configRecords, true);
                if (sensorChannel != null)
                {
                    AFElement probeEl = GetElement(probeChannel.Id, afElementMap);
                    AFElement sensorEl = GetElement(sensorChannel.Id, afElementMap);
                    if (probeEl != null && sensorEl != null)
                        result.Append(ConfigureBearing(rackRecord, probeEl, sensorEl, afElementMap, bearingList));
                }

            }
            return result;
        }
        private IList<AFValue> ConfigureAFAssets(IDictionary<Guid, AFElement> afElementMap,
                                             IList<AFElement> assetNodes)
        {
            IList<AFValue> result = new List<AFValue>();
            // One ConfigureAsset call per asset node; an empty list gives an empty result.
            foreach (AFElement assetEl in assetNodes)
                result.Append(ConfigureAsset(assetEl, afElementMap));
            return result;
        }
        /// <summary>
        /// For each stateful machine, reuses its existing element or creates one. A new element
        /// goes under asset nodes built from the rack element along the machine's resolved
        /// CMSNavigationPath, using the template found under the translated template name. Existing
        /// elements also pass through UpdateTemplate, so the template is reapplied each run. When
        /// CreateMachine returns null the machine gets no values.
        /// </summary>
        private IList<AFValue> ConfigureMachines(IList<Record> configRecords, SystemRecord rackRecord, PIServer piServer,
            string rootPath, IDictionary<Guid, AFElement> afElementMap,
            IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap, IList<AFElement> assetNodes)
        {
            IList<AFValue> result = new List<AFValue>();
            List<Machine> allmachines = CoreConfigurationHelper.GetAllStatefulMachines(configRecords);
            var rackElement = GetElement(rackRecord.Id, afElementMap);
            string nameOfMachineTemplate = "SetpointTemplateName_Element_StatefulMachine".Translate();
            AFElementTemplate machineTemplate = TestDatabase.ElementTemplates[nameOfMachineTemplate];
            foreach (Machine machine in allmachines)
            {
                var machineElement = GetElement(machine.Id, afElementMap);
                if (machineElement == null)
                {
                    var addthisToParent = CreateAssets(TestDatabase, rackElement, rootPath, machine.CMSNavigationPath.ResolvePath(configRecords, null), assetNodes, afElementMap);
                    machineElement = CreateMachine(machine, addthisToParent, machineTemplate);
                }
                if (machineElement != null)
                {
                    UpdateTemplate(machineElement, machineTemplate);
                    result.Append(ValidateMachine(machine, rackRecord, configRecords, machineElement, rackElement, piServer, piTagMap));
                }
            }
            return result;
        }
        /// <summary>
        /// Blocks until all work is done. Channels are grouped by AssetPath with '*' trimmed from
        /// both ends, so "*P\A*" and "P\A" share a group. Each group runs on a thread-pool task
        /// with its own mapping dictionary, so afElementMap is written only on this thread after
        /// the wait.
        /// </summary>
        private IList<AFValue> ConfigureAFChannelsAsync(IList<Record> configRecords, SystemRecord rackRecord, PIServer piServer,
                                                        string rootPath, IDictionary<Guid, AFElement> afElementMap,
                                                        IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap, IList<AFElement> assetNodes,
                                                        IList<Channel> channels)
        {
            var result = new List<AFValue>();
            var validatedRackElement = GetElement(rackRecord.Id, afElementMap);
            Core.Log.AtInfo("ConfigureAFChannels start ");

            // Each task returns its new elements and its values as a tuple.
            var tasks = channels.GroupBy(c => c.AssetPath.Trim('*')).Select(group => Task.Run(() =>
            {
                var mappings = new Dictionary<Guid, AFElement>();
                var values = new List<AFValue>();
                List<AFValue> groupResult = null;
                var workCompleted = false;
                // A FaultException carrying a SetpointFaultDataContract is logged and the whole
                // group is retried once. A fault on the retry is rethrown and surfaces from the
                // WaitAll below.
                var retried = false;
                while (!workCompleted)
                {
                    try
                    {
                        GetAssetValues(group.ToList(), piServer, rootPath,
                                 mappings, assetNodes, configRecords, rackRecord,
                                 validatedRackElement, afElementMap, piTagMap,
                                 out groupResult);
                        workCompleted = true;
                    }
                    catch (FaultException<SetpointFaultDataContract> fault)
                    {
                        AFManagedRuntimeService.Instance.LogFault(ClientContext.Locate().SessionToken, fault.Detail, SetpointTenantConnectionService.GetTenantDatabaseName(), SetpointTenantConnectionService.GetEnclaveName(), GetEnclaveManager().AFServerName);
                        if (retried)
                            throw;
                        retried = true;
                    }
                }
                values.Append(groupResult);
                return new Tuple<Dictionary<Guid, AFElement>, List<AFValue>>(mappings, values);
            })).ToArray();
            var tasks2 = tasks.Take(tasks.Length);
            // If any task faults, WaitAll throws an AggregateException before the merge below, so
            // no group's new elements reach afElementMap.
            Task.WaitAll(tasks2.ToArray());

            // New elements are stored under each element's own ID, not under the key used in the
            // group's mapping.
            tasks2.Select(n => n.Result).Each(t => t.Item1.Each(r => afElementMap[r.Value.ID] = r.Value));
            // Values are appended in GroupBy order (order of first appearance), so the result
            // order does not depend on which task finished first.
            tasks2.Select(n => n.Result).Each(t => result.Append(t.Item2));

            // Elements found at channelPaths get the display template and replace any map entry
            // under their ID, including ones merged above.
            var processedChannels = databaseManager.GetElementsNoTemplate(TestDatabase, channelPaths);
            var template = AFHelper.GetDisplayTemplate(TestDatabase);
            foreach (var processedChannel in processedChannels)
            {
                processedChannel.Template = template;
                afElementMap[processedChannel.ID] = processedChannel;
            }
            Core.Log.AtInfo("ConfigureAFChannels completed ");
            return result;
        }
        /// <summary>
        /// Configures one group of channels that share an asset path. Elements are looked up in
        /// afElementMap and in the group's own new elements; the new ones are handed back in
        /// mappings, so afElementMap is only read while the groups run side by side.
        /// </summary>
        private void GetAssetValues(IList<Channel> channels, PIServer piServer, string rootPath, IDictionary<Guid, AFElement> mappings,
                                    IList<AFElement> assetNodes, IList<Record> configRecords, SystemRecord rackRecord, AFElement rackElement,
                                    IDictionary<Guid, AFElement> afElementMap, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap,
                                    out List<AFValue> values)
        {
            values = new List<AFValue>();
            // Copy of the shared map: ConfigureChannel may add to groupMap without touching
            // afElementMap from several threads, and lookups still see both older elements and
            // this group's new ones.
            var groupMap = new Dictionary<Guid, AFElement>(afElementMap);
            foreach (var channel in channels)
            {
                AFElement speedEl = null;
                var speedMeasurement = channel.GetSpeedReferenceMeasurement(configRecords);
                if (speedMeasurement != null)
                {
                    speedEl = GetElement(speedMeasurement.Id, groupMap);
                }

                values.Append(ConfigureChannel(channel, rackRecord, configRecords, GetElement(channel.Id, groupMap), rackElement, speedEl,
                    rootPath, piServer, assetNodes, groupMap, piTagMap));
            }

            // Only entries that are new or now point to a different element instance are handed
            // back. Example: afElementMap holds A→e1 and the group adds B→e2, so mappings receives
            // only B.
            foreach (var kvp in groupMap.Where(kvp => !afElementMap.TryGetValue(kvp.Key, out var known) || known != kvp.Value))
            {
                mappings[kvp.Key] = kvp.Value;
            }
        }

        private static string GetOverallChannelAssetPath(string root, string service, string rack)
        {
            // Joins with single backslashes, e.g. "R", "S", "K" gives "R\S\K"; separators already
            // present in the parts are not trimmed.
            return root + "\\" + service + "\\" + rack;
        }
        private IList<AFValue> ConfigureAFPhaseTriggers(IList<Record> configRecords, SystemRecord rackRecord, PIServer piServer,
                                               string rootPath, IDictionary<Guid, AFElement> afElementMap,
                                               IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap, IList<AFElement> assetNodes,
                                               List<Channel> channels, List<PhaseTrigger> phaseTriggers)
        {
            IList<AFValue> result = new List<AFValue>();


            AFElement rack = GetElement(rackRecord.Id, afElementMap);

            foreach (var pt in phaseTriggers)
            {
                // qc is dereferenced without a null check, so every trigger's ChannelId must
                // resolve to a channel record in configRecords.
                var qc = ConfigurationHelper.GetChannelRecord(pt.ChannelId, configRecords);

                var qcEl = GetElement(qc.Id, afElementMap);


                AFElement speedEl = null;
                var speedMeasurement = pt.GetSpeedReferenceMeasurement(configRecords);
                if (speedMeasurement != null)
                {
                    speedEl = GetElement(speedMeasurement.Id, afElementMap);
                }
                
                
                // Passed null as the last argument, unlike channels configured under a throw,
                // which receive the throw's head element.
                result.Append(ConfigureChannel(
                    qc,
                    rackRecord,
                    configRecords,
                    qcEl, rack, speedEl,
                    rootPath,
                    piServer,
                    assetNodes,
                    afElementMap,
                    piTagMap,
                    null));

                // Removes the first equal entry from the caller's list, so afterwards that list no
                // longer holds the trigger channels; removing an absent channel does nothing.
                channels.Remove(qc);
            }
            return result;
        }
        private IList<AFValue> ConfigureAFInstrumentRoot(IList<Record> configRecords, SystemRecord rackRecord, string rackName, PIServer piServer,
            string rootPath, string instrumentRoot, string rackVersion,
            IDictionary<Guid, AFElement> afElementMap, IDictionary<Guid, IList<AFAttribute>> afAttributeMap,
            IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            
            var result = new List<AFValue>();
            AFElement instrumentRootEl = null;
            // When job-aware, no existing element is looked up and ConfigureInstrumentRoot
            // receives null.
            if(!isJobAware)
            {
                instrumentRootEl = GetInstrumentRoot();
            }
            result.Append(ConfigureInstrumentRoot(configRecords, rackRecord, rackName, instrumentRootEl,
                instrumentRoot, piServer, rackVersion, rootPath, afElementMap, afAttributeMap, piTagMap));
            return result;
        }
        /// <summary>
        /// Runs both extended-property searches with no count limit. A match on the
        /// IsInstrumentRoot property with value "True" is preferred over a match on
        /// instrumentRootGuid as record id. The result is the first entry's Value, or null when
        /// neither search finds anything.
        /// </summary>
        public AFElement GetInstrumentRoot()
        {
            AFElement result = null;
            var byIsInstrumentRoot = AFElement.FindElementsByExtendedProperty(this.TestDatabase, GetIsInstrumentRootProperty(), new List<string>() { true.ToString() }, int.MaxValue);
            var byRecordId = AFElement.FindElementsByExtendedProperty(this.TestDatabase, GetRecordIdProperty(), new List<Guid>() { instrumentRootGuid }, int.MaxValue);
            if (byIsInstrumentRoot.Any())
            {
                result = byIsInstrumentRoot.FirstOrDefault().Value;
            }
            else if (byRecordId.Any())
            {
                result = byRecordId.FirstOrDefault().Value;
            }
            
            return result;
        }
    }
}
