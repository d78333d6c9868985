/*
 * Defines a machine record whose serialized fields cover master and module links, a change delay,
 * a tag asset, a navigation path and a zero-based number. Machines whose MasterId equals their own
 * Id count as masters. AvailableTags offers tags not taken by any master. The validators from
 * GetValidations check the asset name, channel tag pairing and navigation path. GetBranch gathers
 * a machine's related state, input and group records from a repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using ProtoBuf;

namespace Setpoint.Core.Domain
{
    [ProtoContract]
    public class Machine : Record,IViewSelectable,IStateRecord
    {

        /// <summary>
        /// Error codes and translation keys handed to the Advisory objects built by the validators
        /// below; the Text keys go through Translate first.
        /// </summary>
        public const string MachineHasNameError = "MachineHasNameError";
        public const string MachineHasNameErrorText = "MachineHasNameErrorText";
        public const string OneMachinePerChannelError = "OneMachinePerChannelError";
        public const string OneMachinePerChannelErrorText = "OneMachinePerChannelErrorText";

        public const string MachineHasCMSNaviagationPathError = "MachineHasCMSNaviagationPathError";
        public const string MachineHasCMSNaviagationPathText = "MachineHasCMSNaviagationPathText";

        Guid masterId = Guid.Empty;
        Guid moduleId = Guid.Empty;

        private float changedelay_ms;

        /// <summary>
        /// ProtoMember numbers fix each property's protobuf field tag, so renumbering them would
        /// stop previously serialized machines reading back into the same properties.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid MasterId {
            get { return masterId; }
            set { Set(ref masterId, value, "MasterId"); }
        }
 
        [DataMember]
        [ProtoMember(2)]
        public Guid ModuleId
        {
            get { return moduleId; }
            set { Set(ref moduleId, value, "ModuleId"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public float ChangeDelayMS {
            get { return changedelay_ms; }
            set { Set(ref changedelay_ms, value, "ChangeDelayMS"); }
        }

        string machineAsset = string.Empty;

        [DataMember]
        [ProtoMember(4)]
        public string MachineAsset
        {
            get
            {
                return machineAsset;
            }
            set { Set(ref machineAsset, value, "MachineAsset"); }
        }

        string cmsNavigationPath = String.Empty;

        [DataMember]
        [ProtoMember(5)]
        [Length(maximum: 500)]
        public string CMSNavigationPath
        {
            get { return cmsNavigationPath; }
            set { Set(ref cmsNavigationPath, value, "CMSNavigationPath"); }
        }

        private int machineNumber = 0;

        [DataMember]
        [ProtoMember(6)]
        public int MachineNumber
        {
            get { return machineNumber; }
            set { Set(ref machineNumber, value, "MachineNumber"); }
        }

        /// <summary>
        /// One-based view of the zero-based MachineNumber: a UI value of 3 stores 2, and a stored 0
        /// displays as 1.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public int MachineNumberUI {
            get { return machineNumber + 1; }
            set { machineNumber = value - 1; }
        }


        /// <summary>
        /// Exposes the record Id under a machine-specific name; assignments are ignored.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public Guid MachineId {
            get { return Id; }
            set {  }
        }

        [IgnoreDataMember]
        public IEnumerable<Tag> AvailableTags
        {
            // Returns an empty list unless UseActiveRecord is set; otherwise builds the selectable
            // tag list from the store.
            get
            {
                IEnumerable<Tag> retVal = new List<Tag>();
                if (UseActiveRecord)
                {
                    // Masters are machines whose MasterId equals their own Id; their MachineAsset
                    // values mark tags as taken.
                    var allMasterMachines = Store.All<Machine>(new Machine()).Where(mach => mach.Id == mach.MasterId);

                    var allTags = Tag.GetDistinctTags(Store.All<Tag>(new Tag())).ToList();
                    var tags =  allTags.Where(tag => tag.TagName == machineAsset);

                    var allUsedTags = allTags.Where(tag => allMasterMachines.Any(mach => mach.MachineAsset == tag.TagName)).ToList();


                    // Keeps tags no master uses and drops any existing placeholder entry so it
                    // appears only once; e.g. tags A, B, C with a master on B leave A and C.
                    var unassignedTags = allTags.Where(at => !allUsedTags.Any(tag => at.TagName == tag.TagName) && at.TagName != "UnassignedComboBoxOption".Translate()).ToList();
                    unassignedTags.Append(tags);
                    // The translated placeholder goes first, giving [placeholder, A, C] in that
                    // example.
                    unassignedTags.Insert(0, new Tag() { TagName = "UnassignedComboBoxOption".Translate() });

                    retVal = unassignedTags;
                    

                }
                return retVal;
            }
            set { Cache(value); }
        }

        

        /// <summary>
        /// Adds the asset and navigation path to the base search text; the base call receives empty
        /// criteria rather than the one passed in.
        /// </summary>
        public override string ToSearchString(string criteria)
        {
            var channel = string.Empty;
            try
            {
                channel += MachineAsset + " ";
                channel += cmsNavigationPath;
            }
            catch (Exception ex) { ex.Log(ex.Message); }
            return base.ToSearchString("") + " " + channel;
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ViewName { get; set; }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool IsMaster {
            get { return Id == MasterId; }
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Machine>(this);
        }

        /// <summary>
        /// Loads the machine by Id and starts the list with it. It then passes in its MachineState
        /// rows, the StateDefinition rows whose StateId matches each state, its StateDefinitionLine
        /// rows, its MachineInput rows and the GroupLine rows tied to each input.
        /// </summary>
        public override IList<Record> GetBranch(IRepository repository)
        {
            var machine = repository.Single<Machine>(Id);
            var branch = new List<Record>() { machine };
            var allStates = repository.All<StateDefinition>();
            var machineStates = repository.All<MachineState>().Where(c => c.MachineId == machine.Id);
            branch.Append(machineStates);
            foreach (var state in machineStates)
            {
                var conditions = allStates.Where(sl => sl.StateId == state.Id);
                branch.Append(conditions);
            }

            var allStateDefs = repository.All<StateDefinitionLine>();
            if (allStateDefs.Any())
            {
                var stateConditions = allStateDefs.Where(ll => ll.MachineId == machine.Id);
                branch.Append(stateConditions);
            }

            
            var machineInputs = repository.All<MachineInput>();
            if (machineInputs.Any())
            {
                var inputs = machineInputs.Where(input => input.MachineId == machine.Id);
                branch.Append(inputs);

                var grouplines = repository.All<GroupLine>();
                if (grouplines.Any())
                {
                    foreach (var machineInput in inputs)
                    {
                        // Group lines match on the input's MasterId rather than its Id, and on
                        // this machine's ModuleId.
                        var groups = grouplines.Where(gl => gl.MachineInputId == machineInput.MasterId && gl.ModuleId == ModuleId);
                        branch.Append(groups);
                    }
                }
                
            }

            return branch;
        }

        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var retVal = new List<Func<IStore, Advisory>>();

            // Validators are supplied only when UseActiveRecord is set, otherwise the list is
            // empty; the machine's own checks come before the base validations.
            if (this.UseActiveRecord)
            {
                retVal.Append(MachineHasName);
                retVal.Append(OneMachinePerChannel);
                retVal.Append(MachineHasCMSNavigationPath);
                retVal.Append(base.GetValidations());
            }
            return retVal;
        }

        /// <summary>
        /// Reports an error when a channel view has differing, non-empty Train and Case tags that
        /// are both assets of master machines; e.g. Train X and Case Y, each owned by a master,
        /// trigger it. Empty advisory text means the check passed.
        /// </summary>
        Advisory OneMachinePerChannel(IStore store)
        {
            var retVal = string.Empty;

            var machines = store.All<Machine>(new Machine()).Where(mach => mach.Id == mach.MasterId).ToList();

            foreach (var channelView in store.All<ChannelRecordView>(new ChannelRecordView()))
            {
                if (channelView.Train.TagName != channelView.Case.TagName && channelView.Train.TagName.IsNotNullOrEmpty() && channelView.Case.TagName.IsNotNullOrEmpty() 
                    && machines.FirstOrDefault(mach => mach.MachineAsset == channelView.Train.TagName).IsNotNull() && machines.FirstOrDefault(mach => mach.MachineAsset == channelView.Case.TagName).IsNotNull())
                {
                    retVal = OneMachinePerChannelErrorText.Translate();
                    break;
                }
            }

            return new Advisory(Id, "MachineAsset", retVal, OneMachinePerChannelError, typeof(Machine));
        }

        Advisory MachineHasName(IStore store)
        {
            var retVal = string.Empty;

            // Fails on a blank asset, the translated placeholder text, or an asset absent from
            // AvailableTags.
            if (string.IsNullOrWhiteSpace(MachineAsset) || MachineAsset.IsNullOrEmpty() || String.Compare(MachineAsset, "UnassignedComboBoxOption".Translate()) == 0
                || !AvailableTags.Any(tag => tag.TagName == MachineAsset))
            {
                // Only master machines receive the error text; non-masters get an advisory with
                // empty text.
                if (Id == MasterId)
                    retVal = MachineHasNameErrorText.Translate();
            }

            return new Advisory(Id, "MachineAsset", retVal, MachineHasNameError, typeof(Machine));
        }


        Advisory MachineHasCMSNavigationPath(IStore store)
        {
            var retVal = string.Empty;

            // A blank or whitespace path fails, again only for masters.
            if (CMSNavigationPath.IsNullOrEmpty() || string.IsNullOrWhiteSpace(CMSNavigationPath))
            {
                if (Id == MasterId)
                    retVal = MachineHasCMSNaviagationPathText.Translate();
            }

            return new Advisory(Id, "CMSNavigationPath", retVal, MachineHasCMSNaviagationPathError, typeof(Machine));
        }
    }
}
