/*
 * Presents one master machine together with its numbered states and its inputs as a single flat
 * composite record that can be serialized and queried. GetQuery hands a CustomRecordQuery three
 * things: the All loader, a selector that lists the contained records, and ConvertFrom for turning
 * single records into views. Both loaders read every state and every input from the repository and
 * then distribute them through AssignStates and AssignMachineInputs. States go to fixed slots
 * chosen by their Number. Inputs fill the MachineInput slots one after another, in reflection
 * order, tracked by a list of used slot names that is cleared for each machine view. GetItems
 * returns the view followed by every contained record.
 */
namespace Setpoint.Core.Domain
{
	using System.Data;
	using System.Reflection;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Serialization;
	using System.Runtime.Serialization;
	
	using Normevex.Core;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using Normevex.Core.Model.Meta;
	using Normevex.Core.Extensions;
	
	using Normevex;
	
	using SubSonic;
	using SubSonic.Repository;
	using SubSonic.SqlGeneration.Schema;

	using Microsoft.CSharp;

	using ProtoBuf;
	using Normevex.Core.Extensions;
	using SubSonic.DataProviders;
	using SubSonic.SqlGeneration;

	/// <summary>
	/// Each instance holds one Machine, a DefaultState slot, fifteen numbered state slots and
	/// fifty-six input slots. The Id of a view built by All or ConvertFrom is copied from its
	/// machine.
	/// </summary>
	[Composite]
	[ProtoContract]
	public class MachineRecordView : Record, IViewSelectable
	{
		/// <summary>
		/// Reflection list of every public property whose type is MachineInput, evaluated again for
		/// each new instance, including the views that All and ConvertFrom create.
		/// GetNextMachineInput walks it in the order GetProperties returned, so that order decides
		/// which input lands in which slot.
		/// </summary>
		private List<PropertyInfo> properties = typeof (MachineRecordView).GetProperties()
			.Where(prop => prop.PropertyType == typeof (MachineInput)).ToList();
		/// <summary>
		/// Names of the MachineInput properties already filled for the view currently being
		/// assigned. It lives on the instance running the query, not on the views it fills, so
		/// AssignMachineInputs has to clear it before each view.
		/// </summary>
		private List<string> useMachineInputProperties = new List<string>();

		/// <summary>
		/// Root record of the view; its Id is the key that AssignStates and AssignMachineInputs use
		/// to match states and inputs.
		/// </summary>
		Machine machine_;
		/// <summary>
		/// ProtoMember tags run 1 for Machine, 2 to 16 for State1 to State15, 17 for DefaultState,
		/// and 18 to 73 for MachineInput1 to MachineInput56. Serialized protobuf data depends on
		/// these numbers, so existing tags should keep their values and new members need unused
		/// numbers.
		/// </summary>
		[DataMember, ProtoMember(1)]
		public Machine Machine
		{
			get { return machine_; }
			set { Set(ref machine_, value, "Machine"); }
		}

		/// <summary>
		/// State1 to State15 are filled by AssignStates from master states whose Number equals the
		/// property's suffix; a slot stays null when no such state exists.
		/// </summary>
		MachineState state1;
		[DataMember, ProtoMember(2)]
		public MachineState State1
		{
			get { return state1; }
			set { Set(ref state1, value, "State1"); }
		}

		MachineState state2;
		[DataMember, ProtoMember(3)]
		public MachineState State2
		{
			get { return state2; }
			set { Set(ref state2, value, "State2"); }
		}

		MachineState state3;
		[DataMember, ProtoMember(4)]
		public MachineState State3
		{
			get { return state3; }
			set { Set(ref state3, value, "State3"); }
		}

		MachineState state4;
		[DataMember, ProtoMember(5)]
		public MachineState State4
		{
			get { return state4; }
			set { Set(ref state4, value, "State4"); }
		}

		MachineState state5;
		[DataMember, ProtoMember(6)]
		public MachineState State5
		{
			get { return state5; }
			set { Set(ref state5, value, "State5"); }
		}

		MachineState state6;
		[DataMember, ProtoMember(7)]
		public MachineState State6
		{
			get { return state6; }
			set { Set(ref state6, value, "State6"); }
		}

		MachineState state7;
		[DataMember, ProtoMember(8)]
		public MachineState State7
		{
			get { return state7; }
			set { Set(ref state7, value, "State7"); }
		}

		MachineState state8;
		[DataMember, ProtoMember(9)]
		public MachineState State8
		{
			get { return state8; }
			set { Set(ref state8, value, "State8"); }
		}

		MachineState state9;
		[DataMember, ProtoMember(10)]
		public MachineState State9
		{
			get { return state9; }
			set { Set(ref state9, value, "State9"); }
		}

		MachineState state10;
		[DataMember, ProtoMember(11)]
		public MachineState State10
		{
			get { return state10; }
			set { Set(ref state10, value, "State10"); }
		}

		MachineState state11;
		[DataMember, ProtoMember(12)]
		public MachineState State11
		{
			get { return state11; }
			set { Set(ref state11, value, "State11"); }
		}

		MachineState state12;
		[DataMember, ProtoMember(13)]
		public MachineState State12
		{
			get { return state12; }
			set { Set(ref state12, value, "State12"); }
		}

		MachineState state13;
		[DataMember, ProtoMember(14)]
		public MachineState State13
		{
			get { return state13; }
			set { Set(ref state13, value, "State13"); }
		}

		MachineState state14;
		[DataMember, ProtoMember(15)]
		public MachineState State14
		{
			get { return state14; }
			set { Set(ref state14, value, "State14"); }
		}

		MachineState state15;
		[DataMember, ProtoMember(16)]
		public MachineState State15
		{
			get { return state15; }
			set { Set(ref state15, value, "State15"); }
		}

		/// <summary>
		/// Holds the master state with Number 0 for this machine.
		/// </summary>
		MachineState defaultState;
		[DataMember, ProtoMember(17)]
		public MachineState DefaultState
		{
			get { return defaultState; }
			set { Set(ref defaultState, value, "DefaultState"); }
		}

		/// <summary>
		/// MachineInput1 to MachineInput56 carry no fixed meaning per slot. AssignMachineInputs
		/// puts a machine's inputs into the first free slots in reflection order, so a given input
		/// is not tied to a given number.
		/// </summary>
		MachineInput machineInput1;
		[DataMember, ProtoMember(18)]
		public MachineInput MachineInput1
		{
			get { return machineInput1; }
			set { Set(ref machineInput1, value, "MachineInput1"); }
		}

		MachineInput machineInput2;
		[DataMember, ProtoMember(19)]
		public MachineInput MachineInput2
		{
			get { return machineInput2; }
			set { Set(ref machineInput2, value, "MachineInput2"); }
		}

		MachineInput machineInput3;
		[DataMember, ProtoMember(20)]
		public MachineInput MachineInput3
		{
			get { return machineInput3; }
			set { Set(ref machineInput3, value, "MachineInput3"); }
		}

		MachineInput machineInput4;
		[DataMember, ProtoMember(21)]
		public MachineInput MachineInput4
		{
			get { return machineInput4; }
			set { Set(ref machineInput4, value, "MachineInput4"); }
		}

		MachineInput machineInput5;
		[DataMember, ProtoMember(22)]
		public MachineInput MachineInput5
		{
			get { return machineInput5; }
			set { Set(ref machineInput5, value, "MachineInput5"); }
		}

		MachineInput machineInput6;
		[DataMember, ProtoMember(23)]
		public MachineInput MachineInput6
		{
			get { return machineInput6; }
			set { Set(ref machineInput6, value, "MachineInput6"); }
		}

		MachineInput machineInput7;
		[DataMember, ProtoMember(24)]
		public MachineInput MachineInput7
		{
			get { return machineInput7; }
			set { Set(ref machineInput7, value, "MachineInput7"); }
		}

		MachineInput machineInput8;
		[DataMember, ProtoMember(25)]
		public MachineInput MachineInput8
		{
			get { return machineInput8; }
			set { Set(ref machineInput8, value, "MachineInput8"); }
		}

		MachineInput machineInput9;
		[DataMember, ProtoMember(26)]
		public MachineInput MachineInput9
		{
			get { return machineInput9; }
			set { Set(ref machineInput9, value, "MachineInput9"); }
		}

		MachineInput machineInput10;
		[DataMember, ProtoMember(27)]
		public MachineInput MachineInput10
		{
			get { return machineInput10; }
			set { Set(ref machineInput10, value, "MachineInput10"); }
		}

		MachineInput machineInput11;
		[DataMember, ProtoMember(28)]
		public MachineInput MachineInput11
		{
			get { return machineInput11; }
			set { Set(ref machineInput11, value, "MachineInput11"); }
		}

		MachineInput machineInput12;
		[DataMember, ProtoMember(29)]
		public MachineInput MachineInput12
		{
			get { return machineInput12; }
			set { Set(ref machineInput12, value, "MachineInput12"); }
		}

		MachineInput machineInput13;
		[DataMember, ProtoMember(30)]
		public MachineInput MachineInput13
		{
			get { return machineInput13; }
			set { Set(ref machineInput13, value, "MachineInput13"); }
		}

		MachineInput machineInput14;
		[DataMember, ProtoMember(31)]
		public MachineInput MachineInput14
		{
			get { return machineInput14; }
			set { Set(ref machineInput14, value, "MachineInput14"); }
		}

		MachineInput machineInput15;
		[DataMember, ProtoMember(32)]
		public MachineInput MachineInput15
		{
			get { return machineInput15; }
			set { Set(ref machineInput15, value, "MachineInput15"); }
		}

		MachineInput machineInput16;
		[DataMember, ProtoMember(33)]
		public MachineInput MachineInput16
		{
			get { return machineInput16; }
			set { Set(ref machineInput16, value, "MachineInput16"); }
		}

		MachineInput machineInput17;
		[DataMember, ProtoMember(34)]
		public MachineInput MachineInput17
		{
			get { return machineInput17; }
			set { Set(ref machineInput17, value, "MachineInput17"); }
		}

		MachineInput machineInput18;
		[DataMember, ProtoMember(35)]
		public MachineInput MachineInput18
		{
			get { return machineInput18; }
			set { Set(ref machineInput18, value, "MachineInput18"); }
		}

		MachineInput machineInput19;
		[DataMember, ProtoMember(36)]
		public MachineInput MachineInput19
		{
			get { return machineInput19; }
			set { Set(ref machineInput19, value, "MachineInput19"); }
		}

		MachineInput machineInput20;
		[DataMember, ProtoMember(37)]
		public MachineInput MachineInput20
		{
			get { return machineInput20; }
			set { Set(ref machineInput20, value, "MachineInput20"); }
		}

		MachineInput machineInput21;
		[DataMember, ProtoMember(38)]
		public MachineInput MachineInput21
		{
			get { return machineInput21; }
			set { Set(ref machineInput21, value, "MachineInput21"); }
		}

		MachineInput machineInput22;
		[DataMember, ProtoMember(39)]
		public MachineInput MachineInput22
		{
			get { return machineInput22; }
			set { Set(ref machineInput22, value, "MachineInput22"); }
		}

		MachineInput machineInput23;
		[DataMember, ProtoMember(40)]
		public MachineInput MachineInput23
		{
			get { return machineInput23; }
			set { Set(ref machineInput23, value, "MachineInput23"); }
		}

		MachineInput machineInput24;
		[DataMember, ProtoMember(41)]
		public MachineInput MachineInput24
		{
			get { return machineInput24; }
			set { Set(ref machineInput24, value, "MachineInput24"); }
		}

		MachineInput machineInput25;
		[DataMember, ProtoMember(42)]
		public MachineInput MachineInput25
		{
			get { return machineInput25; }
			set { Set(ref machineInput25, value, "MachineInput25"); }
		}

		MachineInput machineInput26;
		[DataMember, ProtoMember(43)]
		public MachineInput MachineInput26
		{
			get { return machineInput26; }
			set { Set(ref machineInput26, value, "MachineInput26"); }
		}

		MachineInput machineInput27;
		[DataMember, ProtoMember(44)]
		public MachineInput MachineInput27
		{
			get { return machineInput27; }
			set { Set(ref machineInput27, value, "MachineInput27"); }
		}

		MachineInput machineInput28;
		[DataMember, ProtoMember(45)]
		public MachineInput MachineInput28
		{
			get { return machineInput28; }
			set { Set(ref machineInput28, value, "MachineInput28"); }
		}

		MachineInput machineInput29;
		[DataMember, ProtoMember(46)]
		public MachineInput MachineInput29
		{
			get { return machineInput29; }
			set { Set(ref machineInput29, value, "MachineInput29"); }
		}

		MachineInput machineInput30;
		[DataMember, ProtoMember(47)]
		public MachineInput MachineInput30
		{
			get { return machineInput30; }
			set { Set(ref machineInput30, value, "MachineInput30"); }
		}

		MachineInput machineInput31;
		[DataMember, ProtoMember(48)]
		public MachineInput MachineInput31
		{
			get { return machineInput31; }
			set { Set(ref machineInput31, value, "MachineInput31"); }
		}

		MachineInput machineInput32;
		[DataMember, ProtoMember(49)]
		public MachineInput MachineInput32
		{
			get { return machineInput32; }
			set { Set(ref machineInput32, value, "MachineInput32"); }
		}

		MachineInput machineInput33;
		[DataMember, ProtoMember(50)]
		public MachineInput MachineInput33
		{
			get { return machineInput33; }
			set { Set(ref machineInput33, value, "MachineInput33"); }
		}

		MachineInput machineInput34;
		[DataMember, ProtoMember(51)]
		public MachineInput MachineInput34
		{
			get { return machineInput34; }
			set { Set(ref machineInput34, value, "MachineInput34"); }
		}

		MachineInput machineInput35;
		[DataMember, ProtoMember(52)]
		public MachineInput MachineInput35
		{
			get { return machineInput35; }
			set { Set(ref machineInput35, value, "MachineInput35"); }
		}

		MachineInput machineInput36;
		[DataMember, ProtoMember(53)]
		public MachineInput MachineInput36
		{
			get { return machineInput36; }
			set { Set(ref machineInput36, value, "MachineInput36"); }
		}

		MachineInput machineInput37;
		[DataMember, ProtoMember(54)]
		public MachineInput MachineInput37
		{
			get { return machineInput37; }
			set { Set(ref machineInput37, value, "MachineInput37"); }
		}

		MachineInput machineInput38;
		[DataMember, ProtoMember(55)]
		public MachineInput MachineInput38
		{
			get { return machineInput38; }
			set { Set(ref machineInput38, value, "MachineInput38"); }
		}

		MachineInput machineInput39;
		[DataMember, ProtoMember(56)]
		public MachineInput MachineInput39
		{
			get { return machineInput39; }
			set { Set(ref machineInput39, value, "MachineInput39"); }
		}

		MachineInput machineInput40;
		[DataMember, ProtoMember(57)]
		public MachineInput MachineInput40
		{
			get { return machineInput40; }
			set { Set(ref machineInput40, value, "MachineInput40"); }
		}

		MachineInput machineInput41;
		[DataMember, ProtoMember(58)]
		public MachineInput MachineInput41
		{
			get { return machineInput41; }
			set { Set(ref machineInput41, value, "MachineInput41"); }
		}

		MachineInput machineInput42;
		[DataMember, ProtoMember(59)]
		public MachineInput MachineInput42
		{
			get { return machineInput42; }
			set { Set(ref machineInput42, value, "MachineInput42"); }
		}

		MachineInput machineInput43;
		[DataMember, ProtoMember(60)]
		public MachineInput MachineInput43
		{
			get { return machineInput43; }
			set { Set(ref machineInput43, value, "MachineInput43"); }
		}

		MachineInput machineInput44;
		[DataMember, ProtoMember(61)]
		public MachineInput MachineInput44
		{
			get { return machineInput44; }
			set { Set(ref machineInput44, value, "MachineInput44"); }
		}

		MachineInput machineInput45;
		[DataMember, ProtoMember(62)]
		public MachineInput MachineInput45
		{
			get { return machineInput45; }
			set { Set(ref machineInput45, value, "MachineInput45"); }
		}

		MachineInput machineInput46;
		[DataMember, ProtoMember(63)]
		public MachineInput MachineInput46
		{
			get { return machineInput46; }
			set { Set(ref machineInput46, value, "MachineInput46"); }
		}

		MachineInput machineInput47;
		[DataMember, ProtoMember(64)]
		public MachineInput MachineInput47
		{
			get { return machineInput47; }
			set { Set(ref machineInput47, value, "MachineInput47"); }
		}

		MachineInput machineInput48;
		[DataMember, ProtoMember(65)]
		public MachineInput MachineInput48
		{
			get { return machineInput48; }
			set { Set(ref machineInput48, value, "MachineInput48"); }
		}

		MachineInput machineInput49;
		[DataMember, ProtoMember(66)]
		public MachineInput MachineInput49
		{
			get { return machineInput49; }
			set { Set(ref machineInput49, value, "MachineInput49"); }
		}

		MachineInput machineInput50;
		[DataMember, ProtoMember(67)]
		public MachineInput MachineInput50
		{
			get { return machineInput50; }
			set { Set(ref machineInput50, value, "MachineInput50"); }
		}

		MachineInput machineInput51;
		[DataMember, ProtoMember(68)]
		public MachineInput MachineInput51
		{
			get { return machineInput51; }
			set { Set(ref machineInput51, value, "MachineInput51"); }
		}

		MachineInput machineInput52;
		[DataMember, ProtoMember(69)]
		public MachineInput MachineInput52
		{
			get { return machineInput52; }
			set { Set(ref machineInput52, value, "MachineInput52"); }
		}

		MachineInput machineInput53;
		[DataMember, ProtoMember(70)]
		public MachineInput MachineInput53
		{
			get { return machineInput53; }
			set { Set(ref machineInput53, value, "MachineInput53"); }
		}

		MachineInput machineInput54;
		[DataMember, ProtoMember(71)]
		public MachineInput MachineInput54
		{
			get { return machineInput54; }
			set { Set(ref machineInput54, value, "MachineInput54"); }
		}

		MachineInput machineInput55;
		[DataMember, ProtoMember(72)]
		public MachineInput MachineInput55
		{
			get { return machineInput55; }
			set { Set(ref machineInput55, value, "MachineInput55"); }
		}

		MachineInput machineInput56;
		[DataMember, ProtoMember(73)]
		public MachineInput MachineInput56
		{
			get { return machineInput56; }
			set { Set(ref machineInput56, value, "MachineInput56"); }
		}


		/// <summary>
		/// Builds the query behind this view type. It passes Machine as the root record type, All
		/// to load every view, a selector naming the records each view contains, and ConvertFrom to
		/// turn one Machine into a view. The selector lists Machine, DefaultState, the states and
		/// then the inputs in numeric order, which differs from the order GetItems uses.
		/// </summary>
		protected override IQueryableRecord GetQuery()
		{
			return new CustomRecordQuery<MachineRecordView>(
				this,
				typeof(Machine),
				All,
				 view => new List<Record>
				{
					view.Machine,
					view.DefaultState, view.State1, view.State2, view.State3, view.State4, view.State5, view.State6, view.State7, view.State8, view.State9,
					view.State10, view.State11, view.State12, view.State13, view.State14, view.State15, view.MachineInput1, view.MachineInput2,
					view.MachineInput3, view.MachineInput4, view.MachineInput5, view.MachineInput6, view.MachineInput7, view.MachineInput8,
					view.MachineInput9, view.MachineInput10, view.MachineInput11, view.MachineInput12, view.MachineInput13, view.MachineInput14,
					view.MachineInput15, view.MachineInput16, view.MachineInput17, view.MachineInput18, view.MachineInput19, view.MachineInput20,
					view.MachineInput21, view.MachineInput22, view.MachineInput23, view.MachineInput24, view.MachineInput25, view.MachineInput26,
					view.MachineInput27, view.MachineInput28, view.MachineInput29, view.MachineInput30, view.MachineInput31, view.MachineInput32,
					view.MachineInput33, view.MachineInput34, view.MachineInput35, view.MachineInput36, view.MachineInput37, view.MachineInput38,
					view.MachineInput39, view.MachineInput40, view.MachineInput41, view.MachineInput42, view.MachineInput43, view.MachineInput44,
					view.MachineInput45, view.MachineInput46, view.MachineInput47, view.MachineInput48, view.MachineInput49, view.MachineInput50,
					view.MachineInput51, view.MachineInput52, view.MachineInput53, view.MachineInput54, view.MachineInput55, view.MachineInput56
				} ,
				ConvertFrom
			);
		}

		/// <summary>
		/// Loads every state and every input once, builds one view per master machine with Id
		/// copied from the machine, and fills the slots in memory. Example: with machines A
		/// (master) and B (not master), the result holds one view, for A; B's states and inputs are
		/// loaded but never assigned.
		/// </summary>
		IEnumerable<MachineRecordView> All(IRepository repo)
		{
			// Both lists are read in full with no filter, so each call walks the states and inputs
			// of all machines.
			var allStatesList = repo.All<MachineState>().ToList();
			var allMachineInputs = repo.All<MachineInput>().ToList();
			// ToList is needed because ConvertAll is a List method; the result is the List that
			// both assigners walk.
			var results = repo.All<Machine>().Where(mach => mach.IsMaster).ToList().ConvertAll(machine => new MachineRecordView { Id = machine.Id, Machine = machine });
			AssignStates(allStatesList, results);
			AssignMachineInputs(allMachineInputs, results);
			return results;
		}

		/// <summary>
		/// For each view, clears the used-slot list and then gives each input whose MachineId
		/// equals the view's machine Id the next free slot, in the order the inputs appear in the
		/// loaded list. Example: three inputs for machine 7 fill the first three properties in the
		/// reflection list, while a view for a machine with no inputs keeps every input slot null.
		/// </summary>
		void AssignMachineInputs(List<MachineInput> allMachineInputs, List<MachineRecordView> results)
		{
			foreach (var result in results)
			{
				// Without this reset, the slots used by the previous view would still count as
				// taken, and each later view would start further along the property list.
				ResetMachineInputUsages();
				foreach (var machineInput in allMachineInputs.Where(mi => mi.MachineId == result.Machine.Id))
				{
					// Once every MachineInput property is taken, GetNextMachineInput returns null
					// and SetValue is then called on null, so a machine with more inputs than
					// slots ends in a NullReferenceException here.
					GetNextMachineInput().SetValue(result, machineInput);
				}
			}
		}

		/// <summary>
		/// Linear scan that returns the first property whose name is not yet in the used list,
		/// recording that name before returning. It returns null once all names are recorded. Each
		/// call rescans the used list for every property, so filling n slots costs work quadratic
		/// in n.
		/// </summary>
		PropertyInfo GetNextMachineInput()
		{
			foreach (var prop in properties)
			{
				if (!useMachineInputProperties.Any(up => up == prop.Name))
				{
					useMachineInputProperties.Add(prop.Name);
					return prop;
				}
			}
			return null;
		}

		/// <summary>
		/// Called at the start of each view in AssignMachineInputs so that slot numbering restarts
		/// at the first property for every machine.
		/// </summary>
		void ResetMachineInputUsages()
		{
			useMachineInputProperties.Clear();
		}

		/// <summary>
		/// Builds the view for a single record, which has to be a Machine because its Id is read
		/// right after the as-cast. It loads every state and input from the repository for this one
		/// machine, then reuses the list-based assigners by wrapping the view in a one-element
		/// list. Unlike All, it does not check IsMaster on the machine.
		/// </summary>
		MachineRecordView ConvertFrom(IRepository repo, Record rec)
		{
			var machine = rec as Machine;
			var allStatesList = repo.All<MachineState>().ToList();
			var allMachineInputs = repo.All<MachineInput>().ToList();
			var result = new MachineRecordView {Id = machine.Id, Machine = machine};
			AssignStates(allStatesList, new List<MachineRecordView> {result});
			AssignMachineInputs(allMachineInputs, new List<MachineRecordView> { result });

			return result;
		}

		/// <summary>
		/// Matches master states to each view by MachineId and puts each one into the slot chosen
		/// by its Number: 0 goes to DefaultState, 1 to 15 go to State1 to State15, and any other
		/// number is skipped. When two master states of a machine share a Number, the one later in
		/// the list overwrites the earlier. Example: a master state with MachineId 4 and Number 12
		/// becomes State12 of machine 4's view, while one with Number 16 is not stored anywhere.
		/// </summary>
		void AssignStates(List<MachineState> allStatesList, List<MachineRecordView> machineViews)
		{
			foreach (var machineView in machineViews)
			{
				// Non-master states are filtered out here, so they never reach any slot, including
				// DefaultState.
				foreach (var state in allStatesList.Where(state => state.MachineId == machineView.Machine.Id && state.IsMaster))
				{
					if (state.IsNotNull())
					{
						// The first branch catches Number 0; the chain then tests each number from
						// 1 upward and falls through silently for negative numbers or numbers
						// above 15.
						if ( state.Number == 0 && state.IsMaster )
						{
							machineView.DefaultState = state;
						}
						else if ( state.Number == 1 )
						{
							machineView.State1 = state;
						}
						else if ( state.Number == 2 )
						{
							machineView.State2 = state;
						}
						else if ( state.Number == 3 )
						{
							machineView.State3 = state;
						}
						else if ( state.Number == 4 )
						{
							machineView.State4 = state;
						}
						else if ( state.Number == 5 )
						{
							machineView.State5 = state;
						}
						else if ( state.Number == 6 )
						{
							machineView.State6 = state;
						}
						else if ( state.Number == 7 )
						{
							machineView.State7 = state;
						}
						else if ( state.Number == 8 )
						{
							machineView.State8 = state;
						}
						else if ( state.Number == 9 )
						{
							machineView.State9 = state;
						}
						else if ( state.Number == 10 )
						{
							machineView.State10 = state;
						}
						else if ( state.Number == 11 )
						{
							machineView.State11 = state;
						}
						else if ( state.Number == 12 )
						{
							machineView.State12 = state;
						}
						else if ( state.Number == 13 )
						{
							machineView.State13 = state;
						}
						else if ( state.Number == 14 )
						{
							machineView.State14 = state;
						}
						else if ( state.Number == 15 )
						{
							machineView.State15 = state;
						}
					}
				}
			}
		}

		/// <summary>
		/// Excluded from data-contract, protobuf and SubSonic handling, so a ViewName set on a view
		/// is not carried by those serializers or mapped by SubSonic.
		/// </summary>
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public string ViewName { get; set; }

		/// <summary>
		/// Returns the view itself first, then Machine, DefaultState, MachineInput1 and
		/// MachineInput2, the fifteen states, and MachineInput3 to MachineInput56. Every slot is
		/// passed to Append whether or not it was filled, so how empty slots appear in the result
		/// depends on that Append extension. Anyone adding a slot must add it here as well as in
		/// the GetQuery selector.
		/// </summary>
		public override IList<Record> GetItems()
		{
			return new List<Record>{this}
				.Append(Machine)
				.Append(DefaultState).Append(MachineInput1).Append(MachineInput2)
				.Append(State1).Append(State2).Append(State3).Append(State4).Append(State5)
				.Append(State6).Append(State7).Append(State8).Append(State9).Append(State10)
				.Append(State11).Append(State12).Append(State13).Append(State14).Append(State15)
				.Append(MachineInput3).Append(MachineInput4).Append(MachineInput5).Append(MachineInput6).Append(MachineInput7)
				.Append(MachineInput8).Append(MachineInput9).Append(MachineInput10).Append(MachineInput11).Append(MachineInput12)
				.Append(MachineInput13).Append(MachineInput14).Append(MachineInput15).Append(MachineInput16).Append(MachineInput17)
				.Append(MachineInput18).Append(MachineInput19).Append(MachineInput20).Append(MachineInput21).Append(MachineInput22)
				.Append(MachineInput23).Append(MachineInput24).Append(MachineInput25).Append(MachineInput26).Append(MachineInput27)
				.Append(MachineInput28).Append(MachineInput29).Append(MachineInput30).Append(MachineInput31).Append(MachineInput32)
				.Append(MachineInput33).Append(MachineInput34).Append(MachineInput35).Append(MachineInput36).Append(MachineInput37)
				.Append(MachineInput38).Append(MachineInput39).Append(MachineInput40).Append(MachineInput41).Append(MachineInput42)
				.Append(MachineInput43).Append(MachineInput44).Append(MachineInput45).Append(MachineInput46).Append(MachineInput47)
				.Append(MachineInput48).Append(MachineInput49).Append(MachineInput50).Append(MachineInput51).Append(MachineInput52)
				.Append(MachineInput53).Append(MachineInput54).Append(MachineInput55).Append(MachineInput56);
		}
	}
}
