using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using System.Runtime.Serialization;

namespace Setpoint.Core.Domain
{
    /// <summary>
    /// A connection to a remote rack, kept in the preference store.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class RemoteRackConnection : Record
    {
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<RemoteRackConnection>(this);
        }
    }
}
