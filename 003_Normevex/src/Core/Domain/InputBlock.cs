/*
 * Models one input of a logic block as a persisted record. For a SetInput it gathers tagged
 * measurements by the Source tag name and ChannelTypeId, possibly across modules; for other input
 * types it looks them up by slot, channel number and an optional selected measurement. Enum
 * settings travel over protobuf through int shadow properties, while derived lists such as
 * Measurements, Pairs, Lines and the Available pickers are rebuilt from the inherited Store and
 * fall back to local caches when no active record is in use. CreateGrouplines turns the modules
 * found by GetAllTagMeasurements into GroupLine records numbered by NextGroupLine, and
 * GetValidations checks those lines against module limits and writer counts. Two creation
 * callbacks clear a selected measurement on blocks that match a newly created channel or module.
 */
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.Helpers.FunctionalSafety;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using ProtoBuf.Meta;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Record subclass whose edits go through the inherited Set, Notify and Change members and
    /// whose lookups go through the inherited Store; UseActiveRecord decides whether many of the
    /// derived getters query the store or return cached values.
    /// </summary>
    [ProtoContract]
    [Aggregate]
    public class InputBlock : Record, ILocatable, IChild2, IOrderedNode, Identity, INavigable, IChild3
    {
        /// <summary>
        /// Keys for the advisories raised by the validation methods near the end of the class; the
        /// ones used there are passed both to Translate for the message text and to Advisory as its
        /// identifier.
        /// </summary>
        public const string InputBlockGroupLineError = "InputBlockGroupLineError";
        public const string InputBlockGroupLineText = "InputBlockGroupLineText";
        public const string GrouplinesOverMaxHardwareLimited = "GrouplinesOverMaxHardwareLimited";
        public const string ForAnyInputblockHasFaultVotesTrue = "ForAnyInputblockHasFaultVotesTrue";
        public const string OnlyOneWriterForNotOkOrBypassVotesTrue = "OnlyOneWriterForNotOkOrBypassVotesTrue";

        /// <summary>
        /// Help command supplied from outside through OpenBlockHelp; marked so it is not serialized
        /// with the record.
        /// </summary>
        [NonSerialized]
        private ICommand openBlockHelpCommand;

        Severity severity;
        // Held as a plain object so the record loads where WPF is missing (the collector under Mono).
        object severityVisibility;
        /// <summary>
        /// Tag name of a set input. It is compared against TagMeasurement.TagName in the store
        /// queries and copied into GroupLine.TagName, which FindGroupLine also matches, so changing
        /// it stops existing group lines for this block from being found.
        /// </summary>
        string source = string.Empty;
        Guid channelType = Guid.Empty;
        AllChannelNumbers number;
        /// <summary>
        /// Defaults to Slot3 rather than the enum's zero value, so a new block refers to that slot
        /// until one is assigned.
        /// </summary>
        AllMonitorSlotNumbers slotNumber = AllMonitorSlotNumbers.Slot3;
        BlockInput inputType;
        double x;
        double y;

        int order;
        InputOperator operation;
        bool dependent;
        Guid moduleId = Guid.Empty;
        bool notOkVotesTrue;
        bool bypassVotesTrue;

        Guid selectedMeasurementId = Guid.Empty;
        /// <summary>
        /// Fallback list for Measurements and AllMeasurementsForBlock when the store path yields
        /// null; created empty on first read through MeasurementCached.
        /// </summary>
        List<Guid> measurementCached = null;

        /// <summary>
        /// List assigned through Lines; it is only returned while it holds at least one id.
        /// </summary>
        List<Guid> lines = null;
        /// <summary>
        /// Local-module measurement pairs, filled once by GetPairs when localOnly is set. It is
        /// cleared only when Pairs is assigned null, so later store changes are not seen until
        /// then.
        /// </summary>
        List<Tuple<Guid, Guid>> pairs = null;

        /// <summary>
        /// Excluded from both the data-contract and the protobuf serializers, so a loaded record
        /// has no command until one is assigned.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public ICommand OpenBlockHelp
        {
            get
            {
                return openBlockHelpCommand;
            }
            set
            {
                openBlockHelpCommand = value;
            }
        }

        /// <summary>
        /// Returns a RecordQuery typed to InputBlock and bound to this instance for the base
        /// class's querying.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<InputBlock>(this);
        }

        /// <summary>
        /// Lists this record followed by every record from Outputs and Inputs. Because Inputs is
        /// always empty, the result is this block plus its operator blocks, relays and
        /// shared-or-output records.
        /// </summary>
        public override IList<Record> GetDependencies()
        {
            return new List<Record> { this }.Append(Outputs).Append(Inputs);
        }

        /// <summary>
        /// Shows the input type's name through the Name extension, not the operation or the source.
        /// </summary>
        public override string ToString()
        {
            return InputType.Name();
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public override string DisplayName
        {
            // Dependent blocks get one fixed translated caption. Otherwise the translated
            // ForOperation pattern is filled with the translated name of Operation.
            get
            {
                if (Dependent)
                {
                    return "ForAnyXYDependent".Translate();
                }
                else
                {
                    return string.Format("ForOperation".Translate(), Operation.Name().Translate());
                }
            }
        }

        /// <summary>
        /// Protobuf field 1. The protobuf numbers in this class are wire identifiers, so
        /// renumbering or reusing one breaks reading data that was stored earlier.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public string Source
        {
            get { return source; }
            set
            {
                Set(ref source, value);
            }
        }

        [DataMember]
        [ProtoMember(2)]
        public Guid ChannelTypeId
        {
            get
            {
                return channelType;
            }
            set
            {
                // After the new channel type is stored, a dependent block has NotOKVotesTrue
                // turned off. That setter also raises the SupportsNotOkVotesTrue notification.
                Set(ref channelType, value);
                if (Dependent)
                {
                    NotOKVotesTrue = false;
                }
            }
        }

        /// <summary>
        /// Kept out of protobuf, where SeverityId carries it as field 3; data-contract
        /// serialization still writes this enum property.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Severity Severity
        {
            get { return severity; }
            set { Set(ref severity, value); }
        }

        /// <summary>
        /// Casts to and from the enum without a range check, so an int with no matching Severity
        /// member is kept as is. InputTypeId and OperationId follow the same pattern.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(3)]
        public int SeverityId
        {
            get
            {
                return (int)Severity;
            }

            set
            {
                Severity = (Severity)value;
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Visibility SeverityVisibility
        {
            // Collapsed only for AnyXYPairAlertAndDanger3oo4 and Visible for every other
            // operation. Each read also overwrites the object field.
            get
            {
                if (Operation == InputOperator.AnyXYPairAlertAndDanger3oo4)
                {
                    severityVisibility = Visibility.Collapsed;
                    return (Visibility)severityVisibility;
                }

                severityVisibility = Visibility.Visible;
                return (Visibility)severityVisibility;
            }
        }

        /// <summary>
        /// Protobuf field 4, the int form of NumberUI. Setting it goes through NumberUI, so loading
        /// a record runs the same measurement reset and Change logic as an edit.
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public int Number
        {
            get
            {
                return (int)NumberUI;
            }

            set
            {
                NumberUI = (AllChannelNumbers)value;
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public AllChannelNumbers NumberUI
        {
            get { return number; }
            set
            {
                // Captured before the assignment because both the measurement reset and the Change
                // call depend on whether the value really differed.
                bool hasChanged = value != number;

                number = value;
                // The field is written before ResetMeasurement so that AvailableMeasurements,
                // which filters on Number, already sees the new channel. The three notifications
                // are raised even when the value is unchanged, and Change runs only for a real
                // change.
                ResetMeasurement(hasChanged);
                Notify("AvailableMeasurements");
                Notify("SelectedMeasurementId");
                Notify("ChannelName");

                if (hasChanged)
                {
                    Change();
                }
            }
        }

        /// <summary>
        /// Int form of SlotNumberUI, protobuf field 5; like Number, it routes every assignment
        /// through the enum property.
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        public int SlotNumber
        {
            get
            {
                return (int)SlotNumberUI;
            }
            set
            {
                SlotNumberUI = (AllMonitorSlotNumbers)value;
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public AllMonitorSlotNumbers SlotNumberUI
        {
            get
            {
                return slotNumber;
            }
            set
            {
                // Mirrors NumberUI. The field is set before ResetMeasurement so
                // AvailableMeasurements filters on the new slot, the notifications always fire,
                // and Change runs only when the slot differed.
                bool hasChanged = value != slotNumber;

                slotNumber = value;
                ResetMeasurement(hasChanged);
                Notify("AvailableMeasurements");
                Notify("SelectedMeasurementId");
                Notify("ChannelName");

                if (hasChanged)
                {
                    Change();
                }
            }
        }

        /// <summary>
        /// Clears the selection when the slot or channel changed and AvailableMeasurements no
        /// longer offers that id. The field is written directly, bypassing Set, and the callers
        /// raise the SelectedMeasurementId notification right afterwards. Without an active record,
        /// or with nothing selected, the selection is left alone. For input types other than
        /// VisionInput, AvailableMeasurements is empty, so any selection is cleared. Example: a
        /// block moved from channel 1 to channel 2 keeps its measurement id only if channel 2 lists
        /// a measurement with that same id.
        /// </summary>
        private void ResetMeasurement(bool hasChanged)
        {
            if (hasChanged)
            {
                // Confirm our selection is valid.
                if (UseActiveRecord && selectedMeasurementId != Guid.Empty)
                {
                    if (!AvailableMeasurements.Any(m => m.Id == selectedMeasurementId))
                    {
                        selectedMeasurementId = Guid.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Owning module id, protobuf field 6. The setter writes the field without Set, so no
        /// change notification comes from it; ParentId reads and writes the same value.
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public Guid ModuleId
        {
            get { return moduleId; }
            set
            {
                moduleId = value;
            }
        }

        /// <summary>
        /// Chooses between the set-input lookups and the slot/channel lookups throughout the class;
        /// protobuf carries it as InputTypeId, field 7.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public BlockInput InputType
        {
            get { return inputType; }
            set { Set(ref inputType, value); }
        }

        [IgnoreDataMember]
        [ProtoMember(7)]
        public int InputTypeId
        {
            get
            {
                return (int)InputType;
            }

            set
            {
                InputType = (BlockInput)value;
            }
        }

        /// <summary>
        /// Position coordinates, protobuf fields 8 and 9. Location wraps them as a WPF Point.
        /// </summary>
        [DataMember]
        [ProtoMember(8)]
        public double X
        {
            get { return x; }
            set
            {
                Set(ref x, value);
            }
        }

        [DataMember]
        [ProtoMember(9)]
        public double Y
        {
            get { return y; }
            set
            {
                Set(ref y, value);
            }
        }

        public Point Location
        {
            get
            {
                return new Point(X, Y);
            }
            set
            {
                // Assigns X and then Y, each through its own setter.
                X = value.X;
                Y = value.Y;
            }
        }

        [DataMember]
        [ProtoMember(10)]
        public int SortOrder
        {
            get { return order; }
            set
            {
                Set(ref order, value);
            }
        }

        /// <summary>
        /// Selects pair handling for AnyXYPair and AnyXYPairAlertAndDanger3oo4, the group line
        /// layout in CreateGrouplines, and which validations raise messages; protobuf carries it as
        /// OperationId, field 13.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public InputOperator Operation
        {
            get { return operation; }
            set { Set(ref operation, value); }
        }

        [IgnoreDataMember]
        [ProtoMember(13)]
        public int OperationId
        {
            get
            {
                return (int)Operation;
            }

            set
            {
                Operation = (InputOperator)value;
            }
        }

        /// <summary>
        /// Protobuf field 15. Besides the caption in DisplayName, it gates IsNonXyPairable and
        /// makes a ChannelTypeId change clear NotOKVotesTrue.
        /// </summary>
        [DataMember]
        [ProtoMember(15)]
        [MinimumFeatureRevision(FeatureRevision.ResourceTag001Revision, FeatureRevision.ResourceTag001, true)]
        public bool Dependent
        {
            get { return dependent; }
            set
            {
                Set(ref dependent, value);
            }
        }

        /// <summary>
        /// Alias of ModuleId marked as the parent link to a Module. It is not serialized itself
        /// because ModuleId already is, and GetParent and ForAnyHasFaultVotesTrue resolve the
        /// module through it.
        /// </summary>
        [ProtoIgnore]
        [IgnoreDataMember]
        [SubSonicIgnore]
        [Parent(typeof(Module))]
        [DualPurpose("ModuleId")]
        public Guid ParentId 
        { 
            get
            {
                return ModuleId;
            }
            set 
            {
                ModuleId = value;
            }   
        }

        [IgnoreDataMember]
        [ProtoMember(16)]
        [SubSonicIgnore]
        [MinimumFeatureRevision(FeatureRevision.WaveformRevision, FeatureRevision.Waveform, true, false)]
        public bool IsMeasurementStatus
        {
            // Derived flag sent as protobuf field 16: true exactly when a measurement is selected.
            // Anything a reader assigns back is dropped, so the flag is always recomputed from
            // SelectedMeasurementId.
            get 
            { 
                return SelectedMeasurementId != Guid.Empty; 
            }
            
            set
            {
                // Value never used.
            }
        }

        /// <summary>
        /// Measurement chosen for a slot/channel input, or Guid.Empty for the AllMeasurements
        /// choice. It is passed into the TagMeasurement lookups and copied into group lines, and it
        /// is reset by ResetMeasurement and the two creation callbacks.
        /// </summary>
        [DataMember]
        [ProtoMember(17)]
        public Guid SelectedMeasurementId 
        { 
            get
            {
                return selectedMeasurementId;
            }
            set
            {
                Set(ref selectedMeasurementId, value);
            }
        }

        [DataMember]
        [ProtoMember(18)]
        [MinimumFeatureRevision(FeatureRevision.BelveRa004Revision, FeatureRevision.BelveRa004, true, false)]
        public bool NotOKVotesTrue
        {
            get
            {
                return notOkVotesTrue;
            }
            set
            {
                Set(ref notOkVotesTrue, value);
                // The extra notification lets bindings on SupportsNotOkVotesTrue refresh whenever
                // this flag is set.
                Notify("SupportsNotOkVotesTrue");
            }
        }

        /// <summary>
        /// Protobuf field 19. Together with NotOKVotesTrue, it turns on the one-writer-per-line
        /// check in CheckOneToOneRelationshipIfNotOkOrBypassVotesTrue, and it is copied into each
        /// GroupLine.
        /// </summary>
        [DataMember]
        [ProtoMember(19)]
        [MinimumFeatureRevision(FeatureRevision.Soltanix001Revision, FeatureRevision.Soltanix001, true, false)]
        public bool BypassVotesTrue
        {
            get
            {
                return bypassVotesTrue;
            }

            set
            {
                Set(ref bypassVotesTrue, value);
            }
        }

        /// <summary>
        /// Private relationship that ResolveRelationship resolves from the store using the
        /// property's own expression, while the setter stores a supplied list through Cache.
        /// OperatorBlocks and SharedOrOutputs below use the same resolve-or-cache pattern, and
        /// Outputs reads all three.
        /// </summary>
        [Has]
        [IgnoreDataMember]
        IEnumerable<Relay> Relays
        {
            get
            {
                return this.ResolveRelationship(() => Relays);
            }
            set
            {
                this.Cache(value);
            }
        }

        [Has]
        [IgnoreDataMember]
        public IEnumerable<OperatorBlock> OperatorBlocks
        {
            get
            {
                return this.ResolveRelationship(() => OperatorBlocks);
            }
            set
            {
                this.Cache(value);
            }
        }

        [Has]
        [IgnoreDataMember]
        public IEnumerable<SharedOrOutput> SharedOrOutputs
        {
            get
            {
                return this.ResolveRelationship(() => SharedOrOutputs);
            }
            set
            {
                this.Cache(value);
            }
        }

        // ================================================== Misc Properties =========================================================
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string ChannelName
        {
            get
            {
                // The translated not-found text is returned unless the record is active, the input
                // is a vision input, and both a module in SlotNumber and a channel with Number on
                // that module exist. Example: module M1 holding channel C1 yields M1\C1.
                var channelName = "ChannelIsNotFound".Translate();

                if (UseActiveRecord && InputType == BlockInput.VisionInput)
                {
                    // Only the first module with that slot number is considered.
                    var myModule = Store.All(new Module()).FirstOrDefault(x => x.SlotNumber == SlotNumber);
                    if (myModule != null)
                    {
                        var c = Store.All(new Channel()).FirstOrDefault(x => x.Number == Number && x.ModuleId == myModule.Id);
                        if (c != null)
                        {
                            channelName = myModule.Name + "\\" + c.Name;
                        }
                    }
                }

                return channelName;
            }
        }

        [IgnoreDataMember]
        [ProtoMember(12)]
        public List<Guid> Measurements
        {
            get
            {
                List<Guid> result = null;

                // Protobuf field 12. With an active record, AnyXYPair blocks return the first
                // member of each local pair, and every other operation,
                // AnyXYPairAlertAndDanger3oo4 included, returns the local measurement ids. A null
                // result, from no store or no active record, falls back to MeasurementCached.
                // Assigning stores the list there, so it is only read back when the store path
                // yields null.
                if (UseActiveRecord)
                {
                    if (Operation == InputOperator.AnyXYPair)
                    {
                        result = GetPairs(false, true);
                    }
                    else
                    {
                        result = GetMeasurementIds(true);
                    }
                }

                if (result.IsNull())
                {
                    result = MeasurementCached;
                }

                return result;
            }
            set
            {
                MeasurementCached = value;
            }
        }

        // ================================================== Assignable Properties ===================================================
        // These properties will be applied in the Data Model.  We're using these because we will rely on them for 
        // current source values as we process tons of information locally.
        [Assignable]
        public List<Guid> MeasurementCached
        {
            get
            {
                // Lazily recreated whenever the field is null, so this getter never returns null
                // and the Measurements fallback is always a list.
                if (measurementCached == null)
                {
                    measurementCached = new List<Guid>();
                }

                return measurementCached;
            }
            set
            {
                measurementCached = value;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public List<Guid> AllMeasurementsForBlock
        {
            get
            {
                // Same branches as Measurements, but GetPairs and GetMeasurementIds are called
                // with localOnly false, so other modules are included. Assignments are discarded.
                List<Guid> result = null;

                if (UseActiveRecord)
                {
                    if (Operation == InputOperator.AnyXYPair)
                    {
                        result = GetPairs(false, false);
                    }
                    else
                    {
                        result = GetMeasurementIds(false);
                    }
                }

                if (result.IsNull())
                {
                    result = MeasurementCached;
                }
                return result;
            }
            set
            {
                // Read Only Property.
            }
        }

        [IgnoreDataMember]
        [ProtoMember(14)]
        [Assignable]
        public List<Guid> Pairs
        {
            get
            {
                // Resolve receives a producer that returns the second member of each local pair
                // for AnyXYPair and null otherwise. A non-null result is copied with ToList before
                // it is returned.
                var result = this.Resolve<Guid>(() =>
                {
                    if (Operation == InputOperator.AnyXYPair)
                    {
                        return GetPairs(true, true);
                    }

                    return null;
                });

                if (!result.IsNull())
                {
                    return result.ToList();
                }

                return null;
            }
            set
            {
                // Assigning null also drops the local pairs cache, so GetPairs rebuilds it on the
                // next read; any value is then handed to Cache.
                if (value == null)
                {
                    pairs = null;
                }

                this.Cache(value);
            }
        }

        [IgnoreDataMember]
        [ProtoMember(11)]
        [Assignable]
        public List<Guid> Lines
        {
            get
            {
                // An assigned non-empty list wins; an empty or null one falls through to the
                // store.
                if (lines.IsNotNull() && lines.Count > 0)
                {
                    return lines;
                }

                if (Store.IsNotNull())
                {
                    // Queries this block's group lines on its own module on every read; the result
                    // is not kept in the field.
                    return Store.All(new GroupLine()).Where(g => g.InputBlockId == Id && g.ModuleId == ModuleId).ToList().ConvertAll(g => g.Id);
                }

                // Only when there is no store does the field become an empty list, which the next
                // read still skips because it is empty.
                lines = new List<Guid>();
                return lines;
            }
            set
            {
                lines = value;
            }
        }

        /// <summary>
        /// For a SetInput, collects measurement ids from TagMeasurement records matched by block
        /// id, tag name and channel type. It starts with ModuleId and, unless localOnly, adds every
        /// other module whose type is not the empty type. Other input types use the slot, channel
        /// and selected-measurement lookup narrowed to ModuleId. The method returns null when there
        /// is no store, and callers then use the cache.
        /// </summary>
        private List<Guid> GetMeasurementIds(bool localOnly)
        {
            List<Guid> result = null;

            if (Store.IsNotNull())
            {
                if (InputType == BlockInput.SetInput)
                {
                    var list = Store.All_NoCache(new TagMeasurement() { Id = Id, ModuleId = ModuleId, TagName = Source, ChannelTypeId = ChannelTypeId }).ToList();
                    result = list.ConvertAll(tm => tm.Measurement.Id);

                    if (!localOnly)
                    {
                        var modules = Store.All_NoCache(new Module()).Where(m => m.Id != ModuleId && m.TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID).ToList().ConvertAll(mod => mod.Id);
                        foreach (var m in modules)
                        {
                            var tagMeasurements = Store.All_NoCache(new TagMeasurement() { Id = Id, ModuleId = m, TagName = Source, ChannelTypeId = ChannelTypeId }).ToList();
                            var measurements = tagMeasurements.ConvertAll(tm => tm.Measurement.Id);
                            // Append is used as in Outputs, adding each remote module's ids onto
                            // result in the order the modules come from the store.
                            result.Append(measurements);
                        }
                    }
                }
                else 
                {
                    // Store.All receives a TagMeasurement built from slot, number and selected
                    // measurement, and the results are then narrowed to ModuleId.
                    var itemsWanted = Store.All(new TagMeasurement(this.SlotNumber, this.Number, this.SelectedMeasurementId) { Id = Id }).Where(tm => tm.ModuleId == ModuleId);
                    result = itemsWanted.Select(tm => tm.Measurement.Id).ToList();
                }                
            }           

            return result;
        }

        [Has(Cardinality = Cardinality.OneOrMore, ErrorId = "ErrorNoInputMeasurments")]
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IList<TagMeasurement> AllTagMeasurements
        {
            get
            {
                return GetAllTagMeasurements(Store);
            }
        }

        /// <summary>
        /// Uses the given store rather than the Store property, so CreateGrouplines can run against
        /// a passed-in store. For a SetInput it searches all modules by block id, tag name and
        /// channel type and keeps only measurements that pass the severity test. Other inputs
        /// return the slot/channel lookup. With no store the result is an empty list, not null.
        /// </summary>
        private IList<TagMeasurement> GetAllTagMeasurements(IStore store)
        {
            List<TagMeasurement> validTagMeasurements;
            List<TagMeasurement> allTagMeasurements = new List<TagMeasurement>();

            if (InputType == BlockInput.SetInput)
            {
                if (store.IsNotNull())
                {
                    var tagMeasurements = store.All_NoCache(new TagMeasurement() { Id = Id, TagName = Source, ChannelTypeId = ChannelTypeId }).ToList();

                    validTagMeasurements = new List<TagMeasurement>();
                    tagMeasurements.Each((tagMeasurement) =>
                    {
                        var setPoints = new List<SetPoint>();
                        // NotOkSeverity adds every tag measurement directly and leaves setPoints
                        // empty, so nothing is added twice. Alarm needs any enabled set point on
                        // the measurement, and AlertSeverity and DangerSeverity need an enabled
                        // set point of that same severity. Any other severity keeps nothing.
                        // Example: under DangerSeverity, a measurement with only an enabled alert
                        // set point is dropped.
                        switch (Severity)
                        {
                            case Severity.NotOkSeverity:
                                validTagMeasurements.Add(tagMeasurement);
                                break;
                            case Severity.Alarm:
                                // The set point list is read from the store again for each tag
                                // measurement.
                                setPoints = store.All(new SetPoint()).Where(sp => sp.IsNotNull() && sp.Enable && sp.MeasurementId == tagMeasurement.Measurement.Id).ToList();
                                break;
                            case Severity.AlertSeverity:
                                setPoints = store.All(new SetPoint()).Where(sp => sp.IsNotNull() && sp.Enable && sp.MeasurementId == tagMeasurement.Measurement.Id && sp.Severity == Severity.AlertSeverity).ToList();
                                break;
                            case Severity.DangerSeverity:
                                setPoints = store.All(new SetPoint()).Where(sp => sp.IsNotNull() && sp.Enable && sp.MeasurementId == tagMeasurement.Measurement.Id && sp.Severity == Severity.DangerSeverity).ToList();
                                break;
                        }
                        if (setPoints.Any())
                        {
                            validTagMeasurements.Add(tagMeasurement);
                        }
                    });

                    // Both pair operations pass the filtered list through TrimPair before it is
                    // returned.
                    if (Operation == InputOperator.AnyXYPair || Operation == InputOperator.AnyXYPairAlertAndDanger3oo4)
                    {
                        validTagMeasurements = TagMeasurement.TrimPair(validTagMeasurements);
                    }

                    allTagMeasurements = validTagMeasurements;
                }
            }
            else
            {
                if (store == null)
                {
                    return new List<TagMeasurement>();
                }

                allTagMeasurements = store.All(new TagMeasurement(this.SlotNumber, this.Number, this.SelectedMeasurementId) { Id = Id }).ToList();
            }

            return allTagMeasurements;
        }

        /// <summary>
        /// Returns one side of each measurement pair: the second item when isB, otherwise the
        /// first. Local requests reuse the pairs field, built once from this module's tag
        /// measurements. Non-local requests rebuild all pairs through GetAllPairs on every call.
        /// The method returns null when there is no store.
        /// </summary>
        private List<Guid> GetPairs(bool isB, bool localOnly)
        {
            if (Store.IsNotNull())
            {
                if (localOnly)
                {
                    if (pairs == null)
                    {
                        var localTagMeasurements = Store.All_NoCache(new TagMeasurement() { Id = Id, ModuleId = ModuleId, TagName = Source, ChannelTypeId = ChannelTypeId });
                        pairs = TagMeasurement.GetPairs(localTagMeasurements);
                    }

                    return pairs.ConvertAll(p => isB ? p.Item2 : p.Item1).ToList();
                }
                else
                {
                    // This local list shadows the cached field, so the field is left untouched.
                    var pairs = GetAllPairs();
                    return pairs.ConvertAll(p => isB ? p.Item2 : p.Item1).ToList();
                }
            }

            return null;
        }

        /// <summary>
        /// Builds pairs for every module whose type is neither the empty type nor the RCM type,
        /// this block's own module included, with the same tag name and channel type filter per
        /// module. Store is used without a null check, so callers need a store.
        /// </summary>
        public List<Tuple<Guid, Guid>> GetAllPairs()
        {
            List<Tuple<Guid, Guid>> pairs = new List<Tuple<Guid, Guid>>();
            var validModules = Store.All(new Module()).Where(m => m.TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID && m.TypeId != ConfigurationRetrieve.RCM_TYPE_ID).ToList().ConvertAll(mod => mod.Id);
            foreach (var m in validModules)
            {
                var tagMeasurements = Store.All_NoCache(new TagMeasurement() { Id = Id, ModuleId = m, TagName = Source, ChannelTypeId = ChannelTypeId });
                pairs.Append(TagMeasurement.GetPairs(tagMeasurements));
            }

            return pairs;
        }

        /// <summary>
        /// Every record this block feeds: operator blocks, then relays, then shared-or-output
        /// records. CreateGrouplines writes group lines for an active record only when this holds
        /// at least one entry.
        /// </summary>
        [Has(Cardinality = Cardinality.OneOrMore)]
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Record> Outputs
        {
            get
            {
                var returnList = new List<Record>();

                // This is how we add object records without having to worry about having null records in there.
                returnList
                    .Append(OperatorBlocks)
                    .Append(Relays)
                    .Append(SharedOrOutputs);
                return returnList;
            }
        }

        /// <summary>
        /// Always an empty list, so GetDependencies adds nothing from it.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Record> Inputs
        {
            get
            {
                return new List<Record>();
            }
        }

        [IgnoreDataMember]
        public IEnumerable<Tag> AvailableTags
        {
            get
            {
                // Distinct tags from the store plus one extra entry named Tag.TheRack at the end;
                // the setter caches a supplied list through Cache.
                return this.Resolve(() => Tag.GetDistinctTags(Store.All(new Tag())).ToList().Append(new Tag() { TagName = Tag.TheRack }));
            }
            set
            {
                this.Cache(value);
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<ChannelType> AvailableChannelTypes
        {
            get
            {
                // Builds the channel-type picker from every MeasurementRecordView inside Log.It. A
                // view's type is taken from its channel's Meta when that is a ChannelType. Without
                // an active record the list stays empty, with no leading option. Assignments are
                // ignored.
                List<ChannelType> configuredChannelTypes = new List<ChannelType>();

                if (UseActiveRecord)
                {
                    Log.It("Input Block Building Available Channel Types", () =>
                    {
                        foreach (var rv in Store.All(new MeasurementRecordView()))
                        {
                            ChannelType channelType = null;

                            if (rv.Channel.IsNotNull() && rv.Channel.Meta.IsNotNull())
                            {
                                channelType = rv.Channel.Meta as ChannelType;
                            }

                            // Non-pair operations accept any view. The two pair operations need a
                            // known type that ChannelPairHelper reports as explicitly or legacy
                            // pairable, or that IsNonXyPairable accepts, which only happens for
                            // Dependent blocks.
                            if ((Operation != InputOperator.AnyXYPair && Operation != InputOperator.AnyXYPairAlertAndDanger3oo4) ||
                                (channelType.IsNotNull() && (ChannelPairHelper.IsExplicitlyPairable(channelType.Id) || ChannelPairHelper.IsChannelLegacyPairSupported(channelType.Id) || IsNonXyPairable(channelType.Id))))
                            {
                                // A NotOkSeverity block accepts any measurement; otherwise the
                                // view must have an enabled alert or danger set point.
                                if (Severity == Severity.NotOkSeverity || (rv.Alert.IsNotNull() && rv.Alert.Enable) || (rv.Danger.IsNotNull() && rv.Danger.Enable))
                                {
                                    // Unknown and virtual types are skipped, and the Contains
                                    // check keeps a type from being added twice.
                                    if (channelType.IsNotNull() &&
                                        !channelType.IsVirtual)
                                    {
                                        configuredChannelTypes.Contains(rv.Channel.Meta as ChannelType).Unless(() =>
                                        {
                                            configuredChannelTypes.Add(rv.Channel.Meta as ChannelType);
                                        });
                                    }
                                }
                            }
                        }

                        // Sort it by name.
                        configuredChannelTypes = configuredChannelTypes.OrderBy(c => c.DisplayName).ToList();

                        // Add the NONE option at the beginning.
                        if (Operation == InputOperator.AnyXYPair || Operation == InputOperator.AnyXYPairAlertAndDanger3oo4)
                        {
                            // The Guid.Empty entry stands for any channel type, and its label
                            // depends on whether the operation pairs channels.
                            configuredChannelTypes.Insert(0, new ChannelType { Id = Guid.Empty, Name = StringTable.Get("AnyChannelPair") });
                        }
                        else
                        {
                            configuredChannelTypes.Insert(0, new ChannelType { Id = Guid.Empty, Name = StringTable.Get("AnyChannel") });
                        }
                    });
                }

                return configuredChannelTypes;
            }
            set { }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Measurement> AvailableMeasurements
        {
            get
            {
                IList<Measurement> availableMeasurements = new List<Measurement>();

                // Only active vision inputs get choices: measurements on the block's slot and
                // channel that are not hidden, are active and have no waveform. The Guid.Empty
                // AllMeasurements entry goes first, and ResetMeasurement checks selections against
                // this list.
                if (UseActiveRecord && InputType == BlockInput.VisionInput)
                {
                    IList<MeasurementRecordView> views = Store.All(new MeasurementRecordView()).ToList();

                    foreach (MeasurementRecordView view in views)
                    {
                        if (view.Module.SlotNumber == this.SlotNumber && view.Channel.Number == this.Number &&
                            view.Measurement.Index != Measurement.HiddenMeasurement &&
                            view.Measurement.IsActive && view.Waveform == null)
                        {
                            availableMeasurements.Add(view.Measurement);
                        }
                    }

                    availableMeasurements.Insert(0, new Measurement() { Id = Guid.Empty, Name = "AllMeasurements" });
                }

                return availableMeasurements;
            }
            set
            { }
        }

        // ================================================ Misc Methods ==============================================================

        [Callback("AfterCreate", Against = typeof(Channel))]
        public void AfterChannelTypeChangeResetMeasurements(Channel channel)
        {
            // Runs after a Channel record is created. Every stored input block with a selected
            // measurement on that channel number, on the slot of the channel's parent module, has
            // its selection cleared, and all of them are saved in one UpdateMany. Blocks without a
            // selection are not written. The work goes through the channel's store, not this
            // instance.
            var store = channel.Store;
            var goOfBlocksWithMeasurementSelected = store.All(new InputBlock()).Where(i => i.SelectedMeasurementId != Guid.Empty && i.Number == channel.Number && i.SlotNumber == channel.Parent.SlotNumber).ToList();

            if (goOfBlocksWithMeasurementSelected.Count > 0)
            {
                goOfBlocksWithMeasurementSelected.Each(i =>
                {
                    i.SelectedMeasurementId = Guid.Empty;
                });

                Log.AtDebug("Channel Change Reseting Measurement Id for " + goOfBlocksWithMeasurementSelected.Count.ToString() + " InputBlocks");
                store.UpdateMany(goOfBlocksWithMeasurementSelected);
            }
        }

        /// <summary>
        /// Module counterpart: any block with a selected measurement on the created module's slot,
        /// whatever its channel, is cleared and saved in one UpdateMany.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Module))]
        public void AfterModuleTypeChangeResetMeasurements(Module module)
        {
            var store = module.Store;
            var setOfBlocksWithMeasurementSelected = store.All(new InputBlock()).Where(i => i.SelectedMeasurementId != Guid.Empty && i.SlotNumber == module.SlotNumber).ToList();

            if (setOfBlocksWithMeasurementSelected.Count > 0)
            {
                setOfBlocksWithMeasurementSelected.Each(i =>
                {
                    i.SelectedMeasurementId = Guid.Empty;
                });

                Log.AtDebug("Module Change Reseting Measurement Id for " + setOfBlocksWithMeasurementSelected.Count.ToString() + " InputBlocks");
                store.UpdateMany(setOfBlocksWithMeasurementSelected);
            }
        }

        /// <summary>
        /// Brings this block's group lines up to date in its own Store.
        /// </summary>
        public void BeforeSend()
        {
            CreateGrouplines(Store);
        }

        /// <summary>
        /// Creates or updates the GroupLine records that link this block's module with every other
        /// module holding one of its tag measurements. Nothing happens without a store, when all
        /// measurements are local, or when an active record has no outputs. Pending records are
        /// gathered in adds and updates and written at the end.
        /// </summary>
        public void CreateGrouplines(IStore store)
        {
            if (store.IsNotNull())
            {
                // Loaded once and extended as lines are added, so later lookups and numbering in
                // this pass see the new lines.
                List<GroupLine> groupLines = store.All(new GroupLine()).ToList();
                // Ids of modules for which IsModuleOfTypeSAM holds; no group lines are created on
                // them below.
                var samModulesIds = store.All(new Module()).Where(mod => ConfigurationRetrieve.IsModuleOfTypeSAM(mod.TypeId)).Select(item => item.Id);
                // remoteModules then holds one entry per distinct module, other than ModuleId,
                // that owns a channel behind these tag measurements.
                var localTagMeasurements = GetAllTagMeasurements(store);

                // Determine all remote measurements for this input block.
                var remoteModules = localTagMeasurements.Where(t => t.Channel.ModuleId != ModuleId).GroupBy(t => t.Channel.ModuleId).Select(g => new { Module = g.Key });

                List<Record> adds = new List<Record>();
                List<Record> updates = new List<Record>();
                
                // Matches an existing line by block and module only, so each remote module keeps a
                // single line per block whatever its number. A match lends its Id to the new
                // object, which is queued for update only when some property differs; otherwise
                // nothing is written for it.
                Action<GroupLine> addGroupLine = (g) =>
                {
                    GroupLine foundRecord = groupLines.FirstOrDefault((gl) => gl.InputBlockId == g.InputBlockId && gl.ModuleId == g.ModuleId);

                    if (foundRecord.IsNull())
                    {
                        adds.Add(g);
                        groupLines.Add(g);
                    }
                    else
                    {
                        g.Id = foundRecord.Id;

                        if (!g.AllPropertiesAreSame(foundRecord))
                        {
                            updates.Add(g);
                        }
                    }
                };

                // Like addGroupLine, but a match also needs the same line number, so the local
                // module can hold several lines for this block, one per number.
                Action<GroupLine> addWaveformSyncGroupLines = (g) =>
                {
                    GroupLine foundRecord = groupLines.FirstOrDefault((gl) => gl.InputBlockId == g.InputBlockId && gl.LineNumber == g.LineNumber && gl.ModuleId == g.ModuleId);

                    if (foundRecord.IsNull())
                    {
                        adds.Add(g);
                        groupLines.Add(g);
                    }
                    else
                    {
                        g.Id = foundRecord.Id;

                        if (!g.AllPropertiesAreSame(foundRecord))
                        {
                            updates.Add(g);
                        }
                    }
                };

                Func<Guid, bool> isNotPreressurizedAlertModule = (moduleIdtest) =>
                {
                    return !samModulesIds.Any(id => id == moduleIdtest);
                };

                var remoteModulesList = remoteModules.ToList();
                if (remoteModulesList.Count() > 0)
                {
                    if (!UseActiveRecord || Outputs.Any())
                    {
                        // Starts from this block's existing line on its own module if there is
                        // one, otherwise the next free number; this call reads the Store property,
                        // not the store argument.
                        var nextGroupLineNumber = NextGroupLine(groupLines, ModuleId, -1, Store);                        
                        if (Operation == InputOperator.Any || Operation == InputOperator.AnyXYPair || Operation == InputOperator.AnyXYPairAlertAndDanger3oo4)
                        {                            
                            // Only add the local module's set input blocks to our database.
                            if (isNotPreressurizedAlertModule(ModuleId))
                            {
                                addWaveformSyncGroupLines(CreateGroupLine(nextGroupLineNumber, ModuleId, false));
                            }
                        }

                        foreach (var m in remoteModulesList)
                        {
                            if (isNotPreressurizedAlertModule(m.Module))
                            {
                                var groupLineNumberToUse = nextGroupLineNumber;
                                // Under the default operation each remote module gets its own
                                // number: a local read line is added with it, then NextGroupLine
                                // moves to this block's next existing line above it or to the next
                                // free number. Example: with next numbers 4 and 5, B's pair of
                                // lines is numbered 4 and C's pair 5.
                                if (Operation == default(InputOperator))
                                {
                                    addWaveformSyncGroupLines(CreateGroupLine(groupLineNumberToUse, ModuleId, false));
                                    nextGroupLineNumber = NextGroupLine(groupLines, ModuleId, groupLineNumberToUse, Store);
                                }

                                // The write line sits on the remote module but carries the same
                                // number as the local read line.
                                addGroupLine(CreateGroupLine(groupLineNumberToUse, m.Module, true));
                            }
                        }

                        // Updates are stored before the new lines are added.
                        if (updates.Count > 0)
                        {
                            store.UpdateMany(updates);
                        }
                        if (adds.Count > 0)
                        {
                            store.AddMany(adds);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the block's current settings into a new GroupLine with a fresh Id, which the add
        /// helpers replace when a matching line already exists. CreateGrouplines passes true for
        /// remote writers and false for the local reader.
        /// </summary>
        private GroupLine CreateGroupLine(int lineNumber, Guid localModuleId, bool isWrite)
        {
            return new GroupLine()
            {
                Id = Guid.NewGuid(),
                LineNumber = lineNumber,
                InputBlockId = Id,
                ModuleId = localModuleId,
                Severity = Severity,
                IsWrite = isWrite,
                TagName = Source,
                ChannelTypeId = ChannelTypeId,
                SlotNumber = SlotNumber,
                ChannelNumber = Number,
                Operation = Operation,
                InputType = InputType,
                Dependent = Dependent,
                SelectedMeasurementId = SelectedMeasurementId,
                NotOKVotesTrue = NotOKVotesTrue,
                BypassVotesTrue = BypassVotesTrue,
            };
        }

        /// <summary>
        /// Returns the line number of an existing GroupLine for this block, or the next free line number.
        /// </summary>
        public int NextGroupLine(IEnumerable<GroupLine> groupLineList, Guid localModuleId, int currentNumber, IStore store)
        {
            // Passing -1 as currentNumber accepts any existing line of this block; a larger value
            // skips to a line numbered above it.
            var groupList = groupLineList.ToList();
            // GroupLineNameAssociation records also occupy line numbers and are counted as taken.
            var preressurizedAlertList = store.All(new GroupLineNameAssociation());

            // Check if the view has anything to iterate over.
            if (groupList.Count() + preressurizedAlertList.ToList().Count() == 0)
            {
                // With no lines and no associations at all, numbering starts at 0 without looking
                // at the reserved range.
                return 0;
            }

            GroupLine foundRecord = FindGroupLine(groupList, localModuleId, currentNumber);

            if (foundRecord.IsNotNull())
            {
                return foundRecord.LineNumber;
            }
            else
            {
                // Get list of all line numbers
                var numbersList = new List<int>();
                // Taken numbers are all existing lines, all association lines and the reserved 19
                // to 25, since Range(19, 7) yields seven values.
                numbersList = groupList.Select(l => l.LineNumber).ToList();
                numbersList.AddRange(preressurizedAlertList.Select(g => g.LineNumber).ToList());

                // Get our list of reserved line numbers.
                var itemsToRemove = Enumerable.Range(19, 7);

                // Make sure we don't get them
                numbersList.AddRange(itemsToRemove);

                // Sort current list by LineNumbers
                numbersList.Sort();

                return CoreExtensions.Range(numbersList.Max() + 2).Except(numbersList).First();
            }
        }

        /// <summary>
        /// Lines match on module, block id and tag name, so a Source change stops old lines from
        /// matching, and the line number must exceed currentNumber. FirstOrDefault takes the first
        /// line in list order, not the lowest number.
        /// </summary>
        GroupLine FindGroupLine(IEnumerable<GroupLine> groupLines, Guid localModuleId, int currentNumber)
        {
            return groupLines.FirstOrDefault(g => g.ModuleId == localModuleId && g.InputBlockId == Id && g.TagName == Source && g.LineNumber > currentNumber);
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        [Value(Name = "ChannelTypeId")]
        public ChannelType ChannelType
        {
            get
            {
                // Resolved from metadata through the Value attribute, which names ChannelTypeId;
                // RelativeId allows the result to be null.
                return this.ResolveFromAttribute(() => this.ChannelType, Metadata.Store);
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId
        {
            get
            {
                // Joins operation, severity, source, input type, channel type, channel number and
                // slot. Example: Any, AlertSeverity, source T1, SetInput, no channel type, channel
                // 0 and slot 3 give Input(Any-AlertSeverity-T1-SetInput--0-3).
                return "Input(" + Operation.ToString()
                    + "-" + this.Severity.ToString()
                    + "-" + this.Source + "-" + this.InputType.ToString()
                    + "-" + this.ChannelType?.ToString()
                    + "-" + this.Number.ToString()
                    + "-" + this.SlotNumber.ToString()
                  + ")";
            }
        }

        public Record GetParent()
        {
            // Looks up the owning Module by ParentId, which is the ModuleId.
            return Store.Single<Module>(ParentId);
        }

        /// <summary>
        /// Returns a list of delegates that can be used to check the validity of this
        /// object.  Minimally this should return a delegate that returns null on success
        /// or a string describing the failure.
        /// </summary>
        /// <returns></returns>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            // The checks take a store argument. They are the two functional-safety checks from
            // InputBlockSourceValidationFS, the general group line limit check, the fault-votes
            // check for the Any operations and the single-writer check, followed by the per-slot
            // and per-module verbose checks.
            var inputBlockSourceValidationFS = new InputBlockSourceValidationFS(this);
            var checkGroupLine = new List<Func<IStore, Advisory>> { inputBlockSourceValidationFS.CheckInputBlockSources,
                                                                    inputBlockSourceValidationFS.CheckFSOnlyOneGroupLineWriter,
                                                                    CheckGroupLineMaximumsGeneral,
                                                                    ForAnyHasFaultVotesTrue,     
                                                                    CheckOneToOneRelationshipIfNotOkOrBypassVotesTrue};
            // The verbose checks are built now from the current Store, so they reflect the group
            // lines that exist when GetValidations is called.
            checkGroupLine.AddRange(CheckGroupLineMaximumsVerboseCollection());

            return checkGroupLine;
        }

        private List<Func<IStore, Advisory>> CheckGroupLineMaximumsVerboseCollection()
        {
            List<Func<IStore, Advisory>> checkGroupLimits = new List<Func<IStore, Advisory>>();

            // One line per module, picked with DistinctBy on ParentId, stands for this block on
            // that module.
            var localGroupLines = Store.All(new GroupLine()).Where(g => g.InputBlockId == this.Id).DistinctBy(g => g.ParentId);
            int maxSlotNumber = Store.All(new Module()).ToList().Max(m => m.SlotNumber);
            // Adds two clearing delegates per slot index, from 0 up to one below the highest
            // module slot number, bound to template GroupLine objects that carry only this block's
            // id and that slot. Example: a highest slot of 4 adds 8 delegates, for slots 0 to 3.
            for (int i = 0; i < maxSlotNumber; i++)
            {
                var localGroupLinesForSlotNumber = new GroupLine
                {
                    InputBlockId = this.Id,
                    SlotNumber = i,
                };

                checkGroupLimits.Add(localGroupLinesForSlotNumber.ClearInputBlockGroupLinesVerboseErrorAdvisories);
                checkGroupLimits.Add(localGroupLinesForSlotNumber.ClearInputBlockGroupLinesVerboseWarningAdvisories);
            }
            foreach (var localGroupLine in localGroupLines)
            {
                // These delegates call the GroupLine's own ValidateInputBlockGroupLines, not the
                // method of the same name on this class.
                checkGroupLimits.Add(localGroupLine.ValidateInputBlockGroupLines);
            }

            return checkGroupLimits;
        }

        public Advisory ValidateInputBlockGroupLines(IStore store)
        {
            var verboseAdvisory = string.Empty;
            var advisoryType = AdvisoryType.Error;
            // The advisory type is Warning while no device is connected, but any line over its
            // module's maximum forces Error.
            if (!DeviceSelector.Selector.IsConnected)
            {
                advisoryType = AdvisoryType.Warning;
            }

            // Reads the lines that belong to any input block, one per module, from the Store
            // property, while the messages below use the store argument.
            var localGroupLines = Store.All(new GroupLine()).Where(g => g.InputBlockId != Guid.Empty).DistinctBy(g => g.ParentId);
            var localGrouplinesList = localGroupLines.ToList();
            // Sorting by the parent module's slot number orders the joined messages by slot.
            localGrouplinesList.Sort((x, y) => x.Parent.SlotNumber.CompareTo(y.Parent.SlotNumber));

            foreach (var groupLine in localGrouplinesList)
            {
                // Modules for which ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum holds
                // are checked against waveformSLEnabledIncreasedMaxLineNumber, and all others
                // against increasedMaxLineNumber.
                if ((!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(groupLine.Parent) && groupLine.LineNumber > GroupLine.increasedMaxLineNumber)
                    || (GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(groupLine.Parent) && groupLine.LineNumber > GroupLine.waveformSLEnabledIncreasedMaxLineNumber))
                {
                    advisoryType = AdvisoryType.Error;
                }
                // Non-empty messages are joined with new lines between them, so the advisory text
                // is empty when every line passes.
                var grouplineVerboseMessage = groupLine.GroupLineVerboseValidationErrorMessage(store);
                if (grouplineVerboseMessage != string.Empty)
                {
                    if (verboseAdvisory != string.Empty)
                    {
                        verboseAdvisory += Environment.NewLine;
                    }
                    verboseAdvisory += grouplineVerboseMessage;
                }
            }

            return new Advisory(Id, "InputBlock", verboseAdvisory, GrouplinesOverMaxHardwareLimited, typeof(InputBlock), advisoryType);
        }

        /// <summary>
        /// Checks this block's lines, one per module. A line triggers the message when the highest
        /// line number on its module exceeds the line's GetLastSetBit value, or when
        /// LineNumberIsValid fails. The text is the same for every failing line, so only whether
        /// any line fails matters. Warning and Error follow the same connection and limit rule as
        /// ValidateInputBlockGroupLines.
        /// </summary>
        private Advisory CheckGroupLineMaximumsGeneral(IStore store)
        {
            string advisory = string.Empty;
            var advisoryType = AdvisoryType.Error;

            if (!DeviceSelector.Selector.IsConnected)
            {
                advisoryType = AdvisoryType.Warning;
            }

            var localGroupLines = store.All(new GroupLine()).Where(g => g.InputBlockId == this.Id).DistinctBy(g => g.ParentId);

            foreach (var groupLine in localGroupLines)
            {
                if ((!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(groupLine.Parent) && groupLine.LineNumber > GroupLine.increasedMaxLineNumber)
                    || (GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(groupLine.Parent) && groupLine.LineNumber > GroupLine.waveformSLEnabledIncreasedMaxLineNumber))
                {
                    advisoryType = AdvisoryType.Error;
                }

                var maxLineNumber = 0;
                // All lines on the same module, from any block; the Count guard keeps Max from
                // running on an empty sequence.
                IEnumerable<GroupLine> waveformSyncGrouplines = store.All(new GroupLine()).Where(g => g.ParentId == groupLine.ParentId);
                if (waveformSyncGrouplines.Count() > 0)
                {
                    maxLineNumber = waveformSyncGrouplines.Max(g => g.LineNumber);
                }

                var grouplinelSetBit = groupLine.GetLastSetBit();
                if (maxLineNumber > grouplinelSetBit || !groupLine.LineNumberIsValid())
                {
                    advisory = InputBlockGroupLineText.Translate();
                }
            }

            return new Advisory(Id, "InputBlock", advisory, InputBlockGroupLineText, typeof(InputBlock), advisoryType);
        }

        /// <summary>
        /// Raises a message for a SetInput using Any or either pair operation that has
        /// NotOKVotesTrue set, with the &lt;br/&gt; markers in the translated text replaced by new
        /// lines. This is the same combination for which SupportsNotOkVotesTrue reports false.
        /// </summary>
        private Advisory ForAnyHasFaultVotesTrue(IStore store)
        {
            string advisory = string.Empty;
            if (InputType == BlockInput.SetInput)
            {
                if (Operation == InputOperator.Any || Operation == InputOperator.AnyXYPair || Operation == InputOperator.AnyXYPairAlertAndDanger3oo4)
                {
                    var moduleConfig = store.Single(new Module() { Id = ParentId });
                    if (NotOKVotesTrue)
                    {
                        advisory = ForAnyInputblockHasFaultVotesTrue.Translate().Replace("<br/>", Environment.NewLine);
                    }
                }
            }
            return new Advisory(Id, "InputBlock", advisory, ForAnyInputblockHasFaultVotesTrue, typeof(InputBlock));
        }

        /// <summary>
        /// When NotOKVotesTrue or BypassVotesTrue is set, this block's write lines are grouped by
        /// line number, and any number shared by two or more writers sets the message. Under the
        /// Any operations, CreateGrouplines gives all remote writers one number, so two or more
        /// remote modules trigger it. Example: write lines on modules B and C both numbered 2
        /// produce the message.
        /// </summary>
        private Advisory CheckOneToOneRelationshipIfNotOkOrBypassVotesTrue(IStore store)
        {
            string advisory = string.Empty;
            if (NotOKVotesTrue || BypassVotesTrue)
            {
                var localGroupLines = store.All(new GroupLine()).Where(g => g.InputBlockId == this.Id && g.IsWrite);
                if (localGroupLines.Any())
                {
                    var grouplines = localGroupLines.GroupBy(g => g.LineNumber);
                    foreach (var groupline in grouplines)
                    {
                        if (groupline.Count() > 1)
                        {
                            advisory = OnlyOneWriterForNotOkOrBypassVotesTrue.Translate();
                        }
                    }
                }
            }
            return new Advisory(Id, "InputBlock", advisory, OnlyOneWriterForNotOkOrBypassVotesTrue, typeof(InputBlock));
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public bool SupportsNotOkVotesTrue
        {
            get
            {
                // Reports false only for a SetInput using Any or either pair operation;
                // NotOKVotesTrue raises its notification so bindings re-read this value.
                if (InputType == BlockInput.SetInput)
                {
                    if (Operation == InputOperator.Any || Operation == InputOperator.AnyXYPair || Operation == InputOperator.AnyXYPairAlertAndDanger3oo4)
                    {
                        return false;
                    }
                }
                return true;
            }

            set
            {
                // Value never used.
            }
        }

        // ================================================ Private Methods ==============================================================

        bool IsNonXyPairable(Guid channelTypeId)
        {
            // Only dependent blocks may treat a channel type as non-XY pairable;
            // AvailableChannelTypes uses this to admit extra types for the pair operations.
            return (Dependent && ChannelType.IsNonXyPairable(channelTypeId));
        }

    }
}
