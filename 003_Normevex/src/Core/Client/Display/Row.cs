/*
 * Stores a serializable row record that groups child records under a tag name and an
 * overall-states channel. The children, tag name and channel are written as protobuf members 1 to
 * 3, and the tag name and channel setters go through Set.
 */
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using ProtoBuf;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Client.Display{
    [ProtoContract]
    public class Row : Record{
        public Row(){
            Children = new List<Record>();
        }

        [DataMember, ProtoMember(1)]
        public List<Record> Children { get; set; }
		
        [DataMember, ProtoMember(2)]
        private string tagName = string.Empty;
        public string TagName{
            get => tagName;
            set => Set(ref tagName, value);
        }
		
		[DataMember, ProtoMember(3)]
        private Channel overallStatesChannel;
        public Channel OverallStatesChannel{
            get => overallStatesChannel;
            set => Set(ref overallStatesChannel, value);
        }

        [DataMember, SubSonicIgnore]
        public bool ShowTagNameFormat{
            get {
                // A non-empty tag name always turns the tag-name format on; the stored flag
                // decides only when the tag name is null or empty.
                if (TagName.IsNotNullOrEmpty()) return true;
                return showTagNameFormat;
            }
            set => Set(ref showTagNameFormat, value);
        }

        private bool showTagNameFormat;

        /// <summary>
        /// Returns the tag name, which is empty by default.
        /// </summary>
        public override string ToString() => TagName;
    }
}
