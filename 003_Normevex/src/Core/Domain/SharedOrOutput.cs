/*
 * Keeps the write-side group lines of a shared output block in step with the blocks wired into it,
 * and checks that setup. BeforeSend builds or refreshes one GroupLine for each attached input,
 * operator and segment block, then copies the vote flags from the first input block onto every
 * line tied to this block. The line number comes from the selected GroupLineNameAssociation, or
 * from InputBlock.NextGroupLine when there is no usable number. That number and name are mirrored
 * into SharedGroupLineNumber and GroupLineName. Validation functions read the same store data and
 * return one Advisory each. ApplySortOrder numbers this block type and everything upstream of it
 * in descending order.
 */
namespace Normevex.Core.Domain
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Runtime.Serialization;
    using System.Windows;
    using System.Windows.Input;

    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Model.Meta;
    using Normevex.Core.Client.Helpers.FunctionalSafety;

    using ProtoBuf;

    using SubSonic.SqlGeneration.Schema;
    
    using AggregateAttribute = Model.Meta.AggregateAttribute;

    /// <summary>
    /// Stored record for a shared output block on a module. Its Id is written into
    /// AssociatedSharedOrBlockId on every group line it creates, and the methods below find those
    /// lines again through that Id.
    /// </summary>
    [ProtoContract]
    [Aggregate]
    public class SharedOrOutput : Record, ILocatable, IChild2, IOrderedNode, Identity, INavigable, IChild3
    {
        #region Private Fields

        /// <summary>
        /// UI command slots are marked NonSerialized and their properties are ignored by both
        /// serializers, so these values never travel with the record and stay null until a caller
        /// assigns them.
        /// </summary>
        [NonSerialized]
        private ICommand openBlockHelpCommand = null;

        [NonSerialized]
        private ICommand NewGroupLineAssociationCommand = null;

        [NonSerialized]
        private ICommand ShowNewGroupLineBoxCommand = null;

        [NonSerialized]
        private ICommand CloseNewGroupLineBoxCommand = null;
        #endregion Private Fields

        #region Public Fields

        /// <summary>
        /// Each constant is used twice: as the translation key for a warning text and as the
        /// identifier passed to the Advisory built by the matching validation method.
        /// </summary>
        public const string SharedOutputBlockNeedsNameAssignment = "SharedOutputBlockNeedsNameAssignment";
        public const string NameNotUsedBySharedOrInput = "NameNotUsedBySharedOrInput";
        public const string SharedOrOutputSameNameOnModule = "SharedOrOutputSameNameOnModule";
        public const string SharedOrOutputDirectToSharedOrInput = "SharedOrOutputDirectToSharedOrInput";
        public const string SharedGroupLineWithVotesTrueCanOnlyHaveSingleSharedOrOutput = "SharedGroupLineWithVotesTrueCanOnlyHaveSingleSharedOrOutput";
        public const string SharedOrOutputDirectGrouplineConnection = "SharedOrOutputDirectGroupLineConnection";
        public const string SharedOrOutputBlockNoGroupLines = "SharedOrOutputBlockNoGroupLines";
        public const string GrouplinesOverMaxHardwareLimited = "GrouplinesOverMaxHardwareLimited"; 
        public const string SharedBlockGroupLineText = "SharedBlockGroupLineText";
        private double x;

        private double y;

        private int order;

        /// <summary>
        /// Backing field for SharedGroupLineNumber. It starts at 0, so the first association with a
        /// different number marks this record as changed in the Create methods and in
        /// UpdateGroupLines.
        /// </summary>
        public int sharedGroupLineNumber = 0;

        #endregion Public Fields

        #region Private Fields

        private string source = string.Empty;

        private Guid moduleId = Guid.Empty;

        /// <summary>
        /// Guid.Empty means no shared group line name is chosen. CheckGroupLineUsage treats that as
        /// nothing to check, and CheckGroupLineAssignment reports it.
        /// </summary>
        private Guid groupLineNameAssociationId = Guid.Empty;
        
        private string groupLineNameInput = string.Empty;
        
        /// <summary>
        /// Choices for the name dropdown. It is excluded from protobuf and SubSonic, so the data
        /// contract serializer is the only serializer here that carries it.
        /// </summary>
        private ObservableCollection<GroupLineNameAssociation> availableGrouplineNameAssociations = new ObservableCollection<GroupLineNameAssociation>();

        /// <summary>
        /// Backing field for GroupLineName, filled from the association's Name whenever the line
        /// number or name drifts from the association.
        /// </summary>
        public string groupLineName = string.Empty;

        /// <summary>
        /// Starts hidden; the AddNameVisibility property is excluded from protobuf and SubSonic.
        /// </summary>
        private Visibility addNameVisibility = Visibility.Hidden;

        

        #endregion Private Fields

        #region Public Methods and Operators

        /// <summary>
        /// Must run before the configuration is sent. Each Create call reloads all group lines from
        /// the store, so a line added by an earlier call is seen by later ones. The vote step runs
        /// last so that it also reaches lines created in the same pass.
        /// </summary>
        public void BeforeSend()
        {
            // One group line for each attached input block, matched on input block, this block and
            // module.
            foreach (var inputBlock in this.InputBlocks)
            {
                this.CreateInputBlockGrouplines(this.Store, inputBlock);
            }

            // Operator blocks get their own lines, keyed on OperatorBlockId instead of
            // InputBlockId.
            foreach (var operatorBlock in this.OperatorBlocks)
            {
                this.CreateOperatorBlockGroupLines(this.Store, operatorBlock);
            }

            foreach (var segmentBlock in this.SegmentBlocks)
            {
                this.CreateSegmentBlockGroupLines(this.Store, segmentBlock);
            }

            // Runs after all lines exist, so the final vote flags overwrite what the Create
            // methods copied in.
            this.UpdateWriterVotesTrueSettings(this.Store);
        }

        /// <summary>
        /// Takes the vote flags from the first input block only and writes them onto every group
        /// line tied to this block. Operator and segment lines get those flags too. If there is no
        /// input block, both flags are forced to false, and nothing is written when no lines match.
        /// </summary>
        public void UpdateWriterVotesTrueSettings(IStore store)
        {
            // Selects lines by AssociatedSharedOrBlockId. This picks up lines from all three
            // Create methods regardless of their module.
            var groupLines = store
               .All(new GroupLine())
               .Where(g => g.AssociatedSharedOrBlockId == this.Id)
               .ToList();

            var inputBlock = this.InputBlocks.FirstOrDefault();
            var updates = new List<Record>();

            foreach (var groupLine in groupLines)
            {
                if (inputBlock.IsNotNull())
                {
                    groupLine.NotOKVotesTrue = inputBlock.NotOKVotesTrue;
                    groupLine.BypassVotesTrue = inputBlock.BypassVotesTrue;
                }
                else
                {
                    groupLine.NotOKVotesTrue = false;
                    groupLine.BypassVotesTrue = false;
                }
                updates.Add(groupLine);
            }

            // Skips the store round trip when no group line points at this block.
            if (updates.Count > 0)
            {
                store.UpdateMany(updates);
            }
        }

        /// <summary>
        /// Gives every SharedOrOutput in the store a descending SortOrder, then walks breadth-first
        /// through the first input of each one and keeps numbering upstream. Example with current =
        /// 10 and outputs A and B, each with one input: A=10, B=9, A's input=8, B's input=7. The
        /// counter is a by-value parameter, so the caller's value does not change.
        /// </summary>
        public void ApplySortOrder(IStore store, int current)
        {
            // Passing this as the query template returns every SharedOrOutput record, not only
            // this one.
            var sharedOrOutputs = store.All(this);
            var records = new List<Record>();
            var nodes = new Queue<IOrderedNode>();
            foreach (var sharedOrOutput in sharedOrOutputs)
            {
                // Post-decrement, so the first output takes the passed value itself.
                sharedOrOutput.SortOrder = current--;
                // Only the first input is followed from each output. An output whose first input
                // is not an IOrderedNode still gets a number in memory but is not added to
                // records, so it is not persisted here.
                var node = sharedOrOutput.Inputs.FirstOrDefault() as IOrderedNode;
                if (node.IsNotNull())
                {
                    records.Add(sharedOrOutput);
                    nodes.Enqueue(node);
                }
            }

            // Breadth-first walk: each dequeued node takes the current number and then queues all
            // of its own inputs.
            while (nodes.Count > 0)
            {
                var node = nodes.Dequeue();
                // When a node with the same Id is already in records, that instance is reused. Its
                // new SortOrder then lands on the object that will be saved, not on a second copy.
                var found = records.FirstOrDefault(r => r.Id == node.Id);
                found.IsNotNull().If(() => node = found as IOrderedNode);
                node.SortOrder = current;
                records.Add(node as Record);
                // Every input is queued, not just the first. Further upstream branches are
                // numbered in queue order.
                node.Inputs.Each(i => nodes.Enqueue(i as IOrderedNode));
                current--;
            }

            // One batched update covers the outputs and all upstream nodes numbered above.
            if (records.Count > 0)
            {
                store.UpdateMany(records);
            }
        }
        #endregion Public Methods and Operators

        #region Properties
        /// <summary>
        /// Command properties bound by the UI. They are only pass-throughs to the non-serialized
        /// fields and are skipped by both serializers.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public ICommand OpenBlockHelp
        {
            get
            {
                return this.openBlockHelpCommand;
            }

            set
            {
                this.openBlockHelpCommand = value;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public ICommand NewGroupLineAssociation
        {
            get
            {
                return this.NewGroupLineAssociationCommand;
            }

            set
            {
                this.NewGroupLineAssociationCommand = value;
            }
        }
        [IgnoreDataMember]
        [ProtoIgnore]
        public ICommand ShowNewGroupLineBox
        {
            get
            {
                return this.ShowNewGroupLineBoxCommand;
            }

            set
            {
                this.ShowNewGroupLineBoxCommand = value;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public ICommand CloseNewGroupLineBox
        {
            get
            {
                return this.CloseNewGroupLineBoxCommand;
            }

            set
            {
                this.CloseNewGroupLineBoxCommand = value;
            }
        }
        #endregion

        #region IQueryableRecord Implementation

        /// <summary>
        /// Queries for this record type go through a RecordQuery typed to SharedOrOutput.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<SharedOrOutput>(this);
        }

        public override string ToString()
        {
            return "SharedOrOutput";
        }

        /// <summary>
        /// Translated table title. It is computed on each read and excluded from storage and
        /// serialization.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public override string DisplayName
        {
            get
            {
                return "SharedOrOutputBlockTableName".Translate();
            }
        }

        /// <summary>
        /// Label built from the translated word for group line plus the current GroupLineName;
        /// read-only and not stored.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string SharedGroupLineName
        {
            get
            {
                return "GroupLine".Translate() + ": " + this.GroupLineName;
            }
        }

        #endregion IQueryableRecord Implementation

        #region ILocatable implementation

        /// <summary>
        /// Assignments go through Set with the property name, like the other stored values.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public string Source
        {
            get
            {
                return this.source;
            }

            set
            {
                this.Set(ref this.source, value, nameof(Source));
            }
        }

        /// <summary>
        /// Unlike its neighbours, the setter writes the field directly rather than going through
        /// Set. ParentId reads and writes this same value.
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public Guid ModuleId
        {
            get
            {
                return this.moduleId;
            }

            set
            {
                this.moduleId = value;
            }
        }

        [DataMember]
        [ProtoMember(8)]
        public double X
        {
            get
            {
                return this.x;
            }

            set
            {
                this.Set(ref this.x, value, nameof(X));
            }
        }
        [DataMember]
        [ProtoMember(9)]
        public double Y
        {
            get
            {
                return this.y;
            }

            set
            {
                this.Set(ref this.y, value, nameof(Y));
            }
        }

        /// <summary>
        /// Not a stored member; it is composed from X and Y. The setter assigns X and then Y, so
        /// each goes through its own Set call.
        /// </summary>
        public Point Location
        {
            get
            {
                return new Point(this.X, this.Y);
            }

            set
            {
                this.X = value.X;
                this.Y = value.Y;
            }
        }
        #endregion ILocatable implementation

        #region IOrderedNode implementation

        /// <summary>
        /// Written by ApplySortOrder and serialized as protobuf member 10.
        /// </summary>
        [DataMember]
        [ProtoMember(10)]
        public int SortOrder
        {
            get
            {
                return this.order;
            }

            set
            {
                this.Set(ref this.order, value, nameof(SortOrder));
            }
        }

        // Dropdown to choose shared group line name
        [DataMember]
        [ProtoMember(11)]
        public Guid GroupLineNameAssociationId
        {
            get
            {
                return this.groupLineNameAssociationId;
            }
            // Picking a name has side effects when the record is attached to a store. If the
            // association has a line number (0 or more), the existing lines are simply renumbered.
            // Otherwise a free number is taken, saved back into the association, mirrored here,
            // and then pushed to the lines.
            set
            {
                this.Set(ref this.groupLineNameAssociationId, value, nameof(GroupLineNameAssociationId));
                // With no store, for example during deserialization, only the Id is set and no
                // lookup or update happens.
                if (Store.IsNotNull())
                {
                    // A lookup by Id. If no association matches, nothing further happens and the
                    // lines keep their old number.
                    var groupLineNameAssociation = Store.Single(new GroupLineNameAssociation { Id = value});
                    var inputBlockGroupLine = new InputBlock();
                    int groupLineNumber;
                    if (groupLineNameAssociation.IsNotNull())
                    {
                        // In this branch SharedGroupLineNumber and GroupLineName are only
                        // refreshed inside the UpdateGroupLines loop. With no lines tied to this
                        // block, they keep their old values.
                        if (groupLineNameAssociation.LineNumber >= 0)
                        {
                            UpdateGroupLines(Store, groupLineNameAssociation);

                        }
                        else
                        {
                            var grouplines = this.Store.All(new GroupLine()).ToList();
                            // The throwaway InputBlock exists only to call NextGroupLine, with all
                            // current group lines, this module and int.MaxValue as arguments.
                            groupLineNumber = inputBlockGroupLine.NextGroupLine(grouplines, this.ModuleId, int.MaxValue, this.Store);
                            // Saving the number on the association lets later selections of the
                            // same name, and the Create methods, reuse it instead of allocating
                            // again.
                            groupLineNameAssociation.LineNumber = groupLineNumber;
                            this.Store.UpdateMany(new List<Record> { groupLineNameAssociation });
                            SharedGroupLineNumber = groupLineNumber;
                            GroupLineName = groupLineNameAssociation.Name;
                            // Update SharedGroupLine table with group line in case it needs to be revised.
                            UpdateGroupLines(Store, groupLineNameAssociation);
                        }
                    }
                }
            }
        }

        // Allows user to enter group line name manually
        [DataMember]
        [ProtoIgnore]
        public string GroupLineNameInput
        {
            get
            {
                return this.groupLineNameInput;
            }
            // Text typed by the user for a new name. It is a data contract member but excluded
            // from protobuf.
            set
            {
                this.Set(ref this.groupLineNameInput, value, nameof(GroupLineNameInput));
            }
        }

        /// <summary>
        /// Excluded from protobuf and SubSonic, so it is neither part of the stored row nor of the
        /// protobuf payload.
        /// </summary>
        [DataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public ObservableCollection<GroupLineNameAssociation> AvailableGrouplineNameAssociations
        {
            get
            {
                return this.availableGrouplineNameAssociations;
            }
            set
            {
                this.Set(ref this.availableGrouplineNameAssociations, value, nameof(AvailableGrouplineNameAssociations));
            }
        }

        /// <summary>
        /// Upserts the single write group line for one input block. Updates are saved before adds,
        /// and no line is produced when this block's module is a SAM module. The parameter store is
        /// used for loading and saving, while the association is read through this record's own
        /// Store.
        /// </summary>
        public void CreateInputBlockGrouplines(IStore store, InputBlock inputBlock)
        {
            if (store.IsNotNull())
            {
                // Materialized as a list so that handleGroupLine can append newly created lines
                // and match them on a later call.
                var groupLines = store.All(new GroupLine()).ToList();
                var moduleId = this.ModuleId;
                // A deferred query. It is evaluated again each time notSamModule runs.
                var samModulesIds = store.All(new Module())
                   .Where(mod => ConfigurationRetrieve.IsModuleOfTypeSAM(mod.TypeId))
                   .Select(item => item.Id);

                var adds = new List<Record>();
                var updates = new List<Record>();

                // Upsert helper. A match needs the same InputBlockId, AssociatedSharedOrBlockId
                // and ModuleId. A new line is queued for adding. An existing one keeps its stored
                // Id and is queued for update only when any property differs.
                Action<GroupLine> handleGroupLine = g =>
                {
                    // The first match wins. If duplicates with the same key already exist in the
                    // store, only the first one is refreshed.
                    var other = groupLines.FirstOrDefault(gl =>
                            gl.InputBlockId == g.InputBlockId &&
                            gl.AssociatedSharedOrBlockId == g.AssociatedSharedOrBlockId &&
                            gl.ModuleId == g.ModuleId);

                    // No match means the fresh Guid from CreateInputBlockGroupLine stays and the
                    // line is inserted.
                    if (other.IsNull())
                    {
                        adds.Add(g);
                        groupLines.Add(g);
                    }
                    else
                    {
                        // do whatever is required for updating within the collection
                        g.Id = other.Id;

                        // now differentiate other from g and update when differences occur
                        if (!g.AllPropertiesAreSame(other))
                        {
                            updates.Add(g);
                        }
                    }
                };

                // True when the Id belongs to no module whose type passes IsModuleOfTypeSAM.
                Func<Guid, bool> notSamModule = moduleIdtest => !samModulesIds.Any(id => id == moduleIdtest);

                // Outside the active-record mode the block runs even without an input block. In
                // that mode a null input block means nothing is done.
                if (!this.UseActiveRecord || inputBlock.IsNotNull())
                {
                    // Read through this.Store rather than the store argument.
                    var groupLineNameAssociation = Store.Single(new GroupLineNameAssociation { Id = GroupLineNameAssociationId });
                    int groupLineNumber;
                    // Number selection: with no association the next free line is taken; with an
                    // association its number is used unless it is negative, which also leads to
                    // the next free line. Example: an association with LineNumber 5 yields 5,
                    // while -1 yields the value NextGroupLine returns.
                    if (groupLineNameAssociation.IsNull())
                    {
                        groupLineNumber = inputBlock.NextGroupLine(groupLines, moduleId, int.MaxValue, this.Store);
                    }
                    else
                    {
                        // A negative stored number is replaced in this call only and is not
                        // written back to the association.
                        groupLineNumber = groupLineNameAssociation.LineNumber;
                        if (groupLineNameAssociation.LineNumber < 0)
                        {
                            // This avoids a bug where a grouplineassociation is referenced.
                            // That association does not contain a line number, and it is associated          
                            // to a sharedorinput block that doesnt have a shared or output attached
                            groupLineNumber = inputBlock.NextGroupLine(groupLines, moduleId, int.MaxValue, this.Store);
                        }

                        // Example: association number 5 and name "A", while this record still
                        // holds 0 and empty. Both fields are updated and this record joins the
                        // same batch as the group line updates.
                        if (groupLineNumber != this.SharedGroupLineNumber || groupLineNameAssociation.Name != this.GroupLineName)
                        {
                            this.SharedGroupLineNumber = groupLineNumber;
                            this.GroupLineName = groupLineNameAssociation.Name;
                            updates.Add(this);
                        }
                    }

                    // SAM modules get no write line here, but the number and name syncing above
                    // still happens.
                    if (notSamModule(this.ModuleId))
                    {
                        handleGroupLine(this.CreateInputBlockGroupLine(groupLineNumber, inputBlock));
                    }

                    // Updates go first, so this record's new number and name are stored before any
                    // new line is added.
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

        /// <summary>
        /// Pushes the association's line number and this block's association Id onto every group
        /// line tied to this block. It also copies the first input block's vote flags onto them,
        /// and false when there is no input block. A null association returns at once and saves
        /// nothing.
        /// </summary>
        public void UpdateGroupLines(IStore store, GroupLineNameAssociation sharedGroupLineCollection)
        {
            var updates = new List<Record>();
            if (sharedGroupLineCollection.IsNull())
            {
                return;
            }

            // Group lines are found by AssociatedSharedOrBlockId, so lines of all three block
            // kinds are renumbered together.
            var gls = store.All(new GroupLine())
                .Where(g => g.AssociatedSharedOrBlockId == this.Id).ToList();
            var inputBlock = this.InputBlocks.FirstOrDefault();
            foreach (var g in gls)
            {
                // Every tied line gets the same number. This is what makes it a shared line across
                // the attached blocks.
                g.LineNumber = sharedGroupLineCollection.LineNumber;
                g.GroupLineNameAssociationId = this.GroupLineNameAssociationId;

                // The sync check sits inside the loop. It only runs when at least one line exists,
                // and after the first pass the values already match, so this record is added once.
                if (sharedGroupLineCollection.LineNumber != this.SharedGroupLineNumber
                    || sharedGroupLineCollection.Name != this.GroupLineName)
                {
                    this.SharedGroupLineNumber = sharedGroupLineCollection.LineNumber;
                    this.GroupLineName = sharedGroupLineCollection.Name;
                    updates.Add(this);
                }

                if (inputBlock.IsNotNull())
                {
                    g.NotOKVotesTrue = inputBlock.NotOKVotesTrue;
                    g.BypassVotesTrue = inputBlock.BypassVotesTrue;
                }
                else
                {
                    g.NotOKVotesTrue = false;
                    g.BypassVotesTrue = false;
                }
                // Each line is queued even when nothing changed on it, so all tied lines are
                // rewritten in one UpdateMany call.
                updates.Add(g);
            }

            if (updates.Count > 0)
            {
                store.UpdateMany(updates);
            }
        }

        /// <summary>
        /// Builds a write line (IsWrite true) that copies channel, measurement, operation and vote
        /// details from the input block and links back to this block and its association. The new
        /// Guid is replaced by handleGroupLine when a matching line already exists.
        /// </summary>
        private GroupLine CreateInputBlockGroupLine(int lineNumber, InputBlock inputBlock)
        {
            return new GroupLine {
                        Id = Guid.NewGuid(),
                        LineNumber = lineNumber,
                        InputBlockId = inputBlock.Id,
                        ModuleId = inputBlock.ModuleId,
                        Severity = inputBlock.Severity,
                        IsWrite = true,
                        TagName = inputBlock.Source,
                        ChannelTypeId = inputBlock.ChannelTypeId,
                        SlotNumber = inputBlock.SlotNumber,
                        ChannelNumber = inputBlock.Number,
                        Operation = inputBlock.Operation,
                        InputType = inputBlock.InputType,
                        Dependent = inputBlock.Dependent,
                        SelectedMeasurementId = inputBlock.SelectedMeasurementId,
                        NotOKVotesTrue = inputBlock.NotOKVotesTrue,
                        BypassVotesTrue = inputBlock.BypassVotesTrue,
                        AssociatedSharedOrBlockId = this.Id,
                        GroupLineNameAssociationId = this.GroupLineNameAssociationId
            };
        }

        /// <summary>
        /// Same flow as CreateInputBlockGrouplines, but the line is keyed on OperatorBlockId and
        /// uses the fixed operator input type. Updates are saved before adds and nothing is created
        /// on SAM modules.
        /// </summary>
        public void CreateOperatorBlockGroupLines(IStore store, OperatorBlock operatorBlock)
        {
            if (store.IsNotNull())
            {
                var groupLines = store.All(new GroupLine()).ToList();
                var moduleId = this.ModuleId;
                var samModulesIds = store.All(new Module())
                   .Where(mod => ConfigurationRetrieve.IsModuleOfTypeSAM(mod.TypeId))
                   .Select(item => item.Id);

                var adds = new List<Record>();
                var updates = new List<Record>();

                Action<GroupLine> handleGroupLine = g =>
                {
                    var other = groupLines.FirstOrDefault(gl =>
                            gl.OperatorBlockId == g.OperatorBlockId &&
                            gl.AssociatedSharedOrBlockId == g.AssociatedSharedOrBlockId &&
                            gl.ModuleId == g.ModuleId);

                    if (other.IsNull())
                    {
                        adds.Add(g);
                        groupLines.Add(g);
                    }
                    else
                    {
                        // do whatever is required for updating within the collection
                        g.Id = other.Id;

                        // now differentiate other from g and update when differences occur
                        if (!g.AllPropertiesAreSame(other))
                        {
                            updates.Add(g);
                        }
                    }
                };

                Func<Guid, bool> notSamModule = moduleIdtest => !samModulesIds.Any(id => id == moduleIdtest);

                // In active-record mode an operator block with no inputs of its own gets no line
                // and causes no number sync.
                if (this.UseActiveRecord == false || operatorBlock.Inputs.Any())
                {
                    int groupLineNumber;
                    var groupLineNameAssociation = Store.Single(new GroupLineNameAssociation { Id = GroupLineNameAssociationId });
                    // A throwaway InputBlock supplies NextGroupLine, since the operator block
                    // itself is not used for numbering.
                    var inputBlockGroupLine = new InputBlock();
                    if (groupLineNameAssociation.IsNull())
                    {
                        groupLineNumber = inputBlockGroupLine.NextGroupLine(groupLines, moduleId, int.MaxValue, this.Store);
                    }
                    else
                    {
                        groupLineNumber = groupLineNameAssociation.LineNumber;
                        if (groupLineNameAssociation.LineNumber < 0)
                        {
                            // This avoids a bug where a grouplineassociation is referenced.
                            // That association does not contain a line number, and it is associated          
                            // to a sharedorinput block that doesnt have a shared or output attached
                            groupLineNumber = inputBlockGroupLine.NextGroupLine(groupLines, moduleId, int.MaxValue, this.Store);
                        }

                        if (groupLineNumber != this.SharedGroupLineNumber || groupLineNameAssociation.Name != this.GroupLineName)
                        {
                            this.SharedGroupLineNumber = groupLineNumber;
                            this.GroupLineName = groupLineNameAssociation.Name;
                            updates.Add(this);
                        }
                    }

                    // The line carries the operator block's own ModuleId, but the SAM check uses
                    // this block's module.
                    if (notSamModule(this.ModuleId))
                    {
                        handleGroupLine(this.CreateOperatorBlockGroupLine(groupLineNumber, operatorBlock));
                    }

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

        /// <summary>
        /// Operator lines carry no channel data: only the ids, the number, the write flag,
        /// OperatorInput and the Any operation.
        /// </summary>
        private GroupLine CreateOperatorBlockGroupLine(int lineNumber, OperatorBlock operatorBlock)
        {
            return new GroupLine {
                Id = Guid.NewGuid(),
                OperatorBlockId = operatorBlock.Id,
                LineNumber = lineNumber,
                IsWrite = true,
                AssociatedSharedOrBlockId = this.Id,
                ModuleId = operatorBlock.ModuleId,
                InputType = BlockInput.OperatorInput,
                Operation = InputOperator.Any,
                GroupLineNameAssociationId = this.GroupLineNameAssociationId
            };
        }

        /// <summary>
        /// Same flow again for segment blocks, keyed on SegmentBlockId. In active-record mode only
        /// a null segment block skips the work.
        /// </summary>
        public void CreateSegmentBlockGroupLines(IStore store, SegmentBlock segmentBlock)
        {
            if (store.IsNotNull())
            {
                var groupLines = store.All(new GroupLine()).ToList();
                var moduleId = this.ModuleId;
                var samModulesIds = store.All(new Module())
                   .Where(mod => ConfigurationRetrieve.IsModuleOfTypeSAM(mod.TypeId))
                   .Select(item => item.Id);

                var adds = new List<Record>();
                var updates = new List<Record>();

                Action<GroupLine> handleGroupLine = g =>
                {
                    var other = groupLines.FirstOrDefault(gl =>
                            gl.SegmentBlockId == g.SegmentBlockId &&
                            gl.AssociatedSharedOrBlockId == g.AssociatedSharedOrBlockId &&
                            gl.ModuleId == g.ModuleId);

                    if (other.IsNull())
                    {
                        adds.Add(g);
                        groupLines.Add(g);
                    }
                    else
                    {
                        // do whatever is required for updating within the collection
                        g.Id = other.Id;

                        // now differentiate other from g and update when differences occur
                        if (!g.AllPropertiesAreSame(other))
                        {
                            updates.Add(g);
                        }
                    }
                };

                Func<Guid, bool> notSamModule = moduleIdtest => !samModulesIds.Any(id => id == moduleIdtest);

                if (this.UseActiveRecord == false || segmentBlock.IsNotNull())
                {
                    int groupLineNumber;
                    var groupLineNameAssociation = Store.Single(new GroupLineNameAssociation { Id = GroupLineNameAssociationId });
                    // Used only for NextGroupLine, as in the operator variant.
                    var inputBlockGroupLine = new InputBlock();
                    if (groupLineNameAssociation.IsNull())
                    {
                        groupLineNumber = inputBlockGroupLine.NextGroupLine(groupLines, moduleId, int.MaxValue, this.Store);
                    }
                    else
                    {
                        groupLineNumber = groupLineNameAssociation.LineNumber;
                        if (groupLineNameAssociation.LineNumber < 0)
                        {
                            // This avoids a bug where a grouplineassociation is referenced.
                            // That association does not contain a line number, and it is associated          
                            // to a sharedorinput block that doesnt have a shared or output attached
                            groupLineNumber = inputBlockGroupLine.NextGroupLine(groupLines, moduleId, int.MaxValue, this.Store);
                        }

                        if (groupLineNumber != this.SharedGroupLineNumber || groupLineNameAssociation.Name != this.GroupLineName)
                        {
                            this.SharedGroupLineNumber = groupLineNumber;
                            this.GroupLineName = groupLineNameAssociation.Name;
                            updates.Add(this);
                        }
                    }

                    if (notSamModule(this.ModuleId))
                    {
                        handleGroupLine(this.CreateSegmentBlockGroupLine(groupLineNumber, segmentBlock));
                    }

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

        /// <summary>
        /// Built like an operator line, with the same OperatorInput type and Any operation but
        /// SegmentBlockId set instead of OperatorBlockId.
        /// </summary>
        private GroupLine CreateSegmentBlockGroupLine(int lineNumber, SegmentBlock segmentBlock)
        {
            return new GroupLine
            {
                Id = Guid.NewGuid(),
                SegmentBlockId = segmentBlock.Id,
                LineNumber = lineNumber,
                IsWrite = true,
                AssociatedSharedOrBlockId = this.Id,
                ModuleId = segmentBlock.ModuleId,
                InputType = BlockInput.OperatorInput,
                Operation = InputOperator.Any,
                GroupLineNameAssociationId = this.GroupLineNameAssociationId
            };
        }

        /// <summary>
        /// The number last copied from the association. The Create methods and UpdateGroupLines
        /// compare against it to decide whether this record needs saving.
        /// </summary>
        [DataMember]
        [ProtoMember(13)]
        public int SharedGroupLineNumber
        {
            get
            {
                return this.sharedGroupLineNumber;
            }
            set
            {
                this.Set(ref this.sharedGroupLineNumber, value, nameof(SharedGroupLineNumber));
            }
        }

        /// <summary>
        /// Mirrors the association's Name and feeds SharedGroupLineName.
        /// </summary>
        [DataMember]
        [ProtoMember(14)]
        public string GroupLineName
        {
            get
            {
                return this.groupLineName;
            }
            set
            {
                this.Set(ref this.groupLineName, value, nameof(GroupLineName));
            }
        }

        /// <summary>
        /// Excluded from protobuf and SubSonic, so it is not part of the stored row or the protobuf
        /// payload.
        /// </summary>
        [DataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Visibility AddNameVisibility
        {
            get
            {
                return this.addNameVisibility;
            }
            set
            {
                this.Set(ref this.addNameVisibility, value, nameof(AddNameVisibility));
            }
        }
        #endregion 
        #region IChildOfParent Implementation

        /// <summary>
        /// Ties this block to its Module parent. The parent link is just ModuleId under another
        /// name and is not serialized separately.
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
                return this.ModuleId;
            }
            set
            {
                this.ModuleId = value;
            }
        }

        #endregion IChildOfParent Implementation

        #region IParentOfChild2 Implementation
        /// <summary>
        /// Loaded through ResolveRelationship. The setter caches a supplied collection in place of
        /// loading it.
        /// </summary>
        [IgnoreDataMember]
        [BelongsTo]
        public IEnumerable<InputBlock> InputBlocks
        {
            get
            {
                return this.ResolveRelationship(() => this.InputBlocks);
            }

            set
            {
                this.Cache(value);
            }
        }
        [IgnoreDataMember]
        [BelongsTo]
        public IEnumerable<SegmentBlock> SegmentBlocks
        {
            get
            {
                return this.ResolveRelationship(() => this.SegmentBlocks);
            }

            set
            {
                this.Cache(value);
            }
        }

        [IgnoreDataMember]
        [BelongsTo]
        public IEnumerable<OperatorBlock> OperatorBlocks
        {
            get
            {
                return this.ResolveRelationship(() => this.OperatorBlocks);
            }

            set
            {
                this.Cache(value);
            }
        }

        /// <summary>
        /// Combined upstream view used by ApplySortOrder and SearchForSharedOrInput. Operator
        /// blocks come first, then input blocks, then segment blocks, and null collections are
        /// skipped.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        [BelongsTo(1)]
        public IEnumerable<Record> Inputs
        {
            get
            {
                // A new list on each read, so callers cannot change the cached relationships
                // through it.
                var result = new List<Record>();
                if (this.OperatorBlocks.IsNotNull())
                {
                    result.Append(this.OperatorBlocks);
                }

                if (this.InputBlocks.IsNotNull())
                {
                    result.Append(this.InputBlocks);
                }

                if (this.SegmentBlocks.IsNotNull())
                {
                    result.Append(this.SegmentBlocks);
                }

                return result;
            }
        }
        #endregion IParentOfChild2 Implementation

        #region IParentOfChild3 Implementation
        /// <summary>
        /// Read-only relationship to the shared input blocks. It has no setter, so it cannot be
        /// cached from outside.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        [BelongsTo(0)]
        public IEnumerable<SharedOrInput> SharedOrInputs
        {
            get
            {
                return this.ResolveRelationship(() => this.SharedOrInputs);
            }
        }
        #endregion IParentOfChild3 Implementation

        #region Wrapped IChild

        /// <summary>
        /// Ids of the Inputs entries. The setter caches a supplied list instead.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public List<Guid> InputIds
        {
            get
            {
                var id = this.Resolve(() => this.Inputs.ToList().ConvertAll(i => i.Id).ToList());
                // A null result is logged only in active-record mode. Either way callers get an
                // empty list, never null.
                if (id == null)
                {
                    if (UseActiveRecord)
                    {
                        Log.AtError("Found Null Input Ids in Shared Output Block");
                    }

                    return new List<Guid>();
                }

                // Copied into a new list so callers do not share the resolved instance.
                return new List<Guid>(id);
            }

            set
            {
                this.Cache(value);
            }
        }
        #endregion

        #region INavigable implementation

        /// <summary>
        /// A constant string, the same for every instance.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId => "SharedOrOutput";
        #endregion


        /// <summary>
        /// Looks up the Module whose Id equals ParentId, which is ModuleId.
        /// </summary>
        public Record GetParent()
        {
            // Used to populate and navigate to the parent
            return this.Store.Single<Module>(this.ParentId);
        }

        /// <summary>
        /// Each entry maps a store to one Advisory. An entry whose check passes returns an Advisory
        /// with an empty message but still carries its key.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var funcSafetyHelper = new SharedOrOutputSourceValidationFS(this);
            // The first two checks come from a separate helper built around this block; the rest
            // are methods of this class.
            return new List<Func<IStore, Advisory>>
            {
                funcSafetyHelper.FSCheckRelatedSharedInputBlocksSources,
                funcSafetyHelper.FSCheckOnlySingleSharedOutputAllowed,    
                this.CheckGroupLineAssignment,
                this.CheckGroupLineUsage,
                this.CheckDuplicateGroupLinesOnSameXMM,
                this.CheckConnectedGroupLineChannelInput,
                this.CheckNonDirectSharedOrConnections,
                this.CheckVotesTrueConnections,
                this.CheckHasDefinedGroupLine,
                this.ValidateSharedOrOutputGroupLines,
                this.CheckGroupLineMaximumsGeneral
            };
        }

        /// <summary>
        /// Warns when no name is chosen or when the chosen association Id is not found in this
        /// record's Store. The store argument is not used.
        /// </summary>
        private Advisory CheckGroupLineAssignment(IStore store)
        {
            var sourceWarning = string.Empty;
            // Filters all associations by Id instead of a single lookup, so an empty result means
            // the Id no longer exists.
            var associatedGroupLines = Store.All(new GroupLineNameAssociation()).Where(x => x.Id == this.GroupLineNameAssociationId);
            if (this.GroupLineNameAssociationId == Guid.Empty || associatedGroupLines.IsNullOrEmpty())
            {
                sourceWarning = SharedOutputBlockNeedsNameAssignment.Translate();
            }
            return new Advisory(this.Id, nameof(SharedOrOutput), sourceWarning, SharedOutputBlockNeedsNameAssignment, typeof(SharedOrOutput));
        }

        /// <summary>
        /// Warns when a name is chosen but no SharedOrInput in the store uses the same association.
        /// An unset name passes here because CheckGroupLineAssignment already reports it.
        /// </summary>
        public Advisory CheckGroupLineUsage(IStore store)
        {
            // Starts from the warning and clears it on the first matching shared input. An empty
            // store therefore keeps the warning.
            var sourceWarning = NameNotUsedBySharedOrInput.Translate();
            var sharedOrInputs = store.All(new SharedOrInput());

            if (this.GroupLineNameAssociationId != Guid.Empty)
            {
                foreach (var sharedOrInput in sharedOrInputs)
                {
                    if (sharedOrInput.GroupLineNameAssociationId == this.GroupLineNameAssociationId)
                    {
                        sourceWarning = string.Empty;
                        break;
                    }
                }
            }
            else
            {
                sourceWarning = string.Empty;
            }
            return new Advisory(this.Id, nameof(SharedOrOutput), sourceWarning, NameNotUsedBySharedOrInput, typeof(SharedOrOutput));
        }

        /// <summary>
        /// Warns when another SharedOrOutput on the same module has the same non-empty association.
        /// Both blocks then report it, because each excludes only itself.
        /// </summary>
        public Advisory CheckDuplicateGroupLinesOnSameXMM(IStore store)
        {
            var sourceWarning = string.Empty;
            // The Guid.Empty test keeps blocks that have no name yet from matching each other.
            var duplicateGroupLineXMM = store.All(new SharedOrOutput()).Where(s => s.ModuleId == this.ModuleId
                                    && s.GroupLineNameAssociationId == this.GroupLineNameAssociationId && s.GroupLineNameAssociationId != Guid.Empty && s.Id != this.Id);
            if (!duplicateGroupLineXMM.IsNullOrEmpty())
            {
                sourceWarning = SharedOrOutputSameNameOnModule.Translate();
            }
            return new Advisory(this.Id, nameof(SharedOrOutput), sourceWarning, SharedOrOutputSameNameOnModule, typeof(SharedOrOutput));
        }

        /// <summary>
        /// Warns when a SharedOrInput is reachable from this block's inputs, either directly or
        /// through any chain of operator blocks.
        /// </summary>
        public Advisory CheckNonDirectSharedOrConnections(IStore store)
        {
            var sourceWarning = string.Empty;
            if (SearchForSharedOrInput(this))
            {
                sourceWarning = SharedOrOutputDirectToSharedOrInput.Translate();
            }
            return new Advisory(this.Id, nameof(SharedOrOutput), sourceWarning, SharedOrOutputDirectToSharedOrInput, typeof(SharedOrOutput));
        }

        /// <summary>
        /// Warns when any group line under this block's association has a vote flag set while more
        /// than one SharedOrOutput uses that association. Example: two outputs share association X
        /// and one line has BypassVotesTrue set, so the count is 2 and the warning is set.
        /// </summary>
        public Advisory CheckVotesTrueConnections(IStore store)
        {
            var sourceWarning = string.Empty;
            // An association missing from the store skips the whole check, so no warning.
            var sharedGroupSet = this.Store.Single(new GroupLineNameAssociation { Id = this.GroupLineNameAssociationId });
            var inputBlock = this.InputBlocks.FirstOrDefault();
            if (sharedGroupSet.IsNotNull())
            {
                // Matches lines by association, not by AssociatedSharedOrBlockId, so lines from
                // other blocks with the same name count too.
                foreach (var groupLine in this.Store.All(new GroupLine()).Where(g => g.GroupLineNameAssociationId == this.GroupLineNameAssociationId))
                {
                    if (groupLine.BypassVotesTrue || groupLine.NotOKVotesTrue)
                    {
                        // This count includes this block, so the warning needs at least one other
                        // output with the same association.
                        if (this.Store.All(new SharedOrOutput()).Where(s => s.GroupLineNameAssociationId == this.GroupLineNameAssociationId).Count() > 1)
                        {
                            sourceWarning = SharedGroupLineWithVotesTrueCanOnlyHaveSingleSharedOrOutput.Translate();
                            break;
                        }
                    }
                }
            }
            return new Advisory(this.Id, nameof(SharedOrOutput), sourceWarning, SharedGroupLineWithVotesTrueCanOnlyHaveSingleSharedOrOutput, typeof(SharedOrOutput));
        }

        /// <summary>
        /// Depth-first search through the Inputs of a node. It stops at the first SharedOrInput and
        /// recurses only into operator blocks. Input and segment blocks end their branch. The
        /// record must implement IOrderedNode.
        /// </summary>
        public bool SearchForSharedOrInput(Record record)
        {
            var foundSharedOrInput = false;
            foreach (var input in (record as IOrderedNode).Inputs)
            {
                var SharedInput = input as SharedOrInput;
                var operatorBlock = input as OperatorBlock;
                if (SharedInput.IsNotNull())
                {
                    foundSharedOrInput = true;
                    break;
                }
                else if (operatorBlock.IsNotNull())
                {
                    // The OR keeps an earlier true result, and the break stops at the first hit.
                    foundSharedOrInput = foundSharedOrInput || this.SearchForSharedOrInput(operatorBlock);
                    if (foundSharedOrInput)
                    {
                        break;
                    }
                }
            }
            return foundSharedOrInput;
        }

        /// <summary>
        /// Warns when an input block linked to this block, found through Relationship rows where
        /// this block is the child, has a read group line (IsWrite false) in a slot other than the
        /// parent module's slot. Write lines and unresolved ids are ignored.
        /// </summary>
        public Advisory CheckConnectedGroupLineChannelInput(IStore store)
        {
            var sourceWarning = string.Empty;
            // Despite the variable name, these are the parent ends of relationships whose child is
            // this block.
            var connectedChildren = store.All(new Relationship())
                .Where(r => r.ChildId == this.Id)
                .Select(r => r.ParentId)
                .ToList();

            // The parent module's SlotNumber is the reference that every read line's slot is
            // compared with.
            var moduleParent = this.Store.Single(new Module { Id = this.ParentId });

            foreach (var parentId in connectedChildren)
            {
                var inputBlock = this.Store.Single(new InputBlock { Id = parentId });
                if (inputBlock.IsNotNull())
                {
                    foreach (var groupLineId in inputBlock.Lines)
                    {
                        var groupLine = this.Store.Single(new GroupLine { Id = groupLineId });
                        // Any one mismatch sets the warning. Later matches only set the same text
                        // again.
                        if (groupLine != null && !groupLine.IsWrite && groupLine.SlotNumber != moduleParent.SlotNumber)
                        {
                            sourceWarning = SharedOrOutputDirectGrouplineConnection.Translate();
                        }
                    }
                }
            }
            return new Advisory(this.Id, nameof(SharedOrOutput), sourceWarning, SharedOrOutputDirectGrouplineConnection, typeof(SharedOrOutput));
        }

        /// <summary>
        /// Warns when this block has a name or at least one input block but no group line points
        /// back to it. Typically this means BeforeSend has not produced a line yet, or the module
        /// is a SAM module.
        /// </summary>
        public Advisory CheckHasDefinedGroupLine(IStore store)
        {
            var outputWarning = string.Empty;

            // A block with neither a name nor inputs is not expected to have lines and passes.
            if (this.GroupLineNameAssociationId != Guid.Empty || this.InputBlocks.Count() > 0)
            {
                var groupLines = this.Store.All(new GroupLine())
                    .Where(g => g.AssociatedSharedOrBlockId == this.Id)
                    .Any();

                if (!groupLines)
                {
                    outputWarning = SharedOrOutputBlockNoGroupLines.Translate();
                }
            }
            else
            {
                outputWarning = string.Empty;
            }
            return new Advisory(this.Id, nameof(SharedOrOutput), outputWarning, SharedOrOutputBlockNoGroupLines, typeof(SharedOrOutput));
        }

        /// <summary>
        /// Copies the verbose validation text of the first group line tied to this block. The
        /// default severity is Error, lowered to Warning when no device is connected. It goes back
        /// to Error when the highest line number among lines with the same parent is above 31 for
        /// module types eligible under ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum, or
        /// above 18 for other types.
        /// </summary>
        public Advisory ValidateSharedOrOutputGroupLines(IStore store)
        {
            var message = string.Empty;
            var severity = AdvisoryType.Error;
            if (CommunicationDevice.DeviceSelector.Selector.IsConnected.Not())
            {
                severity = AdvisoryType.Warning;
            }
            var associatedGroupLine = Store
                            .All(new GroupLine())
                            .Where(g => g.AssociatedSharedOrBlockId == this.Id).FirstOrDefault();

            if (associatedGroupLine.IsNotNull())
            {
                int maxLineNumberOnModule = 0;
                // Lines are grouped by the first tied line's ParentId. With no lines the maximum
                // stays 0 and cannot pass either limit.
                var groupLinesOnModule = store.All(new GroupLine()).Where(g => g.ParentId == associatedGroupLine.ParentId);

                if (groupLinesOnModule.Any())
                {
                    maxLineNumberOnModule = groupLinesOnModule.Max(g => g.LineNumber);
                }

                // The message can be empty even when the severity is Error; only the text decides
                // whether anything is shown.
                message = associatedGroupLine.GroupLineVerboseValidationErrorMessage(store);
                // The limit depends on the parent's module type: 31 for eligible types, 18 for the
                // rest.
                if ((!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && maxLineNumberOnModule > 18) ||
                    (GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && maxLineNumberOnModule > 31))
                {
                    severity = AdvisoryType.Error;
                }
            }
            
            return new Advisory(this.Id, nameof(SharedOrOutput), message, GrouplinesOverMaxHardwareLimited, typeof(SharedOrOutput), severity); ;
        }

        /// <summary>
        /// Same severity rules as ValidateSharedOrOutputGroupLines. The message here is set only
        /// when the highest line on the module is above the first tied line's GetLastSetBit value,
        /// or fails LineNumberIsValid.
        /// </summary>
        private Advisory CheckGroupLineMaximumsGeneral(IStore store)
        {
            var message = string.Empty;
            var severity = AdvisoryType.Error;
            if (CommunicationDevice.DeviceSelector.Selector.IsConnected.Not())
            {
                severity = AdvisoryType.Warning;
            }
            var associatedGroupLine = Store
                            .All(new GroupLine())
                            .Where(g => g.AssociatedSharedOrBlockId == this.Id).FirstOrDefault();

            if (associatedGroupLine.IsNotNull())
            {
                int maxLineNumberOnModule = 0;
                var groupLinesOnModule = store.All(new GroupLine()).Where(g => g.ParentId == associatedGroupLine.ParentId);

                if (groupLinesOnModule.Any())
                {
                    maxLineNumberOnModule = groupLinesOnModule.Max(g => g.LineNumber);
                }

                if (maxLineNumberOnModule > associatedGroupLine.GetLastSetBit() || !associatedGroupLine.LineNumberIsValid(maxLineNumberOnModule))
                {
                    message = SharedBlockGroupLineText.Translate();
                    // Inside the failure branch the hard limits can raise a disconnected Warning
                    // back to Error. They have no effect when the message stays empty.
                    if ((!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && maxLineNumberOnModule > 18) ||
                    (GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && maxLineNumberOnModule > 31))
                    {
                        severity = AdvisoryType.Error;
                    }
                }
            }

            // Always returns an Advisory under the SharedBlockGroupLineText key, with an empty
            // message when neither limit was crossed.
            return new Advisory(this.Id, nameof(SharedOrOutput), message, SharedBlockGroupLineText, typeof(SharedOrOutput), severity);
        }
    }
}
