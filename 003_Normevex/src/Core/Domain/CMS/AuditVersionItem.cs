/*
 * Pairs a component name with a version string as a small record, both starting as string.Empty.
 * It implements INamed through Name and is the element type of AuditDataSummaryItem.Versions, so
 * it is serialized inside a summary under that list's tag 15.
 */
using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;


namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    [ProtoContract]
    [DataContract]
    public class AuditVersionItem : Record, INamed
    {
        private string name = string.Empty;
        private string version = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<AuditVersionItem>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string Version
        {
            get { return version; }
            set { Set(ref version, value, "Version"); }
        }
    }
}
