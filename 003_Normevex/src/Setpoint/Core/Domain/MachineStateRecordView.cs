using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
namespace Setpoint.Core.Domain
{
	/// <summary>
	/// Machine state driver joins a MachineState with a Machine for display in the UI
	/// </summary>
	[Composite]
	[ProtoContract]
	public class MachineStateRecordView : Record, IsDeletable, IViewSelectable
	{
		#region Properties
		private MachineState state;
		/// <summary>
		/// Is the driver MachineState field
		/// </summary>
		[DataMember]
		[ProtoMember(1)]
		public MachineState State
		{
			get { return state; }
			set { Set(ref state, value, "State"); }
		}

		private Machine machine;
		/// <summary>
		/// Is the driver Machine field
		/// </summary>
		[DataMember]
		[ProtoMember(2)]
		public Machine Machine
		{
			get { return machine; }
			set { Set(ref machine, value, "Machine"); }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Builds search text from the machine asset, state name and state number. If any part is
		/// null, the exception is logged and the text built so far is kept.
		/// </summary>
		public override string ToSearchString(string criteria)
		{
			var sb = string.Empty;
			try
			{
				sb += Machine.MachineAsset + " ";
				sb += State.StateName + " ";
				sb += State.Number.ToString() + " ";
			}
			catch (System.Exception ex)
			{
				ex.Log(ex.Message);
			}

			// Base text comes first, then the joined fields, as in the input view.
			return base.ToSearchString("")  + " " + sb;
		}

		protected override IQueryableRecord GetQuery()
		{
			return new CustomRecordQuery<MachineStateRecordView>(this, typeof (MachineState), All, 
				view => new List<Record> {view.State, view.Machine}, ConvertFrom);
		}

		
		private IEnumerable<MachineStateRecordView> All(IRepository repo)
		{
			return repo.All<MachineState>().ToList().ConvertAll(
				state =>
				new MachineStateRecordView
					{
						Id = state.Id,
						State = state,
						Machine = repo.All<Machine>().ToList().FirstOrDefault(mach => (state.MachineId == mach.Id && mach.IsMaster))
					});
		}

		private static MachineStateRecordView ConvertFrom(IRepository repo, Record rec)
		{
			// Expects a MachineState record. Any other record type makes the cast null, and
			// reading its Id then throws.
			var machineState = rec as MachineState;
			return new MachineStateRecordView
			       	{
			       		Id = machineState.Id,
						State = machineState,
			       		Machine = repo.All<Machine>().ToList().FirstOrDefault(machine => machineState.MachineId == machine.Id)
			       	};
		}

		/// <summary>
		/// Returns a list of the driving record and any records that need to be managed with the driving record.
		/// For MachineStateRecordView these are drivingRecord, Machine and State.
		/// </summary>
		/// <returns>A list of the driving record and any records that need to be managed with the driving record.</returns>
		public override IList<Record> GetItems()
		{
			// Order is this view, then Machine, then State. Null members are still appended.
			return new List<Record> {this}.Append(Machine).Append(State);
		}

		#endregion

        #region Properties
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public string ViewName { get; set; }

		/// <summary>
		/// Defines whether the driving record can be deleted by the user.
		/// </summary>
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public bool IsDeletable => UserCanDisable;

		/// <summary>
		/// Defines whether the driving record can be disabled by the user.
		/// </summary>
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public bool UserCanDisable => State.Number != 0;

		#endregion



	}
}
