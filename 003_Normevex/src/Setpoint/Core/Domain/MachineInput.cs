/*
 * Holds one machine input, a discrete or RPM sensor channel tied to a machine, and stores its
 * fields through the base record's Set helper for data-contract and protobuf serialization.
 * Changing the input type on a master record adjusts the two change-delay filters. OnLoaded builds
 * two per-instance channel lists, one of discrete inputs and one of phase triggers;
 * AvailableInputSources and SourceName read from these lists and from a static list shared by all
 * instances. GetValidations gathers this class's checks and then one group-line callback per
 * distinct parent. Each check here returns an Advisory whose message stays empty when the check
 * passes, and most run only on master records with UseActiveRecord set.
 */
using Normevex.Core.Client;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using Setpoint.Core.Extensions;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Setpoint.Core.Domain
{
    /// <summary>
    /// MachineInput model class that maps to MachineInput data table.
    /// MachineInput is digital or RPM sensor channel and its information to be connected with a Machine Configuration.
    /// </summary>
    [ProtoContract]
    public class MachineInput : Record, IViewSelectable, IStateRecord
    {
        /// <summary>
        /// The *Error constants are passed to each Advisory as its identifier, and the *Text
        /// constants are keys whose Translate() result becomes the message.
        /// CheckGroupLineMaximumsGeneral passes DiscreteInputGroupLineText both as the message key
        /// and as the identifier.
        /// </summary>
        public const string InputHasSourceError = "InputHasSourceError";
        public const string InputHasSourceErrorUnassignedText = "InputHasSourceErrorUnassignedText";
        public const string InputHasSourceErrorMissingText = "InputHasSourceErrorMissingText";
        public const string InputHasAtLeastOneStateBeyondDefaultError = "InputHasAtLeastOneStateBeyondDefaultError";
        public const string InputHasAtLeastOneStateBeyondDefaultText = "InputHasAtLeastOneStateBeyondDefaultText";
        public const string InputNameUniqueError = "InputNameUniqueError";
        public const string InputNameUniqueErrorText = "InputNameUniqueErrorText";
        public const string DiscreteInputSourceAssignedToOnlyOneInputOnSameMachineError = "DiscreteInputSourceAssignedToOnlyOneInputOnSameMachineError";
        public const string DiscreteInputSourceAssignedToOnlyOneInputOnSameMachineErrorText = "DiscreteInputSourceAssignedToOnlyOneInputOnSameMachineErrorText";

        public const string InputSourceAssignedToOnlyOneInputOnAllMachinesError = "InputSourceAssignedToOnlyOneInputOnAllMachinesError";
        public const string InputSourceAssignedToOnlyOneInputOnAllMachinesText = "InputSourceAssignedToOnlyOneInputOnAllMachinesText";
        public const string InputBlockGroupLineError = "InputBlockGroupLineError";
        public const string DiscreteInputGroupLineText = "DiscreteInputGroupLineText";
        public const string RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachineErrorText = "RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachineErrorText";
        public const string RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachineError = "RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachineError";

        public const string RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachineErrorText = "RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachineErrorText";
        public const string RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachineError = "RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachineError";

        /// <summary>
        /// These are static and not readonly, so a change affects every instance. They are used in
        /// two places: the MachineInputType setter substitutes the default when an RPMDirection
        /// master's active-to-inactive delay is below the minimum, and
        /// RPMDirectionMachineInputTypeMinimumChangeDelaySetting reports delays below the minimum.
        /// </summary>
        public static int MinimumSpeedDirectionInputChangeDelay_ms = 500;
        public static int DefaultSpeedDirectionInputChangeDelay_ms = 2000;

        public const string InputSourcesMustBeOnSameMachineAsParentMachineErrorText = "InputSourcesMustBeOnSameMachineAsParentMachineErrorText";
        public const string InputSourcesMustDefinedErrorText = "InputSourcesMustDefinedErrorText";
        public const string InputSourcesMustBeOnSameMachineAsParentMachineError = "InputSourcesMustBeOnSameMachineAsParentMachineError";

        public const string RPMDirectionMachineInputTypeBelowMinimumChangeDelayText = "RPMDirectionMachineInputTypeBelowMinimumChangeDelayText";
        public const string RPMDirectionMachineInputTypeBelowMinimumChangeDelayError = "RPMDirectionMachineInputTypeBelowMinimumChangeDelayError";

        private ViewModel<Channel> availableInputSourcesDiscreteInput;
        private ViewModel<Channel> availableInputSourcesRPM;
        /// <summary>
        /// Static, so every instance shares it. AvailableInputSources overwrites it on each read
        /// for a discrete or RPM type, so its content depends on whichever instance was read last.
        /// SourceName uses it as the final fallback.
        /// </summary>
        private static ViewModel<Channel> availableInputSources;
        private Guid sourceId = Guid.Empty;
        private Guid machineId = Guid.Empty;
        private MachineInputType machineInputType = MachineInputType.DiscreteInput;
        private String inputName = string.Empty;
        /// <summary>
        /// The Length attribute on InputName uses this limit.
        /// </summary>
        public const int NameLength = 25;
        private float inactiveToActiveChangeDelay_ms = 0f;
        private float activeToInactiveChangeDelay_ms = 0f;
        private Guid channelSourceId = System.Guid.Empty;
        private Guid masterId = System.Guid.Empty;
        private bool useStatusAsValue = false;
        private bool isBinaryInputMaster = false;
        private Guid groupLineId = System.Guid.Empty;
        /// <summary>
        /// Backs DeltaRpm. Unlike the other fields it has no initializer, so it starts at the float
        /// default of 0.
        /// </summary>
        private float deltaRpm;

        /// <summary>
        /// The channel lists are not created here. They stay null until OnLoaded runs.
        /// </summary>
        public MachineInput()
        {
        }


		/// <summary>
		/// Machine Input Id
        /// </summary>
        [DataMember]
		[ProtoMember(1)]
        public Guid SourceId
        {
            get
            {
                return sourceId;
            }
            set
            {
                Set(ref sourceId, value, "SourceId");
            }
        }

        /// <summary>
        /// Machine Id that the input is associated with
        /// </summary>
        [DataMember]
		[ProtoMember(2)]
        public Guid MachineId
        {
            get
            {
                return machineId;
            }
            set
            {
                Set(ref machineId, value, "MachineId");
            }
        }

        /// <summary>
        /// The kind of machine input, Discreate Input or RPM input
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public MachineInputType MachineInputType
        {
            get
            {
                return machineInputType;
            }
            set
            {
                // The old type is captured before Set so that the test below can tell a real
                // change from re-assigning the same value. Without it, the filter adjustment could
                // not be limited to actual switches.
                var oldMachineInputType = machineInputType;

                Set(ref machineInputType, value, "MachineInputType");

                // Only master records (Id equals MasterId) adjust their filters. Example: a master
                // switching from DiscreteInput with delays 0/0 to RPMDirection has 0 < 500, so it
                // gets active-to-inactive 2000 and inactive-to-active 0. A delay of 800 would be
                // kept. Switching back to DiscreteInput or RPMSpeedRange with 2000/0 clears both
                // delays to 0.
                if ( IsMaster && oldMachineInputType != machineInputType ) 
                {
                    // Reset filters when switching machine input types
                    if ( machineInputType == MachineInputType.RPMDirection && ActiveToInactiveChangeDelay_ms < MinimumSpeedDirectionInputChangeDelay_ms )
                    {
                        ActiveToInactiveChangeDelay_ms = DefaultSpeedDirectionInputChangeDelay_ms;
                        InactiveToActiveChangeDelay_ms = (float)0.0;
                    }
                    else if ( machineInputType != MachineInputType.RPMDirection && ( ActiveToInactiveChangeDelay_ms != (float)0.0 || InactiveToActiveChangeDelay_ms != ((float)0.0) ) )
                    {
                        ActiveToInactiveChangeDelay_ms = (float)0.0;
                        InactiveToActiveChangeDelay_ms = (float)0.0;
                    }
                }
            }
        }

        /// <summary>
        /// Integer form of MachineInputType, serialized as protobuf field 3 because the enum
        /// property is ProtoIgnore. The setter routes through MachineInputType, so assigning this
        /// value also runs the filter-delay adjustment.
        /// </summary>
        [IgnoreDataMember]
		[ProtoMember(3)]
        public int MachineInputTypeId
        {
            get { return (int)MachineInputType; }
            set { MachineInputType = (MachineInputType)value; }
        }

        /// <summary>
        /// Machine input name (optional)
        /// </summary>
        [DataMember]
		[ProtoMember(4)]
        [Length(NameLength)]
        public String InputName
        {
            get
            {
                return inputName;
            }
            set
            {
                Set(ref inputName, value, "InputName");
            }
        }

        /// <summary>
        /// All available channels
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public ViewModel<Channel> AvailableInputSources
        {
            // Returns null when UseActiveRecord is false, and also before OnLoaded has created the
            // lists. DiscreteInput selects the discrete list, and RPMDirection or RPMSpeedRange
            // selects the phase-trigger list. Any other type leaves the shared static field as
            // another instance last set it.
            get
            {
                if ( UseActiveRecord )
                {
                    if ( machineInputType == MachineInputType.DiscreteInput )
                        availableInputSources = availableInputSourcesDiscreteInput;
                    else if (machineInputType == MachineInputType.RPMDirection || machineInputType == MachineInputType.RPMSpeedRange)
                        availableInputSources = availableInputSourcesRPM;
                    return availableInputSources;
                }
                return null;
            }
        }

        /// <summary>
        /// Inactive-To-Active Change Delay for Discreate Input type only
        /// </summary>
        [DataMember]
		[ProtoMember(6)]
        public float InactiveToActiveChangeDelay_ms
        {
            get
            {
                return inactiveToActiveChangeDelay_ms;
            }
            set
            {
                Set(ref inactiveToActiveChangeDelay_ms, value, "InactiveToActiveChangeDelay_ms");
            }
        }

        /// <summary>
        /// Active-To-Inactive Change Delay for Discreate Input type only
        /// </summary>
        [DataMember]
		[ProtoMember(7)]
        public float ActiveToInactiveChangeDelay_ms
        {
            get
            {
                return activeToInactiveChangeDelay_ms;
            }
            set
            {
                Set(ref activeToInactiveChangeDelay_ms, value, "ActiveToInactiveChangeDelay_ms");
            }
        }
        
        [DataMember]
        [ProtoMember(12)]
        public bool UseStatusAsValue
        {
            get
            {
                return useStatusAsValue;

            }
            set
            {
                Set(ref useStatusAsValue, value, "UseStatusAsValue");

            }
        }

        /// <summary>
        /// Channel Id that this input is collected from
        /// </summary>
        [DataMember]
		[ProtoMember(13)]
        public Guid ChannelSourceId
        {
            get
            {
                return channelSourceId;
            }
            set
            {
                Set(ref channelSourceId, value, "ChannelSourceId");
            }
        }

        /// <summary>
        /// States are replicated to other machines.  This is the surrogate key to tie them together
        /// </summary>
        [DataMember]
		[ProtoMember(14)]
        public Guid MasterId
        {
            get
            {
                return masterId;
            }
            set
            {
                Set(ref masterId, value, "MasterId");
            }
        }

        /// <summary>
        /// 'Is Master' flag that tells if this is the original ('Master') record that other replicated records reference, or a replicated copy.
        /// </summary>
        [DataMember]
		[ProtoMember(15)]
        public bool IsBinaryInputMaster
        {
            get
            {
                return isBinaryInputMaster;

            }
            set
            {
                Set(ref isBinaryInputMaster, value, "IsBinaryInputMaster");

            }
        }

        /// <summary>
        /// GroupLines are replicated to other machines.  This Id identifies the master GroupLine.
        /// </summary>
        [DataMember]
		[ProtoMember(16)]
        public System.Guid GroupLineId
        {
            get
            {
                return groupLineId;
            }
            set
            {
                Set(ref groupLineId, value, "GroupLineId");
            }
        }

        /// <summary>
        /// The amount in RPM that a inputs has to change for it to be used for data event labelling
        /// </summary>
        [DataMember]
        [ProtoMember(18)]
        public float DeltaRpm
        {
            get { return deltaRpm; }
            set { Set(ref deltaRpm, value, "DeltaRpm"); }
        }

        /// <summary>
        /// Is Master
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool IsMaster
        {
            get
            {
                // Replicated copies carry the master's Id in MasterId, so only the original
                // matches its own Id. The filter reset and every validator here except the
                // group-line ones depend on this test.
                return Id == this.MasterId;
            }
        }
        
		[IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ViewName { get; set; }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string SourceName
        {
            // Each bare if guards only the foreach that follows it. The lookup goes through the
            // discrete list, then the RPM list, then the shared static list, and returns the
            // display name of the first channel whose Id matches channelSourceId. A channel
            // present in more than one list therefore resolves from the earliest one.
            get
            {
                if (availableInputSourcesDiscreteInput.IsNotNull())
                foreach (var ch in availableInputSourcesDiscreteInput.Items)
                {
                    if (ch.Id == channelSourceId)
                    {
                        return ch.DisplayName;
                    }
                }

                if (availableInputSourcesRPM.IsNotNull())
                foreach (var ch in availableInputSourcesRPM.Items)
                {
                    if (ch.Id == channelSourceId)
                    {
                        return ch.DisplayName;
                    }
                }

                if (availableInputSources.IsNotNull())
                    foreach (var ch in availableInputSources.Items)
                    {
                        if (ch.Id == channelSourceId)
                        {
                            return ch.DisplayName;
                        }
                    }

                // Reached when no list holds the channel, including when the lists are still null
                // before OnLoaded.
                return "NotAssignedMachineInput".Translate();
            }
        }

        public override void OnLoaded()
        {
            // The null checks build each list once per instance, so repeated OnLoaded calls reuse
            // the existing lists. The discrete list keeps channels whose TypeId is the
            // discrete-input type.
            if (availableInputSourcesDiscreteInput.IsNull())
            {
                availableInputSourcesDiscreteInput = new AvailableConfigChannels("DiscreteInputs", Store, Channel.DiscreteInputChannelType, "NoPhaseTriggerAssociation", (c, s) =>
                {
                    return c.TypeId == Channel.DiscreteInputChannelType;
                });
                availableInputSourcesDiscreteInput.Active = true;
            }

            if (availableInputSourcesRPM.IsNull())
            {
                // The RPM list keeps channels that have a phase trigger which is not a local one.
                availableInputSourcesRPM = new AvailableConfigChannels("PhaseTriggers", Store, Channel.PhaseTriggerChannelType,
                    "NoPhaseTriggerAssociation", (c, s) =>
                {
                    return c.PhaseTrigger.IsNotNull() && c.IsLocalPhaseTrigger.Not();
                });
                availableInputSourcesRPM.Active = true;
            }

            // Signals AvailableInputSources so that anything reading it picks up the newly created
            // lists, and only then lets the base class finish loading.
            Notify("AvailableInputSources");

            base.OnLoaded();
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<MachineInput>(this);
        }

        /// <summary>
        /// The named validators query the store they are later given. The group-line callbacks are
        /// built now from this record's own Store, so they reflect the group lines that exist when
        /// GetValidations is called.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var validators = new List<Func<IStore, Advisory>>
            {
                InputHasSource,
                InputNameUnique,
                InputHasAtLeastOneStateBeyondDefault,
                DiscreteInputSourceAssignedToOnlyOneInputOnSameMachine,
                InputSourceAssignedToOnlyOneInputOnAllMachines,
                RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachine,
                RPMDirectionMachineInputTypeMinimumChangeDelaySetting,
                RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachine,
                InputSourcesMustBeOnSameMachineAsParentMachine,
                CheckGroupLineMaximumsGeneral
            };

            // YOU MUST ADD THIS RANGE LAST, SO THAT THE CALLBACKS ARE THE LAST ELEMENTS OF THE VALIDATORS LIST
            validators.AddRange(CheckGroupLineMaximumsVerboseCollection());

            return validators;
        }

        private Advisory CheckGroupLineMaximumsGeneral(IStore store)
        {
            // The severity starts as Error and drops to Warning while the device selector is
            // disconnected. An over-limit line number forces it back to Error. The message is set
            // separately, so the Advisory can carry Error severity with an empty message.
            string message = string.Empty;

            AdvisoryType type = AdvisoryType.Error;
            if (DeviceSelector.Selector.IsConnected.Not())
            {
                type = AdvisoryType.Warning;
            }
            // DistinctBy keeps a single group line per parent, so each parent is checked once for
            // this input.
            foreach (GroupLine gl in store.All(new GroupLine()).Where(g => g.MachineInputId == Id).DistinctBy(g => g.ParentId))
            {
                var parent = gl.Parent;
                if((!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(parent) && gl.LineNumber > 18)
                  || (GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(parent) && gl.LineNumber > 31))
                {
                    type = AdvisoryType.Error;
                }

                int maxLine = 0;
                var otherGroupLines = store.All(new GroupLine()).Where(g => g.ParentId == gl.ParentId);
                // The Count guard keeps Max from throwing on an empty sequence and leaves maxLine
                // at 0 in that case.
                if (otherGroupLines.Count() > 0)
                {
                    maxLine = otherGroupLines.Max(g => g.LineNumber);
                }
                int bit = gl.GetLastSetBit();

                // Check to see if there is a gap in the used DIO bus.
                if (maxLine > bit || !gl.LineNumberIsValid())
                {
                    message = DiscreteInputGroupLineText.Translate();
                }
            }
            return new Advisory(Id, "MachineInput", message, DiscreteInputGroupLineText, typeof(MachineInput), type);
        }

        /// <summary>
        /// Returns one ValidateMachineInputGroupLines callback per distinct parent among this
        /// input's group lines, or an empty list when there are none.
        /// </summary>
        private List<Func<IStore, Advisory>> CheckGroupLineMaximumsVerboseCollection()
        {
            var callbacks = new List<Func<IStore, Advisory>>();
            var groupLinesForMachineInput = Store.All(new GroupLine()).Where(g => g.MachineInputId == Id).DistinctBy(g => g.ParentId);

            foreach (GroupLine gl in groupLinesForMachineInput)
            {
                callbacks.Add(gl.ValidateMachineInputGroupLines);
            }
            return callbacks;
        }


        private Advisory InputSourceAssignedToOnlyOneInputOnAllMachines(IStore store)
        {
            var messageText = string.Empty;

            // Checks only master records with an active record. The comparison uses the raw Guid,
            // so Guid.Empty counts as a value and two unassigned masters on different machines
            // also match.
            if (IsMaster && UseActiveRecord)
            {
                // Input.MasterId == input.Id keeps only master inputs, and the machine test
                // excludes every input on this machine. The private fields are readable here
                // because the other objects are of the same class.
                var MachineInpts = store.All(new MachineInput()).Where(input => input.MasterId == input.Id && input.machineId != this.machineId);
                foreach (var input in MachineInpts)
                {
                    if (this.channelSourceId == input.channelSourceId)
                    {
                        messageText = InputSourceAssignedToOnlyOneInputOnAllMachinesText.Translate();
                    }
                }
            }

            return new Advisory(Id, "ChannelSourceId", messageText, InputSourceAssignedToOnlyOneInputOnAllMachinesError, typeof(MachineInput));
        }

        /// <summary>
        /// Runs only for a discrete-input master. It compares the channel against every other input
        /// on the same machine, excluding itself by Id, whatever their type or master flag.
        /// </summary>
        private Advisory DiscreteInputSourceAssignedToOnlyOneInputOnSameMachine(IStore store)
        {
            var messageText = string.Empty;

            if (IsMaster && UseActiveRecord && machineInputType == MachineInputType.DiscreteInput)
            {
                var MachineInpts = store.All(new MachineInput()).Where(input => input.machineId == this.machineId && input.Id != this.Id);
                foreach (var input in MachineInpts)
                {
                    if (this.channelSourceId == input.channelSourceId)
                    {
                        messageText = DiscreteInputSourceAssignedToOnlyOneInputOnSameMachineErrorText.Translate();
                    }
                }
            }

            return new Advisory(Id, "ChannelSourceId", messageText, DiscreteInputSourceAssignedToOnlyOneInputOnSameMachineError, typeof(MachineInput));
        }


        private Advisory RPMDirectionMachineInputTypeMinimumChangeDelaySetting(IStore store)
        {
            var messageText = string.Empty;

            // The test is strictly less than, so exactly 500 ms passes.
            if (this.IsMaster && this.UseActiveRecord &&
                this.machineInputType == MachineInputType.RPMDirection &&
                this.ActiveToInactiveChangeDelay_ms < MinimumSpeedDirectionInputChangeDelay_ms)
            {
                // The formatted text receives the current delay and the minimum. Example: a delay
                // of 300 gives the arguments 300 and 500.
                messageText = string.Format(RPMDirectionMachineInputTypeBelowMinimumChangeDelayText.Translate(), this.ActiveToInactiveChangeDelay_ms, MinimumSpeedDirectionInputChangeDelay_ms);
            }

            return new Advisory(Id, "ActiveToInactiveChangeDelay_ms", messageText, RPMDirectionMachineInputTypeBelowMinimumChangeDelayError, typeof(MachineInput));
        }

        private Advisory RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachine(IStore store)
        {
            var messageText = string.Empty;
            // Runs only for an RPMDirection master, but groups every input on the machine, this
            // one included, by type and channel.
            if (IsMaster && UseActiveRecord && machineInputType == MachineInputType.RPMDirection)
            {
                var MachineInpts = store.All(new MachineInput()).Where(input => input.machineId == this.machineId);
                var machInGroups = MachineInpts.GroupBy(input => new { input.MachineInputType, input.ChannelSourceId});
                foreach (var machInGroup in machInGroups)
                {
                    // The message is set when any pair of type and channel occurs more than once,
                    // whichever inputs form it. For example, two DiscreteInput records on one
                    // channel also set it on an RPMDirection master.
                    if (machInGroup.Count() > 1)
                    {
                        messageText = RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachineErrorText.Translate();
                    }
                }
                
            }

            return new Advisory(Id, "ChannelSourceId", messageText, RPMDirectionMachineInputTypeAssignedToOnlyOneInputSourceOnSameMachineError, typeof(MachineInput));
        }


        private Advisory InputSourcesMustBeOnSameMachineAsParentMachine(IStore store)
        {
            var messageText = string.Empty;

            // Unlike the other checks, this one runs without the UseActiveRecord condition.
            // Nothing is checked while either Id is Guid.Empty.
            if (this.IsMaster)
            {
                if (this.ChannelSourceId != Guid.Empty && this.MachineId != Guid.Empty)
                {
                    var machine = store.Single<Machine>(this.MachineId);
                    var channelSource = store.Single<ChannelRecordView>(this.ChannelSourceId);

                    // A missing channel view is reported through the defined-source message. A
                    // missing machine with an existing channel produces no message.
                    if (channelSource.IsNull())
                    {
                        // When the machine is missing as well, the machine asset is shown as empty.
                        messageText = string.Format(InputSourcesMustDefinedErrorText.Translate(), machine.IsNotNull() ? machine.MachineAsset : string.Empty);
                    }

                    else if (machine.IsNotNull() &&
                            machine.MachineAsset != channelSource.Train.TagName &&
                            machine.MachineAsset != channelSource.Case.TagName)
                    {
                        // The label is built from whichever tag names are present. Example: Train
                        // "T1 " and Case "C2" give "T1\C2", and an empty Train tag gives only
                        // "C2". The label is used only in the message text.
                        var source = "";
                        if (channelSource.Train.TagName.IsNullOrEmpty())
                        {
                            source = channelSource.Case.TagName.Trim();
                        }
                        else if (channelSource.Case.TagName.IsNullOrEmpty())
                        {
                            source = channelSource.Train.TagName.Trim();
                        }
                        else
                        {
                            source = channelSource.Train.TagName.Trim() + "\\" + channelSource.Case.TagName.Trim();
                        }

                        messageText = string.Format(InputSourcesMustBeOnSameMachineAsParentMachineErrorText.Translate(), machine.MachineAsset, channelSource.Channel.Name, source);
                    }
                }
            }

            return new Advisory(Id, "ChannelSourceId", messageText, InputSourcesMustBeOnSameMachineAsParentMachineError, typeof(MachineInput));
        }

        
        private Advisory RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachine(IStore store)
        {
            var messageText = string.Empty;
            // Mirrors the RPMDirection check for RPMSpeedRange masters and has the same
            // machine-wide grouping behaviour.
            if (IsMaster && UseActiveRecord && machineInputType == MachineInputType.RPMSpeedRange)
            {
                var MachineInpts = store.All(new MachineInput()).Where(input => input.machineId == this.machineId);
                var machInGroups = MachineInpts.GroupBy(input => new { input.MachineInputType, input.ChannelSourceId });
                foreach (var machInGroup in machInGroups)
                {
                    if (machInGroup.Count() > 1)
                    {
                        messageText = RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachineErrorText.Translate();
                    }
                }

            }

            return new Advisory(Id, "ChannelSourceId", messageText, RPMSpeedRangeInputTypeAssignedToOnlyOneInputSourceOnSameMachineError, typeof(MachineInput));
        }


        private Advisory InputNameUnique(IStore store)
        {
            var messageText = string.Empty;

            // Names are compared with ordinary string equality, so the comparison is
            // case-sensitive and two inputs with empty names also count as duplicates. Only other
            // inputs on the same machine are compared.
            if (IsMaster && UseActiveRecord)
            {
                var inputs = store.All(new MachineInput()).Where(input => input.machineId == this.machineId && input.Id != this.Id);
                foreach (var input in inputs)
                {
                    if (this.InputName == input.InputName)
                    {
                        messageText = InputNameUniqueErrorText.Translate();
                    }
                }
            }

            return new Advisory(Id, "InputName", messageText, InputNameUniqueError, typeof(MachineInput));
        }
        private Advisory InputHasSource(IStore store)
        {
            var messageText = string.Empty;

            if (IsMaster && UseActiveRecord)
            {
                // An empty Guid means the input is unassigned. Otherwise the channel has to exist
                // and be active, or the missing-source message is used instead.
                if (ChannelSourceId.IsNull() || ChannelSourceId == System.Guid.Empty)
                {
                    messageText = InputHasSourceErrorUnassignedText.Translate();
                }
                else
                {
                    var ch = store.All(new Channel()).FirstOrDefault(c => c.Id == this.ChannelSourceId);
                    if (ch.IsNull() || !ch.IsActive)
                    {
                        messageText = InputHasSourceErrorMissingText.Translate();
                    }
                }
            }

            return new Advisory(Id, "ChannelSourceId", messageText, InputHasSourceError, typeof(MachineInput));
        }
        private Advisory InputHasAtLeastOneStateBeyondDefault(IStore store)
        {
            var messageText = string.Empty;

            if (IsMaster && UseActiveRecord)
            {
                // Counts master states of the same machine whose Number is not 0, with state 0
                // treated as the default. The requirement therefore applies per machine and not
                // per input.
                var states = store.All(new MachineState())
                    .Where(x => x.IsMaster && x.MachineId == this.MachineId && x.Number != 0).ToList();

                if (states.Count == 0)
                {
                    messageText = InputHasAtLeastOneStateBeyondDefaultText.Translate();
                }
            }

            return new Advisory(Id, "MachineInputStates", messageText, InputHasAtLeastOneStateBeyondDefaultError, typeof(MachineInput));
        }
    }
}
