/*
 * A stored and serialized block record that reads a shared group line. It holds its canvas
 * position, parent module, sort order and a link to a named group line association, and it keeps
 * GroupLine records in the store in step with that link. Setting GroupLineNameAssociationId, or
 * calling BeforeSend, pushes the line number and name into the block's GroupLine records through
 * the store. Those records are later read back by the validation functions from GetValidations.
 * Each of those functions returns an Advisory whose message is empty when its condition is not
 * met.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.Client.Helpers.FunctionalSafety;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Newtonsoft.Json;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

#endregion

namespace Normevex.Core.Domain
{
  [Aggregate]
  [ProtoContract]
  public class SharedOrInput : Record, ILocatable, IChild2, IOrderedNode
  {
    #region Fields

    /// <summary>
    /// These advisory keys are each translated for the message text and also passed to Advisory as
    /// its identifying code, so renaming one changes both.
    /// </summary>
    public const string SharedInputBlockNeedsNameAssignment = "SharedInputBlockNeedsNameAssignment";
    public const string NameNotUsedBySharedOrOutput = "NameNotUsedBySharedOrOutput";
    public const string SharedOrInputBlockNoGroupLines = "SharedOrInputBlockNoGroupLines";
    public const string GrouplinesOverMaxHardwareLimited = "GrouplinesOverMaxHardwareLimited";

    private string source = string.Empty;
    private Guid moduleId = Guid.Empty;
    private double x;
    private double y;
    private Guid groupLineNameAssociationId = Guid.Empty;
    private string groupLineNameInput = string.Empty;
    /// <summary>
    /// The list is marked DataMember but ignored by protobuf and SubSonic, so it is neither sent in
    /// the protobuf payload nor stored in the database table.
    /// </summary>
    private ObservableCollection<GroupLineNameAssociation> availableGrouplineNameAssociations = new ObservableCollection<GroupLineNameAssociation>();

    /// <summary>
    /// The command properties below are set from outside and are kept out of every serializer and
    /// the table schema.
    /// </summary>
    [NonSerialized]
    private ICommand openBlockHelpCommand;

    /// <summary>
    /// Group lines are created or renumbered first. The vote flags are then copied onto every line
    /// tied to this block, so a line just added in the first call also gets its flags. Both calls
    /// use the Store property and not a parameter.
    /// </summary>
    public void BeforeSend()
    {
      this.CreateSharedInputBlockGroupLines(Store);
      this.UpdateReaderVotesTrueSettings(Store);
    }

    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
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

    [NonSerialized]
    private ICommand NewGrouplineAssociationCommand;

    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public ICommand NewGroupLineAssociation
    {
      get { return NewGrouplineAssociationCommand; }
      set { NewGrouplineAssociationCommand = value; }
    }

    [NonSerialized]
    private ICommand ShowNewGroupLineBoxCommand;

    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public ICommand ShowNewGroupLineBox
    {
      get { return ShowNewGroupLineBoxCommand; }
      set { ShowNewGroupLineBoxCommand = value; }
    }

    [NonSerialized]
    private ICommand CloseNewGroupLineBoxCommand;

    [IgnoreDataMember]
    [ProtoIgnore]
    public ICommand CloseNewGroupLineBox
    {
      get { return CloseNewGroupLineBoxCommand; }
      set { CloseNewGroupLineBoxCommand = value; }
    }

    #endregion Fields

    #region Public Methods and Operators

    /// <summary>
    /// Supplies the typed query object the base Record uses to reach this block's rows.
    /// </summary>
    protected override IQueryableRecord GetQuery()
    {
      return new RecordQuery<SharedOrInput>(this);
    }

    /// <summary>
    /// The result starts with this record, followed by the records appended from OutputBlocks.
    /// </summary>
    public override IList<Record> GetDependencies()
    {
      var list = new List<Record> { this };
      return list.Append(OutputBlocks);
    }

    public override string ToString()
    {
      return "SharedOrInput";
    }

    #endregion

    #region Overrides of Record

    [IgnoreDataMember]
    [SubSonicIgnore]
    [ProtoIgnore]
    public override string DisplayName
    {
      get
      {
        return "SharedOrInputBlockTableName".Translate();
      }
    }

    /// <summary>
    /// Display-only label built from the translated "GroupLine" text, a colon and the cached
    /// GroupLineName. For example, with the name "Pump" it gives the translated text followed by ":
    /// Pump".
    /// </summary>
    [IgnoreDataMember]
    [SubSonicIgnore]
    [ProtoIgnore]
    public string SharedGroupLineName
    {
      get {
        return "GroupLine".Translate() + ": " + GroupLineName;
      }
    }

    /// <summary>
    /// The ProtoMember numbers 1, 6, 8, 9, 10, 11, 13 and 14 are wire tags. Changing or reusing one
    /// breaks reading data written with the old tags.
    /// </summary>
    [DataMember]
    [ProtoMember(1)]
    public string Source
    {
      get
      {
        return source;
      }
      set
      {
        Set(ref source, value);
      }
    }

    [DataMember]
    [ProtoMember(6)]
    public Guid ModuleId
    {
      get
      {
        return moduleId;
      }
      // Unlike the other stored properties, this setter assigns the field directly instead of
      // going through Set. ParentId reads and writes through here.
      set
      {
        moduleId = value;
      }
    }

    [DataMember]
    [ProtoMember(8)]
    public double X
    {
      get
      {
        return x;
      }
      set
      {
        Set(ref x, value);
      }
    }

    [DataMember]
    [ProtoMember(9)]
    public double Y
    {
      get
      {
        return y;
      }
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
      // Writes X and then Y through their own setters, so one Location assignment makes two
      // separate Set calls.
      set
      {
        X = value.X;
        Y = value.Y;
      }
    }

    private int order;

    [DataMember]
    [ProtoMember(10)]
    public int SortOrder
    {
      get
      {
        return order;
      }
      set
      {
        Set(ref order, value);

      }
    }

    [DataMember]
    [ProtoMember(11)]
    public Guid GroupLineNameAssociationId
    {
      get { return groupLineNameAssociationId; }
      // After storing the id, the setter has side effects only when a Store is attached. With no
      // Store, such as during plain deserialization, only the field changes.
      set
      {
        Set(ref groupLineNameAssociationId, value);

        // Update GroupLine's SharedGroupLineNumber
        if (Store.IsNotNull())
        {
          var groupLineNameAssociation = Store.Single<GroupLineNameAssociation>(new GroupLineNameAssociation { Id = value });
          var inputBlock = new InputBlock();
          if (groupLineNameAssociation.IsNotNull())
          {
            // A non-negative LineNumber means the association already owns a line, so only this
            // block's group lines are renumbered to it.
            if (groupLineNameAssociation.LineNumber >= 0)
            {
              UpdateGroupLines(Store, groupLineNameAssociation);
            }
            else
            {
              // A negative LineNumber means no line has been allocated yet. The next free line on
              // this module is taken from every GroupLine in the store, with int.MaxValue passed
              // as the upper limit.
              var groupLines = Store.All<GroupLine>(new GroupLine()).ToList();
              var lineNumber = inputBlock.NextGroupLine(groupLines, ModuleId, int.MaxValue, Store);

              groupLineNameAssociation.LineNumber = lineNumber;
              // The allocation is saved on the association, so later lookups such as the one in
              // CreateSharedInputBlockGroupLines read this number instead of allocating again.
              Store.UpdateMany(new List<Record> { groupLineNameAssociation });
              SharedGroupLineNumber = lineNumber;
              GroupLineName = groupLineNameAssociation.Name;
              // The cached number and name were set just above, so UpdateGroupLines finds them
              // equal and queues only the group lines, not this block. For example, if
              // NextGroupLine returns 5, then the association, SharedGroupLineNumber and each tied
              // GroupLine all end up with 5.
              UpdateGroupLines(Store, groupLineNameAssociation);
            }
          }
        }
      }
    }

    [DataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public string GroupLineNameInput
    {
      get { return groupLineNameInput; }
      set { Set(ref groupLineNameInput, value); }
    }

    [DataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public ObservableCollection<GroupLineNameAssociation> AvailableGrouplineNameAssociations
    {
      get { return availableGrouplineNameAssociations; }
      set { Set(ref availableGrouplineNameAssociations, value); }
    }

    /// <summary>
    /// Makes sure this block has its own reader GroupLine carrying the right line number. New lines
    /// and changed lines are collected first and then written with one UpdateMany and one AddMany.
    /// </summary>
    public void CreateSharedInputBlockGroupLines(IStore store)
    {
      if (store.IsNotNull())
      {

        // This is a local working copy. New lines are also added to it, so a second match attempt
        // in the same run would find them instead of adding a duplicate.
        var groupLines = store.All<GroupLine>(new GroupLine()).ToList();
        var moduleIdOfBlock = ModuleId;
        var samModulesIds = from Module item in store.All<Module>(new Module())
                            where ConfigurationRetrieve.IsModuleOfTypeSAM(item.TypeId)
                            select item.Id;

        var adds = new List<Record>();
        var updates = new List<Record>();

        Action<GroupLine> addOrUpdateGroupLine
            = g =>
            {
              // A line counts as this block's when the reader block, the associated block and the
              // module all match. A match takes over the existing Id and is queued only if some
              // property differs.
              var myGroupLine
                  = groupLines.FirstOrDefault(
                      gl =>
                      gl.SharedOrInputBlockId == g.SharedOrInputBlockId && gl.AssociatedSharedOrBlockId == g.AssociatedSharedOrBlockId
                      && gl.ModuleId == g.ModuleId);

              if (myGroupLine.IsNull())
              {
                adds.Add(g);
                groupLines.Add(g);
              }
              else
              {
                g.Id = myGroupLine.Id;
                if (!g.AllPropertiesAreSame(myGroupLine))
                {
                  updates.Add(g);
                }
              }
            };

        // Returns true when the module id is not among the SAM-type modules, so the group line
        // below is built only for non-SAM modules.
        Func<Guid, bool> isSamBlock
            = moduleIdtest => !samModulesIds.Any(id => id == moduleIdtest);

        // The work runs only when the record is not in active-record mode or the block has at
        // least one output.
        if (!UseActiveRecord || Outputs.Any())
        {
          var groupLineNameAssociation
              = Store.Single<GroupLineNameAssociation>(new GroupLineNameAssociation { Id = GroupLineNameAssociationId });
          var inputBlock = new InputBlock();
          var lineNumber
              = groupLineNameAssociation.IsNull()
                    ? inputBlock.NextGroupLine(groupLines, moduleIdOfBlock, int.MaxValue, Store)
                    : groupLineNameAssociation.LineNumber;

          if (groupLineNameAssociation.IsNotNull())
          {
            if (groupLineNameAssociation.LineNumber < 0)
            {
              lineNumber
                  = inputBlock.NextGroupLine(groupLines, moduleIdOfBlock, int.MaxValue, Store);
            }

            // This block is queued for update only when its cached number or name differs from the
            // association's. With no association, the cached values are left as they are.
            if (lineNumber != SharedGroupLineNumber
                || groupLineNameAssociation.Name != GroupLineName)
            {
              SharedGroupLineNumber = lineNumber;
              GroupLineName = groupLineNameAssociation.Name;
              updates.Add(this);
            }
          }

          // If this is a SAM Module then don't bother making the GroupLine
          if (isSamBlock(moduleIdOfBlock))
          {
            addOrUpdateGroupLine(CreateSharedInputBlockGroupLine(lineNumber));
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
    /// IsWrite false marks this as a reader line. Both block ids are set to this block's Id, which
    /// is what the match above and the filters in UpdateGroupLines and
    /// UpdateReaderVotesTrueSettings look for. The fresh Id is replaced by an existing line's Id
    /// when one matches.
    /// </summary>
    private GroupLine CreateSharedInputBlockGroupLine(int lineNumber)
    {
      return new GroupLine
      {
        Id = Guid.NewGuid(),
        SharedOrInputBlockId = Id,
        LineNumber = lineNumber,
        IsWrite = false,
        AssociatedSharedOrBlockId = Id,
        ModuleId = ModuleId,
        GroupLineNameAssociationId = GroupLineNameAssociationId
      };
    }

    /// <summary>
    /// Every GroupLine whose associated block is this one takes the association's line number and
    /// this block's association id. If there are none, the cached number and name here are not
    /// refreshed either.
    /// </summary>
    public void UpdateGroupLines(IStore store, GroupLineNameAssociation sharedGroupLineCollection)
    {
      var updates = new List<Record>();

      if (sharedGroupLineCollection.IsNull())
      {
        return;
      }

      foreach (var groupLine in store.All<GroupLine>(new GroupLine()).Where(g => g.AssociatedSharedOrBlockId == Id).ToList())
      {
        groupLine.LineNumber = sharedGroupLineCollection.LineNumber;
        groupLine.GroupLineNameAssociationId = GroupLineNameAssociationId;

        // After the first iteration the cached values match, so this block is added to the update
        // list at most once.
        if (sharedGroupLineCollection.LineNumber != SharedGroupLineNumber
            || sharedGroupLineCollection.Name != GroupLineName)
        {
          SharedGroupLineNumber = sharedGroupLineCollection.LineNumber;
          GroupLineName = sharedGroupLineCollection.Name;
          updates.Add(this);
        }

        updates.Add(groupLine);
      }

      if (updates.Count > 0)
      {
        store.UpdateMany(updates);
      }
    }

    /// <summary>
    /// A shared input's lines mirror the NotOKVotesTrue and BypassVotesTrue flags of the writing
    /// line with the same association.
    /// </summary>
    public void UpdateReaderVotesTrueSettings(IStore store)
    {
      // get shared input's GroupLines
      var sharedInputGroupLines = store.All<GroupLine>(new GroupLine()).Where(g => g.AssociatedSharedOrBlockId == Id).ToList();

      // get associated shared output's GroupLine
      var sharedOutputGroupLine = store.All<GroupLine>(new GroupLine()).Where(g => g.GroupLineNameAssociationId == this.GroupLineNameAssociationId && this.GroupLineNameAssociationId != Guid.Empty && g.IsWrite).FirstOrDefault();

      // With an empty association id, no writing line can match, so both flags are cleared. Every
      // tied line is queued for update even when its flags did not change.
      var updates = new List<Record>();

      foreach (var groupLine in sharedInputGroupLines)
      {
        if (sharedOutputGroupLine.IsNotNull())
        {
          groupLine.NotOKVotesTrue = sharedOutputGroupLine.NotOKVotesTrue;
          groupLine.BypassVotesTrue = sharedOutputGroupLine.BypassVotesTrue;
        }
        else
        {
          groupLine.NotOKVotesTrue = false;
          groupLine.BypassVotesTrue = false;
        }
        updates.Add(groupLine);
      }

      if (updates.Count > 0)
      {
        store.UpdateMany(updates);
      }
    }

    /// <summary>
    /// This is a cached copy of the association's line number. The setter path,
    /// CreateSharedInputBlockGroupLines and UpdateGroupLines compare against it to decide whether
    /// this block needs saving.
    /// </summary>
    public int sharedGroupLineNumber;

    [DataMember]
    [ProtoMember(13)]
    public int SharedGroupLineNumber
    {
      get
      {
        return sharedGroupLineNumber;
      }
      set
      {
        Set(ref sharedGroupLineNumber, value);

      }
    }

    /// <summary>
    /// This is the cached association name, compared and refreshed together with
    /// sharedGroupLineNumber.
    /// </summary>
    public string groupLineName = string.Empty;

    [DataMember]
    [ProtoMember(14)]
    public string GroupLineName
    {
      get
      {
        return groupLineName;
      }

      set
      {
        Set(ref groupLineName, value);

      }
    }

    /// <summary>
    /// UI-only state that starts Hidden. It is not sent by protobuf or stored by SubSonic.
    /// </summary>
    private Visibility addNameVisibility = Visibility.Hidden;
    [DataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public Visibility AddNameVisibility
    {
      get
      {
        return addNameVisibility;
      }

      set
      {
        Set(ref addNameVisibility, value);
      }
    }

    [BelongsTo]
    [IgnoreDataMember]
    public IEnumerable<OperatorBlock> OperatorBlocks
    {
      get { return this.ResolveRelationship(() => OperatorBlocks); }
      set { Cache(value, nameof(OperatorBlocks)); }
    }

    [Has]
    [IgnoreDataMember]
    public IEnumerable<OperatorBlock> OutputBlocks
    {
      get { return this.ResolveRelationship(() => OutputBlocks); }
      set { Cache(value, nameof(OutputBlocks)); }
    }

    [BelongsTo]
    [IgnoreDataMember]
    public IEnumerable<SharedOrOutput> SharedOrOutputBlocks
    {
      get { return this.ResolveRelationship(() => SharedOrOutputBlocks); }
      set { Cache(value, nameof(SharedOrOutputBlocks)); }
    }

    [Has]
    [IgnoreDataMember]
    public IEnumerable<Relay> Relays
    {
      get { return this.ResolveRelationship(() => Relays); }
      set { Cache(value, nameof(Relays)); }
    }

    /// <summary>
    /// The items of OutputBlocks, Relays and SharedOrOutputBlocks are appended in that order.
    /// CreateSharedInputBlockGroupLines tests this for any item.
    /// </summary>
    [Has(Cardinality = Cardinality.OneOrMore)]
    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public IEnumerable<Record> Outputs
    {
      get
      {
        var outputs = new List<Record>();
        outputs.Append(OutputBlocks)
          .Append(Relays)
          .Append(SharedOrOutputBlocks);

        return outputs;
      }
    }

    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public IEnumerable<Record> Inputs
    {
      get { return new List<Record>(); }
    }

    [Has]
    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public IEnumerable<SharedOrOutput> SharedOrOutputs
    {
      get { return this.ResolveRelationship(() => SharedOrOutputs); }
    }

    /// <summary>
    /// ParentId is an alias of ModuleId, and GetParent looks up the Module with that id.
    /// </summary>
    [Parent(typeof(Module))]
    [DualPurpose("ModuleId")]
    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public Guid ParentId
    {
      get { return ModuleId; }
      set { ModuleId = value; }
    }

    [IgnoreDataMember]
    [ProtoIgnore]
    [SubSonicIgnore]
    public object RelativeId
    {
      get { return "SharedOrInput"; }
    }

    public Record GetParent()
    {
      return Store.Single<Module>(ParentId);
    }

    /// <summary>
    /// The checks run in list order: the two functional-safety source checks first, then the group
    /// line checks defined below.
    /// </summary>
    public override IList<Func<IStore, Advisory>> GetValidations()
    {
      var fsFunctions = new SharedOrInputSourceValidationFS(this);

      return new List<Func<IStore, Advisory>>
           {
               fsFunctions.FSCheckSingleSharedOutput,
               fsFunctions.FSCheckRelatedSharedBlocksSources,
               CheckGroupLineAssignment,
               // This will warn the user if they have it assigned to a shared name that is not referenced by a shared output
               CheckGroupLineUsage,
               CheckHasDefinedGroupLine,
                      ValidateSharedOrInputGroupLines,
                      CheckGroupLineMaximumsGeneral
             };
    }

    /// <summary>
    /// The advisory message is set when no association id is assigned, or when no stored
    /// association has that id.
    /// </summary>
    private Advisory CheckGroupLineAssignment(IStore store)
    {
      var message =string.Empty;
      var groupLineNameAssociation
                = from x in Store.All<GroupLineNameAssociation>(new GroupLineNameAssociation())
                  where x.Id == GroupLineNameAssociationId
                  select x;

      if (GroupLineNameAssociationId == Guid.Empty || groupLineNameAssociation.IsNullOrEmpty())
      {
        message = SharedInputBlockNeedsNameAssignment.Translate();
      }

      return new Advisory(Id, "SharedOrInput", message, SharedInputBlockNeedsNameAssignment, typeof(SharedOrInput));
    }

    /// <summary>
    /// The warning is cleared when no association is assigned, or when any SharedOrOutput uses the
    /// same association id. When an id is assigned and the store has no shared outputs at all, the
    /// warning stays.
    /// </summary>
    public Advisory CheckGroupLineUsage(IStore store)
    {
      var m = NameNotUsedBySharedOrOutput.Translate();
      var sharedOrOutputs = store.All<SharedOrOutput>(new SharedOrOutput());

      //if there are no shared outputs or this input does not have a name assigned, do not give this  warning
      if (GroupLineNameAssociationId != Guid.Empty)
      {

        foreach (var output in sharedOrOutputs)
        {
          if (output.GroupLineNameAssociationId == GroupLineNameAssociationId)
          {
            m = string.Empty;
            break;
          }
        }
      }
      else
      {
        m = string.Empty;
      }

      return new Advisory(Id, "SharedOrInput", m, NameNotUsedBySharedOrOutput, typeof(SharedOrInput));
    }

    /// <summary>
    /// The check runs only when an association is assigned or output blocks exist. It flags the
    /// block when no stored GroupLine names this block as its reader block.
    /// </summary>
    public Advisory CheckHasDefinedGroupLine(IStore store)
    {
      var m = string.Empty;

      if (GroupLineNameAssociationId != Guid.Empty || OutputBlocks.Count() > 0)
      {
        var groupLine = from g in store.All<GroupLine>(new GroupLine()) where g.SharedOrInputBlockId == Id select g;
        if (!groupLine.Any())
        {
          m = SharedOrInputBlockNoGroupLines.Translate();
        }
      }
      else
      {
        m = string.Empty;
      }

      return new Advisory(Id, "SharedOrInput", m, SharedOrInputBlockNoGroupLines, typeof(SharedOrInput));
    }

    /// <summary>
    /// The severity starts as Error when a device is connected and Warning when it is not. Only the
    /// first GroupLine tied to this block is examined.
    /// </summary>
    public Advisory ValidateSharedOrInputGroupLines(IStore store)
    {
      string sharedGLMessage = string.Empty;
      AdvisoryType currentAdvisoryType = AdvisoryType.Error;
      if (!DeviceSelector.Selector.IsConnected)
      {
        currentAdvisoryType = AdvisoryType.Warning;
      }

      var associatedGroupLine = (from g in Store.All<GroupLine>(new GroupLine()) where g.AssociatedSharedOrBlockId == Id select g).FirstOrDefault();

      if (associatedGroupLine.IsNotNull())
      {
        int max = 0;
        // The maximum line number is taken over every GroupLine with the same parent, and it stays
        // 0 if there are none.
        var groupLinesOnModule = from g in store.All<GroupLine>(new GroupLine()) where g.ParentId == associatedGroupLine.ParentId select g;
        if (groupLinesOnModule.Any())
        {
          max = groupLinesOnModule.Max(g => g.LineNumber);
        }

        // The message comes entirely from the group line's own verbose check. The maximum only
        // decides the severity.
        sharedGLMessage = associatedGroupLine.GroupLineVerboseValidationErrorMessage(store);

        //validation will cause error 13 and 7 ushort errors (make network unstable)
        if (!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && max > 18 || GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && max > 31)
        {
          currentAdvisoryType = AdvisoryType.Error;
        }
      }

      return new Advisory(Id, "SharedOrInput", sharedGLMessage, GrouplinesOverMaxHardwareLimited, typeof(SharedOrInput), currentAdvisoryType);
    }

    /// <summary>
    /// The message is raised only when the module's highest line number is above the tied line's
    /// GetLastSetBit result, or is rejected by LineNumberIsValid.
    /// </summary>
    private Advisory CheckGroupLineMaximumsGeneral(IStore store)
    {
      string sharedGLMessage = string.Empty;
      AdvisoryType currentAdvisoryType = AdvisoryType.Error;
      if (!DeviceSelector.Selector.IsConnected)
      {
        currentAdvisoryType = AdvisoryType.Warning;
      }

      var associatedGroupLine = (from g in Store.All<GroupLine>(new GroupLine()) where g.AssociatedSharedOrBlockId == Id select g).FirstOrDefault();

      if (associatedGroupLine.IsNotNull())
      {
        int max = 0;
        var groupLinesOnModule = from g in store.All<GroupLine>(new GroupLine()) where g.ParentId == associatedGroupLine.ParentId select g;
        if (groupLinesOnModule.Any())
        {
          max = groupLinesOnModule.Max(g => g.LineNumber);
        }

        //validation will cause error 13 and 7 ushort errors (make network unstable)
        var groupLinesOnOperatorBlock = associatedGroupLine.GetLastSetBit();
        if (max > groupLinesOnOperatorBlock || !associatedGroupLine.LineNumberIsValid(max))
        {
          sharedGLMessage = SharedBlockGroupLineText.Translate();

          //validation will cause error 13 and 7 ushort errors (make network unstable)
          if (!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && max > 18 || GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(associatedGroupLine.Parent) && max > 31)
          {
            currentAdvisoryType = AdvisoryType.Error;
          }
        }
      }

      return new Advisory(Id, "SharedOrInput", sharedGLMessage, SharedBlockGroupLineText, typeof(SharedOrInput), currentAdvisoryType);
    }

    /// <summary>
    /// This one string serves as both the translation key and the advisory code for
    /// CheckGroupLineMaximumsGeneral.
    /// </summary>
    public const string SharedBlockGroupLineText = "SharedBlockGroupLineText";

    #endregion
  }
}
