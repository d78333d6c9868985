/*
 * Stores the machine input, machine and definition type for one line of state definitions.
 * StateDefinition records point to a line through StateDefinitionLineId and resolve their input
 * through its MachineInputId. Like StateDefinition, it keeps a SelfProperty reference to itself
 * and sends DefinitionType through an integer protobuf field.
 */
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Setpoint.Core.Domain
{
	[ProtoContract]
	public class StateDefinitionLine : Record, IViewSelectable
	{
		private Guid machineInputId = Guid.Empty;
		private DefinitionType definitionType;
		private Guid machineId = Guid.Empty;
		private StateDefinitionLine selfProperty;
        
		public static int Undefined = -1;

		public StateDefinitionLine()
		{
			this.SelfProperty = this;
		}


		#region Persisted Properties
		[DataMember]
		[ProtoMember(1)]
		public Guid MachineInputId
		{
			get { return machineInputId; }
			set { Set(ref machineInputId, value, "MachineInputId"); }
		}

		[DataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public DefinitionType DefinitionType
		{
			get { return definitionType; }
			set { Set(ref definitionType, value, "DefinitionType"); }
		}

		/// <summary>
		/// DefinitionType is ignored by protobuf and SubSonic, so field 2 carries it as an int.
		/// </summary>
		[IgnoreDataMember]
		[ProtoMember(2)]
		public int DefinitionTypeId
		{
			get { return (int)DefinitionType; }
			set { DefinitionType = (DefinitionType)value; }
		}


		[DataMember]
		[ProtoMember(3)]
		public Guid MachineId
		{
			get { return machineId; }
			set { Set(ref machineId, value, "MachineId"); }
		}


		#endregion
/// <summary>
/// Sets SelfProperty to null and back, so the last assignment is a real change from null.
/// </summary>
public void UpdateLimitValueTemplate()
		{
			SelfProperty = null;
			SelfProperty = this;
		}

		protected override IQueryableRecord GetQuery()
		{
			return new RecordQuery<StateDefinitionLine>(this);
		}

		/// <summary>
		/// Finds the MachineInput in the Store whose Id equals MachineInputId; returns null when
		/// UseActiveRecord is off or no input matches.
		/// </summary>
		public MachineInput GetCurrentInput()
		{
			if (UseActiveRecord)
			{
				return Store.All(new MachineInput()).FirstOrDefault(input => input.Id == MachineInputId);
			}
			return null;
		}
		#region Pseudo Properties
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public string ViewName { get; set; }
		#endregion
		#region Pseudo Properties
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public StateDefinitionLine SelfProperty
		{
			get { return selfProperty; }
			set { Set(ref selfProperty, value, "SelfProperty"); }
		}
		#endregion

	}

}
