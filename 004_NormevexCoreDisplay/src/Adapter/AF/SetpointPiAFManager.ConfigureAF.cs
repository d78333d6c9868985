/*
 * Works out which missing PI tags need default attributes, and builds or refreshes the AF element
 * hierarchy for one rack from its configuration records. ConfigureAF drives the work: it reloads
 * the test database and pulls diagram nodes out of the tree. Outside job-aware mode it also sorts
 * the rack's existing elements into the element map and a bearing list. It then creates channel
 * asset elements and runs the instrument, phase trigger, throw/cylinder, channel, asset, bearing
 * and machine steps in a fixed order, all sharing afElementMap and piTagMap. Finally it checks in
 * every mapped element, writes the gathered AF values in one batch and rebuilds the machine state
 * table. CreateHydroGeneratorChannels and GetCommonAssetPath make one pseudo channel per hydro
 * asset, placed under the shared part of its channels' asset paths.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using Newtonsoft.Json;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using Setpoint.Core.Client;
using Setpoint.Core.Domain;
using Setpoint.Core.Extensions;
using Setpoint.Core.Service.Adapter;
using System;
using System.Collections.Generic;
using System.Linq;
using Machine = Setpoint.Core.Domain.Machine;
using MachineState = Setpoint.Core.Domain.MachineState;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Adapter class for pi & AF structures extended by OSI PI Transactions
    /// See also <see cref="SetpointPiTransactionEventReader"/> and
    /// <see cref="SetpointPiTransactionSender"/>
    /// </summary>
    public partial class SetpointPiAFManager : IAFManager, IAFManagerEvents
    {
        #region private methods

        /// <summary>
        /// This method will be used to gather all of the default pi point attributes to be used for creating
        /// the missing tags
        /// </summary>
        /// <param name="configRecords"></param>
        /// <param name="rackName"></param>
        /// <param name="serviceName"></param>
        /// <param name="measurements"></param>
        /// <param name="waveforms"></param>
        /// <param name="missingPiTags"> </param>
        /// <returns></returns>
        private IList<SetpointTagInformation> GetDefaultPiTagAttributes(
            IList<Record> configRecords,
            string rackName,
            string serviceName,
            IList<Measurement> measurements,
            IList<Waveform> waveforms,
            IList<string> missingPiTags)
        {
            // Only tags whose name appears in missingPiTags get an entry, so the result lists
            // defaults just for tags that must still be created.
            IList<SetpointTagInformation> tagInformation = new List<SetpointTagInformation>();
            SetpointTagExporter tagCreator = new SetpointTagExporter(this.resolver, this.codePage);

            // A non-simulated measurement can add up to three entries: its value tag, its
            // instrument status tag and, when it has a waveform, its interestingness tag.
            foreach (Measurement meas in measurements)
            {
                if (!ConfigurationHelper.IsSimulated(meas, configRecords))
                {
                    // Get the waveform (if available) for interestingness points
                    Waveform waveform = waveforms.FirstOrDefault(wf => wf.MeasurementId == meas.Id);

                    // Get the relevant tags
                    Tuple<string, string> measurementTag = SetpointTagExporter.GetPIPointName(resolver, rackName, meas, configRecords);
                    // The second tuple item is the name checked against missingPiTags, and both
                    // items are passed on to GetDefaultAttributes.
                    if (missingPiTags.Contains(measurementTag.Item2))
                    {
                        tagInformation.Add(tagCreator.GetDefaultAttributes(meas.Id, measurementTag.Item1, measurementTag.Item2, configRecords));
                    }

                    string statusTag = SetpointTagExporter.GetPIStatusName(resolver, rackName, meas, configRecords);
                    string instrumentStatusTag = SetpointTagExporter.GetPIInstrumentTagStatusName(resolver, rackName, meas, configRecords);
                    // The check uses the instrument status name, while the plain status name is
                    // passed as the first name argument.
                    if (missingPiTags.Contains(instrumentStatusTag))
                    {
                        tagInformation.Add(tagCreator.GetDefaultAttributes(meas.Id, statusTag, instrumentStatusTag, configRecords));
                    }

                    if (waveform != null)
                    {
                        Tuple<string, string> interestingnessTag = SetpointTagExporter.GetPIInterestingnessPoints(rackName, meas, configRecords);
                        if (missingPiTags.Contains(interestingnessTag.Item2))
                        {
                            tagInformation.Add(tagCreator.GetDefaultAttributes(meas.Id, interestingnessTag.Item1, interestingnessTag.Item2, configRecords));
                        }
                    }
                }
                else
                {
                    // Simulated measurements get no tags at all, including no status or
                    // interestingness tags, and are only logged.
                    Log.AtInfo("Not creating pi tag for simulated measurement: " + SetpointTagExporter.GetPIPointName(resolver, rackName, meas, configRecords));
                }
            }

            //create the rack and service tags if applicable; no record id for these tags (no gap or interestingness tags)
            string rackStatusTagName = SetpointTagExporter.GetRackStatusTagName(rackName);
            if (missingPiTags.Contains(rackStatusTagName))
            {
                // Rack and service tags are not tied to a record, so Guid.Empty stands in for the
                // measurement id.
                tagInformation.Add(tagCreator.GetDefaultAttributes(Guid.Empty, rackStatusTagName, rackStatusTagName, configRecords));
            }

            string serviceTagName = SetpointTagExporter.GetServiceTagName(serviceName);
            if (missingPiTags.Contains(serviceTagName))
            {
                tagInformation.Add(tagCreator.GetDefaultAttributes(Guid.Empty, serviceTagName, serviceTagName, configRecords));
            }
            // If no names match, the result is an empty list rather than null.
            return tagInformation;
        }

        /// <summary>
        /// Maps each Relay record's id to its name; when two records share an id, the later one's
        /// name is kept.
        /// </summary>
        private static IDictionary<Guid, string> GetRelays(IList<Record> configRecords)
        {
            IDictionary<Guid, string> relays = new Dictionary<Guid, string>();
            foreach (Relay relay in configRecords.OfType<Relay>().ToList())
            {
                relays[relay.Id] = relay.Name;
            }

            return relays;
        }

        /// <summary>
        /// Finds every element built from the diagram template, deletes it and returns its parent
        /// diagram. Both the node and the parent are put into afElementMap by ID.
        /// </summary>
        private IList<AFElement> FindDiagramNodes(IDictionary<Guid, AFElement> afElementMap)
        {
            IList<AFElement> diagramNodes = new List<AFElement>();
            AFElementTemplate diagramNodeTemplate = null;
            // With no test database or no matching template, the result is an empty list and the
            // map is left as it was.
            if (TestDatabase != null)
            {
                // The template name is compared case-insensitively under the culture from
                // GetCulture.
                diagramNodeTemplate = TestDatabase.ElementTemplates.FirstOrDefault(t => string.Compare(t.Name,
                        "Normevex.Element.Template.Diagram", true, GetCulture()) == 0);
            }

            if (diagramNodeTemplate != null)
            {
                // The search covers the whole database, including descendants, with no result
                // limit, sorted by name.
                AFNamedCollectionList<AFElement> foundNodes = AFElement.FindElements(TestDatabase, null, string.Empty, null,
                    diagramNodeTemplate, AFElementType.Any, true,
                    AFSortField.Name, AFSortOrder.Ascending, int.MaxValue);
                foreach (AFElement node in foundNodes)
                {
                    AFElement diagram = node.Parent;
                    // A node without a parent is skipped and not deleted. A diagram holding
                    // several nodes is added once per node, so the list can repeat it.
                    if (diagram != null)
                    {
                        node.Delete();
                        diagramNodes.Add(diagram);
                        afElementMap[node.ID] = node;
                        afElementMap[diagram.ID] = diagram;
                    }
                }
            }
            return diagramNodes;
        }

        private void ConfigureAF(IList<Record> configRecords, SystemRecord rackRecord, string rackName, PIServer piServer,
            string rootPath, string instrumentRoot, string rackVersion,
            IDictionary<Guid, AFElement> afElementMap,
            IDictionary<Guid, IList<AFAttribute>> afAttributeMap,
            IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            if (TestDatabase != null)
            {
                // Gets the database again by name through a new PISystems lookup. Everything below
                // then uses that freshly obtained object instead of the one held before.
                PISystem piSystem = new PISystems()[TestDatabase.PISystem.Name];
                TestDatabase = piSystem.Databases[TestDatabase.Name];
            }

            IList<AFElement> diagramNodes = FindDiagramNodes(afElementMap);
            IList<AFElement> bearingElements = new List<AFElement>();
            // Channel paths from an earlier run are dropped before this run fills them again.
            this.channelPaths.Clear();

            // Job-aware runs skip this block, so the caller's afElementMap is neither cleared nor
            // refilled from the database.
            if (!isJobAware)
            {
                // find the bearings first
                IList<AFElement> deletableElements = databaseManager.GetElementsWithProperties(TestDatabase,
                    GetRackIdProperty(), new List<Guid>() { rackRecord.Id }, int.MaxValue);

                // clear the pre-existing elements to re-populate by expected instead of reusing
                // AF elements that no longer match configuration records (most of this is
                // necessary for recreatig bearings with new elements and not overwriting
                // the value in the map for each bearing GUID)
                afElementMap.Clear();
                foreach (AFElement deletable in deletableElements)
                {
                    // check properties
                    if (deletable.ExtendedProperties.TryGetValue(GetRecordIdProperty(), out object propertyValue))
                    {
                        // The record id property is cast directly, so a value stored as anything
                        // other than a Guid throws InvalidCastException.
                        Guid id = (Guid)propertyValue;
                        // Elements carrying the shared bearing id would all collide on one map
                        // key, so they are collected in a list instead. Other ids go into the map,
                        // where a later element with the same id replaces an earlier one.
                        if (id == BearingGuid)
                        {
                            bearingElements.Add(deletable);
                        }
                        else
                        {
                            afElementMap[id] = deletable;
                        }
                    }
                    else
                    if (deletable.ExtendedProperties.TryGetValue(GetIsBearingProperty(), out propertyValue))
                    {
                        // Elements with neither the record id nor the bearing property are not
                        // kept anywhere.
                        bearingElements.Add(deletable);
                    }
                }
            }

            // start with the actual channels
            List<Channel> channels = configRecords.OfType<Channel>().ToList();

            // The rack element is looked up after the map was rebuilt, so in non-job-aware mode it
            // must be among the elements found by rack id.
            AFElement rackElement = GetElement(rackRecord.Id, afElementMap);
            List<PhaseTrigger> triggers = configRecords.OfType<PhaseTrigger>().ToList();

            // gather all AFValue to update at the end (PIFramework doesn't handle more than 1000 single updates mid-transaction)
            IList<AFValue> aFValues = new List<AFValue>();

            // configure instrument root folder with shared folders for Rack and all sensor directly connected to the Rack
            aFValues.Append(ConfigureAFInstrumentRoot(configRecords, rackRecord, rackName, piServer, rootPath,
                    instrumentRoot, rackVersion, afElementMap, afAttributeMap, piTagMap));
            // Collects the elements passed to the phase trigger, throw/cylinder and channel steps:
            // rack-template elements from the map plus each element returned by CreateAssets.
            List<AFElement> allChannels = new List<AFElement>();
            // create distinct set of channel element paths
            IEnumerable<string> result = channels.Where(c => c.IsActive && c.AssetPath.IsNotNullOrEmpty() &&
                    !IsOverallChannel(c) && GetElement(c.Id, afElementMap) == null)
                .Select(c => c.AssetPath.ResolvePath(configRecords, c)).Distinct();
            List<string> listOfExpectedChannelPaths = result.ToList();
            // add rack template

            AFElementTemplate rackTemplate = GetTemplate(NormevexAFElementType.Rack, "");
            // The template is compared by reference with the object returned by GetTemplate.
            allChannels.AddRange(afElementMap.Values.Where(rack => rack.Template == rackTemplate));
            foreach (string path in listOfExpectedChannelPaths)
            {
                AFElement ch = CreateAssets(TestDatabase, rackElement, rootPath, path, diagramNodes, afElementMap);

                // CreateAssets can return null or an element already present, and both are skipped
                // so allChannels holds each element once.
                if (ch != null && !allChannels.Contains(ch))
                {
                    allChannels.Add(ch);
                }
            }

            // configure phase trigger root folder, phase triggers, and shared triggers
            aFValues.Append(ConfigureAFPhaseTriggers(configRecords, rackRecord, piServer, rootPath, afElementMap,
                piTagMap, allChannels, channels, triggers));

            // configure throws and cylinders
            IList<AFValue> aFThrowCylinderValues = ConfigureThrowsAndCylinders(configRecords, rackRecord, piServer, rootPath,
                afElementMap, piTagMap, allChannels, channels, out IList<Channel> alreadyConfiguredThrowCylinders);
            aFValues.Append(aFThrowCylinderValues);

            // Except removes channels the throw/cylinder step reported as configured, and it also
            // drops duplicate channels. Only the rest are handed to the channel step.
            IList<Channel> bearingChannels = channels.Except(alreadyConfiguredThrowCylinders).ToList();

            Log.AtInfo(string.Format("passing {0} out of {1} channels to {2}",
                    bearingChannels.Count, channels.Count, nameof(ConfigureAFChannelsAsync)));

            // configure channels
            IList<AFValue> aFChannelValues = ConfigureAFChannelsAsync(configRecords, rackRecord, piServer, rootPath,
                afElementMap, piTagMap, allChannels, bearingChannels);
            aFValues.Append(aFChannelValues);

            // The remaining steps run after channels: assets and diagrams first, then bearings and
            // machines. The bearing step receives the elements kept aside above.
            aFValues.Append(ConfigureAFAssets(afElementMap, diagramNodes));

            //configure bearings
            aFValues.Append(ConfigureAFBearings(configRecords, rackRecord, afElementMap, bearingElements, channels));

            aFValues.Append(ConfigureMachines(configRecords, rackRecord, piServer, rootPath, afElementMap,
                piTagMap, diagramNodes));

            //final check to ensure that all elements are checked in before adding  data
            List<IAFTransactable> newOrModifideElements = afElementMap.Values.OrderBy(el => el.GetPath()).ToList().ConvertAll(el => (IAFTransactable)el);
            AFHelper.CheckInChanges(this.TestDatabase, newOrModifideElements);

            if (aFValues.Count > 0)
            {
                Log.AtInfo("Updating " + aFValues.Count + " values in " + TestDatabase.Name);
                // All values go to the server in one batch with the Insert option. Failures come
                // back in the returned error collection and do not stop the run.
                AFErrors<AFValue> errors = AFListData.UpdateValues(aFValues, AFUpdateOption.Insert);
                // Errors are grouped by exception type, and only the first error of each group is
                // logged with its value, unit, attribute and PI point.
                if (errors != null && errors.Errors.Count > 0)
                {
                    // suppress similar errors to clean up the log
                    List<IGrouping<string,
                        KeyValuePair<AFValue, Exception>>> errorGroups = errors.Errors.GroupBy(x => x.Value.GetType().FullName).ToList();
                    foreach (IGrouping<string,
                        KeyValuePair<AFValue, Exception>> errorGroup in errorGroups)
                    {
                        KeyValuePair<AFValue, Exception> error = errorGroup.First();
                        error.Value.Log(string.Format("Error when calling UpdateValues (AF Hierarchy, {0}): {1}::{2}",
                            $"({errorGroup.Key} 1 out of {errorGroups.Count} similar errors)", TestDatabase.Name,
                            $"AFValue: Value: {error.Key.Value?.ToString() ?? "null"} UOM: {error.Key.UOM?.Name ?? "null"} Attribute: {error.Key.Attribute?.Name ?? "null"} PI Point: {error.Key.PIPoint?.Name ?? "null"}"));
                    }
                }
            }

            // re-create machine table
            List<Guid> machineIds =
                CoreConfigurationHelper.GetAllStatefulMachines(configRecords).Select(m => m.MachineId).ToList();
            List<MachineState> stateRecords =
                configRecords.OfType<MachineState>().Where(x => machineIds.Contains(x.MachineId)).ToList();

            ConfigureAFTable(TestDatabase, rackName, stateRecords);

        }

        /// <summary>
        /// Creates a pseudo channel for each hydro asset that has related physical channels
        /// </summary>
        private IList<Channel> CreateHydroGeneratorChannels(IList<Record> configRecords)
        {
            // Each pseudo channel takes its hydro asset's id, name and number, so later steps
            // handle the asset as a channel keyed by that id.
            List<Channel> pseudoChannels = new List<Channel>();
            List<HydroChannel> hydroChannels = configRecords.OfType<HydroChannel>().ToList();
            List<Channel> allPhysicalChannels = configRecords.OfType<Channel>()
                .Where(channel => hydroChannels.Select(x => x.ChannelId).Contains(channel.Id)).ToList(); //conversion to list is a must !

            List<HydroAsset> hydroAssets = configRecords.OfType<HydroAsset>()
                .Where(hydroAsset => hydroChannels.Select(x => x.HydroAssetId).Contains(hydroAsset.Id)).ToList();

            List<Measurement> minAirGapMeasurements = configRecords.OfType<Measurement>().ToList()
                .Where(x => x.TypeId == MeasurementType.MinimumAirGapTypeId).ToList();
            foreach (HydroAsset hydroAsset in hydroAssets)
            {
                // Related channels are sorted by asset path, so the phase trigger association
                // comes from the channel with the lowest path.
                List<HydroChannel> relatedHydroChannels = hydroChannels.Where(x => x.HydroAssetId == hydroAsset.Id).ToList();
                List<Guid> relatedChannelIds = relatedHydroChannels.Select(x => x.ChannelId).ToList();
                List<Channel> relatedChannels = allPhysicalChannels.Where(channel => relatedChannelIds.Contains(channel.Id))
                    .OrderBy(x => x.AssetPath).ToList();

                // A hydro asset without matching physical channels is skipped with a warning. This
                // also keeps GetCommonAssetPath from being called with an empty list.
                if (relatedChannels.IsNullOrEmpty())
                {
                    Log.AtWarning($"hydro asset {hydroAsset.Name} (number {hydroAsset.Number}) has no channels");
                    continue;
                }

                List<string> allPaths = relatedChannels.Select(x => x.AssetPath).ToList();
                string commonAssetPath = GetCommonAssetPath(allPaths);

                Channel hydroGeneratorChannel = new Channel
                {
                    Id = hydroAsset.Id,
                    IsActive = true,
                    AssetPath = commonAssetPath,
                    Name = hydroAsset.Name,
                    ChannelNumberUI = hydroAsset.Number,
                    TypeId = CalculatedDescriptor.HydroGeneratorChannelTypeId,
                    PhaseTriggerAssociation = relatedChannels.First().PhaseTriggerAssociation,
                };
                pseudoChannels.Add(hydroGeneratorChannel);

                // minimum air gap measurement of the first related channel
                List<Measurement> minAirGap = minAirGapMeasurements.Where(x => x.ChannelId == relatedChannelIds.FirstOrDefault()).ToList();
                if (minAirGap.Any())
                {
                    // Based on the first found relation
                    HydroGeneratorUnits[hydroAsset.Id] = minAirGap.First();
                }
            }

            return pseudoChannels;
        }

        /// <summary>
        /// Will return the common path of all paths
        /// </summary>
        /// <param name="paths"></param>
        /// <returns></returns>
        private string GetCommonAssetPath(IList<string> paths)
        {
            // Keeps the pieces of the first path that occur as substrings in every path, in
            // first-path order, and joins them with "/". For example, if the first path splits
            // into Plant, Unit1 and Gen, and the other path is Plant/Unit1/Turb, the result is
            // Plant/Unit1. Because matching is by substring, a piece can match inside a longer
            // name in another path. An empty list makes First throw.
            string[] pieces = SplitAssetPath(paths.First()).Where(leg => paths.All(x => x.Contains(leg))).ToArray();

            return string.Join("/", pieces);
        }

        #endregion
    }
}
