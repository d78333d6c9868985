using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using SubSonic.SqlGeneration.Schema;

namespace Setpoint.Core.Domain
{
	/// <summary>
	/// MachineInput driver joins a MachineInput with a Machine for display in the UI
	/// </summary>
	[Composite]
	[ProtoContract]
	public class MachineInputRecordView : Record, IViewSelectable
	{
		#region Properties
		private MachineInput input;
		/// <summary>
		/// Is the driver MachineInput field
		/// </summary>
		[DataMember]
		[ProtoMember(1)]
		public MachineInput Input
		{
			get { return input; }
			set { Set(ref input, value, "Input"); }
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
		protected override IQueryableRecord GetQuery()
		{
			// The driving type is MachineInput, so each view shares its input's Id and the query
			// reads Input and Machine as the records it manages.
			return new CustomRecordQuery<MachineInputRecordView>(this, typeof (MachineInput), All,
				view => new List<Record> {view.Input, view.Machine}, ConvertFrom);
		}

		private IEnumerable<MachineInputRecordView> All(IRepository repo)
		{
			// Runs the Machine lookup once per input, so cost grows with inputs times machines. An
			// input with no matching machine gets a null Machine.
			return repo.All<MachineInput>().ToList().ConvertAll(
				input =>
				new MachineInputRecordView
					{
						Id = input.Id,
						Input = input,
						Machine = repo.All<Machine>().ToList().FirstOrDefault(mach => input.MachineId == mach.Id)
					});
		}

		private static MachineInputRecordView ConvertFrom(IRepository repo, Record rec)
		{
			// Expects a MachineInput record. Any other record type makes the cast null, and
			// reading its Id then throws.
			var machineInput = rec as MachineInput;
			return new MachineInputRecordView
				{
					Id = machineInput.Id,
					Input = machineInput,
					Machine = repo.All<Machine>().ToList().FirstOrDefault(machine => machineInput.MachineId == machine.Id)
				};
		}

		/// <summary>
		/// Returns a list of the driving record and any records that need to be managed with the driving record.
		/// For MachineInputRecordView these are drivingRecord, Machine and Input.
		/// </summary>
		/// <returns>A list of the driving record and any records that need to be managed with the driving record.</returns>
		public override IList<Record> GetItems()
		{
			// Order is this view, then Machine, then Input. A null Machine or Input is still
			// appended.
			return new List<Record> {this}.Append(Machine).Append(Input);
		}

		public override string ToSearchString(string criteria)
		{
			var sb = string.Empty;
			// A null Machine or Input, or a SourceId matching no available source, throws here.
			// The catch logs it and keeps whatever text was built before the failure.
			try
			{
				sb += Machine.MachineAsset + " ";
				sb += Input.MachineInputType.Name() + " ";   
				var availableSource = Input.AvailableInputSources.Items.FirstOrDefault(item => item.Id == Input.SourceId);
				sb += availableSource.DisplayName + " ";
				sb += Input.InputName + " ";
			}
			catch (System.Exception ex)
			{
				ex.Log(ex.Message);
			}

			// Passes an empty criteria to the base, then appends the joined fields, so the base
			// text always comes first.
			return base.ToSearchString("") + " " + sb;
		}

		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public string ViewName
		{
			get
			{
				// Picks a view template by input type. Any other type falls back to the default
				// template. A null Input throws here.
				if (Input.MachineInputType == MachineInputType.DiscreteInput)
					return "MachineInput_DiscreteInput";

				if (Input.MachineInputType == MachineInputType.RPMDirection)
					return "MachineInput_RPMDirection";

				if (Input.MachineInputType == MachineInputType.RPMSpeedRange)
					return "MachineInput_RPMSpeedRange";

				return "MachineInput_Default";
			}
			// Ignored setter: the name is always derived from the input type.
			set { }
		}
		#endregion


	}
}
