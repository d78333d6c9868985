/*
 * Flattens a set of chosen asset locations into one export list of records: the locations, the
 * related locations reachable from them, and the attributes needed to rebuild their configuration.
 * ExtractConfigForNode drives the work. It widens the roots with re-fetched rule setpoints and
 * required parents, then runs each widened root through the Extract…ForPoint helpers and
 * AddGeneology, which add into one shared hierarchy list and skip any AssetId already present. It
 * then gathers attributes from GetAttributes, GetExportSpecificMachineAttributes and
 * GenerateMeasurementAttributes. Every asset and attribute lookup goes through the injected
 * provider, with attribute values read at the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;

namespace Normevex.CoreDisplay.Services
{
    public partial class ConfigExtractor : IConfigExtractor
    {
        /// <summary>
        /// Source of every element, attribute, ancestor and property-map lookup in this class.
        /// </summary>
        private readonly IProvider provider;

        public ConfigExtractor(IProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Maps a limit attribute name on a measurement (L1) to the key its flattened float-array
        /// copy gets in the export (L2). GenerateMeasurementAttributes queries by the keys, and
        /// ExtractConfigForNode drops enum attributes whose Name is one of the values.
        /// </summary>
        private readonly IDictionary<string, string> limitNamesMap = new Dictionary<string, string>() {
            //{L1, L2}
            { "Alert Over", "AlertOverStateDefinitions" },
            { "Alert Under", "AlertUnderStateDefinitions" },
            { "Danger Over", "DangerOverStateDefinitions" },
            { "Danger Under", "DangerUnderStateDefinitions" },
        };

        /// <summary>
        /// Roots of these two types cause their parent element to be added as an extra base root in
        /// ExtractConfigForNode.
        /// </summary>
        private static bool RequiresParent(Location loc)
        {
            return (loc.AssetType == NormevexAFElementType.OverallMeasurement ||
                     loc.AssetType == NormevexAFElementType.Mechanical);
        }
        /// <summary>
        /// Rule setpoint roots are not kept as passed in; ExtractConfigForNode fetches them again
        /// through provider.GetElement and adds the fetched location to the base roots.
        /// </summary>
        private static bool RequiresSelf(Location loc)
        {
            return (loc.AssetType == NormevexAFElementType.RuleSetpoint);
        }

        /// <summary>
        /// Collects the attributes of loc and, recursively, of every location in availableLocations
        /// whose ParentId chain leads back to loc. A null loc yields an empty list, which covers a
        /// hierarchy with no MachineStructure node.
        /// </summary>
        private IList<AssetAttribute> GetAttributes(Location loc, IList<Location> availableLocations)
        {
            IList<AssetAttribute> result = new List<AssetAttribute>();
            if (loc == null)
                return result;

            PropertyMap propertyMap = provider.GetPropertyMap();
            ISetpointConfigExtractor configExtractor = new SetpointConfigExtractor();
            // The attribute objects from this list are renamed and extended in place below, so the
            // changes to Key are made on the provider's objects.
            IList<AssetAttribute> allAttributes = provider.GetAttributes(loc.AssetId, true, "");
            IList<Tuple<string, bool>> requiredAttributes = configExtractor.RequiredAttributesForType(loc);

            #region Placing the rename first so that we populate the elements from the database as we are flatennig the file
            foreach (AssetAttribute currentAtt in allAttributes)
            {
                // A stored attribute matches a required one when its Key equals either the
                // required name or that name's mapped path. For example, with required "A" mapped
                // to "B", an attribute keyed "B" matches and is renamed to "A".
                Tuple<string, bool> reqAtt = requiredAttributes.FirstOrDefault(r => { var k1 = r.Item1; var k2 = propertyMap.GetMappedPath(k1); return currentAtt.Key == k1 || currentAtt.Key == k2; });

                if (reqAtt != null && reqAtt.Item1.IsNotNullOrEmpty())
                {
                    //this is a required attribute. Make sure it is named correctly
                    currentAtt.Key = reqAtt.Item1;
                }
            }
            #endregion

            // Renaming runs first so that attributes stored under their mapped path are found here
            // and not created a second time. The missing set is fixed by ToList before any new
            // attribute is added.
            foreach (Tuple<string, bool> reqAtt in requiredAttributes.Where(reqAtt => !allAttributes.Any(att => att.Key == reqAtt.Item1)).ToList())
            {
                // Item2 of a required attribute selects where its value is read from: the parent
                // element when true, the location itself when false.
                object value = provider.GetAttributeValue(reqAtt.Item2 ? loc.ParentId : loc.AssetId, reqAtt.Item1, DateTime.Now);
                // Synthesized attributes are hidden and take the mapped path as their display
                // name, while Key keeps the required name.
                AssetAttribute newAtt = new AssetAttribute
                {
                    Id = Guid.NewGuid(),
                    Key = reqAtt.Item1,
                    ParentId = loc.AssetId,
                    IsHidden = true,
                    Name = propertyMap.GetMappedPath(reqAtt.Item1)
                };
                newAtt.SetValue(value);
                allAttributes.Add(newAtt);
            }

            // Machines always carry a MachineOrder attribute; an existing one is reused, and in
            // both cases its value is overwritten with the provider's current order.
            if (loc.AssetType == NormevexAFElementType.Machine)
            {
                var machineOrder = provider.GetMachineOrder(loc.AssetId);
                var orderAttribute = allAttributes.FirstOrDefault(att => att.Key == "MachineOrder");
                if (orderAttribute == null)
                {
                    orderAttribute = new AssetAttribute
                    {
                        Id = Guid.NewGuid(),
                        Key = "MachineOrder",
                        ParentId = loc.AssetId,
                        IsHidden = true,
                        Name = propertyMap.GetMappedPath("MachineOrder")
                    };
                    allAttributes.Add(orderAttribute);
                }
                orderAttribute.SetValue(machineOrder);
            }

            // Name and Description are dropped for every location, including the synthesized and
            // renamed attributes above.
            var filteredList = allAttributes.Where(att => att.Key != "Name" && att.Key != "Description")
                .ToList(); //don't need name and description in config
            result.Append(filteredList);

            // Children are taken only from availableLocations, matched on ParentId. The recursion
            // therefore covers only nodes already gathered into the hierarchy, not the full asset
            // tree.
            foreach (var child in availableLocations.Where(x => x.ParentId == loc.AssetId).ToList())
                result.Append(GetAttributes(child, availableLocations));

            return result;
        }

        /// <summary>
        /// Builds the export for the given roots. The result holds the gathered locations first,
        /// then structure attributes, machine state attributes and limit attributes. Enum
        /// state-definition attributes are removed at the end.
        /// </summary>
        public IList<Record> ExtractConfigForNode(IList<Location> roots)
        {
            var result = new List<Record>();
            IList<Location> allNodes = new List<Location>();
            IList<AssetAttribute> exportSpecificAttributes = new List<AssetAttribute>();

            //Add ancestors to list of roots
            //If we want more than 1 node from <notmachine>, we need to get the ruleelement from the asset and add it to property list
            var baseRoots = roots.Where(loc =>
                loc.AssetType == NormevexAFElementType.Machine ||
                loc.AssetType == NormevexAFElementType.Pregen ||
                loc.AssetType == NormevexAFElementType.AFElement ||
                loc.AssetType == NormevexAFElementType.Cylinders ||
                loc.AssetType == NormevexAFElementType.Cylinder
            ).ToList();

            // Rule setpoint types are not in the base-root filter, so each such root is added here
            // as a freshly fetched element unless one with the same AssetId is already present.
            foreach (var item in roots.Where(RequiresSelf))
            {
                if (baseRoots.All(x => x.AssetId != item.AssetId))
                {
                    var loc = provider.GetElement(item.AssetId);
                    baseRoots.Add(loc);
                }
            }

            // Keeps base roots whose Name matches no root, or whose Name is blank. Together with
            // the roots, these are checked for types that need their parent added.
            var allRequiredNodes = baseRoots.Where(x => roots.All(y => y.Name != x.Name || String.IsNullOrWhiteSpace(x.Name))).ToList();
            foreach (var item in roots.Append(allRequiredNodes).Where(RequiresParent))
            {
                // A parent is added once, whether it was already a base root or several children
                // point to it.
                if (baseRoots.All(x => x.AssetId != item.ParentId))
                {
                    var loc = provider.GetElement(item.ParentId);
                    baseRoots.Add(loc);
                }
            }

            // Every base root is passed through each extractor. Each extractor appends to allNodes
            // and skips AssetIds already there, so the order of these calls decides the order of
            // the exported locations.
            foreach (var roo in baseRoots)
            {
                //we need to also process and add the respective speed references overall measurement or alarms for each roo
                ExtractBearingForPoint(allNodes, roo);
                ExtractSpeedReferenceForPoint(allNodes, roo);
                ExtractRackForPoint(allNodes, roo);
                ExtractMachineForPoint(allNodes, roo);
                ExtractAssociatedRuleElementsForPoint(allNodes, roo);
                ExtractAssociatedHydroChannelForPoint(allNodes, roo);
                AddGeneology(allNodes, roo);
            }

            // Every data source element found in the gathered nodes is added a second time. The
            // copy is a clone with a new Id and its AssetType forced to DataSource, so it shares
            // its AssetId with the original.
            IList<Location> measurementAssets = provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.DataSource);
            foreach (var asset in measurementAssets)
            {

                Location overallMeas = allNodes.FirstOrDefault(x => x.AssetId == asset.AssetId);

                if (overallMeas == null)
                    continue;

                Location exportOverallMeasLoc = overallMeas.Clone<Location>();
                exportOverallMeasLoc.Id = Guid.NewGuid();
                exportOverallMeasLoc.AssetType = NormevexAFElementType.DataSource;
                allNodes.Add(exportOverallMeasLoc);
            }
            // Only the first MachineStructure node is used. Its attributes and those of all
            // gathered nodes below it form the structure-specific attributes.
            Location structureLoc = allNodes.FirstOrDefault(x => x.AssetType == NormevexAFElementType.MachineStructure);

            exportSpecificAttributes.Append(GetAttributes(structureLoc, allNodes));

            measurementAssets.Append(provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.DataStructure));

            //Grab Only items you want to export
            result.Append(allNodes);
            result.Append(exportSpecificAttributes);

            result.Append(GetExportSpecificMachineAttributes(allNodes));

            // This query is lazy and is evaluated inside GenerateMeasurementAttributes, after
            // allNodes has reached its final contents.
            var overallMeasurementIds = allNodes.Where(x => x.AssetType == NormevexAFElementType.OverallMeasurement).Select(x => x.AssetId);
            var limitDataAttributes = GenerateMeasurementAttributes(overallMeasurementIds);
            result.Append(limitDataAttributes);

            // Matches on Name, not Key, and only enum-typed attributes. The float-array attributes
            // built by GenerateMeasurementAttributes carry those names as Key with type
            // FloatArray, so they stay.
            var stateAttributesToTidyUp = result.OfType<AssetAttribute>().Where(x => x.DataType == DataType.Enum && limitNamesMap.Values.Contains(x.Name))
                .ToList();

            if (stateAttributesToTidyUp.Any())
                stateAttributesToTidyUp.Each(x => result.Remove(x));

            return result;
        }

        /// <summary>
        /// Returns Empty unless the hierarchy holds a Rack and some OverallMeasurement whose
        /// "Machine Id" string equals machineId's. On a match it returns the first DataStructure or
        /// DataSource node in the hierarchy, whichever channel matched.
        /// </summary>
        private Guid<IAsset> GetOverallMeasurementId(IList<Location> hierarchy, AssetAttribute machineId)
        {
            var rack = hierarchy.FirstOrDefault(x => x.AssetType == NormevexAFElementType.Rack);
            if (rack == null)
            {
                Log.AtWarning("Failed to find rack element. Returning empty overall measurement Id");
                return Guid<IAsset>.Empty;
            }
            foreach (var overallChannel in hierarchy.Where(x => x.AssetType == NormevexAFElementType.OverallMeasurement).ToList())
            {
                var att = provider.GetAttribute(overallChannel.AssetId, "Machine Id");

                // The first matching channel ends the search; later channels are not examined.
                if (att is object && att.StringValue == machineId.StringValue)
                {
                    var overallDataSource = hierarchy.FirstOrDefault(x => x.AssetType == NormevexAFElementType.DataStructure || x.AssetType == NormevexAFElementType.DataSource);
                    if (overallDataSource == null)
                    {
                        Log.AtWarning("Failed to find Overall measurement element. Returning empty overall measurement Id");
                        return Guid<IAsset>.Empty;
                    }
                    Log.AtInfo($"Found Overall measurement element {overallDataSource.AssetId}");
                    return overallDataSource.AssetId;
                }
            }

            Log.AtWarning("Failed to find Overall channel element. Returning empty overall measurement Id");
            return Guid<IAsset>.Empty;

        }

        /// <summary>
        /// For each measurement and each of the four limit names, adds up to two attributes: a
        /// hidden float-array copy keyed by the L2 name, and the limit attribute itself. One
        /// measurement with all four limits yields eight attributes.
        /// </summary>
        private IEnumerable<AssetAttribute> GenerateMeasurementAttributes(IEnumerable<Guid<IAsset>> measurementIds)
        {
            var newAtts = new List<AssetAttribute>();

            foreach (var measurementId in measurementIds)
            {
                var id = measurementId;

                foreach (var limitName in limitNamesMap.Keys)
                {
                    // The limit's sub-attributes are queried by name. Only the first one is used,
                    // and its Name is looked up again on the measurement to read the array values.
                    var states = provider.GetAttributes(id, false, limitName);
                    if (states is null)
                        continue;

                    var att = states.FirstOrDefault();
                    if (att is null)
                    {
                        Log.AtWarning($"Failed to find sub-attribute in {limitName} for measurement {id}");
                        continue;
                    }

                    var associatedData = provider.GetAttribute(id, att.Name);
                    if (associatedData is null)
                    {
                        Log.AtWarning($"Attribute {att.Name} of measurement {id} has no values. Expected a single array.");
                        continue;
                    }

                    var newAtt = new AssetAttribute
                    {
                        Id = Guid.NewGuid(),
                        Key = limitNamesMap[limitName],
                        Name = provider.GetPropertyMap().GetMappedPath(limitNamesMap[limitName]),
                        DataType = DataType.FloatArray,
                        FloatArrayValue = associatedData.FloatArrayValue,
                        ParentId = id,
                        IsHidden = true
                    };

                    // The float-array copy is kept even when the limit attribute itself is missing
                    // below.
                    newAtts.Add(newAtt);

                    var stateName = provider.GetAttribute(id, limitName);
                    if (stateName is null)
                    {
                        Log.AtWarning($"Failed to find attribute {limitName}");
                        continue;
                    }

                    // Renamed limit attributes are reset to None so the export writes them as
                    // ordinary attributes.
                    if (stateName.Config == AssetAttribute.AFConfig.Renamed)
                        stateName.Config = AssetAttribute.AFConfig.None; //will get written out as normal

                    newAtts.Add(stateName);
                }
            }

            return newAtts;
        }

        /// <summary>
        /// Queries every node in the hierarchy for machine state attributes. Each step needs the
        /// previous one: if AllStateColors is missing, only AllStateNames is kept; Current State is
        /// added only when both it and "Machine Id" exist.
        /// </summary>
        private IEnumerable<AssetAttribute> GetExportSpecificMachineAttributes(IList<Location> hierarchy)
        {
            IEnumerable<Guid<IAsset>> measurementIds = hierarchy.Select(x => x.AssetId);
            var attsToAdd = new List<AssetAttribute>();

            foreach (var measurementId in measurementIds)
            {
                var id = measurementId;

                var allStateNamesAtt = provider.GetAttribute(id, "AllStateNames");
                if (allStateNamesAtt is null)
                    continue;

                attsToAdd.Add(allStateNamesAtt);

                var allStateColorsAtt = provider.GetAttribute(id, "AllStateColors");
                if (allStateColorsAtt is null)
                    continue;

                attsToAdd.Add(allStateColorsAtt);

                var curStateAtt = provider.GetAttribute(id, "Current State");
                if (curStateAtt is null)
                    continue;

                var machineIdAtt = provider.GetAttribute(id, "Machine Id");
                if (machineIdAtt is null)
                    continue;

                // Current State is rewritten for export. Its value becomes the string form of the
                // Id from GetOverallMeasurementId, which is the Empty Id when no rack or matching
                // channel is found.
                var overallMeasurementId = GetOverallMeasurementId(hierarchy, machineIdAtt);

                curStateAtt.Config = AssetAttribute.AFConfig.None; //will get written out as normal
                curStateAtt.DataType = DataType.Int; //will get written out as normal

                curStateAtt.StringValue = overallMeasurementId.ToString();

                attsToAdd.Add(curStateAtt);
            }

            return attsToAdd;
        }

        /// <summary>
        /// Adds meLoc, its ancestors and some of its descendants to the hierarchy, skipping any
        /// AssetId already present. For most types the order is ancestors, then the location, then
        /// its children. Cylinders are added with their Cylinder elements before the ancestors.
        /// </summary>
        private void AddGeneology(IList<Location> hierarchy, Location meLoc)
        {
            var allSubParents = provider.GetAncestors(meLoc);
            IList<Location> measurements = new List<Location>();
            IList<Location> workFronts = new List<Location>();
            IList<Location> nozzles = new List<Location>();
            IList<Location> points = new List<Location>();
            // Machines and pregens bring their overall measurements and work fronts; AF elements
            // bring nested AF elements and machines. Other types add only ancestors and
            // themselves.
            if (meLoc.AssetType == NormevexAFElementType.Machine || meLoc.AssetType == NormevexAFElementType.Pregen)
            {
                //For these we need to get children and parents
                measurements = provider.GetElements(meLoc.AssetId, NormevexAFElementType.OverallMeasurement);
                workFronts = provider.GetElements(meLoc.AssetId, NormevexAFElementType.Mechanical);
            }
            else if (meLoc.AssetType == NormevexAFElementType.AFElement)
            {
                nozzles = provider.GetElements(meLoc.AssetId, NormevexAFElementType.AFElement);
                points = provider.GetElements(meLoc.AssetId, NormevexAFElementType.Machine);
            }
            else if (meLoc.AssetType == NormevexAFElementType.Cylinders)
            {
                if (!hierarchy.Any(x => x.AssetId == meLoc.AssetId))
                    hierarchy.Add(meLoc);

                foreach (var cylinder in provider.GetElements(meLoc.AssetId, NormevexAFElementType.Cylinder))
                {
                    if (!hierarchy.Any(x => x.AssetId == cylinder.AssetId))
                        hierarchy.Add(cylinder);
                }
            }

            // Each membership check is a linear scan of the hierarchy, so large hierarchies cost
            // time proportional to their size for every added node.
            foreach (var parent in allSubParents)
            {
                if (!hierarchy.Any(x => x.AssetId == parent.AssetId))
                    hierarchy.Add(parent);
            }

            if (!hierarchy.Any(x => x.AssetId == meLoc.AssetId))
                hierarchy.Add(meLoc);

            foreach (var meas in measurements)
            {
                if (!hierarchy.Any(x => x.AssetId == meas.AssetId))
                    hierarchy.Add(meas);
            }

            //we create a work front section in the export for each machine
            foreach (var wf in workFronts)
            {
                if (!hierarchy.Any(x => x.AssetId == wf.AssetId))
                    hierarchy.Add(wf);
            }
            foreach (var nd in nozzles)
            {
                if (!hierarchy.Any(x => x.AssetId == nd.AssetId))
                    hierarchy.Add(nd);
            }
            foreach (var point in points)
            {
                if (!hierarchy.Any(x => x.AssetId == point.AssetId))
                    hierarchy.Add(point);
            }
        }

        /// <summary>
        /// Follows the point's RackId value to the rack element. The rack, its ancestors and the
        /// genealogy of each machine under it are added, so a point pulls in every machine on its
        /// rack.
        /// </summary>
        private void ExtractRackForPoint(IList<Location> hierarchy, Location pointLoc)
        {
            var rackId = provider.GetAttributeValue(pointLoc.AssetId, "RackId", DateTime.Now);

            if (rackId != null)
            {
                // The raw value is turned into an asset id through its string form, whatever type
                // the provider returns.
                var rackLoc = provider.GetElement(new Guid<IAsset>(rackId.ToString()));
                if (rackLoc is object)
                {
                    AddGeneology(hierarchy, rackLoc);

                    // When the rack has no loaded children, its ChildLocations is filled from the
                    // provider with Machine-type children only. This changes the rack location
                    // object itself.
                    if (rackLoc.ChildLocations.Count == 0)
                    {
                        var children = provider.GetChildren(rackLoc);
                        rackLoc.ChildLocations = new System.Collections.ObjectModel.ObservableCollection<Location>(children.Where(child => child.AssetType == NormevexAFElementType.Machine).ToList());
                    }

                    foreach (var child in rackLoc.ChildLocations)
                    {
                        AddGeneology(hierarchy, child);
                    }
                }

            }
        }
        /// <summary>
        /// Adds the genealogy of every data source or data structure whose "Machine Id" equals the
        /// point's, compared as strings. A non-string value on an element gives null from the cast
        /// and never matches.
        /// </summary>
        private void ExtractMachineForPoint(IList<Location> hierarchy, Location pointLoc)
        {
            var machineId = provider.GetAttributeValue(pointLoc.AssetId, "Machine Id", DateTime.Now);
            if (machineId != null)
            {
                var allPregensAndMachines = provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.DataSource);
                allPregensAndMachines.Append(provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.DataStructure));
                foreach (var loc in allPregensAndMachines)
                {
                    var machineIdAssociatedWithPoint = provider.GetAttributeValue(loc.AssetId, "Machine Id", DateTime.Now) as string;
                    if (machineIdAssociatedWithPoint == machineId.ToString())
                    {
                        AddGeneology(hierarchy, loc);
                    }
                }
            }
        }

        private void ExtractBearingForPoint(IList<Location> hierarchy, Location pointLoc)
        {
            // A bearing names its two sensor points in BearingFirstId and BearingSecondId; every
            // bearing that names this point is added with its ancestors.
            foreach (var bearing in provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Bearing))
            {
                var first = provider.GetAttributeValue(bearing.AssetId, "BearingFirstId", DateTime.Now);
                var second = provider.GetAttributeValue(bearing.AssetId, "BearingSecondId", DateTime.Now);
                // The pattern match only accepts values boxed as Guid; other types, or a null
                // value, leave that side unmatched.
                if ((first is Guid firstId && pointLoc.AssetId == firstId) || (second is Guid secondId && pointLoc.AssetId == secondId))
                {
                    AddGeneology(hierarchy, bearing);
                }
            }
        }

        /// <summary>
        /// The point's "Speed Reference ID" names an element, but the element added with its
        /// genealogy is that element's parent. A null value or a boxed Guid.Empty skips the step.
        /// </summary>
        private void ExtractSpeedReferenceForPoint(IList<Location> hierarchy, Location pointLoc)
        {
            var speedReferenceId = provider.GetAttributeValue(pointLoc.AssetId, "Speed Reference ID", DateTime.Now);
            // Equals against Guid.Empty catches only a boxed Guid; an empty value held in another
            // form goes on to the lookup.
            if (speedReferenceId != null && !speedReferenceId.Equals(Guid.Empty))
            {
                var speedReferenceAssetId = new Guid<IAsset>(speedReferenceId.ToString());

                var speedReference = provider.GetParent(speedReferenceAssetId);

                var speedReferenceLoc = provider.GetElement(speedReference);
                if (speedReferenceLoc is object)
                {
                    AddGeneology(hierarchy, speedReferenceLoc);
                }
            }
        }

        /// <summary>
        /// Looks beside the point, under its parent, for elements fetched with the "Setpoint
        /// Frequency" argument and adds their genealogy.
        /// </summary>
        private void ExtractAssociatedRuleElementsForPoint(IList<Location> hierarchy, Location pointLoc)
        {
            var elementWithRule = provider.GetParent(pointLoc.AssetId);
            var frequencyRuleElements = provider.GetElements(elementWithRule, "Setpoint Frequency");

            foreach (var frequencyLoc in frequencyRuleElements)
            {
                // Elements already in the hierarchy are skipped before AddGeneology is called,
                // which saves their ancestor lookup; AddGeneology would skip them anyway.
                if (!hierarchy.Any(x => x.AssetId == frequencyLoc.AssetId))
                    AddGeneology(hierarchy, frequencyLoc);
            }
        }

        private void ExtractAssociatedHydroChannelForPoint(IList<Location> hierarchy, Location pointLoc)
        {
            // The hydro generator channel of a hydro point stands beside it, under the point's
            // parent, like the rule elements above.
            var parent = provider.GetParent(pointLoc.AssetId);
            foreach (var hydroLoc in provider.GetElements(parent, NormevexAFElementType.HydroGenerator))
            {
                // As with the rule elements, a channel already gathered is not looked up again.
                if (!hierarchy.Any(x => x.AssetId == hydroLoc.AssetId))
                    AddGeneology(hierarchy, hydroLoc);
            }
        }
    }
}
