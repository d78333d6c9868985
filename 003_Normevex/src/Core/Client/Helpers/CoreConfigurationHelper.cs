/*
 * Answers lookup questions over one flat list of configuration records by filtering on record type
 * and matching ids, and builds a tree of Location records from that list. Measurement, channel and
 * unit types are looked up in the shared Templates store instead of the record list.
 * CreateLocations is the main builder. Under a static lock it creates root, instrument-root,
 * service and rack locations, then walks the active channels. For each it creates asset-path
 * nodes, bearings, throw and cylinder locations, the channel point and its measurement locations,
 * all appended to one result list. Later steps search that list for nodes already made. Most
 * lookups return the first match or null, so any duplicate after the first is ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Client.Helpers
{
    public static class CoreConfigurationHelper
    {
        /// <summary>
        /// Held by CreateLocations so that checking for existing Location records and building new
        /// ones happen as one step when several threads call it; no other method takes this lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Null-safe: a null measurement is reported as not a phase measurement.
        /// </summary>
        public static bool IsPhaseMeasurement(Measurement meas)
        {
            return meas.IsNotNull() && meas.TypeId == MeasurementType.PhaseTypeId;
        }

        /// <summary>
        /// Returns the N value of the NX record tied to the measurement's amplitude, or 0 when any
        /// link is missing. A phase measurement is found as the child of a HasPhase relationship,
        /// and that relationship's parent is the amplitude whose NX is read. Any other measurement
        /// is treated as the amplitude itself. Example: phase P, relationship {Parent=A, Child=P}
        /// and NX {AmplitudeId=A, N=2} give 2.
        /// </summary>
        public static float GetNxForMeasurement(Measurement meas, IList<Record> configRecords)
        {
            float n = 0.0f;
            if (IsPhaseMeasurement(meas))
            {
                Relationship phaseRelationship = configRecords.OfType<Relationship>().FirstOrDefault(cr => cr.TypeId == RelationshipType.HasPhaseTypeId && cr.ChildId == meas.Id);
                if (phaseRelationship.IsNotNull())
                {
                    // The NX is keyed on the relationship's ParentId, never on the phase
                    // measurement's own id.
                    NX nxObj = configRecords.OfType<NX>().FirstOrDefault(nx => nx.AmplitudeId == phaseRelationship.ParentId);
                    if (nxObj.IsNotNull())
                    {
                        n = nxObj.N;
                    }
                }
            }
            else
            {
                // For non-phase measurements the measurement's own id is taken as the amplitude
                // id.
                NX nxObj = configRecords.OfType<NX>().FirstOrDefault(nx => nx.AmplitudeId == meas.Id);
                n = nxObj.IsNotNull() ? nxObj.N : 0.0f;
            }
            return n;
        }

        /// <summary>
        /// Picks the first measurement on the channel that has at least one Waveform record and
        /// whose template type's IsSynchronous equals isSync. Returns null for a null channel or
        /// when nothing matches.
        /// </summary>
        public static Measurement GetWaveformMeasurement(Channel channel, IList<Record> configRecords, bool isSync)
        {
            Measurement waveMeasurement = null;
            if (channel.IsNotNull())
            {
                var validChanMeasurements = configRecords.OfType<Measurement>().Where(m => m.ChannelId == channel.Id).ToList();
                // Waveforms are collected once up front, so the inner Any scans this list instead
                // of refiltering the whole record set for every candidate measurement.
                var waveforms = configRecords.OfType<Waveform>().ToList();
                waveMeasurement = validChanMeasurements.FirstOrDefault(m => waveforms.Any(wf => wf.MeasurementId == m.Id && isSync == GetMeasurementType(m).IsSynchronous));
            }
            return waveMeasurement;
        }

        /// <summary>
        /// The channel is matched on the measurement's ParentId, not its ChannelId. A null
        /// measurement gives null.
        /// </summary>
        public static Channel GetChannelForMeasurement(this Measurement meas, IList<Record> configRecords)
        {
            Channel chan = null;
            if (meas.IsNotNull())
            {
                chan = configRecords.OfType<Channel>().FirstOrDefault(c => c.Id == meas.ParentId);
            }
            return chan;
        }

        /// <summary>
        /// Returns the Machine records referenced by generic simulated data channels, in channel
        /// order. There is no de-duplication, so a machine shared by two such channels appears
        /// twice. GetMachineId searches this list.
        /// </summary>
        public static List<Setpoint.Core.Domain.Machine> GetAllStatefulMachines(IList<Record> configRecords)
        {
            var machines = new List<Setpoint.Core.Domain.Machine>();

            // Do we even have any machines to apply state to?
            foreach (var channel in configRecords.OfType<Channel>().Where(rec => rec.TypeId == Channel.GenericSimulatedDataChannelType).ToList())
            {
                var machine = configRecords.OfType<Setpoint.Core.Domain.Machine>().FirstOrDefault(rec => rec.Id == channel.MachineId);
                if (machine != null)
                {
                    machines.Add(machine);
                }
            }

            return machines;
        }

        /// <summary>
        /// The rack name comes from the SystemRecord attached to the SAM module in the primary SAM
        /// slot. Throws MissingSAMModuleException when that module is absent, and
        /// MissingRackNameException when its system record is absent or the name is null or empty.
        /// CreateLocations catches both and falls back to "?".
        /// </summary>
        public static string GetRackName(IList<Record> configRecords)
        {
            var modules = configRecords.OfType<Module>().ToList();
            var sysRecords = configRecords.OfType<SystemRecord>().ToList();

            var samModule = modules.FirstOrDefault(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && m.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI);
            if (samModule.IsNull())
            {
                throw new MissingSAMModuleException();
            }
            var sysRecord = sysRecords.FirstOrDefault(s => s.ModuleId == samModule.Id);
            if (sysRecord.IsNull() || string.IsNullOrEmpty(sysRecord.RackName))
            {
                throw new MissingRackNameException();
            }

            return sysRecord.RackName;
        }

        /// <summary>
        /// First tag of the requested type whose SourceId is the channel's id; null when none
        /// exists.
        /// </summary>
        public static Tag GetTag(Channel chan, IList<Record> configRecords, TagType tagType)
        {
            return configRecords.OfType<Tag>().FirstOrDefault(t => t.TagType == tagType && t.SourceId == chan.Id);
        }

        public static string CleanAssetPath(string assetPath)
        {
            var components = assetPath.Trim(new[] { '\\', '/', ' ' }).Split(new[] { '\\', '/' }).ToList().ConvertAll(p => p.TrimEnd(new[] { '*', ' ' }));
            return string.Join("\\", components);
        }

        /// <summary>
        /// A channel counts as reciprocating if its type is one of the newer recip channel types,
        /// or if an IsRecipAssociated relationship names it as parent.
        /// </summary>
        public static bool IsRecipChannel(this Channel channel, IList<Record> configRecords)
        {
            return channel.IsNewerRecipChannelType() || channel.GetRecipRelationship(configRecords) != null;
        }

        /// <summary>
        /// The relationship's ChildId is what GetRelatedThrow then resolves to a throw.
        /// </summary>
        public static Relationship GetRecipRelationship(this Channel channel, IList<Record> configRecords)
        {
            return configRecords.OfType<Relationship>().ToList().FirstOrDefault(x => x.TypeId == Relationship.IsRecipAssociated && x.ParentId == channel.Id);
        }

        /// <summary>
        /// Resolves the throw through the recip relationship's ChildId. Logs and returns null when
        /// there is no relationship, or when the ChildId matches no RecipThrow. GetThrowFromChannel
        /// uses this as its fallback when no cylinder references the channel.
        /// </summary>
        public static RecipThrow GetRelatedThrow(Channel channel, IList<Record> configRecords)
        {
            var throws = configRecords.OfType<RecipThrow>().ToList();
            var recipRelationship = channel.GetRecipRelationship(configRecords);
            if (recipRelationship == null)
            {
                Log.AtInfo("found no relationship for " + channel.Name + " to a throw or a cylinder");
                return null;
            }

            var throwById = throws.FirstOrDefault(x => x.Id == recipRelationship.ChildId);
            if (throwById != null)
            {
                Log.AtInfo("channel " + channel.Name + " is associated with throw " + throwById.Name);
                return throwById;
            }

            Log.AtError(string.Format("found invalid relationship ({0}) for {1} references neither throw nor cylinder", recipRelationship.Id, channel.Name));

            return null;
        }

        public static Module GetModule(Channel chan, IList<Record> configRecords)
        {
            return configRecords.OfType<Module>().FirstOrDefault(m => m.Id == chan.ModuleId);
        }

        /// <summary>
        /// Despite the name, returns the first Module record whose TypeId equals the given type id,
        /// not a type record.
        /// </summary>
        public static Module GetModuleType(Guid moduleType, IList<Record> configRecords)
        {
            return configRecords.OfType<Module>().FirstOrDefault(m => m.TypeId == moduleType);
        }

        /// <summary>
        /// The id is compared against SystemRecord.ModuleId, so callers pass a module id.
        /// </summary>
        public static SystemRecord GetSystemRecord(Guid id, IList<Record> configRecords)
        {
            return configRecords.OfType<SystemRecord>().FirstOrDefault(r => r.ModuleId == id);
        }

        /// <summary>
        /// For phase-trigger channels, real or simulated, the speed reference is the channel's own
        /// first primary measurement. For any other channel it is the first primary measurement on
        /// the channel named by PhaseTriggerAssociation. A null channel or no match gives null.
        /// </summary>
        public static Measurement GetSpeedReferenceMeasurement(this Channel channel, IList<Record> configRecords)
        {
            Measurement result = null;
            if (channel.IsNotNull())
            {
                if (channel.TypeId == Channel.PhaseTriggerChannelType ||
                    channel.TypeId == Channel.SimulatedPhaseTriggerChannelType)
                {
                    // Get the first primary measurement associated with this channel
                    result =
                        configRecords.OfType<Measurement>()
                                     .FirstOrDefault(x => x.ChannelId == channel.Id && x.IsPrimary);
                }
                else
                {
                    // Get the first primary measurement with a parent id that matches this channel's tachometer id
                    result =
                        configRecords.OfType<Measurement>().FirstOrDefault(
                            m =>
                                m.ChannelId == channel.PhaseTriggerAssociation
                                && m.IsPrimary);
                }
            }
            return result;
        }

        /// <summary>
        /// The speed measurement must match the channel, Index 99 and the speed measurement type
        /// together. Guid.Empty is returned when none does.
        /// </summary>
        public static Guid GetChannelSpeedId(Channel channelRecord, IList<Record> configRecords)
        {
            var speedMeasurement = configRecords.OfType<Measurement>()
                                                .FirstOrDefault(m => m.ChannelId == channelRecord.Id && m.Index == 99 && m.TypeId == Measurement.SpeedTypeId);
            return speedMeasurement.IsNotNull() ? speedMeasurement.Id : Guid.Empty;
        }

        /// <summary>
        /// Setpoints are matched on MeasurementId. A null measurement returns a new empty list,
        /// never null.
        /// </summary>
        public static IList<SetPoint> GetMeasurementSetpoints(Measurement meas, IList<Record> configRecords)
        {
            IList<SetPoint> setpoints = new List<SetPoint>();

            if (meas.IsNotNull())
            {
                setpoints.Append(configRecords.OfType<SetPoint>().Where(sp => sp.MeasurementId == meas.Id));
            }

            return setpoints;
        }

        /// <summary>
        /// Matches on the transducer's id; a null transducer gives null.
        /// </summary>
        public static ProcessVariable GetProcessVariable(Transducer transducer, IList<Record> configRecords)
        {
            ProcessVariable pVariable = null;
            if (transducer.IsNotNull())
            {
                pVariable = configRecords.OfType<ProcessVariable>().FirstOrDefault(pv => pv.TransducerId == transducer.Id);
            }
            return pVariable;
        }

        /// <summary>
        /// Matches on channel.TransducerId; a null channel gives null.
        /// </summary>
        public static Transducer GetTransducer(this Channel channel, IList<Record> configRecords)
        {
            Transducer transducer = null;
            if (channel.IsNotNull())
            {
                // First try the actual map
                transducer = configRecords.OfType<Transducer>().FirstOrDefault(td => td.Id == channel.TransducerId);
            }
            return transducer;
        }

        /// <summary>
        /// A cylinder matches when the channel fills any of its four channel slots: crank, head,
        /// vertical or horizontal. The first matching cylinder wins.
        /// </summary>
        public static RecipCylinder GetCylinderFromChannel(IList<Record> configRecords, Channel channel)
        {
            IEnumerable<RecipCylinder> cylinders = configRecords.OfType<RecipCylinder>();
            if (cylinders.IsNotNull())
            {
                return cylinders.FirstOrDefault(c => c.CrankChannelId == channel.Id || c.HeadChannelId == channel.Id ||
                                                     c.VerticalChannelId == channel.Id ||
                                                     c.HorizontalChannelId == channel.Id);
            }

            Log.AtError("Didn't find any cylinder records");
            return null;
        }

        /// <summary>
        /// Prefers the throw named by the cylinder's ThrowId. Only when no cylinder references the
        /// channel does it fall back to the recip relationship through GetRelatedThrow. If a
        /// cylinder is found but its ThrowId matches no throw, the result is null and no fallback
        /// is tried.
        /// </summary>
        public static RecipThrow GetThrowFromChannel(IList<Record> configRecords, Channel channel)
        {
            var cylinder = GetCylinderFromChannel(configRecords, channel);
            IEnumerable<RecipThrow> throws = configRecords.OfType<RecipThrow>();

            if (throws.IsNotNull())
            {
                RecipThrow throwObj = null;

                if (cylinder.IsNotNull())
                { 
                    throwObj = throws.FirstOrDefault(t => t.Id == cylinder.ThrowId);
                }
                else
                {
                    throwObj = GetRelatedThrow(channel, configRecords);
                }

                return throwObj;
            }

            Log.AtError("Didn't find any throw records");
            return null;
        }

        /// <summary>
        /// Looks in the shared Templates store, not in any record list. Null for a null measurement
        /// or an unknown TypeId.
        /// </summary>
        public static MeasurementType GetMeasurementType(this Measurement meas)
        {
            MeasurementType measType = null;
            if (meas.IsNotNull())
            {
                measType = All.AllStores[Stores.Templates].All(new MeasurementType()).FirstOrDefault(mt => mt.Id == meas.TypeId);
            }
            return measType;
        }

        /// <summary>
        /// Same lookup as GetMeasurementType, reduced to a flag. False when the measurement or its
        /// type is missing.
        /// </summary>
        public static bool IsSynchronous(this Measurement meas)
        {
            bool result = false;
            if (meas.IsNotNull())
            {
                var measType = All.AllStores[Stores.Templates].All(new MeasurementType()).FirstOrDefault(mt => mt.Id == meas.TypeId);
                if (measType.IsNotNull())
                {
                    result = measType.IsSynchronous;
                }
            }
            return result;
        }

        /// <summary>
        /// Channel types also come from the Templates store, matched on the channel's TypeId; a
        /// null channel gives null.
        /// </summary>
        public static ChannelType GetChannelType(Channel chan)
        {
            ChannelType chType = null;
            if (chan.IsNotNull())
            {
                chType = All.AllStores[Stores.Templates].All(new ChannelType()).FirstOrDefault(ct => ct.Id == chan.TypeId);
            }
            return chType;
        }

        /// <summary>
        /// Matches by display name, ignoring case, using the current culture's comparison rules.
        /// </summary>
        public static ChannelType GetChannelType(string pointType)
        {
            return All.AllStores[Stores.Templates].All(new ChannelType()).FirstOrDefault(ct => String.Compare(ct.DisplayName, pointType, true) == 0);
        }

        /// <summary>
        /// Units come from the Templates store, matched on id.
        /// </summary>
        public static Unit GetUnit(Guid unitId)
        {
            Unit unit = null;
            if (unitId != null)
            {
                unit = All.AllStores[Stores.Templates].All(new Unit()).FirstOrDefault(u => u.Id == unitId);
            }
            return unit;
        }

        /// <summary>
        /// Strips a localized trailing notation from the unit name and description, then looks for
        /// a unit in the given store matching either cleaned text. Returns null only when both
        /// strings are empty.
        /// </summary>
        public static Unit GetSetpointUnit(Setpoint.Core.Domain.TranslatedText unitName, Setpoint.Core.Domain.TranslatedText unitDescription, IStore store)
        {
            if (string.IsNullOrEmpty(unitName.String) && string.IsNullOrEmpty(unitDescription.String))
            {
                return null;
            }

            string unitStringEnding = "IntegrationUnitNotation".Translate();
            // An empty description yields index 0, and a missing notation yields -1. The "> 0"
            // checks below treat both as nothing to strip, so the text is cut only when the
            // notation follows at least one character.
            int indexOfUnitEnding = unitDescription.String.IsNotNullOrEmpty() ? unitDescription.String.IndexOf(unitStringEnding, StringComparison.CurrentCulture) : 0;

            string unitAbbrevEnding = "IntegrationUnitAbbreviationNotation".Translate();
            int indexOfAbbrevEnding = unitName.String.IsNotNullOrEmpty() ? unitName.String.IndexOf(unitAbbrevEnding, StringComparison.CurrentCulture) : 0;
            if ( indexOfAbbrevEnding > 0 )
            {
                // Example: if the notation starts at index 5 of the name, characters 0 to 4 are
                // kept and trimmed, so a trailing space before the notation is dropped.
                unitName = (Setpoint.Core.Domain.TranslatedText)unitName.String.Substring(0, indexOfAbbrevEnding).Trim();
            }

            if ( indexOfUnitEnding > 0 )
            {
                 unitDescription = (Setpoint.Core.Domain.TranslatedText)unitDescription.String.Substring(0, indexOfUnitEnding).Trim();
            }
            
            // The first unit in the passed store wins; the store's order decides between several
            // matching units.
            return store.All(new Unit()).FirstOrDefault(unit => IsMatchingUnit(unit, unitName, unitDescription));
        }

        /// <summary>
        /// Both sides pass through FullNormalize and are compared case-sensitively under
        /// current-culture rules. A match against either the unit's name or its description is
        /// enough.
        /// </summary>
        public static bool IsMatchingUnit(Unit unit, string unitString)
        {
            unitString = unitString.FullNormalize();
            var nameString = GetTranslationFor(unit.Id, unit.Name);
            var descriptionString = GetTranslationFor(unit.Id, unit.Description);
            return string.Equals(nameString.FullNormalize(), unitString, StringComparison.CurrentCulture) || string.Equals(descriptionString.FullNormalize(), unitString, StringComparison.CurrentCulture);
        }

        /// <summary>
        /// Builds the text a unit is compared against. It is the translated name or description,
        /// lowercased for the RPM unit. Units listed in SetpointUnitId2AFUomAbbr return the mapped
        /// abbreviation instead, so their name and description both compare against that same
        /// string.
        /// </summary>
        private static string GetTranslationFor(Guid unitId,string nameOrDescription)
        {
            var candidateUnit = nameOrDescription.TranslateGeneratedString(true);
            if (unitId == Unit.RPMId)
            {
                candidateUnit = candidateUnit.ToLowerInvariant();
            }

            if (Unit.SetpointUnitId2AFUomAbbr.Keys.Contains(unitId))
            {
                return Unit.SetpointUnitId2AFUomAbbr[unitId];
            }

            return candidateUnit;
        }

        /// <summary>
        /// True when either input string matches either the unit's name or its description, through
        /// the single-string overload.
        /// </summary>
        public static bool IsMatchingUnit(Unit unit, string unitName, string unitDescription)
        {
            return IsMatchingUnit(unit, unitName) || IsMatchingUnit(unit, unitDescription);
        }

        /// <summary>
        /// Builds location records for the configuration and returns only the new records;
        /// rawConfig itself is not extended. The one change made to rawConfig is the cylinder
        /// clearance default. When rawConfig already holds any Location and reCreate is false, the
        /// existing root only has its time arguments refreshed, and an empty list is returned.
        /// </summary>
        public static IList<Record> CreateLocations(IList<Record> rawConfig, DateTime startTime, DateTime endTime, bool reCreate = false, string serverName = null)
        {
            var result = new List<Record>();
            serverName = serverName ?? "Data File";

            // If this already exists, don't do it again.  Some adapters need this to be created in the router thread
            lock (_lock)
            {
                // reCreate forces a full rebuild even when Location records already exist, so
                // callers asking for it can receive locations that duplicate existing ones.
                if (!rawConfig.Any(rec => rec is Location) || reCreate)
                {
                    string rackName = "?";
                    try
                    {
                        rackName = GetRackName(rawConfig);
                    }
                    catch (Exception)
                    {
                        //live data with a missing SAM or Rack Name can happen, but we need to continue
                    }
                    // The rack name becomes the root's Database, so every location derived from
                    // the root carries it.
                    var rootLoc = CreateRootLocation(rackName, startTime, endTime, serverName);
                    var instrumentRootLoc = CreateInstrumentRootLocation(rootLoc);

                    result.Add(rootLoc);
                    // Marks the root as bound through an IsCmsBound relationship whose ChildId is
                    // the root's AssetId.
                    result.Add(new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = rootLoc.AssetId,
                        ChildSource = rootLoc.NameAndPath,
                        TypeId = Relationship.IsCmsBound
                    });
                    result.Add(instrumentRootLoc);
                    // The service location hangs under the instrument root, not the top root.
                    result.Append(CreateServiceLocation(instrumentRootLoc));

                    //the virtual racks are each a rack child of the system record, but actual racks only come from .dat files, not a db
                    foreach (var sysRecord in rawConfig.OfType<SystemRecord>())
                    {
                        // Rack locations are parented to the instrument root; one is made per
                        // system record, in record order.
                        result.Add(CreateRackLocation(instrumentRootLoc, sysRecord));
                    }

                    // Get a list of all Channel records (skip historical ones)
                    var channels = rawConfig.OfType<Channel>().Where(chan => chan.IsActive).ToList();

                    // Of those channels, get a list of active channels that don't have asset paths.  They are
                    // virtual and need to be added dynamically
                    foreach (var channel in channels)
                    {
                        // Channels with no asset path, or of a supported virtual type, take this
                        // branch even when they have a path. If rawConfig already holds a Point
                        // location for the channel, locations are built under the root. Otherwise
                        // a virtual channel goes under the first rack location in the result. A
                        // pathless non-virtual channel with no existing point gets no location.
                        if (channel.AssetPath.IsNullOrEmpty() || IsSupportedVirtualChannel(channel))
                        {
                            if ( rawConfig.OfType<Location>().FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Point && loc.AssetId == channel.Id).IsNotNull() )
                            {
                                GetChannelLocations(rootLoc, rawConfig, result, channel);
                            }
                            else if (IsSupportedVirtualChannel(channel))
                            {
                                //handle locations for virtual channels whose direct parent hasnt been created by CMS
                                var rackLocation = result.OfType<Location>().FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Rack);
                                if (rackLocation != null)
                                {
                                    GetChannelLocations(rackLocation, rawConfig, result, channel);
                                }
                            }
                        }
                        else
                        {
                            // Maybe pair this channel with another channel, using bearing information...
                            var otherChannel = ChannelPairHelper.GetPairForThisChannel(channel, rawConfig, true);
                            if (otherChannel.IsNotNull())
                            {
                                CreateBearing(rootLoc, rawConfig, result, channel, otherChannel);
                            }
                            // Proceed to the next...
                            GetChannelLocations(rootLoc, rawConfig, result, channel);
                        }
                    }
                    foreach (var cylinder in rawConfig.OfType<RecipCylinder>())
                    {
                        // A cylinder with no configured clearance gets a default of 5. Configured
                        // values in the caller's records are kept.
                        if (cylinder.Clearance <= 0f)
                        {
                            cylinder.Clearance = 5f;
                        }
                    }
                }
                else
                {
                    // FirstOrDefault returns null when no Root location exists, and
                    // UpdateRootLocation ignores null.
                    UpdateRootLocation(rawConfig.OfType<Location>().FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Root), startTime, endTime);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a service Location under the given parent, plus three read-only string
        /// attributes: assembly version, local IPv4 list and the current Windows account name. Each
        /// attribute's ParentId is the service location's AssetId.
        /// </summary>
        private static IList<Record> CreateServiceLocation(Location rootLoc)
        {
            var result = new List<Record>();
            var propertyMap = new PropertyMap(CultureInfo.CurrentCulture);

            //service information
            var serviceName = "Setpoint Adapter: " + Environment.MachineName;
            var serviceLocation = new Location
            {
                Id = Guid.NewGuid(),
                AssetId = Guid<IAsset>.NewGuid(),
                AssetType = NormevexAFElementType.Service,
                ParentId = rootLoc.AssetId,
                Database = rootLoc.Database,
                Server = rootLoc.Server,
                DBType = rootLoc.DBType,
                Name = serviceName
            };

            // The version is read from the assembly that defines Location.
            var serviceVersion = typeof(Location).Assembly.GetName().Version;
            var serviceVersionAttribute = new AssetAttribute
            {
                Id = Guid.NewGuid(),
                ParentId = serviceLocation.AssetId,
                Key = "Version",
                Name = propertyMap.GetMappedPath("Version"),
                StringValue = serviceVersion.ToString(),
                DataType = DataType.String,
                IsReadOnly = true
            };

            var serviceIP = GetAllLocalIPv4();
            var serviceIPAttribute = new AssetAttribute
            {
                Id = Guid.NewGuid(),
                ParentId = serviceLocation.AssetId,
                Key = "IPAddress",
                Name = propertyMap.GetMappedPath("IPAddress"),
                StringValue = serviceIP,
                DataType = DataType.String,
                IsReadOnly = true
            };

            var serviceAccount = WindowsIdentity.GetCurrent().Name;
            var serviceAccountAttribute = new AssetAttribute
            {
                Id = Guid.NewGuid(),
                ParentId = serviceLocation.AssetId,
                Key = "RunAsAccount",
                Name = propertyMap.GetMappedPath("RunAsAccount"),
                StringValue = serviceAccount,
                DataType = DataType.String,
                IsReadOnly = true
            };

            result.Add(serviceLocation);
            result.Add(serviceVersionAttribute);
            result.Add(serviceIPAttribute);
            result.Add(serviceAccountAttribute);

            return result;
        }

        /// <summary>
        /// The AssetId comes from the system record, so the same rack keeps the same asset id
        /// across rebuilds. Path is the parent's NameAndPath.
        /// </summary>
        private static Location CreateRackLocation(Location rootLoc, SystemRecord sysRecord)
        {
            return new Location
            {
                Id = Guid.NewGuid(),
                AssetId = sysRecord.AssetId(),
                AssetType = NormevexAFElementType.Rack,
                ParentId = rootLoc.AssetId,
                Database = rootLoc.Database,
                Server = rootLoc.Server,
                DBType = rootLoc.DBType,
                UserName = rootLoc.UserName,
                RemoteUserName = rootLoc.RemoteUserName,
                Name = sysRecord.RackName,
                Path = rootLoc.NameAndPath
            };
        }

        /// <summary>
        /// Sits directly under the top root, with a translated display name.
        /// </summary>
        private static Location CreateInstrumentRootLocation(Location root)
        {
            return new Location
            {
                Id = Guid.NewGuid(),
                AssetId = Guid<IAsset>.NewGuid(),
                AssetType = NormevexAFElementType.InstrumentRoot,
                ParentId = root.AssetId,
                Database = root.Database,
                Server = root.Server,
                DBType = root.DBType,
                Name = "InstrumentRoot".Translate()
            };
        }

        /// <summary>
        /// ParentId is a freshly generated id that no record carries, so this location is the top
        /// of the tree. The rack name is stored as the Database, and the type is set to the CMS
        /// file database type.
        /// </summary>
        private static Location CreateRootLocation(string rackName, DateTime startTime, DateTime endTime, string serverName)
        {
            var root = new Location
            {
                Id = Guid.NewGuid(),
                AssetId = Guid<IAsset>.NewGuid(),
                AssetType = NormevexAFElementType.Root,
                ParentId = Guid<IAsset>.NewGuid(),
                Database = rackName,
                Server = serverName,
                DBType = DatabaseType.CMSFILE,
                Name = string.Empty
            };
            // Time arguments are applied here; with startTime not before endTime they are left
            // unset.
            UpdateRootLocation(root, startTime, endTime);
            return root;
        }

        public static string GetAllLocalIPv4()
        {
            var ipAddress = "";
            foreach (var netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in netInterface.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress += ";" + ip.Address;
                    }
                }
            }
            return ipAddress.Trim(new[] { ';' });
        }

        /// <summary>
        /// Writes start, end and dynamic time parameters as UTC ticks into the root's Arguments. It
        /// also sets the user name and bookmark flag, but only when startTime is strictly before
        /// endTime. Otherwise the root is unchanged, and a null root is ignored.
        /// </summary>
        public static void UpdateRootLocation(Location root, DateTime startTime, DateTime endTime)
        {
            if (root.IsNotNull())
            {
                var arguments = string.Empty;
                if (startTime < endTime)
                {
                    arguments = CacheId.ConfigurationParameter_StartTime + startTime.ToUniversalTime().Ticks;
                    arguments = arguments + CacheId.ConfigurationParameter_EndTime + endTime.ToUniversalTime().Ticks;
                    // The dynamic time parameter reuses the end time's ticks.
                    arguments = arguments + CacheId.ConfigurationParameter_DynamicTime + endTime.ToUniversalTime().Ticks;
                }

                if (arguments.IsNotNullOrEmpty())
                {
                    root.Arguments = arguments;
                    root.UserName = @"CrashUser";
                    root.IsBookmarkLocation = true;
                }
            }
        }

        /// <summary>
        /// Creates a Bearing record, its Location and an IsCmsBound relationship, all appended to
        /// currentAssets. They sit under the deepest asset-path location of the first channel. Both
        /// clearances default to 12 in mil units. Nothing is added when either channel is null.
        /// </summary>
        private static void CreateBearing(Location root, IList<Record> rawConfig, IList<Record> currentAssets, Channel c1, Channel c2)
        {
            if (c1.IsNull() || c2.IsNull())
            {
                return;
            }

            // Pick the lowest Machine to bond with.  Currently we base this explicitly on sensor1
            var machineLocation = GetAssetLocations(root, rawConfig, currentAssets, c1);
            if (machineLocation.IsNotNull())
            {
                // The translated "Bearing" text comes first, for example "Bearing A - B" for
                // channels A and B.
                var bearingName = string.Format("{2} {0} - {1}", c1.Name, c2.Name, "Bearing".Translate()).Trim();
                var bearing = new Bearing
                {
                    Id = Guid.NewGuid(),
                    Name = bearingName,
                    DisplayPath = machineLocation.NameAndPath,
                    FirstChannelId = c1.AssetId(),
                    SecondChannelId = c2.AssetId(),
                    HorizontalBearingClearance = 12f,
                    VerticalBearingClearance = 12f,
                    HorizontalBearingClearanceUnitId = Unit.MilId,
                    VerticalBearingClearanceUnitId = Unit.MilId,
                    ParentId = machineLocation.AssetId,
                    MachineOrientation = string.Empty,
                    ShaftReferenceLocation = ShaftReferenceLocation.Bottom
                };

                var bearingLocation = new Location
                {
                    Id = Guid.NewGuid(),
                    AssetId = bearing.AssetId(),
                    Name = bearingName,
                    Database = root.Database,
                    Server = root.Server,
                    Path = machineLocation.NameAndPath,
                    AssetType = NormevexAFElementType.Bearing,
                    ParentId = machineLocation.AssetId,
                    DBType = root.DBType
                };

                currentAssets.Add(bearing);
                currentAssets.Add(bearingLocation);
                currentAssets.Add(new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = bearingLocation.AssetId,
                    ChildSource = bearingLocation.NameAndPath,
                    TypeId = Relationship.IsCmsBound
                });
            }
        }

        /// <summary>
        /// Walks the channel's resolved asset path one segment at a time from root, reusing a
        /// Location in currentAssets with the same parent and name or creating a Node. Returns the
        /// deepest location, or root when the path is empty. Only currentAssets is searched, never
        /// rawConfig. Example: "Plant\Pump*" creates Plant under root, then Pump under Plant plus a
        /// Diagram copy of Pump.
        /// </summary>
        private static Location GetAssetLocations(Location root, IList<Record> rawConfig, IList<Record> currentAssets, Channel channel)
        {
            var valueHoldingAssetParent = root;
            var jobAssetPath = GetAssetList(string.Empty, channel.AssetPath.ResolvePath(rawConfig));
            var jobAssetRunningPath = string.Empty;

            foreach (var assetName in jobAssetPath)
            {
                var assetOrderingPath = jobAssetRunningPath;
                // Lookup and naming use the name without '*', while the Diagram test below checks
                // the raw segment.
                var cleanedAssetName = assetName.Trim(new[] { '*' });
                var existingLocation = currentAssets.OfType<Location>().FirstOrDefault(loc => loc.ParentId == valueHoldingAssetParent.AssetId && loc.Name == cleanedAssetName);
                if (existingLocation.IsNull())
                {
                    var assetType = NormevexAFElementType.Node;
                    // A segment equal, ignoring case, to this literal becomes an
                    // InstrumentRoot-type location instead of a plain Node.
                    if (string.Compare("Normevex Instruments", assetName, true) == 0)
                    {
                        assetType = NormevexAFElementType.InstrumentRoot;
                    }
                    existingLocation = new Location
                    {
                        Id = Guid.NewGuid(),
                        AssetId = Guid<IAsset>.NewGuid(),
                        ParentId = valueHoldingAssetParent.AssetId,
                        Path = assetOrderingPath,
                        Name = cleanedAssetName,
                        Server = root.Server,
                        Database = root.Database,
                        DBType = root.DBType,
                        AssetType = assetType
                    };
                    currentAssets.Add(existingLocation);

                    // If the channel has asset path that ends with *, this is a diagram and we need to
                    // display it, so copy the location I created
                    if (assetName.Contains('*'))
                    {
                        // The Diagram copy keeps the node's AssetId and gets a new record Id and
                        // type. It is also marked as bound through an IsCmsBound relationship.
                        var newLoc = existingLocation.Clone<Location>();
                        newLoc.Id = Guid.NewGuid();
                        newLoc.AssetType = NormevexAFElementType.Diagram;
                        currentAssets.Add(newLoc);
                        currentAssets.Add(new Relationship
                        {
                            Id = Guid.NewGuid(),
                            ChildId = newLoc.AssetId,
                            ChildSource = newLoc.NameAndPath,
                            TypeId = Relationship.IsCmsBound
                        });
                    }
                }
                // The located or created node becomes the parent for the next segment, and its
                // NameAndPath becomes the next child's Path.
                valueHoldingAssetParent = existingLocation;
                jobAssetRunningPath = existingLocation.NameAndPath;
            }
            return valueHoldingAssetParent;
        }

        /// <summary>
        /// Splits the prefix and the path on either slash after trimming the ends, and concatenates
        /// the segments in that order. Empty inner segments are kept. Callers here pass an empty
        /// prefix.
        /// </summary>
        private static IList<string> GetAssetList(string jobPrefix, string assetRoot)
        {
            var paths = new List<string>();
            if (jobPrefix.IsNotNullOrEmpty())
            {
                paths.Append(jobPrefix.Trim(new[] { '\\', '/', ' ' }).Split(new[] { '\\', '/' }));
            }
            if (assetRoot.IsNotNullOrEmpty())
            {
                paths.Append(assetRoot.Trim(new[] { '\\', '/', ' ' }).Split(new[] { '\\', '/' }));
            }
            return paths;
        }

        /// <summary>
        /// Adds the channel's Point location under its deepest asset-path node, then its
        /// measurement locations. For reciprocating channels, a Throw location under that node and
        /// a Cylinder location under the throw are added first, unless currentAssets already has
        /// them.
        /// </summary>
        private static void GetChannelLocations(Location root, IList<Record> rawConfig, IList<Record> currentAssets, Channel channel)
        {
            Location channelParentLoc = GetAssetLocations(root, rawConfig, currentAssets, channel);

            // Path nodes were created by the call above even when the channel is inactive and
            // returns here.
            if (channelParentLoc.IsNull() || !channel.IsActive)
            {
                return;
            }

            if (channel.IsRecipChannel(rawConfig))
            {
                var recipThrow = GetThrowFromChannel(rawConfig, channel);
                if (recipThrow.IsNotNull())
                {
                    var recipThrowLoc = currentAssets.OfType<Location>().FirstOrDefault(loc => loc.AssetId == recipThrow.Id);
                    if (recipThrowLoc.IsNull())
                    {
                        recipThrowLoc = new Location
                        {
                            Id = Guid.NewGuid(),
                            AssetId = recipThrow.AssetId(),
                            Name = recipThrow.Name,
                            Database = root.Database,
                            Server = root.Server,
                            Path = channelParentLoc.NameAndPath,
                            AssetType = NormevexAFElementType.Throw,
                            ParentId = channelParentLoc.AssetId,
                            DBType = root.DBType
                        };
                        currentAssets.Add(recipThrowLoc);
                    }

                    // The cylinder is looked up only when a throw was found, so a cylinder without
                    // a resolvable throw gets no location.
                    var recipCylinder = GetCylinderFromChannel(rawConfig, channel);
                    if (recipCylinder.IsNotNull())
                    {
                        var recipCylinderLoc = currentAssets.OfType<Location>().FirstOrDefault(loc => loc.AssetId == recipCylinder.Id);
                        if (recipCylinderLoc.IsNull())
                        {
                            recipCylinderLoc = new Location
                            {
                                Id = Guid.NewGuid(),
                                AssetId = recipCylinder.AssetId(),
                                Name = recipCylinder.Name,
                                Database = root.Database,
                                Server = root.Server,
                                Path = channelParentLoc.NameAndPath,
                                AssetType = NormevexAFElementType.Cylinder,
                                ParentId = recipThrowLoc.AssetId,
                                DBType = root.DBType
                            };
                            currentAssets.Add(recipCylinderLoc);
                        }
                    }
                }
            }

            var channelLoc = new Location
            {
                Id = Guid.NewGuid(),
                AssetId = channel.AssetId(),
                Name = channel.Name,
                Database = root.Database,
                Server = root.Server,
                Path = channelParentLoc.NameAndPath,
                AssetType = NormevexAFElementType.Point,
                ParentId = channelParentLoc.AssetId,
                DBType = root.DBType
            };

            // The channel location must be in currentAssets before its measurements are added,
            // because they take it as their parent.
            currentAssets.Add(channelLoc);
            GetMeasurementLocations(root, rawConfig, currentAssets, channelLoc);
        }

        /// <summary>
        /// Builds a dot-separated sort key: rack name, train order, machine order, channel order,
        /// module slot and channel number, each number formatted with MediaBase.FileTimeFormat.
        /// Train and machine orders come from the record's Train and MachineCase tags. Any missing
        /// piece stays 0, or empty for the name. Example: rack "R1" with all orders 0 gives "R1."
        /// followed by five formatted zeros.
        /// </summary>
        public static string GetChannelDescription(IList<Record> rawConfig, Guid recId)
        {
            var tagOrderConfig = rawConfig.OfType<TagOrder>().ToList();
            var tagConfig = rawConfig.OfType<Tag>().Where(tag => tag.SourceId == recId).ToList();

            string plantOrTrainToken = string.Empty;
            int plantTrainOrder = 0, machineOrder = 0, channelOrder = 0, rackOrder = 0, systemOrder = 0;

            //get machine and train order based on tags
            if (tagConfig.Any())
            {
                var asset1Tag = tagConfig.FirstOrDefault(t => t.TagType == TagType.Train);
                var asset1OrderId = Guid.Empty;
                if (asset1Tag.IsNotNull())
                {
                    TagOrder asset1Order;
                    //the tag didnt get an order because it was discovered from the dat instead of offline
                    if (asset1Tag.TagOrderId == Guid.Empty)
                    {
                        // Without a TagOrderId, the order is found by tag type and name.
                        asset1Order = tagOrderConfig.FirstOrDefault(to => to.TagType == asset1Tag.TagType && to.TagName == asset1Tag.TagName);
                    }
                    else
                    {
                        asset1Order = tagOrderConfig.FirstOrDefault(to => to.Id == asset1Tag.TagOrderId);
                    }
                    if (asset1Order.IsNotNull())
                    {
                        plantTrainOrder = asset1Order.Order;
                        // The train's TrainId is kept so a machine tag without an order id is
                        // resolved only within this train.
                        asset1OrderId = asset1Order.TrainId;
                    }
                }
                var asset2Tag = tagConfig.FirstOrDefault(t => t.TagType == TagType.MachineCase);
                if (asset2Tag.IsNotNull())
                {
                    TagOrder asset2Order = null;
                    //the tag didnt get an order because it was discovered from the dat instead of offline
                    if (asset2Tag.TagOrderId == Guid.Empty)
                    {
                        //need to check for TrainId as well
                        asset2Order = tagOrderConfig.FirstOrDefault(to => to.TagType == asset2Tag.TagType && to.TagName == asset2Tag.TagName && to.TrainId == asset1OrderId);
                    }
                    else
                    {
                        asset2Order = tagOrderConfig.FirstOrDefault(to => to.Id == asset2Tag.TagOrderId);
                    }
                    if (asset2Order.IsNotNull())
                    {
                        machineOrder = asset2Order.Order;
                    }
                }
            }

            var chan = rawConfig.OfType<Channel>().FirstOrDefault(rec => rec.Id == recId);
            //get channel and module orders
            if (chan.IsNotNull())
            {
                channelOrder = chan.Order;
                // The channel's UI number fills the last field and the module's UI slot the one
                // before it.
                systemOrder = chan.ChannelNumberUI;
                var module = rawConfig.OfType<Module>().FirstOrDefault(rec => rec.Id == chan.ModuleId);
                if (module.IsNotNull())
                {
                    rackOrder = module.SlotNumberUI;
                }
            }
            //look up rack name
            var sysRec = rawConfig.OfType<SystemRecord>().FirstOrDefault(rec => rawConfig.OfType<Module>().FirstOrDefault(modRec => modRec.Id == rec.ModuleId && modRec.SlotNumberUI == 2).IsNotNull());
            if (sysRec.IsNotNull())
            {
                plantOrTrainToken = sysRec.RackName;
            }
            return String.Format("{0}.{1}.{2}.{3}.{4}.{5}", plantOrTrainToken, String.Format(MediaBase.FileTimeFormat,
                plantTrainOrder), String.Format(MediaBase.FileTimeFormat, machineOrder), String.Format(MediaBase.FileTimeFormat, channelOrder),
                String.Format(MediaBase.FileTimeFormat, rackOrder), String.Format(MediaBase.FileTimeFormat, systemOrder));
        }

        /// <summary>
        /// Finds the channel's Machine record, then the stateful machine with the same MachineAsset
        /// and CMSNavigationPath, and returns that machine's MachineId. Guid.Empty is returned when
        /// either step finds nothing.
        /// </summary>
        public static Guid GetMachineId(IList<Record> configRecords, Channel channel)
        {
            var statefulMachines = GetAllStatefulMachines(configRecords);
            Guid gmIdToAssign = Guid.Empty;

            // Apply machine state to the config, since this key was not present in the file
            var origMachine = configRecords.OfType<Setpoint.Core.Domain.Machine>().FirstOrDefault(m => m.Id == channel.MachineId);
            if (origMachine != null)
            {
                var gmMachine = statefulMachines.FirstOrDefault(m => origMachine.MachineAsset == m.MachineAsset && origMachine.CMSNavigationPath == m.CMSNavigationPath);
                if (gmMachine != null)
                {
                    gmIdToAssign = gmMachine.MachineId;
                }
            }
            return gmIdToAssign;
        }

        /// <summary>
        /// Adds one Location per active measurement whose ParentId equals the channel location's
        /// AssetId. A measurement with a Waveform record becomes a Waveform location carrying the
        /// waveform's asset id. Without one, it becomes a Measurement location, but only if it is
        /// not hidden.
        /// </summary>
        private static void GetMeasurementLocations(Location root, IList<Record> rawConfig, IList<Record> currentAssets, Location channelLoc)
        {
            var measurements = rawConfig.OfType<Measurement>().Where(m => m.ParentId == channelLoc.AssetId).ToList();
            var channelPath = channelLoc.NameAndPath;

            foreach (var measurement in measurements)
            {
                if (measurement.IsActive)
                {
                    //check to see if there is an associated waveform
                    var wf = rawConfig.OfType<Waveform>().FirstOrDefault(w => w.MeasurementId == measurement.Id);
                    if (wf.IsNotNull() || !measurement.IsHidden)
                    {
                        currentAssets.Add(new Location
                        {
                            Id = Guid.NewGuid(),
                            AssetId = wf.IsNotNull() ? wf.AssetId() : measurement.AssetId(),
                            Name = measurement.Name,
                            Database = root.Database,
                            Server = root.Server,
                            Path = channelPath,
                            AssetType = wf.IsNotNull() ? NormevexAFElementType.Waveform : NormevexAFElementType.Measurement,
                            ParentId = channelLoc.AssetId,
                            DBType = root.DBType
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Exactly three channel types count as supported virtual channels: simulated data, adapted
        /// data and generic simulated data.
        /// </summary>
        public static bool IsSupportedVirtualChannel(this Channel rec)
        {
            return rec.TypeId == Channel.SimulatedDataChannelType || rec.TypeId == Channel.AdaptedDataChannelType || rec.TypeId == Channel.GenericSimulatedDataChannelType;
        }
    }
}
