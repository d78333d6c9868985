/*
 * A persisted record that names a database by server, database name and database type, plus an
 * active flag, with every setter routed through the base Set helper. The enum type travels as
 * itself in data-contract form but as its integer DatabaseTypeId in protobuf form. Equality treats
 * adapters with the same names, ignoring case, and the same type as one.
 */
using System;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS
{
    [DataContract]
    [IgnoreDefaultLocalization]
    [ProtoContract]
    public class AdapterDatabase : Record
    {
        public AdapterDatabase() { }

        private string serverName = string.Empty;
        private string databaseName = string.Empty;

        [DataMember]
        [ProtoMember(1)]
        public string ServerName
        {
            get { return serverName; }
            set { Set(ref serverName, value); }
        }
        [DataMember]
        [ProtoMember(2)]
        public string DatabaseName
        {
            get { return databaseName; }
            set { Set(ref databaseName, value); }
        }

        /// <summary>
        /// Excluded from SubSonic and protobuf; protobuf field 3 carries the value through
        /// DatabaseTypeId instead.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public DatabaseType DatabaseType
        {
            get { return type; }
            set { Set(ref type, value); }
        }

        /// <summary>Type of the database.</summary>
        [IgnoreDataMember]
        [ProtoMember(3)]
        public int DatabaseTypeId
        {
            get => (int) DatabaseType;
            // Any integer is cast straight to the enum, so a stored number outside its named
            // values is kept as it is.
            set => DatabaseType = (DatabaseType) value;
        }

        private DatabaseType type;

        [DataMember]
        [ProtoMember(4)]
        public bool IsActive
        {
            get { return isActive; }
            set { Set(ref isActive, value); }
        }

        private bool isActive;

        protected override IQueryableRecord GetQuery() { return new RecordQuery<AdapterDatabase>(this); }

        /// <summary>
        /// Uses the same fields as Equals and hashes names ignoring case, as Equals compares them;
        /// a null name set later throws here.
        /// </summary>
        public override int GetHashCode() { return StringComparer.CurrentCultureIgnoreCase.GetHashCode(serverName) + StringComparer.CurrentCultureIgnoreCase.GetHashCode(databaseName) + DatabaseType.GetHashCode(); }

        public override bool Equals(object obj)
        {
            var ra = obj as AdapterDatabase;
            // IsActive is not compared, so "SRV1"/"Main" and "srv1"/"main" with the same type are
            // equal and hash alike whether or not one is active.
            return ra.IsNotNull() && string.Compare(serverName, ra.serverName, true) == 0 && string.Compare(databaseName, ra.databaseName, true) == 0 && type == ra.type;
        }
    }
}
