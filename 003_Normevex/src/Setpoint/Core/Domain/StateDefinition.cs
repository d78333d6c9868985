/*
 * Holds one stored condition for a machine state: a float DefinitionValue plus the ids of its
 * state, machine, master copy and state definition line. The value can be entered as manual text,
 * a discrete input value or a speed direction value. Each of these setters writes DefinitionValue
 * only when the machine input found by GetCurrentInput has the matching MachineInputType. Lookups
 * against the shared Store happen only when UseActiveRecord is set.
 */
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Setpoint.Core.Domain
{
	[ProtoContract]
	public class StateDefinition : Record, IViewSelectable, IStateRecord

	{
		private Guid stateId = Guid.Empty;
		private Guid machineInputId = Guid.Empty;
		private float limitValue;
		private DefinitionType definitionType;
		private bool isActive;
		private Guid machineId = Guid.Empty;
		private Guid stateDefinitionLineId = Guid.Empty;
		private string manualEntryValue = string.Empty;
		private DefinitionDiscreteInputValues discreteInputValue;
		private DefinitionSpeedDirectionValues speedDirectionValue;
		private Guid masterId = Guid.Empty;
		private StateDefinition selfProperty = null;

		/// <summary>
		/// Marks DefinitionValue as not entered; IsDefinedValue compares against it, so a value of
		/// -1 reads as undefined.
		/// </summary>
		public static int Undefined = -1;
		
		public const string LimitValueCheck = "LimitValueCheck";

		/// <summary>
		/// Starts SelfProperty out referring to the new instance itself.
		/// </summary>
		public StateDefinition()
            {
                this.SelfProperty = this;
            }


		#region Persisted Properties
		[DataMember]
		[ProtoMember(1)]
		public Guid StateId
		{
			get { return stateId; }
			set { Set(ref stateId, value, "StateId"); }
		}

		[DataMember]
		[ProtoMember(2)]
		public Guid MachineInputId
		{
			get { return machineInputId; }
			set { Set(ref machineInputId, value, "MachineInputId"); }
		}

		[DataMember]
		[ProtoMember(3)]
		public float DefinitionValue
		{
			get { return limitValue; }
			set { Set(ref limitValue, value, "DefinitionValue"); }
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
		/// DefinitionType is skipped by protobuf and SubSonic, so its value travels through this
		/// integer cast as field 4.
		/// </summary>
		[IgnoreDataMember]
		[ProtoMember(4)]
		public int LimitTypeId
		{
			get { return (int)DefinitionType; }
			set { DefinitionType = (DefinitionType)value; }
		}

		/// <summary>
		/// Computed from DefinitionValue; the empty setter lets serializers assign it, and whatever
		/// they assign is dropped.
		/// </summary>
		[DataMember]
		[ProtoMember(12)]
		public bool IsDefinedValue
		{
			get { return DefinitionValue != Undefined; }
			set { }
		}

		[DataMember]
		[ProtoMember(5)]
		public bool IsActive
		{
			get { return isActive; }
			set { Set(ref isActive, value, "IsActive"); }
		}

		[DataMember]
		[ProtoMember(6)]
		public Guid MachineId
		{
			get { return machineId; }
			set { Set(ref machineId, value, "MachineId"); }
		}

		[DataMember]
		[ProtoMember(7)]
		public Guid StateDefinitionLineId
		{
			get { return stateDefinitionLineId; }
			set { Set(ref stateDefinitionLineId, value, "StateDefinitionLineId"); }

		}

		[DataMember]
		[ProtoMember(8)]
		public string ManualEntryValue
		{
			get { return manualEntryValue; }
			set
			{
				Set(ref manualEntryValue, value, "ManualEntryValue");
				// The text is stored first. DefinitionValue changes only for an RPM speed range
				// input: "1500" gives 1500, while "" or "12.5" gives -1.
				var currentInput = GetCurrentInput();
				if (currentInput.IsNotNull())
				{
					if (currentInput.MachineInputType == MachineInputType.RPMSpeedRange)
					{
						if (ManualEntryValue == string.Empty)
						{
							DefinitionValue = Undefined;
						}
						else
						{
							// Text that is not a whole number in range leaves the value undefined.
							int parsedValue;
							DefinitionValue = int.TryParse(ManualEntryValue, out parsedValue) ? parsedValue : Undefined;
						}
					}
				}
			}
		}
		[DataMember]
		[ProtoMember(9)]
		public DefinitionDiscreteInputValues DiscreteInputValue
		{
			get
			{
				// Truncates limitValue to an int, and if that number is a member of the enum,
				// returns it in preference to the stored discreteInputValue field.
				if(Enum.IsDefined(typeof(DefinitionDiscreteInputValues), (int)limitValue))
					return (DefinitionDiscreteInputValues)((int)limitValue);
				return discreteInputValue;
			}
			set
			{
				Set(ref discreteInputValue, value, "DiscreteInputValue");
				var currentInput = GetCurrentInput();
				// For inputs that are not discrete inputs, only the backing field changes and
				// DefinitionValue is left alone.
				if (currentInput.IsNotNull())
				{
					if (currentInput.MachineInputType == MachineInputType.DiscreteInput)
					{
						DefinitionValue = (int) value;
					}
				}
			}
		}
		[DataMember]
		[ProtoMember(10)]
		public DefinitionSpeedDirectionValues SpeedDirectionValue
		{
			get
			{
				// Follows the same rule as DiscreteInputValue: a DefinitionValue whose integer
				// part is a defined direction wins over the stored field.
				if (Enum.IsDefined(typeof(DefinitionSpeedDirectionValues), (int)limitValue))
					return (DefinitionSpeedDirectionValues)((int)limitValue);
				return speedDirectionValue;
			}
			set
			{
				Set(ref speedDirectionValue, value, "SpeedDirectionValue");
				var currentInput = GetCurrentInput();
				if (currentInput.IsNotNull())
				{
					if (currentInput.MachineInputType == MachineInputType.RPMDirection)
					{
						DefinitionValue = (int) value;
					}
				}
			}
		}

		[DataMember]
		[ProtoMember(11)]
		public Guid MasterId
		{
			get { return masterId; }
			set { Set(ref masterId, value, "MasterId"); }
		}
		#endregion
		/// <summary>
		/// Standard property to return whether or not this ID is the master copy
		/// </summary>
		[IgnoreDataMember]
		[SubSonicIgnore]
		[ProtoIgnore]
		public bool IsMaster { get { return Id == MasterId; } }
		
		#region Pseudo Properties
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public string ViewName { get; set;}
		#endregion

		#region Pseudo Properties // All ignored

		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public StateDefinition SelfProperty
		{
			get { return selfProperty; }
			set { Set(ref selfProperty, value, "SelfProperty"); }
		}
		/// <summary>
		/// Clearing SelfProperty first means the final Set goes from null to this, rather than
		/// storing the same reference again.
		/// </summary>
		public void UpdateLimitValueTemplate()
		{
			SelfProperty = null;
			SelfProperty = this;
		}
		protected override IQueryableRecord GetQuery()
		{
			return new RecordQuery<StateDefinition>(this);
		}

		public override IList<Func<IStore, Advisory>> GetValidations()
		{
			var validations = new List<Func<IStore, Advisory>>();
			// Nothing is gathered unless UseActiveRecord is set. In that case the validations of
			// each master MachineState in the Store are passed to Append, followed by the base
			// validations.
			if (UseActiveRecord)
			{
				foreach (var machineState in Store.All(new MachineState()).Where( mach => mach.IsMaster))
				{
					validations.Append(machineState.GetValidations());
				}
			     validations.Append(base.GetValidations());
			}
			return validations;
               
		}

		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public string ValueText
		{
			get
			{
				// Starts from the float's text and replaces it with the enum member name for
				// direction and discrete inputs; Enum.GetName yields null when the truncated value
				// names no member.
				string text = DefinitionValue.ToString();
				var mi = GetCurrentInput();
				if (mi != null)
				{
					if (mi.MachineInputType == MachineInputType.RPMDirection)
					{
						text = Enum.GetName(typeof(DefinitionSpeedDirectionValues), (int)this.DefinitionValue);
					}
					else if (mi.MachineInputType == MachineInputType.DiscreteInput)
					{
						text = Enum.GetName(typeof(DefinitionDiscreteInputValues), (int)this.DefinitionValue);
					}
				}
				return text;
			}
			set { }
		}
		/// <summary>
		/// Reaches the input through the line. It looks up the StateDefinitionLine with
		/// StateDefinitionLineId, then the MachineInput with that line's MachineInputId; this
		/// record's own MachineInputId is not used. Returns null without an active record or when
		/// either lookup finds nothing.
		/// </summary>
		public MachineInput GetCurrentInput()
		{
			if (UseActiveRecord)
			{
				var lookupStateDefinitionLine = Store.All(new StateDefinitionLine())
					.FirstOrDefault(ll => ll.Id == StateDefinitionLineId);

				MachineInput machineInput = null;

				if (lookupStateDefinitionLine.IsNotNull())
					machineInput = Store.All(new MachineInput())
						.FirstOrDefault(mi => mi.Id == lookupStateDefinitionLine.MachineInputId);

				return machineInput;
			}
			return null;
		}
		#endregion
	}

}
