/*
 * Presents each state definition line as one flat row that joins its master machine, its master
 * machine input, the machine's default state (Number 0), and up to fifteen numbered master states,
 * each paired with the StateDefinition that selects it. GetQuery gives CustomRecordQuery two
 * loaders: All builds every row from whole-table reads, and ConvertFrom builds one row from a
 * single StateDefinitionLine. Both loaders set Id, line, machine and input first. They then pass
 * their rows to AssignStatesAndDefinitions, which needs Machine already set and fills the state
 * slots by each state's Number. ToSearchString and GetItems read the filled slots back out.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;

namespace Setpoint.Core.Domain
{
  /// <summary>
  /// Each row's Id is copied from its StateDefinitionLine Id, so there is one view row per
  /// definition line.
  /// </summary>
  [Composite]
  [ProtoContract]
  public class StateDefinitionRecordView:Record, IViewSelectable
  {
    /// <summary>
    /// Backing fields for the properties below; each setter goes through the base Set, passing the
    /// property's own name as the string argument.
    /// </summary>
    Machine machine;
    StateDefinitionLine definitionLine;
    MachineInput input;
    /// <summary>
    /// Master state of the row's machine whose Number is 0. It stays null when the row has no
    /// matching definitions, because AssignStatesAndDefinitions only sets it inside the definition
    /// loop.
    /// </summary>
    MachineState defaultState;
    /// <summary>
    /// stateN holds the master state whose Number equals N, for N from 1 to 15. A state numbered
    /// outside 1 to 15 gets no slot and does not appear in the row.
    /// </summary>
    MachineState state1;
    MachineState state2;
    MachineState state3;
    MachineState state4;
    MachineState state5;
    MachineState state6;
    MachineState state7;
    MachineState state8;
    MachineState state9;
    MachineState state10;
    MachineState state11;
    MachineState state12;
    MachineState state13;
    MachineState state14;
    MachineState state15;
    /// <summary>
    /// definitionN is the StateDefinition whose StateId picked stateN, and
    /// AssignStatesAndDefinitions writes each pair together.
    /// </summary>
    StateDefinition definition1;
    StateDefinition definition2;
    StateDefinition definition3;
    StateDefinition definition4;
    StateDefinition definition5;
    StateDefinition definition6;
    StateDefinition definition7;
    StateDefinition definition8;
    StateDefinition definition9;
    StateDefinition definition10;
    StateDefinition definition11;
    StateDefinition definition12;
    StateDefinition definition13;
    StateDefinition definition14;
    StateDefinition definition15;

    /// <summary>
    /// ProtoMember tags 1 to 34 identify fields in the protobuf wire data, so existing tags must
    /// keep their numbers for stored or transmitted data to keep reading back.
    /// </summary>
    [DataMember]
    [ProtoMember( 1 )]
    public Machine Machine
    {
      get { return machine; }
      set { Set( ref machine, value, "Machine" ); }
    }

    [DataMember]
    [ProtoMember( 2 )]
    public StateDefinitionLine StateDefinitionLine
    {
      get { return definitionLine; }
      set { Set( ref definitionLine, value, "StateDefinitionLine" ); }
    }

    [DataMember]
    [ProtoMember( 3 )]
    public MachineInput MachineInput
    {
      get { return input; }
      set { Set( ref input, value, "MachineInput" ); }
    }

    [DataMember]
    [ProtoMember( 4 )]
    public MachineState DefaultState
    {
      get { return defaultState; }
      set { Set( ref defaultState, value, "DefaultState" ); }
    }

    /// <summary>
    /// State slots use tag N + 4, so State1 is tag 5 and State15 is tag 19.
    /// </summary>
    [DataMember]
    [ProtoMember( 5 )]
    public MachineState State1
    {
      get { return state1; }
      set { Set( ref state1, value, "State1" ); }
    }

    [DataMember]
    [ProtoMember( 6 )]
    public MachineState State2
    {
      get { return state2; }
      set { Set( ref state2, value, "State2" ); }
    }

    [DataMember]
    [ProtoMember( 7 )]
    public MachineState State3
    {
      get { return state3; }
      set { Set( ref state3, value, "State3" ); }
    }

    [DataMember]
    [ProtoMember( 8 )]
    public MachineState State4
    {
      get { return state4; }
      set { Set( ref state4, value, "State4" ); }
    }

    [DataMember]
    [ProtoMember( 9 )]
    public MachineState State5
    {
      get { return state5; }
      set { Set( ref state5, value, "State5" ); }
    }

    [DataMember]
    [ProtoMember( 10 )]
    public MachineState State6
    {
      get { return state6; }
      set { Set( ref state6, value, "State6" ); }
    }

    [DataMember]
    [ProtoMember( 11 )]
    public MachineState State7
    {
      get { return state7; }
      set { Set( ref state7, value, "State7" ); }
    }

    [DataMember]
    [ProtoMember( 12 )]
    public MachineState State8
    {
      get { return state8; }
      set { Set( ref state8, value, "State8" ); }
    }

    [DataMember]
    [ProtoMember( 13 )]
    public MachineState State9
    {
      get { return state9; }
      set { Set( ref state9, value, "State9" ); }
    }

    [DataMember]
    [ProtoMember( 14 )]
    public MachineState State10
    {
      get { return state10; }
      set { Set( ref state10, value, "State10" ); }
    }

    [DataMember]
    [ProtoMember( 15 )]
    public MachineState State11
    {
      get { return state11; }
      set { Set( ref state11, value, "State11" ); }
    }

    [DataMember]
    [ProtoMember( 16 )]
    public MachineState State12
    {
      get { return state12; }
      set { Set( ref state12, value, "State12" ); }
    }

    [DataMember]
    [ProtoMember( 17 )]
    public MachineState State13
    {
      get { return state13; }
      set { Set( ref state13, value, "State13" ); }
    }

    [DataMember]
    [ProtoMember( 18 )]
    public MachineState State14
    {
      get { return state14; }
      set { Set( ref state14, value, "State14" ); }
    }

    [DataMember]
    [ProtoMember( 19 )]
    public MachineState State15
    {
      get { return state15; }
      set { Set( ref state15, value, "State15" ); }
    }

    /// <summary>
    /// Definition slots use tag N + 19, so StateDefinition1 is tag 20 and StateDefinition15 is tag
    /// 34.
    /// </summary>
    [DataMember]
    [ProtoMember( 20 )]
    public StateDefinition StateDefinition1
    {
      get { return definition1; }
      set { Set( ref definition1, value, "StateDefinition1" ); }
    }

    [DataMember]
    [ProtoMember( 21 )]
    public StateDefinition StateDefinition2
    {
      get { return definition2; }
      set { Set( ref definition2, value, "StateDefinition2" ); }
    }

    [DataMember]
    [ProtoMember( 22 )]
    public StateDefinition StateDefinition3
    {
      get { return definition3; }
      set { Set( ref definition3, value, "StateDefinition3" ); }
    }

    [DataMember]
    [ProtoMember( 23 )]
    public StateDefinition StateDefinition4
    {
      get { return definition4; }
      set { Set( ref definition4, value, "StateDefinition4" ); }
    }

    [DataMember]
    [ProtoMember( 24 )]
    public StateDefinition StateDefinition5
    {
      get { return definition5; }
      set { Set( ref definition5, value, "StateDefinition5" ); }
    }

    [DataMember]
    [ProtoMember( 25 )]
    public StateDefinition StateDefinition6
    {
      get { return definition6; }
      set { Set( ref definition6, value, "StateDefinition6" ); }
    }

    [DataMember]
    [ProtoMember( 26 )]
    public StateDefinition StateDefinition7
    {
      get { return definition7; }
      set { Set( ref definition7, value, "StateDefinition7" ); }
    }

    [DataMember]
    [ProtoMember( 27 )]
    public StateDefinition StateDefinition8
    {
      get { return definition8; }
      set { Set( ref definition8, value, "StateDefinition8" ); }
    }

    [DataMember]
    [ProtoMember( 28 )]
    public StateDefinition StateDefinition9
    {
      get { return definition9; }
      set { Set( ref definition9, value, "StateDefinition9" ); }
    }

    [DataMember]
    [ProtoMember( 29 )]
    public StateDefinition StateDefinition10
    {
      get { return definition10; }
      set { Set( ref definition10, value, "StateDefinition10" ); }
    }

    [DataMember]
    [ProtoMember( 30 )]
    public StateDefinition StateDefinition11
    {
      get { return definition11; }
      set { Set( ref definition11, value, "StateDefinition11" ); }
    }

    [DataMember]
    [ProtoMember( 31 )]
    public StateDefinition StateDefinition12
    {
      get { return definition12; }
      set { Set( ref definition12, value, "StateDefinition12" ); }
    }

    [DataMember]
    [ProtoMember( 32 )]
    public StateDefinition StateDefinition13
    {
      get { return definition13; }
      set { Set( ref definition13, value, "StateDefinition13" ); }
    }

    [DataMember]
    [ProtoMember( 33 )]
    public StateDefinition StateDefinition14
    {
      get { return definition14; }
      set { Set( ref definition14, value, "StateDefinition14" ); }
    }

    [DataMember]
    [ProtoMember( 34 )]
    public StateDefinition StateDefinition15
    {
      get { return definition15; }
      set { Set( ref definition15, value, "StateDefinition15" ); }
    }

    public override string ToSearchString( string criteria )
    {
      string propVal = string.Empty;
      // If Machine or MachineInput is null, reading its member throws. The catch logs the
      // exception and keeps the text appended so far, so a row with a machine but no input keeps
      // only the asset and one space.
      try
      {
        propVal += Machine.MachineAsset + " ";
        propVal += MachineInput.InputName + " ";

        propVal += this.StateDefinition1.IsNotNull() ? this.StateDefinition1.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition2.IsNotNull() ? this.StateDefinition2.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition3.IsNotNull() ? this.StateDefinition3.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition4.IsNotNull() ? this.StateDefinition4.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition5.IsNotNull() ? this.StateDefinition5.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition6.IsNotNull() ? this.StateDefinition6.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition7.IsNotNull() ? this.StateDefinition7.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition8.IsNotNull() ? this.StateDefinition8.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition9.IsNotNull() ? this.StateDefinition9.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition10.IsNotNull() ? this.StateDefinition10.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition11.IsNotNull() ? this.StateDefinition11.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition12.IsNotNull() ? this.StateDefinition12.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition13.IsNotNull() ? this.StateDefinition13.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition14.IsNotNull() ? this.StateDefinition14.DefinitionType.Name() + " " : " ";
        propVal += this.StateDefinition15.IsNotNull() ? this.StateDefinition15.DefinitionType.Name() + " " : " ";

      }
      catch ( Exception ex )
      {
        ex.Log( ex.Message );
      }

      return base.ToSearchString( "" ) + " " + propVal;
    }

    /// <summary>
    /// Excluded from the data contract, protobuf and the SubSonic schema, so it exists only in
    /// memory; neither loader below sets it.
    /// </summary>
    [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
    public string ViewName { get; set; }

    /// <summary>
    /// Registers the view with CustomRecordQuery using StateDefinitionLine as the record type,
    /// which is the type ConvertFrom casts its incoming record to. All is the bulk loader and
    /// ConvertFrom the single-row loader. The lambda lists a row's related records: machine, line,
    /// input and default state, then each definition followed by its state for slots 1 to 15.
    /// </summary>
    protected override IQueryableRecord GetQuery()
    {
      return new CustomRecordQuery<StateDefinitionRecordView>(
        this,
        typeof( StateDefinitionLine ),
        All,
        view => new List<Record>
        {
          view.Machine,
          view.StateDefinitionLine,
          view.MachineInput,
          view.DefaultState,
          view.StateDefinition1,
          view.State1,
          view.StateDefinition2,
          view.State2,
          view.StateDefinition3,
          view.State3,
          view.StateDefinition4,
          view.State4,
          view.StateDefinition5,
          view.State5,
          view.StateDefinition6,
          view.State6,
          view.StateDefinition7,
          view.State7,
          view.StateDefinition8,
          view.State8,
          view.StateDefinition9,
          view.State9,
          view.StateDefinition10,
          view.State10,
          view.StateDefinition11,
          view.State11,
          view.StateDefinition12,
          view.State12,
          view.StateDefinition13,
          view.State13,
          view.StateDefinition14,
          view.State14,
          view.StateDefinition15,
          view.State15,
        },
        ConvertFrom );
    }

    /// <summary>
    /// Reads all lines, definitions and states once into lists, then builds one row per line in
    /// list order. The result count therefore equals the line count, and no row is dropped when its
    /// machine or input is not found.
    /// </summary>
    private IEnumerable<StateDefinitionRecordView> All( IRepository repo )
    {
      var definitionLineList = repo.All<StateDefinitionLine>().ToList();
      var stateDefinitionList = repo.All<StateDefinition>().ToList();
      var stateList = repo.All<MachineState>().ToList();

      var viewresult = definitionLineList.ConvertAll( definitionLine =>
      {
        var viewrec = new StateDefinitionRecordView();
        viewrec.Id = definitionLine.Id;
        viewrec.StateDefinitionLine = definitionLine;

        // Machine and input are looked up per line with a fresh repo.All query and must be master
        // records. No match leaves the property null, which later makes AssignStatesAndDefinitions
        // skip that row.
        viewrec.Machine = repo.All<Machine>().FirstOrDefault( mach => definitionLine.MachineId == mach.Id && mach.IsMaster );

        viewrec.MachineInput = repo.All<MachineInput>().FirstOrDefault( mi => mi.Id == definitionLine.MachineInputId && mi.IsMaster );

        return viewrec;
      } );

      // Slots are filled only after every row has its Machine and StateDefinitionLine set, because
      // the assignment filters on both ids.
      AssignStatesAndDefinitions( stateDefinitionList, stateList, viewresult );

      return viewresult;
    }

    /// <summary>
    /// For each row, walks the definitions belonging to both its machine and its line, resolves
    /// each definition's StateId to one of that machine's master states, and stores the pair in the
    /// slot named by the state's Number. For example, a definition with StateId 42, where master
    /// state 42 has Number 3, fills State3 and StateDefinition3. If two definitions point to states
    /// with the same Number, the later one in list order is left in the slot.
    /// </summary>
    private static void AssignStatesAndDefinitions( List<StateDefinition> stateDefinitionList, List<MachineState> allStatesList, List<StateDefinitionRecordView> stateDefinitionRecordViews )
    {
      foreach ( var stateDefinitionRecordView in stateDefinitionRecordViews )
      {
        // Definitions must match both this row's machine and its definition line. A row whose
        // master machine was not found gets no states or definitions.
        if ( stateDefinitionRecordView.Machine == null )
          continue;
        // StateDefinitionLine must be non-null here, since its Id is read for every definition
        // checked.
        foreach ( var definitionItem in stateDefinitionList.Where( definitionItem => definitionItem.MachineId == stateDefinitionRecordView.Machine.Id && definitionItem.StateDefinitionLineId == stateDefinitionRecordView.StateDefinitionLine.Id ) )
        {
          // Recomputed for each definition; the filter reads the backing field machine, which
          // holds the same object as the Machine property.
          var machineMasterStates = allStatesList.Where( state => state.MachineId == stateDefinitionRecordView.machine.Id && state.IsMaster );

          // SingleOrDefault gives null when the definition's StateId names no master state of this
          // machine, and throws InvalidOperationException when more than one such state has that
          // Id.
          var singleRec = machineMasterStates.Where( state => state.Id == definitionItem.StateId )
                        .SingleOrDefault();

          // The default state is the first master state numbered 0 and is the same for every
          // definition of the row, so rewriting it on each pass leaves the same value. A row with
          // no matching definitions never reaches this line.
          var defaultState = machineMasterStates.Where( state => state.Number == 0 && state.IsMaster )
                        .FirstOrDefault();
          if ( defaultState.IsNotNull() )
            stateDefinitionRecordView.DefaultState = defaultState;

          // A definition whose state is not found, or whose state's Number lies outside 1 to 15,
          // is skipped and fills no slot.
          if ( singleRec.IsNotNull() )
          {
            if ( singleRec.Number == 1 )
            {
              stateDefinitionRecordView.State1 = singleRec;
              stateDefinitionRecordView.StateDefinition1 = definitionItem;
            }
            else if ( singleRec.Number == 2 )
            {
              stateDefinitionRecordView.State2 = singleRec;
              stateDefinitionRecordView.StateDefinition2 = definitionItem;
            }
            else if ( singleRec.Number == 3 )
            {
              stateDefinitionRecordView.State3 = singleRec;
              stateDefinitionRecordView.StateDefinition3 = definitionItem;
            }
            else if ( singleRec.Number == 4 )
            {
              stateDefinitionRecordView.State4 = singleRec;
              stateDefinitionRecordView.StateDefinition4 = definitionItem;
            }
            else if ( singleRec.Number == 5 )
            {
              stateDefinitionRecordView.State5 = singleRec;
              stateDefinitionRecordView.StateDefinition5 = definitionItem;
            }
            else if ( singleRec.Number == 6 )
            {
              stateDefinitionRecordView.State6 = singleRec;
              stateDefinitionRecordView.StateDefinition6 = definitionItem;
            }
            else if ( singleRec.Number == 7 )
            {
              stateDefinitionRecordView.State7 = singleRec;
              stateDefinitionRecordView.StateDefinition7 = definitionItem;
            }
            else if ( singleRec.Number == 8 )
            {
              stateDefinitionRecordView.State8 = singleRec;
              stateDefinitionRecordView.StateDefinition8 = definitionItem;
            }
            else if ( singleRec.Number == 9 )
            {
              stateDefinitionRecordView.State9 = singleRec;
              stateDefinitionRecordView.StateDefinition9 = definitionItem;
            }
            else if ( singleRec.Number == 10 )
            {
              stateDefinitionRecordView.State10 = singleRec;
              stateDefinitionRecordView.StateDefinition10 = definitionItem;
            }
            else if ( singleRec.Number == 11 )
            {
              stateDefinitionRecordView.State11 = singleRec;
              stateDefinitionRecordView.StateDefinition11 = definitionItem;
            }
            else if ( singleRec.Number == 12 )
            {
              stateDefinitionRecordView.State12 = singleRec;
              stateDefinitionRecordView.StateDefinition12 = definitionItem;
            }
            else if ( singleRec.Number == 13 )
            {
              stateDefinitionRecordView.State13 = singleRec;
              stateDefinitionRecordView.StateDefinition13 = definitionItem;
            }
            else if ( singleRec.Number == 14 )
            {
              stateDefinitionRecordView.State14 = singleRec;
              stateDefinitionRecordView.StateDefinition14 = definitionItem;
            }
            else if ( singleRec.Number == 15 )
            {
              stateDefinitionRecordView.State15 = singleRec;
              stateDefinitionRecordView.StateDefinition15 = definitionItem;
            }
          }
        }
      }
    }

    /// <summary>
    /// Builds a single row for one record, which must be a StateDefinitionLine. Any other record
    /// makes the as-cast yield null, and reading its Id then throws. Each call reloads the full
    /// state and definition tables.
    /// </summary>
    private static StateDefinitionRecordView ConvertFrom( IRepository repo, Record rec )
    {
      var stateDefinitionLine = rec as StateDefinitionLine;
      var stateList = repo.All<MachineState>().ToList();
      var stateDefinitionList = repo.All<StateDefinition>().ToList();

      // Uses the same master-only lookups as All, so a missing master machine leaves Machine null
      // and the row without states.
      var stateDefinitionRecord = new StateDefinitionRecordView()
      {
        Id = stateDefinitionLine.Id,
        StateDefinitionLine = stateDefinitionLine,
        MachineInput = repo.All<MachineInput>().FirstOrDefault( machInput => stateDefinitionLine.MachineInputId == machInput.Id && machInput.IsMaster ),
        Machine = repo.All<Machine>().FirstOrDefault( machine => stateDefinitionLine.MachineId == machine.Id && machine.IsMaster ),
      };

      // Wraps the row in a one-item list so the bulk assignment can be reused unchanged.
      AssignStatesAndDefinitions( stateDefinitionList, stateList, new List<StateDefinitionRecordView> { stateDefinitionRecord } );

      return stateDefinitionRecord;
    }

    /// <summary>
    /// Returns this row followed by its related records in a fixed order: machine, input and line,
    /// then StateDefinition1, DefaultState and State1, then each later definition before its state,
    /// 35 entries in all. Unset slots are appended as null values.
    /// </summary>
    public override IList<Record> GetItems()
    {
      return new List<Record> { this }
      .Append( Machine )
      .Append( MachineInput )
      .Append( StateDefinitionLine )

      .Append( StateDefinition1 )
      .Append( DefaultState )
      .Append( State1 )

      .Append( StateDefinition2 )
      .Append( State2 )
      .Append( StateDefinition3 )
      .Append( State3 )
      .Append( StateDefinition4 )
      .Append( State4 )
      .Append( StateDefinition5 )
      .Append( State5 )
      .Append( StateDefinition6 )
      .Append( State6 )
      .Append( StateDefinition7 )
      .Append( State7 )
      .Append( StateDefinition8 )
      .Append( State8 )
      .Append( StateDefinition9 )
      .Append( State9 )
      .Append( StateDefinition10 )
      .Append( State10 )
      .Append( StateDefinition11 )
      .Append( State11 )
      .Append( StateDefinition12 )
      .Append( State12 )
      .Append( StateDefinition13 )
      .Append( State13 )
      .Append( StateDefinition14 )
      .Append( State14 )
      .Append( StateDefinition15 )
      .Append( State15 );
    }
  }
}
