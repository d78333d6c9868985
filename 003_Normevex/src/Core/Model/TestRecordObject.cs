using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using ProtoBuf;

namespace Normevex.Core.Model
{
    /// <summary>
    /// A plain named record, such as the entry that stands for no choice at the top of a list.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class TestRecordObject : Record, INamed
    {
        private string name = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<TestRecordObject>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }
    }
}
