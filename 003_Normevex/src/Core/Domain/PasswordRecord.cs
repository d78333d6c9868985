using System;
using System.Runtime.Serialization;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// One password of a module, exchanged with the device as the Passwords resource; Type holds a
    /// PasswordType value.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class PasswordRecord : Record, IChild2
    {
        private Guid parentId = Guid.Empty;
        private int type;
        private string password = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<PasswordRecord>(this);
        }

        /// <summary>
        /// The module the password belongs to.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid ParentId
        {
            get { return parentId; }
            set { Set(ref parentId, value, "ParentId"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public int Type
        {
            get { return type; }
            set { Set(ref type, value, "Type"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public string Password
        {
            get { return password; }
            set { Set(ref password, value, "Password"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public PasswordType PasswordTypeEnum
        {
            get { return (PasswordType)Type; }
        }
    }
}
