using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// The reply of a module to a Resource.SlotInformation request: the slot it sits in.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class SlotInformation : Record
    {
        private int slotNumber;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<SlotInformation>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public int SlotNumber
        {
            get { return slotNumber; }
            set { Set(ref slotNumber, value, nameof(SlotNumber)); }
        }
    }
}
