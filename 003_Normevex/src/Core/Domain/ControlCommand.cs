/*
 * Carries two unsigned status words and an enabled flag as a Record. Each is a Required protobuf
 * field, so all three are always written, even when zero or false.
 */
using System.Runtime.Serialization;
using ProtoBuf;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class ControlCommand : Record
    {
        /// <summary>
        /// The status values are passed through as raw numbers; nothing here interprets their bits.
        /// </summary>
        private uint status;
        private bool isEnabled;
        private uint statusTwo;

        [DataMember]
        [ProtoMember( 1, IsRequired = true )]
        public uint Status
        {
            get { return status; }
            set { Set( ref status, value, "Status" ); }
        }

        [DataMember]
        [ProtoMember( 2, IsRequired = true )]
        public bool Enabled
        {
            get { return isEnabled; }
            set { Set( ref isEnabled, value, "Enabled" ); }
        }
        

        [DataMember]
        [ProtoMember( 3, IsRequired = true )]
        public uint StatusTwo
        {
            get { return statusTwo; }
            set { Set( ref statusTwo, value, "StatusTwo" ); }
        }
    }
}
