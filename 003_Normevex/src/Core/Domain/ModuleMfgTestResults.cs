/*
 * Holds one module's manufacturing test outcome, keyed by slot number. It records flags for
 * whether the group line and PT tests ran, and raw unsigned result codes for those tests and for
 * node voltage. The slot number and the two performed flags are Required protobuf fields; the
 * result codes are optional, and SubSonic ignores every property.
 */
using System.Runtime.Serialization;
using ProtoBuf;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [ProtoContract]
    public class ModuleMfgTestResults : Record
    {
        private int slotNumber;
        private bool groupLineTestPerformed;
        private uint groupLineTestResult;
        private bool ptTestPerformed;
        private uint pPtTestResult;
        private uint nodeVoltageTestResult;

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(1, Options = MemberSerializationOptions.Required)]
        public int SlotNumber
        {
            get { return slotNumber; }
            set { Set(ref slotNumber, value, "SlotNumber"); }
        }

        /// <summary>
        /// The performed flags are always written, while a result code absent from a message is
        /// left at zero on a new instance.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(2, Options = MemberSerializationOptions.Required)]
        public bool GroupLineTestPerformed
        {
            get { return groupLineTestPerformed; }
            set { Set(ref groupLineTestPerformed, value, "GroupLineTestPerformed"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(3)]
        public uint GroupLineTestResult
        {
            get { return groupLineTestResult; }
            set { Set(ref groupLineTestResult, value, "GroupLineTestResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(4, Options = MemberSerializationOptions.Required)]
        public bool PtTestPerformed
        {
            get { return ptTestPerformed; }
            set { Set(ref ptTestPerformed, value, "PtTestPerformed"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(5)]
        public uint PtTestResult
        {
            // Backed by the field pPtTestResult, while Set receives the property name
            // PtTestResult.
            get { return pPtTestResult;}
            set { Set(ref pPtTestResult, value, "PtTestResult"); }
        }

        [DataMember]
        [SubSonicIgnore]
        [ProtoMember(6)]
        public uint NodeVoltageTestResult
        {
            get { return nodeVoltageTestResult; }
            set { Set(ref nodeVoltageTestResult, value, "NodeVoltageTestResult"); }
        }
    }
}
