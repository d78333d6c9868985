/*
 * Defines a persisted record that holds only a required Name. Name is serialized under both the
 * data contract and protobuf member 1. Writes to Name go through the base Set helper. Queries for
 * this type are built through a RecordQuery bound to Baseline.
 */
using System.Security;
using System.Security.Permissions;
using Normevex.Core.Annotations;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Model;
using Normevex.Core.Client.Helpers;
using System.Runtime.Serialization;
using Normevex.Core.Domain;
using ProtoBuf;

namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// SkipConstructor means protobuf-net does not run the constructor on deserialize, so no
    /// setup may live there.
    /// </summary>
    [DataContract]
    [ProtoContract(UseProtoMembersOnly=true, SkipConstructor=true)]
    public class Baseline:Record
    {	
    	public Baseline() : base() {
        }

        #region Properties

        private string name;
        [DataMember]
        [ProtoMember(1)]
	    [RequiredProperty]
	    public string Name {
            get { return name; }
            // Set receives the backing field by reference along with an expression naming the
            // property, so the base record can identify which property changed.
            set { Set(ref name, value, () => Name); }
        }

        #endregion

        protected override IQueryableRecord GetQuery()
        {
            // Binds the query to this instance, typed to Baseline.
            return new RecordQuery<Baseline>(this);
        }
    }
}
