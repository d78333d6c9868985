/*
 * Turns a flat list of configuration records into a tree of Location records, plus the
 * AssetAttribute records that describe each location. ExtractGenericConfig drives the work. It
 * seeds the result with the existing locations, attributes and test runs, then builds an
 * instrument branch for each rack module. For every active channel it then builds the channel's
 * ancestor path, its measurement and waveform children and its bearing, and finally anchors
 * stateful machines. Every location goes through CreateLocation, which reuses or creates it and
 * then asks GetAttributes for a template, category string and attributes chosen by asset type. The
 * configuredList field is shared across these calls: once an asset has been given attributes it is
 * skipped, so call order decides which record supplies them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Newtonsoft.Json;
using Setpoint.Core.Extensions;
using PreconditionExtensions = Normevex.Core.Extensions.PreconditionExtensions;
using Machine = Setpoint.Core.Domain.Machine;
using MachineState = Setpoint.Core.Domain.MachineState;
using CalculatedDescriptor = Setpoint.Core.Service.Adapter.CalculatedDescriptor;

namespace Normevex.Core.Service {
    /// <summary>
    /// Builds the asset hierarchy and its attributes from Setpoint configuration records.
    /// </summary>
    public class SetpointConfigExtractor : ISetpointConfigExtractor {
        /// <summary>
        /// Either reuses existingLoc or creates a new location under parent, then appends the
        /// attributes for it to hierarchy. A new location gets a fresh record Id and uses locId as
        /// its AssetId. It takes the parent's asset id as ParentId and the parent's NameAndPath as
        /// Path; with no parent it becomes top-level with an empty Path. existingLoc is only a
        /// local copy of the reference, so callers that need the created location look it up again
        /// in hierarchy afterwards. record may be null and is passed straight to GetAttributes.
        /// </summary>
        private void CreateLocation(Location existingLoc, string name, string description, NormevexAFElementType assetType, Location parent, Record record, in Guid<IAsset> locId, IList<Record> configRecords, IList<Record> hierarchy) {
            // A non-null existingLoc is never re-parented or renamed here, except for the root
            // case below, so a reused location keeps the place it already had.
            if (existingLoc.IsNull()) {
                // Guid<IAsset>.Empty as ParentId marks a location with no parent; the root is the
                // usual case.
                var parentId = parent.IsNotNull() ? parent.AssetId : Guid<IAsset>.Empty;
                var parentPath = parent.IsNotNull() ? parent.NameAndPath : string.Empty;

                // Id is a new record identity and is separate from AssetId. The rest of the code
                // matches locations by AssetId (ParentId links, lookups by record id), never by
                // Id.
                existingLoc = new Location {
                    Id = System.Guid.NewGuid(),
                    AssetId = locId,
                    ParentId = parentId,
                    Path = parentPath,
                    Name = name,
                    Description = description,
                    DBType = DatabaseType.CMSFILE,
                    AssetType = assetType
                };
                // Added to hierarchy at once so that the re-lookups callers make right after this
                // call, such as the second GetAssetLocation, can find it.
                hierarchy.Add(existingLoc);
            } else if (assetType == NormevexAFElementType.Root && existingLoc.AssetType == NormevexAFElementType.Root) {
                // An existing root is reset in place: it takes the new name and loses any parent
                // and path. The root stays top-level even when an older configuration had put it
                // under something else.
                existingLoc.Name = name;
                existingLoc.ParentId = Guid<IAsset>.Empty;
                existingLoc.Path = string.Empty;
            }

            // Runs for new and reused locations alike. GetAttributes returns nothing for an asset
            // already in configuredList, so revisiting a location in the same pass adds no second
            // set of attributes.
            hierarchy.Append(GetAttributes(record, existingLoc, configRecords));
        }
        
        /// <summary>
        /// Builds a backslash-terminated path of ancestor names for a channel by walking ParentId
        /// links among the Location records in configRecords, not in the hierarchy being built. The
        /// channel's own name is not included. Example: channel location C whose parent is B, whose
        /// parent A has no parent; the loop yields "B\" and then "A\B\". If the channel has no
        /// location, or its location has no parent, the path falls back to
        /// channel.AssetPath.ResolvePath.
        /// </summary>
        private static string GetAssetPath(Channel channel, IList<Record> configRecords) {
            var pathString = string.Empty;
            // The walk starts at the location whose AssetId equals the channel id; with
            // duplicates, the first in configRecords wins.
            var current = configRecords.OfType<Location>().FirstOrDefault(rec => rec.AssetId == channel.Id);
            while (current.IsNotNull()) {
                // Each step prepends the parent's name, so the finished string reads from the top
                // ancestor down to the channel's direct parent.
                var curParent = configRecords.OfType<Location>().FirstOrDefault(rec => rec.AssetId == current.ParentId);
                if (curParent.IsNotNull()) {
                    pathString = curParent.Name + @"\" + pathString;
                }
                current = curParent;
            }
            if (pathString.IsNullOrEmpty()) {
                // The fallback result is returned unchanged; callers trim separators and skip
                // empty segments themselves.
                pathString = channel.AssetPath.ResolvePath(configRecords, channel);
            }

            return pathString;
        }
        
        /// <summary>
        /// Returns the path under which a stateful machine's location is anchored: its
        /// CMSNavigationPath, prefixed by the first segment of its overall channel's asset path
        /// unless that segment is the instrument root's name. The overall channel is the first
        /// channel whose MachineId is the machine's Id. Example: asset path "Plant\Area\" and
        /// navigation path "Line1\Pump" give "Plant\Line1\Pump". If "Plant" were the instrument
        /// root's name, the result would be just "Line1\Pump". It only reads configRecords.
        /// </summary>
        public static string GetMachinePath(Machine machine, IList<Record> configRecords) {
            var overallChannel = configRecords.OfType<Channel>().FirstOrDefault(x => x.MachineId == machine.Id);
            var assetPath = overallChannel != null ? GetAssetPath(overallChannel, configRecords) : string.Empty;

            // Only the first InstrumentRoot location is consulted, and it comes from configRecords
            // rather than from the hierarchy being built.
            var rootLoc = configRecords.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.InstrumentRoot);
            var rootLocName = rootLoc != null ? rootLoc.Name : string.Empty;

            // We need to get rid of the instrumentRoot if the location path is within it
            var segments = new List<string>();
            // Split always returns at least one element, so segments[0] exists even for an empty path.
            // An empty path gives one empty segment.
            segments.Append(assetPath.Trim('\\', '/', ' ').Split('\\', '/'));
            // With no overall channel, the single segment is empty. If there is also no instrument
            // root, both names are empty and the plain navigation path is returned. Otherwise the
            // result starts with a backslash, which CreateMachine trims off before splitting.
            if (segments.Count > 0 && segments[0] != rootLocName) {
                return segments[0] + @"\" + machine.CMSNavigationPath;
            }

            return machine.CMSNavigationPath;
        }

        /// <summary>
        /// Creates the Node chain for a stateful machine's path, then the Machine location at its
        /// end. The walk starts at the root of hierarchy, and First throws
        /// InvalidOperationException when there is none. ExtractGenericConfig calls this only after
        /// the channel pass, in which CreateAncestorHierarchy makes the root. Each non-empty path
        /// segment is found or created through GetAssetLocation and becomes the parent of the next
        /// segment.
        /// </summary>
        private void CreateMachine(Machine machine, IList<Record> configRecords, IList<Record> hierarchy) {
            var rootLoc = hierarchy.OfType<Location>().First(rec => rec.AssetType == NormevexAFElementType.Root); // Always one root, by invariant

            Machine currentMachine = machine;
            Location currentLoc = rootLoc;
            
            //Location where the machine element will be anchored
            string machinePath = GetMachinePath(currentMachine, configRecords);

            var path = new List<string>();
            // Separators are trimmed off both ends, then the path is split on both '\' and '/'.
            // Empty inner segments, such as the one in "a\\b", are skipped by the check below.
            path.Append(machinePath.Trim('\\', '/', ' ').Split('\\', '/'));
            bool isFirst = true;
            // Shared with GetAssetLocation, which adds first-level matches here so that later
            // segments can also search under them.
            IList<Location> possibleParentList = new List<Location>();
            foreach (var pathElement in path) {
                // A trailing '*' marker and surrounding spaces are removed, so "Pump*" and "Pump"
                // name the same node.
                var realAssetName = pathElement.TrimEnd('*').Trim();
                if (realAssetName.IsNotNullOrEmpty()) {
                    // Looking up before CreateLocation passes an existing match, or null, so an
                    // existing node is reused instead of duplicated.
                    var assetLoc = GetAssetLocation(hierarchy, currentLoc, possibleParentList, isFirst, realAssetName);

                    CreateLocation(assetLoc, realAssetName, string.Empty, NormevexAFElementType.Node, currentLoc, null, Guid<IAsset>.NewGuid(), configRecords, hierarchy);
                    // The lookup is repeated because a node created just now is only reachable
                    // through hierarchy; the first result is still null in that case.
                    assetLoc = GetAssetLocation(hierarchy, currentLoc, possibleParentList, isFirst, realAssetName);
                    // currentLoc is re-fetched by raw Guid so that the next segment's search is
                    // scoped to children of this node.
                    currentLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == assetLoc.AssetId.RawGuid);
                }

                // isFirst is cleared after the first split element whether or not that element
                // produced a location, so only the first element gets the hierarchy-wide search.
                isFirst = false;
            }

            // Create the machine location
            var assetLocation = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId == currentMachine.Id);
            
            // The machine location is keyed by the machine Id and named by MachineAsset.
            // assetLocation is passed both as the existing location and as the record. A reused
            // location therefore gets attributes from itself, while a new one gets a null record
            // and so no ConfiguredName attribute.
            CreateLocation(assetLocation, currentMachine.MachineAsset, string.Empty, NormevexAFElementType.Machine, currentLoc, assetLocation, new Guid<IAsset>(machine.Id), configRecords, hierarchy);
        }

        /// <summary>
        /// Ensures one channel has the chain root → path nodes → optional throw → optional cylinder
        /// → channel, with each new level parented to the one before. The path comes from
        /// GetAssetPath and is walked the same way as in CreateMachine. Throw, cylinder and channel
        /// locations are keyed by their record ids, compared as raw Guids. A second channel on the
        /// same throw therefore reuses the throw location instead of making another.
        /// </summary>
        private void CreateAncestorHierarchy(Channel channel, RecipThrow recipThrow, RecipCylinder recipCylinder, IList<Record> configRecords, IList<Record> hierarchy) {
            var rootLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Root); // Always one root, by invariant
            // On the first call this creates the single root. Later calls pass the root they
            // found, which CreateLocation renames to empty and detaches from any parent.
            CreateLocation(rootLoc, string.Empty, string.Empty, NormevexAFElementType.Root, null, null, Guid<IAsset>.NewGuid(), configRecords, hierarchy);
            
            // Read again because CreateLocation does not return the location it created; First
            // throws if no root exists.
            var currentLoc = hierarchy.OfType<Location>().First(loc => loc.AssetType == NormevexAFElementType.Root);

            var channelPath = GetAssetPath(channel, configRecords);

            // With an empty path, the throw, cylinder or channel hangs directly off the root.
            if (channelPath.IsNotNullOrEmpty()) {
                var path = new List<string>();
                path.Append(channelPath.Trim('\\', '/', ' ').Split('\\', '/'));
                bool isFirst = true;
                IList<Location> possibleParentList = new List<Location>();
                foreach (var pathElement in path) {
                    // Same '*' stripping as CreateMachine, so nodes made for machines and nodes
                    // made for channels with the same name under the same parent are shared.
                    var realAssetName = pathElement.TrimEnd('*').Trim();
                    if (realAssetName.IsNotNullOrEmpty()) {
                        // The same find, create and find-again sequence as in CreateMachine, so a
                        // segment that already exists under the current parent is shared.
                        var assetLoc = GetAssetLocation(hierarchy, currentLoc, possibleParentList, isFirst, realAssetName);

                        CreateLocation(assetLoc, realAssetName, string.Empty, NormevexAFElementType.Node, currentLoc, null, Guid<IAsset>.NewGuid(), configRecords, hierarchy);
                        assetLoc = GetAssetLocation(hierarchy, currentLoc, possibleParentList, isFirst, realAssetName);
                        // Moves the cursor down one level for the next segment.
                        currentLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == assetLoc.AssetId.RawGuid);
                    }

                    isFirst = false;
                }
            }
            
            // The throw sits between the path nodes and the cylinder or channel. A throw location
            // that already exists keeps its old parent, because CreateLocation only sets the
            // parent when it creates a location.
            if (recipThrow.IsNotNull()) {
                var recipThrowLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == recipThrow.Id);
                // The throw record itself is passed, so GetAttributes builds throw attributes for
                // it unless the throw is already configured.
                CreateLocation(recipThrowLoc, recipThrow.Name, string.Empty, NormevexAFElementType.Throw, currentLoc, recipThrow, recipThrow.AssetId(), configRecords, hierarchy);
                currentLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == recipThrow.Id);
            }

            // The cylinder nests under the throw when both are present; otherwise it goes directly
            // under the last path node.
            if (recipCylinder.IsNotNull()) {
                var recipCylinderLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == recipCylinder.Id);
                CreateLocation(recipCylinderLoc, recipCylinder.Name, string.Empty, NormevexAFElementType.Cylinder, currentLoc, recipCylinder, recipCylinder.AssetId(), configRecords, hierarchy);
                currentLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == recipCylinder.Id);
            }

            // The channel is the last level. If a location with the channel's id already exists,
            // its type and parent are kept and only its attributes may be added.
            var channelLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == channel.Id);
            
            // The channel record is passed, so a newly created Channel location gets attributes
            // from it through the default branch of GetAttributes.
            CreateLocation(channelLoc, channel.Name, string.Empty, NormevexAFElementType.Channel, currentLoc, channel, channel.AssetId(), configRecords, hierarchy);
        }
        
        /// <summary>
        /// Given the yak path, determine the proper location anchor in the hierarchy
        /// </summary>
        /// <param name="hierarchy">location anchor heirarchy</param>
        /// <param name="parent">previous level of hierarchy</param>
        /// <param name="possibleParentList">upper-level asset</param>
        /// <param name="isFirst">first time through loop</param>
        /// <param name="realAssetName">resolevd name</param>
        /// <returns>location anchor</returns>
        private static Location GetAssetLocation(IList<Record> hierarchy, Location parent, IList<Location> possibleParentList, bool isFirst, string realAssetName) {
            // Finds the location named after this path segment and decides which location should
            // anchor it. The name match is case-insensitive. For the first segment it takes the
            // first location with that name anywhere in the hierarchy; for a later one only a child
            // of the parent, so a same-named node under another parent is not reused. The scoped
            // searches further down are case-sensitive (string.Compare with ignoreCase false). A
            // null result means no matching location; the caller then creates one.
            Location matchingLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => (isFirst || rec.ParentId == parent.AssetId) && string.Compare(rec.Name, realAssetName, comparisonType: StringComparison.OrdinalIgnoreCase) == 0);

            if (isFirst) {
                if (matchingLoc.IsNotNull()) {
                    // For a first-level match, a location whose Name equals the match's Path is
                    // preferred as the anchor. The match itself is remembered in
                    // possibleParentList so that later segments can still be found under it.
                    // Example: a match named "Area" with Path "Plant", when a location named
                    // "Plant" exists, returns "Plant".
                    var rootMatch = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.Name == matchingLoc.Path);
                    if (rootMatch.IsNotNull()) {
                        possibleParentList.Add(matchingLoc);
                        matchingLoc = rootMatch;
                    }
                } else {
                    // With no name match anywhere, the search moves one level further down: among
                    // the grandchildren of parent, with an exact-case name. For the first segment
                    // parent is the root, so this looks two levels below the root.
                    var allChildren = hierarchy.OfType<Location>().Where(rec => (rec.ParentId == parent.AssetId)).ToList();
                    var rootMatch = hierarchy.OfType<Location>().FirstOrDefault(rec => allChildren.Any(rec2 => rec2.AssetId == rec.ParentId) && string.Compare(rec.Name, realAssetName, false) == 0);
                    if (rootMatch.IsNotNull()) {
                        matchingLoc = rootMatch;
                    }
                }
            } else {
                // Later segments fall back to a child of a remembered first-level match, but only
                // when the parent has no child of that name.
                if (matchingLoc.IsNull() && possibleParentList.Any()) {
                    matchingLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => possibleParentList.Any(p => p.AssetId.RawGuid == rec.ParentId) && string.Compare(rec.Name, realAssetName, false) == 0);
                }
            }

            // Callers treat null as "create a new node under the current parent" and then call
            // this method again to pick up the node they created.
            return matchingLoc;
        }
        
        /// <summary>
        /// Adds a child location under the channel's location for each measurement whose ParentId
        /// is the channel. A measurement with a waveform becomes a Waveform location keyed by the
        /// waveform's asset id; any other becomes a Measurement location keyed by its own asset id.
        /// Returns at once if the channel has no location yet, so it must run after
        /// CreateAncestorHierarchy.
        /// </summary>
        private void CreateDescendantHierarchy(Channel channel, IList<Record> configRecords, IList<Record> hierarchy) {
            var channelLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId == channel.Id);

            if (channelLoc.IsNull()) {
                return;
            }

            foreach (var meas in configRecords.OfType<Measurement>().Where(rec => rec.ParentId == channel.Id).ToList()) {

                // Only the first waveform that refers to the measurement is considered.
                var waveform = configRecords.OfType<Waveform>().FirstOrDefault(rec => rec.MeasurementId == meas.Id);
                
                // Inactive measurements are skipped. Active ones that are not hidden are included.
                // Active hidden ones are included only when they have a waveform.
                if (meas.IsActive && (waveform.IsNotNull() || !meas.IsHidden)) {
                    var locId = waveform.IsNotNull() ? waveform.AssetId() : meas.AssetId();
                    // An existing location with the same asset id is reused, so a rerun over the
                    // same configuration does not duplicate measurement nodes.
                    var existingLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId == locId);

                    // When there is a waveform, the waveform is passed as the record, so
                    // GetAttributes builds waveform attributes; these already contain the
                    // measurement's own set through GetWaveformAttributes.
                    CreateLocation(existingLoc, meas.DisplayName, string.Empty, waveform.IsNotNull() ? NormevexAFElementType.Waveform : NormevexAFElementType.Measurement, channelLoc, waveform.IsNotNull() ? waveform : meas, locId, configRecords, hierarchy);
                }
            }
        }

        /// <summary>
        /// Places a bearing beside a channel, as a sibling under the channel's parent location. If
        /// a configured Bearing lists this channel as its first channel, that bearing is used and
        /// its second channel is looked up among the active channels. Otherwise a pairing helper
        /// may supply a partner channel, and a new Bearing record is built with default clearances
        /// and a unit taken from the channel's transducer. Returns without doing anything when the
        /// channel has no location.
        /// </summary>
        private void CreateBearingHierarchy(Channel channel, IList<Record> configRecords, IList<Record> hierarchy) {
            var channelLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId == channel.Id);

            if (channelLoc.IsNull()) {
                return;
            }

            // Only the first Bearing whose FirstChannelId is this channel is used; a bearing that
            // lists the channel only as its second channel is not found here.
            var bearing = configRecords.OfType<Bearing>().FirstOrDefault(rec => rec.FirstChannelId == channel.Id);
            // The channel's parent is the anchor in both branches, so the bearing sits next to the
            // channel rather than under it.
            var channelParent = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId == channelLoc.ParentId);
            if (bearing.IsNotNull())
            {
                // A Bearing location with this bearing's id is reused if it exists; in that case
                // CreateLocation leaves its parent unchanged.
                var bearingParent = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Bearing && rec.AssetId.RawGuid == bearing.Id);
                // The channel objects are attached to the configured record itself, so
                // GetBearingAttributes can read their names for the First and Second attributes.
                bearing.FirstChannel = channel;
                // Only active channels are searched; if the second channel is inactive,
                // SecondChannel is not assigned here.
                foreach (var chan in configRecords.OfType<Channel>().Where(e => e.IsActive).ToList()) {
                    {
                        if (bearing.SecondChannelId == chan.Id)
                        {
                            bearing.SecondChannel = chan;
                            // Stops at the first channel whose id matches.
                            break;
                        }
                    }
                }
                CreateLocation(bearingParent, bearing.Name, string.Empty, NormevexAFElementType.Bearing, channelParent, bearing, bearing.AssetId(), configRecords, hierarchy);

            }
            else
            {
                // A null pair means no bearing.
                var bearingChannel = Normevex.Core.Client.Helpers.ChannelPairHelper.GetPairForThisChannel(channel, configRecords, oneWayPairing: true);

                // channelLoc was already checked at the top. Without a partner channel or a parent
                // location, nothing more is done.
                if (bearingChannel.IsNull() || channelLoc.IsNull() ||
                    channelParent.IsNull()) {
                    return;
                }

                // Format places the translated word first. With the translation "Bearing" and
                // channels "A" and "B", the name is "Bearing A - B"; Trim drops a leading space if
                // the translation is empty.
                var bearingName = string.Format("{2} {0} - {1}", channel.Name, bearingChannel.Name,
                    Normevex.Core.Extensions.StringExtensions.Translate("Bearing")).Trim();
                var bearingParent = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Root);

                // Both clearance units come from the channel's transducer unit, mapped through
                // GetCmsUnit; with no transducer or unit they stay Guid.Empty.
                var trans = CoreConfigurationHelper.GetTransducer(channel, configRecords);
                var units = System.Guid.Empty;
                if (trans.IsNotNull()) {
                    var unit = GetCmsUnit(trans.UnitId);
                    if (unit.IsNotNull()) {
                        units = unit.Id;
                    }
                }


                // A fresh Id is generated on every call, so the new record's asset id is not
                // stable between runs.
                var newBearing = new Bearing {
                    Id = System.Guid.NewGuid(),
                    Name = bearingName,
                    FirstChannelId = channel.AssetId(),
                    FirstChannel = channel,
                    SecondChannelId = bearingChannel.AssetId(),
                    SecondChannel = bearingChannel,
                    HorizontalBearingClearance = 12f, // From CMS
                    VerticalBearingClearance = 12f, // From CMS
                    MachineOrientation = string.Empty, // From CMS
                    ShaftReferenceLocation = ShaftReferenceLocation.Bottom, // From CMS
                    VerticalBearingClearanceUnitId = units,
                    HorizontalBearingClearanceUnitId = units,
                };
                
                CreateLocation(bearingParent, bearingName, string.Empty, NormevexAFElementType.Bearing,
                    channelParent, newBearing, newBearing.AssetId(), configRecords, hierarchy);
            }
        }
        
        /// <summary>
        /// Builds the fixed instrument branch for one rack: root → instrument root → service → rack
        /// → one Point per channel of the rack's module. The first three are singletons found by
        /// type, so every rack shares them; the rack and its points are keyed by record id. After
        /// each CreateLocation the level is read again from hierarchy, so the next level can be
        /// parented to it.
        /// </summary>
        private void CreateInstrumentHierarchy(SystemRecord rackRecord, IList<Record> configRecords, IList<Record> hierarchy) {
            // All four are looked up before anything is created; each one may be null on the first
            // rack and is re-read after its CreateLocation.
            var rootLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Root); // Always one root, by invariant
            var instrumentRoot = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.InstrumentRoot); // Always one instrument root, by invariant
            var service = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Service); // Always one per setpoint extractor process (install on every machine!)
            var rackNode = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Rack && rec.AssetId.RawGuid == rackRecord.Id);

            // On later racks the root already exists and is only reset by CreateLocation.
            CreateLocation(rootLoc, string.Empty, string.Empty, NormevexAFElementType.Root, null, null, Guid<IAsset>.NewGuid(), configRecords, hierarchy);

            rootLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Root); // Always one root, by invariant
            // The instrument root's name is translated. GetMachinePath compares path segments
            // against this name, so it depends on the active translation.
            CreateLocation(instrumentRoot, "InstrumentRoot".Translate(), string.Empty, NormevexAFElementType.InstrumentRoot, rootLoc, null, Guid<IAsset>.NewGuid(), configRecords, hierarchy);

            instrumentRoot = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.InstrumentRoot); // Always one instrument root, by invariant
            // Only logged. The service is then created with no parent, with an empty ParentId and
            // Path.
            if (instrumentRoot == null) {
                Log.AtInfo(string.Format("CreateInstrumentHierarchy: instrumentRoot is null)"));
            }

            // The service name includes the host name from System.Environment.MachineName. A
            // service location that already exists keeps its old name, because CreateLocation
            // renames only the root.
            CreateLocation(service, "Setpoint Config Extractor: " + System.Environment.MachineName, string.Empty, NormevexAFElementType.Service, instrumentRoot, null, Guid<IAsset>.NewGuid(), configRecords, hierarchy);

            service = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Service); // Always one per setpoint extractor process (install on every machine!)
            // The SystemRecord is passed as the record, so GetAttributes builds rack attributes
            // from it.
            CreateLocation(rackNode, rackRecord.RackName, string.Empty, NormevexAFElementType.Rack, service, rackRecord, rackRecord.AssetId(), configRecords, hierarchy);

            // Re-read so the Point locations below are parented to the rack node even when it was
            // created just now.
            rackNode = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetType == NormevexAFElementType.Rack && rec.AssetId.RawGuid == rackRecord.Id);

            // A missing rack is only logged; the points below are then created with no parent.
            if (rackNode == null)
            {
                Log.AtInfo(string.Format("CreateInstrumentHierarchy: rackNode is null)"));
            }
            //
            // Create channel hierarchies for each uDAASIMCHAN
            //
            var rackModule = configRecords.OfType<Module>().FirstOrDefault(rec => rec.Id == rackRecord.ModuleId);

            if (rackModule.IsNotNull()) {
                // A deferred query that is enumerated twice, for the name snapshot and for the
                // loop. It filters on ParentId, so renaming channels inside the loop does not
                // change what it yields.
                var rackChannels = configRecords.OfType<Channel>().Where(rec => rec.ParentId == rackModule.Id);
                var i = 0;
                // Captured before the loop, so duplicate counts use the names as they were before
                // any renaming.
                var vChannNames = rackChannels.Select(x => x.Name).ToList();
                foreach (var vChan in rackChannels) {
                    // Matched by raw Guid against the channel id, so a point created by an earlier
                    // run is reused.
                    var currentChanLoc = hierarchy.OfType<Location>().FirstOrDefault(rec => rec.AssetId.RawGuid == vChan.Id); // Always one virtual rack asset created for each virtual pseudo channel

                    // Simulated-data channels whose name occurs more than once among the module's
                    // channels get the running count of simulated channels appended. Example: two
                    // simulated channels named "Sim" and one "Other" become "Sim1", "Sim2" and
                    // "Other". A unique simulated name is kept, but i still counts it.
                    if (vChan.TypeId == Channel.GenericSimulatedDataChannelType) {
                        i++;
                        // This renames the Channel object inside configRecords, so the channel
                        // pass and attribute building later see the numbered name.
                        vChan.Name = vChannNames.Count(n => n == vChan.Name) > 1 ? vChan.Name = vChan.Name + i.ToString() : vChan.Name;
                        if (currentChanLoc != null) {
                            // An existing point is renamed here because CreateLocation leaves the
                            // names of existing non-root locations alone.
                            currentChanLoc.Name = vChan.Name;
                        }
                    }

                    Log.AtInfo("CreateInstrumentHierarchy: " + vChan.Name);
                    // Each point hangs under the rack node and passes its channel as the record,
                    // which the Point case of GetAttributes uses.
                    CreateLocation(currentChanLoc, vChan.Name, string.Empty, NormevexAFElementType.Point, rackNode, vChan, vChan.AssetId(), configRecords, hierarchy);
                }
            }
        }
        
        /// <summary>
        /// Chooses a template and categories for a location by its asset type, builds matching
        /// attributes from rec, and marks the location as configured. After the per-type switch,
        /// locations that produced attributes, or the instrument root, get base attributes,
        /// relation categories, the template and the category string, and their asset id is
        /// recorded. Any attribute whose key already exists on this location in configRecords is
        /// then dropped. Returns an empty list for an asset that is already configured.
        /// </summary>
        private IList<Record> GetAttributes(Record rec, Location loc, IList<Record> configRecords) {
            var result = new List<Record>();
            var template = string.Empty;

            // Collected first and only written to the location when the block below runs.
            IList<string> categories = new List<string>();

            // No attributes and categories for configured assets in their entirety
            if (configuredList.Contains(loc.AssetId)) {
                return result;
            }

            // Set only for the instrument root, which has no attributes of its own but must still
            // be marked configured.
            bool isVirtualParent = false;

            // Each case pairs a translated template name with one or more category strings. The
            // attribute builders return an empty list when rec is not the record type they expect,
            // and the location then stays unconfigured.
            switch (loc.AssetType) {
                case NormevexAFElementType.Bearing:
                    template = "SetpointTemplateName_Element_Bearing".Translate();
                    categories.Add("Setpoint.Category.Element.Bearing");
                    result.Append(GetBearingAttributes(loc.AssetId, rec));
                    break;
                case NormevexAFElementType.Cylinder:
                    template = "SetpointTemplateName_Element_Cylinder".Translate();
                    categories.Add("Setpoint.Category.Element.RecipCylinder");
                    result.Append(GetRecipCylinderAttributes(loc.AssetId, rec));
                    break;
                case NormevexAFElementType.Measurement:
                    template = "SetpointTemplateName_Element_Measurement".Translate();
                    categories.Add("Setpoint.Category.Element.Measurement");
                    result.Append(GetMeasurementAttributes(loc.AssetId, rec, configRecords, false));
                    break;
                // Points switch to a hydro-specific template, categories and attribute set when a
                // HydroChannel refers to the channel.
                case NormevexAFElementType.Point:
                    template = GetSpecificChannelTemplate(rec, configRecords);
                    categories.Append(GetSpecificChannelCategories(rec, configRecords));
                    result.Append(GetSpecificChannelAttributes(loc.AssetId, rec, configRecords));
                    break;
                case NormevexAFElementType.Rack:
                    template = "SetpointTemplateName_Element_Rack".Translate();
                    categories.Add("Setpoint.Category.Element.Rack");
                    result.Append(GetRackAttributes(loc.AssetId, rec, configRecords));
                    break;
                case NormevexAFElementType.Service:
                    template = "SetpointTemplateName_Element_Service".Translate();
                    categories.Add("Setpoint.Category.Element.Service");
                    result.Append(GetServiceAttributes(loc.AssetId));
                    break;
                case NormevexAFElementType.Throw:
                    template = "SetpointTemplateName_Element_Throw".Translate();
                    categories.Add("Setpoint.Category.Element.RecipThrow");
                    result.Append(GetRecipThrowAttributes(loc.AssetId, rec, configRecords));
                    break;
                case NormevexAFElementType.Waveform:
                    template = "SetpointTemplateName_Element_Waveform".Translate();
                    // Waveform locations carry both the waveform and the measurement categories,
                    // since their attributes include the full measurement set.
                    categories.Add("Setpoint.Category.Element.Waveform");
                    categories.Add("Setpoint.Category.Element.Measurement");
                    result.Append(GetWaveformAttributes(loc.AssetId, rec, configRecords));
                    break;
                default:
                    if (loc.AssetType == NormevexAFElementType.InstrumentRoot) {
                        template = "SetpointTemplateName_Element_InstrumentRoot".Translate();
                        categories.Add("Setpoint.Category.Element.InstrumentRoot");
                        isVirtualParent = true;
                    } else if (CoreConfigurationHelper.GetAllStatefulMachines(configRecords).Any(m => m.MachineAsset == loc.Name && IsPathCompatible(loc.Path, m.CMSNavigationPath))) {
                        template = "SetpointTemplateName_Element_StatefulMachine".Translate();
                        result.Append(GetMachineAttributes(loc, configRecords));
                    } else {
                        // The remaining types, such as the root and Node locations, get the
                        // display template but no attributes, so the block below skips them and
                        // they are not marked configured.
                        template = "SetpointTemplateName_Element_Display".Translate();
                        categories.Add("Setpoint.Category.Element");
                    }
                    break;
            }

            // Template and categories are set only on locations that produced attributes. Any
            // other location stays unmarked and can still be configured by a later call.
            if (isVirtualParent || result.Any()) {
                // Adds ConfiguredName, which is added only when rec is not null.
                result.Append(GetBaseAttributes(loc, rec));
                categories.Add("Setpoint.Category.Element");
                // Categories from Relationship records whose parent is this asset come last.
                categories.Append(GetRelationedCategories(loc.AssetId, configRecords));

                loc.Template = template;

                foreach (var item in categories) {
                    // Each category is followed by ';', and the text is appended to any existing
                    // value. A bearing with no relationships ends up with
                    // "Setpoint.Category.Element.Bearing;Setpoint.Category.Element;".
                    loc.CategoryStrings += item + ";";
                }
                
                // Recorded here so that later visits to the same asset return early at the top of
                // this method.
                configuredList.Add(loc.AssetId);
            }

            // Drop any attributes that are already part of the config
            var configAttributes = configRecords.OfType<AssetAttribute>().Where(att => att.ParentId == loc.AssetId).ToList();
            // Matching is by Key only. The attributes already in the configuration are kept, and
            // newly built ones with the same key are removed. ToList takes a copy so that result
            // is not changed while it is being enumerated.
            foreach (var att in result.OfType<AssetAttribute>().Where(att => configAttributes.Any(configAtt => att.Key == configAtt.Key)).ToList()) {
                result.Remove(att);
            }

            return result;
        }
        
        /// <summary>
        /// Collects the Template of each Category record that is the child of a Relationship whose
        /// parent is this asset. Relationships whose child is not a Category add nothing.
        /// GetAttributes appends these templates as extra category strings.
        /// </summary>
        private static IList<string> GetRelationedCategories(System.Guid locId, IList<Record> configRecords) {

            IList<string> retVal = new List<string>();
            var relationships = configRecords.OfType<Normevex.Core.Domain.Relationship>().Where(r => r.ParentId == locId);

            foreach (var relationship in relationships) {
                var category = configRecords.OfType<Category>().FirstOrDefault(r => r.Id == relationship.ChildId);

                if (category.IsNotNull()) {
                    retVal.Add(category.Template);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Adds only the ConfiguredName attribute, holding the location's current name, and only
        /// when a source record was given. Locations built without a record, such as path nodes or
        /// new machine locations, get none.
        /// </summary>
        private IList<Record> GetBaseAttributes(Location loc, Record rec) {
            IList<Record> result = new List<Record>();

            if (rec.IsNotNull()) {
                var categories = "Setpoint.Category.Attribute";
                var assetId = loc.AssetId;
                result.Add(CreateAttribute(in assetId, "ConfiguredName", loc.Name, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            }

            return result;
        }

        /// <summary>
        /// Builds the rack attributes from a SystemRecord. Most are set to zero or empty here. The
        /// IP address comes from the slot-2 module that the rack record points to, and RackStatus
        /// refers to the rack id as a PI Point with the Status tag type.
        /// </summary>
        private IList<Record> GetRackAttributes(in Guid<IAsset> assetId, Record rec, IList<Record> configRecords) {
            IList<Record> result = new List<Record>();
            var rack = rec as SystemRecord;
            if (rack == null) {
                return result;
            }

            // A module in another slot, or no module at all, gives an empty IP address.
            Module module = configRecords.OfType<Module>().FirstOrDefault(r => r.SlotNumberUI == 2 && ((SystemRecord)rec).ModuleId == r.Id);
            var categories = "Setpoint.Category.Attribute.Rack";


            result.Add(CreateAttribute(in assetId, "Alarm Event Sequence Number", 0, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "IP Address", module.IsNotNull() ? module.IPAddressDAQ : "", categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PI Server Name", "", categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // Rack Config and Rack Tag Config are empty attributes whose config string is "File",
            // with an empty data reference type.
            result.Add(CreateAFAttribute(in assetId, "Rack Config", "", afDataReferenceType: "", afConfigString: "File", categories: categories, isReadOnly: true, isHidden: false, isTrendable: false));
            result.Add(CreateAFAttribute(in assetId, "Rack Tag Config", "", afDataReferenceType: "", afConfigString: "File", categories: categories, isReadOnly: true, isHidden: false, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "Rack Version", string.Empty, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Root Path", string.Empty, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // The rack's own record id is the value the PI Point reference is built from.
            result.Add(CreateAFAttribute(in assetId, "RackStatus", rack.Id, "PI Point", SetpointTagType.Status.ToString(), categories: categories, isReadOnly: true, isHidden: false, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "System Event Sequence Number", 0, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));

            return result;
        }

        private IList<Record> GetServiceAttributes(in Guid<IAsset> assetId) {
            var result = new List<Record>();
            string categories = "Setpoint.Category.Attribute.Service";
            // ExtractorVersion is the version of the assembly that contains this class.
            var version = this.GetType().Assembly.GetName().Version.ToString();

            // The heartbeat is stamped with the local time at extraction.
            result.Add(CreateAttribute(in assetId, "Service Heartbeat", DateTime.Now, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "ServiceStatus", Guid.Empty, "PI Point", string.Empty, categories: categories, isReadOnly: true, isHidden: false, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "ExtractorVersion", version, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

            return result;
        }

        /// <summary>
        /// Returns the measurement attributes of the waveform's measurement, with N always hidden,
        /// followed by the waveform-specific ones. Returns nothing when rec is not a Waveform or
        /// its measurement cannot be found.
        /// </summary>
        private IList<Record> GetWaveformAttributes(in Guid<IAsset> assetId, Record rec, IList<Record> configRecords) {
            IList<Record> result = new List<Record>();
            var waveform = rec as Waveform;
            if (waveform == null) {
                return result;
            }
            var meas = configRecords.OfType<Measurement>().FirstOrDefault(r => r.Id == waveform.MeasurementId);

            if (!meas.IsNotNull()) {
                return result;
            }

            // hideNx is true here, so N is hidden on waveform locations even when it is non-zero.
            result.Append(GetMeasurementAttributes(assetId, meas, configRecords, true));
                        
            var measType = CoreConfigurationHelper.GetMeasurementType(meas);
            var chan = CoreConfigurationHelper.GetChannelForMeasurement(meas, configRecords);
            // A waveform counts as DC coupled when its channel is an air-gap or magnetic-flux
            // type, or when its measurement's unit is the volt unit.
            bool isDcCoupled = (chan.IsNotNull() && IsDcCoupledChannelType(chan)) || (meas.IsNotNull() && meas.UnitId == Unit.VoltageId);
            var percentUnitRecord = CoreConfigurationHelper.GetUnit(Unit.PercentId);
            var minutesUnitRecord = CoreConfigurationHelper.GetUnit(Unit.MinuteId);
            string percentUnitName = percentUnitRecord.IsNotNull() ? percentUnitRecord.Name : "";
            string minutesUnitName = minutesUnitRecord.IsNotNull() ? minutesUnitRecord.Name : "";
            var categories = "Setpoint.Category.Attribute.Waveform";

            // The change threshold falls back to 3, in percent, when no channel is found.
            result.Add(CreateAttribute(in assetId, "Change Threshold", chan.IsNotNull() ? chan.WaveformPercentChangeThreshold : 3f, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true, unit: percentUnitName));
            result.Add(CreateAFAttribute(in assetId, "Interestingness", assetId, "PI Point", SetpointTagType.Interestingness.ToString(), categories: categories, isReadOnly: true, isHidden: false, isTrendable: false, unit: percentUnitName));            
            // Convert.ToInt32 on a float rounds to the nearest integer, with ties to even, so
            // 2048.5 becomes 2048.
            result.Add(CreateAttribute(in assetId, "Data Length", Convert.ToInt32(waveform.IsNotNull() ? waveform.WaveformLength : 0f), categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Data Rate", Convert.ToInt32(waveform.IsNotNull() ? waveform.SampleRate : 0f), categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Is DC Coupled", isDcCoupled, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Is Synchronous", measType.IsNotNull() && measType.IsSynchronous, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // The minimum collection rate is labeled in minutes and is 0 without a channel.
            result.Add(CreateAttribute(in assetId, "Minimum Collection Rate", chan.IsNotNull() ? chan.WaveformCollectionRateMinutes : 0f, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true, unit: minutesUnitName));
            
            return result;
        }

        /// <summary>
        /// Only these two channel types count here; the caller adds the volt-unit case.
        /// </summary>
        private static bool IsDcCoupledChannelType(Channel chan) {
            return chan.TypeId == Channel.AirGapChannelType || chan.TypeId == ChannelType.MagneticFluxType;
        }

        /// <summary>
        /// Always contains the Point category; the hydro category is added when a HydroChannel
        /// refers to the channel.
        /// </summary>
        private static IList<string> GetSpecificChannelCategories(Record rec, IList<Record> configRecords)
        {
            IList<string> result = new List<string>() {"Setpoint.Category.Element.Point"};

            var chan = rec as Channel;

            if (chan == null) {
                return result;
            }

            if (configRecords.OfType<HydroChannel>().FirstOrDefault(r => r.ChannelId == chan.Id).IsNotNull()) {
                result.Add("Setpoint.Category.Element.HydroChannel");
            }

            return result;
        }

        /// <summary>
        /// Uses the same HydroChannel test as GetSpecificChannelCategories and
        /// GetSpecificChannelAttributes, so template, categories and attributes always agree for a
        /// point.
        /// </summary>
        private static string GetSpecificChannelTemplate(Record rec, IList<Record> configRecords) {
            var result = "SetpointTemplateName_Element_Point".Translate();

            var chan = rec as Channel;

            if (chan == null) {
                return result;
            }

            if (configRecords.OfType<HydroChannel>().FirstOrDefault(r => r.ChannelId == chan.Id).IsNotNull()) {
                result = "SetpointTemplateName_Element_HydroChannel".Translate();
            }

            return result;
        }

        /// <summary>
        /// A hydro channel gets the hydro attribute set instead of the plain channel set.
        /// GetHydroChannelAttributes includes the channel set itself, so both paths contain it.
        /// </summary>
        private IList<Record> GetSpecificChannelAttributes(in Guid<IAsset> assetId, Record rec, IList<Record> configRecords)
        {
            IList<Record> result = new List<Record>();

            var chan = rec as Channel;

            if (chan == null)
            {
                return result;
            }

            var hydroChan = configRecords.OfType<HydroChannel>().FirstOrDefault(r => r.ChannelId == chan.Id);

            if (hydroChan.IsNotNull())
            {
                result.Append(GetHydroChannelAttributes(assetId, hydroChan, configRecords));
            }
            else
            {
                result.Append(GetChannelAttributes(assetId, chan, configRecords));
            }

            return result;
        }

        /// <summary>
        /// Builds the full attribute set for a channel point from its location, rack, transducer,
        /// phase trigger, module and units. A missing related record gives a zero, empty or
        /// Guid.Empty value instead of dropping the attribute, so every channel gets the same keys.
        /// </summary>
        private IList<Record> GetChannelAttributes(in Guid<IAsset> assetId, Record rec, IList<Record> configRecords)
        {            
            IList<Record> result = new List<Record>();
            var chan = rec as Channel;
            if (chan == null)
            {
                return result;
            }

            var categories = "Setpoint.Category.Attribute.Point";

            // The channel's location in configRecords supplies a Database name that is used as the
            // rack name.
            var thisLoc = configRecords.OfType<Location>().FirstOrDefault(loc => loc.AssetId.RawGuid == ((Channel) rec).Id);
            var database = thisLoc != null ? thisLoc.Database : string.Empty;

            // An empty or unknown name falls back, inside GetRackRecordByName, to the first
            // SystemRecord.
            var rack = GetRackRecordByName(configRecords, database);
            var transducer = CoreConfigurationHelper.GetTransducer(chan, configRecords);
            // The phase trigger is one on this channel or on the channel named by
            // PhaseTriggerAssociation, whichever comes first in configRecords.
            var phaseTrigger = configRecords.OfType<PhaseTrigger>().FirstOrDefault(r => r.ChannelId == chan.Id || r.ChannelId == chan.PhaseTriggerAssociation);
            int channNumber = 0;
            var module = configRecords.OfType<Module>().FirstOrDefault(r => r.Id == chan.ModuleId);
            var moduleInfo = configRecords.OfType<ModuleInformation>().FirstOrDefault(r => r.Id == chan.ModuleId);
            string slotValue = string.Empty;
            // Slot number and name come from the Module when there is one. Otherwise they come
            // from a ModuleInformation with the same id, and an error is logged. If neither
            // exists, they stay 0 and empty.
            if (module.IsNotNull())
            {
                channNumber = module.SlotNumberUI;
                slotValue = module.SlotNameOrSlotNumberUI();
            }
            else if (moduleInfo.IsNotNull())
            {
                channNumber = moduleInfo.NumberUI;
                // The invariant culture keeps the slot name free of culture-specific digit
                // formatting.
                slotValue = channNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Log.AtError(string.Format("Module record not found"));
            }
            else
            {
                Log.AtError(string.Format("ModuleInformation record not found"));
            }

            var channelType = CoreConfigurationHelper.GetChannelType(chan);

            Measurement referenceMeasurement = null;
            if (phaseTrigger.IsNotNull()) {
                // The speed reference is the primary measurement of the phase trigger's channel.
                referenceMeasurement = configRecords.OfType<Measurement>().FirstOrDefault(r => r.ParentId == phaseTrigger.ChannelId && r.IsPrimary);
            }

            // Status refers to this channel's own primary measurement.
            var speedMeas = configRecords.OfType<Measurement>().FirstOrDefault(r => r.ParentId == chan.Id && r.IsPrimary);

            // Guid.Empty is looked up when there is no transducer; a missing unit leaves the unit
            // name empty.
            var transUnit = GetCmsUnit(transducer.IsNotNull() ? transducer.UnitId : System.Guid.Empty);

            var unitDeg = CoreConfigurationHelper.GetUnit(Unit.DegreeId);
            var unitRPM = CoreConfigurationHelper.GetUnit(Unit.RPMId);
            var unitVolt = CoreConfigurationHelper.GetUnit(Unit.VoltageId);
            
            string transUnitName = transUnit.IsNotNull() ? transUnit.Name : "";
            string unitDegName = unitDeg.IsNotNull() ? unitDeg.Name : "";
            string unitRPMName = unitRPM.IsNotNull() ? unitRPM.Name : "";
            string unitVoltName = unitVolt.IsNotNull() ? unitVolt.Name : "";
            
            // AF formula strings: A and B name sibling attributes by their translated names, and
            // the bracket holds the expression. ChannelStatus combines the direct status with the
            // status mask as "A and B".
            string channelStatus = $"A={"TemplateName_Attribute_Channel_DirectStatus".Translate()};B={"TemplateName_Attribute_Channel_StatusMask".Translate()};[A and B]";
            // Scaled Zero Position is zero position divided by scale factor, times 1000. For
            // example, 2 and 200 give 2/200*1000 = 10. The UOM part is added only when the
            // transducer has a unit name.
            string scaledZeroPosition = $"A={"TemplateName_Attribute_Channel_ZeroPosition".Translate()};B={"TemplateName_Attribute_Channel_ScaleFactor".Translate()};[A/B*1000]{(transUnitName.IsNotNullOrEmpty() ? $";UOM={transUnitName.TranslateGeneratedString()}" : string.Empty)}";

            // The related throw supplies Recip Reference; without one both recip attributes hold
            // Guid.Empty.
            var relatedThrow = CoreConfigurationHelper.GetRelatedThrow(chan, configRecords);

            result.Add(CreateAttribute(in assetId, "Channel Number", chan.ChannelNumberUI, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Channel Type", channelType.IsNotNull() ? channelType.Name : "", categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "ChannelStatus", "", afDataReferenceType: "Formula", afConfigString: channelStatus, categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            // Direction and Direction Of Rotation are cast from the transducer's or phase
            // trigger's integer value, and are 0 when that record is absent.
            result.Add(CreateAttribute(in assetId, "Direction", (OrientationDirection)(transducer.IsNotNull() ? (int)transducer.Direction : 0), categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Direction Of Rotation", (DirectionOfRotation)(phaseTrigger.IsNotNull() ? (int)phaseTrigger.DirectionOfRotation : 0), categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Orientation", transducer.IsNotNull() ? transducer.Orientation : 0f, unit: unitDegName, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            // Rack and RackId carry the same id, one as an Element link and one as a plain value.
            result.Add(CreateAFAttribute(in assetId, "Rack", rack.IsNotNull() ? rack.Id : System.Guid.Empty, "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "RackId", rack.IsNotNull() ? rack.Id : System.Guid.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            // Sample Rate is a fixed value for every channel and is not read from any record.
            result.Add(CreateAttribute(in assetId, "Sample Rate", 5120, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Scale Factor", transducer.IsNotNull() ? transducer.ScaleFactor : 0f, unit: transUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // Scale Factor UOM holds the transducer unit's name, and Scale Factor UOM ID holds its
            // id.
            result.Add(CreateAttribute(in assetId, "Scale Factor UOM", transUnitName, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Scale Factor UOM ID", transUnit.IsNotNull() ? transUnit.Id : System.Guid.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "Scaled Zero Position", "", afDataReferenceType: "Formula", afConfigString: scaledZeroPosition, categories: categories, unit: transUnitName, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "Slot Number", channNumber, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Slot Name", slotValue, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // Speed, Speed Reference and Speed Reference ID all hold the reference measurement id,
            // or Guid.Empty without one. They differ only in data reference: a PI Point value, an
            // Element link and a plain value.
            result.Add(CreateAFAttribute(in assetId, "Speed", referenceMeasurement.IsNotNull() ? referenceMeasurement.Id : System.Guid.Empty, afDataReferenceType: "PI Point", afConfigString: SetpointTagType.Value.ToString(), categories: categories, isReadOnly: true, isHidden: true, isTrendable: false, unit: unitRPMName));
            result.Add(CreateAFAttribute(in assetId, "Speed Reference", referenceMeasurement.IsNotNull() ? referenceMeasurement.Id : System.Guid.Empty, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAFAttribute(in assetId, "Speed Reference ID", referenceMeasurement.IsNotNull() ? referenceMeasurement.Id : System.Guid.Empty, afDataReferenceType: string.Empty, afConfigString: string.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            // A PI Point reference to the channel's primary measurement with the Status tag type.
            result.Add(CreateAFAttribute(in assetId, "Status", speedMeas.IsNotNull() ? speedMeas.Id : System.Guid.Empty, "PI Point", SetpointTagType.Status.ToString(), categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "Status Mask", 106, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Transducer", transducer.IsNotNull() ? transducer.Name : "", categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // Zero Position is written as 0 and labeled in volts.
            result.Add(CreateAttribute(in assetId, "Zero Position", 0, unit: unitVoltName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // The phase trigger's running speed, or 0 without a phase trigger.
            result.Add(CreateAttribute(in assetId, "SimulatedRunningSpeed", phaseTrigger.IsNotNull() ? phaseTrigger.RunningSpeedRpm : 0f, unit: unitRPMName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "MachineOrder", CoreConfigurationHelper.GetChannelDescription(configRecords, chan.Id), categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Machine Id", CoreConfigurationHelper.GetMachineId(configRecords, chan).ToString(), categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "LowTriggerSpeed", chan.LowTriggerSpeed, unit: unitRPMName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "HighTriggerSpeed", chan.HighTriggerSpeed, unit: unitRPMName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // Recip Reference and Recip Reference ID link to the related throw, or hold Guid.Empty
            // when the channel has none.
            result.Add(CreateAFAttribute(in assetId, "Recip Reference", relatedThrow.IsNotNull() ? relatedThrow.Id : System.Guid.Empty, "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAFAttribute(in assetId, "Recip Reference ID", relatedThrow.IsNotNull() ? relatedThrow.Id : System.Guid.Empty, afDataReferenceType: string.Empty, afConfigString: string.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            return result;
        }

        /// <summary>
        /// Returns the unit as stored, without the integrated-unit mapping that GetCmsUnit applies.
        /// </summary>
        private static Unit GetRawUnit(System.Guid unitId) {
            return CoreConfigurationHelper.GetUnit(unitId);
        }

        /// <summary>
        /// Maps an integrated unit to a Setpoint unit from the templates store, matching on its
        /// translated name and description. Units that are not integrated, integrated units with no
        /// match, and a missing unit are returned as found.
        /// </summary>
        private static Unit GetCmsUnit(System.Guid unitId) {
            var unit = CoreConfigurationHelper.GetUnit(unitId);
            if (unit.IsNotNull() && unit.IsIntegrated) {
                var match = CoreConfigurationHelper.GetSetpointUnit((Setpoint.Core.Domain.TranslatedText)unit.Name.TranslateGeneratedString(), (Setpoint.Core.Domain.TranslatedText)unit.Description.TranslateGeneratedString(), All.AllStores[Stores.Templates]);
                if (match.IsNotNull()) {
                    unit = match;
                }
            }

            return unit;
        }

        /// <summary>
        /// Builds the channel attributes of the channel this HydroChannel refers to, then appends
        /// the hydro-specific values. Units come from the hydro record or are the fixed volt and
        /// percent units. The trigger levels are the transducer's OK limits, or 0 without a
        /// transducer.
        /// </summary>
        private IList<Record> GetHydroChannelAttributes(in Guid<IAsset> assetId, Record rec, IList<Record> configRecords) {
            IList<Record> result = new List<Record>();
            var hydro = rec as HydroChannel;
            if (hydro == null) {
                return result;
            }
            
            var categories = "Setpoint.Category.Attribute.HydroChannel";

            var hydroAsset = configRecords.OfType<HydroAsset>().FirstOrDefault(r => r.Id == hydro.HydroAssetId);
            var chan = configRecords.OfType<Channel>().FirstOrDefault(r => r.Id == hydro.ChannelId);
            Transducer trans = null;
            Unit transUnit = null;
            if (chan.IsNotNull()) {
                // Here the transducer is found by the channel's TransducerId.
                trans = configRecords.OfType<Transducer>().FirstOrDefault(r => r.Id == chan.TransducerId);
                if (trans.IsNotNull()) {
                    transUnit = GetCmsUnit(trans.UnitId);
                }
            }

            // If chan is null, GetChannelAttributes returns an empty list and only the hydro
            // attributes are added.
            result.Append(GetChannelAttributes(assetId, chan, configRecords));
            var unitDist = CoreConfigurationHelper.GetUnit(hydro.SensorGapDistanceUnitId);
            var unitThickness = CoreConfigurationHelper.GetUnit(hydro.SensorThicknessUnitId);
            var unitVolt = CoreConfigurationHelper.GetUnit(Unit.VoltageId);
            var unitPercent = CoreConfigurationHelper.GetUnit(Unit.PercentId);
            string unitDistName = unitDist.IsNotNull() ? unitDist.Name : "";
            string unitThicknessName = unitThickness.IsNotNull() ? unitThickness.Name : "";
            string unitVoltName = unitVolt.IsNotNull() ? unitVolt.Name : "";
            string transUnitName = transUnit.IsNotNull() ? transUnit.Name : "";
            string unitPercentName = unitPercent.IsNotNull() ? unitPercent.Name : "";

            result.Add(CreateAttribute(in assetId, "Hydro Sensor Gap Distance", hydro.SensorGapDistance, unit: unitDistName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Sensor Gap Voltage", hydro.SensorGapVoltage, unit: unitVoltName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Installed Sensor Thickness", hydro.InstalledSensorThickness, unit: unitThicknessName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));            
            result.Add(CreateAttribute(in assetId, "Hydro Asset Channel Sensor Count", hydro.HydroAssetChannelSensorCount, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Pole Count", hydro.PoleCount, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Leading Pole", hydro.LeadingPole, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Pole Count Direction", hydro.PoleCountDirectionWithRotation, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Sensor Lower Trigger Level", trans.IsNotNull() ? trans.MinimumOK : 0f, unit: unitVoltName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Sensor Upper Trigger Level", trans.IsNotNull() ? trans.MaximumOK : 0f, unit: unitVoltName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Histogram Bin Width Voltage", hydro.HistogramBinWidthVoltage, unit: unitVoltName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Pole Sample Percentage", hydro.PoleSamplePercentage, unit: unitPercentName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));            
            // Name and number come from the HydroAsset the hydro channel refers to, and are empty
            // or 0 without one.
            result.Add(CreateAttribute(in assetId, "Hydro Name", hydroAsset.IsNotNull() ? hydroAsset.Name : "", categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Hydro Number", hydroAsset.IsNotNull() ? hydroAsset.Number : 0, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

            return result;
        }

        /// <summary>
        /// Builds the measurement attribute set: alarm limits and their state definitions from the
        /// danger and alert setpoints, data and status references, type information, the N order,
        /// scaling from the channel's transducer, and speed references. hideNx forces N to be
        /// hidden; otherwise N is hidden only when it is 0.
        /// </summary>
        private IList<Record> GetMeasurementAttributes(in Guid<IAsset> assetId, Record rec, IList<Record> configRecords, bool hideNx) {
            IList<Record> result = new List<Record>();
            var meas = rec as Measurement;
            if (meas == null) {
                return result;
            }
            
            var categories = "Setpoint.Category.Attribute.Measurement";
            // Falls back to the calculated-measurement descriptor when the configured type is not
            // found.
            var measType = CoreConfigurationHelper.GetMeasurementType(meas) ?? CalculatedDescriptor.GetMeasurementType(meas.TypeId);
            var nx = CoreConfigurationHelper.GetNxForMeasurement(meas, configRecords);
            var allSetpoints = CoreConfigurationHelper.GetMeasurementSetpoints(meas, configRecords);
            // Only the first setpoint of each severity is used. The "warning" values come from the
            // alert severity.
            var dangerSp = allSetpoints.FirstOrDefault(sp => sp.Severity == Severity.DangerSeverity);
            var warningSp = allSetpoints.FirstOrDefault(sp => sp.Severity == Severity.AlertSeverity);
            bool isSimVal = false;
            float zeroSpeed = 0f;
            Measurement speedMeasurement = null;
            Transducer trans = null;
            Unit transUnit = null;
            string transUnitName = string.Empty;
            // True when the transducer has a process-variable record, which adds the Is Process
            // Variable flag below.
            bool isProcVar = false;
            var chan = CoreConfigurationHelper.GetChannelForMeasurement(meas, configRecords);

            if (chan.IsNotNull()) {
                // The speed reference is the primary measurement of the channel named by
                // PhaseTriggerAssociation.
                var phaseTriggerChannel = configRecords.OfType<Channel>().FirstOrDefault(r => r.Id == chan.PhaseTriggerAssociation);
                if (phaseTriggerChannel.IsNotNull()) {
                    speedMeasurement = configRecords.OfType<Measurement>().FirstOrDefault(r => r.ParentId == phaseTriggerChannel.Id && r.IsPrimary);
                }
                trans = configRecords.OfType<Transducer>().FirstOrDefault(r => r.Id == chan.TransducerId);
                if (trans.IsNotNull()) {
                    transUnit = GetCmsUnit(trans.UnitId);
                    if (transUnit.IsNotNull()) {
                        // The unit name is translated once here, and the translated form goes into
                        // the ScaledData formula and the scale-factor attributes.
                        transUnitName = transUnit.Name.TranslateGeneratedString();
                    }

                    isProcVar = CoreConfigurationHelper.GetProcessVariable(trans, configRecords).IsNotNull();
                }
                
            }

            // This phase trigger is found by the measurement's ChannelId, separately from the
            // channel lookup above.
            var phaseTrigger = configRecords.OfType<PhaseTrigger>().FirstOrDefault(r => r.ChannelId == meas.ChannelId);

            if (phaseTrigger.IsNotNull()) {
                // For a simulated trigger, Data holds the running speed as a constant instead of a
                // PI Point reference.
                isSimVal = phaseTrigger.IsSimulated;
                zeroSpeed = phaseTrigger.RunningSpeedRpm;
            }

            var exceptionDeviation = 0f;
            var exeptionDeviationclac = new Normevex.Core.DataTranslator.ExceptionDeviationHelper().CreateExceptionDeviation(meas, configRecords);

            if (exeptionDeviationclac.IsNotNull()) {
                // Exception Deviation stays 0 when the helper returns nothing.
                exceptionDeviation = exeptionDeviationclac.ExceptionDeviation;
            }

            // unit is the mapped unit used for names and ids. rawUnit keeps the stored unit, so Is
            // Integrated reflects the configuration before mapping.
            var unit = GetCmsUnit(meas.UnitId);
            var rawUnit = GetRawUnit(meas.UnitId);
            string unitName = unit.IsNotNull() ? unit.Name : "";
            string measStatus = $"A={"TemplateName_Attribute_Measurement_Status".Translate()};B={"TemplateName_Attribute_Measurement_StatusMask".Translate()};[A and B]";
            // The B reference starts with "..\|", which points to an attribute on the parent
            // element, so the scale factor comes from the channel above. The value is scaled by
            // 1000 divided by that factor.
            string scaledData = $"A={"TemplateName_Attribute_Measurement_Value".Translate()};B=..\\|{"TemplateName_Attribute_Channel_ScaleFactor".Translate()};[A/B*1000]{(transUnitName.IsNotNullOrEmpty() ? $";UOM={transUnitName}" : string.Empty)}";
            // Phase values above 360 are wrapped once: 370 becomes 10, while 725 becomes 365.
            string phaseMeas = $"A={"TemplateName_Attribute_Measurement_Value".Translate()};[if A > 360 then A - 360 else A]{(unitName.IsNotNullOrEmpty() ? $";UOM={unitName.TranslateGeneratedString()}" : string.Empty)}";

            // Without a setpoint the method is AlwaysOff and the limits are 0. The limit values
            // themselves are marked value-hidden.
            result.Add(CreateAttribute(in assetId, "Alert Method", warningSp?.Method ?? SetpointMethod.AlwaysOff, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Alert Over", warningSp?.Value ?? 0f, unit: unitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true, isValueHidden: true));
            result.Add(CreateAttribute(in assetId, "Alert Under", warningSp?.UnderValue ?? 0f, unit: unitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true, isValueHidden: true));
            result.Add(CreateAttribute(in assetId, "Danger Method", dangerSp?.Method ?? SetpointMethod.AlwaysOff, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Danger Over", dangerSp?.Value ?? 0f, unit: unitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true, isValueHidden: true));
            result.Add(CreateAttribute(in assetId, "Danger Under", dangerSp?.UnderValue ?? 0f, unit: unitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true, isValueHidden: true));
            // Each state-definition attribute stores a list of floats; see GetStateDefinitions.
            result.Add(CreateAttribute(in assetId, "AlertOverStateDefinitions", GetStateDefinitions(warningSp), unit: unitName, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "AlertUnderStateDefinitions", GetStateDefinitions(warningSp, under: true), unit: unitName, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "DangerOverStateDefinitions", GetStateDefinitions(dangerSp), unit: unitName, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "DangerUnderStateDefinitions", GetStateDefinitions(dangerSp, under: true), unit: unitName, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));

            // Only one Data attribute is added: a constant for simulated triggers, or a PI Point
            // reference to this asset otherwise.
            if (isSimVal) {
                result.Add(CreateAttribute(in assetId, "Data", zeroSpeed, unit: unitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            } else {
                result.Add(CreateAFAttribute(in assetId, "Data", assetId, afDataReferenceType: "PI Point", afConfigString: SetpointTagType.Value.ToString(), categories: categories, unit: unitName, isReadOnly: true, isHidden: true, isTrendable: false));
            }

            // Added only for integrated units, so the key is absent otherwise rather than false.
            if (rawUnit.IsNotNull() && rawUnit.IsIntegrated) {
                result.Add(CreateAttribute(in assetId, "Is Integrated", true, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            }

            result.Add(CreateAttribute(in assetId, "Measurement Unit Id", unit.IsNotNull()? unit.Id : System.Guid.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "Data Status", assetId, afDataReferenceType: "PI Point", afConfigString: SetpointTagType.Status.ToString(), categories: categories, unit: unitName, isReadOnly: true, isHidden: true, isTrendable: false));
            // The key is the translated name, so it depends on the active translation;
            // GetRequiredMeasurementAttributes translates the same key, so the two lists agree.
            result.Add(CreateAttribute(in assetId, "TemplateName_Attribute_Measurement_StatusMask".Translate(), 201326658, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Is Primary", meas.IsPrimary, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Maximum", meas.Maximum, unit: unitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Measurement Index", meas.Index, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "Measurement Status", "", afDataReferenceType: "Formula", afConfigString: measStatus, categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "Measurement Type", measType.IsNotNull() ? measType.Name : meas.Name, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Measurement Type Id", meas.TypeId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Minimum", meas.Minimum, unit: unitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // hideNx comes from the caller, and an N of exactly 0 is also hidden.
            result.Add(CreateAttribute(in assetId, "N", nx, categories: categories, isReadOnly: true, isHidden: hideNx || nx == 0f, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "ScaledData", "", afDataReferenceType: "Formula", afConfigString: scaledData, categories: categories, unit: transUnitName, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAFAttribute(in assetId, "Slowroll Data", assetId, afDataReferenceType: "PI Point", afConfigString: SetpointTagType.Value.ToString(), categories: categories, unit: unitName, isReadOnly: true, isHidden: true, isTrendable: false));
            // Speed Reference and its ID hold the phase trigger channel's primary measurement, or
            // Guid.Empty without one.
            result.Add(CreateAFAttribute(in assetId, "Speed Reference", speedMeasurement.IsNotNull() ? speedMeasurement.Id : System.Guid.Empty, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAFAttribute(in assetId, "Speed Reference ID", speedMeasurement.IsNotNull() ? speedMeasurement.Id : System.Guid.Empty, afDataReferenceType: string.Empty, afConfigString: string.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "Subunit", meas.SafeSubUnit, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Is Simulated", isSimVal, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Exception Deviation", exceptionDeviation, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            // Phase Measurement is added only for the two phase measurement types.
            if (meas.TypeId == Measurement.NXPhaseTypeId || meas.TypeId == Measurement.RodPosPhaseTypeId) {
                result.Add(CreateAFAttribute(in assetId, "Phase Measurement", "", afDataReferenceType: "Formula", afConfigString: phaseMeas, categories: categories, unit: unitName, isReadOnly: true, isHidden: true, isTrendable: false));
            }

            if (isProcVar) {
                result.Add(CreateAttribute(in assetId, "Is Process Variable", true, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            }

            // The scale-factor attributes are always present, with 0 and empty values when no
            // transducer is found; they are marked optional in GetRequiredMeasurementAttributes.
            result.Add(CreateAttribute(in assetId, "Scale Factor", trans.IsNotNull() ? trans.ScaleFactor : 0f, unit: transUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Scale Factor UOM", transUnitName, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Scale Factor UOM ID", transUnit.IsNotNull() ? transUnit.Id : System.Guid.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));

            return result;
        }

        /// <summary>
        /// Returns the setpoint's base limit followed by one value for each numbered
        /// SetpointValueState property. Properties are read from 1 upward until one is missing, up
        /// to 15. A disabled state contributes 0. Example: base 10, state1 enabled at 12, state2
        /// disabled, state3 missing gives [10, 12, 0]. A null setpoint gives an empty list.
        /// </summary>
        private static List<float> GetStateDefinitions(SetPoint setpoint, bool under = false) {
            if (setpoint == null) {
                return new List<float>();
            }

            // under selects UnderValue for both the base limit and every state, so the over and
            // under lists have the same length.
            var result = new List<float>() { under ? setpoint.UnderValue : setpoint.Value };

            for (var i = 1; i <= 15; i++) {
                var prop = setpoint.GetProperty("SetpointValueState" + i);
                if (prop == null) {
                    break;
                }

                Setpoint.Core.Domain.SetpointValue spValue = (Setpoint.Core.Domain.SetpointValue)prop;
                var stateValue = 0f;
                if (spValue.Enabled) {
                    // Only enabled states contribute their limit; a disabled state keeps its slot
                    // with 0 so that later states keep their positions.
                    stateValue = under ? spValue.UnderValue : spValue.Value;
                }
                
                result.Add(stateValue);
            }

            return result;
        }

        /// <summary>
        /// Adds attributes for every stateful machine that matches the location's display name and
        /// path, so a location that matches several machines gets one set per machine. Machines
        /// without an overall channel or overall measurement are skipped with a warning. Current
        /// State refers to the overall measurement id, and AllStateColors and AllStateNames join
        /// the machine's states with ';'.
        /// </summary>
        private IList<Record> GetMachineAttributes(Location machineLocation, IList<Record> configRecords) {
            var result = new List<Record>();

            foreach (var machine in CoreConfigurationHelper.GetAllStatefulMachines(configRecords).Where(m => m.MachineAsset == machineLocation.DisplayName && IsPathCompatible(machineLocation.Path, m.CMSNavigationPath))) {
                // GetRackRecordById falls back to the first SystemRecord when no rack matches the
                // machine's module.
                var rackName = GetRackRecordById(configRecords, machine.ModuleId).RackName;
                var categories = "Setpoint.Category.Element.StatefulMachine";
                var assetId = machineLocation.AssetId;

                // As in GetMachinePath, the overall channel is the first channel whose MachineId
                // is the machine's Id.
                var overallChannel = configRecords.OfType<Channel>().FirstOrDefault(x => x.MachineId == machine.Id);

                if (overallChannel == null) {
                    Log.AtWarning(string.Format("machine {0} ({1}) has no overall channel.", machine.MachineAsset, machine.Id));
                    continue;
                }

                // The overall measurement is the first measurement on that channel, whether or not
                // it is primary.
                var overallMeasurement = configRecords.OfType<Measurement>().FirstOrDefault(x => x.ChannelId == overallChannel.Id);

                if (overallMeasurement == null) {
                    Log.AtWarning(string.Format("channel {0} ({1}) has no overall measurement.", overallChannel.Name, overallChannel.Id));
                    continue;
                }

                Log.AtDebug(string.Format("assigned overall measurement id {0} to machine element {1}, attribute {2}, rack name {3}", overallMeasurement.Id, machine.MachineAsset, "Current State", rackName));
                result.Add(CreateAttribute(in assetId, "Current State", overallMeasurement.Id, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
                result.Add(CreateAttribute(in assetId, "Machine Id", machine.MachineId.ToString(), categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
                result.Add(CreateAttribute(in assetId, "Rack Name", rackName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

                // States are matched on MachineId, not on the Id used to find the overall channel.
                var machineStates = configRecords.OfType<MachineState>().Where( x=> x.MachineId == machine.MachineId).ToList();

                result.Add(CreateAttribute(in assetId, "AllStateColors", GetAllStateColors(machineStates), categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
                result.Add(CreateAttribute(in assetId, "AllStateNames", GetAllStateNames(machineStates), categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            }
            return result;
        }

        /// <summary>
        /// Example: states colored Red and Green give "Red;Green"; no states give an empty string.
        /// </summary>
        private static string GetAllStateColors(List<MachineState> machineStates) {
            return string.Join(";", machineStates.Select(state => state.Color).ToList());
        }

        private static string GetAllStateNames(List<MachineState> machineStates) {
            return string.Join(";", machineStates.Select(state => state.StateName).ToList());
        }

        /// <summary>
        /// Builds the throw attributes. Lengths, pressures and weights are converted from the
        /// throw's imperial unit ids to its metric unit ids with ConvertTo on the imperial unit
        /// record, and angles are labeled in degrees. The cylinders are linked by Order: the
        /// cylinder with Order 0 is first, and the first one with any other order is second.
        /// </summary>
        private IList<Record> GetRecipThrowAttributes(in Guid<IAsset> assetId, Record rec, IList<Record> configRecords) {
            IList<Record> result = new List<Record>();

            var recipThrow = rec as RecipThrow;
            if (recipThrow == null) {
                return result;
            }

            var categories = "Setpoint.Category.Attribute.RecipThrow";

            var engLengthUnitRecord = CoreConfigurationHelper.GetUnit(recipThrow.LengthUnitImperialId);
            var engPressureUnitRecord = CoreConfigurationHelper.GetUnit(recipThrow.PressureUnitImperialId);
            var engWeightUnitRecord = CoreConfigurationHelper.GetUnit(recipThrow.WeightUnitImperialId);
            var metLengthUnitRecord = CoreConfigurationHelper.GetUnit(recipThrow.LengthUnitId);
            var metPressureUnitRecord = CoreConfigurationHelper.GetUnit(recipThrow.PressureUnitId);
            var metWeightUnitRecord = CoreConfigurationHelper.GetUnit(recipThrow.WeightUnitId);
            var metClearanceUnitRecord = CoreConfigurationHelper.GetUnit(recipThrow.ClearanceUnitId);
            var metAngleUnitRecord = CoreConfigurationHelper.GetUnit(Unit.DegreeId);

            string metLengthUnitName = metLengthUnitRecord.IsNotNull() ? metLengthUnitRecord.Name : "";
            string metPressureUnitName = metPressureUnitRecord.IsNotNull() ? metPressureUnitRecord.Name : "";
            string metWeightUnitName = metWeightUnitRecord.IsNotNull() ? metWeightUnitRecord.Name : "";
            string metClearanceUnitName = metClearanceUnitRecord.IsNotNull() ? metClearanceUnitRecord.Name : "";
            string angleUnitName = metAngleUnitRecord.IsNotNull() ? metAngleUnitRecord.Name : "";

            // Without a cylinder of Order 0, FirstCylinder and FirstCylinderId hold Guid.Empty.
            var recipCylinder = configRecords.OfType<RecipCylinder>()
                .FirstOrDefault(r => r.ThrowId == recipThrow.Id && r.Order == 0);

            var recipCylinder2 = configRecords.OfType<RecipCylinder>()
                .FirstOrDefault(r => r.ThrowId == recipThrow.Id && r.Order != 0);

            result.Add(CreateAttribute(in assetId, "AmbientPressure", engPressureUnitRecord.ConvertTo(recipThrow.AmbientPressure, metPressureUnitRecord), unit: metPressureUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "ConnectingRodLength", engLengthUnitRecord.ConvertTo(recipThrow.ConnectingRodLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PinToPistonLength", engLengthUnitRecord.ConvertTo(recipThrow.PinToPistonLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PinToTransducerLength", engLengthUnitRecord.ConvertTo(recipThrow.PinToTransducerLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "RodToTransducerLength", engLengthUnitRecord.ConvertTo(recipThrow.RodToTransducerLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Stroke", engLengthUnitRecord.ConvertTo(recipThrow.Stroke, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // Piston clearance converts from the imperial length unit into the clearance unit
            // rather than the length unit.
            result.Add(CreateAttribute(in assetId, "PistonClearance", engLengthUnitRecord.ConvertTo(recipThrow.BasePistonClearance, metClearanceUnitRecord), unit: metClearanceUnitName, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CrossheadAndPinWeight", engWeightUnitRecord.ConvertTo(recipThrow.CrossheadAndPinWeight, metWeightUnitRecord), unit: metWeightUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PistonAndRodWeight", engWeightUnitRecord.ConvertTo(recipThrow.PistonAndRodWeight, metWeightUnitRecord), unit: metWeightUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "RecipPartsMass", engWeightUnitRecord.ConvertTo(recipThrow.RecipPartsWeight, metWeightUnitRecord), unit: metWeightUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

            // Flags, angles and the safe enum values are passed through without conversion.
            result.Add(CreateAttribute(in assetId, "UseCrossheadPinWeightTotal", recipThrow.UseCrossheadPinWeightInTotal, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "AverageAngle", recipThrow.AverageAngle, unit: angleUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PistonAngle", recipThrow.PistonAngle, unit: angleUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "TriggleAngle", recipThrow.TriggerAngle, unit: angleUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Direction Of Rotation Throw", recipThrow.SafeRotationDirection, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "FrameTypeProperty", recipThrow.SafeFrameType, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            // Each cylinder appears twice, as an Element link and as a plain id.
            result.Add(CreateAFAttribute(in assetId, "FirstCylinder", recipCylinder.IsNotNull() ? recipCylinder.Id : System.Guid.Empty, "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "FirstCylinderId", recipCylinder.IsNotNull() ? recipCylinder.Id : System.Guid.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "SecondCylinder", recipCylinder2.IsNotNull() ? recipCylinder2.Id : System.Guid.Empty, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "SecondCylinderId", recipCylinder2.IsNotNull() ? recipCylinder2.Id : System.Guid.Empty, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            // The metric unit ids are stored as attributes as well, so the converted values can be
            // read with their units.
            result.Add(CreateAttribute(in assetId, "ThrowLengthUnitIdProperty", recipThrow.LengthUnitId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "ThrowPressureUnitIdProperty", recipThrow.PressureUnitId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "ThrowWeightUnitIdProperty", recipThrow.WeightUnitId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "ThrowClearanceUnitIdProperty", recipThrow.ClearanceUnitId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));

            return result;
        }

        /// <summary>
        /// Builds the cylinder attributes in the same way as for a throw: lengths and pressures are
        /// converted from imperial to metric, and temperatures from TemperatureUnitFWId to
        /// TemperatureUnitId. Gap values are labeled in volts. Each of the four channel ids is
        /// added twice, as an Element link and as a plain id.
        /// </summary>
        private IList<Record> GetRecipCylinderAttributes(in Guid<IAsset> assetId, Record rec) {
            IList<Record> result = new List<Record>();

            var recipCylinder = rec as RecipCylinder;
            if (recipCylinder == null) {
                return result;
            }

            var engLengthUnitRecord = CoreConfigurationHelper.GetUnit(recipCylinder.LengthUnitImperialId);
            var engPressureUnitRecord = CoreConfigurationHelper.GetUnit(recipCylinder.PressureUnitImperialId);
            var engTempUnitRecord = CoreConfigurationHelper.GetUnit(recipCylinder.TemperatureUnitFWId);
            var categories = "Setpoint.Category.Attribute.RecipCylinder";
            var metTempUnitRecord = CoreConfigurationHelper.GetUnit(recipCylinder.TemperatureUnitId);
            var metPressureUnitRecord = CoreConfigurationHelper.GetUnit(recipCylinder.PressureUnitId);
            var metLengthUnitRecord = CoreConfigurationHelper.GetUnit(recipCylinder.LengthUnitId);
            var metPercentUnitRecord = CoreConfigurationHelper.GetUnit(Unit.PercentId);
            var metVoltageUnitRecord = CoreConfigurationHelper.GetUnit(Unit.VoltageId);
            var metAngleUnitRecord = CoreConfigurationHelper.GetUnit(Unit.DegreeId);
            string metTempUnitName = metTempUnitRecord.IsNotNull() ? metTempUnitRecord.Name : "";
            string metPressureUnitName = metPressureUnitRecord.IsNotNull() ? metPressureUnitRecord.Name : "";
            string metLengthUnitName = metLengthUnitRecord.IsNotNull() ? metLengthUnitRecord.Name : "";
            string percentUnitName = metPercentUnitRecord.IsNotNull() ? metPercentUnitRecord.Name : "";
            string voltageUnitName = metVoltageUnitRecord.IsNotNull() ? metVoltageUnitRecord.Name : "";
            string angleUnitName = metAngleUnitRecord.IsNotNull() ? metAngleUnitRecord.Name : "";

            result.Add(CreateAttribute(in assetId, "BoreDiameterProperty", engLengthUnitRecord.ConvertTo(recipCylinder.BoreDiameter, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CrankRodDiameterProperty", engLengthUnitRecord.ConvertTo(recipCylinder.CrankRodDiameter, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "HeadRodDiameterProperty", engLengthUnitRecord.ConvertTo(recipCylinder.HeadRodDiameter, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CylinderPinToPistonLengthProperty", engLengthUnitRecord.ConvertTo(recipCylinder.PinToPistonLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CylinderPinToTransducerLengthProperty", engLengthUnitRecord.ConvertTo(recipCylinder.PinToTransducerLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PistonBottomClearanceProperty", engLengthUnitRecord.ConvertTo(recipCylinder.PistonBottomClearanceLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PistonTopClearanceProperty", engLengthUnitRecord.ConvertTo(recipCylinder.PistonTopClearanceLength, metLengthUnitRecord), unit: metLengthUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

            result.Add(CreateAttribute(in assetId, "AverageDischargeTempProperty", engTempUnitRecord.ConvertTo(recipCylinder.AverageDischargeTemp, metTempUnitRecord), unit: metTempUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "AverageReferenceTempProperty", engTempUnitRecord.ConvertTo(recipCylinder.AverageReferenceTemp, metTempUnitRecord), unit: metTempUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "AverageSuctionTempProperty", engTempUnitRecord.ConvertTo(recipCylinder.AverageSuctionTemp, metTempUnitRecord), unit: metTempUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "ConstantPressureValueProperty", engPressureUnitRecord.ConvertTo(recipCylinder.ConstantPressureValue, metPressureUnitRecord), unit: metPressureUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

            // The center and setup gaps are taken as stored, with only the volt label added.
            result.Add(CreateAttribute(in assetId, "HorizontalCalcCenterGap", recipCylinder.HorizontalCalcCenterGapFW, unit: voltageUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "HorizontalSetupGapProperty", recipCylinder.HorizontalSetupGap, unit: voltageUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "VerticalCalcCenterGap", recipCylinder.VerticalCalcCenterGapFW, unit: voltageUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "VerticalSetupGapProperty", recipCylinder.VerticalSetupGap, unit: voltageUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

            result.Add(CreateAFAttribute(in assetId, "CrankChannelProperty", recipCylinder.CrankChannelId, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "CrankChannelIdProperty", recipCylinder.CrankChannelId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "HeadChannelProperty", recipCylinder.HeadChannelId, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "HeadChannelIdProperty", recipCylinder.HeadChannelId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "HorizontalChannelProperty", recipCylinder.HorizontalChannelId, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "HorizontalChannelIdProperty", recipCylinder.HorizontalChannelId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAFAttribute(in assetId, "VerticalChannelProperty", recipCylinder.VerticalChannelId, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: true, isTrendable: false));
            result.Add(CreateAttribute(in assetId, "VerticalChannelIdProperty", recipCylinder.VerticalChannelId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));

            result.Add(CreateAttribute(in assetId, "CylinderOrderProperty", recipCylinder.Order, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "HorizontalOffsetTypeProperty", recipCylinder.SafeHorizontalOffsetType, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "PistonMaterialProperty", recipCylinder.SafeRecipPistonMaterial, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "SetupCrankAngleProperty", recipCylinder.SetupCrankAngle, unit: angleUnitName, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "VerticalOFfsetTypeProperty", recipCylinder.SafeVerticalOffsetType, categories: categories, isReadOnly: true, isHidden: false, isTrendable: true));

            // Clearance, the alert and danger values and the isentropic exponents are the writable
            // attributes. Because isReadOnly is false, CreateAttribute does not add the
            // device-parameter category to them.
            result.Add(CreateAttribute(in assetId, "ClearanceProperty", recipCylinder.Clearance, unit: percentUnitName, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CylinderAlertProperty", recipCylinder.AlertValue, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CylinderDangerProperty", recipCylinder.DangerValue, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CrankIsentropicExponentProperty", recipCylinder.CrankIsentropicExponent, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "HeadIsentropicExponentProperty", recipCylinder.HeadIsentropicExponent, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CylinderLengthUnitIdProperty", recipCylinder.LengthUnitId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CylinderPressureUnitIdProperty", recipCylinder.PressureUnitId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "CylinderTemperatureUnitIdProperty", recipCylinder.TemperatureUnitId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));

            return result;
        }

        /// <summary>
        /// Both clearances are labeled with the horizontal clearance unit. First and Second hold
        /// the paired channels' names as Element references, and are empty when no channel object
        /// is attached.
        /// </summary>
        private IList<Record> GetBearingAttributes(in Guid<IAsset> assetId, Record rec) {
            IList<Record> result = new List<Record>();

            var bearing = rec as Bearing;
            if (bearing == null) {
                return result;
            }

            var categories = "Setpoint.Category.Attribute.Bearing";
            var bearingUnit = CoreConfigurationHelper.GetUnit(bearing.HorizontalBearingClearanceUnitId);
            string bearingUnitName = bearingUnit.IsNotNull() ? bearingUnit.Name : "";
            result.Add(CreateAttribute(in assetId, "Horizontal Bearing Clearance", bearing.HorizontalBearingClearance, unit: bearingUnitName, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Vertical Bearing Clearance", bearing.VerticalBearingClearance, unit: bearingUnitName, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Shaft Reference Location", bearing.ShaftReferenceLocation, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "Machine Orientation", bearing.MachineOrientation, categories: categories, isReadOnly: false, isHidden: false, isTrendable: true));

            result.Add(CreateAttribute(in assetId, "BearingFirstId", bearing.FirstChannelId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            result.Add(CreateAttribute(in assetId, "BearingSecondId", bearing.SecondChannelId, categories: categories, isReadOnly: true, isHidden: true, isTrendable: true));
            // The channel objects are set by CreateBearingHierarchy; a configured bearing whose
            // second channel was not found has no SecondChannel name.
            var first = bearing.FirstChannel != null ? bearing.FirstChannel.Name : string.Empty;
            var second = bearing.SecondChannel != null ? bearing.SecondChannel.Name : string.Empty;

            result.Add(CreateAFAttribute(in assetId, "First", first, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: false, isTrendable: false));
            result.Add(CreateAFAttribute(in assetId, "Second", second, afDataReferenceType: "", afConfigString: "Element", categories: categories, isReadOnly: true, isHidden: false, isTrendable: false));

            return result;
        }

        /// <summary>
        /// The public entry point. The returned list is the seed list extended in place. Location
        /// and attribute records are shared with configRecords, so changes made during the passes
        /// show in both lists. These include root resets, templates, category strings, dirty flags
        /// and renamed simulated channels.
        /// </summary>
        public IList<Record> ExtractGenericConfig(IList<Record> configRecords) {
            // Existing locations, attributes and test runs seed the hierarchy, so later lookups
            // reuse them and their asset ids.
            var hierarchy = configRecords.Where(rec => rec is Location || rec is AssetAttribute || rec is TestRun).ToList();
            // Seeded attributes are marked clean; attributes made by CreateAttribute also start
            // clean.
            hierarchy.OfType<AssetAttribute>().Each(att => att.IsDirty = false);

            // A rack is a module in slot 2, and each one gets its own instrument branch.
            foreach (var rack in configRecords.OfType<Module>().Where(m => m.SlotNumberUI == 2).ToList()) {
                var rackRecord = GetRackRecordById(configRecords, rack.Id);
                if (rackRecord.IsNotNull()) {
                    CreateInstrumentHierarchy(rackRecord, configRecords, hierarchy);
                }
            }

            var allChannels = configRecords.OfType<Channel>().Where(rec => rec.IsActive).ToList();

            // Cleared here, after the instrument pass and before the channel pass. The instrument
            // pass therefore still sees ids recorded earlier on this instance, and only the
            // channel and machine passes start empty.
            configuredList.Clear();
            foreach (var chann in allChannels) {
                RecipThrow recipThrow = null;
                RecipCylinder recipCylinder = null;
                // The throw and cylinder are looked up only for recip channels, and the throw
                // falls back to the related throw.
                if (CoreConfigurationHelper.IsRecipChannel(chann, configRecords)) {
                    recipThrow = CoreConfigurationHelper.GetThrowFromChannel(configRecords, chann) ?? CoreConfigurationHelper.GetRelatedThrow(chann, configRecords);
                    recipCylinder = CoreConfigurationHelper.GetCylinderFromChannel(configRecords, chann);
                }
                
                // The order matters: the ancestor step creates the channel location, and the
                // descendant and bearing steps return early when they cannot find it.
                CreateAncestorHierarchy(chann, recipThrow, recipCylinder, configRecords, hierarchy);
                CreateDescendantHierarchy(chann, configRecords, hierarchy);
                CreateBearingHierarchy(chann, configRecords, hierarchy);
            }

            // Hook up stateful machine configs
            var statefulMachines = CoreConfigurationHelper.GetAllStatefulMachines(configRecords);
            foreach (var machine in statefulMachines) {
                // A machine's location is the first one whose name is the machine asset and whose
                // path ends with the machine's navigation path.
                var locationMatch = hierarchy.OfType<Location>().FirstOrDefault(loc => loc.Name == machine.MachineAsset && IsPathCompatible(loc.Path, machine.CMSNavigationPath));

                if (locationMatch != null) {
                    // The type is changed before GetAttributes, so the default branch builds the
                    // machine attributes; the location is passed as its own record.
                    locationMatch.AssetType = NormevexAFElementType.StatefulMachine;
                    hierarchy.Append(GetAttributes(locationMatch, locationMatch, configRecords)); // this will handle the machine-specific attributes
                } else {
                    // No matching location yet, so create one for the machine
                    CreateMachine(machine, configRecords, hierarchy);
                }
            }

            // Runs last, after all locations exist, so each diagram can follow the location it
            // points to.
            UpdateDiagramLocations(hierarchy);

            return hierarchy;
        }

        /// <summary>
        /// Removes '*', trims separators and spaces from both ends and uses '/' throughout, then
        /// checks whether the location path ends with the machine path. The check works on
        /// characters, not segments, and is case-sensitive. "Plant/Area1" is compatible with
        /// "Area1" and also with "a1". An empty machine path matches every location path.
        /// </summary>
        private bool IsPathCompatible(string locationPath, string machinePath) {
            locationPath = locationPath.Replace("*", string.Empty);
            machinePath = machinePath.Replace("*", string.Empty);

            var loc = locationPath.Trim('\\', '/', ' ').Replace('\\', '/');
            var mach = machinePath.Trim('\\', '/', ' ').Replace('\\', '/');

            return loc.EndsWith(mach);
        }

        /// <summary>
        /// Moves each Diagram location under the parent of its ExampleLocation, so it sits beside
        /// that location. A diagram whose example location is not found keeps its parent.
        /// </summary>
        protected void UpdateDiagramLocations(IList<Record> hierarchy) {
            var diagramLocs = hierarchy.OfType<Location>().Where(rec => rec.AssetType == NormevexAFElementType.Diagram).ToList();

            foreach (var diagram in diagramLocs) {
                var exampleLoc = hierarchy.OfType<Location>().FirstOrDefault(loc => loc.AssetId == diagram.ExampleLocation);
                if (exampleLoc.IsNotNull()) {
                    diagram.ParentId = exampleLoc.ParentId;
                }
            }
        }
        
        /// <summary>
        /// Intended to identify the configuration of a CMS configuration instance given its properties
        /// </summary>
        /// <param name="loc">a location</param>
        /// <returns>a list of categories and optionality, to scan for instances of configuration</returns>
        public IList<Tuple<string, bool>> RequiredAttributesForType(Location loc) {
            // The trailing ';' written by GetAttributes leaves an empty last entry, which matches
            // no category.
            var cats = loc.CategoryStrings.Split(';').ToList();
            // The type category is appended after the stored ones, so a category present both ways
            // adds its list twice.
            cats.Append(this.GetLocationTypeCategory(loc));
            return this.RequiredAttributesPerCategory(cats);
        }
        
        /// <summary>
        /// Maps each known category string to its required-attribute list, in input order. Unknown
        /// strings add nothing, and a repeated category adds its list again. The bool is true only
        /// for the scale-factor and rack entries of the measurement list, which the waveform list
        /// copies.
        /// </summary>
        public IList<Tuple<string, bool>> RequiredAttributesPerCategory(IList<string> categories) {
            IList<Tuple<string, bool>> result = new List<Tuple<string, bool>>();

            foreach (var category in categories) {
                if (category == "Setpoint.Category.Element") {
                    result.Append(GetRequiredElementAttributes());
                } else if (category == "Setpoint.Category.Element.Bearing") {
                    result.Append(GetRequiredBearingAttributes());                
                } else if (category == "Setpoint.Category.Element.RecipCylinder") {
                    result.Append(GetRequiredRecipCylinderAttributes());
                } else if (category == "Setpoint.Category.Element.Measurement") {
                    result.Append(GetRequiredMeasurementAttributes());                
                } else if (category == "Setpoint.Category.Element.StatefulMachine") {
                    result.Append(GetRequiredMachineAttributes());
                } else if (category == "Setpoint.Category.Element.Point") {
                    result.Append(GetRequiredPointAttributes());
                } else if (category == "Setpoint.Category.Element.HydroChannel") {
                    result.Append(GetRequiredHydroAttributes());
                } else if (category == "Setpoint.Category.Element.Rack") {
                    result.Append(GetRequiredRackAttributes());
                } else if (category == "Setpoint.Category.Element.Service") {
                    result.Append(GetRequiredServiceAttributes());
                } else if (category == "Setpoint.Category.Element.RecipThrow") {
                    result.Append(GetRequiredRecipThrowAttributes());
                } else if (category == "Setpoint.Category.Element.Waveform") {
                    result.Append(GetRequiredWaveformAttributes());
                } else if (category == "Setpoint.Category.Element.Event") {
                    result.Append(GetRequiredEventAttributes());
                } else if (category == "Setpoint.Category.EventFrame.State") {
                    result.Append(GetRequiredStateEventAttributes());
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the element category for the types that have a fixed one; every other type gives
        /// an empty string, which matches no category.
        /// </summary>
        private string GetLocationTypeCategory(Location loc) {
            string result = string.Empty;

            switch (loc.AssetType) {
                case NormevexAFElementType.Bearing:
                    result = "Setpoint.Category.Element.Bearing";
                    break;
                case NormevexAFElementType.Cylinder:
                    result = "Setpoint.Category.Element.RecipCylinder";
                    break;
                case NormevexAFElementType.Measurement:
                    result = "Setpoint.Category.Element.Measurement";
                    break;
                case NormevexAFElementType.Point:
                    result = "Setpoint.Category.Element.Point";
                    break;
                case NormevexAFElementType.Rack:
                    result = "Setpoint.Category.Element.Rack";
                    break;
                case NormevexAFElementType.Service:
                    result = "Setpoint.Category.Element.Service";
                    break;
                case NormevexAFElementType.Throw:
                    result = "Setpoint.Category.Element.RecipThrow";
                    break;
                case NormevexAFElementType.Waveform:
                    result = "Setpoint.Category.Element.Waveform";
                    break;
            }

            return result;
        }

        private static IList<Tuple<string, bool>> GetRequiredStateEventAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("EventColor", false),
                new Tuple<string, bool>("EventSourceId", false),
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredEventAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Rack", false),
                new Tuple<string, bool>("EventType", false),
                new Tuple<string, bool>("EventSeverity", false),
                new Tuple<string, bool>("EventDirection", false)
            };
        }
        
        /// <summary>
        /// ConfiguredName is the one attribute GetBaseAttributes adds.
        /// </summary>
        private static IList<Tuple<string, bool>> GetRequiredElementAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("ConfiguredName", false), // We always set a custom name on all CMS instances
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredWaveformAttributes() {
            // The measurement list is copied first because waveform locations carry the whole
            // measurement set.
            IList<Tuple<string, bool>> result = new List<Tuple<string, bool>>(GetRequiredMeasurementAttributes());

            result.Add(new Tuple<string, bool>("Change Threshold", false));
            result.Add(new Tuple<string, bool>("Interestingness", false));
            result.Add(new Tuple<string, bool>("Data Rate", false));
            result.Add(new Tuple<string, bool>("Is DC Coupled", false));
            result.Add(new Tuple<string, bool>("Is Synchronous", false));
            result.Add(new Tuple<string, bool>("Minimum Collection Rate", false));

            return result;
        }

        private static IList<Tuple<string, bool>> GetRequiredRecipThrowAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("AmbientPressure", false),
                new Tuple<string, bool>("AverageAngle", false),
                new Tuple<string, bool>("ConnectingRodLength", false),
                new Tuple<string, bool>("CrossheadAndPinWeight", false), 
                new Tuple<string, bool>("Direction Of Rotation Throw", false),
                new Tuple<string, bool>("FirstCylinder", false), 
                new Tuple<string, bool>("FirstCylinderId", false),
                new Tuple<string, bool>("FrameTypeProperty", false),
                new Tuple<string, bool>("PinToPistonLength", false),
                new Tuple<string, bool>("PinToTransducerLength", false),
                new Tuple<string, bool>("PistonAndRodWeight", false),
                new Tuple<string, bool>("PistonAngle", false),
                new Tuple<string, bool>("PistonClearance", false),
                new Tuple<string, bool>("RecipPartsMass", false),
                new Tuple<string, bool>("RodToTransducerLength", false),
                new Tuple<string, bool>("SecondCylinder", false), 
                new Tuple<string, bool>("SecondCylinderId", false),
                new Tuple<string, bool>("Stroke", false),
                new Tuple<string, bool>("TriggleAngle", false),
                new Tuple<string, bool>("UseCrossheadPinWeightTotal", false),
                new Tuple<string, bool>("ThrowLengthUnitIdProperty", false),
                new Tuple<string, bool>("ThrowPressureUnitIdProperty", false),
                new Tuple<string, bool>("ThrowWeightUnitIdProperty", false),
                new Tuple<string, bool>("ThrowClearanceUnitIdProperty", false),
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredServiceAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Service Heartbeat", false),
                new Tuple<string, bool>("ServiceStatus", false),
                new Tuple<string, bool>("Version", false),
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredRackAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Alarm Event Sequence Number", false),
                new Tuple<string, bool>("IP Address", false),
                new Tuple<string, bool>("PI Server Name", false),
                new Tuple<string, bool>("Rack Config", false),
                new Tuple<string, bool>("Rack Tag Config", false),
                new Tuple<string, bool>("Rack Version", false),
                new Tuple<string, bool>("Root Path", false),
                new Tuple<string, bool>("RackStatus", false),
                new Tuple<string, bool>("System Event Sequence Number", false),
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredPointAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Channel Number", false),
                new Tuple<string, bool>("Channel Type", false),
                new Tuple<string, bool>("ChannelStatus", false),
                new Tuple<string, bool>("Direction", false),
                new Tuple<string, bool>("Direction Of Rotation", false),
                new Tuple<string, bool>("Orientation", false),
                new Tuple<string, bool>("Rack", false),
                new Tuple<string, bool>("RackId", false),
                new Tuple<string, bool>("Sample Rate", false),
                new Tuple<string, bool>("Scale Factor", false),
                new Tuple<string, bool>("Scale Factor UOM", false),
                new Tuple<string, bool>("Scale Factor UOM ID", false),
                new Tuple<string, bool>("Scaled Zero Position", false),
                new Tuple<string, bool>("Slot Number", false),
                new Tuple<string, bool>("Slot Name", false),
                new Tuple<string, bool>("Speed", false),
                new Tuple<string, bool>("Speed Reference", false),
                new Tuple<string, bool>("Speed Reference ID", false),
                new Tuple<string, bool>("Status", false),
                new Tuple<string, bool>("Status Mask", false),
                new Tuple<string, bool>("Transducer", false),
                new Tuple<string, bool>("Zero Position", false),
                new Tuple<string, bool>("SimulatedRunningSpeed", false),
                new Tuple<string, bool>("MachineOrder", false),
                new Tuple<string, bool>("Machine Id", false),
                new Tuple<string, bool>("Recip Reference", false),
                new Tuple<string, bool>("Recip Reference ID", false),
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredHydroAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Hydro Sensor Gap Distance", false),
                new Tuple<string, bool>("Hydro Sensor Gap Voltage", false),
                new Tuple<string, bool>("Hydro Installed Sensor Thickness", false),
                new Tuple<string, bool>("Hydro Asset Channel Sensor Count", false),
                new Tuple<string, bool>("Hydro Pole Count", false),
                new Tuple<string, bool>("Hydro Leading Pole", false),
                new Tuple<string, bool>("Hydro Pole Count Direction", false),
                new Tuple<string, bool>("Hydro Sensor Lower Trigger Level", false),
                new Tuple<string, bool>("Hydro Sensor Upper Trigger Level", false),
                new Tuple<string, bool>("Hydro Histogram Bin Width Voltage", false),
                new Tuple<string, bool>("Hydro Pole Sample Percentage", false),
                new Tuple<string, bool>("Hydro Name", false),
                new Tuple<string, bool>("Hydro Number", false),
            };
        }

        /// <summary>
        /// The status-mask key is translated in the same way as in GetMeasurementAttributes, so
        /// lookups match under any translation.
        /// </summary>
        private static IList<Tuple<string, bool>> GetRequiredMeasurementAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Alert Method", false),
                new Tuple<string, bool>("Alert Over", false),
                new Tuple<string, bool>("Alert Under", false),
                new Tuple<string, bool>("Danger Method", false),
                new Tuple<string, bool>("Danger Over", false),
                new Tuple<string, bool>("Danger Under", false),
                new Tuple<string, bool>("Data", false),
                new Tuple<string, bool>("Measurement Unit Id", false),
                new Tuple<string, bool>("Data Status", false),
                new Tuple<string, bool>("TemplateName_Attribute_Measurement_StatusMask".Translate(), false),
                new Tuple<string, bool>("Is Primary", false),
                new Tuple<string, bool>("Maximum", false),
                new Tuple<string, bool>("Measurement Index", false),
                new Tuple<string, bool>("Measurement Status", false),
                new Tuple<string, bool>("Measurement Type", false),
                new Tuple<string, bool>("Measurement Type Id", false),
                new Tuple<string, bool>("Minimum", false),
                new Tuple<string, bool>("N", false),
                new Tuple<string, bool>("ScaledData", false),
                new Tuple<string, bool>("Slowroll Data", false),
                new Tuple<string, bool>("Speed Reference", false),
                new Tuple<string, bool>("Speed Reference ID", false),
                new Tuple<string, bool>("Subunit", false),
                new Tuple<string, bool>("Is Simulated", false),
                new Tuple<string, bool>("Exception Deviation", false),
                new Tuple<string, bool>("Scale Factor", true),
                new Tuple<string, bool>("Scale Factor UOM", true),
                new Tuple<string, bool>("Scale Factor UOM ID", true),
                new Tuple<string, bool>("Rack", true),
                new Tuple<string, bool>("RackId", true)
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredMachineAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Current State", false),
                new Tuple<string, bool>("Data Status", false),
                new Tuple<string, bool>("Machine Id", false),
                new Tuple<string, bool>("Rack Name", false),
                new Tuple<string, bool>("State Color", false),
                new Tuple<string, bool>("State Name", false),
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredRecipCylinderAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("AverageDischargeTempProperty", false), 
                new Tuple<string, bool>("AverageReferenceTempProperty", false), 
                new Tuple<string, bool>("AverageSuctionTempProperty", false), 
                new Tuple<string, bool>("BoreDiameterProperty", false), 
                new Tuple<string, bool>("ConstantPressureValueProperty", false), 
                new Tuple<string, bool>("CrankChannelProperty", false), 
                new Tuple<string, bool>("CrankChannelIdProperty", false), 
                new Tuple<string, bool>("CrankRodDiameterProperty", false), 
                new Tuple<string, bool>("HeadChannelProperty", false), 
                new Tuple<string, bool>("HeadChannelIdProperty", false), 
                new Tuple<string, bool>("HeadRodDiameterProperty", false), 
                new Tuple<string, bool>("HorizontalCalcCenterGap", false), 
                new Tuple<string, bool>("HorizontalChannelProperty", false), 
                new Tuple<string, bool>("HorizontalChannelIdProperty", false), 
                new Tuple<string, bool>("HorizontalOffsetTypeProperty", false), 
                new Tuple<string, bool>("HorizontalSetupGapProperty", false), 
                new Tuple<string, bool>("CylinderPinToPistonLengthProperty", false), 
                new Tuple<string, bool>("CylinderPinToTransducerLengthProperty", false), 
                new Tuple<string, bool>("PistonBottomClearanceProperty", false), 
                new Tuple<string, bool>("PistonMaterialProperty", false), 
                new Tuple<string, bool>("PistonTopClearanceProperty", false), 
                new Tuple<string, bool>("SetupCrankAngleProperty", false), 
                new Tuple<string, bool>("VerticalCalcCenterGap", false), 
                new Tuple<string, bool>("VerticalChannelProperty", false), 
                new Tuple<string, bool>("VerticalChannelIdProperty", false), 
                new Tuple<string, bool>("VerticalOFfsetTypeProperty", false), 
                new Tuple<string, bool>("VerticalSetupGapProperty", false), 
                new Tuple<string, bool>("CylinderOrderProperty", false), 
                new Tuple<string, bool>("ClearanceProperty", false), 
                new Tuple<string, bool>("CylinderAlertProperty", false), 
                new Tuple<string, bool>("CylinderDangerProperty", false), 
                new Tuple<string, bool>("CrankIsentropicExponentProperty", false), 
                new Tuple<string, bool>("HeadIsentropicExponentProperty", false), 
                new Tuple<string, bool>("CylinderLengthUnitIdProperty", false), 
                new Tuple<string, bool>("CylinderPressureUnitIdProperty", false), 
                new Tuple<string, bool>("CylinderTemperatureUnitIdProperty", false), 
            };
        }

        private static IList<Tuple<string, bool>> GetRequiredBearingAttributes() {
            return new List<Tuple<string, bool>> {
                new Tuple<string, bool>("Horizontal Bearing Clearance", false), 
                new Tuple<string, bool>("Vertical Bearing Clearance", false), 
                new Tuple<string, bool>("Shaft Reference Location", false), 
                new Tuple<string, bool>("Machine Orientation", false), 
                new Tuple<string, bool>("First", false), 
                new Tuple<string, bool>("BearingFirstId", false), 
                new Tuple<string, bool>("Second", false), 
                new Tuple<string, bool>("BearingSecondId", false), 
            };
        }

        /// <summary>
        /// Finds the SystemRecord whose ModuleId is moduleId and whose module is in slot 2. If
        /// there is none, the first SystemRecord of any kind is returned, or null when the list has
        /// no SystemRecord at all.
        /// </summary>
        private static SystemRecord GetRackRecordById(IList<Record> configRecords, System.Guid moduleId) {
            SystemRecord result = configRecords.OfType<SystemRecord>()
                        .FirstOrDefault(sysRec => configRecords.OfType<Module>()
                        .FirstOrDefault(modRec => modRec.Id == sysRec.ModuleId && modRec.Id == moduleId && modRec.SlotNumberUI == 2) != null);
                        
            // The defect DE9278 introduced a case where the setup wizard might have removed the rack modules, so check for any other SystemRecords
            if (result.IsNull()) {
                result = configRecords.OfType<SystemRecord>().FirstOrDefault();
            }
            return result;
        }

        /// <summary>
        /// Like GetRackRecordById, but matches the rack by RackName instead of by module id; names
        /// compare exactly, including case.
        /// </summary>
        private static SystemRecord GetRackRecordByName(IList<Record> configRecords, string rackName) {
            SystemRecord result = configRecords.OfType<SystemRecord>()
                        .FirstOrDefault(sysRec => configRecords.OfType<Module>()
                        .FirstOrDefault(modRec => modRec.Id == sysRec.ModuleId && modRec.SlotNumberUI == 2 && sysRec.RackName==rackName) != null);

            // The defect DE9278 introduced a case where the setup wizard might have removed the rack modules, so check for any other SystemRecords
            if (result.IsNull()) {
                result = configRecords.OfType<SystemRecord>().FirstOrDefault();
            }
            return result;
        }

        /// <summary>
        /// Builds a plain attribute with CreateAttribute, then sets its data reference type and
        /// config string. Callers link to another element by passing an empty reference type with
        /// "Element" as the config string.
        /// </summary>
        private AssetAttribute CreateAFAttribute(in Guid<IAsset> assetId, string attributeName, object value, string afDataReferenceType, string afConfigString, string unit = "", string categories = "", bool isReadOnly = true, bool isHidden = false, bool isTrendable = false) {
            var result = CreateAttribute(in assetId, attributeName, value, unit, categories, isReadOnly, isHidden, isTrendable);
            result.SetConfig(afDataReferenceType);
            result.ConfigString = afConfigString;
            return result;
        }

        /// <summary>
        /// Every read-only attribute gets the device-parameter category appended.
        /// "Setpoint.Category.Attribute.Rack" becomes
        /// "Setpoint.Category.Attribute.Rack;Setpoint.Category.Attribute.DeviceParameter", and an
        /// empty string becomes the device-parameter category alone. The display Name comes from
        /// the property map, keyed by attributeKey.
        /// </summary>
        private AssetAttribute CreateAttribute(in Guid<IAsset> assetId, string attributeKey, object value, string unit = "", string categories = "", bool isReadOnly = true, bool isHidden = false, bool isTrendable = true, bool isValueHidden = false) {
            if (isReadOnly) {
                if (categories == "") {
                    categories = "Setpoint.Category.Attribute.DeviceParameter";
                } else {
                    categories += ";Setpoint.Category.Attribute.DeviceParameter";
                }
            }
            
            var newAtt = new AssetAttribute {
                Id = System.Guid.NewGuid(),
                ParentId = assetId,
                Key = attributeKey,
                Name = propertyMap.GetMappedPath(attributeKey),
                IsHidden = isHidden,
                IsReadOnly = isReadOnly,
                IsTrendable = isTrendable,
                IsValueHidden = isValueHidden,
                CategoryStrings = categories,
                UOM = unit,
            };
            // The value goes through SetValue rather than an initializer, so its stored form is
            // whatever SetValue produces from the object given.
            newAtt.SetValue(value);
            // Cleared last, after SetValue, so every new attribute starts clean whatever SetValue
            // did to the flag.
            newAtt.IsDirty = false;
            return newAtt;
        }

        /// <summary>
        /// Maps attribute keys to display names for the culture that was current when the extractor
        /// was constructed.
        /// </summary>
        private readonly PropertyMap propertyMap = new PropertyMap(CultureInfo.CurrentCulture);
        /// <summary>
        /// Asset ids that have already been given attributes. GetAttributes checks and fills it,
        /// and ExtractGenericConfig clears it between the instrument pass and the channel pass.
        /// </summary>
        private readonly IList<System.Guid> configuredList = new List<System.Guid>();
    }
}
