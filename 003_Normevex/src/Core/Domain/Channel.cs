using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Repository;
using Setpoint.Core.Domain;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoBuf.ProtoContract]
    [Aggregate]
    public class Channel : Record, ITemplateRoot, IChild2, INavigable, IChild3, ITyped, IAsset, INamed, INameId, IPreserveFields
    {
        #region fields

        /// <summary>
        /// Each string key below serves two roles in the validations: it is passed to Translate or
        /// StringTable.Get to fetch the user-facing message, and it is used as the rule identifier
        /// of the Advisory the check returns, so renaming a value breaks both the lookup and any
        /// code that matches advisories by rule name.
        /// </summary>
        public const string ChannelMeasUnitCrossCheck = "ChannelMeasurementUnitCrossCheck";
        public const string ChannelPowerUsageCrossCheck = "ChannelPowerUsageCrossCheck";
        public const string SlotRangeCheckError = "SlotRangeCheck";
        public const string InvalidModuleTypeForChannelType = "InvalidModuleTypeForChannelType";
        public const string NoPhaseTriggerAssociationError = "NoPhaseTriggerAssociationError";
        public const string NoPhaseTriggerForBoostChannelError = "NoPhaseTriggerForBoostChannelError";
        public const string DuplicateAssetPathNameError = "DuplicateAssetPathNameError";
        public const string DuplicateAssetThrowNameError = "DuplicateAssetThrowNameError";
        public const string InvalidAssetPathNameError = "InvalidAssetPathNameError";
        public const string EmptyAssetPathNameError = "EmptyAssetPathNameError";
        /// <summary>
        /// Maximum length of Name, enforced by the Length attribute on that property.
        /// </summary>
        public const int NameLength = 30;
        public const string InessThresholdCapFirmwareCheckError = "InessThresholdCapFirmwareCheckError";
        public const string HorizXdcrAngleCheckError = "HorizXdcrAngleCheckError";
        public const string HorizXdcrAngleCheck = "HorizXdcrAngleCheck";
        public const string VertXdcrAngleCheckError = "VertXdcrAngleCheckError";
        public const string VertXdcrAngleCheck = "VertXdcrAngleCheck";
        public const string RodPositionChannelAssignmentCheckError = "RodPositionChannelAssignmentCheckError";
        public const string RodPositionChannelAssignmentCheck = "RodPositionChannelAssignmentCheck";
        public const string CylinderPressureChannelAssignmentCheckError = "CylinderPressureChannelAssignmentCheckError";
        public const string CylinderPressureChannelAssignmentCheck = "CylinderPressureChannelAssignmentCheck";
        public const string DuplicateRecipChannelAssignmentCheckError = "DuplicateRecipChannelAssignmentCheckError";
        public const string DuplicateRecipChannelAssignmentCheck = "DuplicateRecipChannelAssignmentCheck";
        public const string AirGapChannelAssignmentCheckError = "AirGapChannelAssignmentCheckError";
        public const string AirGapChannelAssignmentCheck = "AirGapChannelAssignmentCheck";
        public const string MagFluxChannelAssignmentCheckError = "MagFluxChannelAssignmentCheckError";
        public const string ChannelPairTurboModeCheckError = "ChannelPairTurboModeCheckError";
        public const string ChannelPairTurboModeCheck = "ChannelPairTurboModeCheck";
        public const string ChannelPairLowTriggerCheckError = "ChannelPairLowTriggerCheckError";
        public const string ChannelPairLowTriggerCheck = "ChannelPairLowTriggerCheck";
        public const string ChannelPairHighTriggerCheckError = "ChannelPairHighTriggerCheckError";
        public const string ChannelPairHighTriggerCheck = "ChannelPairHighTriggerCheck";
        public const string ChannelPairTriggerSpeedsCheckError = "ChannelPairTriggerSpeedsCheckError";
        public const string ChannelPairTriggerSpeedsCheck = "ChannelPairTriggerSpeedsCheck";
        public const string CMSLicenseForAssetPathCheckError = "CMSLicenseForAssetPathCheckError";
        public const string CMSLicenseForAssetPathCheck = "CMSLicenseForAssetPathCheck";
        public const string ChannelPairAdaptiveInessCheckError = "ChannelPairAdaptiveInessCheckError";
        public const string ChannelPairAdaptiveInessCheck = "ChannelPairAdaptiveInessCheck";
        public const string BearingAssociationCheckError = "BearingAssociationCheckError";
        public const string BearingAssociationCheck = "BearingAssociationCheck";
        public const string MaxXYPairedValidation = "MaxXYPairedValidation";
        public const string MaxXYPairedValidationError = "MaxXYPairedValidationError";
        public const string RvWithSmaxChannelAssignmentCheckError = "RvWithSmaxChannelAssignmentCheckError";
        public const string RvWithSmaxChannelAssignmentCheckValidation = "RvWithSmaxChannelAssignmentCheckValidation";

        public const string MaxXYPairedUnitsValidation = "MaxXYPairedUnitsValidation";
        public const string MaxXYPairedUnitsValidationError = "MaxXYPairedUnitsValidationError";
        public const string MaxXYPairedSubUnitsValidation = "MaxXYPairedSubUnitsValidation";
        public const string MaxXYPairedSubUnitsValidationError = "MaxXYPairedSubUnitsValidationError";
        public const string ChannelPairsHaveSameAssetPathsValidation = "ChannelPairsHaveSameAssetPathsValidation";
        public const string ChannelPairsHaveSameAssetPathsValidationError = "ChannelPairsHaveSameAssetPathsValidationError";
        /// <summary>
        /// nameof yields the constant's own identifier, so each of these values equals its member
        /// name, the same shape as the literal key pairs above.
        /// </summary>
        public const string HydroCollectionGroupCheckError = nameof(HydroCollectionGroupCheckError);
        public const string HydroCollectionGroupCheck = nameof(HydroCollectionGroupCheck);
        public const string RecipCollectionGroupCheckError = nameof(RecipCollectionGroupCheckError);
        public const string RecipCollectionGroupCheck = nameof(RecipCollectionGroupCheck);
        public const string PairedChannelCollectionCheckError = nameof(PairedChannelCollectionCheckError);
        public const string PairedChannelCollectionCheck = nameof(PairedChannelCollectionCheck);
        public const string FabricatedChannelCheck = nameof(FabricatedChannelCheck);
        public const string FabricatedChannelError = nameof(FabricatedChannelError);

        public const string LinearizationDuplicateEntries = "LinearizationDuplicateEntries";
        public const string LinearizationDuplicateEntriesError = "LinearizationDuplicateEntriesError";
        public const string LinearizationConfiguredButNotDefined = "LinearizationConfiguredButNotDefined";
        public const string LinearizationConfiguredButNotDefinedError = "LinearizationConfiguredButNotDefinedError";
        public const string LinearizationValueOutOfRange = "LinearizationValueOutOfRange";
        public const string LinearizationValueOutOfRangeError = "LinearizationValueOutOfRangeError";
        public const string LinearizationSlopeSignsAreNotTheSame = "LinearizationSlopeSignsAreNotTheSame";
        public const string LinearizationSlopeSignsAreNotTheSameError = "LinearizationSlopeSignsAreNotTheSameError";

        public const string LinearizationDifferentialCompositeZeroPosition = "LinearizationDifferentialCompositeZeroPosition";
        public const string LinearizationDifferentialCompositeZeroPositionError = "LinearizationDifferentialCompositeZeroPositionError";
        public const string LinearizationZeroPositionValueMustBeDefined = "LinearizationZeroPositionValueMustBeDefined";
        public const string LinearizationZeroPositionValueMustBeDefinedError = "LinearizationZeroPositionValueMustBeDefinedError";

        public const string RecipAssociatedVibrationChannelMustHavePhaseTriggerAssociation = nameof(RecipAssociatedVibrationChannelMustHavePhaseTriggerAssociation);
        public const string AssociatedRecipRecordDoesNotExist = nameof(AssociatedRecipRecordDoesNotExist);
        public const string MissingRecipThrowAssociationForSegmentAnalysis = nameof(MissingRecipThrowAssociationForSegmentAnalysis);
        public const string CylinderPressureChannelHasImproperlyDisabledMeasurements = nameof(CylinderPressureChannelHasImproperlyDisabledMeasurements);
        public const string DualChannelMustHaveSameActiveStatus = nameof(DualChannelMustHaveSameActiveStatus);
        /// <summary>
        /// Translation keys used by AssociatedRecipName: NoneWord when no throw is associated and
        /// Invalid when the stored id matches no throw.
        /// </summary>
        public const string NoneWord = nameof(NoneWord);
        public const string Invalid = nameof(Invalid);

        /// <summary>
        /// Channel Type ID for Radial Vibration channels.
        /// </summary>
        public static Guid RadialVibrationChannelType = new Guid("098e6c55-57d1-441a-b4df-a5a4bf7e290c");

        /// <summary>
        /// Channel Type ID for Radial Vibration with Smax channels.
        /// </summary>
        public static Guid RVWithSmax = new Guid("78d77b38-be50-4278-a9a0-e096db4fc35b");

        /// <summary>
        /// Channel Type ID for Radial Vibration with Smax channels.
        /// </summary>
        public static Guid HydroRVWithSmax = new Guid("64781052-bc82-4c51-a148-63666da3c6a8");

        /// <summary>
        /// Channel Type ID for Shaft Absolute channels.
        /// </summary>
        public static Guid ShaftAbsoluteRVChannelType = new Guid("c08eb006-1308-499e-9e2d-a846d6ab82f2");

        /// <summary>
        /// Channel Type ID for Shaft Absolute channels.
        /// </summary>
        public static Guid ShaftAbsoluteVelChannelType = new Guid("0db3e331-52ce-4ae2-858c-3631370f88a3");

        /// <summary>
        /// Channel Type ID for Axial Position channels.
        /// </summary>
        public static Guid AxialPositionChannelType = new Guid("7635b193-cd25-4084-8f49-f54708ba68b1");

        /// <summary>
        /// Channel Type ID for Phase Trigger channels.
        /// </summary>
        public static Guid PhaseTriggerChannelType = new Guid("6e6e7ba1-8133-4783-a44f-88dcc2901fb9");

        /// <summary>
        /// Channel Type ID for Reverse Rotation channels.
        /// </summary>
        public static Guid ReverseRotationChannelType = new Guid("630b7309-4484-4b5a-ac1b-afe85e73f89f");
        
        /// <summary>
        /// Channel Type ID for Zero Speed channels.
        /// </summary>
        public static Guid ZeroSpeedChannelType = new Guid("69a762de-655b-45c2-b49c-3c1dca5817eb");

        /// <summary>
        /// Channel Type ID for Rod Position channels.
        /// </summary>
        public static Guid RodPositionChannelType = new Guid("a428862b-bb0b-44d7-b8dc-c9e8217aad11");
        
        /// <summary>
        /// Channel Type ID for Cylinder Pressure channels.
        /// </summary>
        public static Guid CylinderPressureChannelType = new Guid("a69d0d7a-33e3-4d11-885f-5ad7b4d3c050");

        /// <summary>
        /// Channel Type ID for Rod Drop channels.
        /// </summary>
        public static Guid RodDropChannelType = new Guid("5fb53887-ba7e-4c62-9022-30ac425a0556");

        /// <summary>
        /// Channel Type ID for Discrete Input channels.
        /// </summary>
        public static Guid DiscreteInputChannelType = new Guid("e34d5c0a-6be7-44c2-a900-b041eb6a8366");

        /// <summary>
        /// Channel Type ID for Simulated Phase Trigger channels.
        /// </summary>
        public static Guid SimulatedPhaseTriggerChannelType = new Guid("8277b697-ed29-444b-a039-646662cf6d71");

        /// <summary>
        /// Channel Type ID for Temperature channels.
        /// </summary>
        public static Guid TemperatureChannelType = new Guid("1466a2e8-524c-456e-9619-6fa369cf5d91");

        /// <summary>
        /// EmptyAssetPathCheck treats these two simulated data types as virtual channels and
        /// exempts them from the asset path requirement.
        /// </summary>
        public static Guid SimulatedDataChannelType = new Guid("58a784df-f6bc-47ea-b14e-e67259411eec");

        public static Guid GenericSimulatedDataChannelType = new Guid("258f3e47-e653-47d0-a7fc-da73df635aea");

        public static Guid AdaptedDataChannelType = new Guid("44f46f9a-9478-4922-9e80-bdd25717f4fd");

        public static Guid DiagnosticProximityChannelType = new Guid("bfecb2cf-ff69-4653-b61a-7d48286ffc07");
        public static Guid DiagnosticsVelocityChannelType = new Guid("3050a449-afb4-466d-b0c0-895b65a2c959");
        public static Guid DiagnosticsAccelerationChannelType = new Guid("3257607f-d766-4a87-963d-0cd02a53e36c");

        /// <summary>
        /// Channel Type ID for Air Gap channels.
        /// </summary>
        public static Guid AirGapChannelType = new Guid("0fa53ff5-2633-4190-86c2-bd0e46d89fa3");

        /// <summary>
        /// Channel Type ID for Enveloped Acceleration channels.
        /// </summary>
        public static Guid EnvelopedAcceleration = new Guid("aa5afeb9-6c48-4d3b-8684-4978df6c2a9e");

        /// <summary>
        /// Channel Type ID for Tachometer channels.
        /// </summary>
        public static Guid TachometerChannelType = new Guid("c3feff9a-a7b8-4db0-b168-4c764684a9cd");

        /// <summary>
        /// Channel Type ID for Hydro Radial Vibration channels.
        /// </summary>
        public static Guid HydroRVChannelType = new Guid("4d57aae6-399e-456b-95f2-e38866e22e8a");

        /// <summary>
        /// Channel Type ID for Hydro Velocity Channel Type.
        /// </summary>
        public static Guid HydroVelocityChannelType = new Guid("f4fb77f0-6e3f-4b18-9e39-fd5596cc94fe");

        /// <summary>
        /// ChannelTypeSupportsSampleRate720 accepts exactly these three channel types.
        /// </summary>
        public static Guid AccelerationChannelType = new Guid("d9bbb594-997a-48ed-9a76-ddd3eaf88e3b");
        public static Guid VelocityChannelType = new Guid("71861127-e06d-4957-9fc1-eaa87bf8bfed");
        public static Guid RecipImpactChannelType = new Guid("56211aee-ca97-4494-b862-39a0e40e84ee");

        public static Guid AeroAccelChannelType = new Guid("937ece92-be53-4f58-80c1-bd8881043afe");
        public static Guid AeroVelocityChannelType = new Guid("0cfb16b8-7f47-447b-ab5b-4eff5497cd4a");

        /// <summary>
        /// Template ID for the TCDIO System Status channel.
        /// </summary>
        public static Guid TemplateSystemStatusChannelId = new Guid("1bd2e338-bd01-4e5c-b90c-9f0945848d6a");

        /// <summary>
        /// Template ID for the TCDIO Diagnostic channel.
        /// </summary>
        public static Guid TemplateDiagnosticsChannelId = new Guid("8c06933d-c80d-44fa-9c5a-c613afda6fb9");

        /// <summary>
        /// Name id for the TCDIO System Status channel.
        /// </summary>
        public static string SystemStatusChannelNameId = "System Status";

        /// <summary>
        /// Name id for the TCDIO Diagnostic channel.
        /// </summary>
        public static string DiagnosticsChannelNameId = "Diagnostics";

        public static int SystemStatusChannelNumber = 100;

        public static int DiagnosticsChannelNumber = 101;

        public static int OverallStatesMeasurementChannelNumber = 102;

        public static Guid RecipCrankcaseVelocityTemplateId = new Guid("b2bb90d8-c5f1-44d6-8a96-1200fd8e7439");

        public static Guid RecipAccelTemplateId = new Guid("438e8f36-db08-4f7e-bca3-d5947d206c8d");

        public static Guid RecipRodPosTemplateId = new Guid("8f9f798d-4f56-4399-be44-bdc920686ee6");

        /// <summary>
        /// InvalidAssetPathName rejects a resolved asset path containing any of these characters;
        /// path separators in the configured path itself are stripped before the test, so '/' and
        /// '\\' can only trip it when they come from resolved tokens or the name.
        /// </summary>
        public static readonly char[] InvalidAssetPathCharacterList = { '*', '%', '`', '\'', '"', ';', '[', ']', '{', '}', '\\', '?', '|', '/' };

        public static int MaximumNumberUILinearizationSegments = 19;

        public static int MinimumNumberUILinearizationSegments = 0;

        /// <summary>
        /// Pairs of (measurement type id, channel type id). UpdateMeasurementActivity keeps a
        /// non-primary measurement inactive when the channel has no trigger association and the
        /// measurement's type and its parent channel's type match an entry; the single entry pairs
        /// one measurement type with RodDropChannelType.
        /// </summary>
        public static List<Tuple<Guid, Guid>> MeasurementsRequiringPhaseTriggerAssociation = new List<Tuple<Guid, Guid>>()
        {
            new Tuple<Guid, Guid>(new Guid("6348a906-72b0-47c1-bf25-1eed5c827b36"), RodDropChannelType)
        };

        /// <summary>
        /// Version(6, 50) has Major 6 and Minor 50. InessThresholdCapFirmwareCheck flags firmware
        /// whose major revision is below 6, or equal to 6 with minor below 50: 6.49 is flagged,
        /// 6.50 and 7.0 are not.
        /// </summary>
        private static readonly Version MinimumFirmwareForInessThresholdCheck = new Version(6, 50);

        public static RecipThrow UISelectedRecipThrow = null;

        /// <summary>
        /// Two type ids count as a pair when identical or when they form an SMax pair. Example:
        /// RadialVibrationChannelType with RVWithSmax returns true, RadialVibrationChannelType with
        /// HydroRVWithSmax returns false.
        /// </summary>
        public static bool IsChannelPairTyped(Guid typeId1, Guid typeId2)
        {
            if (typeId1 == typeId2 || IsSMaxChannelPairType(typeId1, typeId2))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queries for this record run through a RecordQuery bound to this instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Channel>(this);
        }

        /// <summary>
        /// Collects the records that depend on this channel in stages: the store branch of this
        /// channel, the branch of its dual channel, the configured pair partner, the other channels
        /// of the recip cylinder it belongs to (cylinder pressure and rod position types only), and
        /// the sibling channels sharing its hydro asset (air gap and magnetic flux types only).
        /// </summary>
        public override IList<Record> GetDependencies()
        {
            List<Record> dependencies = Store.RetrieveBranch(this).ToList();

            if (DualChannel != null)
            {
                dependencies.Append<Record>(Store.RetrieveBranch(DualChannel));
            }

            var repRecords = Store.All<Channel>().ToList().ConvertAll(ch => (Record)ch);
            repRecords.Append(Store.All<Relationship>().ToList().ConvertAll(r => (Record)r));

            // The pair lookup needs both channels and relationships in one list because
            // ChannelPairHelper resolves the partner from the relationship records among the
            // channels.
            Channel pairedChannel = ChannelPairHelper.GetConfiguredChannelPair(this, repRecords);
            if (pairedChannel.IsNotNull())
            {
                dependencies.Append<Record>(pairedChannel);
            }

            List<RecipCylinder> existingCylinders = Store.All<RecipCylinder>().ToList();

            if (TypeId == CylinderPressureChannelType || TypeId == RodPositionChannelType)
            {
                // A cylinder matches when this channel fills one of its four channel slots, or
                // when the cylinder's id or parent id equals this channel's AssociatedRecipId.
                RecipCylinder assocCylinder = existingCylinders.FirstOrDefault(cyl => cyl.CrankChannelId == Id ||
                                                                                      cyl.HeadChannelId == Id ||
                                                                                      cyl.VerticalChannelId == Id ||
                                                                                      cyl.HorizontalChannelId == Id ||
                                                                                      cyl.Id == AssociatedRecipId ||
                                                                                      cyl.ParentId == AssociatedRecipId);
                if (assocCylinder.IsNotNull())
                {
                    // Gathers channels in the matched cylinder's slots other than this one, plus
                    // any channel whose recip association points at the cylinder or at its parent.
                    IEnumerable<Channel> cylinderChannels = Store.All<Channel>().Where(ch => (ch.Id != Id &&
                                                                                              (ch.Id == assocCylinder.HeadChannelId ||
                                                                                               ch.Id == assocCylinder.CrankChannelId ||
                                                                                               ch.Id == assocCylinder.HorizontalChannelId ||
                                                                                               ch.Id == assocCylinder.VerticalChannelId)) ||
                                                                                             ch.AssociatedRecipId == assocCylinder.Id ||
                                                                                             ch.AssociatedRecipId == assocCylinder.ParentId);
                    dependencies.Append<Record>(cylinderChannels);
                }
            }

            if (TypeId == AirGapChannelType || TypeId == ChannelType.MagneticFluxType)
            {
                // Hydro membership is stored on a separate HydroChannel record keyed by ChannelId;
                // the asset grouping is the shared HydroAssetId.
                HydroChannel myHydroChannel = Store.All<HydroChannel>().FirstOrDefault(hc => hc.ChannelId == Id);
                if (myHydroChannel.IsNotNull())
                {
                    List<HydroChannel> assocHydroChannels = Store.All<HydroChannel>()
                                                                 .Where(hc => hc.ChannelId != Id && hc.HydroAssetId == myHydroChannel.HydroAssetId)
                                                                 .ToList();
                    if (assocHydroChannels.Any())
                    {
                        List<Channel> hydroChannels = Store.All<Channel>()
                                                           .Where(c => assocHydroChannels.Any(hc => hc.ChannelId == c.Id))
                                                           .ToList();
                        dependencies.Append<Record>(hydroChannels);
                    }
                }
            }

            return dependencies;
        }

        /// <summary>
        /// Builds the set of records that make up this channel: the channel as stored in the
        /// repository (not this in-memory instance), its transducer branch, linearization segments
        /// ordered by XValue, measurements with their own branches, and tags, phase triggers, recip
        /// throw, position, contact, hydro channel and HasA or Association relationships owned by
        /// this channel.
        /// </summary>
        public override IList<Record> GetBranch(IRepository repository)
        {
            // Single is keyed by this instance's Id, so the branch reflects the repository copy;
            // edits not yet stored on this object are not part of it.
            Channel channel = repository.Single<Channel>(Id);
            List<Record> branch = new List<Record>() { channel };
            branch.AddRange(new Transducer() { Id = channel.TransducerId }.GetBranch(repository));

            List<LinearizationSegment> linearizationSegments = repository.All<LinearizationSegment>()
                                                                         .Where(srv => srv.ChannelId == Id)
                                                                         .OrderBy(srv => srv.XValue)
                                                                         .ToList();
            if (linearizationSegments.IsNotNull() && linearizationSegments.Count > 0)
            {
                branch.AddRange(linearizationSegments);
            }

            List<Measurement> channelMeasurements = repository.All<Measurement>().Where(m => m.ChannelId == Id).ToList();
            if (channelMeasurements.IsNotNull() && channelMeasurements.Count > 0)
            {
                branch.AddRange(channelMeasurements);
                // Measurement branches are fetched in one call for all ids instead of one query
                // per measurement.
                List<Guid> measurementIds = channelMeasurements.Select(m => m.Id).ToList();
                branch.AddRange(Measurement.GetMeasurementBranches(repository, measurementIds));
            }

            branch.Append<Record>(repository.All<Tag>().Where(t => t.SourceId == Id).ToList());
            branch.Append<Record>(repository.All<PhaseTrigger>().Where(pt => pt.ChannelId == Id));
            // Only the first recip throw parented on this channel, the first position and the
            // first contact are taken; FirstOrDefault yields null when none exists.
            branch.Append<Record>(repository.All<RecipThrow>().FirstOrDefault(rt => rt.ParentId == Id));
            branch.Append<Record>(repository.All<Position>().FirstOrDefault(rt => rt.ChannelId == Id));
            branch.Append<Record>(repository.All<Contact>().FirstOrDefault(ct => ct.ChannelId == Id));

            // The hydro channel is matched by ParentId here, whereas the validations and
            // SensorUpperTriggerLevel match HydroChannel by ChannelId.
            HydroChannel hydroChannel = repository.All<HydroChannel>().FirstOrDefault(hc => hc.ParentId == Id);
            if (hydroChannel.IsNotNull())
            {
                branch.Append<Record>(hydroChannel);
            }

            branch.AddRange(repository.All<Relationship>()
                                      .Where(r => Id == r.ParentId)
                                      .Where(r => r.RelationshipTypeId == (ushort)RelationshipTypes.HasA ||
                                                  r.RelationshipTypeId == (ushort)RelationshipTypes.Association));

            return branch;
        }

        /// <summary>
        /// Display name of the channel. It is also the last component of every resolved asset path
        /// (ResolveChannelPathComponents and InvalidAssetPathName append it) and the value returned
        /// by ToString, so renaming a channel changes duplicate-path results and the names shown in
        /// MaxXY error messages.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(1)]
        [Length(Channel.NameLength)]
        [IllegalCharacters("` * ' \" ; [ ] { } \\ ? | /", nameof(Name))]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, nameof(Name)); }
        }
        
        private string name = "";

        /// <summary>
        /// Id of the Transducer resolved by the Transducer property. Guid.Empty means no
        /// transducer, which is also the id of the placeholder in AvailableTransducers, and while
        /// it is empty UseLinearization accepts any value.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(3)]
        public Guid TransducerId
        {
            get { return transducerId; }
            set { Set(ref transducerId, value, nameof(TransducerId)); }
        }
        
        private Guid transducerId = Guid.Empty;

        /// <summary>
        /// Gets / sets the zero-based schema channel number.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(5)]
        [Range(AddOne = true)]
        [Minimum("Meta.MinimumChannelPosition"), Maximum("Meta.MaximumChannelPosition")]
        public int Number 
        {
            // Stored zero-based; ChannelNumberUI adds one. The parity of the UI number decides
            // pairing: Number 2 gives UI 3, an A channel, paired with Number 3 (UI 4) on the same
            // module.
            get { return number; }
            set { Set(ref number, value, nameof(Number)); }
        }

        private int number;

        /// <summary>
        /// Gets / sets the one-based UI channel number.
        /// </summary>
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public int ChannelNumberUI
        {
            get { return number + 1; }
            // Writes through Number so validation attributes and change notification on Number
            // apply to UI edits too.
            set { Number = value - 1; }
        }


        #region Measurement Properties

        /// <summary>
        /// Kept as an enum for binding but excluded from SubSonic and protobuf; AlertLatchingId
        /// carries the integer form as protobuf member 6. Setting it also notifies
        /// AlertLatchingName so a bound translated label refreshes.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public Latching AlertLatching
        {
            get { return alertLatching; }
            set
            {
                Set(ref alertLatching, value, nameof(AlertLatching));
                Notify(nameof(AlertLatchingName));
            }
        }

        private Latching alertLatching;

        [IgnoreDataMember]
        [ProtoBuf.ProtoMember(6)]
        public int AlertLatchingId
        {
            // Integer view of AlertLatching used for protobuf; setting it runs the enum setter and
            // its notifications.
            get { return (int)AlertLatching; }
            set { AlertLatching = (Latching)value; }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public string AlertLatchingName
        {
            // Translated display text of the enum value; the setter parses text back with ToEnum.
            get { return AlertLatching.Name().Translate(); }
            set { AlertLatching = value.ToEnum<Latching>(); }
        }

        /// <summary>
        /// Same pattern as AlertLatching: enum for binding, DangerLatchingId for protobuf member 7,
        /// and a notification on the translated name.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public Latching DangerLatching
        {
            get { return dangerLatching; }
            set
            {
                Set(ref dangerLatching, value, nameof(DangerLatching));
                Notify(nameof(DangerLatchingName));
            }
        }

        private Latching dangerLatching;

        [IgnoreDataMember]
        [ProtoBuf.ProtoMember(7)]
        public int DangerLatchingId
        {
            get { return (int)DangerLatching; }
            set { DangerLatching = (Latching)value; }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public string DangerLatchingName
        {
            get { return DangerLatching.Name().Translate(); }
            set { DangerLatching = value.ToEnum<Latching>(); }
        }

        /// <summary>
        /// Fault mode enum; FaultModeId carries it as protobuf member 8. SetInitialActivity forces
        /// TimedFaultDefeatAndFaultNonLatching under the PDC profile.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public FaultModes FaultMode
        {
            get { return faultMode; }
            set { Set(ref faultMode, value, nameof(FaultMode)); }
        }

        private FaultModes faultMode;

        [IgnoreDataMember]
        [ProtoBuf.ProtoMember(8)]
        public int FaultModeId
        {
            get { return (int)FaultMode; }
            set { FaultMode = (FaultModes)value; }
        }

        #endregion


        /// <summary>
        /// Gets / sets the channel's parent module.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(9)]
        public Guid ModuleId
        {
            // Parent module id; ParentId is an alias for it, Parent resolves the Module from it,
            // and PreserveFields reassigns it when a template is applied.
            get { return moduleId; }
            set { Set(ref moduleId, value, nameof(ModuleId)); }
        }
        
        private Guid moduleId = Guid.Empty;

        /// <summary>
        /// Gets / sets the channel type ID.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(10)]
        [RequiredRevision("Parent")]
        public Guid TypeId
        {
            // Compared against the static channel type ids throughout this class; most validations
            // do nothing unless the type matches, so changing the type changes which rules apply.
            get { return typeId; }
            set { Set(ref typeId, value, nameof(TypeId)); }
        }
        
        private Guid typeId = Guid.Empty;
        
        /// <summary>
        /// Gets / sets the display ordering index.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(11)]
        public int Order
        {
            get { return order; }
            set { Set(ref order, value, nameof(Order)); }
        }

        private int order;

        /// <summary>
        /// Gets / sets the measurement (template) ID.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(12)]
        public Guid TemplateId
        {
            // CanUseLinearization is decided solely from this id.
            get { return templateId; }
            set { Set(ref templateId, value, nameof(TemplateId)); }
        }
        
        private Guid templateId = Guid.Empty;
        /// <summary>
        /// GetDefaultTemplateQuery uses DefaultTemplateId; the axial position and differential
        /// expansion template ids are the ones CanUseLinearization accepts.
        /// </summary>
        public static readonly Guid DefaultTemplateId = new Guid("a75d376a-5e2a-4888-a249-a4adf876a8e0");
        public static readonly Guid RVWithSmaxTemplateId = new Guid("08f5b2a3-967a-4165-a00e-f02867bcbd7c");
        public static readonly Guid AxialPositionTemplateId = new Guid("0cdffefe-0d7b-48f1-9876-32b4f87f8765");
        public static readonly Guid DiffExpSingleProbeTemplateId = new Guid("c8851a69-e5c8-4ca1-8efc-d050a7504368");
        public static readonly Guid DiffExpCompInputSmaxTemplateId = new Guid("569feaf9-8166-4fc2-8e72-6978993b290b");
        
        /// <summary>
        /// Gets / sets the channel IsActive flag that is directly bound to the active checkbox on the channel.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(13)]
        public bool IsActive
        {
            // Active flag of the channel; a real change propagates to the measurements so their
            // activity stays consistent with it.
            get { return isActive; }
            set
            {
                // Computed before Set because Set overwrites isActive; without it the comparison
                // would always see the new value.
                bool activeStatusChanged = !isActive.Equals(value);

                Set(ref isActive, value, nameof(IsActive));

                if (activeStatusChanged)
                {
                    // make sure all underlying measurements declare the same active status
                    UpdateMeasurementActivity(value, phaseTriggerAssociation);
                }
            }
        }

        private bool isActive;

        /// <summary>
        /// The defeat delay in milliseconds.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(14)]
        public float DefeatDelay
        {
            get { return defeatDelay; }
            set { Set(ref defeatDelay, value, nameof(DefeatDelay)); }
        }

        private float defeatDelay;

        /// <summary>
        /// Gets / sets the reference channel ID.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(15)]
        public Guid PhaseTriggerAssociation
        {
            // Id of the phase trigger channel this channel takes its speed reference from;
            // Guid.Empty means none. PhaseTriggerAssociationExists validates the target.
            get { return phaseTriggerAssociation; }
            set
            {
                // Only a real change (Set returning true) triggers the cascade, so reassigning the
                // same id costs no store access.
                if (Set(ref phaseTriggerAssociation, value, nameof(PhaseTriggerAssociation)))
                {
                    // force activity with this new trigger
                    UpdateMeasurementActivity(isActive, value);

                    // at this point we need to make sure the measurement phases are turned off
                    // if this channel is an unreferenced cylinder pressure channel and we are active and storing
                    if (UseActiveRecord && TypeId == CylinderPressureChannelType && IsActive)
                    {
                        // The cylinder step runs after the general activity update, so the
                        // cylinder's own adjustment of the pressure measurements comes last and is
                        // not overwritten by it.
                        RecipCylinder assocCylinder = Store.All<RecipCylinder>().FirstOrDefault(cyl => cyl.CrankChannelId == Id ||
                                                                                                       cyl.HeadChannelId == Id);
                        assocCylinder?.UpdateCylPressMeasurementActivity(this);
                    }

                    Change(nameof(PhaseTriggerAssociation));
                }
            }
        }
        
        private Guid phaseTriggerAssociation = Guid.Empty;


        /// <summary>
        /// Gets / sets the waveform collection rate in seconds.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(19)]
        [UnitAssociation("fa9665fa-f4b5-4b56-a231-6f613eda1598", IsConfigReadOnly = true)]
        public int WaveformCollectionRateSeconds
        {
            // Persisted collection rate in whole seconds; WaveformCollectionRateMinutes is a
            // rounded view of the same value.
            get { return waveformCollectionRateInSeconds; }
            set { Set(ref waveformCollectionRateInSeconds, value, nameof(WaveformCollectionRateSeconds)); }
        }

        private int waveformCollectionRateInSeconds;

        /// <summary>
        /// Gets / sets the percent change threshold to collect waveforms.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(20)]
        [Range(0.1f, 1000f)]
        [UnitAssociation("02647532-532a-485b-b150-1617329eac1c", IsConfigReadOnly = true)]
        public float WaveformPercentChangeThreshold
        {
            get { return waveformPercentChangeThreshold; }
            set
            {
                // Threshold and DeltaRPM together define the hidden speed measurement's maximum,
                // so either one changing recomputes it.
                if (Set(ref waveformPercentChangeThreshold, value, nameof(WaveformPercentChangeThreshold)))
                {
                    UpdateSpeedMaximum();
                }
            }
        }

        private float waveformPercentChangeThreshold;

        /// <summary>
        /// Gets / sets the range of RPM to check for variance on speed based collections.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(22)]
        [Range(10f, 10000f)]
        public float DeltaRPM
        {
            get { return deltaRPM; }
            set
            {
                if (Set(ref deltaRPM, value, nameof(DeltaRPM)))
                {
                    UpdateSpeedMaximum();
                }
            }
        }

        private float deltaRPM;

        /// <summary>
        /// Takes the first hidden measurement as the speed measurement and sets its Maximum to
        /// DeltaRPM divided by the threshold as a fraction. Example: DeltaRPM 100 and threshold 5
        /// give 100 / 0.05 = 2000. A null list or no hidden measurement leaves everything
        /// unchanged; the update is stored only in active-record mode.
        /// </summary>
        public void UpdateSpeedMaximum(IEnumerable<Measurement> measurements)
        {
            var speedMeas = measurements?.FirstOrDefault(m => m.IsHidden);

            if (speedMeas != null)
            {
                // Float division, so a zero threshold yields infinity rather than an exception;
                // the Range attribute on the threshold sets a lower bound of 0.1.
                speedMeas.Maximum = DeltaRPM / (WaveformPercentChangeThreshold / 100.0f);

                if (UseActiveRecord)
                {
                    Store.BeginTransaction(s => s.Update(speedMeas));
                }
            }
        }

        /// <summary>
        /// Reads measurements from the store through MeasurementsConfig, so it does nothing outside
        /// active-record mode.
        /// </summary>
        private void UpdateSpeedMaximum()
        {
            if (UseActiveRecord)
            {
                UpdateSpeedMaximum(MeasurementsConfig);
            }
        }

        /// <summary>
        /// Gets / sets the waveform collection rate in minutes.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        [Range(0.25f, 10000f)]
        public float WaveformCollectionRateMinutes
        {
            // Seconds to minutes rounded to two decimals: 90 s reads as 1.5; setting 0.33 stores
            // round(19.8) = 20 s, which reads back as 0.33. The 0.25 minimum corresponds to 15 s.
            get { return (float)Math.Round(waveformCollectionRateInSeconds / 60.0, 2); }
            set { WaveformCollectionRateSeconds = (int)Math.Round(value * 60.0f); }
        }


        /// <summary>
        /// Gets or sets the asset path for the System Manager Application.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(21)]
        [Length(500)]
        public string AssetPath
        {
            get { return assetPath; }
            set { Set(ref assetPath, value, nameof(AssetPath)); }
        }

        private string assetPath = string.Empty;

        /// <summary>
        /// Gets / sets the ratio.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(16)]
        [DefaultValue(1.0f)]
        public float Ratio
        {
            get { return ratio; }
            set { Set(ref ratio, value, nameof(Ratio)); }
        }

        private float ratio = 1.0f;


        /// <summary>
        /// Gets / sets whether or not this channel's speed is in turbo mode.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(23)]
        [MinimumFeatureRevision(3, 71, true)]
        public bool IsTurbo
        {
            // Turbo flag. A turbo channel that is not itself a phase trigger must have a trigger
            // association, and paired channels must agree on it and, when both are turbo, on their
            // trigger speeds.
            get { return isTurbo; }
            set { Set(ref isTurbo, value, nameof(IsTurbo)); }
        }

        private bool isTurbo;

        /// <summary>
        /// Gets whether or not this channel can be in turbo mode.
        /// </summary>
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public bool IsTurboCapable
        {
            // True only in active-record mode and only when the channel type metadata has a phase
            // trigger association or the channel is a phase trigger; otherwise false. The empty
            // setter lets bindings write without effect.
            get
            {
                bool result = false;

                if (UseActiveRecord)
                {
                    if (Meta.IsNotNull())
                    {
                        result = ((ChannelType)Meta).HasPhaseTriggerAssociation;
                    }

                    result |= TypeId == PhaseTriggerChannelType;
                }

                return result;
            }
            set { }
        }

        /// <summary>
        /// Gets / sets the low speed trigger value.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(24)]
        public float LowTriggerSpeed
        {
            // When turbo is on, CheckChannelPairTriggerSpeeds requires HighTriggerSpeed to be at
            // least this value; SetInitialActivity zeroes both under the PDC profile.
            get { return lowTriggerSpeed; }
            set { Set(ref lowTriggerSpeed, value, nameof(LowTriggerSpeed)); }
        }

        private float lowTriggerSpeed;

        /// <summary>
        /// Gets / sets the high speed trigger value.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(25)]
        public float HighTriggerSpeed
        {
            get { return highTriggerSpeed; }
            set { Set(ref highTriggerSpeed, value, nameof(HighTriggerSpeed)); }
        }

        private float highTriggerSpeed;

        /// <summary>
        /// Gets / sets the iness collection window in seconds.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(26)]
        public float InessCollectionWindowSeconds
        {
            get { return inessCollectionWindowSeconds; }
            set { Set(ref inessCollectionWindowSeconds, value, nameof(InessCollectionWindowSeconds)); }
        }

        private float inessCollectionWindowSeconds;

        /// <summary>
        /// Gets / sets whether or not adaptive iness is enabled.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(27)]
        public bool EnableAdaptiveIness
        {
            // Adaptive iness must match across a configured pair, and
            // InessThresholdCapFirmwareCheck only runs while it is enabled.
            get { return enableAdaptiveIness; }
            set { Set(ref enableAdaptiveIness, value, nameof(EnableAdaptiveIness)); }
        }

        private bool enableAdaptiveIness;

        /// <summary>
        /// Gets / sets whether or not this channel is virtual (ex: Avg Axial Position)
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(28)]
        public bool IsVirtual
        {
            get { return isVirtual; }
            set { Set(ref isVirtual, value, nameof(IsVirtual)); }
        }

        private bool isVirtual;

        /// <summary>
        /// Gets / sets whether or not this channel is in a group with others
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(29)]
        public bool Grouping
        {
            // Set to true by the AssociatedRecipId setter when a recip throw is associated, and by
            // SetInitialActivity under the PDC profile.
            get { return grouping; }
            set { Set(ref grouping, value, nameof(Grouping)); }
        }

        private bool grouping;

        /// <summary>
        /// Gets / sets whether or not this channel is in a pair with its Even/Odd partner
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(100)]
        public bool PairAB
        {
            // When both channels of an A/B pair have this set, BeforeSend creates a HasPair
            // relationship from A to B; clearing either flag makes BeforeSend delete it. The MaxXY
            // and same-asset-path checks also depend on it.
            get { return pairAB; }
            set { Set(ref pairAB, value, nameof(PairAB)); }
        }

        private bool pairAB;

        /// <summary>
        /// Gets / sets the channel's unique machine ID.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(31)]
        public Guid MachineId
        {
            get { return machineId; }
            set { Set(ref machineId, value, nameof(MachineId)); }
        }

        private Guid machineId;

        /// <summary>
        /// Real and simulated phase trigger types both count.
        /// </summary>
        public bool IsPhaseTrigger()
        {
            return TypeId == PhaseTriggerChannelType || TypeId == SimulatedPhaseTriggerChannelType;
        }

        [DataMember]
        [ProtoBuf.ProtoMember(101)]
        public string DeviceType
        {
            get { return deviceType; }
            set { Set(ref deviceType, value, nameof(DeviceType)); }
        }

        private string deviceType = "Vc8k";

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public bool IsLocalPhaseTrigger
        {
            // Decides whether a trigger channel is local; PhaseTriggerAssociationExists rejects
            // local triggers as association targets. Outside active-record mode the answer is true
            // and a simulated trigger is never local. Otherwise it is local when Number is 0 to 2,
            // when it sits on the hardware trigger line and is a reverse rotation, zero speed or
            // tachometer type, or when its module's SlotNumber is below 3, or above 8 with Number
            // 3. Example: Number 3 in slot 5 as a tachometer is local, as a phase trigger it is
            // not.
            get
            {
                bool result = false;

                if (!UseActiveRecord)
                {
                    result = true;
                }
                else
                {
                    if (TypeId != SimulatedPhaseTriggerChannelType)
                    {
                        // channels 0 through 2 are always local
                        if (Number >= 0 && Number <= 2)
                        {
                            result = true;
                        }

                        // if there is a local plug on the master SAM then consider it local
                        if (IsOnHardwarePhaseTriggerLine())
                        {
                            if (TypeId == ReverseRotationChannelType ||
                                TypeId == ZeroSpeedChannelType ||
                                TypeId == TachometerChannelType)
                            {
                                result = true;
                            }
                        }

                        // SlotNumber is the stored value; SlotRangeCheck adds one to it for
                        // display.
                        if (Parent != null && (Parent.SlotNumber < 3 || ((Parent.SlotNumber > 8) && Number == 3)))
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }

                return result;
            }
            set { }
        }

        public bool IsOnHardwarePhaseTriggerLine()
        {
            // Number 3 on a module in slots 3 to 8 sits on the hardware trigger line. Without a
            // parent, the channel is not on the line.
            return ((Number == 3) && Parent != null && (Parent.SlotNumber >= 3) && (Parent.SlotNumber <= 8));
        }

        public string NameId
        {
            // The getter resets the backing field to "Channel" on every read, so a value given to
            // the setter is replaced the next time the getter runs.
            get
            {
                nameId = "Channel";
                return nameId;
            }
            set { nameId = value; }
        }

        [IgnoreDataMember]
        public PhaseTrigger PhaseTrigger
        {
            // Resolved on demand as the first PhaseTrigger child of this record; the
            // null-conditional chain yields null when Store or the child query is absent. The
            // setter stores a value in the resolve cache.
            get { return this.Resolve(() => Store?.GetSome<PhaseTrigger>(Descriptor.Children<PhaseTrigger>(this))?.FirstOrDefault()); }
            set { this.Cache(value); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public Module Module { get; set; }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [Value(Name = nameof(ModuleId))]
        public Module Parent
        {
            // Module resolved from ModuleId through the Value attribute; assigning caches a module
            // instance instead.
            get { return this.ResolveFromAttribute(() => Parent); }
            set { this.Cache(value); }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public IEnumerable<Record> DualChannels
        {
            get
            {
                // Finds the first relationship of type HasDualChannel and returns both of its
                // ends, one of which is this channel, or an empty list when there is none. Each
                // returned record is switched to active-record mode on this Store so its own lazy
                // properties can query it.
                return this.Resolve(() =>
                {
                    Relationship relationship = Store
                        .GetSome<Relationship>(Descriptor.Relationships(this))
                        .FirstOrDefault(related => related.TypeId == Relationship.HasDualChannel);

                    if (relationship != null)
                    {
                        IEnumerable<Record> result = new List<Record>()
                            .Append(relationship.Parent)
                            .Append(relationship.Child);

                        foreach (Record record in result)
                        {
                            record.UseActiveRecord = true;
                            record.Store = Store;
                        }

                        return result;
                    }

                    return new List<Record>();
                }, "DualChannels");
            }
        }

        /// <summary>
        /// Returns the SCHEMA basd dual channel.
        /// </summary>
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public Channel DualChannel
        {
            get
            {
                return this.Resolve(() =>
                {
                    // Picks the end whose Id differs from this one; the as cast yields null when
                    // that end is not a Channel.
                    return DualChannels
                        .FirstOrDefault(c => c.Id != this.Id) as Channel;
                },
                nameof(DualChannel));
            }
            set { this.Cache(value); }
        }
        
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        [Children]
        public IEnumerable<Position> Positions
        {
            get { return this.ResolveRelationship(() => Positions); }
            set { this.Cache(value); }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public Measurement PrimaryMeasurement
        {
            // Lazily picks the first primary measurement from the in-memory Measurements list, not
            // from the store. A found value stays cached until replaced; when none is found the
            // null is kept and the search repeats on the next read.
            get
            {
                if (primaryMeasurement.IsNull())
                {
                    primaryMeasurement = Measurements.FirstOrDefault(x => x.IsPrimary);
                }

                return primaryMeasurement;
            }
            set { primaryMeasurement = value; }
        }

        private Measurement primaryMeasurement;

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public ChannelDisplay ChannelDisplay
        {
             get
             {
                 // Created on first read only in active-record mode, sharing this channel's Id and
                 // pointing back to it; outside that mode the getter returns whatever was
                 // assigned, possibly null.
                 if (UseActiveRecord && channelDisplay.IsNull())
                 {
                     channelDisplay = new ChannelDisplay
                     {
                        Id = Id,
                        Parent = this
                     };
                 }

                 return channelDisplay;
             }
             set { Set(ref channelDisplay, value, nameof(ChannelDisplay)); }
        }

        private ChannelDisplay channelDisplay;

        [Children]
        [DataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public List<Measurement> Measurements
        {
            // In-memory child list that is never returned as null: an empty list is created on
            // first read. It is separate from MeasurementsConfig, which queries the store.
            get 
            {
                if (measurements.IsNull())
                {
                    measurements = new List<Measurement>();
                }

                return measurements; 
            }
            set { measurements = value; }
        }

        private List<Measurement> measurements;

        // get and order them, always return the same instance
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        [Count(1, Value = true, Property = nameof(Measurement.IsPrimary), Where = ValidationIn.Design)]
        public IEnumerable<Measurement> MeasurementsConfig
        {
            // All store measurements with this channel's id, resolved through Resolve; the setter
            // stores a value in the resolve cache. The Count attribute ties a design-time rule to
            // the IsPrimary flag of these measurements.
            get
            {
                return this.Resolve(() => 
                    Store.All<Measurement>()
                         .Where(m => m.ChannelId == Id)
                         .ToList());
            }
            set { this.Cache(value); }
        }

        /// <summary>
        /// Process-wide switch read by every channel's AvailableTransducers; when true a "No
        /// Transducer" placeholder with Guid.Empty as its id is added to the list.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public static bool IncludeNoTransducerOption { get; set; }

        [IgnoreDataMember]
        public IEnumerable<Transducer> AvailableTransducers
        {
            get
            {
                // Keeps template-store transducers whose type is listed in the channel type's
                // AvailableTransducerTypes, and on a functional safety module also drops those
                // restricted for functional safety. When Meta is null the allowed type list is
                // empty, so only the optional placeholder can appear.
                return this.Resolve(() =>
                {
                    bool isFunctionalSafety = ModuleType.IsFunctionalSafetyModule(Parent);
                    var channelType = (ChannelType)this.Meta;
                    var typeIds = channelType?.AvailableTransducerTypes.Select(r => r.Id) ?? Array.Empty<Guid>();

                    IEnumerable<Transducer> list;
                    if (isFunctionalSafety)
                    {
                        list = Transducers.Where(t => typeIds.Contains(t.TypeId) && !t.IsRestrictedForFunctionalSafety);
                    }
                    else
                    {
                        list = Transducers.Where(t => typeIds.Contains(t.TypeId));
                    }

                    if (IncludeNoTransducerOption)
                    {
                        // Add dummy No Transducer as first transducer record that can be selected.
                        list = list.ToList().Append(
                            new Transducer()
                            {
                                Id = Guid.Empty,
                                Name = "No Transducer"
                            });
                    }

                    return list;
                });
            }
            set { this.Cache(value); }
        }

        [Value(Name = nameof(TransducerId))]
        public Transducer Transducer
        {
            // Transducer resolved from TransducerId through the Value attribute.
            get { return this.ResolveFromAttribute(() => Transducer); }
            set { this.Cache(value); }
        }

        [IgnoreDataMember]
        public static IEnumerable<Transducer> Transducers
        {
            // Loaded once from the Templates store and shared by all channels; assigning null
            // makes the next read load it again.
            get
            {
                if (transducers.IsNull())
                {
                    transducers = All.AllStores[Stores.Templates].All<Transducer>();
                }

                return transducers;
            }
            set { transducers = value; }
        }

        private static IEnumerable<Transducer> transducers;

        [IgnoreDataMember]
        public float SensorUpperTriggerLevel
        {
            // Delegates to the HydroChannel record whose ChannelId is this channel's id; reads 0
            // outside active-record mode or when no such record exists. The setter changes the
            // hydro record's property only and does not store it.
            get
            {
                if (UseActiveRecord)
                {
                    var hydroChannel = Store.All<HydroChannel>()
                                            .FirstOrDefault(hc => hc.ChannelId == Id);

                    if (hydroChannel.IsNotNull())
                    {
                        return hydroChannel.SensorUpperTriggerLevel;
                    }
                }

                return 0.0f;
            }
            set
            {
                if (UseActiveRecord)
                {
                    var hydroChannel = Store.All<HydroChannel>()
                                            .FirstOrDefault(hc => hc.ChannelId == Id);

                    if (hydroChannel != null)
                    {
                        hydroChannel.SensorUpperTriggerLevel = value;
                    }
                }
            }
        }

        private float sensorUpperTriggerLevel;

        [IgnoreDataMember]
        public float SensorLowerTriggerLevel
        {
            // Same delegation as SensorUpperTriggerLevel, for the lower level.
            get
            {
                if (UseActiveRecord)
                {
                    var hydroChannel = Store.All<HydroChannel>()
                                            .FirstOrDefault(hc => hc.ChannelId == Id);

                    if (hydroChannel.IsNotNull())
                    {
                        return hydroChannel.SensorLowerTriggerLevel;
                    }
                }

                return 0.0f;
            }
            set
            {
                if (UseActiveRecord)
                {
                    var hydroChannel = Store.All<HydroChannel>()
                                            .FirstOrDefault(hc => hc.ChannelId == Id);

                    if (hydroChannel != null)
                    {
                        hydroChannel.SensorLowerTriggerLevel = value;
                    }
                }
            }
        }

        private float sensorLowerTriggerLevel;

        #endregion

        /// <summary>
        /// Every rule returns an Advisory whose empty message means it passed, so all rules can run
        /// unconditionally and each decides for itself whether it applies. The inline rule flags a
        /// dual channel whose phase trigger association differs from this one. Rules run in list
        /// order, and appending a rule here is all that is needed to activate it.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            return new List<Func<IStore, Advisory>>
            {
                SlotRangeCheck,
                (s => new Normevex.Core.Domain.RangeCheck.NormalTransducerRangeCheck().TransducerIsValidForMeasurements(this, s)),
                (s => new Normevex.Core.Domain.RangeCheck.ZeroPositionTransducerRangeCheck().TransducerIsValidForMeasurements(this, s)),
                (s => new Normevex.Core.Domain.RangeCheck.ProcessVariableTransducerRangeCheck().TransducerIsValidForMeasurements(this, s)),
                (s => new Normevex.Core.Domain.RangeCheck.RecipTransducerRangeCheck(RangeChecks.RecipThrowAverage).TransducerIsValidForMeasurements(this, s)),
                (s => new Normevex.Core.Domain.RangeCheck.RecipTransducerRangeCheck(RangeChecks.RecipThrowInstant).TransducerIsValidForMeasurements(this, s)),
                (s => new Normevex.Core.Domain.RangeCheck.RampTransducerRangeCheck(RangeChecks.DualRampRange).TransducerIsValidForMeasurements(this, s)),
                (s => new Normevex.Core.Domain.RangeCheck.RampTransducerRangeCheck(RangeChecks.SingleRampRange).TransducerIsValidForMeasurements(this, s)),
                (s => new Normevex.Core.Domain.RangeCheck.CompositeHalfRangeCheck().TransducerIsValidForMeasurements(this, s)),
                ChannelMeasurementUnitAndProcessVariableFSRCrossCheck,
                PhaseTriggerAssociationExists,
                DuplicateAssetPathName,
                InvalidAssetPathName,
                EmptyAssetPathCheck,
                s => new Advisory(Id, nameof(DualChannel),
                    DualChannel.IsNotNull() && PhaseTriggerAssociation != DualChannel.PhaseTriggerAssociation ? "DualChannelPhaseTriggers".Translate() : string.Empty,
                    "MatchingPhaseTriggers", typeof(Channel)),
                MatchingTransducers,
                OrthogonalTransducers,
                ValidZeroPositionTransducers,
                RodPositionHorizontalXdcrAngleCheck,
                RodPositionVerticalXdcrAngleCheck,
                CheckRodPositionChannelAssignment,
                CheckCylinderPressureChannelAssignment,
                CheckCylinderPressureMeasurementsEnabled,
                DualChannelBothActive,
                CheckAirGapChannelAssignment,
                CheckMagFluxChannelAssignment,
                CheckDuplicateRecipChannelAssignment,
                CheckChannelPairTurboMode,
                CheckChannelPairLowTrigger,
                CheckChannelPairHighTrigger,
                CheckChannelPairTriggerSpeeds,
                CheckCMSLicenseForAssetPath,
                CheckChannelPairAdaptiveIness,
                InessThresholdCapFirmwareCheck,
                ValidateMaxXYMeasurementPaired,
                ValidateMaxXYPairUnits,
                ValidateRVWithSmaxChannelSelections,
                ValidateMaxXYPairSubUnits,
                ChannelPairHaveSameAssetPaths,
                CheckRecipCollectionGroupSettings,
                CheckHydroCollectionGroupSettings,
                CheckChannelPairSettings,
                CheckRestoredDuplicateIds,
                CheckLinearizationEntriesAreDistinct,
                CheckLinearizationVoltagesAreInOKRange,
                CheckLinearizationSlopesAreSameSign,
                CheckLinearizationOnDifferentialCompositeChannelAreSynced,
                CheckLinearizationConfiguredButNotDefined,
                CheckLinearizationZeroPositionValuesAreDefined,
                CheckRecipAssociatedVibrationChannelHasPhaseTriggerAssociation,
                CheckAssociatedRecipRecordExists,
                CheckRecipAssociationForSegmentAnalysis,
                ValidateImproperlyInactiveNX
            };
        }

        /// <summary>
        /// Segments are sorted by XValue, so equal values sit next to each other and one comparison
        /// with the previous value finds them. Example: XValues 1.0, 2.5, 2.5 report the duplicate
        /// 2.5; the first duplicate found ends the scan.
        /// </summary>
        private Advisory CheckLinearizationEntriesAreDistinct(IStore store)
        {
            string message = string.Empty;
            List<LinearizationSegment> linearizationSegments = store.All<LinearizationSegment>()
                                                                    .Where(x => x.ChannelId == Id)
                                                                    .OrderBy(x => x.XValue)
                                                                    .ToList();
            if (linearizationSegments.Any())
            {
                float previousXValue = float.MinValue;
                foreach (LinearizationSegment segment in linearizationSegments)
                {
                    if (segment.XValue == previousXValue)
                    {
                        message = LinearizationDuplicateEntriesError.Translate() + " (" + segment.XValue.ToString() + ")";
                        break;
                    }
                    else
                    {
                        previousXValue = segment.XValue;
                    }
                }
            }

            return new Advisory(Id,
                                "XValue",
                                message,
                                LinearizationDuplicateEntries,
                                typeof(Channel));
        }

        /// <summary>
        /// Applies only while UseLinearization is on: flags a channel that has it enabled but has
        /// no segments stored under its id.
        /// </summary>
        private Advisory CheckLinearizationConfiguredButNotDefined(IStore store)
        {
            string message = string.Empty;

            if (UseLinearization)
            {
                bool isDefined = store.All<LinearizationSegment>().Where(x => x.ChannelId == Id)
                                                                   .OrderBy(x => x.XValue)
                                                                   .ToList().Any();
                if (isDefined == false)
                {
                    message = LinearizationConfiguredButNotDefinedError.Translate();
                }
            }

            return new Advisory(Id,
                                "UseLinearization",
                                message,
                                LinearizationConfiguredButNotDefined,
                                typeof(Channel));
        }
         
        /// <summary>
        /// Each segment XValue must lie within the transducer's MinimumOK and MaximumOK, inclusive;
        /// one exact XValue is exempt from the test. Example: MinimumOK -20, MaximumOK 0 and a
        /// segment at 2 produce the message with 2, -20 and 0. No transducer found means no check.
        /// </summary>
        private Advisory CheckLinearizationVoltagesAreInOKRange(IStore store)
        {
            string error = string.Empty;

            List<LinearizationSegment> linearizationSegments = store.All<LinearizationSegment>()
                                                                    .Where(x => x.ChannelId == Id)
                                                                    .OrderBy(x => x.XValue)
                                                                    .ToList();

            if (linearizationSegments.Any())
            {
                Transducer myTransducer = store.All<Transducer>().FirstOrDefault(x => x.Id == TransducerId);
                if (myTransducer != null) 
                {
                    foreach (LinearizationSegment segment in linearizationSegments)
                    {
                        if (segment.XValue != -1000000.0f)
                        {
                            if ((segment.XValue < myTransducer.MinimumOK) ||
                                (segment.XValue > myTransducer.MaximumOK))
                            {
                                error = string.Format(LinearizationValueOutOfRangeError.Translate(),
                                                      segment.XValue,
                                                      myTransducer.MinimumOK,
                                                      myTransducer.MaximumOK);
                                break;
                            }
                        }
                    }
                }
            }

            return new Advisory(Id,
                                "XValue",
                                error,
                                LinearizationValueOutOfRange,
                                typeof(Channel));
        }

        /// <summary>
        /// Warning, not error: an active channel with a trigger association whose store has any
        /// inactive measurement of this channel carrying NX settings. The translated text has its
        /// &lt;br/&gt; markers turned into line breaks.
        /// </summary>
        private Advisory ValidateImproperlyInactiveNX(IStore store)
        {
            string message = string.Empty;
            if (IsActive)
            {
                // n1x to n16x are attached to phase trigger associations. if there are n1x (nx) settings, but no phase trigger assoc, we need
                // to warn about it
                if (!(PhaseTriggerAssociation.Equals(Guid.Empty)) &&
                    store.All<Measurement>().Any(m => m.ChannelId == Id && m.IsActive == false && m.NX.IsNotNull()))
                {
                    message = "NXMeasurementImproperlyInactive".Translate().Replace( @"<br/>", Environment.NewLine);
                }
            }

            return new Advisory(Id,
                                nameof(Name),
                                 message,
                                "NXMeasurementImproperlyInactive",
                                typeof(Channel),
                                AdvisoryType.Warning);
        }

        /// <summary>
        /// The first segment fixes the sign, with zero counted as positive; any later segment of
        /// the other sign fails. Example: slopes 0.5, 0, -0.2 pass at 0 and fail at -0.2.
        /// </summary>
        private Advisory CheckLinearizationSlopesAreSameSign(IStore store)
        {
            string message = string.Empty;
            List<LinearizationSegment> linearizationSegments = store.All<LinearizationSegment>()
                                                                    .Where(x => x.ChannelId == Id)
                                                                    .OrderBy(x => x.XValue)
                                                                    .ToList();

            if (linearizationSegments.Any())
            {
                bool firstSegment = true;
                bool positiveSlope = false;

                foreach (LinearizationSegment segment in linearizationSegments)
                {
                    if (firstSegment == true)
                    {
                        positiveSlope = (segment.Slope >= 0.0) ? true : false;
                    }
                    else
                    {
                        if ((((segment.Slope >= 0.0) && (positiveSlope == false))) || ((segment.Slope < 0.0) && (positiveSlope == true)))
                        {
                            message = LinearizationSlopeSignsAreNotTheSameError.Translate();
                            break;
                        }
                    }

                    firstSegment = false;
                }
            }

            return new Advisory(Id,
                                "XValue",
                                message,
                                LinearizationSlopeSignsAreNotTheSame,
                                typeof(Channel));
        }

        /// <summary>
        /// Runs only for composite input A channels with segments: finds the input B channel on the
        /// same module at Number + 1 and requires both channels' range offsets from FindRangeOffset
        /// to agree within 0.001. Example: 1500.0004 against 1500.0 passes, 1500.01 against 1500.0
        /// fails.
        /// </summary>
        private Advisory CheckLinearizationOnDifferentialCompositeChannelAreSynced(IStore store)
        {
            string message = string.Empty;

            if (TypeId == ChannelType.DifferentialExpansionCompositeInputA)
            {
                List<LinearizationSegment> linearizationSegmentsChannelA = store.All<LinearizationSegment>()
                                                                                .Where(x => x.ChannelId == Id)
                                                                                .OrderBy(x => x.XValue)
                                                                                .ToList();
                if (linearizationSegmentsChannelA.Any())
                {
                    Channel channelB = store.All<Channel>().FirstOrDefault(x => x.TypeId == ChannelType.DifferentialExpansionCompositeInputB &&
                                                                                x.ModuleId == this.ModuleId &&
                                                                                x.Number == (this.Number + 1));
                    if (channelB != null)
                    {
                        Transducer thisChannelTransducer = store.All<Transducer>().FirstOrDefault(x => x.Id == TransducerId);
                        Transducer channelBTransducer = store.All<Transducer>().FirstOrDefault(x => x.Id == channelB.TransducerId);

                        if ((thisChannelTransducer != null) && (channelBTransducer != null))
                        {
                            List<LinearizationSegment> linearizationSegmentsChannelB = store.All<LinearizationSegment>()
                                                                                            .Where(x => x.ChannelId == channelB.Id)
                                                                                            .OrderBy(x => x.XValue)
                                                                                            .ToList();

                            float offsetChannelA = LinearizationSegment.FindRangeOffset(store,
                                                                                        this,
                                                                                        thisChannelTransducer,
                                                                                        linearizationSegmentsChannelA);

                            float offsetChannelB = LinearizationSegment.FindRangeOffset(store,
                                                                                        channelB,
                                                                                        channelBTransducer,
                                                                                        linearizationSegmentsChannelB);

                            // This is small tolerance based on an experiement, derived from values in the 1K-10K range
                            float tolerance = 0.001f;
                            if (Math.Abs(offsetChannelA - offsetChannelB) > tolerance)
                            {
                                message = string.Format(LinearizationDifferentialCompositeZeroPositionError.Translate(),
                                                        offsetChannelA,
                                                        offsetChannelB);
                            }
                        }
                    }
                }
            }
            return new Advisory(Id,
                                "XValue",
                                message,
                                LinearizationDifferentialCompositeZeroPosition,
                                typeof(Channel));
        }

        /// <summary>
        /// With linearization on, some segment's XValue must equal the transducer's ZeroPosition
        /// exactly (float equality), because DetermineUnitOffsetForLinearization reads its offset
        /// from that segment.
        /// </summary>
        private Advisory CheckLinearizationZeroPositionValuesAreDefined(IStore store)
        {
            string message = string.Empty;

            if (UseLinearization)
            {
                if (this.Transducer != null)
                {
                    var segment = store.All<LinearizationSegment>().Where(x => x.ChannelId == Id)
                                                                   .OrderBy(x => x.XValue)
                                                                   .ToList()
                                                                   .FirstOrDefault(x => x.XValue == this.Transducer.ZeroPosition);

                    if (segment == null)
                    {
                        message = string.Format(LinearizationZeroPositionValueMustBeDefinedError.Translate(), this.Transducer.ZeroPosition);
                    }
                }
            }

            return new Advisory(Id,
                                "XValue",
                                message,
                                LinearizationZeroPositionValueMustBeDefined,
                                typeof(Channel));
        }

        /// <summary>
        /// Only channel A's measurements are inspected: if A carries any MaxXY measurement, both A
        /// and B must have PairAB set. Non-pairable or unmatched channels yield a null pair and
        /// pass.
        /// </summary>
        private Advisory ValidateMaxXYMeasurementPaired(IStore store)
        {
            string error = string.Empty;
            var existingChannels = store.All<Channel>();
            Tuple<Channel, Channel> validatedPairChannels = GetPairableChannels(existingChannels, this);
            if (validatedPairChannels.Item1.IsNotNull() && validatedPairChannels.Item2.IsNotNull())
            {
                if (validatedPairChannels.Item1.MeasurementsConfig.Where(meas => meas.TypeId == Measurement.MaxXyAccelerationTypeId ||
                                                                                 meas.TypeId == Measurement.MaxXyRadialVibrationTypeId ||
                                                                                 meas.TypeId == Measurement.MaxXyVelocityTypeId).Any())
                {
                    if (validatedPairChannels.Item1.PairAB != true || validatedPairChannels.Item2.PairAB != true)
                    {
                        error = string.Format(MaxXYPairedValidationError.Translate(), validatedPairChannels.Item1, validatedPairChannels.Item2);
                    }
                }
            }

            return new Advisory(Id, nameof(PairAB), error, MaxXYPairedValidation, typeof(Channel));
        }

        /// <summary>
        /// For a PairAB pair, each channel's direct measurement must share its sub-unit with the
        /// other channel's direct measurement and with every MaxXY measurement on its own channel.
        /// The mismatch queries are deferred LINQ, so their lambdas, which dereference the direct
        /// measurements, run only inside the null check that follows.
        /// </summary>
        private Advisory ValidateMaxXYPairSubUnits(IStore store)
        {
            string error = string.Empty;
            var existingChannels = store.All<Channel>();
            Tuple<Channel, Channel> validatedPairedChannel = GetPairableChannels(existingChannels, this);
            if (validatedPairedChannel.Item1.IsNotNull() &&
                validatedPairedChannel.Item2.IsNotNull() &&
                validatedPairedChannel.Item1.PairAB == true &&
                validatedPairedChannel.Item2.PairAB == true)
            {
                Channel aChannel = validatedPairedChannel.Item1;
                Channel bChannel = validatedPairedChannel.Item2;

                List<Measurement> aChannelMaximumMeasurements = aChannel.MeasurementsConfig.Where(meas => meas.TypeId == Measurement.MaxXyAccelerationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyRadialVibrationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyVelocityTypeId).ToList();

                Measurement aChannelDirectMeasurement = aChannel.MeasurementsConfig.FirstOrDefault(meas => meas.TypeId == Measurement.DirectRVTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectVelocityTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectAccelTypeId);

                List<Measurement> bChannelMaximumMeasurements = bChannel.MeasurementsConfig.Where(meas => meas.TypeId == Measurement.MaxXyAccelerationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyRadialVibrationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyVelocityTypeId).ToList();

                Measurement bChannelDirectMeasurement = bChannel.MeasurementsConfig.FirstOrDefault(meas => meas.TypeId == Measurement.DirectRVTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectVelocityTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectAccelTypeId);

                IEnumerable<Measurement> doesntMatchAChannelMaxSubUnits = aChannelMaximumMeasurements.Where(addable => addable.SubUnitId != aChannelDirectMeasurement.SubUnitId);
                IEnumerable<Measurement> doesntMatchBChannelMaxSubUnits = bChannelMaximumMeasurements.Where(addable => addable.SubUnitId != bChannelDirectMeasurement.SubUnitId);

                if (aChannelDirectMeasurement.IsNotNull() && bChannelDirectMeasurement.IsNotNull())
                {
                    if (aChannelMaximumMeasurements.Any() || bChannelMaximumMeasurements.Any())
                    {
                        if (aChannelDirectMeasurement.SubUnitId != bChannelDirectMeasurement.SubUnitId ||
                            doesntMatchAChannelMaxSubUnits.Any() ||
                            doesntMatchBChannelMaxSubUnits.Any())
                        {
                            error = string.Format(MaxXYPairedSubUnitsValidationError.Translate(), validatedPairedChannel.Item1, validatedPairedChannel.Item2);
                        }
                    }
                }
            }

            return new Advisory(Id, nameof(PairAB), error, MaxXYPairedSubUnitsValidation, typeof(Channel));
        }

        /// <summary>
        /// Collects HasPair relationships whose two ends are both channels on this channel's module
        /// and flags the module if any pair joins UI channels 2 and 3 in either order. The result
        /// does not depend on which channel of the module is validated, so every channel there
        /// reports the same message.
        /// </summary>
        private Advisory ValidateRVWithSmaxChannelSelections(IStore store)
        {
            string error = string.Empty;
            IEnumerable<Relationship> pairRelationships = store.All<Relationship>().Where(rel => rel.TypeId == Relationship.HasPair);
            var existingChannels = store.All<Channel>().Where(ch => ch.ParentId == ParentId).ToList();

            var channelRelationPairs = new List<Tuple<Channel, Channel>>();

            foreach (Relationship relationship in pairRelationships)
            {
                Channel parentChannel = existingChannels.FirstOrDefault(sib => sib.Id == relationship.ParentId);
                Channel childChannel = existingChannels.FirstOrDefault(sib => sib.Id == relationship.ChildId);

                if (parentChannel.IsNotNull() && childChannel.IsNotNull())
                {
                    channelRelationPairs.Add(Tuple.Create(parentChannel, childChannel));
                }
            }

            // now check for the case that RVwSmax is in channel 2 and RVWoSmax is in channel 3
            var aChanRVWithSMax = channelRelationPairs.Where(pair => pair.Item1.ChannelNumberUI == 2 && pair.Item2.ChannelNumberUI == 3);
            var aChanRvWithSMaxReversed = channelRelationPairs.Where(pair => pair.Item1.ChannelNumberUI == 3 && pair.Item2.ChannelNumberUI == 2);

            if (aChanRVWithSMax.Any() || aChanRvWithSMaxReversed.Any())
            {
                error = RvWithSmaxChannelAssignmentCheckError.Translate();
            }

            return new Advisory(Id, nameof(TypeId), error, RvWithSmaxChannelAssignmentCheckValidation, typeof(Channel));
        }

        /// <summary>
        /// Same structure as ValidateMaxXYPairSubUnits, comparing UnitId instead of SubUnitId; the
        /// deferred queries likewise run only after the null check.
        /// </summary>
        private Advisory ValidateMaxXYPairUnits(IStore store)
        {
            string error = string.Empty;
            var existingChannels = store.All<Channel>();
            Tuple<Channel, Channel> validatedPairChannels = GetPairableChannels(existingChannels, this);
            if (validatedPairChannels.Item1.IsNotNull() && validatedPairChannels.Item2.IsNotNull() && validatedPairChannels.Item1.PairAB == true && validatedPairChannels.Item2.PairAB == true)
            {
                Channel aChannel = validatedPairChannels.Item1;
                Channel bChannel = validatedPairChannels.Item2;

                List<Measurement> aChannelMaximumMeasurements = aChannel.MeasurementsConfig.Where(meas => meas.TypeId == Measurement.MaxXyAccelerationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyRadialVibrationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyVelocityTypeId).ToList();

                Measurement aChannelDirectMeasurement = aChannel.MeasurementsConfig.FirstOrDefault(meas => meas.TypeId == Measurement.DirectRVTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectVelocityTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectAccelTypeId);

                List<Measurement> bChannelMaximumMeasurements = bChannel.MeasurementsConfig.Where(meas => meas.TypeId == Measurement.MaxXyAccelerationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyRadialVibrationTypeId ||
                                                                                                          meas.TypeId == Measurement.MaxXyVelocityTypeId).ToList();

                Measurement bChannelDirectMeasurement = bChannel.MeasurementsConfig.FirstOrDefault(meas => meas.TypeId == Measurement.DirectRVTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectVelocityTypeId ||
                                                                                                           meas.TypeId == Measurement.DirectAccelTypeId);

                IEnumerable<Measurement> doesntMatchAChannelMaxUnit = aChannelMaximumMeasurements.Where(addable => addable.UnitId != aChannelDirectMeasurement.UnitId);
                IEnumerable<Measurement> doesntMatchBChannelMaxUnit = bChannelMaximumMeasurements.Where(addable => addable.UnitId != bChannelDirectMeasurement.UnitId);

                if (aChannelDirectMeasurement.IsNotNull() && bChannelDirectMeasurement.IsNotNull())
                {
                    if (aChannelMaximumMeasurements.Any() || bChannelMaximumMeasurements.Any())
                    {
                        if (aChannelDirectMeasurement.UnitId != bChannelDirectMeasurement.UnitId ||
                            doesntMatchAChannelMaxUnit.Any() ||
                            doesntMatchBChannelMaxUnit.Any())
                        {
                            error = string.Format(MaxXYPairedUnitsValidationError.Translate(), validatedPairChannels.Item1, validatedPairChannels.Item2);
                        }
                    }
                }
            }

            return new Advisory(Id, nameof(PairAB), error, MaxXYPairedUnitsValidation, typeof(Channel));
        }

        /// <summary>
        /// Clears machine input channel associations that no longer fit the changed channel's type.
        /// </summary>
        public override void PostRecordChanged<T>(T record, Stores store, IRepositoryService repositoryService)
        {
            // Only edits in the Edit store are considered; other stores go straight out without
            // calling the base method.
            if (store != Stores.Edit)
            {
                return;
            }

            // Only master machine inputs, those whose Id equals MasterId, are examined.
            IEnumerable<MachineInput> machInputs = repositoryService.All(Stores.Edit, new MachineInput()).Cast<MachineInput>().Where(machInput => machInput.Id == machInput.MasterId);

            List<MachineInput> machineInputsToChange = new List<MachineInput>();

            foreach (MachineInput machInput in machInputs)
            {
                // A process variable input supports only discrete input channels, and RPM
                // direction and speed range inputs support only phase trigger channels; any other
                // input type is supported by any channel.
                bool doesNotSupportChannelType = machInput.MachineInputType == MachineInputType.ProcessVariable && (record as Channel).TypeId != DiscreteInputChannelType;

                if (machInput.MachineInputType == MachineInputType.RPMDirection ||
                    machInput.MachineInputType == MachineInputType.RPMSpeedRange)
                {
                    if ((record as Channel).TypeId != PhaseTriggerChannelType)
                    {
                        doesNotSupportChannelType = true;
                    }
                }

                // If the machine input doesn't support the newly configured
                // channel type, remove configured association
                if (doesNotSupportChannelType && machInput.ChannelSourceId == record.Id)
                {
                    machInput.ChannelSourceId = Guid.Empty;
                    machineInputsToChange.Add(machInput);
                }
            }

            // All cleared inputs are written in a single batch, which may be empty.
            repositoryService.UpdateMany(Stores.Edit, machineInputsToChange);

            base.PostRecordChanged(record, store, repositoryService);
        }

        /// <summary>
        /// Flags an adaptive iness channel whose percent change threshold exceeds 15 while the
        /// connected primary module runs firmware older than 6.50. Nothing is checked unless a
        /// device selector is connected and an in-memory store exists. Example: threshold 20 with
        /// firmware 6.40 sets the message; threshold 15 or firmware 6.50 leaves it empty.
        /// </summary>
        private Advisory InessThresholdCapFirmwareCheck(IStore store)
        {
            int WaveformPercentChangeThresholdMax = 15;
            Advisory adv = new Advisory(Id, "P", string.Empty,
                                        InessThresholdCapFirmwareCheckError, typeof(Channel));
            if (DeviceSelector.Selector.IsNotNull()
                && DeviceSelector.Selector.IsConnected && All.AllStores.TryGetValue(Stores.InMemory, out IStore storeInMemory)
                && WaveformPercentChangeThreshold > WaveformPercentChangeThresholdMax
                && enableAdaptiveIness)
            {
                var firmware =
                    storeInMemory.All<ModuleInformation>().ToList().FirstOrDefault(mi => mi.Number == ModuleInformation.CMSMODULE_MODULE_INFO_ID_PRIMARY);
                if (firmware.IsNotNull())
                {
                    if (firmware.FirmwareMajorRevision < MinimumFirmwareForInessThresholdCheck.Major
                        || (firmware.FirmwareMajorRevision == MinimumFirmwareForInessThresholdCheck.Major
                            && firmware.FirmwareMinorRevision < MinimumFirmwareForInessThresholdCheck.Minor))
                    {
                        adv.Message = "AdaptiveInessThresholdOutofRange".Translate();
                    }
                }
            }

            return adv;
        }

        /// <summary>
        /// Determines whether the channel pair has one regular Radial Vibration and one Radail Vibration with SMax.
        /// The RV with SMax will either be a [Channel A WITH SMax + ChannelB Without SMax] or [Channel A WITHOUT SMax + ChannelB With SMax]
        /// </summary>
        /// <param name="chanA">The chan a.</param>
        /// <param name="chanB">The chan b.</param>
        /// <returns>
        ///   <c>true</c> if the specified chan a is s maximum channel pair; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSMaxChannelPair(Channel chanA, Channel chanB)
        {
            if (chanA.IsNotNull() && chanB.IsNotNull())
            {
                return IsSMaxChannelPairType(chanA.TypeId, chanB.TypeId);
            }

            return false;
        }

        /// <summary>
        /// Determines whether the channel's type ids are an SMax channel pair. This means that they are both radial vibration channel types and one of them is an RV with SMax type.
        /// </summary>
        /// <param name="chanAType">Type A</param>
        /// <param name="chanBType">Type B</param>
        /// <returns>
        ///   <c>true</c> if it is an SMax channel type; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSMaxChannelPairType(Guid chanAType, Guid chanBType)
        {
            // Order does not matter, hydro and non-hydro types never mix, and two SMax types do
            // not form a pair: RVWithSmax with RVWithSmax returns false.
            if ((chanAType == RadialVibrationChannelType && chanBType == RVWithSmax)
                || (chanAType == RVWithSmax && chanBType == RadialVibrationChannelType)
                || (chanAType == HydroRVChannelType && chanBType == HydroRVWithSmax)
                || (chanAType == HydroRVWithSmax && chanBType == HydroRVChannelType))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs only for channel types that use a zero position; the message is set when
        /// CheckMinMaxZeroPosition returns true for the transducer's MaximumOK, MinimumOK and
        /// ZeroPosition.
        /// </summary>
        private Advisory ValidZeroPositionTransducers(IStore store)
        {
            string error = string.Empty;

            if (Transducer.IsNotNull())
            {
                ChannelType channelType = (ChannelType)this.Meta;

                if (channelType.IsNotNull())
                {
                    if (channelType.UseZeroPosition)
                    {
                        if (TransducerRangeCrossCheck.CheckMinMaxZeroPosition(Transducer.MaximumOK,
                                                                              Transducer.MinimumOK,
                                                                              Transducer.ZeroPosition))
                        {
                            error = string.Format("ZeroPositionTransducerValueIsOutOfRangeError".Translate(),
                                                  Transducer.ZeroPosition,
                                                  Transducer.MinimumOK,
                                                  Transducer.MaximumOK);
                        }
                    }
                }
            }

            return new Advisory(Id,
                                nameof(Name),
                                error,
                                "ZeroPositionTransducerValueIsOutOfRange",
                                typeof(Channel));
        }

        private Advisory OrthogonalTransducers(IStore store)
        {
            var error = string.Empty;

            // An SMax dual channel is kept as the partner; otherwise the configured pair partner
            // is used, and only when it has a trigger association equal to this channel's.
            var pairedChannel = DualChannel;
            if (IsSMaxChannelPair(this, pairedChannel) == false)
            {
                var repRecords = store.All<Channel>().ToList().ConvertAll(c => (Record)c);
                repRecords.Append(store.All<Relationship>().ToList().ConvertAll(r => (Record)r));

                pairedChannel = ChannelPairHelper.GetConfiguredChannelPair(this, repRecords);
                if (pairedChannel.IsNotNull())
                {
                    if (pairedChannel.PhaseTriggerAssociation != Guid.Empty)
                    {
                        if (pairedChannel.PhaseTriggerAssociation != PhaseTriggerAssociation)
                        {
                            pairedChannel = null;
                        }
                    }
                    else
                    {
                        pairedChannel = null;
                    }
                }
            }

            // calculate the range
            if (pairedChannel.IsNotNull() && this.Transducer.IsNotNull() && pairedChannel.Transducer.IsNotNull())
            {
                // An Opposite direction mirrors the orientation: 45 becomes (360 - 45) % 360 =
                // 315, and 0 stays 0 thanks to the modulo.
                float A = (this.Transducer.Direction == TransducerLocation.Opposite) ? (360.0f - this.Transducer.Orientation) % 360 : this.Transducer.Orientation;
                float B = (pairedChannel.Transducer.Direction == TransducerLocation.Opposite) ? (360.0f - pairedChannel.Transducer.Orientation) % 360 : pairedChannel.Transducer.Orientation;
                float OrthogonalOrientation = 90.0f;
                float buffer = 15.0f;

                // The angles must differ by 90 degrees within 15, testing the direct difference
                // and its wrap-around complement. Example: 45 and 315 give 270 directly and |270 -
                // 360| = 90, so they pass; 0 and 60 give 60 and 300, so they fail.
                float diffFuncA = Math.Abs(Math.Abs(A) - Math.Abs(B));
                float diffFuncB = Math.Abs(Math.Abs(Math.Abs(A) - Math.Abs(B)) - 360);

                if (!((Math.Abs(diffFuncA - OrthogonalOrientation) <= buffer) ||
                      (Math.Abs(diffFuncB - OrthogonalOrientation) <= buffer)))
                {
                    error = "OrthogonalTransducers".Translate();
                }
            }

            return new Advisory(Id, "pairedChannel", error, "OrthogonalTransducers", typeof(Channel));
        }


        /// <summary>
        /// Public entry point that runs the private orthogonality check with the given store.
        /// </summary>
        public Advisory testOrthogonalTransducers(IStore store)
        {
            return OrthogonalTransducers(store);
        }

        /// <summary>
        /// Applies only when the channel type demands matching transducers, a dual channel exists
        /// and neither channel uses linearization. Scale factors must agree within 0.00001 and the
        /// templates must be equal; only then, if the type sets a positive zero position tolerance,
        /// the zero positions must agree within it.
        /// </summary>
        private Advisory MatchingTransducers(IStore store)
        {
            var error = string.Empty;

            var channelType = (ChannelType)this.Meta;
            if (channelType.MatchingTransducer)
            {
                if (DualChannel.IsNotNull() && UseLinearization == false && DualChannel.UseLinearization == false)
                {
                    var A = store.Single<Transducer>(TransducerId);
                    var B = store.Single<Transducer>(DualChannel.TransducerId);

                    if (Math.Abs(A.ScaleFactor - B.ScaleFactor) > 0.00001 || A.TemplateId != B.TemplateId)
                    {
                        error = "MatchingScaleFactors".Translate();
                    }
                    else if (channelType.DualZeroPositionTolerance > 0 && Math.Abs(A.ZeroPosition - B.ZeroPosition) > channelType.DualZeroPositionTolerance)
                    {
                        error = string.Format("MatchingZeroPosition".Translate(), channelType.DualZeroPositionTolerance);
                    }
                }
            }

            return new Advisory(Id, "MatchingScaleFactors", error, "MatchingScaleFactors", typeof(Channel));
        }

        private Advisory DualChannelBothActive(IStore store)
        {
            string error = string.Empty;

            ChannelType channelType = (ChannelType)this.Meta;

            // The exclusive or is true exactly when one channel of the dual pair is active and the
            // other is not.
            if (channelType.IsDualChannel &&
                DualChannel.IsNotNull() &&
                (this.IsActive ^ this.DualChannel.IsActive))
            {
                error = DualChannelMustHaveSameActiveStatus.Translate();
            }

            return new Advisory(Id,
                                nameof(DualChannel),
                                error,
                                DualChannelMustHaveSameActiveStatus,
                                typeof(Channel));
        }

        /// <summary>
        /// Applies to active channels with a transducer. If the transducer has a process variable
        /// child, each primary measurement's unit must share the transducer unit's
        /// ConversionUnitId; otherwise any active synchronous measurement on a channel without a
        /// trigger association is an error. The advisory is filed under the ProcessVariable type.
        /// </summary>
        private Advisory ChannelMeasurementUnitAndProcessVariableFSRCrossCheck(IStore store)
        {
            var error = string.Empty;

            if (IsActive)
            {
                if (TransducerId != Guid.Empty)
                {
                    var transducer = store.Single<Transducer>(TransducerId);
                    ProcessVariable pv = store.GetSome<ProcessVariable>(Descriptor.Children<ProcessVariable>(transducer)).FirstOrDefault();

                    if (pv != null)
                    {
                        foreach (var measurement in MeasurementsConfig.Where(m => m.IsPrimary))
                        {
                            if (transducer.Unit.ConversionUnitId != measurement.Unit.ConversionUnitId)
                            {
                                error = StringTable.Get(Channel.ChannelMeasUnitCrossCheck);
                            }
                        }
                    }
                    else
                    {
                        foreach (var a in MeasurementsConfig)
                        {
                            // if the vib measurement is not the speed measurement type and if the channel does not have a phase trigger
                            if ((PhaseTriggerAssociation == Guid.Empty) && a.IsActive && ((MeasurementType)a.Meta).IsSynchronous)
                            {
                                error = NoPhaseTriggerAssociationError.Translate();
                            }
                        }
                    }
                }
            }

            return new Advisory(Id,
                                nameof(Name),
                                error,
                                ChannelMeasUnitCrossCheck,
                                typeof(ProcessVariable));
        }

        /// <summary>
        /// The module's slot must lie within the channel type's slot range. The message shows
        /// one-based numbers: slot 9 against a range of 0 to 7 reads as slot 10 outside 1 to 8.
        /// </summary>
        private Advisory SlotRangeCheck(IStore store)
        {
            var error = string.Empty;

            var module = store.Single<Module>(ModuleId);

            if (!module.IsNull())
            {
                var channelType = (ChannelType)this.Meta;
                var minimumSlotPosition = channelType.MinimumSlotPosition;
                var maximumSlotPosition = channelType.MaximumSlotPosition;
                var slotNumber = module.SlotNumber;

                error = (slotNumber < minimumSlotPosition || slotNumber > maximumSlotPosition)
                    ? string.Format(StringTable.Get(Channel.SlotRangeCheckError), slotNumber + 1, minimumSlotPosition + 1, maximumSlotPosition + 1)
                    : string.Empty;
            }

            return new Advisory(Id, nameof(Name), error, SlotRangeCheckError, typeof(Channel));
        }

        private Advisory PhaseTriggerAssociationExists(IStore store)
        {
            var error = string.Empty;

            // A set association must point to an existing real or simulated phase trigger that is
            // not local and, while this channel is active, is active itself.
            if (PhaseTriggerAssociation.Equals(Guid.Empty) == false)
            {
                var channel = store.Single<Channel>(PhaseTriggerAssociation);
                if (channel.IsNull() ||
                    (channel.TypeId != PhaseTriggerChannelType &&
                     channel.TypeId != SimulatedPhaseTriggerChannelType) ||
                    channel.IsLocalPhaseTrigger ||
                    (channel.IsActive == false && this.IsActive))
                {
                    error = NoPhaseTriggerAssociationError.Translate();
                }
            }
            else
            {
                // can cause some validation errors if storing a module and it's related channels at the same time
                if (IsActive)
                {
                    // Cylinder pressure and rod position channels always need a trigger when
                    // active; other turbo channels need one unless they are triggers themselves.
                    if (IsNewerRecipChannelType())
                    {
                        error = NoPhaseTriggerAssociationError.Translate();
                    }
                    else if (isTurbo && TypeId != PhaseTriggerChannelType)
                    {
                        error = NoPhaseTriggerForBoostChannelError.Translate();
                    }
                }
            }

            return new Advisory(Id, nameof(PhaseTriggerAssociation), error, NoPhaseTriggerAssociationError, typeof(Channel));
        }

        /// <summary>
        /// For a PairAB pair, both channels' asset paths must match after normalization by
        /// CheckMatchingAssetPath.
        /// </summary>
        private Advisory ChannelPairHaveSameAssetPaths(IStore store)
        {
            var error = string.Empty;
            var existingChannels = store.All<Channel>();
            Tuple<Channel, Channel> validatedPairChannels = GetPairableChannels(existingChannels, this);
            if (validatedPairChannels.Item1.IsNotNull() &&
                validatedPairChannels.Item2.IsNotNull() &&
                validatedPairChannels.Item1.PairAB == true &&
                validatedPairChannels.Item2.PairAB == true &&
                CheckMatchingAssetPath(validatedPairChannels.Item1, validatedPairChannels.Item2) == false)
            {
                error = ChannelPairsHaveSameAssetPathsValidationError.Translate();
            }

            return new Advisory(Id, nameof(AssetPath), error, ChannelPairsHaveSameAssetPathsValidation, typeof(Channel));
        }

        /// <summary>
        /// Normalizes both paths by removing '*', turning '/' into '\\' and trimming spaces and
        /// slashes at both ends, then compares case-insensitively. Example: "Plant/Pump*" and
        /// "\\plant\\pump\\" both become the same path and match.
        /// </summary>
        private bool CheckMatchingAssetPath(Channel c1, Channel c2)
        {
            var pathSeparator = '\\';
            var notAsPath = '*';
            var path1 = c1.AssetPath.Replace(notAsPath.ToString(), string.Empty).Replace('/', pathSeparator).Trim(' ', '/', '\\');
            var path2 = c2.AssetPath.Replace(notAsPath.ToString(), string.Empty).Replace('/', pathSeparator).Trim(' ', '/', '\\');

            return string.Compare(path1, path2, ignoreCase: true) == 0;
        }

        /// <summary>
        /// Builds this channel's resolved path and compares it, ignoring case, with the resolved
        /// paths of every other active channel and of every bearing. Resolution appends recip throw
        /// and cylinder names for recip types, then "\\" and the channel name, then expands path
        /// tokens against channels, tags, modules and system records.
        /// </summary>
        private Advisory DuplicateAssetPathName(IStore store)
        {
            var error = string.Empty;
            List<Channel> availableChannels = store.All<Channel>().ToList();
            List<RollingElementBearing> bearingsExisting = store.All<RollingElementBearing>().ToList();
            List<Record> channelAndModuleList = availableChannels.ConvertAll(c => (Record)c).Append(store.All<Tag>().ToList().ConvertAll(c => (Record)c))
                                                                                            .Append(store.All<Module>().ToList().ConvertAll(c => (Record)c))
                                                                                            .Append(store.All<SystemRecord>().ToList().ConvertAll(c => (Record)c));
            string myChannelAssetPath = CoreConfigurationHelper.CleanAssetPath(AssetPath);

            // An empty cleaned path skips the check. Inactive channels contribute empty strings,
            // which can never equal this path because it always ends with the name.
            if (myChannelAssetPath.IsNotNullOrEmpty())
            {
                myChannelAssetPath = ResolveRecipChannelAssetPaths(store, this, myChannelAssetPath);
                myChannelAssetPath = ResolveChannelPathComponents(channelAndModuleList, this, myChannelAssetPath);

                List<string> existingChannelAssetPaths = availableChannels.ConvertAll<string>((chan =>
                {
                    string otherAssetPath = string.Empty;
                    if (this.Id != chan.Id && chan.IsActive)
                    {
                        otherAssetPath = CoreConfigurationHelper.CleanAssetPath(chan.AssetPath);
                        otherAssetPath = ResolveRecipChannelAssetPaths(store, chan, otherAssetPath);
                        otherAssetPath = ResolveChannelPathComponents(channelAndModuleList, chan, otherAssetPath);
                    }
                    return otherAssetPath;
                }));

                List<string> existingBearingNames = bearingsExisting.ConvertAll<string>((bearing =>
                {
                    string otherAssetPath = string.Empty;

                    // Important ... Do not skip any inactive bearings...
                    // a set of inactive bearings need to have unique asset paths in case 
                    // an inactive set is made active !!
                    otherAssetPath = CoreConfigurationHelper.CleanAssetPath(bearing.AssetPath);
                    otherAssetPath = RollingElementBearing.ResolveBearingPathComponents(store, channelAndModuleList, bearing, otherAssetPath);

                    return otherAssetPath;
                }));

                var existingChannelOrBearingAssetPaths = new List<string>();
                // The duplicate test runs over both collected lists, channel paths and bearing
                // paths alike.
                existingChannelOrBearingAssetPaths.Append(existingChannelAssetPaths).Append(existingBearingNames);
                bool doesAssetPathNameExist = existingChannelOrBearingAssetPaths.Any(path => string.Compare(path, myChannelAssetPath, true) == 0);
                if (doesAssetPathNameExist)
                {
                    error = string.Format(DuplicateAssetPathNameError.Translate(), myChannelAssetPath);
                }
            }
            return new Advisory(Id, "AssetPathName", error, DuplicateAssetPathNameError, typeof(Channel));
        }
        
        /// <summary>
        /// Resolve recip throw and cylinder paths for duplicate check.
        /// </summary>
        /// <param name="store">The store.</param>
        /// <param name="chan">The channel.</param>
        /// <param name="otherAssetPath">The other asset path.</param>
        /// <returns></returns>
        public static string ResolveRecipChannelAssetPaths(IStore store, Channel chan, string otherAssetPath)
        {
            if (chan.IsNewerRecipChannelType())
            {
                otherAssetPath += chan.ResolveRecipThrowAndCylinderPaths(store);
            }

            return otherAssetPath;
        }

        /// <summary>
        /// Determine if the vibration channel is associated with a recip throw.
        /// </summary>
        /// <param name="store">The store.</param>
        /// <param name="chan">The channel.</param>
        /// <returns>Returns True if channel is associated with a Recip Throw.</returns>
        public static bool IsVibrationChannelAssociatedWithRecip(IStore store, Channel chan)
        {
            // True when some RecipThrow has the channel's AssociatedRecipId as its id.
            return store.All<RecipThrow>().Any(cyl => cyl.Id == chan.AssociatedRecipId);
        }

        /// <summary>
        /// Resolve channel path components for duplicate check.
        /// </summary>
        /// <param name="channelAndModuleList">The channel and module list.</param>
        /// <param name="chan">The channel.</param>
        /// <param name="otherAssetPath">The other asset path.</param>
        /// <returns></returns>
        public static string ResolveChannelPathComponents(IList<Record> channelAndModuleList, Channel chan, string otherAssetPath)
        {
            // Adds the name as a final path component, then expands tokens against the given
            // records.
            otherAssetPath = otherAssetPath + "\\" + chan.Name;
            otherAssetPath = otherAssetPath.ResolvePath(channelAndModuleList, chan); 

            return otherAssetPath;
        }

        private Advisory InvalidAssetPathName(IStore store)
        {
            var error = string.Empty;

            List<Record> channelAndModuleList = store.All<Channel>().ToList().ConvertAll(c => (Record)c).Append(store.All<Module>().ToList().ConvertAll(c => (Record)c));
            var myAssetPath = string.Empty;
            char[] pathSeparator = { '\\', '/' };
            char invalidFirstChar = '*';

            // Each component is stripped of trailing '*' and spaces and the components are
            // concatenated without separators. Example: "Area/Pump*" becomes "AreaPump" before the
            // name is appended.
            AssetPath.Trim('\\', '/', ' ')
                     .Split(pathSeparator)
                     .ToList()
                     .ConvertAll(p => p.TrimEnd(invalidFirstChar, ' '))
                     .Each(a => myAssetPath += a);

            // A path made only of separators, asterisks or spaces ends up empty and skips the
            // character test.
            if (string.IsNullOrEmpty(myAssetPath) == false)
            {
                myAssetPath += this.Name;
                myAssetPath = myAssetPath.ResolvePath(channelAndModuleList, this);

                foreach (char invalidCharacter in Channel.InvalidAssetPathCharacterList)
                {
                    if (myAssetPath.Contains(invalidCharacter))
                    {
                        error = InvalidAssetPathNameError.Translate();
                        break;
                    }
                }
            }

            return new Advisory(Id, "AssetPathInvalidName", error, InvalidAssetPathNameError, typeof(Channel));
        }

        /// <summary>
        /// Warning when an active channel has an empty asset path on a module that holds a CMS
        /// license, provided the primary SAM has its DAQ IP active and the module's information
        /// record exists in the in-memory store. Simulated data channels are exempt; the message
        /// names the one-based module and channel numbers.
        /// </summary>
        private Advisory EmptyAssetPathCheck(IStore store)
        {
            var error = string.Empty;

            var systemManagerApp = All.AllStores[Stores.InMemory];
            var parentModule = store.All<Module>().FirstOrDefault(r => r.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && r.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI);
            bool isSAMStaticIP = false;
            if (parentModule.IsNotNull())
            {
                isSAMStaticIP = parentModule.DAQIPActive;
            }

            // If we have System Manager Information
            // and we have Parent module.
            // and we have a static IP to interface with the System Manager.
            // and this channel is active
            if ((systemManagerApp.IsNotNull() && Parent.IsNotNull()) && isSAMStaticIP && IsActive)
            {
                // Look for the module that this channel is inside of.
                var mi = systemManagerApp.All<ModuleInformation>().FirstOrDefault(r => r.Number == Parent.SlotNumber);
                if (mi.IsNotNull())
                {
                    // Virtual based channels have to have an Assat Path but it's a script generation entry so it's not the same as the empty channel.
                    bool isVirtualChannel = TypeId == SimulatedDataChannelType || TypeId == GenericSimulatedDataChannelType;

                    // Make sure that if the system manager license is here (CmsLicense == true)
                    // Then we have to have a corresponding AssetPath field defined.
                    if (mi.CmsLicense && AssetPath.IsNullOrEmpty() && (isVirtualChannel == false))
                    {
                        error = string.Format(EmptyAssetPathNameError.Translate(), mi.NumberUI, ChannelNumberUI);
                    }
                }
            }

            return new Advisory(Id, "EmptyAssetPathName", error, EmptyAssetPathNameError, typeof(Channel), AdvisoryType.Warning);
        }
        private Advisory RodPositionHorizontalXdcrAngleCheck(IStore store)
        {
            var error = string.Empty;

            // A rod position channel in a cylinder's horizontal slot needs a transducer
            // orientation of exactly 90.
            if ((TypeId == RodPositionChannelType) && store.All<RecipCylinder>().FirstOrDefault(cyl => cyl.HorizontalChannelId == Id).IsNotNull() && this.Transducer.IsNotNull())
            {
                error = this.Transducer.Orientation == 90.0f ? string.Empty : StringTable.Get(Channel.HorizXdcrAngleCheckError);
            }
            
            return new Advisory(Id, "InvalidRodPositionHorizontalXdcrAngle", error, HorizXdcrAngleCheck, typeof(Channel));
        }

        private Advisory RodPositionVerticalXdcrAngleCheck(IStore store)
        {
            var error = string.Empty;

            // A rod position channel in a cylinder's vertical slot needs a transducer orientation
            // of exactly 0 or 180.
            if ((TypeId == RodPositionChannelType) && store.All<RecipCylinder>().FirstOrDefault(cyl => cyl.VerticalChannelId == Id).IsNotNull() && this.Transducer.IsNotNull())
            {
                error = (this.Transducer.Orientation == 0.0f || this.Transducer.Orientation == 180.0f) ? string.Empty : StringTable.Get(Channel.VertXdcrAngleCheckError);
            }

            return new Advisory(Id, "InvalidRodPositionVerticalXdcrAngle", error, VertXdcrAngleCheck, typeof(Channel));
        }

        /// <summary>
        /// An active air gap channel must have a HydroChannel record whose HydroAssetId names an
        /// existing HydroAsset.
        /// </summary>
        private Advisory CheckAirGapChannelAssignment(IStore store)
        {
            var error = string.Empty;

            if ((TypeId == AirGapChannelType) && this.IsActive)
            {
                HydroAsset myHydroAsset = null;
                IEnumerable<HydroAsset> existingHydroAssets = store.All<HydroAsset>();
                var myHydroChannel = store.All<HydroChannel>().FirstOrDefault(hc => hc.ChannelId == Id);
                if (myHydroChannel.IsNotNull() && existingHydroAssets.IsNotNull() && existingHydroAssets.Any())
                {
                    myHydroAsset = existingHydroAssets.FirstOrDefault(hy => hy.Id == myHydroChannel.HydroAssetId);
                }

                error = myHydroAsset.IsNotNull() ? string.Empty : StringTable.Get(Channel.AirGapChannelAssignmentCheckError);
            }

            return new Advisory(Id, "AirGapChannelAssignmentError", error, AirGapChannelAssignmentCheck, typeof(Channel));
        }

        /// <summary>
        /// Same check for magnetic flux channels; the error key doubles as the advisory's property
        /// name.
        /// </summary>
        private Advisory CheckMagFluxChannelAssignment(IStore store)
        {
            var error = string.Empty;

            if ((TypeId == ChannelType.MagneticFluxType) && this.IsActive)
            {
                HydroAsset myHydroAsset = null;
                IEnumerable<HydroAsset> existingHydroAssets = store.All<HydroAsset>();
                var myHydroChannel = store.All<HydroChannel>().FirstOrDefault(hc => hc.ChannelId == Id);
                if (myHydroChannel.IsNotNull() && existingHydroAssets.IsNotNull() && existingHydroAssets.Any())
                {
                    myHydroAsset = existingHydroAssets.FirstOrDefault(hy => hy.Id == myHydroChannel.HydroAssetId);
                }

                error = myHydroAsset.IsNotNull() ? string.Empty : StringTable.Get(Channel.MagFluxChannelAssignmentCheckError);
            }

            return new Advisory(Id, MagFluxChannelAssignmentCheckError, error, MagFluxChannelAssignmentCheckError, typeof(Channel));
        }

        /// <summary>
        /// An active cylinder pressure channel must fill the crank or head slot of some recip
        /// cylinder.
        /// </summary>
        private Advisory CheckCylinderPressureChannelAssignment(IStore store)
        {
            var error = string.Empty;

            if (IsActive && TypeId == CylinderPressureChannelType)
            {
                RecipCylinder assocCylinder = null;
                IEnumerable<RecipCylinder> existingCylinders = store.All<RecipCylinder>();
                if (existingCylinders.IsNotNull() && existingCylinders.Any())
                {
                    assocCylinder = existingCylinders.FirstOrDefault(cyl => cyl.CrankChannelId == Id || cyl.HeadChannelId == Id);
                }

                error = assocCylinder.IsNotNull() ? string.Empty : StringTable.Get(Channel.CylinderPressureChannelAssignmentCheckError);
            }

            return new Advisory(Id, "CylinderPressureChannelAssignmentError", error, CylinderPressureChannelAssignmentCheck, typeof(Channel));
        }

        /// <summary>
        /// For an active cylinder pressure channel in a cylinder slot with a trigger association,
        /// every measurement of a listed required type must be active. The measurements are read
        /// through this.Store, not the store argument.
        /// </summary>
        private Advisory CheckCylinderPressureMeasurementsEnabled(IStore store)
        {
            var error = string.Empty;

            if (IsActive && TypeId == CylinderPressureChannelType)
            {
                IEnumerable<RecipCylinder> existingCylinders = store.All<RecipCylinder>();
                if (existingCylinders.IsNotNull() && existingCylinders.Any())
                {
                    var assocCylinder = existingCylinders.FirstOrDefault(cyl => cyl.CrankChannelId == Id || cyl.HeadChannelId == Id);
                    if (assocCylinder.IsNotNull() && this.PhaseTriggerAssociation != Guid.Empty)
                    {
                        if (this.Store.All<Measurement>().Where(m => m.ChannelId == Id &&
                                                                     ConfiguredRecipCylPressureRequiredActiveMeasurementTypeIds.Contains(m.TypeId)).Where(m => m.IsActive == false).Any())
                        {
                            error = CylinderPressureChannelHasImproperlyDisabledMeasurements.Translate();
                        }
                    }
                }
            }

            return new Advisory(Id, "CylinderPressureInactiveMeasurementsError", error, CylinderPressureChannelHasImproperlyDisabledMeasurements, typeof(Channel));
        }

        public static readonly Guid[] ConfiguredRecipCylPressureRequiredActiveMeasurementTypeIds = new[]
        {
            new Guid("1e37340a-3c03-4bad-bc26-0edc37da482d"),
            new Guid("650a477e-7b76-4597-8eaf-4a729aa5f782"),
            new Guid("0e5dda08-cf62-434f-aaf0-0ffd3ec78bca"),
            new Guid("ce4ba071-a775-453b-8dcb-11c798aba39b"),
            new Guid("c77656f9-eb9a-41b0-8e08-fa552c3ea6d2"),
        };

        /// <summary>
        /// An active rod position channel must fill the horizontal or vertical slot of some recip
        /// cylinder.
        /// </summary>
        private Advisory CheckRodPositionChannelAssignment(IStore store)
        {
            var error = string.Empty;

            if (IsActive && TypeId == RodPositionChannelType)
            {
                RecipCylinder assocCylinder = null;
                IEnumerable<RecipCylinder> existingCylinders = store.All<RecipCylinder>();
                if (existingCylinders.IsNotNull() && existingCylinders.Any())
                {
                    assocCylinder = existingCylinders.FirstOrDefault(cyl => cyl.HorizontalChannelId == Id || cyl.VerticalChannelId == Id);
                }

                error = assocCylinder.IsNotNull() ? string.Empty : StringTable.Get(Channel.RodPositionChannelAssignmentCheckError);
            }

            return new Advisory(Id, "RodPositionChannelAssignmentError", error, RodPositionChannelAssignmentCheck, typeof(Channel));
        }

        /// <summary>
        /// Counts every slot this channel fills across all cylinders; more than one fails. Example:
        /// crank of one cylinder and head of another gives a count of 2.
        /// </summary>
        private Advisory CheckDuplicateRecipChannelAssignment(IStore store)
        {
            var error = string.Empty;

            if (IsNewerRecipChannelType())
            {
                int assocCount = 0;
                List<RecipCylinder> existingCylinders = store.All<RecipCylinder>().ToList();
                if (existingCylinders.IsNotNull() && existingCylinders.Any())
                {
                    foreach (var cyl in existingCylinders)
                    {
                        if (Id == cyl.HorizontalChannelId) { assocCount++; }

                        if (Id == cyl.VerticalChannelId)   { assocCount++; }

                        if (Id == cyl.CrankChannelId)      { assocCount++; }

                        if (Id == cyl.HeadChannelId)       { assocCount++; }
                    }
                }

                error = assocCount > 1 ? StringTable.Get(Channel.DuplicateRecipChannelAssignmentCheckError) : string.Empty;
            }

            return new Advisory(Id, "DuplicateRecipChannelAssignmentError", error, DuplicateRecipChannelAssignmentCheck, typeof(Channel));
        }

        /// <summary>
        /// A configured pair partner must share the turbo flag.
        /// </summary>
        private Advisory CheckChannelPairTurboMode(IStore store)
        {
            var error = string.Empty;

            // Get the relationship records to see if the two channels are connected
            // AND if they are connected, what pair type they are.
            var repRecords = store.All<Channel>().ToList().ConvertAll(c => (Record)c);
            repRecords = repRecords.Append(store.All<Relationship>().ToList().ConvertAll(r => (Record)r));

            Channel pairedChannel = ChannelPairHelper.GetConfiguredChannelPair(this, repRecords);

            if (pairedChannel.IsNotNull())
            {
                error = this.IsTurbo != pairedChannel.IsTurbo ? StringTable.Get(Channel.ChannelPairTurboModeCheckError) : string.Empty;
            }

            return new Advisory(Id, "ChannelPairTurboModeError", error, Channel.ChannelPairTurboModeCheck, typeof(Channel));
        }

        /// <summary>
        /// Checked only when both partners are turbo: low trigger speeds must be equal.
        /// </summary>
        private Advisory CheckChannelPairLowTrigger(IStore store)
        {
            var error = string.Empty;

            // Get the relationship records to see if the two channels are connected
            // AND if they are connected, what pair type they are.
            var repRecords = store.All<Channel>().ToList().ConvertAll(c => (Record)c);
            repRecords = repRecords.Append(store.All<Relationship>().ToList().ConvertAll(r => (Record)r));

            Channel pairedChannel = ChannelPairHelper.GetConfiguredChannelPair(this, repRecords);

            if (pairedChannel.IsNotNull() && this.IsTurbo && pairedChannel.IsTurbo)
            {
                error = this.LowTriggerSpeed != pairedChannel.LowTriggerSpeed ? StringTable.Get(Channel.ChannelPairLowTriggerCheckError) : string.Empty;
            }

            return new Advisory(Id, "ChannelPairLowTriggerError", error, Channel.ChannelPairLowTriggerCheck, typeof(Channel));
        }

        /// <summary>
        /// Checked only when both partners are turbo: high trigger speeds must be equal.
        /// </summary>
        private Advisory CheckChannelPairHighTrigger(IStore store)
        {
            var error = string.Empty;

            // Get the relationship records to see if the two channels are connected
            // AND if they are connected, what pair type they are.
            var repRecords = store.All<Channel>().ToList().ConvertAll(c => (Record)c);
            repRecords = repRecords.Append(store.All<Relationship>().ToList().ConvertAll(r => (Record)r));

            Channel pairedChannel = ChannelPairHelper.GetConfiguredChannelPair(this, repRecords);

            if (pairedChannel.IsNotNull() && this.IsTurbo && pairedChannel.IsTurbo)
            {
                error = this.HighTriggerSpeed != pairedChannel.HighTriggerSpeed ? StringTable.Get(Channel.ChannelPairHighTriggerCheckError) : string.Empty;
            }

            return new Advisory(Id, "ChannelPairHighTriggerError", error, Channel.ChannelPairHighTriggerCheck, typeof(Channel));
        }

        /// <summary>
        /// Not a pair check despite its name: a turbo channel needs HighTriggerSpeed at least
        /// LowTriggerSpeed, so 1200 against 1500 fails.
        /// </summary>
        private Advisory CheckChannelPairTriggerSpeeds(IStore store)
        {
            var error = string.Empty;

            if (this.IsTurbo && this.HighTriggerSpeed < this.LowTriggerSpeed)
            {
                error = StringTable.Get(Channel.ChannelPairTriggerSpeedsCheckError);
            }

            return new Advisory(Id, "ChannelPairTriggerSpeedsError", error, ChannelPairTriggerSpeedsCheck, typeof(Channel));
        }

        /// <summary>
        /// An asset path is only allowed when the module information for the parent module's slot
        /// in the in-memory store shows a CMS license; with no information record there is no
        /// error.
        /// </summary>
        private Advisory CheckCMSLicenseForAssetPath(IStore store)
        {
            var error = string.Empty;

            if (this.AssetPath.IsNotNullOrEmpty())
            {
                // Find the relative ModuleInformation sibling record
                ModuleInformation mi = All.AllStores[Stores.InMemory].All<ModuleInformation>().FirstOrDefault(moduleInformation => moduleInformation.Number == this.Parent.SlotNumber);

                if (mi.IsNotNull())
                {
                    error = !mi.CmsLicense ? StringTable.Get(Channel.CMSLicenseForAssetPathCheckError) : string.Empty;
                }
            }

            return new Advisory(Id, "CMSLicenseForAssetPathError", error, CMSLicenseForAssetPathCheck, typeof(Channel));
        }
      
        private Advisory CheckHydroCollectionGroupSettings(IStore store)
        {
            //If we are on a Hydro Asset.
            //1) find the companion transducers
            //2) make sure we are the same as our companions.

            //Find ourselves, if we are part of a hydro asset grouping.
            var iAmAHydroChannel = store.All<HydroChannel>().FirstOrDefault(hc => hc.ChannelId == Id);

            //if we have an iAmAHydroChannel, See if there are other hydro channels that with the same HydroAssetID
            //if there are, each one of these hydro channels will have waveform and iness and phase settings that need to match also.

            string error = string.Empty;

            if (iAmAHydroChannel.IsNotNull() && iAmAHydroChannel.HydroAssetId != Guid.Empty)
            {
                // The loop also visits this channel's own hydro record, which matches itself.
                foreach (HydroChannel hydroChannel in store.All<HydroChannel>().Where(hc => hc.HydroAssetId == iAmAHydroChannel.HydroAssetId).ToList())
                {
                    Channel chanCompanion = store.All<Channel>().FirstOrDefault(ch => ch.Id == hydroChannel.ChannelId);
                    // we are peering against the other channels.  
                    // note the function will return false if the chanCompanion = null.
                    if (AreCollectionSettingsSame(chanCompanion) == false)
                    {
                        error = HydroCollectionGroupCheckError.Translate();
                    }
                }
            }

            return new Advisory(Id,
                                "HydroCollectionGroupError",
                                error,
                                Channel.HydroCollectionGroupCheck,
                                typeof(Channel));
        }

        private Advisory CheckRecipCollectionGroupSettings(IStore store)
        {
            //If we are on a recip cylinder.
            //1) find our cylinder relationship
            //2) find all of the channels that are part of the relationship
            //3) make sure channels of the same type share collection settings and all share the asset path.
            string error = string.Empty;
            
            //Find if we are on a recip cylinder.
            var iAmOnRecipCylinder = store.All<RecipCylinder>().FirstOrDefault(rc => rc.CrankChannelId == Id ||
                                                                                     rc.HeadChannelId == Id ||
                                                                                     rc.HorizontalChannelId == Id ||
                                                                                     rc.VerticalChannelId == Id);
            if (iAmOnRecipCylinder.IsNotNull())
            {
                //find all of the recip cylinders that are part of the same recip throw as ourselves
                //we don't limit by parent as the search by parent proved to be problematic.
                foreach (RecipCylinder recip in store.All<RecipCylinder>().Where(rc => rc.ThrowId == iAmOnRecipCylinder.ThrowId).ToList())
                {
                    foreach (Channel channel in store.All<Channel>().Where(ch => ch.Id == recip.CrankChannelId ||
                                                                                  ch.Id == recip.HeadChannelId ||
                                                                                  ch.Id == recip.HorizontalChannelId ||
                                                                                  ch.Id == recip.VerticalChannelId).ToList())
                    {
                        // Collection settings are compared only between channels of the same type,
                        // but the asset path must match for every channel on the throw.
                        if (channel.TypeId == this.TypeId && this.AreCollectionSettingsSame(channel) == false)
                        {
                            error = RecipCollectionGroupCheckError.Translate();
                            break;
                        }

                        if (!CheckMatchingAssetPath(channel, this))
                        {
                            error = ChannelPairsHaveSameAssetPathsValidationError.Translate();
                            break;
                        }
                    }
                }
            }

            return new Advisory(Id,
                                "RecipCollectionGroupError",
                                error,
                                Channel.RecipCollectionGroupCheck,
                                typeof(Channel));
        }

        /// <summary>
        /// Warning when a HasFabricatedRecord relationship links this channel to another existing
        /// channel in either direction.
        /// </summary>
        private Advisory CheckRestoredDuplicateIds(IStore store)
        {
            var error = string.Empty;

            var channels = store.All<Channel>().ToList();
            var fabricatedRelationships = store.All<Relationship>()
                .ToList()
                .Where(r => r.TypeId == Relationship.HasFabricatedRecord &&
                            ((r.ParentId == Id && channels.Any(c => r.ChildId == c.Id)) ||
                            (r.ChildId == Id && channels.Any(c => r.ParentId == c.Id))));

            if (fabricatedRelationships.Any())
            {
                error = FabricatedChannelError.Translate();
            }

            return new Advisory(Id,
                                FabricatedChannelError,
                                error,
                                FabricatedChannelCheck,
                                typeof(Channel),
                                AdvisoryType.Warning);
        }

        /// <summary>
        /// A configured pair partner must have the same collection settings as this channel, as
        /// defined by AreCollectionSettingsSame.
        /// </summary>
        private Advisory CheckChannelPairSettings(IStore store)
        {
            string error = string.Empty;

            // Get the relationship records to see if the two channels are connected
            // AND if they are connected, what pair type they are.
            var repRecords = store.All<Channel>().ToList().ConvertAll(c => (Record)c);
            repRecords = repRecords.Append(store.All<Relationship>().ToList().ConvertAll(r => (Record)r));

            Channel pairedChannel = ChannelPairHelper.GetConfiguredChannelPair(this, repRecords);

            if (pairedChannel.IsNotNull())
            {
                // if the two channels don't have the same collection settings then complain...
                error = this.AreCollectionSettingsSame(pairedChannel) ? string.Empty : PairedChannelCollectionCheckError.Translate();
            }

            return new Advisory(Id,
                                "PairedChannelCollectionError",
                                error,
                                Channel.PairedChannelCollectionCheck,
                                typeof(Channel));
        }

        /// <summary>
        /// Determines whether [the settings are the same between chan a and chan b].
        /// Goal function of this is to turn yellow if two channels that are suppose to be grouped do not have the
        /// same settings within the group.
        /// </summary>
        /// <param name="chanToCompare">The chan to compare.</param>
        /// <returns></returns>
        private bool AreCollectionSettingsSame(Channel chanToCompare)
        {
            // A null channel never matches. Floats are compared exactly, and the rate is compared
            // through its minutes view.
            return chanToCompare.IsNotNull() &&
                   chanToCompare.EnableAdaptiveIness == this.EnableAdaptiveIness &&
                   chanToCompare.IsTurbo == this.IsTurbo &&
                   chanToCompare.LowTriggerSpeed == this.LowTriggerSpeed &&
                   chanToCompare.HighTriggerSpeed == this.HighTriggerSpeed &&
                   chanToCompare.PhaseTriggerAssociation == this.PhaseTriggerAssociation &&
                   chanToCompare.WaveformCollectionRateMinutes == this.WaveformCollectionRateMinutes &&
                   chanToCompare.WaveformPercentChangeThreshold == this.WaveformPercentChangeThreshold &&
                   chanToCompare.DeltaRPM == this.DeltaRPM;
        }

        /// <summary>
        /// A configured pair partner must have the same adaptive iness setting.
        /// </summary>
        private Advisory CheckChannelPairAdaptiveIness(IStore store)
        {
            var error = string.Empty;

            // Get the relationship records to see if the two channels are connected
            // AND if they are connected, what pair type they are.
            var repRecords = store.All<Channel>().ToList().ConvertAll(c => (Record)c);
            repRecords = repRecords.Append(store.All<Relationship>().ToList().ConvertAll(r => (Record)r));

            Channel pairedChannel = ChannelPairHelper.GetConfiguredChannelPair(this, repRecords);

            if (pairedChannel.IsNotNull())
            {
                error = (this.EnableAdaptiveIness != pairedChannel.EnableAdaptiveIness) ? StringTable.Get(Channel.ChannelPairAdaptiveInessCheckError) : string.Empty;
            }

            return new Advisory(Id, "ChannelPairAdaptiveInessError", error, Channel.ChannelPairAdaptiveInessCheck, typeof(Channel));
        }

        private Advisory CheckRecipAssociatedVibrationChannelHasPhaseTriggerAssociation(IStore store)
        {
            var error = string.Empty;

            // Only a channel of PhaseTriggerChannelType counts as a trigger here; a simulated
            // trigger does not satisfy this rule.
            if (store.All<RecipThrow>().Any(r => r.Id == this.AssociatedRecipId) &&
                store.All<Channel>().Any(c => c.Id == PhaseTriggerAssociation && c.TypeId == PhaseTriggerChannelType) == false)
            {
                error = RecipAssociatedVibrationChannelMustHavePhaseTriggerAssociation.Translate();
            }

            return new Advisory(Id,
                                "RecipAssociatedChannelPhaseTriggerAssociationError",
                                error,
                                RecipAssociatedVibrationChannelMustHavePhaseTriggerAssociation,
                                typeof(Channel));
        }

        /// <summary>
        /// A non-empty AssociatedRecipId must name an existing recip throw.
        /// </summary>
        private Advisory CheckAssociatedRecipRecordExists(IStore store)
        {
            var error = string.Empty;

            if (AssociatedRecipId.Equals(Guid.Empty) == false)
            {
                if (store.All<RecipThrow>().Any(rt => rt.Id == this.AssociatedRecipId) == false)
                {
                    error = AssociatedRecipRecordDoesNotExist.Translate();
                }
            }

            return new Advisory(Id,
                                "AssociatedRecipRecordDoesNotExistError",
                                error,
                                AssociatedRecipRecordDoesNotExist,
                                typeof(Channel));
        }

        private Advisory CheckRecipAssociationForSegmentAnalysis(IStore store)
        {
            var error = string.Empty;

            // Applies only when the channel carries a recip segment measurement of one of the
            // three listed types.
            if (store.All<Measurement>().Any(m => m.ChannelId == Id &&
                                                 (m.TypeId == Measurement.RecipSegmentAccelFirstMeasurementTypeId ||
                                                  m.TypeId == Measurement.RecipSegmentVelFirstMeasurementTypeId ||
                                                  m.TypeId == Measurement.RecipSegmentRVFirstMeasurementTypeId)))
            {

                var isRecipAssociatedRelationship = store.All<Relationship>().FirstOrDefault(r => r.ParentId == Id && r.TypeId == Relationship.IsRecipAssociated);
                var recipThrow = store.All<RecipThrow>().FirstOrDefault(rt => rt.Id == AssociatedRecipId);
                var recipCylinder = store.All<RecipCylinder>().FirstOrDefault(rc => rc.HeadChannelId == Id || rc.CrankChannelId == Id || rc.VerticalChannelId == Id || rc.HorizontalChannelId == Id);

                // An IsRecipAssociated relationship from this channel whose child is the
                // associated throw is required, unless the channel fills a slot on some recip
                // cylinder.
                if (isRecipAssociatedRelationship == null || 
                    recipThrow == null || 
                    isRecipAssociatedRelationship.ChildId != recipThrow.Id)
                {
                    if (recipCylinder == null)
                    {
                        error = MissingRecipThrowAssociationForSegmentAnalysis.Translate();
                    }
                }
            }

            return new Advisory(Id,
                                "MissingRecipThrowAssociationForSegmentAnalysisError",
                                error,
                                MissingRecipThrowAssociationForSegmentAnalysis,
                                typeof(Channel));
        }

        /// <summary>
        /// Throw name and cylinder name joined without a separator; either part is empty when not
        /// found.
        /// </summary>
        private string ResolveRecipThrowAndCylinderPaths(IStore store)
        {
            return GetAssociatedThrowName(store) + GetAssociatedCylinderName(store);
        }

        private string GetAssociatedThrowName(IStore store)
        {
            var assocName = string.Empty;
            RecipThrow assocThrow = null;

            // A rod drop channel owns its throw directly through the throw's ParentId; other types
            // reach the throw through the cylinder whose slot they fill.
            if (this.TypeId == RodDropChannelType)
            {
                assocThrow = store.All<RecipThrow>().FirstOrDefault(thr => thr.ParentId == this.Id);
            }
            else
            {
                var cylinder = store.All<RecipCylinder>().FirstOrDefault(cyl => cyl.HorizontalChannelId == Id || cyl.VerticalChannelId == Id || cyl.CrankChannelId == Id || cyl.HeadChannelId == Id);
                if (cylinder.IsNotNull())
                {
                    assocThrow = cylinder.Parent;
                }
            }

            if (assocThrow.IsNotNull())
            {
                assocName = assocThrow.Name;
            }

            return assocName;
        }

        private string GetAssociatedCylinderName(IStore store)
        {
            var assocName = string.Empty;

            var cylinder = store.All<RecipCylinder>().FirstOrDefault(cyl => cyl.HorizontalChannelId == Id || cyl.VerticalChannelId == Id || cyl.CrankChannelId == Id || cyl.HeadChannelId == Id);
            if (cylinder.IsNotNull())
            {
                assocName = cylinder.Name;
            }

            return assocName;
        }

        /// <summary>
        /// Adopts placement from the replacement root. A channel root gives its module, and the
        /// number and template come from the existing record when there is one, else from the root.
        /// A bearing root gives its module, any other root its own id as module, and both take
        /// index as the number. The name then gets " slot.number" appended, e.g. "Bearing X" in UI
        /// slot 4 with Number 2 becomes "Bearing X 4.3", or "Bearing X 3" without a module; each
        /// call appends again.
        /// </summary>
        public void PreserveFields(int index, Record existingRecord, Record replacementRoot, IEnumerable<TemplateNode> replacementRoots, IStore editStore)
        {
            string strSlotWithName = string.Empty;
            Channel replacementChannel = replacementRoot as Channel;
            if (replacementChannel.IsNotNull())
            {
                this.ModuleId = replacementChannel.ModuleId;

                if (existingRecord.IsNotNull())
                {
                    this.Number = ((Channel)existingRecord).Number;
                    this.TemplateId = ((Channel)existingRecord).TemplateId;
                }
                else
                {
                    this.Number = replacementChannel.Number;
                    this.TemplateId = replacementChannel.TemplateId;
                }
            }
            else
            {
                RollingElementBearing replacementRollingElementBearing = replacementRoot as RollingElementBearing;
                if (replacementRollingElementBearing.IsNotNull())
                {
                    this.ModuleId = replacementRollingElementBearing.ModuleId;
                    this.Number = index;
                }
                else
                {
                    this.ModuleId = replacementRoot.Id;
                    this.Number = index;
                }
            }

            if (editStore != null)
            {
                Module parentModule = editStore.All<Module>().FirstOrDefault(m => m.Id == ModuleId);
                if (parentModule != null)
                {
                    strSlotWithName = parentModule.SlotNumberUI.ToString() + ".";
                }
            }

            this.Name = this.Name + " " + strSlotWithName + this.ChannelNumberUI.ToString();
        }

        /// <summary>
        /// Carries orientation and direction from the channel's old transducer to its new one.
        /// Under the PDC profile, a new transducer whose power is not two-wire, thermocouple or RTD
        /// is set to high impedance.
        /// </summary>
        public void PreserveFields(List<Record> old_records, List<Record> new_records)
        {
            Channel old_ch = old_records.FirstOrDefault(r => r.Id == this.Id) as Channel;
            if (old_ch != null)
            {
                Transducer old_transducer = old_records.FirstOrDefault(r => r.Id == old_ch.TransducerId) as Transducer;
                Transducer new_transducer = new_records.FirstOrDefault(r => r.Id == this.TransducerId) as Transducer;

                // if both transducers are valid
                if (old_transducer != null && new_transducer != null)
                {
                    new_transducer.Orientation = old_transducer.Orientation;
                    new_transducer.Direction = old_transducer.Direction;
                    // default the new channel sensor power to high impedance if we are configured for non-protection
                    if (Normevex.Core.Domain.Module.PDCProfile &&
                        new_transducer.Power != TransducerPower.TwoWire &&
                        new_transducer.Power != TransducerPower.Thermocouple &&
                        new_transducer.Power != TransducerPower.ThermocoupleGrounded &&
                        new_transducer.Power != TransducerPower.ThreeWireRtd &&
                        new_transducer.Power != TransducerPower.TwoWireRtd &&
                        new_transducer.Power != TransducerPower.FourWireRtd)
                    {
                        new_transducer.Power = TransducerPower.HighImpedance;
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs after creation and changes the channel passed in, not this instance, and only under
        /// the PDC profile. DeltaRPM 10 is the lower bound of its Range attribute.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Channel))]
        public void SetInitialActivity(Channel channel)
        {
            if (Normevex.Core.Domain.Module.PDCProfile)
            {
                channel.FaultMode = FaultModes.TimedFaultDefeatAndFaultNonLatching;
                channel.LowTriggerSpeed = 0;
                channel.HighTriggerSpeed = 0;
                channel.EnableAdaptiveIness = false;
                channel.DeltaRPM = 10;
                channel.Grouping = true;
            }
        }

        /// <summary>
        /// Stub channel whose Id is the default template id.
        /// </summary>
        public Record GetDefaultTemplateQuery()
        {
            return new Channel() { Id = Channel.DefaultTemplateId };
        }

        /// <summary>
        /// string.Format in the MaxXY errors inserts channel names through this.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }


        #region Helpers

        /// <summary>
        /// Recomputes measurement activity from the channel state. Primary measurements follow
        /// this.IsActive. A non-primary one is active when active is true and either the channel
        /// type has no trigger association or it does not need a trigger it lacks: synchronous,
        /// speed and listed measurement types need one. Example: active, no association,
        /// synchronous measurement, trigger-capable channel type gives inactive; with an
        /// association it gives active.
        /// </summary>
        public void UpdateMeasurementActivity(bool active, Guid association)
        {
            if (!UseActiveRecord)
            {
                return;
            }

            // The trigger channel is looked up only to spot a simulated trigger.
            var phaseTrigger = association != Guid.Empty ? Store.Single<Channel>(association) : null;

            try
            {
                var meas = MeasurementsConfig;
                List<Record> measList = new List<Record>();

                if (meas.Any())
                {
                    foreach (var m in meas)
                    {
                        if (m.IsPrimary)
                        {
                            if (this.IsActive != m.IsActive)
                            {
                                m.IsActive = this.IsActive;
                                measList.Add(m);
                            }
                        }
                        else
                        {
                            var activityInitialValue = m.IsActive;

                            var ChannelType = this.Meta as ChannelType;
                            var MeasurementType = m.Meta as MeasurementType;

                            m.IsActive = active && (!(association == Guid.Empty && (MeasurementType.IsSynchronous || m.TypeId == Measurement.SpeedTypeId || 
                                                      MeasurementsRequiringPhaseTriggerAssociation.Any(t => t.Item1 == m.TypeId && t.Item2 == m.Parent.TypeId))) || 
                                                    ChannelType.HasPhaseTriggerAssociation == false);

                            // phase measurements stay inactive when the phase trigger is simulated
                            if (m.TypeId == MeasurementType.PhaseTypeId && m.IsActive && phaseTrigger.IsNotNull() && phaseTrigger.TypeId == SimulatedPhaseTriggerChannelType)
                            {
                                m.IsActive = false;
                            }

                            if (m.IsActive != activityInitialValue)
                            {
                                measList.Add(m);
                            }
                        }
                    }
                }

                // Only measurements whose flag changed are written, together as updates in one
                // transaction; exceptions are caught and logged so the setter that called this
                // does not fail.
                if (measList.Any())
                {
                    Log.AtDebug(string.Format("updating measurements to store {0} for {1}", meas.Count(), this.Name));
                    this.Store.Transaction(Enumerable.Empty<Record>(), measList, Enumerable.Empty<Record>(), false);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Yo");
            }
        }

        /// <summary>
        /// Returns (A, B) for a valid pair or (null, null). Both types must be explicitly or legacy
        /// pairable and either equal or an SMax pair. Example: Number 4 is UI 5, an A channel,
        /// paired with UI 6 on the same module.
        /// </summary>
        public static Tuple<Channel, Channel> GetPairableChannels(IEnumerable<Channel> existingChannels, Channel channel)
        {
            bool pairBChannelExist = true;
            Channel channelB = null;
            Channel channelA = null;

            if (channel.IsNull())
            {
                return Tuple.Create(channelA, channelB);
            }

            if (!ChannelPairHelper.IsExplicitlyPairable(channel.TypeId) && !ChannelPairHelper.IsChannelLegacyPairSupported(channel.TypeId))
            {
                channelA = null;
                channelB = null;
                return Tuple.Create(channelA, channelB);
            }

            if (IsChannelA(channel))
            {
                channelB = GetBChannel(existingChannels, channel);
                channelA = channel;
            }
            else
            {
                channelA = GetAChannel(existingChannels, channel);
                channelB = channel;
            }

            if (channelA.IsNotNull() && channelB.IsNotNull())
            {
                if (!Channel.IsSMaxChannelPair(channelA, channelB) && channelA.TypeId != channelB.TypeId)
                {
                    pairBChannelExist = false;
                }

                if (!(ChannelPairHelper.IsExplicitlyPairable(channelA.TypeId) || ChannelPairHelper.IsChannelLegacyPairSupported(channelA.TypeId)) ||
                    !(ChannelPairHelper.IsExplicitlyPairable(channelB.TypeId) || ChannelPairHelper.IsChannelLegacyPairSupported(channelB.TypeId)))
                {
                    pairBChannelExist = false;
                }
            }
            else
            {
                pairBChannelExist = false;
            }

            if (pairBChannelExist == false)
            {
                channelA = null;
                channelB = null;
            }

            return Tuple.Create(channelA, channelB);
        }

        public static bool IsChannelA(Channel channel)
        {
            // Odd UI numbers are A channels: Number 0 is UI 1.
            return ((channel.ChannelNumberUI % 2) == 1);
        }

        /// <summary>
        /// Returns null when the given channel is itself a B channel or no next channel exists on
        /// its module.
        /// </summary>
        public static Channel GetBChannel(IEnumerable<Channel> channels, Channel channel)
        {
            Channel result = null;
            if (IsChannelA(channel))
            {
                result = channels.FirstOrDefault(ch => ch.ModuleId == channel.ModuleId && ch.ChannelNumberUI == channel.ChannelNumberUI + 1);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the given channel is an A channel or no previous channel exists on its
        /// module.
        /// </summary>
        public static Channel GetAChannel(IEnumerable<Channel> channels, Channel channel)
        {
            Channel result = null;
            if (IsChannelA(channel) == false)
            {
                result = channels.FirstOrDefault(ch => ch.ModuleId == channel.ModuleId && ch.ChannelNumberUI == channel.ChannelNumberUI - 1);
            }

            return result;
        }

        #endregion

        #region Linearization

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public bool CanUseLinearization
        {
            get
            {
                // Only the axial position and the two differential expansion templates allow
                // linearization.
                if (TemplateId == AxialPositionTemplateId ||
                    TemplateId == DiffExpSingleProbeTemplateId ||
                    TemplateId == DiffExpCompInputSmaxTemplateId)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets / sets whether to use linearization on this channel.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(32)]
        public bool UseLinearization
        {
            get { return useLinearization; }
            set
            {
                // The flag is forced off when a transducer is set and the template does not allow
                // linearization. It depends on TransducerId and TemplateId at the time of
                // assignment; changing them later does not revisit it.
                if (TransducerId != System.Guid.Empty && CanUseLinearization == false)
                {
                    Set(ref useLinearization, false, nameof(UseLinearization));
                    return;
                }

                Set(ref useLinearization, value, nameof(UseLinearization));
            }
        }

        private bool useLinearization;

        /// <summary>
        /// Finds the segment whose XValue equals the transducer's ZeroPosition exactly and converts
        /// its YValue with ConvertScaleTo from the measurement unit toward the transducer unit.
        /// Returns true only when that conversion ran; the output is reset to 0 first, so it stays
        /// 0 on failure.
        /// </summary>
        public bool DetermineUnitOffsetForLinearization(ref float scaled_unit_offset, Unit measurement_unit)
        {
            bool canUseLinearization = false;
            bool scaleComesBackOk = false;
            float offsetRaw = 0.0f;

            scaled_unit_offset = 0.0f;
            if (Transducer.IsNotNull())
            {
                float zeroPosition = Transducer.ZeroPosition; 
                
                List<LinearizationSegment> linearizationSegments = Store.All<LinearizationSegment>()
                                                                        .Where(ls => ls.ChannelId == this.Id)
                                                                        .OrderBy(ls => ls.XValue)
                                                                        .ToList();
                
                if (linearizationSegments.Any())
                {
                    foreach (LinearizationSegment linearizationSegment in linearizationSegments)
                    {
                        if (linearizationSegment.XValue == zeroPosition)
                        {
                            canUseLinearization = true;
                            offsetRaw = linearizationSegment.YValue;
                            break;
                        }
                    }

                    if (canUseLinearization)
                    {
                        Unit transducerUnit = Transducer.Unit;
                        if (transducerUnit.IsNotNull() && measurement_unit.IsNotNull())
                        {
                            scaled_unit_offset = measurement_unit.ConvertScaleTo(offsetRaw, transducerUnit);
                            scaleComesBackOk = true;
                        }
                    }
                }
            }
            
            return scaleComesBackOk;
        }

        #endregion

        #region Recip Analyzer

        /// <summary>
        /// Gets / sets the ID of the recip throw this channel is associated with.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(33)]
        public Guid AssociatedRecipId
        {
            get { return associatedRecipId; }
            set
            {
                // Only a real change, and only in active-record mode, touches relationships.
                if (Set(ref associatedRecipId, value, nameof(AssociatedRecipId)) == true)
                {
                    if (UseActiveRecord)
                    {
                        // Associating with an existing throw sets Grouping, adds an
                        // IsRecipAssociated relationship when none links this channel to it, and
                        // deletes IsRecipAssociated relationships to any other target.
                        if (Store.All<RecipThrow>().Where(rt => rt.Id == this.associatedRecipId).Any())
                        {
                            this.Grouping = true;
                            if (Store.All<Relationship>().Where(r => r.ParentId == this.Id && r.ChildId == this.associatedRecipId).IsNullOrEmpty())
                            {
                                Relationship peerRelationship = new Relationship()
                                                                {
                                                                    Id = Guid.NewGuid(),
                                                                    ParentId = this.Id,
                                                                    ChildId = this.associatedRecipId,
                                                                    TypeId = Relationship.IsRecipAssociated,
                                                                    RelationshipType = RelationshipTypes.Association
                                                                };
                                Store.Add(peerRelationship);
                            }

                            var hasPairRelationshipsToDelete = Store.All<Relationship>().Where(r => r.ParentId == this.Id && r.ChildId != this.associatedRecipId && r.TypeId == Relationship.IsRecipAssociated).ToList();
                            if (hasPairRelationshipsToDelete.Any())
                            {
                                Store.DeleteMany<Relationship>(hasPairRelationshipsToDelete);
                            }
                        }
                        else
                        {
                            // An id that names no throw is undone: matching IsRecipAssociated
                            // relationships are deleted and the id is reset to empty, and once it
                            // is empty every IsRecipAssociated relationship from this channel is
                            // removed.
                            List<Record> relationshipsToDelete = new List<Record>();

                            List<Relationship> fromRelationshipDelete = Store.All<Relationship>().Where(r => r.ParentId == this.Id &&
                                                                                                             r.ChildId == this.associatedRecipId &&
                                                                                                             r.TypeId == Relationship.IsRecipAssociated).ToList();
                            if (fromRelationshipDelete.Any())
                            {
                                relationshipsToDelete.AddRange(fromRelationshipDelete);
                                Set(ref associatedRecipId, Guid.Empty, nameof(AssociatedRecipId));
                            }

                            // search for any fabricated relationships.
                            if (this.associatedRecipId.Equals(Guid.Empty))
                            {
                                List<Relationship> relationshipsFromRelationshipDelete = Store.All<Relationship>().Where(r => r.ParentId == this.Id &&
                                                                                                                              r.TypeId == Relationship.IsRecipAssociated).ToList();
                                relationshipsToDelete.AddRange(relationshipsFromRelationshipDelete);
                            }

                            // delete any relationships we have set to empty
                            if (relationshipsToDelete.Any())
                            {
                                Store.DeleteMany<Record>(relationshipsToDelete);
                            }
                        }
                    }
                }
            }
        }

        private Guid associatedRecipId = Guid.Empty;

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public ObservableCollection<Record> AvailableRecip
        {
            get
            {
                // Outside active-record mode the list holds one blank RecipThrow. Otherwise it is
                // a blank RecipCylinder followed by the top-level throws (ParentId empty), so a
                // blank entry heads the list in both cases.
                ObservableCollection<Record> result = new ObservableCollection<Record>() { new RecipThrow() };
                List<Record> recipList = new List<Record>() { new RecipCylinder() };
                
                if (this.UseActiveRecord && Store.IsNotNull())
                {
                    recipList.AddRange(Store.All<RecipThrow>().Where(r => r.ParentId.Equals(Guid.Empty)).ToList());
                    result = new ObservableCollection<Record>(recipList);
                }

                return result;
            }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [Value(Name = nameof(AssociatedRecipId))]
        public RecipThrow AssociatedRecipThrow
        {
            get { return this.ResolveFromAttribute(() => AssociatedRecipThrow); }
            set { this.Cache(value); }
        }

        /// <summary>
        /// Gets / sets the associated recip throw or cylinder name.
        /// There will also be validations for phase trigger association and such
        /// that will ensure that this channel is set up to work as required within
        /// the channel set and with the selected measurements.
        /// </summary>
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public string AssociatedRecipName
        {
            get
            {
                // Name of the associated throw when found; otherwise the translated none word for
                // an empty id, or the invalid word for an id matching no throw (or when not in
                // active-record mode). The setter only caches.
                if (UseActiveRecord && Store.IsNotNull())
                {
                    var assocRecip = Store.All<RecipThrow>().FirstOrDefault(r => r.Id == AssociatedRecipId);
                    if (assocRecip.IsNotNull())
                    {
                        return assocRecip.Name;
                    }
                }

                if (AssociatedRecipId == Guid.Empty)
                {
                    return NoneWord.Translate();
                }

                return Invalid.Translate();
            }
            set { this.Cache(value); }
        }

        /// <summary>
        /// Gets / sets whether or not this channel is in a loose group with others
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(34)]
        public bool IsLooseGrouping
        {
            get { return isLooseGrouping; }
            set { Set(ref isLooseGrouping, value, nameof(IsLooseGrouping)); }
        }

        private bool isLooseGrouping;
        #endregion


        #region ICollectable impl

        private string nameId = string.Empty;

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId
        {
            // Exposes the UI number as an object; the setter unboxes to int, so assigning a value
            // that is not a boxed int throws InvalidCastException.
            get { return this.ChannelNumberUI; }
            set { this.ChannelNumberUI = (int)value; }
        }

        #endregion

        #region IChild2 impl

        public Record GetParent()
        {
            return Parent;
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [Parent(typeof(Module))]
        [DualPurpose(nameof(ModuleId))]
        public Guid ParentId
        {
            // Alias of ModuleId, so parent-based lookups and ModuleId stay in one field.
            get { return ModuleId; }
            set { ModuleId = value; }
        }

        #endregion

        #region Is Channels of this type managed by Recip Analyzer outside of Edit Channel Dialog

        /// <summary>
        /// Cylinder pressure and rod position channels are the types checked for recip slot
        /// assignment and recip path components.
        /// </summary>
        public bool IsNewerRecipChannelType()
        {
            return ((this.TypeId == Channel.CylinderPressureChannelType) ||
                    (this.TypeId == Channel.RodPositionChannelType));
        }
        public bool IsHydroRotorShapeChannelType()
        {
            return ((TypeId == AirGapChannelType) || (TypeId == ChannelType.MagneticFluxType));
        }

        public bool ChannelTypeSupportsSampleRate720()
        {
            return ((TypeId == AccelerationChannelType) || (TypeId == VelocityChannelType) || (TypeId == RecipImpactChannelType));
        }
        #endregion

        #region Callbacks

        /// <summary>
        /// Keeps HasPair relationships in line with PairAB in two passes over channel views. The
        /// first queues an A-to-B relationship for every pair with both flags set that has none
        /// yet; the second collects existing relationships of pairs with either flag cleared. Adds
        /// and deletes are written at the end, and the two criteria never select the same pair.
        /// </summary>
        [Callback("Send", IsStatic = true)]
        public void BeforeSend()
        {
            List<ChannelRecordView> channels = Store.All<ChannelRecordView>().ToList();
            List<Relationship> relationshipAdds = new List<Relationship>();
            List<Record> deleteRelationships = new List<Record>();

            Func<ChannelRecordView, ChannelRecordView, bool> canMakeChannelRelationship = (aChannelView, bChannelView) =>
            {
                // Pending additions are included because both channels of a pair are visited, so
                // the second visit must see the relationship queued by the first. Despite its name
                // the function returns true when a relationship already exists.
                IList<Relationship> relationshipsToQuery = Store.All<Relationship>().ToList().Append(relationshipAdds);
                return relationshipsToQuery.Any(rel => rel.ParentId == aChannelView.Channel.Id &&
                                                       rel.ChildId == bChannelView.Channel.Id &&
                                                       rel.TypeId == Relationship.HasPair);
            };

            foreach (var channel in channels)
            {
                var pairedChannels = ChannelRecordView.GetPairableChannelViews(channels, channel);
                ChannelRecordView aChannelView = pairedChannels.Item1;
                ChannelRecordView bChannelView = pairedChannels.Item2;

                if (aChannelView.IsNotNull() && bChannelView.IsNotNull() && aChannelView.Channel.PairAB == true && bChannelView.Channel.PairAB == true)
                {
                    if (canMakeChannelRelationship(aChannelView, bChannelView) == false)
                    {
                        var pairedChannelRelation = new Relationship()
                                                    {
                                                        Id = Guid.NewGuid(),
                                                        ParentId = aChannelView.Channel.Id,
                                                        ChildId = bChannelView.Channel.Id,
                                                        TypeId = Relationship.HasPair,
                                                        // The next bit is not needed as the Relationship relationshipTypeController should handle this.
                                                        RelationshipTypeId = (ushort)RelationshipTypes.HasA,
                                                    };
                        relationshipAdds.Add(pairedChannelRelation);
                    }
                }
            }

            foreach (var channel in channels)
            {
                var pairedChannels = ChannelRecordView.GetPairableChannelViews(channels, channel);
                ChannelRecordView aChannelView = pairedChannels.Item1;
                ChannelRecordView bChannelView = pairedChannels.Item2;
                
                if (aChannelView.IsNotNull() && bChannelView.IsNotNull())
                {
                    if (!aChannelView.Channel.PairAB || !bChannelView.Channel.PairAB)
                    {
                        Relationship pairedChanRelationship = Store.All<Relationship>().FirstOrDefault(rel => rel.ParentId == aChannelView.Channel.Id &&
                                                                                                              rel.ChildId == bChannelView.Channel.Id &&
                                                                                                              rel.TypeId == Relationship.HasPair);
                        // The same pair is reached from both of its channels, so deletions are
                        // deduplicated by Id.
                        if (pairedChanRelationship.IsNotNull() && deleteRelationships.FirstOrDefault(rel => rel.Id == pairedChanRelationship.Id).IsNull())
                        {
                            deleteRelationships.Add(pairedChanRelationship);
                        }
                    }
                }
            }

            Store.AddMany<Relationship>(relationshipAdds);
            Store.DeleteMany<Record>(deleteRelationships);
        }

        /// <summary>
        /// Clears recip associations that point to a throw no longer in the store, then writes the
        /// changed channels and deletes their remaining IsRecipAssociated relationships in batches.
        /// </summary>
        [Callback("Trim", IsStatic = true)]
        public void BeforeTrim()
        {
            List<ChannelRecordView> existingChannels = Store.All<ChannelRecordView>().ToList();
            List<Record> relationshipsDelete = new List<Record>();
            List<Record> channelsUpdate = new List<Record>();

            foreach (var cv in existingChannels)
            {
                if (cv.Channel.IsNotNull())
                {
                    if (cv.Channel.AssociatedRecipId.Equals(Guid.Empty) == false)
                    {
                        if (Store.All<RecipThrow>().ToList().Where(rt => rt.Id == cv.Channel.AssociatedRecipId).ToList().Any() == false)
                        {
                            // Assigning through the property runs its setter, which in
                            // active-record mode may already delete relationships; the query that
                            // follows collects whatever remains.
                            cv.Channel.AssociatedRecipId = Guid.Empty;
                            List<Relationship> isRecipRelationshipList = Store.All<Relationship>().Where(r => r.TypeId == Relationship.IsRecipAssociated && r.ParentId == cv.Channel.Id).ToList();

                            channelsUpdate.Add(cv.Channel);
                            relationshipsDelete.AddRange(isRecipRelationshipList);
                        }
                    }
                }
            }

            if (channelsUpdate.Any())
            {
                Store.UpdateMany<Record>(channelsUpdate);
            }
            if (relationshipsDelete.Any())
            {
                Store.DeleteMany<Record>(relationshipsDelete);
            }
        }
        #endregion
    }
}
