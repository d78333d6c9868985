using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Domain;

namespace Normevex.Core.Config
{
    #region MigrateConfig

    /// <summary>
    /// Provides for migration of configurations from earlier Normevex versions via a simple Migrate() method.
    /// </summary>
    public class MigrateConfig
    {
        /// <summary>
        ///     The default delta RPM to be used when migrating old records.
        /// </summary>
        public const float DefaultDeltaRPM = 60f;

        /// <summary>
        ///     The default waveform threshold to be used when migrating old records.
        /// </summary>
        public const float DefaultWaveformThreshold = 3f;

        /// <summary>
        ///     The default waveform collection rate in minutes to be used when migrating old records.
        /// </summary>
        public const float DefaultWaveformCollectionRateMinutes = 20f;

        public static System.Version PasswordStoreSupportedVersion = new System.Version(5, 2 );

        public static System.Version PortableLegacyVersion = new System.Version(7, 4, 113);

        /// <summary>
        /// THIS IS THE KEY METHOD.  It is responsible for "upgrading" the raw Configuration's records given to it.
        /// </summary>
        /// <param name="records">The raw Configuration from the Loader</param>
        public void Migrate (IList<Record> records)
        {
            // Module information is read from the in-memory store up front and is handed only to
            // the 4.2.1280 and 5.1 steps.
            var modules =
                All.AllStores [Stores.InMemory].All (new ModuleInformation ()).ToList ();
            List<Module> configurableModules = (from m in records.OfType<Module> () where
                                                m.IsConfigurableModule select m).ToList ();

            // Given the module with the lowest version, upgrading this document based on the version number of that module.
            if (configurableModules.Count > 0)
            {
                // Every step below is chosen by the oldest configurable module, so a mixed
                // configuration gets each upgrade that any of its modules still lacks.
                Module sam = Minimum (configurableModules);
                // This check for Portable versions must come before any other version checks
                // as we have decided not to allow Portable versions to be migratable
                // from legacy versions. 
                bool portable = configurableModules.Any (m => CheckIsPortable (m, PortableLegacyVersion.Major, PortableLegacyVersion.Minor, PortableLegacyVersion.Build)); 

                if (sam != null)
                {
                    // The steps run in ascending version order, and later steps depend on records
                    // or values added by earlier ones. Example: the 3.1.308 step needs the
                    // SystemRecord that the 1.20 step creates. Keep this order when adding a step.
                    if (Check (sam, 1, 10, 63))
                    {
                        Version1_10_Migrations (records);
                    }
                    if (Check (sam, 1, 20, 53))
                    {
                        Version1_20_Migrations (records);
                    }
                    // The 2.1 step is gated on versions below 2.2.0, not 2.1.
                    if (Check (sam, 2, 2, 0))
                    {
                        Versions_2_1_Migrations (records);
                    }
                    if (Check (sam, 2, 50, 0))
                    {
                        Versions_2_50_Migrations (records);
                    }
                    if (Check (sam, 3, 0, 0))
                    {
                        Versions_3_00_Migrations (records);
                    }
                    if (Check (sam, 3, 1, 308))
                    {
                        Versions_3_1_308_Migrations (records);
                    }
                    if (Check (sam, 3, 70, 0))
                    {
                        Versions_3_70_Migrations (records);
                    }
                    if (Check (sam, 3, 70, 3000))
                    {
                        Versions_3_70_3000_Migrations (records);
                    }
                    if (Check (sam, 3, 70, 4277))
                    {
                        Versions_3_70_4277_Migrations (records);
                    }
                    if (Check (sam, 4, 2, 1280))
                    {
                        Versions_4_2_1280_Migrations (records, modules);
                    }
                    if (Check (sam, 4, 3, 272))
                    {
                        Versions_4_3_272_Migrations (records);
                    }
                    if (Check (sam, 4, 5, 0))
                    {
                        Versions_4_5_0_Migrations (records);
                    }
                    if (Check (sam, 5, 1, 0))
                    {
                        Versions_5_1_0_Migrations (records, modules);
                    }
                    if (Check (sam, 6, 1, 0))
                    {
                        Versions_6_1_0_Migrations (records);
                    }
                    // Portable 7.8 is known to include these changes
                    if (portable || Check (sam, 7, 3, 0))
                    {
                        Versions_7_3_0_Migrations (records);
                    }
                    if (Check (sam, 7, 8, 0))
                    {
                        Versions_7_8_0_Migrations (records);
                    }
                    if (Check (sam, 7, 10, 267))
                    {
                        Versions_7_10_0_Migration (records);
                    }
                    if (Check (sam, 7, 14, 162))
                    {
                        Versions_7_14_0_Migration (records);
                    }
                    // The threshold comes from ChannelPairHelper, so this step moves with that
                    // constant and still runs after the 7.3 PairAB pass.
                    if (Check (sam, ChannelPairHelper.VersionMajorChannelPairingChangedToExplicit, ChannelPairHelper.VersionMinorChannelPairingChangedToExplicit, ChannelPairHelper.VersionBuildChannelPairingChangedToExplicit))
                    {
                        Versions_ChannelPairing_Migration (records);
                    }
                    // Runs last so that the setpoint methods set by every earlier step are what
                    // get folded to UserOff.
                    if (portable)
                    {
                        Versions_LegacyPortable_Migration (records);
                    }
                }
            }
                                    
            // Every record leaves migration with UseActiveRecord off, whatever the steps set,
            // including records added during migration. This also runs when no configurable module
            // exists.
            foreach (Record rec in records)
            {
                rec.UseActiveRecord = false;
            }
        }

        /// <summary>
        /// Adds one SystemRecord, owned by the first SAM module, only when the configuration has
        /// none. With no SAM module nothing is added, and later steps that look for a SystemRecord
        /// then do nothing.
        /// </summary>
        private void Version1_20_Migrations (IList<Record> records)
        {
            // Add SystemRecord
            if (records.Any (r => r is SystemRecord ) == false)
            {
                // If there is no SAM module just bail out (Upgrade Tool?).
                Module sam = records.OfType<Module>().FirstOrDefault (m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID);
                if(sam.IsNotNull())
                {
                    var systemRecord = new SystemRecord
                    {
                        Id = Guid.NewGuid (),
                        ModuleId = sam.Id
                    };
                    records.Add (systemRecord);
                }
            }
        }

        /// <summary>
        /// The lists are snapshots taken before any records are added. A BandPass or Speed added in
        /// this loop is therefore not seen by later checks in the same pass.
        /// </summary>
        private static void Version1_10_Migrations (IList<Record> records)
        {
            var measurements = records.OfType<Measurement> ().ToList ();
            var speeds = records.OfType<Speed> ().ToList ();
            var channels = records.OfType<Channel> ().ToList ();
            var bandPasses = records.OfType<BandPass> ().ToList ();

            foreach (var measurement in measurements)
            {
                // UseActiveRecord is switched on only while the measurement is edited and then
                // switched off again.
                measurement.UseActiveRecord = true;
                var measurementChannel = channels.FirstOrDefault (c => c.Id == measurement.ChannelId);
                bool isAxial = measurementChannel != null && measurementChannel.TypeId == Channel.AxialPositionChannelType;

                BandPass testNull = bandPasses.FirstOrDefault (b => b.MeasurementId == measurement.Id);

                if (isAxial && testNull == null)
                {
                    records.Add (new BandPass
                    {
                        Id = Guid.NewGuid (),
                        MeasurementId = measurement.Id,
                        HighPassCorner = 0,
                        HighPassPoles = 0,
                        EnableHighPass = false,
                        LowPassCorner = .41F,
                        LowPassPoles = 1,
                        EnableLowPass = true
                    });
                }

                // Only an exactly empty name is filled in. A null name is left as it is.
                if (measurement.Name == string.Empty && measurement.Meta != null)
                {
                    measurement.Name = measurement.Meta.DisplayName;
                }

                if (measurement.TypeId == Measurement.SpeedTypeId && speeds.Any (s => s.MeasurementId == measurement.Id) == false)
                {
                    records.Add (new Speed {Id = Guid.NewGuid (), MeasurementId = measurement.Id, LineNumber = 0});
                }

                if (measurement.TypeId == Measurement.GapMeasurementTypeId || measurement.TypeId == Measurement.BiasMeasurementTypeId)
                {
                    // Gap and bias measurements always get a maximum of 24, replacing any stored
                    // value.
                    measurement.Maximum = 24;
                }
                measurement.UseActiveRecord = false;
            }
        }

        /// <summary>
        /// The queries here are lazy and are evaluated against the live list, so the joins see
        /// records as they are when they are enumerated.
        /// </summary>
        private void Versions_2_1_Migrations (IList<Record> records)
        {
            var aouts = records.OfType<AnalogOutput> ();
            var measurements = records.OfType<Measurement> ();
            var channels = records.OfType<Channel> ();
            var modules = records.OfType<Module> ();

            var setaouts = from a in aouts
                           join m in measurements on a.MeasurementId equals m.Id
                           join c in channels on m.ChannelId equals c.Id
                           select new { ModuleId = c.ModuleId, AnalogOutput = a };

            foreach (var aout in setaouts)
            {
                // An analog output takes the module of the channel behind its measurement. Outputs
                // with no matching measurement or channel drop out of the join and are left
                // unchanged.
                aout.AnalogOutput.ModuleId = aout.ModuleId;
            }
               
            // disable any child records that are not types Association, StrongAssociation - Fix for 2.2 bug.
            foreach (var record in records.OfType<Relationship>())
            {
                if (record.RelationshipType != RelationshipTypes.Association &&
                    record.RelationshipType != RelationshipTypes.StrongAssociation)
                {
                    // Any relationship kind other than Association or StrongAssociation is forced
                    // to Association.
                    record.RelationshipType = RelationshipTypes.Association;
                }
            }
    
            foreach (var module in modules)
            {
                    // A module whose Id equals its TypeId gets a fresh Id across all records that
                    // reference it. TypeId is saved first and put back so that it is not rewritten
                    // along with the Id.
                    if (module.Id == module.TypeId)
                    {
                        var moduleTypeId = module.TypeId;
                        Record.ReassignId(records, module.Id, Guid.NewGuid (), true);
                        module.TypeId = moduleTypeId;
                    }
                }
        }

        /// <summary>
        /// Every channel gets DeltaRPM reset to 60 unconditionally. The waveform threshold is set
        /// to 3 only when it is still 0.
        /// </summary>
        private void Versions_3_70_Migrations (IList<Record> records)
        {
            var channels = records.OfType<Channel>().ToList();
            var measurements = records.OfType<Measurement>().ToList();

            foreach (var chann in channels)
            {
                chann.UseActiveRecord = false;
                if (chann.WaveformPercentChangeThreshold == 0f)
                {
                    chann.WaveformPercentChangeThreshold = DefaultWaveformThreshold;
                }
                chann.DeltaRPM = DefaultDeltaRPM;

                var sercMeasurements = measurements.Where(m => m.ParentId == chann.Id).ToList();

                // Only measurements whose ParentId is this channel are passed in.
                chann.UpdateSpeedMaximum (sercMeasurements);
                chann.UseActiveRecord = true;
            }
        }

        private void Versions_3_70_3000_Migrations (IList<Record> records)
        {
            // Only measurements parented to cylinder-pressure channels are retyped. Pressure
            // waveforms on other channels keep their type.
            var channels = records.OfType<Channel> ().Where (c => c.TypeId == Channel.CylinderPressureChannelType).ToList();
            var measurements = records.OfType<Measurement> ().ToList ();
            foreach (var meas in measurements)
            {   
                if (meas.TypeId == Measurement.PressureAsyncWaveformTypeId && channels.Any (c => c.Id == meas.ParentId))
                {
                    meas.TypeId = Measurement.CylinderPressureAsyncWaveformTypeId;
                }
                if (meas.TypeId == Measurement.PressureSyncWaveformTypeId && channels.Any (c => c.Id == meas.ParentId))
                {
                    meas.TypeId = Measurement.CylinderPressureSyncWaveformTypeId;
                }
            }
        }

        private void Versions_3_70_4277_Migrations (IList<Record> records)
        {
            var channels = records.OfType<Channel>().Where(c => c.TypeId == Channel.RodPositionChannelType).ToList();
            var measurements = records.OfType<Measurement>().ToList();
            foreach (var chan in channels)
            {
                // Hysteresis is fixed per measurement type on rod-position channels: 65 for the
                // amplitude types, 480 for gap, and 360 for the phase and angle types.
                foreach (Measurement m in measurements.Where(meas => meas.ParentId == chan.Id && (meas.TypeId == Measurement.RodPosMagnitudeTypeId || meas.TypeId == Measurement.NXVectorAmplitudeRVTypeId || meas.TypeId == Measurement.DirectRVTypeId)).ToList())
                {
                    m.Hysteresis = 65;
                }
                foreach (Measurement m in measurements.Where(meas => meas.ParentId == chan.Id && meas.TypeId == Measurement.GapMeasurementTypeId ).ToList())
                {
                    m.Hysteresis = 480;
                }
                foreach (Measurement m in measurements.Where(meas => meas.ParentId == chan.Id && (meas.TypeId == Measurement.NXPhaseTypeId || meas.TypeId == Measurement.RodPosPhaseTypeId || meas.TypeId == Measurement.CrankAngleTypeId)).ToList())
                {
                    m.Hysteresis = 360;
                }
            }
        }

        private void Versions_3_1_308_Migrations (IList<Record> records)
        {
            List<ModbusRegister> modbusRegs = records.OfType<ModbusRegister> ().ToList ();
            SystemRecord systemRecord = records.OfType<SystemRecord> ().FirstOrDefault ();
            // Needs both registers and a SystemRecord. With several SystemRecords only the first
            // is used.
            if (modbusRegs.Count > 0 && systemRecord.IsNotNull ())
            {
                systemRecord.UseCustomModbusMap = true;
                // We only need to fill in SystemRecordId if it wasn't previously assigned
                if (modbusRegs.Any (mr => mr.SystemRecordId == systemRecord.Id) == false)
                {
                    modbusRegs.Each (mr => mr.SystemRecordId = systemRecord.Id);
                }
            }
        }

        /// <summary>
        /// Fills each DAQ address field only when it is null or empty. The SAM and other modules
        /// get different default IP addresses. Values are written in the same padded form as these
        /// literals.
        /// </summary>
        private void Versions_3_00_Migrations (IList<Record> records)
        {
            foreach (Module mod in records.OfType<Module> ().ToList ())
            {
                // Fill in the DAQ parameters from defaults if none were found
                if (mod.IPAddressDAQ.IsNullOrEmpty ())
                {
                    if (mod.TypeId == ConfigurationRetrieve.SAM_TYPE_ID)
                    {
                        mod.IPAddressDAQ = "192.168.  0.  2";
                    }
                    else
                    {
                        mod.IPAddressDAQ = "192.168.  0.  1";
                    }
                }
                if (mod.SubnetMaskDAQ.IsNullOrEmpty ())
                {
                    mod.SubnetMaskDAQ = "255.255.255.  0";
                }
                if (mod.DefaultGatewayDAQ.IsNullOrEmpty ())
                {
                    mod.DefaultGatewayDAQ = "192.168.  0.  1";
                }
            }
        }

        private void Versions_2_50_Migrations (IList<Record> records)
        {
            var channels = records.OfType<Channel>().ToList();
            var positions = records.OfType<Position>().ToList();
            var measurements = records.OfType<Measurement>().ToList();
            var transducers = records.OfType<Transducer>().ToDictionary (t => t.Id, t => t);

            foreach (Channel channel in channels)
            {
                channel.UseActiveRecord = true;
                // Assumes Meta is set. An unset Meta throws here.
                if (((ChannelType)channel.Meta).UseZeroPosition)
                {
                    var newPosition = new Position
                    {
                        Id = Guid.NewGuid(),
                        ChannelId = channel.Id,
                        NormalThrustDirection = transducers[channel.TransducerId].NormalThrustDirection,
                        RampAngle = 4,
                        InvalidateAboveCrossOver = false,
                        CrossOver = 3
                    };

                    // The Position is built before this check but is added only when the channel
                    // has none.
                    if (positions.Any (p => p.ChannelId == channel.Id) == false)
                    {
                        records.Add (newPosition);
                    }
                }

                if (((ChannelType)channel.Meta).HasPhaseTriggerAssociation)
                {
                    const string SPEEDNAME = "Speed";
                    // The check uses the snapshot taken at the start, so a speed measurement is
                    // added at most once for each channel that lacks one.
                    if (measurements.Any (m => m.ChannelId == channel.Id && m.TypeId == Measurement.SpeedTypeId) == false)
                    {
                        var speed = new Measurement
                        {
                            Name = SPEEDNAME,
                            IsActive = false,
                            IsPrimary = false,
                            Id = Guid.NewGuid(),
                            ChannelId = channel.Id,
                            TypeId = Measurement.SpeedTypeId,
                            Maximum = 10000,
                            Minimum = 0,
                            Index = Measurement.HiddenMeasurement,
                            TripMultiply = 1,
                            UnitId = Unit.RPMId,
                            SubUnit = SubUnits.None
                        };

                        var speedrecord = new Speed
                        {
                            Id = Guid.NewGuid(),
                            MeasurementId = speed.Id
                        };

                        var setpont1 = new SetPoint
                        {
                            Id = Guid.NewGuid(),
                            MeasurementId = speed.Id,
                            Severity = Severity.AlertSeverity,
                            Method = SetpointMethod.AlwaysOff
                        };

                        var setpont2 = new SetPoint
                        {
                            Id = Guid.NewGuid(),
                            MeasurementId = speed.Id,
                            Severity = Severity.DangerSeverity,
                            Method = SetpointMethod.AlwaysOff
                        };

                        // The speed measurement is added together with its Speed record and with
                        // alert and danger setpoints, both AlwaysOff.
                        records.Add(speed);
                        records.Add(speedrecord);
                        records.Add(setpont1);
                        records.Add(setpont2);
                    }
                }
            }

            // The snapshot is taken after the additions above, so the new setpoints are included
            // here too.
            var setpoints = records.OfType<SetPoint>().ToList();
            foreach (var setpoint in setpoints)
            {
                // maintain backwards compatibility with setpoints
                if (setpoint.FirmwareEnable.Not() && setpoint.Method != SetpointMethod.UserOff)
                {
                    // Setpoints whose firmware enable is off, unless they are UserOff, get
                    // MethodId 4.
                    setpoint.MethodId = 4;
                }
            }

            MigrateProcessVariable (transducers, records);
            
        }

        private void MigrateProcessVariable (IDictionary<Guid, Transducer> transducers, IList<Record> records)
        {
            var pvs = records.OfType<ProcessVariable>().ToList();
            foreach (ProcessVariable pv in pvs)
            {
                // Throws when a process variable's transducer is missing from the dictionary.
                Transducer pttr = transducers[pv.TransducerId];

                ProcessVariable tpv = All.AllStores[Stores.Templates].RetrieveBranch(new Transducer {Id = pttr.TemplateId})
                    .OfType<ProcessVariable>().FirstOrDefault();
                // Throws InvalidOperationException when the transducer's template has no process
                // variable, which aborts the whole migration.
                PreconditionExtensions.Throws<InvalidOperationException>(tpv.IsNull(), "Process Variable Missing From Template");
                // The transducer is pointed at the template store before Update, after the
                // conversion has been copied from the template.
                pttr.Store = All.AllStores[Stores.Templates];
                pttr.UseActiveRecord = true;
                pv.UMMInputConversion = tpv.UMMInputConversion;
                pv.Update(pttr);
            }
        }

        private void Versions_4_2_1280_Migrations (IList<Record> records, IList<ModuleInformation> moduleInfos)
        {
            var systemRecords = records.OfType<SystemRecord>().ToList();

            // This migration shows SystemDisconnectedDialog for old configurations
            // which would not have been shown otherwise. They would not have been shown, because in older configurations
            // the IsSDEnabled property was missing (which has been added in 4.2.1280) and would have
            // been false (the default value of bool).
            // here we set the correct state of the missing property from the SystemDisconnectedLicenses
            // from the licenses that we got from the SAM.
            // if there is no license, apparently no license file was present in this configuration.
            if (All.AllStores.IsNotNull())
            {
                foreach (SystemRecord systemRec in systemRecords)
                {

                    // A SystemRecord with no matching module information keeps its current
                    // IsSDEnabled.
                    ModuleInformation info = moduleInfos.FirstOrDefault (mi => systemRec.ModuleId == mi.Id);
                    if (info.IsNotNull ())
                    {
                        systemRec.IsSDEnabled = info.CmsSDLicense;
                    }
                }
            }
        }

        private void Versions_4_3_272_Migrations (IList<Record> records)
        {
            // Without stores there is no template to copy from, so the step does nothing.
            if (All.AllStores.IsNull ())
            {
                return;
            }
            // Translation:
            // select all SAM modules from the configuration. The configuration must have at least one SAM module, since it would have crashed before.
            // then look for a SD system status channel. If it is not found,
            // Create this channel from the template.
            // This migration adds the SD system status channel to the old configurations
            // which would not have been shown otherwise. They would not have been shown, because in older configurations
            // the system status channel were missing.
            // This must be done because we are just about to add a new monitoring point to the channel for the SD, and that channel must therefore be present.
            var samModules = records.OfType<Module>().Where (m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID).ToList();
            foreach (Module module in samModules)
            {
                // How many SD channels do we have for this SAM?
                // should be 0 or 1.
                Channel sdChannel = records.OfType<Channel>().FirstOrDefault (ch => ch.IsNotNull()  && ch.TypeId == Channel.SimulatedDataChannelType && ch.ModuleId == module.Id && ch.Name.Contains(Channel.SystemStatusChannelNameId));

                // If there is no SD system status channel for this SAM, create one from the template. 
                if (sdChannel.IsNull ())
                {
                    // get the SD system status channel from the template
                    // we are getting the channel AND some of its dependent records which we will drop.
                    IEnumerable<Record> templateRecords = All.AllStores [Stores.Templates].RetrieveBranch(new Channel {Id = Channel.TemplateSystemStatusChannelId});

                    if (templateRecords.IsNotNull ())
                    {
                        // get a copy of records while reassigning the ID's
                        IEnumerable<Record> newRecords = Record.ReassignIds (templateRecords, false);

                        // get the newly created channel from the list of new records (drop all the rest)
                        Channel newChan = newRecords.OfType<Channel>().FirstOrDefault (ch => ch.TypeId == Channel.SimulatedDataChannelType && ch.Name.Contains(Channel.SystemStatusChannelNameId));

                        // some paranoia: should not be null, but who knows...
                        if (newChan.IsNotNull ())
                        {
                            // set the ModuleID of the new Channel instance
                            // the new channel must belong to this sam module
                            newChan.ModuleId = module.Id;
                        }

                        // Hook the new record (channel) to the list.
                        records.Append (newRecords);
                    }
                }
            }
        }

        // This is the migration for all 4.5 configs, which removes orphaned waveform measurements and sets the default waveform collection rate.
        private void Versions_4_5_0_Migrations (IList<Record> records)
        {
            CheckForOrphanedWaveformMeasurementsAndSetpoints (records);
            MigrateChannelWaveformCollectionRate (records);
        }

        /// <summary>
        /// A waveform-type measurement with no Waveform record is removed together with its
        /// setpoints. Other measurement types are never touched.
        /// </summary>
        private void CheckForOrphanedWaveformMeasurementsAndSetpoints (IList<Record> records)
        {
            // For the environment of the waveforms, this is a fact of life. It is possible to somehow lose waveforms.
            // The configuration has place-holder records created for every waveform type for every channel.
            // The migration code searches for waveform types that do not have waveform records and just
            // removes them. It is to late to do anything else.
            // We only clean up waveform measurements. We want to be safe and avoid breaking other record types.
            HashSet<Guid> waveformMeasurementTypes = new HashSet<Guid>
            {
                Measurement.DisplacementAsyncWaveformTypeId,
                Measurement.DisplacementSyncWaveformTypeId,
                Measurement.VelocityAsyncWaveformTypeId,
                Measurement.VelocitySyncWaveformTypeId,
                Measurement.AccelAsyncWaveformTypeId,
                Measurement.AccelSyncWaveformTypeId,
                Measurement.VoltsAsyncWaveformTypeId,
                Measurement.VoltsSyncWaveformTypeId,
                Measurement.PositionAsyncWaveformTypeId,
                Measurement.PositionSyncWaveformTypeId,
                Measurement.PressureAsyncWaveformTypeId,
                Measurement.PressureSyncWaveformTypeId,
                Measurement.CylinderPressureAsyncWaveformTypeId,
                Measurement.CylinderPressureSyncWaveformTypeId,
                Measurement.DemodWaveformTypeId
            };

            var measurements = records.OfType<Measurement> ().ToList ();
            var setpoints = records.OfType<SetPoint> ().ToList ();

            List<Record> removeThese = new List<Record> ();

            foreach (var measurement in measurements)
            {
                // This rescans all records for each measurement. The removals are deferred until
                // after the loop so that the list being scanned is not changed during it.
                if (waveformMeasurementTypes.Contains(measurement.TypeId) && records.OfType<Waveform>().FirstOrDefault(wf => wf.MeasurementId == measurement.Id).IsNull ())
                {
                    removeThese.Add (measurement);

                    // Remove the setpoints as well
                    List<SetPoint> spsToCheck = setpoints.Where (s => s.MeasurementId == measurement.Id).ToList ();
                    if (spsToCheck.IsNotNull())
                    {
                        removeThese.AddRange (spsToCheck);
                    }
                }
            }

            removeThese.Each (r => records.Remove (r));
        }

        // Sets the default waveform collection rate for old configurations.
        private void MigrateChannelWaveformCollectionRate (IList<Record> records)
        {
            foreach (var channel in records.OfType<Channel>().ToList())
            {
                // Only an unset rate of 0 gets the 20-minute default.
                if (channel.WaveformCollectionRateMinutes == 0)
                {
                    channel.WaveformCollectionRateMinutes = DefaultWaveformCollectionRateMinutes;
                }
            }
        }

        // This is the migration for all 5.1 configs, which adds the SAM diagnostics channel from the template if it is missing.
        private void Versions_5_1_0_Migrations (IList<Record> records, IList<ModuleInformation> module_infos)
        {
            MigrateSamDiagnosticsChannels (records);
        }

        private void MigrateSamDiagnosticsChannels (IList<Record> records)
        {
            if (All.AllStores.IsNull ())
            {
                return;
            }
            // Translation:
            // select all SAM modules from the configuration. The configuration must have at least one SAM module, since it would have crashed before.
            // then look for a SAM diagnostics channel. If it is not found,
            // Create this channel from the template.
            var samModules = records.OfType<Module>().Where (m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID).ToList ();
            foreach (Module module in samModules)
            {
                // Is there already a diagnostics channel in the configuration?
                Channel sdChannel = records.OfType<Channel>().FirstOrDefault (ch => ch.TypeId == Channel.SimulatedDataChannelType && ch.ModuleId == module.Id && ch.Name.Contains(Channel.DiagnosticsChannelNameId));

                // If there is no diagnostics channel, create one from the template for this SAM. 
                if (sdChannel.IsNull ())
                {
                    // get the diagnostics channel from the template
                    // we are getting the channel AND some of its dependent records which we will drop.
                    IEnumerable<Record> templateRecords = All.AllStores [Stores.Templates].RetrieveBranch(new Channel {Id = Channel.TemplateDiagnosticsChannelId});
                    if (templateRecords.IsNotNull ())
                    {
                        // get a copy of records while reassigning the ID's
                        IEnumerable<Record> newRecords = Record.ReassignIds (templateRecords, false);

                        // get the newly created channel from the list of new records (drop all the rest)
                        Channel newChan = newRecords.OfType<Channel>().FirstOrDefault (ch => ch.TypeId == Channel.SimulatedDataChannelType && ch.Name.Contains(Channel.DiagnosticsChannelNameId));

                        // some paranoia: should not be null, but who knows...
                        if (newChan.IsNotNull ())
                        {
                            // set the ModuleID of the new Channel instance
                            // the new channel must belong to this sam module
                            newChan.ModuleId = module.Id;
                        }

                        // Setpoints copied from the template are forced to AlwaysOff before they
                        // are added.
                        foreach (var setpoint in newRecords.Where(item => item is SetPoint).Cast<SetPoint>())
                        {
                            setpoint.Method = SetpointMethod.AlwaysOff;
                        }

                        // Hook the new record (channel) to the list.
                        records.Append (newRecords);
                    }
                }
            }
        }

        // This is needed for 6.0, since there is a 'prebuilt'  6.0 configuration that must be updated for module 6; however no SAM records were wrong in this configuration
        private void Versions_6_1_0_Migrations (IList<Record> records)
        {
            MigrateSamModuleIdToEmptyRackId (records);
        }

        private void MigrateSamModuleIdToEmptyRackId (IList<Record> records)
        {
            var samModules = records.OfType<Module>().Where (m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID).ToList ();
            if (samModules.IsNotNull ())
            {
                foreach (Module module in samModules)
                {
                    // A SAM module with an empty rack gets its own Id as its RackId.
                    if (module.RackId == Guid.Empty)
                    {
                        module.RackId = module.Id;
                    }
                }
            }
        }

        private void Versions_7_3_0_Migrations (IList<Record> records)
        {
            // This query is lazy and is re-enumerated by GetPairableChannels while the loop runs.
            // Nothing is added to records here.
            var chans = from rec in records where rec is Channel select rec as Channel;
            foreach (var chan in chans)
            {
                var tuple = Channel.GetPairableChannels(chans, chan);
                var chan1 = tuple.Item1;
                var chan2 = tuple.Item2;

                // Pairs are marked only for a channel with a phase trigger that has both partner
                // channels.
                if (chan.PhaseTriggerAssociation != Guid.Empty && chan1.IsNotNull () && chan2.IsNotNull ())
                {
                    bool isRodSensorChanSwitch = Channel.IsSMaxChannelPair(chan1, chan2);

                    // Backwards compatibility
                    if (chan1.PhaseTriggerAssociation == chan2.PhaseTriggerAssociation && (chan1.TypeId == chan2.TypeId || isRodSensorChanSwitch) 
                        && ChannelPairHelper.IsChannelLegacyPairSupported(chan1.TypeId) && ChannelPairHelper.IsChannelLegacyPairSupported(chan2.TypeId) && chan1.IsActive && chan2.IsActive)
                    {
                        chan1.PairAB = true;
                        chan2.PairAB = true;
                    }
                }
            }
        }

        private void Versions_7_8_0_Migrations (IList<Record> records)
        {
            foreach (var chan in records.OfType<Channel>().ToList())
            {
                if (chan.TypeId == Channel.HydroRVChannelType)
                {
                    // On hydro RV channels, amplitude measurements become vector amplitude with
                    // peak-to-peak. Velocity amplitude measurements get peak and RMS instead.
                    foreach (var meas in records.OfType<Measurement>().Where(meas => meas.ChannelId == chan.Id && meas.TypeId == Measurement.NXAmplitudeRVTypeId).ToList())
                    {
                        meas.TypeId = Measurement.NXVectorAmplitudeRVTypeId;
                        meas.SubUnitGroup = UnitGroup.PeakToPeak;
                    }
                }
                else if (chan.TypeId == Channel.HydroVelocityChannelType)
                {
                    foreach (var meas in records.OfType<Measurement>().Where(meas => meas.ChannelId == chan.Id && meas.TypeId == Measurement.NXAmplitudeVelTypeId ).ToList())
                    {
                        meas.TypeId = Measurement.NXVectorAmplitudeVelTypeId;
                        meas.SubUnitGroup = UnitGroup.PeakAndRMS;
                    }
                }
            }
        }

        private void Versions_7_14_0_Migration(IList<Record> records)
        {
            // Migrate the Axial Position with Sync PD to the regular Axial Position
            foreach (var chan in records.OfType<Channel>().ToList().Where(c => c.TypeId == ChannelType.AxialPositionWithSyncType))
            {
                chan.TypeId = ChannelType.AxialPositionType;
                chan.TemplateId = ChannelType.AxialPositionTemplateId;
            }
        }

        // A monitoring input based on a Speed+Direction machine input may have been configured with a Delta RPM value other than the default of 60. The value must be migrated from the Delta RPM setting of the channel the machine input is assigned to.
        private void Versions_7_10_0_Migration (IList<Record> records)
        {
            // Select non-analog machine inputs for speed direction
            foreach (var speedDirInput in records.OfType<MachineInput>().Where(mi => mi.MachineInputType == MachineInputType.RPMDirection).ToList())
            {
                // Get the channel
                Channel machineInputSpeedDirChannel = records.OfType<Channel>().FirstOrDefault(c => c.Id == speedDirInput.ChannelSourceId);

                if (machineInputSpeedDirChannel.IsNotNull ())
                {
                    // transfer the channel's deltaRPM to this input's deltaRPM
                    speedDirInput.DeltaRpm = machineInputSpeedDirChannel.DeltaRPM;
                }
            }
        }

        private void Versions_ChannelPairing_Migration (IList<Record> records)
        {
            foreach (var chan in records.OfType<Channel>().ToList())
            {
                Channel pairedChannel =
                    ChannelPairHelper.GetChannelPairImplicitly(chan, records, true);

                // A relationship is added only when the implicit pair has no explicit one yet.
                // Because of that check, a pair found from both of its channels gets only one
                // relationship.
                if (pairedChannel.IsNotNull() && ChannelPairHelper.GetChannelPairExplicitly(chan, records, true) == null)
                {
                    chan.PairAB = true;
                    pairedChannel.PairAB = true;

                    var pairRel = new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ParentId = chan.Id,
                        ChildId = pairedChannel.Id,
                        TypeId = Relationship.HasPair,
                        RelationshipTypeId = 7,
                    };

                    records.Add(pairRel);
                }
            }
        }

        // migration of legacy portable systems: switch the monitoring inputs back from always on to user controlled active    
        private void Versions_LegacyPortable_Migration(IList<Record> records)
        {
            foreach (var chan in records.OfType<SetPoint>().ToList())
            {
                // Every setpoint method other than AlwaysOff and UserOff becomes UserOff.
                if (chan.Method != SetpointMethod.AlwaysOff && chan.Method != SetpointMethod.UserOff)
                {
                    chan.Method = SetpointMethod.UserOff;
                }
            }
        }

        /// <summary>
        ///     Does the module's software version equal the given version exactly?
        /// </summary>
        /// <param name="version">The version.</param>
        /// <param name="major">The major.</param>
        /// <param name="minor">The minor.</param>
        /// <param name="build">The build.</param>
        /// <returns>True if the versions are equal, false otherwise.</returns>
        public static bool CheckIsPortable(Module version, int major, int minor, int build)
        {
            // Exact match on all three parts only; a higher build of the same major and minor does
            // not count.
            return version.SoftwareMajorRevision == major && version.SoftwareMinorRevision == minor &&
                   version.SoftwareBuildNumber == build;
        }

        /// <summary>
        /// Returns true when the module's version is strictly lower than major.minor.build, so a
        /// module already at the given version skips that step. Example: 4.2.1279 against 4.2.1280
        /// is true, and 4.3.0 against 4.2.1280 is false.
        /// </summary>
        public static bool Check (Module version, int major, int minor, int build)
        {
            if (version.SoftwareMajorRevision < major)
            {
                return true;
            }
            if (version.SoftwareMajorRevision == major && version.SoftwareMinorRevision < minor)
            {
                return true;
            }
            if (version.SoftwareMajorRevision == major && version.SoftwareMinorRevision == minor &&
                version.SoftwareBuildNumber < build)
            {
                return true;
            }
            return false;
        }

        private Module Minimum(IEnumerable<Module> modules)
        {
            // Folds to the lowest (major, minor, build) triple: keeps the earlier module only when
            // it is strictly older than the next, so on a tie the later module wins. Example:
            // 3.1.308, 2.50.0 and 3.1.10 yield 2.50.0. Throws InvalidOperationException on an
            // empty sequence, which the caller prevents by testing the count first.
            return modules.Aggregate((old, next) => Check(old, next.SoftwareMajorRevision, next.SoftwareMinorRevision, next.SoftwareBuildNumber) ? old : next);
        }
    }

    #endregion
}
