using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using Setpoint.Core.Domain;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// One alarm level (alert or danger) of a measurement. Value is the over limit, UnderValue
    /// the under limit; Method says which of them are in use. Stateful machines keep one more
    /// pair of limits per machine state.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class SetPoint : Record
    {
        private Guid measurementId = Guid.Empty;
        private Severity severity;
        private SetpointMethod method;
        private float value;
        private float underValue;
        private bool firmwareEnable = true;
        private List<SetpointValue> stateValues = new List<SetpointValue>();

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<SetPoint>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid MeasurementId
        {
            get { return measurementId; }
            set { Set(ref measurementId, value, nameof(MeasurementId)); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Severity Severity
        {
            get { return severity; }
            set { Set(ref severity, value, nameof(Severity)); }
        }

        /// <summary>
        /// The severity as stored: 1 danger, 2 alert.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(2)]
        public int SeverityId
        {
            get { return (int)severity; }
            set { Severity = (Severity)value; }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public SetpointMethod Method
        {
            get { return method; }
            set
            {
                Set(ref method, value, nameof(Method));
                Notify("Enable");
                Notify("OverValueEnabled");
                Notify("UnderValueEnabled");
            }
        }

        [IgnoreDataMember]
        [ProtoMember(3)]
        public int MethodId
        {
            get { return (int)method; }
            set { Method = (SetpointMethod)value; }
        }

        /// <summary>
        /// The over limit (also the upper edge of a band).
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public float Value
        {
            get { return value; }
            set { Set(ref this.value, value, nameof(Value)); }
        }

        /// <summary>
        /// The under limit (also the lower edge of a band).
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        public float UnderValue
        {
            get { return underValue; }
            set { Set(ref underValue, value, nameof(UnderValue)); }
        }

        /// <summary>
        /// Old configurations switched a setpoint off here; migration turns such setpoints into
        /// AlwaysOff.
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public bool FirmwareEnable
        {
            get { return firmwareEnable; }
            set { Set(ref firmwareEnable, value, nameof(FirmwareEnable)); }
        }

        /// <summary>
        /// The limits for each machine state (state numbers from 1).
        /// </summary>
        [DataMember]
        [ProtoMember(7)]
        [SubSonicIgnore]
        public List<SetpointValue> StateValues
        {
            get { return stateValues; }
            set { Set(ref stateValues, value ?? new List<SetpointValue>(), nameof(StateValues)); }
        }

        /// <summary>
        /// The setpoint is off when its method is AlwaysOff or UserOff.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool Enable
        {
            get { return Method != SetpointMethod.AlwaysOff && Method != SetpointMethod.UserOff; }
        }

        /// <summary>
        /// Value is in use: an over limit or either band.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool OverValueEnabled
        {
            get { return Method == SetpointMethod.Over || Method == SetpointMethod.OutOfBand || Method == SetpointMethod.InBand; }
        }

        /// <summary>
        /// UnderValue is in use: an under limit or either band.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool UnderValueEnabled
        {
            get { return Method == SetpointMethod.Under || Method == SetpointMethod.OutOfBand || Method == SetpointMethod.InBand; }
        }

        /// <summary>
        /// The machine state the setpoint is shown in (0 when the machine has no states); its
        /// limits there are GetSetpointValue(CurrentState).
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public int CurrentState { get; private set; }

        /// <summary>
        /// Switches the setpoint to the machine state the measurement is in.
        /// </summary>
        public void SetCurrentState(int stateNumber)
        {
            CurrentState = stateNumber;
            Notify(nameof(CurrentState));
        }

        /// <summary>
        /// The limits for one machine state; a state without its own entry is disabled.
        /// </summary>
        public SetpointValue GetSetpointValue(int stateNumber)
        {
            return StateValues.FirstOrDefault(v => v.StateNumber == stateNumber)
                   ?? new SetpointValue { StateNumber = stateNumber, Enabled = false };
        }

        /// <summary>
        /// The name of the machine state with that number, or the number when no state has it.
        /// </summary>
        public string GetSetpointStateName(int stateNumber)
        {
            var state = Store?.All(new MachineState()).FirstOrDefault(s => s.Number == stateNumber);
            return state?.StateName ?? stateNumber.ToString();
        }
    }
}
