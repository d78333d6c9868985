/*
 * A protobuf-serializable record holding one test outcome: a slot number that starts at 1 and a
 * pass flag, both written through Set.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using ProtoBuf;
using System.Runtime.Serialization;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS
{
    [ProtoContract]
    public class CmTestDataResult : Record
    {
        int slotNumber = 1;
        bool testPassed;

        [DataMember, ProtoMember(1)]
        public int SlotNumber { get => slotNumber; set => Set(ref slotNumber, value); }

        [DataMember, ProtoMember(2)]
        public bool TestPassed { get => testPassed; set => Set(ref testPassed, value); }
    }
}
