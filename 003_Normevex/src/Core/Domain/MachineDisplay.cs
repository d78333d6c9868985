/*
 * Describes one machine display as a record: a tag name, a display order and the channels keyed by
 * Guid, plus a channel used for overall states. Whether the tag-name format is shown depends on
 * both a stored flag and whether a tag name exists.
 */
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using SubSonic.SqlGeneration.Schema;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    public class MachineDisplay : Record
    {
        private Channel overallStatesChannel;
        private bool showTagNameFormat = false;

        public MachineDisplay()
        {
            // Starts with an empty dictionary so IsNotSinglePhaseTriggerChannel can read
            // Channels.Values on a new instance.
            Channels = new Dictionary<System.Guid, Channel>();
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<MachineDisplay>(this);
        }

        [DataMember, SubSonicIgnore]
        public Dictionary<System.Guid,Channel> Channels {get; set;}
        [DataMember]
        public string TagName {get; set;}

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public bool IsNotSinglePhaseTriggerChannel
        {
            // True for zero channels, for two or more, or for one channel that is not a phase
            // trigger; false only when exactly one channel exists and it is a phase trigger.
            get => !(Channels.Values.Count == 1 && Channels.Values.First().IsPhaseTrigger());
        }
        [DataMember]
        public int Order {get; set;}

        [DataMember, SubSonicIgnore]
        public Channel OverallStatesChannel
        {
            get { return overallStatesChannel; }
            set { Set(ref overallStatesChannel, value); }
        }

        [DataMember, SubSonicIgnore]
        public bool ShowTagNameFormat
        {
            get
            {
                // if a name has been explicitly set for the machine display, then show the name format
                return TagName.IsNotNullOrEmpty() || showTagNameFormat;
            }
            set
            {
                // While TagName is non-empty the getter returns true regardless, so storing false
                // has no visible effect until TagName is cleared.
                Set(ref showTagNameFormat, value);
            }
        }

        public override string ToString()
        {
            // Returns TagName as is, which is null until a name is assigned.
            return TagName;
        }
    }
}
