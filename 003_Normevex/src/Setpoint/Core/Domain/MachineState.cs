/*
 * Represents one numbered state of a machine as a persisted, protobuf-serializable record, and
 * checks it against the other states and state definitions held in the store.
 * GetConsolidatedValidations collects five store-querying checks, and only when the state is
 * enabled. Each check returns an Advisory that gets an empty message when it passes. Apart from
 * the enabled-state check, the checks act only on master records (Id equal to MasterId) with a
 * non-zero Number. GetValidations returns one "StatesValidations" validation carrying the text
 * that Advisory.RunConsolidatedValidations produces. The ambiguity check compares this state's
 * limits with those of every other enabled master state of the same machine, through
 * CompareStateDefinitions run in both directions.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace Setpoint.Core.Domain
{
    /// <summary>
    /// The ProtoMember numbers below identify each value in the serialized stream, so renumbering
    /// or reusing one makes previously serialized states read into the wrong members.
    /// </summary>
    [ProtoContract]
    public class MachineState : Record, IStateRecord
    {
        #region Private members

        #region Constants

        /// <summary>
        /// Constants ending in Error are passed to Advisory as the validation identifier, and those
        /// ending in Text are translation keys turned into the message with Translate; every value
        /// equals its constant's name.
        /// </summary>
        public const string ActiveStateHasAtLeastOneInputError = "ActiveStateHasAtLeastOneInputError";
        public const string ActiveStateHasAtLeastOneInputErrorText = "ActiveStateHasAtLeastOneInputErrorText";
        public const string DefinitionsDoNotContradictError = "DefinitionsDoNotContradictError";
        public const string DefinitionsDoNotContradictErrorText = "DefinitionsDoNotContradictErrorText";
        /// <summary>
        /// DefinitionsDoNotContradict chooses among these five texts according to the limit type
        /// and how two limits on the same input conflict.
        /// </summary>
        public const string DefinitionsDoNotContradict_CanOnlyHaveOneEqualErrorText = "DefinitionsDoNotContradict_CanOnlyHaveOneEqualErrorText";
        public const string DefinitionsDoNotContradict_CannotHaveMoreThanOneMinOperationEqualErrorText = "DefinitionsDoNotContradict_CannotHaveMoreThanOneMinOperationEqualErrorText";
        public const string DefinitionsDoNotContradict_CannotHaveMoreThanOneMaxOperationEqualErrorText = "DefinitionsDoNotContradict_CannotHaveMoreThanOneMaxOperationEqualErrorText";
        public const string DefinitionsDoNotContradict_CannotHaveMaxLessThanMinValueEqualErrorText = "DefinitionsDoNotContradict_CannotHaveMaxLessThanMinValueEqualErrorText";
        public const string DefinitionsDoNotContradict_CannotHaveMinLessThanMaxValueEqualErrorText = "DefinitionsDoNotContradict_CannotHaveMinLessThanMaxValueEqualErrorText";
        public const string StateIsNotAmbiguousError = "StateIsNotAmbiguousError";
        /// <summary>
        /// The three ambiguity texts distinguish "no shared inputs", "every shared limit identical"
        /// and "ranges overlap with nothing else to tell the states apart".
        /// </summary>
        public const string StateIsNotAmbiguousErrorNoCommonInputsText = "StateIsNotAmbiguousErrorNoCommonInputsText";
        public const string StateIsNotAmbiguousErrorNoDistinguishingConditionsText = "StateIsNotAmbiguousErrorNoDistinguishingConditionsText";
        public const string StateIsNotAmbiguousErrorIsAmbiguousText = "StateIsNotAmbiguousErrorIsAmbiguousText";
        public const string StateNumbersAreUniqueError = "StateNumbersAreUniqueError";
        public const string StateNumbersAreUniqueErrorText = "StateNumbersAreUniqueErrorText";
        public const string MachineHasAtLeastOneEnabledStateError = "MachineHasAtLeastOneEnabledStateError";
        public const string MachineHasAtLeastOneEnabledStateErrorText = "MachineHasAtLeastOneEnabledStateErrorText";
        /// <summary>
        /// The checks below skip states whose Number is 0 by comparing against the literal 0, so
        /// changing this constant does not change them.
        /// </summary>
        public const int DefaultStateNumber = 0;

        #endregion Constants

        /// <summary>
        /// Validations compare a state only with other states that have the same MachineId.
        /// </summary>
        private Guid machineId = Guid.Empty;
        private int number;
        private bool stateEnabled;
        private string stateName = String.Empty;
        /// <summary>
        /// A record counts as a master when MasterId equals its own Id; the store queries in the
        /// checks consider only master records.
        /// </summary>
        private Guid masterId = Guid.Empty;
        /// <summary>
        /// 255L &lt;&lt; 24 is 4278190080 (0xFF000000): only the top byte is set and the lower
        /// three are zero.
        /// </summary>
        private long selectedColor = 255L << 24; // opaque black
        private int numberIndex;

        #endregion Private members

        #region Public properties

        [DataMember]
        [ProtoMember(1)]
        public Guid MachineId
        {
            get
            {
                return machineId;
            }
            set
            {
                Set(ref machineId, value);
            }
        }

        [DataMember]
        [ProtoMember(2)]
        public int Number
        {
            get
            {
                return number;
            }
            set
            {
                Set(ref number, value);
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public bool StateEnabled
        {
            get
            {
                return stateEnabled;
            }
            set
            {
                Set(ref stateEnabled, value);
            }
        }

        /// <summary>
        /// Used by the Length attribute on StateName, so the stored name is declared with a length
        /// of 25.
        /// </summary>
        public const int NameLength = 25;

        [DataMember]
        [ProtoMember(4)]
        [Length(NameLength)]
        public string StateName
        {
            get
            {
                return stateName;
            }
            set
            {
                Set(ref stateName, value);
            }
        }

        #region Master-slave fields
        [DataMember]
        [ProtoMember(5)]
        public Guid MasterId
        {
            get
            {
                return masterId;
            }
            set
            {
                Set(ref masterId, value);
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool IsMaster
        {
            get
            {
                // The validation methods repeat this Id == MasterId test inline, so changing it
                // here does not change what they treat as a master.
                return Id == MasterId;
            }
        }
        #endregion

        #region Color fields
        [DataMember]
        [ProtoMember(6)]
        public long Color
        {
            get
            {
                return selectedColor;
            }
            set
            {
                Set(ref selectedColor, value);
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string ColorString
        {
            get
            {
                // Returns the decimal text of the stored long, for example "4278190080" for the
                // default colour; the setter discards any value.
                return selectedColor.ToString();
            }
            set
            {
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public object BrushColor
        {
            get
            {
                // Passes the stored long, not a string, to the converter with SolidColorBrush as
                // the target type, then casts the result; the setter ignores assignments.
                StringColorConverter converter = new StringColorConverter();
                return (Color)converter.Convert(Color, typeof(SolidColorBrush), null, null);
            }
            set
            {
            }
        }
        #endregion

        [DataMember]
        [ProtoMember(7)]
        public int NumberIndex
        {
            get
            {
                return numberIndex;
            }
            set
            {
                Set(ref numberIndex, value);
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string AlertName
        {
            // This and the next three names are a translated prefix, a space and the raw
            // stateName; they are recomputed on every read, and their setters discard values.
            get { return "Alert".Translate() + " " + stateName; }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string DangerName
        {
            get { return "Danger".Translate() + " " + stateName; }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string UnderAlertName
        {
            get { return "UnderAlert".Translate() + " " + stateName; }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string UnderDangerName
        {
            get { return "UnderDanger".Translate() + " " + stateName; }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string AlertEnabledName
        {
            // Same as the plain names, with a space and the translated "Enabled" appended at the
            // end.
            get { return "Alert".Translate() + " " + stateName + " " + "Enabled".Translate(); }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string DangerEnabledName
        {
            get { return "Danger".Translate() + " " + stateName + " " + "Enabled".Translate(); }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string UnderAlertEnabledName
        {
            get { return "UnderAlert".Translate() + " " + stateName + " " + "Enabled".Translate(); }
            set { }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string UnderDangerEnabledName
        {
            get { return "UnderDanger".Translate() + " " + stateName + " " + "Enabled".Translate(); }
            set { }
        }

        #endregion Public properties

        #region Private methods

        protected override IQueryableRecord GetQuery()
        {
            // Queries for this record go through the generic RecordQuery bound to this instance.
            return new RecordQuery<MachineState>(this);
        }

        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            // RunConsolidatedValidations is evaluated here, when GetValidations is called. The
            // returned function only wraps that already-computed text, so it does not rerun the
            // checks when invoked.
            return new List<Func<IStore, Advisory>>
            {
                this.ConsolidatedValidation("StatesValidations", Advisory.RunConsolidatedValidations(this, Store), "StatesValidations")
            };
        }

        public override IList<Func<IStore, Advisory>> GetConsolidatedValidations()
        {
            // If StateEnabled is false, none of the five checks is added and a disabled state
            // yields an empty list.
            var validations = new List<Func<IStore, Advisory>>();

            this.AddConsolidatedValidation(this.ActiveStateHasAtLeastOneInput, validations, StateEnabled);
            this.AddConsolidatedValidation(this.DefinitionsDoNotContradict, validations, StateEnabled);
            this.AddConsolidatedValidation(this.StateIsNotAmbiguous, validations, StateEnabled);
            this.AddConsolidatedValidation(this.StateNumbersAreUnique, validations, StateEnabled);
            this.AddConsolidatedValidation(this.MachineHasAtLeastOneEnabledState, validations, StateEnabled);

            return validations;
        }

        /// <summary>
        /// Only a master record checks whether its machine has at least one enabled master state
        /// with a non-zero number; a non-master always passes with an empty message.
        /// </summary>
        private Advisory MachineHasAtLeastOneEnabledState(IStore store)
        {
            string message = string.Empty;

            if (Id == MasterId)
            {
                // Every stored MachineState is loaded and then filtered in memory to the master
                // records of this machine.
                var channelsMaster = store.All(new MachineState()).ToList()
                                                                   .Where(x => x.Id == x.MasterId && x.MachineId == this.MachineId && x.number != 0)
                                                                   .ToList();

                var existsAnyEnabled = channelsMaster.Any(x => x.StateEnabled);

                if (!existsAnyEnabled)
                {
                    message = MachineHasAtLeastOneEnabledStateErrorText.Translate();
                }
            }

            // Unlike the other checks, this advisory names "ChannelSourceId" and the MachineInput
            // type as its target.
            return new Advisory(Id, "ChannelSourceId", message, MachineHasAtLeastOneEnabledStateError, typeof(MachineInput));
        }

        /// <summary>
        /// Flags an enabled master state whose Number is shared by another master state of the same
        /// machine.
        /// </summary>
        private Advisory StateNumbersAreUnique(IStore store)
        {
            var message = string.Empty;

            if (StateEnabled && Id == MasterId && number != 0)
            {
                var states = store.All(new MachineState()).ToList().Where(x => x.MachineId == this.MachineId).ToList();
                var statesMaster = states.Where(x => x.Id == x.MasterId).ToList();

                // The count includes this state itself, so a value above 1 means a duplicate; with
                // master states numbered 1, 2 and 2, each state numbered 2 counts 2 and gets the
                // error.
                var repeated = statesMaster.Where(x => x.Number == this.Number).Count();

                if (repeated > 1)
                {
                    message = StateNumbersAreUniqueErrorText.Translate();
                }
            }

            return new Advisory(Id, PropertyExtractor.GetPropertyName(() => Id), message, StateNumbersAreUniqueError, typeof(MachineState));
        }

        /// <summary>
        /// An enabled master state with a non-zero number must have at least one StateDefinition
        /// pointing at it whose IsDefinedValue is true.
        /// </summary>
        private Advisory ActiveStateHasAtLeastOneInput(IStore store)
        {
            string message = string.Empty;

            if (StateEnabled && Id == MasterId && number != 0)
            {
                var existsActiveLimits = store.All(new StateDefinition())
                                              .Where(lim => lim.StateId == Id && lim.IsDefinedValue)
                                              .Any();

                if (!existsActiveLimits)
                {
                    message = ActiveStateHasAtLeastOneInputErrorText.Translate();
                }
            }

            return new Advisory(Id, PropertyExtractor.GetPropertyName(() => Id), message, ActiveStateHasAtLeastOneInputError, typeof(MachineState));
        }

        /// <summary>
        /// Checks pairs of this state's defined limits that target the same machine input for
        /// conflicting types or values.
        /// </summary>
        private Advisory DefinitionsDoNotContradict(IStore store)
        {
            string message = string.Empty;

            if (StateEnabled && Id == MasterId && number != 0)
            {
                var items = store.All(new StateDefinition()).Where(lim => lim.StateId == Id && lim.IsDefinedValue);

                foreach (var limit in items)
                {
                    // These are the other defined limits on the same input as the current one,
                    // excluding the limit itself by Id.
                    var repeatedItems = items.Where(i => i.Id != limit.Id && i.MachineInputId == limit.MachineInputId);

                    if (repeatedItems.Any())
                    {
                        foreach (var repeated in repeatedItems)
                        {
                            // Each conflict overwrites message, so when several conflicts exist
                            // only the text of the last one found is reported.
                            switch (limit.DefinitionType)
                            {
                                case DefinitionType.DefinitionTypeEqual:
                                    {
                                        // A limit of the Equal type conflicts with any second
                                        // limit on the same input, whatever that limit's type or
                                        // value.
                                        message = DefinitionsDoNotContradict_CanOnlyHaveOneEqualErrorText.Translate();

                                        break;
                                    }
                                case DefinitionType.DefinitionTypeMin:
                                    {
                                        if (repeated.DefinitionType == limit.DefinitionType)
                                        {
                                            message = DefinitionsDoNotContradict_CannotHaveMoreThanOneMinOperationEqualErrorText.Translate();
                                        }

                                        // A limit on the same input with a lower value than a Min
                                        // is an error; for example, Min 10 with Max 5 is flagged
                                        // when the Min is processed.
                                        if (repeated.DefinitionValue < limit.DefinitionValue)
                                        {
                                            message = DefinitionsDoNotContradict_CannotHaveMaxLessThanMinValueEqualErrorText.Translate();
                                        }

                                        break;
                                    }
                                case DefinitionType.DefinitionTypeMax:
                                    {
                                        if (repeated.DefinitionType == limit.DefinitionType)
                                        {
                                            message = DefinitionsDoNotContradict_CannotHaveMoreThanOneMaxOperationEqualErrorText.Translate();
                                        }

                                        // A limit on the same input whose value is at or above a
                                        // Max is an error. For example, Min 5 with Max 5 passes
                                        // the Min test (5 < 5 is false) but fails here (5 >= 5).
                                        if (repeated.DefinitionValue >= limit.DefinitionValue)
                                        {
                                            message = DefinitionsDoNotContradict_CannotHaveMinLessThanMaxValueEqualErrorText.Translate();
                                        }

                                        break;
                                    }
                            }
                        }
                    }
                }
            }

            return new Advisory(Id, PropertyExtractor.GetPropertyName(() => Id), message, DefinitionsDoNotContradictError, typeof(MachineState));
        }

        private Advisory StateIsNotAmbiguous(IStore store)
        {
            string message = string.Empty;

            // Only for active states and for masters
            if (StateEnabled && Id == MasterId && number != 0)
            {
                // These are the other enabled master states of the same machine with a non-zero
                // number; this state is excluded by Id.
                List<MachineState> otherMachineStates = store.All(new MachineState()).ToList()
                                                             .Where(x => x.MachineId == MachineId)
                                                             .Where(x => x.Id != this.Id && x.StateEnabled && x.Id == x.MasterId && x.Number != 0)
                                                             .ToList();

                // This state's defined limits are loaded once and reused for every comparison in
                // the loop.
                List<StateDefinition> myLimits = store.All(new StateDefinition()).Where(x => x.StateId == this.Id && x.IsDefinedValue).ToList();

                foreach (MachineState otherState in otherMachineStates)
                {
                    // Keeps only the other state's defined limits on inputs for which this state
                    // also has a limit.
                    List<StateDefinition> otherStateCommonLimits =
                        store.All(new StateDefinition()).Where(x => x.StateId == otherState.Id && x.IsDefinedValue
                            && myLimits.Any(lim => lim.MachineInputId == x.MachineInputId)).ToList();

                    if (!otherStateCommonLimits.Any())
                    {
                        // Sharing no inputs is reported as ambiguity; the message being non-empty
                        // then stops the loop below.
                        message = StateIsNotAmbiguousErrorNoCommonInputsText.Translate();
                    }
                    else
                    {
                        //Don't compare my definitions that are not related to the common ones.
                        List<StateDefinition> stateCommonLimits =
                            myLimits.Where(x => otherStateCommonLimits.Any(y => x.MachineInputId == y.MachineInputId)).ToList();

                        // The comparison runs in both directions, because CompareStateDefinitions
                        // only tests the first list's limits against the second. The reverse runs
                        // only when the first direction finds nothing.
                        message = CompareStateDefinitions(stateCommonLimits, otherStateCommonLimits);

                        if (message.IsNullOrEmpty())
                        {
                            message = CompareStateDefinitions(otherStateCommonLimits, stateCommonLimits);
                        }
                    }

                    // Each iteration overwrites message, so the loop stops at the first other
                    // state that produces a non-empty result, and that result is the one reported.
                    if (message.IsNotNullOrEmpty()) break;
                }
            }

            return new Advisory(Id, PropertyExtractor.GetPropertyName(() => Id), message, StateIsNotAmbiguousError, typeof(MachineState));
        }

        /// <summary>
        /// Walks the first list's limits and compares each one with the second list. It returns the
        /// no-distinguishing text when every limit matches exactly. It returns the ambiguous text
        /// when some range contains another state's value and no Equal limit met a differing
        /// restriction. Otherwise it returns an empty string.
        /// </summary>
        private string CompareStateDefinitions(List<StateDefinition> stateCommonLimits, List<StateDefinition> otherStateCommonLimits)
        {
            string message = "";
            int matchCount = 0;
            bool hasMoreRestrictions = false;
            bool hasOverlappingRanges = false;

            foreach (var limit in stateCommonLimits)
            {
                // An Equal limit keeps this single-point range; only Min and Max limits widen it
                // below.
                Range<float> limitRange = new Range<float>(limit.DefinitionValue, limit.DefinitionValue);

                if (limit.DefinitionType == DefinitionType.DefinitionTypeMin)
                {
                    // A Min is paired with a Max on the same input from the same list to form a
                    // closed range.
                    var correspondingMaxRestriction = stateCommonLimits.FirstOrDefault(x => x.DefinitionType == DefinitionType.DefinitionTypeMax &&
                                                                                            x.MachineInputId == limit.MachineInputId);

                    if (correspondingMaxRestriction.IsNotNull())
                    {
                        limitRange = new Range<float>(limit.DefinitionValue, correspondingMaxRestriction.DefinitionValue);
                    }
                    else
                    {
                        // With no matching Max, the range runs from the Min up to float.MaxValue.
                        limitRange = new Range<float>(limit.DefinitionValue, float.MaxValue);
                    }
                }
                else if (limit.DefinitionType == DefinitionType.DefinitionTypeMax)
                {
                    var correspondingMinRestriction = stateCommonLimits.FirstOrDefault(x => x.DefinitionType == DefinitionType.DefinitionTypeMin &&
                                                                                            x.MachineInputId == limit.MachineInputId);

                    if (correspondingMinRestriction.IsNotNull())
                    {
                        limitRange = new Range<float>(correspondingMinRestriction.DefinitionValue, limit.DefinitionValue);
                    }
                    else
                    {
                        // With no matching Min, the range runs from float.MinValue up to the Max.
                        limitRange = new Range<float>(float.MinValue, limit.DefinitionValue);
                    }
                }

                // Matches exactly to one of the other limits
                if (otherStateCommonLimits.FirstOrDefault(x => x.MachineInputId == limit.MachineInputId &&
                                                               x.DefinitionType == limit.DefinitionType &&
                                                               x.DefinitionValue == limit.DefinitionValue).IsNotNull())
                {
                    // An exact match has the same input, type and value in the other list, and
                    // adds nothing that distinguishes the states.
                    matchCount++;
                }
                else
                {
                    // These are all of the other state's limits on this input, of any type.
                    var restrictions = otherStateCommonLimits.Where(x => x.MachineInputId == limit.MachineInputId).ToList();

                    // Range limit (min or max)
                    if (limit.DefinitionType == DefinitionType.DefinitionTypeMax || limit.DefinitionType == DefinitionType.DefinitionTypeMin)
                    {
                        // Check for overlapping
                        foreach (var cl in restrictions)
                        {
                            // A value on the same input counts as overlapping only when it lies
                            // strictly inside the range. For example, with this state at Min 10
                            // and Max 20, another state's Min 15 overlaps, but a Min 20 or 25 does
                            // not.
                            if (cl.DefinitionValue < limitRange.End && cl.DefinitionValue > limitRange.Start)
                            {
                                hasOverlappingRanges = true;
                            }
                        }
                    }
                    // Specific limit (equal)
                    else if (restrictions.Any())
                    {
                        // An Equal limit that is not matched exactly, facing any restriction on
                        // the same input, counts as distinguishing the states.
                        hasMoreRestrictions = true;
                    }
                }
            }

            // When every limit in the first list matched exactly, nothing separates the two
            // states.
            if (matchCount == stateCommonLimits.Count)
            {
                message = StateIsNotAmbiguousErrorNoDistinguishingConditionsText.Translate();
            }
            else if (hasOverlappingRanges == true && hasMoreRestrictions == false)
            {
                // Continuing the example: Min 10 and Max 20 against Min 15 flags both limits as
                // overlapping, and with no Equal-based difference the states are ambiguous.
                // Against Min 25 neither direction flags anything, and the result is empty.
                message = StateIsNotAmbiguousErrorIsAmbiguousText.Translate();
            }

            // An empty string tells StateIsNotAmbiguous that this direction found the states
            // distinguishable.
            return message;
        }

        private Func<IStore, Advisory> ConsolidatedValidation(string property, string consolidatedMessages, string validation)
        {
            // The store argument is ignored; the function always reports the message text captured
            // when it was created.
            return (store) => Advisory.Create(Id, property, consolidatedMessages, validation, typeof(MachineState));
        }

        private void AddConsolidatedValidation(Func<IStore, Advisory> validation, IList<Func<IStore, Advisory>> list, bool configured)
        {
            // Only validations whose flag is true are added, which is how
            // GetConsolidatedValidations gates all its checks on StateEnabled.
            if (configured)
            {
                list.Add(validation);
            }
        }
        #endregion Private methods
    }
}
